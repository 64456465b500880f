// Stand-in for the outside ScpCommunicationLib library, which connects to a drive over the network.
// This stand-in connects to nothing: it returns a service working on the local folder named by
// the environment variable DRIVE_DIR.
using System;
using System.IO;

namespace ScpCommunicationLib
{
    /// <summary>
    /// Opens maintenance services.
    /// </summary>
    public static class MaintenanceServiceResolver
    {
        /// <summary>
        /// Opens a service on the folder named by DRIVE_DIR; host and port are not used.
        /// </summary>
        /// <param name="host">Drive address (unused).</param>
        /// <param name="port">Drive port (unused).</param>
        /// <returns>A service working on the DRIVE_DIR folder.</returns>
        /// <exception cref="MaintenanceServiceException">DRIVE_DIR is unset or the folder is missing.</exception>
        public static IMaintenanceService Connect(string host, ushort port)
        {
            string root = Environment.GetEnvironmentVariable("DRIVE_DIR");
            if (string.IsNullOrEmpty(root))
            {
                throw new MaintenanceServiceException("DRIVE_DIR is not set.");
            }
            if (!Directory.Exists(root))
            {
                throw new MaintenanceServiceException("Drive folder not found: " + root);
            }
            return new FolderMaintenanceService(root);
        }
    }
}
