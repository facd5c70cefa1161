using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace CalneVo.Interview.MVVM.Async
{
    /// <summary>
    /// Watches a task and raises PropertyChanged for its result and state once it ends, so a view
    /// can bind to the outcome of asynchronous work.
    /// </summary>
    public sealed class NotifyTaskCompletion<TResult> : INotifyPropertyChanged
    {
        public NotifyTaskCompletion(Task<TResult> task)
        {
            Task = task;
            TaskCompletion = task.IsCompleted ? System.Threading.Tasks.Task.CompletedTask : WatchTaskAsync(task);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Task<TResult> Task { get; }

        /// <summary>Completes once the task has ended and the change has been raised; never faults.</summary>
        public Task TaskCompletion { get; }

        /// <summary>The task's result, or default while it runs or when it failed.</summary>
        public TResult Result
        {
            get { return Task.Status == TaskStatus.RanToCompletion ? Task.Result : default(TResult); }
        }

        public bool IsCompleted { get { return Task.IsCompleted; } }

        public bool IsNotCompleted { get { return !Task.IsCompleted; } }

        public bool IsSuccessfullyCompleted { get { return Task.Status == TaskStatus.RanToCompletion; } }

        public bool IsFaulted { get { return Task.IsFaulted; } }

        public string ErrorMessage
        {
            get { return Task.Exception?.GetBaseException().Message; }
        }

        private async Task WatchTaskAsync(Task task)
        {
            try
            {
                await task;
            }
            catch
            {
                // The failure is shown through IsFaulted and ErrorMessage.
            }

            var handler = PropertyChanged;
            if (handler == null)
                return;
            handler(this, new PropertyChangedEventArgs(nameof(IsCompleted)));
            handler(this, new PropertyChangedEventArgs(nameof(IsNotCompleted)));
            if (task.IsFaulted)
            {
                handler(this, new PropertyChangedEventArgs(nameof(IsFaulted)));
                handler(this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
            }
            else
            {
                handler(this, new PropertyChangedEventArgs(nameof(IsSuccessfullyCompleted)));
                handler(this, new PropertyChangedEventArgs(nameof(Result)));
            }
        }
    }
}
