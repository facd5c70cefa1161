using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Responses
{
    /// <summary>
    /// Response from API when calling GetUploadCredentialsAsync
    /// </summary>
    public class CFGetUploadCredentialsResponse : CFResponseBase
    {
        /// <summary>
        /// Represents the credentials needed to perform an upload
        /// </summary>
        public class CFGetUploadCredentialsResponseData
        {
            /// <summary>
            /// AWS region. In form like 'us-west-2'
            /// </summary>
            public string region { get; set; }

            /// <summary>
            /// Amazon S3 bucket uploading to
            /// </summary>
            public string bucket { get; set; }

            /// <summary>
            /// Amazon S3 object key of content uploading to
            /// </summary>
            public string key { get; set; }

            /// <summary>
            /// AWS accessKeyId
            /// </summary>
            public string accessKeyId { get; set; }

            /// <summary>
            /// AWS secretAccessKey
            /// </summary>
            public string secretAccessKey { get; set; }

            /// <summary>
            /// AWS sessionToken
            /// </summary>
            public string sessionToken { get; set; }

            /// <summary>
            /// Date/time these credentials expire
            /// </summary>
            public DateTime expiration { get; set; }

            /// <summary>
            /// ID of file in cloud. Used in a call to the CalneVo server to finalise upload
            /// </summary>
            public long file_id { get; set; }
        }

        /// <summary>
        /// Credentials needed to upload content
        /// </summary>
        public CFGetUploadCredentialsResponseData data { get; set; }
    }
}
