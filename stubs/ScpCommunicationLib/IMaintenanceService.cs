// Stand-in for the outside ScpCommunicationLib library, which talks to a drive over the network.
// This stand-in declares only the service members the editor calls.
using System.Collections.Generic;
using System.IO;

namespace ScpCommunicationLib
{
    /// <summary>
    /// Maintenance access to a drive: releases, databases, files and reboot.
    /// </summary>
    public interface IMaintenanceService
    {
        /// <summary>
        /// Optional features the drive offers.
        /// </summary>
        MaintenanceAccessFeature Features { get; }

        /// <summary>
        /// Lists the release names on the drive.
        /// </summary>
        IEnumerable<string> GetReleases();

        /// <summary>
        /// Gives the name of the active release.
        /// </summary>
        string GetActiveRelease();

        /// <summary>
        /// Copies a release archive to a local file.
        /// </summary>
        /// <param name="release">Release name.</param>
        /// <param name="destination">Local file to write.</param>
        void DownloadRelease(string release, FileInfo destination);

        /// <summary>
        /// Copies a file from the drive to a local file.
        /// </summary>
        /// <param name="path">Path on the drive.</param>
        /// <param name="destination">Local file to write.</param>
        void DownloadFile(string path, FileInfo destination);

        /// <summary>
        /// Copies a local file to the drive.
        /// </summary>
        /// <param name="source">Local file to read.</param>
        /// <param name="path">Path on the drive.</param>
        void UploadFile(FileInfo source, string path);

        /// <summary>
        /// Lists the data directories on the drive.
        /// </summary>
        IEnumerable<string> GetDataDirs();

        /// <summary>
        /// Gives the name of the active data directory.
        /// </summary>
        string GetActiveDataDir();

        /// <summary>
        /// Lists the database names in a data directory.
        /// </summary>
        /// <param name="dataDir">Data directory name.</param>
        IEnumerable<string> GetDatabaseList(string dataDir);

        /// <summary>
        /// Copies a database XML file to a local file.
        /// </summary>
        /// <param name="dataDir">Data directory name.</param>
        /// <param name="database">Database name.</param>
        /// <param name="destination">Local file to write.</param>
        void DownloadDatabaseXml(string dataDir, string database, FileInfo destination);

        /// <summary>
        /// Copies a database's change file to a local file.
        /// </summary>
        /// <param name="dataDir">Data directory name.</param>
        /// <param name="database">Database name.</param>
        /// <param name="destination">Local file to write.</param>
        /// <returns>True when a change file existed and was copied, false when there is none.</returns>
        bool DownloadDatabaseChangesXml(string dataDir, string database, FileInfo destination);

        /// <summary>
        /// Copies a local file to a database's change file.
        /// </summary>
        /// <param name="dataDir">Data directory name.</param>
        /// <param name="database">Database name.</param>
        /// <param name="source">Local file to read.</param>
        void UploadDatabaseChangesXml(string dataDir, string database, FileInfo source);

        /// <summary>
        /// Reboots the drive.
        /// </summary>
        void Reboot();
    }
}
