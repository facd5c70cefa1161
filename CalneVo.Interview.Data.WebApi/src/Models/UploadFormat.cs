/*
 * Pairs an upload format value with its display text.
 */
using System.Web;

namespace CalneVo.Interview.Data.WebApi.Models
{
    public class UploadFormat
    {
        public UploadFormatEnum Format { get; set; }
        public string Description { get; set; }
    }
}
