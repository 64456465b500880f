// Stand-in for the outside ScpCommunicationLib library, which talks to a drive over the network.
// This stand-in only names the feature flags the editor checks.
using System;

namespace ScpCommunicationLib
{
    /// <summary>
    /// Optional access features a maintenance service offers.
    /// </summary>
    [Flags]
    public enum MaintenanceAccessFeature
    {
        /// <summary>
        /// No optional features.
        /// </summary>
        None = 0,

        /// <summary>
        /// Databases are listed and downloaded per data directory instead of per release.
        /// </summary>
        DownloadDatabaseByDataDir = 1
    }
}
