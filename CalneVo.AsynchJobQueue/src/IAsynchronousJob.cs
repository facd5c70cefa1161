/*
 * This is the contract for a job the queue runs: the queue calls StartJob on its worker thread,
 * and the events report start, progress, cancellation, completion or failure.
 */
using System;
using System.Threading;

namespace CalneVo.AsynchJobQueue
{
    public interface IAsynchronousJob
    {
        event EventHandler<EventArgs> JobStarted;
        event EventHandler<AsynchronousJobCompletedEventArgs> JobCompleted;
        event EventHandler<AsynchronousJobProgressArgs> JobProgress;
        event EventHandler<EventArgs> JobCancelled;
        event EventHandler<AsynchronousJobFailedEventArgs> JobFailed;

        void StartJob();

        CancellationToken CancelToken { get; set; }
    }
}
