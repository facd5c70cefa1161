/*
 * Event data that passes the exception from a failed job to JobFailed handlers.
 */
using System;

namespace CalneVo.AsynchJobQueue
{
    public class AsynchronousJobFailedEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }

        public AsynchronousJobFailedEventArgs(Exception ex)
        {
            Exception = ex;
        }
    }
}
