/*
 * Signals a publishing point that already exists, and carries an optional PublishingPoint for the
 * caller. The constructors only forward to SmoothStreamingServiceClientException, and
 * PublishingPoint must be set separately.
 */
using System;
using System.Runtime.Serialization;

namespace Interview.SmoothStreamingServiceClient
{
    [Serializable]
    public class PublishingPointExistsException : SmoothStreamingServiceClientException
    {
        public PublishingPoint PublishingPoint { get; set; }

        public PublishingPointExistsException() { }
        public PublishingPointExistsException(string message) : base(message) { }
        public PublishingPointExistsException(string message, Exception innerException)
            : base(message, innerException) { }
        public PublishingPointExistsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
