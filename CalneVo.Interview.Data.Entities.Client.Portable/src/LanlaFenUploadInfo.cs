#region

using System;

#endregion

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    /// <summary>
    ///     AWS S3 upload info
    /// </summary>
    public class LanlaFenUploadInfo : UploadInfo
    {
        /// <summary>
        ///     AWS region
        /// </summary>
        public string region { get; set; }

        /// <summary>
        ///     AWS S3 bucket name
        /// </summary>
        public string bucket { get; set; }

        /// <summary>
        ///     AWS S3 key
        /// </summary>
        public string key { get; set; }

        /// <summary>
        ///     AWS access key ID
        /// </summary>
        public string accessKeyId { get; set; }

        /// <summary>
        ///     AWS access key
        /// </summary>
        public string secretAccessKey { get; set; }

        /// <summary>
        ///     AWS session token
        /// </summary>
        public string sessionToken { get; set; }

        /// <summary>
        ///     Credentials expiration time
        /// </summary>
        public DateTime expiration { get; set; }

        /// <summary>
        ///     LanlaFenpro database record ID
        /// </summary>
        public long file_id { get; set; }

        /// <summary>
        ///     Authentication token
        /// </summary>
        public string userToken { get; set; }

        /// <summary>
        /// The credential fields are settable like the other fields; expiration is a non-nullable
        /// DateTime, so an absent value stays at DateTime.MinValue.
        /// </summary>
        public string emailAddress { get; set; }
    }
}
