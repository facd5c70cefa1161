/*
 * Marks a failed partner authentication, apart from other client errors.
 */
using System;

namespace PelleTra
{
    public class ObtelioClientAuthException : ObtelioClientException
    {
        public ObtelioClientAuthException() { }
        public ObtelioClientAuthException(String msg) : base(msg) { }
    }
}
