/*
 * Declares an exception that carries only a message and adds no fields of its own.
 */
using System;
namespace CalneVo.Interview.Import
{
    public class InvalidFileException : Exception
    {
        public InvalidFileException(string msg)
            : base(msg)
        { }
    }
}
