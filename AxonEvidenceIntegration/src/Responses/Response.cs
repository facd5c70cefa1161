using System.Collections.Generic;

namespace AxonEvidenceIntegration.Responses
{

    /// <summary>
    /// The property names match the token JSON fields. System.Text.Json matches names
    /// case-sensitively by default, so renaming a property breaks binding.
    /// </summary>
    class TokenResponse
    {
/*
{
  "access_token": "{accessToken}",
  "token_type": "{tokenType}",
  "expires_in": "{expiresIn}",
  "expires_on": "{expiresOn}",
  "not_before": "{notBefore}",
  "version": "{version}",
  "entity": {
    "type": "{entityType}",
    "id": "{entityId}",
    "partner_id": "{agencyId}"
  }
}
*/
        public string access_token { get; set; }    // "{accessToken}"
        public string token_type { get; set; }  // "{tokenType}"
        /// <summary>
        /// These time fields are mapped as strings. A response that sends them as JSON numbers
        /// would make deserialization throw.
        /// </summary>
        public string expires_in { get; set; }  // "{expiresIn}"
        public string expires_on { get; set; }   // "{expiresOn}",
        public string not_before { get; set; }// "{notBefore}",
        public string version { get; set; }   // "{version}",
        public TokenEntity entity { get; set; }
    }

    class TokenEntity
    {
        public string type { get; set; } // "{entityType}",
        public string id { get; set; } // "{entityId}",
        public string partner_id { get; set; }
    }

    class UsersResponse
    {
        public List<User> data { get; set; }
    }

    class User
    {
        public string type { get; set; }
        public string id { get; set; }
        public UserAttributes attributes { get; set; }
    }

    class UserAttributes
    {
        public string username { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
    }

    /// <summary>
    /// Status strings that are compared with ordinal equality against ingestion.status.
    /// </summary>
    class EvidenceStatus
    {
        public const string active = "active";              // Evidence is in the process of being ingested - CreateEvidence returns "active".
        public const string completed = "completed";        // Evidence is considered valid - CompleteEvidence returns "completed"
        public const string cancelled = "cancelled";        // Evidence has been cancelled by the client - CancelEvidence returns "cancelled".
        public const string expired = "expired";            // Evidence has expired without processing.

    }

    class ResponseIngestionInfo
    {
        public string uniqueKey { get; set; }
        public string status { get; set; }
        /// <summary>
        /// This is set only while the status is "active" and is 0 when the field is missing.
        /// </summary>
        public long expires { get; set; }   // Timestamp when status will change from “active” to “expired”. Only valid when status is “active”.
        public string href { get; set; }
    }

    class CreateEvidenceResponse
    {
        public string id { get; set; }
        public ResponseIngestionInfo ingestion { get; set; }
    }

    class CompleteEvidenceResponse : CreateEvidenceResponse
    {
    }

    class CancelEvidenceResponse
    {
        public string id { get; set; }
        public ResponseIngestionInfo ingestion { get; set; }
    }

    class AttachFileResponse
    {
        public string id { get; set; }
        public ResponseIngestionInfo ingestion { get; set; }
        public string name { get; set; }
        public long size { get; set; }
        public MediaTypeInfo mediaType { get; set; }

        internal class VideoTypeInfo
        {
            public string mimeType { get; set; }
            public int duration { get; set; }
        }

        // For video and audio files
        internal class MediaTypeInfo
        {
            public VideoTypeInfo video { get; set; }

        }
    }

    /// <summary>
    /// Has the same shape as the attach response; the id is the file id.
    /// </summary>
    class CompleteFileResponse : AttachFileResponse
    {

    }

    /// <summary>
    /// Inherits the index/size shape that is sent in the X-File-Block header.
    /// </summary>
    class UploadFileBlockResponse : Requests.UploadFileBlockInfo
    {

    }

    class EvidenceResponse
    {
        public EvidenceMeta meta { get; set; }
        public List<EvidenceData> data { get; set; }
    }

    class EvidenceMeta
    {
        public int count { get; set; }
    }

    class EvidenceData
    {
        public string type { get; set; }
        public string id { get; set; }
    }
    

}
