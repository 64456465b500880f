namespace DatabaseEditor
{
    /// <summary>
    /// Decides what may be edited: Advanced edits the database itself, Basic only the changes
    /// that are kept apart from it (values, custom parameters, events and mapping tables).
    /// </summary>
    public enum UserMode
    {
        Basic,
        Advanced
    }

    /// <summary>
    /// The application-wide state, kept as the "SystemInfo" resource of App.xaml, that MainWindow
    /// and ParameterEvent look up.
    /// </summary>
    public class SystemInfo
    {
        /// <summary>
        /// Starts as Advanced, so that a new database can be saved. Opening a release or a drive
        /// sets Basic, an .xml file Advanced.
        /// </summary>
        public UserMode Mode { get; set; } = UserMode.Advanced;

        /// <summary>
        /// True while the grid shows the parameters of a virtual mapping table.
        /// </summary>
        public bool MappingTableSelected { get; set; }
    }
}
