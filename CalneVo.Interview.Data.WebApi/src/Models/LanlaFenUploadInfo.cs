using System;
using System.Web;

namespace CalneVo.Interview.Data.WebApi.Models
{
    /// <summary>
    /// Upload details for LanlaFen, including temporary storage credentials that expire at
    /// expiration.
    /// </summary>
    public class LanlaFenUploadInfo : UploadInfo
    {
        public string userToken { get; set; }
        public string emailAddress { get; set; }
        public string region { get; set; }
        public string bucket { get; set; }
        public string key { get; set; }
        public string accessKeyId { get; set; }
        public string secretAccessKey { get; set; }
        public string sessionToken { get; set; }
        public DateTime expiration { get; set; }
        public long file_id { get; set; }
    }
}
