using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Responses
{
    /// <summary>
    /// A response with the results from a call to ValidateCode
    /// </summary>
    class CFValidateCodeResponse : CFResponseBase
    {
        /// <summary>
        /// Nested data object of the validate-code response.
        /// </summary>
        internal class CFValidateCodeResponseData
        {
            /// <summary>
            /// The returned auth token used to gets temporary AWS S3 access tokens in a later API call
            /// </summary>
            public string auth_token { get; set; }
        }

        /// <summary>
        /// Read only when status is true; LoginUserAsync uses auth_token from it.
        /// </summary>
        public CFValidateCodeResponseData data { get; set; }
    }
}
