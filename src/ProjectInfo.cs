namespace DatabaseEditor
{
    /// <summary>
    /// Where a database opened from a drive came from, and where Export To Drive and Reboot send
    /// their requests.
    /// </summary>
    public class ProjectInfo
    {
        /// <summary>
        /// True for a database that lives on this computer rather than on a drive.
        /// </summary>
        public bool LocalDb { get; set; }

        /// <summary>
        /// The release, or the data directory, that the database was read from.
        /// </summary>
        public string MainDbPath { get; set; }

        /// <summary>
        /// The drive's address.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// The port of the drive's maintenance service.
        /// </summary>
        public ushort HostPort { get; set; }

        /// <summary>
        /// The change file on the drive: a path for a release, a database name for a data
        /// directory.
        /// </summary>
        public string RemoteDbChangesPath { get; set; }
    }
}
