using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DatabaseEditor
{
    /// <summary>
    /// Interaction logic for ParameterImportWindow.xaml
    /// </summary>
    public partial class ParameterImportWindow : Window
    {
        #region Constructor

        /// <summary>
        /// Creates an empty window; ImportToWindow fills it before it is shown.
        /// </summary>
        public ParameterImportWindow()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        private readonly ObservableCollection<ParameterDiff> m_rows = new ObservableCollection<ParameterDiff>();

        /// <summary>
        /// One row per configuration parameter whose value in the file differs from the database.
        /// The collection itself is never replaced, only refilled by ImportToWindow.
        /// </summary>
        public ObservableCollection<ParameterDiff> Rows
        {
            get { return m_rows; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Loads the file at path and fills Rows with its configuration values that differ from
        /// those in db. Gives false when the file cannot be loaded or when no value differs, in
        /// which case the user has already been told and the window should not be shown.
        /// </summary>
        public bool ImportToWindow(string path, ParameterDatabase db)
        {
            m_rows.Clear();

            // LoadDatabase reports its own failures in a message box.
            ParameterDatabase loaded = ParameterDatabase.LoadDatabase(path);
            if (loaded == null)
            {
                return false;
            }

            foreach (Parameter fromFile in loaded.ConfigDatabase.Parameters)
            {
                Parameter existing = db.ConfigDatabase.Find(fromFile.Pid);
                if (existing == null)
                {
                    continue;
                }

                // The numbers are compared, not the text: a change file carries no Unit, so its
                // values are formatted differently from the database's.
                if (existing.GetActualValue() != fromFile.GetActualValue())
                {
                    m_rows.Add(new ParameterDiff(existing.Pid, existing.Name, existing.Unit,
                        fromFile.ActualValue, existing.ActualValue, existing.Min, existing.Max));
                }
            }

            if (m_rows.Count == 0)
            {
                MessageBox.Show("No parameter value in the file differs from the current database.",
                    "Import Values", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the NewValue of every selected row as the ActualValue of the parameter with the
        /// same PID in db's configuration database.
        /// </summary>
        public void DoImport(ParameterDatabase db)
        {
            foreach (ParameterDiff row in m_rows)
            {
                if (!row.Selected)
                {
                    continue;
                }

                Parameter param = db.ConfigDatabase.Find(row.Pid);
                if (param == null)
                {
                    continue;
                }

                param.ActualValue = row.NewValue;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Hides the same columns as the main grid, and leaves only Selected editable.
        /// </summary>
        private void OnAutoGeneratingColumns(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (((PropertyDescriptor)e.PropertyDescriptor).IsBrowsable == false || e.PropertyName == "IsReadOnly")
            {
                e.Cancel = true;
                return;
            }

            e.Column.IsReadOnly = e.PropertyName != nameof(ParameterDiff.Selected);
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // A check box cell that is still being edited has not reached its row yet.
            m_grid.CommitEdit(DataGridEditingUnit.Row, true);
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        #endregion
    }
}
