/*
 * An exception that records which recording it concerns, with an optional message that defaults to
 * null.
 */
using System;
namespace CalneVo.Interview.Import
{
    public class NotEnoughSpaceException : Exception
    {
        public string RecordingName { get; private set; }

        public NotEnoughSpaceException(string recordingName, string msg = null)
            : base(msg)
        {
            RecordingName = recordingName;
        }
    }
}
