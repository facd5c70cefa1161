/*
 * Plain data types the client exchanges with callers: interview details sent to add_interview and
 * users returned by get_users.
 */
using System;

namespace PelleTra
{
    public class ObtelioInterviewInfo
    {
        /// <summary>
        /// AddInterviewAsync converts each nullable date here to UTC before sending it, and a null
        /// date stays null.
        /// </summary>
        public DateTime? InterviewDate { get; set; }
        public string CaseNumber { get; set; }
        public string SubjectFirstName { get; set; }
        public string SubjectLastName { get; set; }
        public DateTime? SubjectDob { get; set; }
        public DateTime? IncidentDate { get; set; }
        public string LeaCaseNumber { get; set; }
    }

    public class ObtelioUser
    {
        public String Email { get; set; }
        public String FirstName { get; set; }
        public String LastName { get; set; }
        public Guid Id { get; set; }
    }
}
