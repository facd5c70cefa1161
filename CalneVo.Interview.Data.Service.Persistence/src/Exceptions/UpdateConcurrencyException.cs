/*
 * Custom exception with no extra state; the constructors forward an optional message and inner
 * exception to the Exception base.
 */
using System;

namespace CalneVo.Interview.Data.Service.Persistence.Exceptions
{
    public class UpdateConcurrencyException : Exception
    {
        public UpdateConcurrencyException() { }
        public UpdateConcurrencyException(string message) : base(message) { }
        public UpdateConcurrencyException(string message, Exception inner) : base(message, inner) { }
    }
}
