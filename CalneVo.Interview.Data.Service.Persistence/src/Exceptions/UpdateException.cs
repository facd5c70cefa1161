/*
 * A separate type from UpdateConcurrencyException, and neither derives from the other, so a catch
 * block can handle each one on its own.
 */
using System;

namespace CalneVo.Interview.Data.Service.Persistence.Exceptions
{
    public class UpdateException : Exception
    {
        public UpdateException() { }
        public UpdateException(string message) : base(message) { }
        public UpdateException(string message, Exception inner) : base(message, inner) { }
    }
}
