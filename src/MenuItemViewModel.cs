/*
 * View model for one entry of a nested menu. Header and child MenuItems describe the entry, and
 * Command runs whatever OnExecute holds when it is executed, doing nothing if it is null.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace DatabaseEditor
{
    public class MenuItemViewModel
    {
        public string Header { get; set; }
        public ObservableCollection<MenuItemViewModel> MenuItems { get; set; }
        public Action OnExecute = null;
        private readonly ICommand _command;

        public MenuItemViewModel()
        {
            _command = new CommandViewModel(Execute);
        }

        public ICommand Command => _command;

        private void Execute()
        {
            OnExecute?.Invoke();
        }
    }
}
