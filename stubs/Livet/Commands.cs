// Stand-in for Livet (MVVM library, not served by NuGet here): only the members the wizard calls.
using System;
using System.Windows.Input;

namespace Livet.Commands
{
    /// <summary>
    /// Base of the commands: CanExecute asks the optional Func.
    /// </summary>
    public abstract class Command : ICommand
    {
        private readonly Func<bool> _canExecute;

        protected Command(Func<bool> canExecute)
        {
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public abstract void Execute(object parameter);

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A command without a parameter.
    /// </summary>
    public class ViewModelCommand : Command
    {
        private readonly Action _execute;

        public ViewModelCommand(Action execute, Func<bool> canExecute = null)
            : base(canExecute)
        {
            _execute = execute;
        }

        public override void Execute(object parameter)
        {
            _execute();
        }
    }

    /// <summary>
    /// A command that hands its parameter to the action.
    /// </summary>
    public class ListenerCommand<T> : Command
    {
        private readonly Action<T> _execute;

        public ListenerCommand(Action<T> execute, Func<bool> canExecute = null)
            : base(canExecute)
        {
            _execute = execute;
        }

        public override void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
