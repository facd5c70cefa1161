/*
 * Reads the error body that the management service returns: a SmoothStreaming root holding one
 * Error element with a code, a message and an internal error. The codes travel as hexadecimal text
 * and are exposed as uint through parsing properties. ToString formats the three fields on
 * separate lines.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;

namespace Interview.SmoothStreamingServiceClient
{
    [XmlRoot(ElementName="SmoothStreaming", Namespace="http://schemas.microsoft.com/iis/media/2011/03/streaming/management")]
    public class PublishingPointError
    {
        [XmlElement("Error")]
        public ErrorInfo Error { get; set; }

        public class ErrorInfo
        {
            [XmlElement("ErrorCode")]
            public string ErrorCodeStr { get; set; }

            [XmlIgnore]
            public uint ErrorCode
            {
                get
                {
                    // Case and the 0x prefix are dropped before hex parsing, so 0x1A and 1A both
                    // give 26. A null ErrorCodeStr throws.
                    return uint.Parse(ErrorCodeStr.ToLower().Replace("0x", ""), NumberStyles.HexNumber);
                }
                set
                {
                    ErrorCodeStr = "0x" + value.ToString("x");
                }
            }

            [XmlElement("ErrorMessage")]
            public string ErrorMessage { get; set; }

            [XmlElement("InternalError")]
            public string InternalErrorStr { get; set; }

            /// <summary>
            /// Returns null when InternalErrorStr holds no value, whether it was set by the setter or
            /// by deserialization.
            /// </summary>
            [XmlIgnore]
            public uint? InternalError 
            {
                get
                {
                    if (String.IsNullOrEmpty(InternalErrorStr))
                    {
                        return null;
                    }
                    return uint.Parse(InternalErrorStr.ToLower().Replace("0x", ""), NumberStyles.HexNumber);
                }
                set
                {
                    // Assigning null leaves InternalErrorStr as it was rather than clearing it.
                    if (value.HasValue)
                    {
                        InternalErrorStr = "0x" + value.Value.ToString("x");
                    }
                }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                // The code is zero-padded to eight upper-case digits, so 26 prints as 0x0000001A.
                // The internal error prints exactly as stored.
                sb.AppendLine(String.Format("ErrorCode: 0x{0:X8}", ErrorCode));
                sb.AppendLine("ErrorMessage: " + ErrorMessage);
                sb.AppendLine("InternalError: " + InternalErrorStr);
                return sb.ToString();
            }
        }
    }
}
