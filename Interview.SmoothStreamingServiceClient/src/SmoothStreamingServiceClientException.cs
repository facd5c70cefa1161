/*
 * Base exception of this client, from which the not-found, exists and corrupted exceptions derive.
 * Every constructor forwards to Exception, and the SerializationInfo overload lets runtime
 * serialization rebuild instances.
 */
using System;
using System.Runtime.Serialization;

namespace Interview.SmoothStreamingServiceClient
{
    [Serializable]
    public class SmoothStreamingServiceClientException : Exception
    {
        public SmoothStreamingServiceClientException()
        {

        }

        public SmoothStreamingServiceClientException(String msg)
            :
            base(msg)
        {

        }

        public SmoothStreamingServiceClientException(string message, Exception innerException)
            : base(message, innerException) { }

        public SmoothStreamingServiceClientException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

}
