using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Responses
{
    /// <summary>
    /// Base class for common fields for responses from the web API. Holds the value of the status field returned by all 
    /// web API responses
    /// </summary>
    public class CFResponseBase
    {
        /// <summary>
        /// Deserialized from the JSON status field; false when the field is missing.
        /// </summary>
        public bool status { get; set; }
    }
}
