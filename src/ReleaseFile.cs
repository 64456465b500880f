namespace DatabaseEditor
{
    /// <summary>
    /// One row of the drive's list: a release, or a database in a data directory.
    /// </summary>
    public class ReleaseFile
    {
        /// <summary>
        /// Creates a row for a release or data directory and the database in it (empty for a
        /// release).
        /// </summary>
        public ReleaseFile(string name, string database)
        {
            Name = name;
            Database = database;
        }

        /// <summary>
        /// The release or data directory.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The database in a data directory; empty for a release.
        /// </summary>
        public string Database { get; }

        /// <summary>
        /// True when the drive runs this release or data directory.
        /// </summary>
        public bool IsActive { get; private set; }

        /// <summary>
        /// Marks the row as the drive's active one.
        /// </summary>
        public void MakeActive()
        {
            IsActive = true;
        }
    }
}
