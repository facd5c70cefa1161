// Stand-in for Enterprise Library Transient Fault Handling (Microsoft.Practices.TransientFaultHandling),
// which no registry serves: a retry policy runs an action again, after the strategy's delay, while
// the detection strategy calls its failure transient and the strategy allows another try.
using System;
using System.Threading.Tasks;

namespace Microsoft.Practices.TransientFaultHandling
{
    public interface ITransientErrorDetectionStrategy
    {
        bool IsTransient(Exception ex);
    }

    /// <summary>Decides whether to retry after a failure and how long to wait first.</summary>
    public delegate bool ShouldRetry(int retryCount, Exception lastException, out TimeSpan delay);

    public abstract class RetryStrategy
    {
        public abstract ShouldRetry GetShouldRetry();
    }

    /// <summary>Retries retryCount times, waiting initialInterval, then increment longer each time.</summary>
    public class Incremental : RetryStrategy
    {
        private readonly int retryCount;
        private readonly TimeSpan initialInterval;
        private readonly TimeSpan increment;

        public Incremental(int retryCount, TimeSpan initialInterval, TimeSpan increment)
        {
            this.retryCount = retryCount;
            this.initialInterval = initialInterval;
            this.increment = increment;
        }

        public override ShouldRetry GetShouldRetry()
        {
            return (int currentRetryCount, Exception lastException, out TimeSpan delay) =>
            {
                delay = TimeSpan.FromMilliseconds(initialInterval.TotalMilliseconds + increment.TotalMilliseconds * currentRetryCount);
                return currentRetryCount < retryCount;
            };
        }
    }

    public class RetryPolicy
    {
        /// <summary>
        /// Both arguments are stored without a null check, whereas the library's constructor throws
        /// ArgumentNullException when either strategy is null.
        /// </summary>
        public RetryPolicy(ITransientErrorDetectionStrategy errorDetectionStrategy, RetryStrategy retryStrategy)
        {
            ErrorDetectionStrategy = errorDetectionStrategy;
            RetryStrategy = retryStrategy;
        }

        public ITransientErrorDetectionStrategy ErrorDetectionStrategy { get; private set; }
        public RetryStrategy RetryStrategy { get; private set; }

        public async Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> taskFunc)
        {
            var shouldRetry = RetryStrategy.GetShouldRetry();
            for (int retry = 0; ; retry++)
            {
                TimeSpan delay;
                try
                {
                    return await taskFunc();
                }
                catch (Exception ex) when (ErrorDetectionStrategy.IsTransient(ex) && shouldRetry(retry, ex, out delay))
                {
                }
                shouldRetry(retry, null, out delay);
                // Every retry waits its delay here, the first one too. By default the library
                // makes the first retry at once (FastFirstRetry) and raises a Retrying event
                // before each retry, and this stub has neither.
                await Task.Delay(delay);
            }
        }

        public Task ExecuteAsync(Func<Task> taskAction)
        {
            return ExecuteAsync(async () => { await taskAction(); return 0; });
        }

        public TResult ExecuteAction<TResult>(Func<TResult> func)
        {
            return ExecuteAsync(() => Task.FromResult(func())).GetAwaiter().GetResult();
        }
    }

    public class RetryPolicy<T> : RetryPolicy where T : ITransientErrorDetectionStrategy, new()
    {
        public RetryPolicy(RetryStrategy retryStrategy) : base(new T(), retryStrategy)
        {
        }
    }
}
