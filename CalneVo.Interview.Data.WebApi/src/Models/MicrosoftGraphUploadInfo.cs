/*
 * Extends the shared upload request with an oboToken string that model validation requires.
 */
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace CalneVo.Interview.Data.WebApi.Models
{
    public class MicrosoftGraphUploadInfo : UploadInfo
    {
        [Required]
        public string oboToken { get; set; }
    }
}
