/*
 * Base upload request shared by the service-specific upload types. It requires a service, a format
 * and a target file name, and carries a result that starts as success.
 */
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace CalneVo.Interview.Data.WebApi.Models
{
    public class UploadInfo
    {
        [Required]
        public UploadServiceEnum uploadService { get; set; }
        /// <summary>
        /// Each instance gets its own result object, so changing one request's status leaves other
        /// requests untouched.
        /// </summary>
        public UploadResult result { get; set; } = new UploadResult() { status = UploadResultEnum.success };
        [Required]
        public UploadFormatEnum uploadFormat { get; set; }
        [Required]
        public string targetFilename { get; set; }
    }

    public class UploadResult
    {
        public UploadResultEnum status { get; set; }

        public string statusMsg { get; set; }
    }
}
