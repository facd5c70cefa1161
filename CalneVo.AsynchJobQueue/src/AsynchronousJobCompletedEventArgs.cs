/*
 * An empty event data type used as the argument of a job's completion event.
 */
using System;

namespace CalneVo.AsynchJobQueue
{
    public class AsynchronousJobCompletedEventArgs : EventArgs
    {

    }
}
