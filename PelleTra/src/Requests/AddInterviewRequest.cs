/*
 * Builds the JSON body for adding an interview. The constructor fills in the interviewer id, the
 * interview time and the client names. Serialize then writes the object with each JsonPropertyName
 * as its key.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelleTra.Requests
{
    internal class AddInterviewRequest
    {
        [JsonPropertyName("dateInterview")]
        public DateTime? InterviewDate
        {
            get; set;
        }

        [JsonPropertyName("dateIncident")]
        public DateTime? IncidentDate { get; set; }

        [JsonPropertyName("clientDOB")]
        public DateTime? ClientDOB
        {
            get; set;
        }

        [JsonPropertyName("clientFirstName")]
        public string ClientFirstName { get; set; }

        [JsonPropertyName("clientLastName")]
        public string ClientLastName { get; set; }

        public class AllegedOffenderInfo
        {
            [JsonPropertyName("firstName")]
            public string FirstName { get; set; }

            [JsonPropertyName("lastName")]
            public string LastName { get; set; }
        }

        [JsonPropertyName("allegedOffenders")]
        public List<AllegedOffenderInfo> AllegedOffenders
        { 
            get; set; 
        }

        [JsonPropertyName("cacCase")]
        public string Case
        {
            get; set;
        }

        [JsonPropertyName("caseLE")]
        public string CaseLE
        {
            get; set;
        }

        [JsonPropertyName("forensicInterviewerId")]
        public Guid ForensicInterviewerId
        {
            get;set;
        }

        public AddInterviewRequest(Guid interviewerId, DateTime? interviewDateTime, string clientFirstName, string clientLastName)
        {
            InterviewDate = interviewDateTime;

            // Null or empty names become the literal "Unknown", so after construction neither name
            // field is ever null or empty; for example, (null, "Lee") yields "Unknown" and "Lee".
            ClientFirstName = string.IsNullOrEmpty(clientFirstName) ? "Unknown" : clientFirstName;
            ClientLastName = string.IsNullOrEmpty(clientLastName) ? "Unknown" : clientLastName;
            ForensicInterviewerId = interviewerId;

            // Starts as an empty list, so allegedOffenders serializes as [] rather than null
            // unless replaced.
            AllegedOffenders = new List<AllegedOffenderInfo>();
        }

        public string Serialize()
        {
            // Null options mean System.Text.Json defaults: unset nullable properties such as
            // dateIncident, clientDOB or cacCase are still written, as null.
            return JsonSerializer.Serialize(this, (JsonSerializerOptions)null);
        }
    }
}
