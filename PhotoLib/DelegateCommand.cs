using System;
using System.Windows.Input;

namespace PhotoLib
{
    /// <summary>
    /// Delegate Command
    /// </summary>
    public class DelegateCommand : ICommand
    {
        //
        // Predicate to validate if command can execute
        //
        private readonly Predicate<object> _canExecute;
        //
        // Action to be performed
        //
        private readonly Action<object> _execute;
        //
        // Overriden event raised when CanExecuted value has changed.
        //
        public event EventHandler CanExecuteChanged;

        //
        // Constructor with execute action and CanExecute Function
        //
        public DelegateCommand(Action<Object> execute)
            : this(execute, null)
        {
        }

        //
        // Constructor with execute action and CanExecute action
        //
        public DelegateCommand(Action<Object> execute, Predicate<Object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }
        //
        // Function to check whether we can execute
        //
        public bool CanExecute(object parameter)
        {
            // With no predicate the command can always execute.
            return _canExecute == null ? true : _canExecute(parameter);
        }
        //
        // Function to perform some action
        //
        public void Execute(object parameter)
        {
            _execute(parameter);
        }
        /// <summary>
        /// Manually raise refresh CanExecute command
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            // The event is raised only by this call, so callers must invoke it whenever the
            // predicate's inputs change.
            if (this.CanExecuteChanged != null)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }
}
