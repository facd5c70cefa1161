/*
 * Wraps a delegate that returns a task as a WPF command. Each run wraps the new task in a
 * NotifyTaskCompletion and publishes it as Execution. CanExecute then stays false until that task
 * ends. CommandManager is re-queried at the start and at the end of a run, so bound controls
 * disable and re-enable themselves.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CalneVo.Interview.MVVM.Async
{
    /// <summary>
    /// Lets a caller await the whole run instead of firing it through ICommand.Execute.
    /// </summary>
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync(object parameter);
    }

    /// <summary>
    /// A command that starts asynchronous work; Execution exposes the running work and its result
    /// for binding, and the command cannot run again until it ends.
    /// </summary>
    public class AsyncCommand<TResult> : IAsyncCommand, INotifyPropertyChanged
    {
        private readonly Func<Task<TResult>> command;
        private NotifyTaskCompletion<TResult> execution;

        public AsyncCommand(Func<Task<TResult>> command)
        {
            this.command = command;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Only fires when WPF re-queries commands or InvalidateRequerySuggested is called, as
        /// ExecuteAsync does around each run.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public NotifyTaskCompletion<TResult> Execution
        {
            get { return execution; }
            private set
            {
                execution = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Execution)));
            }
        }

        /// <summary>
        /// True before the first run, and after a run has ended, whether it succeeded, faulted or
        /// was cancelled.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return Execution == null || Execution.IsCompleted;
        }

        public async void Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }

        public async Task ExecuteAsync(object parameter)
        {
            // Execution is replaced before the requery, so the requery's CanExecute already sees
            // the running task and returns false.
            Execution = new NotifyTaskCompletion<TResult>(command());
            CommandManager.InvalidateRequerySuggested();
            // TaskCompletion never faults, so this await does not rethrow the command's exception;
            // the failure stays readable through Execution.
            await Execution.TaskCompletion;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
