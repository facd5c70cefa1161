/*
 * Runs queued jobs one at a time on a single long-running task. Callers add jobs to Jobs, and the
 * loop in StartQueue takes each one in FIFO order and calls StartJob on that same thread, so each
 * StartJob must return before the next job begins. The loop ends only after adding is marked
 * complete and the collection is empty, and then the task returns 0.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace CalneVo.AsynchJobQueue
{
    public class AsynchronousJobProgressArgs : EventArgs
    {

    }

    public class AsynchronousJobQueue
    {
        public BlockingCollection<IAsynchronousJob> Jobs { get; private set; }

        protected AsynchronousJobQueue()
        {
            Jobs = new BlockingCollection<IAsynchronousJob>();
        }

        public Task<int> StartQueue()
        {
            var scheduler = TaskScheduler.Default;

            return Task.Factory.StartNew(() =>
            {
                while (!Jobs.IsCompleted)
                {
                    IAsynchronousJob asynchJob = null;

                    try
                    {
                        asynchJob = Jobs.Take();
                    }
                    catch (InvalidOperationException)
                    {
                        // occurs if adding has been completed while waiting for a job
                    }

                    // The job is null when Take threw because adding completed during the wait,
                    // and the loop then rechecks IsCompleted and exits.
                    if (asynchJob != null)
                    {
                        asynchJob.StartJob();
                    }
                }

                return 0;
            },
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            scheduler);
        }

        protected virtual void OnQueueStarted()
        { }

        protected virtual void OnQueueShutdown()
        { }
    }
}
