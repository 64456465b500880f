/*
 * Dialog that asks for a group name under a title set by the caller. Both values are dependency
 * properties that default to an empty string, so they can be bound and set before ShowDialog, and
 * the caller reads GroupName after the dialog returns true. On load, the name box gets focus with
 * its text selected.
 */
using System.Windows;
using System.Windows.Controls;

namespace DatabaseEditor
{
    /// <summary>
    /// Interaction logic for GroupNameDialog.xaml
    /// </summary>
    public partial class GroupNameDialog : Window
    {
        public GroupNameDialog()
        {
            InitializeComponent();
        }

        public string GroupName
        {
            get { return (string)GetValue(GroupNameProperty); }
            set { SetValue(GroupNameProperty, value); }
        }

        public string DialogTitle
        {
            get { return (string)GetValue(DialogTitleProperty); }
            set { SetValue(DialogTitleProperty, value); }
        }
        
        public static readonly DependencyProperty GroupNameProperty =
           DependencyProperty.Register(nameof(GroupName), typeof(string), typeof(GroupNameDialog),
               new PropertyMetadata(string.Empty));


        public static readonly DependencyProperty DialogTitleProperty =
           DependencyProperty.Register(nameof(DialogTitle), typeof(string), typeof(GroupNameDialog),
               new PropertyMetadata(string.Empty));

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Selecting all the text lets the first keystroke replace a preset name.
            m_groupNameEdit.Focus();
            m_groupNameEdit.SelectAll();
        }
    }
}
