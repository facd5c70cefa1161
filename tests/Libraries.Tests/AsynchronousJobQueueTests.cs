/*
 * Checks that the job queue runs jobs one at a time in the order they were added, ends once adding
 * is completed, and fails with a job's exception. A private job type runs a given action in
 * StartJob. An extension method limits each await to ten seconds, so a hung queue fails the test
 * instead of blocking it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.AsynchJobQueue;
using Xunit;

namespace Libraries.Tests
{
    public class AsynchronousJobQueueTests
    {
        /// <summary>
        /// An empty subclass, so only the base queue's own behaviour is tested.
        /// </summary>
        private class Queue : AsynchronousJobQueue { }

        private class Job : IAsynchronousJob
        {
            private readonly Action work;
            /// <summary>
            /// StartJob calls the action directly, so a job is over when the action returns; its
            /// events are never raised.
            /// </summary>
            public Job(Action work) { this.work = work; }
            public event EventHandler<EventArgs> JobStarted;
            public event EventHandler<AsynchronousJobCompletedEventArgs> JobCompleted;
            public event EventHandler<AsynchronousJobProgressArgs> JobProgress;
            public event EventHandler<EventArgs> JobCancelled;
            public event EventHandler<AsynchronousJobFailedEventArgs> JobFailed;
            public CancellationToken CancelToken { get; set; }
            public void StartJob() { work(); }
        }

        [Fact]
        public async Task Jobs_RunOneAtATimeInTheOrderAdded_AndTheQueueEndsWhenAddingCompletes()
        {
            var queue = new Queue();
            var order = new ConcurrentQueue<int>();
            // running counts the jobs inside their action; a value above 1 on entry means two ran
            // at once, and the 20 ms sleep widens the window for that to show.
            int running = 0, overlap = 0;
            Task<int> worker = queue.StartQueue();
            for (int i = 0; i < 5; i++)
            {
                // Copied because the lambdas would otherwise all see the shared loop variable,
                // which is 5 once the loop ends.
                int n = i;
                queue.Jobs.Add(new Job(() =>
                {
                    if (Interlocked.Increment(ref running) > 1) overlap++;
                    Thread.Sleep(20);
                    order.Enqueue(n);
                    Interlocked.Decrement(ref running);
                }));
            }
            queue.Jobs.CompleteAdding();

            // The queue task must end with 0 once the five jobs are done and adding is closed.
            Assert.Equal(0, await worker.TimeoutAfter(10000));
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, order.ToArray());
            Assert.Equal(0, overlap);
        }

        [Fact]
        public async Task AFailingJob_FaultsTheQueueTask()
        {
            var queue = new Queue();
            var ran = new List<int>();
            // All three jobs are queued and adding is closed before StartQueue, so the queue finds
            // them all at once.
            queue.Jobs.Add(new Job(() => ran.Add(1)));
            queue.Jobs.Add(new Job(() => { throw new InvalidOperationException("job failed"); }));
            queue.Jobs.Add(new Job(() => ran.Add(3)));
            queue.Jobs.CompleteAdding();

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => queue.StartQueue().TimeoutAfter(10000));
            Assert.Equal("job failed", ex.Message);
            // Only the first job ran: the throw in the second stops the queue before it reaches
            // the third.
            Assert.Equal(new[] { 1 }, ran);
        }
    }

    internal static class TaskTimeout
    {
        /// <summary>
        /// The task races Task.Delay. If the delay wins, a TimeoutException is thrown and the task
        /// is left running. Otherwise the second await returns the result, or rethrows the task's
        /// own exception unwrapped.
        /// </summary>
        public static async Task<T> TimeoutAfter<T>(this Task<T> task, int ms)
        {
            if (await Task.WhenAny(task, Task.Delay(ms)) != task) throw new TimeoutException();
            return await task;
        }
    }
}
