/*
 * Adapts delegates to WPF ICommand: RelayCommand<T> casts the command parameter to T for both
 * delegates, and the non-generic form wraps parameterless delegates and ignores the parameter.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace DalbeTra.Ui.ViewModels
{
    public class RelayCommand : RelayCommand<object>
    {
        /// <summary>
        /// A null canExecute makes the command always executable.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null) : base(_ => execute(), _ => canExecute?.Invoke() ?? true) { }
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool> canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter) => canExecute?.Invoke((T)parameter) ?? true;

        public void RaiseCanExecuteChanged()
        {
            // Raised only when there is a predicate, because without one the answer is always
            // true.
            if (canExecute != null)
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Execute(object parameter) => execute((T)parameter);

        public event EventHandler CanExecuteChanged;
    }
}
