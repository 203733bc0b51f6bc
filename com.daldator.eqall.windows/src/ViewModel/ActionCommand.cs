using System;
using System.Windows.Input;

namespace com.daldator.eqall.windows.ViewModel
{
    /// <summary>
    /// A command that runs an action. Its state is asked again whenever WPF requeries the commands
    /// (CommandManager.InvalidateRequerySuggested after each call event).
    /// </summary>
    public class ActionCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public ActionCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute?.Invoke(parameter);
        }
    }
}
