/*
 * Base error for API replies that report failure and for wrapped S3 errors.
 */
using System;

namespace PelleTra
{
    public class ObtelioClientException : Exception
    {
        public ObtelioClientException(String msg) : base(msg)
        {}
        public ObtelioClientException() {}
    }
}
