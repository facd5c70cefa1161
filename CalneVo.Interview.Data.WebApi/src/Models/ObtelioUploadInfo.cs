using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace CalneVo.Interview.Data.WebApi.Models
{
    /// <summary>
    /// Upload details for Obtelio; the date fields are nullable, so they may be left out.
    /// </summary>
    public class ObtelioUploadInfo : UploadInfo
    {
        public string PartnerToken { get; set; }
        public string UserToken { get; set; }
        public string EmailAddress { get; set; }
        public Guid UserId { get; set; }
        public string SubjectFirstName { get; set; }
        public string SubjectLastName { get; set; }
        public DateTime? SubjectDob { get; set; }
        public DateTime? IncidentDate { get; set; }
        public string LeaCaseNumber { get; set; }
    }
}
