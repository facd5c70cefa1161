/*
 * Wraps a PublishingPointStates value for XML as a SmoothStreaming root that holds State with a
 * nested Value element. The parameterless constructor serves XmlSerializer and leaves State null.
 */
using System.Xml;
using System.Xml.Serialization;

namespace Interview.SmoothStreamingServiceClient
{
    public class PublishingPointStateValue
    {
        public PublishingPointStates Value { get; set; }

    }

    [XmlRoot(ElementName = "SmoothStreaming", Namespace = "http://schemas.microsoft.com/iis/media/2011/03/streaming/management")]
    public class PublishingPointState
    {
        [XmlElement("State")]
        public PublishingPointStateValue State { get; set; }

        public PublishingPointState() { }

        public PublishingPointState(PublishingPointStates value)
        {
            this.State = new PublishingPointStateValue { Value = value };
        }
    }
}
