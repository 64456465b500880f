/*
 * Dialog for a new parameter that accepts it only when the parameter passes its own validation and
 * its name is free in the target database. The window is its own binding source, and
 * IsSignalParameter chooses between the signal and config databases of the main window's first
 * parameter database. The PID button opens ChangeParameterIdWindow on the same parameter and
 * refreshes every binding once a new ID is applied. Callers must set Parameter before the user
 * presses OK or changes the PID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DatabaseEditor
{
    /// <summary>
    /// Interaction logic for AddParameterWindow.xaml
    /// </summary>
    public partial class AddParameterWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private Parameter m_parameter;
        private bool m_bSignalParameter;

        public AddParameterWindow()
        {
            InitializeComponent();
            // Binding to the window itself lets bindings reach Parameter and IsSignalParameter
            // directly.
            this.DataContext = this;
        }

        public bool IsSignalParameter { get {return m_bSignalParameter; }
            set { SetProperty(ref m_bSignalParameter, value); }
        }

        public Parameter Parameter
        {
            get { return m_parameter; }
            set { SetProperty(ref m_parameter, value); }
        }

        protected virtual void OnPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        protected void SetProperty<T>(ref T field, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string propName = null)
        {
            // PropertyChanged is raised only on a real change, and CallerMemberName fills propName
            // with the calling property's name.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            if (!Parameter.Validate(out string err))
            {
                MessageBox.Show(this, err, 
                    "Validation Failed", MessageBoxButton.OK, MessageBoxImage.Error);

                return;
            }


            // If the application's main window is not a MainWindow, OK does nothing and the dialog
            // stays open.
            var mainwin = Application.Current.MainWindow as MainWindow;
            if (mainwin == null)
                return;

            var db = IsSignalParameter ?
                mainwin.ParameterDatabase[0].SignalDatabase :
                mainwin.ParameterDatabase[0].ConfigDatabase;


            if (!db.IsParameterNameAvailable(Parameter.Name))
            {
                MessageBox.Show(this, "The parameter name already exist. Only unique parameter names are allowed",
                    "Validation Failed", MessageBoxButton.OK, MessageBoxImage.Error);

                return;
            }

            // Setting DialogResult closes a dialog opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnChangePid(object sender, RoutedEventArgs e)
        {
            var win = new ChangeParameterIdWindow()
            {
                ParameterId = Parameter.Pid,
                Database = Parameter.Parent
            };

            if (win.ShowDialog() == true)
            {
                Parameter.SetParameterId(win.ParameterId);
                // An empty name tells WPF that all properties changed, so bindings to the
                // parameter's members re-read the new ID.
                OnPropertyChanged(string.Empty);
            }
        }
    }
}
