/*
 * Holds the JSON body the client reads for any non-200 reply; only error.message is used, becoming
 * the LanlaFenClientException message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Responses
{
    class CFErrorResponse : CFResponseBase
    {
        internal class CFErrorResponseData
        {
            public int code { get; set; }
            public string message { get; set; }
            public string name { get; set; }
        }

        public CFErrorResponseData error { get; set; }
    }
}
