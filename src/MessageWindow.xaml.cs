/*
 * Small window that shows a changeable status text. MessageText raises PropertyChanged, so a bound
 * view updates while the window stays open, as the connect step does when it moves to its next
 * stage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace DatabaseEditor
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window, INotifyPropertyChanged
    {
        private string m_text;
		public string MessageText
		{
			get { return m_text; }
            set { SetProperty(ref m_text, value); }
		}

        public MessageWindow()
        {
            InitializeComponent();
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// Changes the field and raises PropertyChanged only when the new value differs.
        /// CallerMemberName supplies the property name, so MessageText needs no explicit name.
        /// </summary>
        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propName));
                }
            }
        }
        #endregion
    }
}
