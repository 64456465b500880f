/*
 * Dialog that lists database file names in a grid and lets the user open one. The names are
 * wrapped in Database objects at construction. The Open command is enabled only while a grid row
 * is selected, and SelectedDatabase maps that row back to its entry. Callers read SelectedDatabase
 * after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;

namespace DatabaseEditor
{
    /// <summary>
    /// Interaction logic for DatabaseSelectDialog.xaml
    /// </summary>
    public partial class DatabaseSelectDialog : Window, INotifyPropertyChanged
    {
        private ObservableCollection<Database> m_databases;

        public event PropertyChangedEventHandler PropertyChanged;

        public DatabaseSelectDialog(IEnumerable<string> databaseFiles)
        {
            // Each file name becomes one Database entry, in the order given.
            m_databases = new ObservableCollection<Database>(
                from name in databaseFiles
                select new Database(name));

            InitializeComponent();
        }

        private void CanOpen(object sender, CanExecuteRoutedEventArgs e)
        {
            // Open needs a selected row, and an index of -1 means none is selected.
            e.CanExecute = !(m_gridDatabases.SelectedIndex == -1);
        }

        
        private void OpenCommandExecute(object sender, ExecutedRoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelCommandExecute(object sender, ExecutedRoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public ObservableCollection<Database> Databases
        {
            get
            {
                return m_databases;
            }

            private set { SetProperty(ref m_databases, value); }
        }

        public Database SelectedDatabase
        {
            get
            {
                if (m_gridDatabases.SelectedIndex == -1)
                    return null;

                // The collection is indexed by row position, so the result matches the selected
                // row only while the grid shows Databases in collection order.
                return m_databases[m_gridDatabases.SelectedIndex];
            }
        }

        /// <summary>
        /// Row item that holds one file name.
        /// </summary>
        public class Database
        {
            public Database(string name)
            {
                Name = name;
            }

            public string Name { get; set; }
        }

        protected virtual void OnPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        protected void SetProperty<T>(ref T field, T value, 
            [System.Runtime.CompilerServices.CallerMemberName] string propName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
    }
}
