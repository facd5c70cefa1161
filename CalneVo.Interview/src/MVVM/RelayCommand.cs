using System;
using System.Windows.Input;

namespace CalneVo.Interview.MVVM
{
    /// <summary>
    /// A command that runs a delegate; CanExecute is asked again whenever WPF re-queries commands.
    /// </summary>
    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : base(execute == null ? null : new Action<object>(_ => execute()), canExecute == null ? null : new Predicate<object>(_ => canExecute()))
        {
        }
    }

    /// <summary>
    /// A command whose delegate takes the command parameter, cast to T.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Predicate<T> canExecute;

        public RelayCommand(Action<T> execute, Predicate<T> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(Cast(parameter));
        }

        public void Execute(object parameter)
        {
            execute(Cast(parameter));
        }

        private static T Cast(object parameter)
        {
            return parameter == null ? default(T) : (T)parameter;
        }
    }
}
