/*
 * Both commands wipe every change in the current database with CleanAndReset. Clean asks for
 * confirmation first and then empties the grid. CleanImport resets without asking and goes
 * straight into the value import.
 */
using System.Windows;
using System.Windows.Input;

namespace DatabaseEditor
{


    public partial class MainWindow
    {
        /// <summary>
        /// Offered only in Basic mode and only once a database is loaded, because CleanAndReset is
        /// called on CurrentDatabase.
        /// </summary>
        private void CanClean(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = m_system_info.Mode == UserMode.Basic && CurrentDatabase != null;
        }

        private void Clean_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (MessageBox.Show("This will erase all changes made to the database. Do you wish to continue", "Clean database", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            CurrentDatabase.CleanAndReset();
            // A null table sets the grid's collection to null and clears the mapping-table flag,
            // so rows from before the reset are no longer shown.
            UpdateGridFromMappingTable(null);
        }

        private void CleanImport_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // No confirmation here. The import handler ignores its event argument, so passing null
            // is enough.
            CurrentDatabase.CleanAndReset();
            ImportValues_Executed(this, null);
        }
    }
}
