/*
 * Dialog that collects a name and a virtual start address for a new mapping table and returns them
 * through DialogResult and its two properties. The window is its own data context and raises
 * PropertyChanged from its setters. OK accepts the values as entered without checking them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DatabaseEditor
{
    /// <summary>
    /// Interaction logic for AddVirtualMappingTableWindow.xaml
    /// </summary>
    public partial class AddVirtualMappingTableWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This start address is shown until the user changes it.
        /// </summary>
        private ushort m_table_start_address = 10000;
        private string m_table_name;

        public AddVirtualMappingTableWindow()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public string TableName
        {
            get { return m_table_name;  }
            set { SetProperty(ref m_table_name, value); }
        }

        public ushort VirtualStartAddress                   
        {
            get { return m_table_start_address; }
            set { SetProperty(ref m_table_start_address, value); } }

        protected virtual void OnPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        protected void SetProperty<T>(ref T field, T value, 
            [System.Runtime.CompilerServices.CallerMemberName] string propName = null)
        {
            // A notification goes out only on a real change, with the property name supplied by
            // CallerMemberName.
            if(!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // Closes the dialog and returns true to ShowDialog, with no validation here.
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;

        }
    }
}
