/*
 * The main window holds the loaded databases, the collection the grid shows, the file to save to,
 * the connection info from a drive load and the user mode in m_system_info. WPF calls the CanX
 * handlers to enable or disable commands and the matching Executed handlers to run them. Each load
 * path (OpenDatabaseFromCode, the release dialog, the drive dialog) replaces m_parameterDatabase
 * and m_dbShown and then raises PropertyChanged so bindings read them again. Nearly every action
 * works on m_parameterDatabase[0], either directly or through CurrentDatabase. The mode gates
 * editing: plain xml files open in Advanced mode, while releases and drive databases open in Basic
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Globalization;
using System.Threading;

namespace DatabaseEditor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Private members
        private static readonly string APPLICATION_VERSION = "1.12.0.ab1340b9";
        private static readonly string APPLICATION_NAME = "Database Editor";
        /// <summary>
        /// The rows the grid binds to through the Database property. Handlers replace or null this
        /// field instead of clearing it, so each replacement must be followed by
        /// NotifyPropertyChanged("Database") or the grid keeps the old collection.
        /// </summary>
        private ObservableCollection<Parameter> m_dbShown = new ObservableCollection<Parameter>();
        /// <summary>
        /// Stays null until New or one of the open paths runs, which is why the CanX handlers check
        /// for null and Count before enabling anything.
        /// </summary>
        private ObservableCollection<ParameterDatabase> m_parameterDatabase;
        /// <summary>
        /// The target of Save. Empty or whitespace sends Save through SaveAs. The drive load and
        /// SaveAs set it; OpenDatabaseFromCode sets it to the opened path.
        /// </summary>
        private string m_strCurrentFile;
        /// <summary>
        /// Set only by the drive load and nulled by OpenDatabaseFromCode. CanExportToDrive and
        /// CanReboot use its presence, LocalDb and RemoteDbChangesPath to enable the drive
        /// commands.
        /// </summary>
        private ProjectInfo m_info;
        private SearchOptions m_searchOptions;
        private string m_strWindowTitle;
        /// <summary>
        /// Taken from the "SystemInfo" resource. Its Mode and MappingTableSelected are the state
        /// that the command checks, column generation and edit handlers all read.
        /// </summary>
        private SystemInfo m_system_info;
        /// <summary>
        /// Backs the MappingTableSelected property, which raises its own change notification. The
        /// handlers read m_system_info.MappingTableSelected instead.
        /// </summary>
        private bool m_bMappingTableSelected;

        /// <summary>
        /// Both dependency properties default to false and are reached through the
        /// ShowChangedFromDefault and ShowNotMemberOfAnyGroup wrappers.
        /// </summary>
        public static readonly DependencyProperty ShowChangedFromDefaultProperty =
            DependencyProperty.Register("ShowChangedFromDefault", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        public static readonly DependencyProperty ShowNotMemberOfAnyGroupProperty =
            DependencyProperty.Register("ShowNotMemberOfAnyGroup", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
        #endregion

        #region Constructor
        public event PropertyChangedEventHandler PropertyChanged;

        public MainWindow()
        {
            // en-US is set for this thread and as the default for later threads, so number text
            // formats with a dot on any machine. For example, Convert.ToString(1.5) in
            // ShowBitEditor gives "1.5".
            CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            // TryFindResource returns null when the key is missing. Most handlers then read
            // m_system_info.Mode without a null check.
            m_system_info = TryFindResource("SystemInfo") as SystemInfo;

            m_searchOptions = new SearchOptions();
            WindowTitle = string.Concat(APPLICATION_NAME, " ", APPLICATION_VERSION);

            // Search options and the title are set before InitializeComponent and DataContext, so
            // the first binding pass already finds them.
            InitializeComponent();
            DataContext = this;

            // Index 0 is the executable path, so Length 2 means exactly one argument. For example,
            // "editor.exe db.xml" opens db.xml at startup. Any other argument, including ".XML" in
            // upper case, is ignored here.
            string[] args = Environment.GetCommandLineArgs();
            if (args != null && args.Length == 2)
            {
                string path = args[1];

                if (path.EndsWith(".xml"))
                {
                    OpenDatabaseFromCode(path);
                }
            }
        }

        private void CanNew(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CanOpen(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CanSave(object sender, CanExecuteRoutedEventArgs e)
        {
            // Save is off in Basic mode, so release and drive databases can only leave the editor
            // through the export commands.
            e.CanExecute = m_parameterDatabase != null && m_parameterDatabase.Count != 0 && m_system_info.Mode != UserMode.Basic;
        }

        private void CanExport(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = m_parameterDatabase != null && m_parameterDatabase.Count != 0;
        }

        /// <summary>
        /// CanExecute defaults to false, so an early return while the tree is not built yet keeps
        /// the command disabled. Basic mode differs from Advanced only in that a selected mapping
        /// table turns it off. Otherwise a selected group or database wrapper node is required in
        /// both modes.
        /// </summary>
        private void CanAddParameter(object sender, CanExecuteRoutedEventArgs e)
        {
            if(m_tree == null)
            {
                return;
            }

            if(m_system_info.Mode == UserMode.Basic)
            {
                if(m_system_info?.MappingTableSelected == true)
                {
                    e.CanExecute = false;
                }
                else if (m_tree.SelectedItem is ParameterGroup)
                {
                    e.CanExecute = true;
                }
                else if (m_tree.SelectedItem is ParameterDatabaseWrapper)
                {
                    e.CanExecute = true;
                }
                else
                {
                    e.CanExecute = false;
                }
            }
            else
            {
                e.CanExecute = m_tree.SelectedItem is ParameterGroup || m_tree.SelectedItem is ParameterDatabaseWrapper;
            }
        }

        /// <summary>
        /// Deleting, adding and renaming groups changes the database structure, so these checks
        /// allow it only outside Basic mode.
        /// </summary>
        private void CanDeleteGroup(object sender, CanExecuteRoutedEventArgs e)
        {
            if(m_system_info.Mode == UserMode.Basic || m_tree == null)
            {
                e.CanExecute = false;
            }
            else
            {
                e.CanExecute = m_tree.SelectedItem is ParameterGroup;
            }
        }

        private void CanAddGroup(object sender, CanExecuteRoutedEventArgs e)
        {
            if (m_system_info.Mode == UserMode.Basic || m_tree == null)
            {
                e.CanExecute = false;
            }
            else
            {
                e.CanExecute = m_tree.SelectedItem is ParameterDatabaseWrapper || m_tree.SelectedItem is ParameterGroup;
            }
        }

        /// <summary>
        /// Only Advanced mode, because MakeActualDefaultExecute rewrites the default values
        /// themselves.
        /// </summary>
        private void CanMakeActualDefault(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = m_system_info.Mode == UserMode.Advanced && m_parameterDatabase != null && m_parameterDatabase.Count != 0;
        }

        #region OpenCommandExecute

        /// <summary>
        /// Cancelling the dialog leaves the current database untouched. On OK the collections are
        /// replaced and the grid is emptied first. Then the dialog's database, connection info and
        /// release name are taken over. For example, a release named R gives the title
        /// "&lt;name&gt; &lt;version&gt; - &lt;db name&gt; - &lt;host&gt;:&lt;port&gt; - R".
        /// </summary>
        private void OpenDatabaseFromDriveCommandExecute(object sender, ExecutedRoutedEventArgs e)
        {
            var loadWindow = new LoadDatabaseFromRelease();
            loadWindow.Owner = this;
            loadWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if(loadWindow.ShowDialog() != true)
            {
                return;
            }

            m_parameterDatabase = new ObservableCollection<ParameterDatabase>();
            m_dbShown = new ObservableCollection<Parameter>();
            // Raised here so the grid drops its old rows before the new database is added.
            NotifyPropertyChanged("Database");

            ParameterDatabase database = loadWindow.Database;
            // A null database from the dialog leaves the collection empty, so the CanX checks on
            // Count disable most commands.
            if (database != null)
            {
                m_parameterDatabase.Add(database);
            }

            m_info = loadWindow.Info;

            if(string.IsNullOrWhiteSpace(loadWindow.ReleaseName))
            {
                // DatabaseName reads CurrentDatabase, so it is null when the dialog gave no
                // database.
                WindowTitle = string.Format("{0} {1} - {2} - {3}:{4}", APPLICATION_NAME, APPLICATION_VERSION, DatabaseName, m_info.Host, m_info.HostPort);
            }
            else
            {
                WindowTitle = string.Format("{0} {1} - {2} - {3}:{4} - {5}", APPLICATION_NAME, APPLICATION_VERSION, DatabaseName, m_info.Host, m_info.HostPort, loadWindow.ReleaseName);
            }
            
            // An empty current file sends a later Save to SaveAs, although CanSave already blocks
            // Save in the Basic mode set below.
            m_strCurrentFile = string.Empty;

            m_system_info.Mode = UserMode.Basic;
            // An empty property name tells bindings that every property changed, so the tree, the
            // title and the command states are all read again.
            NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Copies actual values to defaults only in the ConfigDatabase of each loaded database.
        /// Signal parameters are left as they are.
        /// </summary>
        private void MakeActualDefaultExecute(object sender, ExecutedRoutedEventArgs e)
        {
            foreach (ParameterDatabase db in m_parameterDatabase)
            {
                db.ConfigDatabase.CopyActualValuesToDefault();
            }
        }

        /// <summary>
        /// Builds the path from the root group down to the selected group by walking the visual
        /// TreeViewItem ancestors of the command source. For example, C nested in B nested in A
        /// gives ["A", "B", "C"]. The command is expected to come from the group's TreeViewItem.
        /// </summary>
        private void DeleteGroup_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ParameterGroup group = m_tree.SelectedItem as ParameterGroup;
            if(group == null)
            {
                return;
            }

            ParameterDatabaseWrapper db = group.Parent;
            TreeViewItem originalSource = (TreeViewItem)e.OriginalSource;

            List<string> path_to_group = new List<string>();
            path_to_group.Add(group.TrueName);
            for (TreeViewItem parent = GetParentItem(originalSource); parent != null; parent = GetParentItem(parent)){
                ParameterGroup parent_group = parent.Header as ParameterGroup;
                // The first ancestor whose header is not a group, such as the database wrapper
                // node, ends the path.
                if(parent_group == null)
                {
                    break;
                }

                // Inserting at the front keeps the list in root-first order while the walk goes
                // upward.
                path_to_group.Insert(0, parent_group.TrueName);
            }

            if (db == null)
            {
                return;
            }

            db.RemoveGroup(group, path_to_group);
            // The grid may be showing the members of the removed group, so it is emptied.
            m_dbShown = null;
            NotifyPropertyChanged("Database");
        }

        /// <summary>
        /// The dialog starts with the current name. If the parent wrapper reports the new name as
        /// taken, the rename is dropped without any message.
        /// </summary>
        private void RenameGroup_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ParameterGroup group = m_tree.SelectedItem as ParameterGroup;
            if (group == null)
            {
                return;
            }

            GroupNameDialog win = new GroupNameDialog();
            win.DialogTitle = "Rename a group";
            win.GroupName = group.TrueName;
            if(win.ShowDialog() != true)
            {
                return;
            }

            if(group.Parent.HasGroupWithName(win.GroupName))
            {
                return;
            }

            group.TrueName = win.GroupName;
        }

        /// <summary>
        /// With a database wrapper selected, the wrapper creates a top-level group through
        /// AddGroup. With a group selected, a new child group goes into that group's Children.
        /// Unlike rename, neither branch checks for duplicate names.
        /// </summary>
        private void AddGroup_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ParameterDatabaseWrapper parent_db = m_tree.SelectedItem as ParameterDatabaseWrapper;
            if(parent_db != null)
            {
                GroupNameDialog db_win = new GroupNameDialog();
                db_win.Owner = this;
                db_win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                db_win.DialogTitle = "Add New Group";
                db_win.GroupName = "New Group";
                if (db_win.ShowDialog() == true)
                {
                    parent_db.AddGroup(db_win.GroupName);
                }
                return;
            }

            ParameterGroup parent_group = m_tree.SelectedItem as ParameterGroup;
            if(parent_group == null)
            {
                return;
            }

            GroupNameDialog win = new GroupNameDialog();
            win.DialogTitle = "Add New Group";
            win.GroupName = "New Group";
            if(win.ShowDialog() != true)
            {
                return;
            }

            ParameterGroup group = new ParameterGroup(win.GroupName);
            // Parent is the owning database wrapper, not the enclosing group. Nesting exists only
            // through the Children collection.
            group.Parent = parent_group.Parent;

            parent_group.Children.Add(group);
        }

        /// <summary>
        /// Creates one empty database named "New" with version "1.0.0". m_strCurrentFile, m_info
        /// and the mode keep their previous values.
        /// </summary>
        private void NewCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            m_parameterDatabase = new ObservableCollection<ParameterDatabase>();
            ParameterDatabase db = new ParameterDatabase();
            db.Name = "New";
            db.Version = "1.0.0";
            m_parameterDatabase.Add(db);
            m_dbShown = new ObservableCollection<Parameter>();
            NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Both open dialogs only choose the default filter. OpenDatabaseFromCode picks the loader
        /// from the chosen file's extension.
        /// </summary>
        private void OpenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.FileName = "Database";
            openFileDlg.DefaultExt = ".xml";
            openFileDlg.Filter = "Database files (.xml)|*.xml|Release files (.zip;.yfi)|*.zip;*.yfi";
            if (openFileDlg.ShowDialog() != true)
            {
                return;
            }

            OpenDatabaseFromCode(openFileDlg.FileName);
        }

        private void OpenReleaseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.FileName = "Database";
            openFileDlg.DefaultExt = ".zip";
            openFileDlg.Filter = "Release files (.zip;.yfi)|*.zip;*.yfi| Database files(.xml) | *.xml";
            if (openFileDlg.ShowDialog() != true)
            {
                return;
            }

            OpenDatabaseFromCode(openFileDlg.FileName);
        }
        #endregion

        #region SaveCommandExecute

        /// <summary>
        /// The first Save without a known path acts as Save As. After that, saves go straight to
        /// m_strCurrentFile.
        /// </summary>
        private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(m_strCurrentFile))
            {
                SaveAs();
            }
            else
            {
                Save(m_strCurrentFile);
            }
        }

        private void SaveAsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SaveAs();
        }

        #endregion
        #region ToolMenuCommandExecute

        /// <summary>
        /// Validates only the first loaded database and shows its message in either case.
        /// </summary>
        private void Validate_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            string message;
            if (m_parameterDatabase[0].Validate(out message))
            {
                MessageBox.Show("Validate returned OK", "Validation Result", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else
            {
                MessageBox.Show("Validate failed with the following error message:\r\n" + message, "Validation Result", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

        }

        /// <summary>
        /// Checks the selected rows in selection order and reports only the first failure. Rows
        /// that are not parameters are skipped, and an empty selection reports OK.
        /// </summary>
        private void ValidateParameters_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            foreach (object o in m_grid.SelectedItems)
            {
                Parameter p = o as Parameter;
                if (p != null)
                {
                    string message;
                    if (!p.Validate(out message))
                    {
                        MessageBox.Show("Validate failed with the following error message:\r\n" + message, "Validation Result", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                }
            }

            MessageBox.Show("Validate returned OK", "Validation Result", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void CanRemoveFromGroup(object sender, CanExecuteRoutedEventArgs e)
        {
            // The ?. covers the time before the tree exists. A null SelectedItem is not a
            // ParameterGroup, so the result is false.
            e.CanExecute = m_system_info.Mode == UserMode.Advanced && m_tree?.SelectedItem is ParameterGroup;
        }

        /// <summary>
        /// Removes the selected parameters' pids from the group's member list only; the parameters
        /// stay in the database. IndexOf finds the first entry, so each selected row removes at
        /// most one occurrence. Rows whose pid is not a member are skipped.
        /// </summary>
        private void RemoveParametersFromGroup_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ParameterGroup group = m_tree.SelectedItem as ParameterGroup;
            if (group == null)
            {
                return;
            }

            foreach (object o in m_grid.SelectedItems)
            {
                Parameter p = o as Parameter;
                if (p == null)
                {
                    continue;
                }

                int index = group.Members.IndexOf(p.Pid);
                if (index < 0)
                {
                    continue;
                }

                group.Members.RemoveAt(index);
            }

            // Update runs after all removals, and the grid is rebuilt from the group's new member
            // list.
            group.Update();
            UpdateGridFromGroup(group);
        }
        #endregion

        #region ConfigurationMenuCommandExecute
        /// <summary>
        /// The target wrapper is the selected group's Parent or the selected wrapper. The new pid
        /// is chosen before the dialog opens, and nothing changes if the dialog is cancelled. When
        /// a group is selected, the new pid is also added to that group's members.
        /// </summary>
        private void AddParameter_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ParameterGroup group = m_tree.SelectedItem as ParameterGroup;
            ParameterDatabaseWrapper db = group != null ? group.Parent : m_tree.SelectedItem as ParameterDatabaseWrapper;
            if (db == null)
            {
                return;
            }

            Parameter param;
            int selected_index = -1;
            if (m_grid.SelectedItem != null)
            {
                Parameter p = m_grid.SelectedItem as Parameter;
                if (p == null)
                {
                    // A selected row that is not a Parameter stops the whole command.
                    return;
                }

                // The pid search starts from the selected row's pid, and the new row is later
                // placed right after it. The parameter holds its wrapper only through a
                // WeakReference, so it does not keep the wrapper alive.
                param = new Parameter("", db.GetFirstAvailablePidFrom(p.Pid), new WeakReference<ParameterDatabaseWrapper>(db));
                // If the selected row belongs to another wrapper, IndexOf gives -1 and the new
                // parameter is appended instead.
                selected_index = db.Parameters.IndexOf(p);
            }
            else
            {
                param = new Parameter("", db.GetAvailablePid(), new WeakReference<ParameterDatabaseWrapper>(db));
            }

            if (m_system_info.Mode == UserMode.Basic)
            {
                // Parameters added in Basic mode are custom, which lets Basic users edit and
                // delete them later.
                param.MakeCustom();
            }

            var win = new AddParameterWindow();
            win.Parameter = param;
            win.IsSignalParameter = db.IsSignalDatabase;
            win.Owner = this;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (win.ShowDialog() != true)
            {
                return;
            }

            if (selected_index == -1)
            {
                db.Parameters.Add(param);
            }
            else
            {
                // For example, with the selected row at index 4 the new parameter goes to index 5.
                db.Parameters.Insert(selected_index + 1, param);
            }

            if (group != null)
            {
                group.Members.Add(param.Pid);
                UpdateGridFromGroup(group);
            }
            else
            {
                UpdateGridFromDbWrapper(db);
            }
        }

        private void ExportChangedFromDefault_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SaveFileDialog saveFileDlg = new SaveFileDialog();
            saveFileDlg.FileName = "Changed";
            saveFileDlg.DefaultExt = ".xml";
            saveFileDlg.Filter = "xml files (.xml)|*.xml";

            if (saveFileDlg.ShowDialog() != true)
            {
                return;
            }

            // A null or empty export writes nothing, not even an empty file. Trailing NUL
            // characters are cut before writing.
            string text = m_parameterDatabase[0].ExportChangedFromDefaultToString();
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            File.WriteAllText(saveFileDlg.FileName, text.TrimEnd('\0'));
        }

        /// <summary>
        /// The chosen file is loaded into the import window before it is shown, and a false result
        /// from ImportToWindow stops the flow. Changes reach the first database only through
        /// DoImport after the user confirms. The event argument is not used, which lets CleanImport
        /// call this with null.
        /// </summary>
        private void ImportValues_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.FileName = "Database";
            openFileDialog.DefaultExt = ".xml";
            openFileDialog.Filter = "Text documents (.xml)|*.xml";

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            ParameterImportWindow win = new ParameterImportWindow();
            win.Owner = this;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (!win.ImportToWindow(openFileDialog.FileName, m_parameterDatabase[0]))
            {
                return;
            }

            if (win.ShowDialog() != true)
            {
                return;
            }

            win.DoImport(m_parameterDatabase[0]);
        }
        #endregion

        /// <summary>
        /// Enabled only for a Hex parameter whose current cell has a header. ActualValue is allowed
        /// in both modes; Min, Max and DefaultValue only outside Basic mode. Any other column is
        /// never allowed. For example, Basic mode on DefaultValue gives false.
        /// </summary>
        private void CanShowBitEditor(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            if(m_grid == null)
            {
                return;
            }

            Parameter current_parameter = m_grid.SelectedItem as Parameter;
            if(current_parameter == null || current_parameter.Unit != "Hex")
            {
                return;
            }

            DataGridCellInfo currentCell = m_grid.CurrentCell;
            if (!currentCell.IsValid ||
                currentCell.Column == null ||
                currentCell.Column.Header == null)
            {
                return;
            }

            string col_name = currentCell.Column.Header.ToString();
            if(col_name == "Min" || col_name == "Max" || col_name == "DefaultValue")
            {
                if(m_system_info.Mode == UserMode.Basic)
                {
                    return;
                }
            }
            else if(col_name != "ActualValue")
            {
                return;
            }
            e.CanExecute = true;
        }

        /// <summary>
        /// The editor gets the value, the comment, the parameter's bit size and ulong.MaxValue. The
        /// result is turned back into text with the en-US culture set in the constructor. Cancel
        /// gives false and a null value.
        /// </summary>
        private bool ShowBitEditor(double input, Parameter param, out string new_value)
        {
            BitEditWindow win = new BitEditWindow(param.Name);
            win.SetValue(input, param.Comment, param.GetBitSize(), ulong.MaxValue);
            if(win.ShowDialog() == true)
            {
                new_value = Convert.ToString(win.ToDouble());
                return true;
            }
            else
            {
                new_value = null;
                return false;
            }
        }

        /// <summary>
        /// Writes the edited value into the property named by the current column. If the command
        /// came from a cell showing a TextBlock, the whole parameter is validated and that cell's
        /// binding is marked invalid.
        /// </summary>
        private void ShowBitEditor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Parameter current_parameter = m_grid.SelectedItem as Parameter;
            if (current_parameter == null || current_parameter.Unit != "Hex")
            {
                return;
            }
            DataGridCellInfo currentCell = m_grid.CurrentCell;

            string col_name = currentCell.Column.Header.ToString();
            if (col_name == "Min")
            {
                string input;
                if (ShowBitEditor(current_parameter.GetMinValue(), current_parameter, out input))
                {
                    current_parameter.Min = input;
                }
            }
            else if(col_name == "Max")
            {
                string input;
                if (ShowBitEditor(current_parameter.GetMaxValue(), current_parameter, out input))
                {
                    current_parameter.Max = input;
                }
            }
            else if(col_name == "ActualValue")
            {
                string input;
                if (ShowBitEditor(current_parameter.GetActualValue(), current_parameter, out input))
                {
                    current_parameter.ActualValue = input;
                }
            }
            else if(col_name == "DefaultValue")
            {
                string input;
                if (ShowBitEditor(current_parameter.GetDefaultValue(), current_parameter, out input))
                {
                    current_parameter.DefaultValue = input;
                }
            }
            else
            {
                // Other columns return before validation, so no cell is marked.
                return;
            }

            DataGridCell cell = e.OriginalSource as DataGridCell;
            if(cell == null)
            {
                return;
            }

            TextBlock textBlock = cell.Content as TextBlock;
            if(textBlock == null)
            {
                return;
            }

            // The expression is taken from the cell's TextBlock so the error shows on that cell.
            // The rule object attached to the error is m_parameterValidationRule.
            BindingExpression be = textBlock.GetBindingExpression(TextBlock.TextProperty);

            // Manualy validate and mark the cell as invalid if needed. No need to clear.
            string message;
            if (!current_parameter.Validate(out message))
            {
                ValidationError validationError = new ValidationError(m_parameterValidationRule, be);
                validationError.ErrorContent = message;

                Validation.MarkInvalid(be, validationError);
            }
        }

        private void CanPrint(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private async void Print_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // An async void handler, so Print runs without blocking the command system. An
            // exception thrown after the await reaches the dispatcher.
            await Print();
        }

        /// <summary>
        /// Drive commands need connection info from a drive load that is not local and has a path
        /// for remote changes. CanReboot applies the same test.
        /// </summary>
        private void CanExportToDrive(object sender, CanExecuteRoutedEventArgs e)
        {
            if(m_info == null ||
                m_info.LocalDb ||
                string.IsNullOrWhiteSpace(m_info.RemoteDbChangesPath))
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = true;
        }

        private async void ExportToDriveExecute(object sender, ExecutedRoutedEventArgs e)
        {
            string message;
            // A database that fails validation is never sent. The user sees the same message as
            // the Validate command.
            if (!m_parameterDatabase[0].Validate(out message))
            {
                MessageBox.Show("Validate failed with the following error message:\r\n" + message, "Validation Result", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            MessageWindow msgWin = new MessageWindow();
            msgWin.Owner = this;
            msgWin.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            msgWin.MessageText = "Exporting database changes to the Drive";
            // The progress window is shown without a modal loop so the awaited export can run; it
            // is closed whether or not ExportChanges throws.
            msgWin.Show();
            try
            {
                // ExportChanges uses m_info to reach the device. Any exception is shown by message
                // only.
                await LoadDatabaseFromRelease.ExportChanges(m_parameterDatabase[0], m_info);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "Failed to export database changes to the device");
            }
            finally
            {
                msgWin.Close();
            }
        }

        private void CanReboot(object sender, CanExecuteRoutedEventArgs e)
        {
            if(m_info == null ||
                m_info.LocalDb ||
                string.IsNullOrWhiteSpace(m_info.RemoteDbChangesPath))
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = true;
        }

        private async void Reboot_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Without a host there is nothing to connect to. Connect receives the host and port
            // exactly as the drive load stored them.
            if(m_info == null || string.IsNullOrWhiteSpace(m_info.Host))
            {
                return;
            }

            Cursor = Cursors.Wait;
            // The reboot call blocks, so it runs on a pool thread to keep the UI responsive; a
            // failure to connect or reboot is reported and the cursor is restored.
            try
            {
                ScpCommunicationLib.IMaintenanceService service = ScpCommunicationLib.MaintenanceServiceResolver.Connect(m_info.Host, m_info.HostPort);
                await Task.Run(() => {
                    service.Reboot();
                });
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "Failed to reboot the device");
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }
        }

        private void CanSearch(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = m_parameterDatabase != null && m_parameterDatabase.Count != 0;
        }

        /// <summary>
        /// The tree selection and the grid are cleared before the criteria are checked. So a search
        /// with no text and no filters leaves an empty grid.
        /// </summary>
        private void Search_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DeselectGroup();
            m_dbShown = new ObservableCollection<Parameter>();
            NotifyPropertyChanged("Database");

            // Text or at least one of the three filters must be set. Otherwise every parameter
            // would match.
            if (string.IsNullOrWhiteSpace(m_searchOptions.Text) && !m_searchOptions.ChangedFromDefault && !m_searchOptions.EmptyComment && !m_searchOptions.IsCustomParameter)
            {
                return;
            }

            // With both sections chosen, config matches come first in the grid, followed by signal
            // matches.
            if (m_searchOptions.ConfigParameters)
            {
                SearchAndAdd(m_parameterDatabase[0].ConfigDatabase.Parameters);
            }

            if (m_searchOptions.SignalParameters)
            {
                SearchAndAdd(m_parameterDatabase[0].SignalDatabase.Parameters);
            }
        }

        /// <summary>
        /// Mapping tables can be created only in Basic mode with m_system_info available.
        /// </summary>
        private void CanCreateNewMappingTable(object sender, CanExecuteRoutedEventArgs e)
        {
            if(m_system_info == null ||
                m_system_info.Mode != UserMode.Basic)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = true;
        }

        private void CreateNewMappingTable_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            AddVirtualMappingTableWindow win = new AddVirtualMappingTableWindow();
            win.Owner = this;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if(win.ShowDialog() != true)
            {
                return;
            }

            // The table gets the dialog's name and start address and is added to the first
            // database's signal section. Names are not checked for duplicates here.
            m_parameterDatabase[0].SignalDatabase.VirtualMappingTables.Add(new VirtualMappingTable { Name = win.TableName, VirtualStartAddress = win.VirtualStartAddress });
        }

        private void CanRemoveMappingTable(object sender, CanExecuteRoutedEventArgs e)
        {
            if(m_system_info.Mode != UserMode.Basic || m_mappingTree == null)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = m_mappingTree.SelectedItem is VirtualMappingTable;
        }

        /// <summary>
        /// The grid is emptied because it may be showing the removed table's parameters.
        /// </summary>
        private void RemoveMappingTable_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            VirtualMappingTable selected_table = m_mappingTree.SelectedItem as VirtualMappingTable;
            if(selected_table == null)
            {
                return;
            }

            // ParameterDatabase is the property over m_parameterDatabase, so this is the same
            // first database.
            ParameterDatabase[0].SignalDatabase.VirtualMappingTables.Remove(selected_table);
            m_dbShown = null;
            NotifyPropertyChanged("Database");
        }

        /// <summary>
        /// Needs a mapping table shown in the grid, a table selected in the mapping tree, and at
        /// least one selected row.
        /// </summary>
        private void CanRemoveFromMappingTable(object sender, CanExecuteRoutedEventArgs e)
        {
            if(m_system_info.MappingTableSelected == false || (m_mappingTree.SelectedItem is VirtualMappingTable) == false)
            {
                e.CanExecute = false;
                return;
            }

            if(m_grid.SelectedItems.Count == 0)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = true;
        }

        /// <summary>
        /// Each selected row is matched to a mapping by its VirtualAddress, which
        /// UpdateGridFromMappingTable copied from the table. Rows with no match are skipped.
        /// Afterwards the grid is rebuilt from the table.
        /// </summary>
        private void RemoveFromMappingTable_Excecute(object sender, ExecutedRoutedEventArgs e)
        {
            VirtualMappingTable selected_table = m_mappingTree.SelectedItem as VirtualMappingTable;
            if(selected_table == null)
            {
                return;
            }

            foreach(Parameter param in m_grid.SelectedItems)
            {
                VirtualMapping virt_param = selected_table.Parameters.FirstOrDefault((vp) => { return vp.VirtualAddress == param.VirtualAddress; });
                if(virt_param == null)
                {
                    continue;
                }

                selected_table.Parameters.Remove(virt_param);
            }

            UpdateGridFromMappingTable(selected_table);
        }

        /// <summary>
        /// Every early return leaves CanExecute false. A mapping-table view never allows deletion.
        /// Advanced mode allows any selection. Basic mode allows it only when every selected row is
        /// a custom parameter, so one built-in row disables the whole delete.
        /// </summary>
        private void CanDeleteParameter(object sender, CanExecuteRoutedEventArgs e)
        {
            if(m_system_info.MappingTableSelected == true || m_grid == null || m_parameterDatabase == null)
            {
                return;
            }

            if(m_grid.SelectedItems.Count == 0)
            {
                return;
            }

            if(m_system_info.Mode == UserMode.Advanced)
            {
                e.CanExecute = true;
                return;
            }

            foreach(object obj in m_grid.SelectedItems)
            {
                Parameter param = obj as Parameter;
                if(param == null || param.IsCustom == false)
                {
                    return;
                }
            }

            e.CanExecute = true;
        }

        private void DeleteParameter_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if(m_system_info.MappingTableSelected == true)
            {
                return;
            }

            // The database is given the selected rows and the mode. Then the grid is rebuilt from
            // the selected tree node; if neither a group nor a wrapper is selected, the grid keeps
            // its current rows.
            m_parameterDatabase[0].DeleteParameters(m_grid.SelectedItems, m_system_info.Mode);

            ParameterGroup group = m_tree.SelectedItem as ParameterGroup;
            if(group != null)
            {
                UpdateGridFromGroup(group);
            }
            else
            {
                ParameterDatabaseWrapper wrapper = m_tree.SelectedItem as ParameterDatabaseWrapper;
                if(wrapper != null)
                {
                    UpdateGridFromDbWrapper(wrapper);
                }
            }
        }

        private void CanExportToPython(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = m_parameterDatabase != null && m_parameterDatabase.Count != 0;
        }

        /// <summary>
        /// Same write rules as the changed-values export: empty text writes nothing and trailing
        /// NUL characters are cut.
        /// </summary>
        private void ExportToPython_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            SaveFileDialog saveFileDlg = new SaveFileDialog();
            saveFileDlg.FileName = "Parameters";
            saveFileDlg.DefaultExt = ".py";
            saveFileDlg.Filter = "python files (.py)|*.py";

            if (saveFileDlg.ShowDialog() != true)
            {
                return;
            }

            string text = m_parameterDatabase[0].ExportToPython();
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            File.WriteAllText(saveFileDlg.FileName, text.TrimEnd('\0'));
        }

        private void CanResetToDefault(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = m_parameterDatabase != null && m_parameterDatabase.Count != 0;
        }

        /// <summary>
        /// Resets only the ConfigDatabase of each loaded database. There is no confirmation.
        /// </summary>
        private void ResetToDefault(object sender, ExecutedRoutedEventArgs e)
        {
            foreach (ParameterDatabase db in m_parameterDatabase)
            {
                db.ConfigDatabase.ResetToDefault();
            }
        }

        /// <summary>
        /// Every selected row must be a parameter with a parent in a config database; a single
        /// signal parameter or orphan row disables the command.
        /// </summary>
        private void CanResetSelectedToDefualt(object sender, CanExecuteRoutedEventArgs e)
        {
            if(m_grid == null || m_grid.SelectedItems.Count == 0)
            {
                return;
            }

            foreach (object obj in m_grid.SelectedItems)
            {
                Parameter param = obj as Parameter;
                if(param == null || param.Parent == null || param.Parent.IsSignalDatabase)
                {
                    return;
                }
            }

            e.CanExecute = true;
        }

        private void ResetSelectedToDefualt(object sender, ExecutedRoutedEventArgs e)
        {
            // Stops at the first row that fails the check, so rows after it are not reset.
            // Parameters already at their default are not assigned again.
            foreach (object obj in m_grid.SelectedItems)
            {
                Parameter param = obj as Parameter;
                if (param == null || param.Parent == null || param.Parent.IsSignalDatabase)
                {
                    return;
                }

                if(param.ActualValue != param.DefaultValue)
                {
                    param.ActualValue = param.DefaultValue;
                }
            }
        }

        /// <summary>
        /// Clears m_info, so the drive commands turn off, and resets both collections. The loader
        /// and the mode are chosen by extension: .xml loads directly in Advanced mode; .zip or .yfi
        /// loads from a release in Basic mode. Any other extension leaves the collection empty. For
        /// example, "set.YFI" is treated as a release, giving the title "&lt;name&gt;
        /// &lt;version&gt; - &lt;db name&gt; - &lt;release&gt;".
        /// </summary>
        private void OpenDatabaseFromCode(string path)
        {
            m_info = null;
            m_parameterDatabase = new ObservableCollection<ParameterDatabase>();
            m_dbShown = new ObservableCollection<Parameter>();
            NotifyPropertyChanged("Database");

            ParameterDatabase database = null;
            string release_name = null;
            // Extension comparison ignores case; any other extension leaves an empty database
            // collection but still sets the title and current file.
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".xml")
            {
                database = DatabaseEditor.ParameterDatabase.LoadDatabase(path, true);
                m_system_info.Mode = UserMode.Advanced;
            }
            else if (extension == ".zip" || extension == ".yfi")
            {
                database = OpenDatabaseFromRelease(path, out release_name);
                m_system_info.Mode = UserMode.Basic;
            }

            if (database != null)
            {
                m_parameterDatabase.Add(database);
            }

            if (string.IsNullOrWhiteSpace(release_name))
            {
                WindowTitle = string.Concat(APPLICATION_NAME, " ", APPLICATION_VERSION, " - ", DatabaseName);
            }
            else
            {
                WindowTitle = string.Format("{0} {1} - {2} - {3}", APPLICATION_NAME, APPLICATION_VERSION, DatabaseName, release_name);
            }

            // The current path is stored after the notification, so bindings read during it still
            // see the previous path.
            NotifyPropertyChanged(string.Empty);
            m_strCurrentFile = path;
        }

        /// <summary>
        /// The database file name from the release is not used; only the database and the release
        /// name are returned.
        /// </summary>
        private ParameterDatabase OpenDatabaseFromRelease(string path, out string release_name)
        {
            m_info = null;
            string database_file;
            return DatabaseEditor.ParameterDatabase.LoadDatabaseFromRelease(path, out database_file, out release_name);
        }

        /// <summary>
        /// Writes the first database only. Null or empty text leaves the file untouched.
        /// </summary>
        private void Save(string filename)
        {
            string text = m_parameterDatabase[0].SaveToString();
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            File.WriteAllText(filename, text.TrimEnd('\0'));
        }

        /// <summary>
        /// m_strCurrentFile changes only after the user confirms a path and the text is non-empty.
        /// So a cancelled Save As keeps the previous save target.
        /// </summary>
        private void SaveAs()
        {
            SaveFileDialog saveFileDlg = new SaveFileDialog();
            saveFileDlg.FileName = "Database";
            saveFileDlg.DefaultExt = ".xml";
            saveFileDlg.Filter = "Text documents (.xml)|*.xml";

            if (saveFileDlg.ShowDialog() != true)
            {
                return;
            }

            string text = m_parameterDatabase[0].SaveToString();
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            m_strCurrentFile = saveFileDlg.FileName;
            File.WriteAllText(saveFileDlg.FileName, text.TrimEnd('\0'));
        }

        #endregion

        #region Properties
        /// <summary>
        /// May be null after deletes and some tree clicks, which the grid shows as no rows.
        /// </summary>
        public ObservableCollection<Parameter> Database
        {
            get { return m_dbShown; }
        }

        public ObservableCollection<ParameterDatabase> ParameterDatabase
        {
            get { return m_parameterDatabase; }
        }

        /// <summary>
        /// Returns the first database, or null when nothing is loaded. The name and version
        /// properties depend on this.
        /// </summary>
        public ParameterDatabase CurrentDatabase
        {
            get
            {
                if(m_parameterDatabase == null || m_parameterDatabase.Count <= 0)
                {
                    return null;
                }
                return m_parameterDatabase[0];
            }
        }

        public string DatabaseName
        {
            get
            {
                return CurrentDatabase?.Name;
            }
            // Setting the name with no database loaded does nothing.
            set
            {
                ParameterDatabase db = CurrentDatabase;
                if(db == null)
                {
                    return;
                }
                db.Name = value;
            }
        }

        public string DatabaseVersion
        {
            get
            {
                return CurrentDatabase?.Version;
            }
            set
            {
                ParameterDatabase db = CurrentDatabase;
                if (db == null)
                {
                    return;
                }
                db.Version = value;
            }
        }

        /// <summary>
        /// The setter raises PropertyChanged so the bound title updates. The load paths rely on
        /// this when they compose the title.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                return m_strWindowTitle;
            }
            set
            {
                m_strWindowTitle = value;
                NotifyPropertyChanged("WindowTitle");
            }
        }

        public bool ShowChangedFromDefault {
            get { return (bool)GetValue(ShowChangedFromDefaultProperty); }
            set { SetValue(ShowChangedFromDefaultProperty, value); }
        }

        public bool MappingTableSelected
        {
            get
            {
                return m_bMappingTableSelected;
            }
            set
            {
                m_bMappingTableSelected = value;
                NotifyPropertyChanged("MappingTableSelected");
            }
        }
        #endregion

        #region Public members
        private readonly string m_strOpenDescription = "Opens a database file from:\r\n" +
            "1. A database file on the local filesystem.\r\n" +
            "\r\n" +
            "2. A database embedded in a release. When a database is opened from a release all changes have to be saved to a separate file. The database itself cannot be altered.\r\n" +
            "\r\n" +
            "3. A database on a frequency converter. All changes can either be saved to the drive or to a local file. The database itself cannot be altered.";

        /// <summary>
        /// Returns the fixed help text for the open commands.
        /// </summary>
        public string OpenDescription
        {
            get
            {
                return m_strOpenDescription;
            }
        }

        /// <summary>
        /// One instance for the life of the window. Bound search controls edit it in place, and
        /// Search_Execute and SearchAndAdd read it.
        /// </summary>
        public SearchOptions SearchOptions
        {
            get
            {
                return m_searchOptions;
            }
        }

        public bool ShowNotMemberOfAnyGroup {
            get { return (bool)GetValue(ShowNotMemberOfAnyGroupProperty); }
            set { SetValue(ShowNotMemberOfAnyGroupProperty, value); }
        }
        #endregion

        #region Private

        /// <summary>
        /// Prints the data in the parameter database
        /// </summary>
        private async Task Print()
        {
            // Printing needs a loaded database; the first one is documented.
            if(m_parameterDatabase == null || m_parameterDatabase.Count == 0)
            {
                return;
            }

            Console.WriteLine("Start Print");
            var sp = Stopwatch.StartNew();
            // The document is built asynchronously with the window's Dispatcher. The same document
            // is then shown in the preview window and, if the user confirms, sent through the
            // print dialog's paginator.
            FlowDocument flow_document = await ParameterDoc.CreateDocumentation(m_parameterDatabase[0], Dispatcher);
            
            sp.Stop();
            
            var manual = new ParameterManual(flow_document);
            manual.Show();

            System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog();

            if (printDialog.ShowDialog() == true)
            {
                printDialog.PrintDocument(((IDocumentPaginatorSource)flow_document).DocumentPaginator, "Parameter Manual");
            }
        }

        /// <summary>
        /// Searches after parameters in the database parameters
        /// </summary>
        private void SearchAndAdd(ObservableCollection<Parameter> parameters)
        {
            foreach (Parameter param in parameters)
            {
                // Custom-only, changed-from-default and empty-comment act as filters before any
                // text match; an empty text matches every remaining parameter.
                if (m_searchOptions.IsCustomParameter && !param.IsCustom)
                {
                    continue;
                }

                if(m_searchOptions.ChangedFromDefault && param.ActualValue == param.DefaultValue)
                {
                    continue;
                }

                if (m_searchOptions.EmptyComment && !string.IsNullOrWhiteSpace(param.Comment))
                {
                    continue;
                }

                // Name is checked first, then comment unless names-only is set, then keywords if
                // enabled. The continue and break statements add each parameter at most once. With
                // MatchCase the ordinal Contains is used as is.
                if (m_searchOptions.MatchCase)
                {
                    // Null text becomes empty, and Contains("") is always true. So a filter-only
                    // search adds every parameter that passes the filters.
                    string match_string = m_searchOptions.Text ?? string.Empty;
                    if(param.Name.Contains(match_string))
                    {
                        m_dbShown.Add(param);
                        continue;
                    }

                    if(m_searchOptions.ParameterNamesOnly)
                    {
                        continue;
                    }

                    if (param.Comment.Contains(match_string))
                    {
                        m_dbShown.Add(param);
                        continue;
                    }

                    if(m_searchOptions.Keywords && param.Keywords != null)
                    {
                        foreach(KeywordWrapper kw in param.Keywords)
                        {
                            if(kw.Value.Contains(match_string))
                            {
                                m_dbShown.Add(param);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Without MatchCase both sides are upper-cased before comparing. For example,
                    // "temp" finds "Motor TEMP".
                    string match = m_searchOptions.Text == null ? string.Empty : m_searchOptions.Text.ToUpper();

                    if (param.Name.ToUpper().Contains(match))
                    {
                        m_dbShown.Add(param);
                        continue;
                    }

                    if(m_searchOptions.ParameterNamesOnly)
                    {
                        continue;
                    }

                    if (param.Comment.ToUpper().Contains(match))
                    {
                        m_dbShown.Add(param);
                        continue;
                    }

                    if (m_searchOptions.Keywords && param.Keywords != null)
                    {
                        foreach (KeywordWrapper kw in param.Keywords)
                        {
                            if (kw.Value.ToUpper().Contains(match))
                            {
                                m_dbShown.Add(param);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the selection on every realized TreeViewItem of the parameter tree, recursing
        /// into children, so no group stays selected during a search.
        /// </summary>
        private void DeselectGroup()
        {
            ItemCollection ic = m_tree.Items;
            ItemContainerGenerator icg = m_tree.ItemContainerGenerator;

            ClearTreeViewItemsControlSelection(ic, icg);
        }
        #endregion

        /// <summary>
        /// Starts from the item's visual parent, not the item itself, and returns the nearest
        /// TreeViewItem above it, or null at the top.
        /// </summary>
        private static TreeViewItem GetParentItem(TreeViewItem item)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(item);

            for (; parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is TreeViewItem)
                {
                    return (TreeViewItem)parent;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike GetParentItem, this tests the starting element itself first, so a TreeViewItem
        /// passed in is returned as is.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current)
            where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// The empty default name tells WPF bindings that every property changed.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void CollapseQuickAccessToolbar(object sender, RoutedEventArgs e)
        {
            // Sets the height of the first row of the sender's first visual child Grid to zero,
            // which hides what the template places there.
            var grid = (Grid)VisualTreeHelper.GetChild(sender as DependencyObject, 0);
            grid.RowDefinitions[0].Height = new GridLength(0);
        }

        /// <summary>
        /// Selected rows are matched to mappings by virtual address and moved one step up, in
        /// selection order. The grid is then rebuilt so it follows the table's new order.
        /// </summary>
        private void MoveVirtualUp_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            VirtualMappingTable selected_table = m_mappingTree.SelectedItem as VirtualMappingTable;
            if(selected_table == null)
            {
                return;
            }

            foreach (Parameter param in m_grid.SelectedItems)
            {
                VirtualMapping virt_param = selected_table.Parameters.FirstOrDefault((vp) => { return vp.VirtualAddress == param.VirtualAddress; });
                if (virt_param == null)
                {
                    continue;
                }
                selected_table.MoveUp(virt_param);
            }

            UpdateGridFromMappingTable(selected_table);
        }

        /// <summary>
        /// The same as MoveVirtualUp, but each matched mapping is moved one step down.
        /// </summary>
        private void MoveVirtualDown_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            VirtualMappingTable selected_table = m_mappingTree.SelectedItem as VirtualMappingTable;
            if (selected_table == null)
            {
                return;
            }

            foreach (Parameter param in m_grid.SelectedItems)
            {
                VirtualMapping virt_param = selected_table.Parameters.FirstOrDefault((vp) => { return vp.VirtualAddress == param.VirtualAddress; });
                if (virt_param == null)
                {
                    continue;
                }
                selected_table.MoveDown(virt_param);
            }

            UpdateGridFromMappingTable(selected_table);
        }
    }
}
