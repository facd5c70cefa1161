/*
 * Extends the shared upload request with a user identifier that model validation requires.
 */
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace CalneVo.Interview.Data.WebApi.Models
{
    public class AxonEvidenceUploadInfo : UploadInfo
    {
        [Required]
        public string userId { get; set; }
    }
}
