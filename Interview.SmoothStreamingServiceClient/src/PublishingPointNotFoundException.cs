/*
 * Declares one exception for a publishing point the server does not list and one for a corrupted
 * point. Both derive from SmoothStreamingServiceClientException and only forward their
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Interview.SmoothStreamingServiceClient
{
    /// <summary>
    /// SmoothStreamingServiceIIS throws this from Start, Stop and Shutdown when
    /// DoPublishingPointCommand finds no point with the given name.
    /// </summary>
    [Serializable]
    public class PublishingPointNotFoundException : SmoothStreamingServiceClientException
    {
        public PublishingPointNotFoundException() { }
        public PublishingPointNotFoundException(string message) : base(message) { }
        public PublishingPointNotFoundException(string message, Exception innerException)
            : base(message, innerException) { }
        public PublishingPointNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    public class PublishingPointCorruptedException : SmoothStreamingServiceClientException
    {
        public PublishingPointCorruptedException() { }
        public PublishingPointCorruptedException(string message) : base(message) { }
        public PublishingPointCorruptedException(string message, Exception innerException)
            : base(message, innerException) { }
        public PublishingPointCorruptedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
