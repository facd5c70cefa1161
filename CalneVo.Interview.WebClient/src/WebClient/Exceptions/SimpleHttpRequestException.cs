/*
 * An exception that carries the HTTP status code of a failed response, so callers can branch on
 * it.
 */
using System;
using System.Net;

namespace CalneVo.Interview.WebClient.Exceptions
{
    public class SimpleHttpRequestException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }

        public SimpleHttpRequestException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
