/*
 * Dialog for choosing a parameter ID against a database. The user types an ID, then either checks
 * it or asks for the next free one, and OK is enabled only after one of these has confirmed the
 * current ID. IsValid carries that confirmation, and every assignment to ParameterId clears it, so
 * any edit needs a new check. The caller must set Database, because the check and next-free
 * handlers depend on it.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Input;
using System.ComponentModel;

namespace DatabaseEditor
{
    /// <summary>
    /// Interaction logic for ChangeParameterIdWindow.xaml
    /// </summary>
    public partial class ChangeParameterIdWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ChangeParameterIdWindow()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public ushort ParameterId
        {
            get { return m_pid; }
            // IsValid is cleared on every set, even for an unchanged value, so a stale check never
            // enables OK.
            set { SetProperty(ref m_pid, value); IsValid = false; }
        }

        public ParameterDatabaseWrapper Database { get; set; }

        public bool IsValid
        {
            get { return m_bValid; }
            set { SetProperty(ref m_bValid, value); }
        }

        private ushort m_pid;
        private bool m_bValid;

        private void CanCheckId(object sender, CanExecuteRoutedEventArgs e)
        {
            // ID 0 cannot be checked, and no ID can be checked without a database.
            e.CanExecute = !(ParameterId == 0 || Database == null);
        }

        private void CheckId_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            IsValid = false;

            if (Database == null)
                return;

            IsValid = Database.IsPidAvailable(ParameterId);
        }

        private void CanNextFreeId(object sender, CanExecuteRoutedEventArgs e)
        {
            // No ID can follow the largest ushort.
            e.CanExecute = !(ParameterId == ushort.MaxValue || Database == null);
        }

        private void NextFreeId_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The current ID is passed as the starting point of the search.
            var pid = Database.GetFirstAvailablePidFrom(ParameterId);

            // Assigning ParameterId clears IsValid, so IsValid has to be set true after this line,
            // not before.
            ParameterId = pid;
            IsValid = true;
        }

        private void CanOk(object sender, CanExecuteRoutedEventArgs e)
        {
            // OK stays disabled until a check or a next-free search has confirmed the current ID.
            e.CanExecute = IsValid;
        }

        private void Ok_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DialogResult = true;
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


        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
