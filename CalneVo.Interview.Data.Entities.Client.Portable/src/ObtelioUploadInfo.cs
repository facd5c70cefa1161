/*
 * Extends UploadInfo with plain auto-properties that raise no change notification: partner and
 * user tokens, account email and id, and subject, incident date and case number; both dates are
 * nullable.
 */
using System;
using TrackableEntities.Client;

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    public class ObtelioUploadInfo : UploadInfo
    {
        public string PartnerToken { get; set; }
        public string UserToken { get; set; }
        public string EmailAddress { get; set; }
        public string UserId { get; set; }

        public string SubjectFirstName { get; set; }
        public string SubjectLastName { get; set; }
        public DateTime? SubjectDob { get; set; }
        public DateTime? IncidentDate { get; set; }
        public string LeaCaseNumber { get; set; }
    }
}
