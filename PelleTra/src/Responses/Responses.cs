/*
 * Shapes of the partner API's JSON replies, read with System.Text.Json. Every reply derives from
 * BaseResponse, whose rc flag and message the client checks before touching the results payload
 * that each subclass adds. Properties without JsonPropertyName bind only by their exact C# name,
 * because the client deserializes with default options, which match names case-sensitively.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelleTra.Responses
{
    internal class BaseResponse
    {
        [JsonPropertyName("reqID")]
        public string reqID { get; set; }
        [JsonPropertyName("rc")]
        public bool rc { get; set; }
        [JsonPropertyName("timestamp")]
        public string timestamp { get; set; }
        [JsonPropertyName("version")]
        public string version { get; set; }
        [JsonPropertyName("ms")]
        public double ms { get; set; }
        [JsonPropertyName("exceptionType")]
        public string exceptionType { get; set; }
        [JsonPropertyName("message")]
        public string message { get; set; }

        /// <summary>
        /// Collects any top-level keys not mapped above; each value arrives as a boxed JsonElement.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; }
    }

    internal class AuthResponse : BaseResponse
    {
        public AuthResults results { get; set; }
    }

    internal class AuthResults
    {
        public string ptoken { get; set; }
    }

    internal class GetUsersResponse : BaseResponse
    {
        public GetUsersResults results { get; set; }
    }

    internal class GetUsersResults
    {
        /// <summary>
        /// Binds only a JSON key spelled exactly "Users" with a capital U, because matching is
        /// case-sensitive.
        /// </summary>
        public List<UserInfo> Users { get; set; }
    }

    internal class UserInfo
    {
        public string email { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        /// <summary>
        /// Parsed as a Guid, so a userId that is not a GUID string makes the whole deserialization
        /// throw JsonException.
        /// </summary>
        public Guid userId { get; set; }
    }

    internal class UserTokenResponse : BaseResponse
    {
        public UserTokenResults results { get; set; }
    }

    internal class UserTokenResults
    {
        public string token { get; set; }
    }

    internal class AddInterviewResponse : BaseResponse
    {
        /// <summary>
        /// Maps the "results" object onto a property named interviewInfo, where AddInterviewAsync
        /// reads InterviewId.
        /// </summary>
        [JsonPropertyName("results")]
        public InterviewInfo interviewInfo { get; set; }

        public class InterviewInfo
        {
            [JsonPropertyName("firstName")]
            public string FirstName { get; set; }
            [JsonPropertyName("lastName")]
            public string LastName { get; set; }
            [JsonPropertyName("email")]
            public string Email { get; set; }
            [JsonPropertyName("interviewId")]
            public Guid InterviewId { get; set; }
            /// <summary>
            /// This rc inside results is separate from the top-level rc, and only the top-level one
            /// is checked by the client.
            /// </summary>
            [JsonPropertyName("rc")]
            public bool rc { get; set; }
        }
    }

    internal class GetUploadCredentialsResponse : BaseResponse
    {
        [JsonPropertyName("results")]
        public CredentialsResponseInfo results { get; set; }

        public class CredentialsResponseInfo
        {
            [JsonPropertyName("firstName")]
            public string FirstName { get; set; }
            [JsonPropertyName("lastName")]
            public string LastName { get; set; }
            [JsonPropertyName("email")]
            public string Email { get; set; }
            [JsonPropertyName("uploadLimit")]
            public long UploadLimit { get; set; }
            [JsonPropertyName("bucket")]
            public string Bucket { get; set; }
            [JsonPropertyName("credentials")]
            public CredentialsInfo Credentials { get; set; }
            [JsonPropertyName("rc")]
            public bool rc { get; set; }
            [JsonPropertyName("attachmentId")]
            public Guid AttachmentId { get; set; }
            [JsonPropertyName("key")]
            public string Key { get; set; }
        }

        /// <summary>
        /// Temporary S3 credentials that UploadCredentials copies field by field for Uploader's S3
        /// client.
        /// </summary>
        public class CredentialsInfo
        {
            [JsonPropertyName("reg")]
            public string reg { get; set; }
            [JsonPropertyName("accessKey")]
            public string accessKey { get; set; }
            [JsonPropertyName("secretKey")]
            public string secretKey { get; set; }
            [JsonPropertyName("sessionToken")]
            public string sessionToken { get; set; }
            /// <summary>
            /// Parsed as a DateTime, so the value must be in an ISO 8601 form that System.Text.Json
            /// accepts, or deserialization throws JsonException.
            /// </summary>
            [JsonPropertyName("expiration")]
            public DateTime expiration { get; set; }
            [JsonPropertyName("region")]
            public string region { get; set; }
            [JsonPropertyName("maxUploadDuration")]
            public long maxUploadDuration { get; set; }
        }
    }

    internal class CancelUploadCredentialsResponse : BaseResponse
    {
        [JsonPropertyName("results")]
        public ResultsInfo Results { get; set; }
    }

    internal class ResultsInfo
    {
        [JsonPropertyName("firstName")]
        public string FirstName { get; set; }
        [JsonPropertyName("lastName")]
        public string LastName { get; set; }
        [JsonPropertyName("email")]
        public string Email { get; set; }
        [JsonPropertyName("rc")]
        public bool Rc { get; set; }
        /// <summary>
        /// Typed as object, so any JSON type is accepted and stored as a JsonElement.
        /// </summary>
        [JsonPropertyName("messageId")]
        public object MessageId { get; set; }
    }
}
