/*
 * Adapts a required action and an optional predicate to ICommand; CanExecuteChanged keeps no
 * handler list of its own and passes each subscription straight on to CommandManager.
 */
using System;
using System.Windows.Input;

namespace Prinetix.WPF.Framework.Patterns
{
    /// <summary>
    /// A command whose Execute and CanExecute are handed to delegates. CanExecute is asked again whenever WPF
    /// requeries its commands (CommandManager.InvalidateRequerySuggested).
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _Execute;
        private readonly Predicate<object> _CanExecute;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // A null action is refused here, which is why Execute can call it without a check.
            if (execute == null)
                throw new ArgumentNullException("execute");
            _Execute = execute;
            _CanExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always enabled; otherwise the parameter reaches the
            // predicate unchanged.
            return _CanExecute == null || _CanExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            // Unsubscribing must pass the same delegate that was added, because removal happens on
            // CommandManager's event, not on this object.
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _Execute(parameter);
        }
    }
}
