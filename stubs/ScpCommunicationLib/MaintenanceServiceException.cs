// Stand-in for the outside ScpCommunicationLib library, which talks to a drive over the network.
// This stand-in raises this exception for failures on a local folder that plays the drive.
using System;

namespace ScpCommunicationLib
{
    /// <summary>
    /// Raised when a maintenance service operation fails.
    /// </summary>
    public class MaintenanceServiceException : Exception
    {
        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        /// <param name="message">Text describing the failure.</param>
        /// <param name="scpOperationFailed">True when a file transfer itself failed.</param>
        public MaintenanceServiceException(string message, bool scpOperationFailed = false)
            : base(message)
        {
            ScpOperationFailed = scpOperationFailed;
        }

        /// <summary>
        /// True when a file transfer itself failed, for example because the file does not exist.
        /// </summary>
        public bool ScpOperationFailed { get; }
    }
}
