using System;
using System.Windows.Input;

namespace DatabaseEditor
{
    /// <summary>
    /// ICommand that runs a fixed action and can always execute. Because CanExecute never changes,
    /// CanExecuteChanged keeps no handlers and never fires.
    /// </summary>
    public class CommandViewModel : ICommand
    {
        private readonly Action _action;

        public CommandViewModel(Action action)
        {
            _action = action;
        }

        public void Execute(object o)
        {
            _action();
        }

        public bool CanExecute(object o)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
