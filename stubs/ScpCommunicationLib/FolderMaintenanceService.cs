// Stand-in for the outside ScpCommunicationLib library, which talks to a drive over the network.
// This stand-in works on a local folder instead: releases/<release>.zip,
// data/<data dir>/<database>.xml and <database>.changes.xml, and the text files active and rebooted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScpCommunicationLib
{
    internal class FolderMaintenanceService : IMaintenanceService
    {
        private const string ChangesSuffix = ".changes.xml";

        private readonly string m_root;

        public FolderMaintenanceService(string root)
        {
            m_root = root;
        }

        public MaintenanceAccessFeature Features
        {
            get
            {
                return Directory.Exists(Path.Combine(m_root, "data"))
                    ? MaintenanceAccessFeature.DownloadDatabaseByDataDir
                    : MaintenanceAccessFeature.None;
            }
        }

        public IEnumerable<string> GetReleases()
        {
            string dir = Path.Combine(m_root, "releases");
            if (!Directory.Exists(dir))
            {
                return new List<string>();
            }
            return Directory.GetFiles(dir, "*.zip")
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();
        }

        public string GetActiveRelease()
        {
            return ReadActive();
        }

        public void DownloadRelease(string release, FileInfo destination)
        {
            string file = Path.Combine(m_root, "releases", release + ".zip");
            if (!File.Exists(file))
            {
                throw new MaintenanceServiceException("Release not found: " + release);
            }
            File.Copy(file, destination.FullName, true);
        }

        public void DownloadFile(string path, FileInfo destination)
        {
            string file = Path.Combine(m_root, path.TrimStart('/'));
            if (!File.Exists(file))
            {
                throw new MaintenanceServiceException("File not found: " + path, true);
            }
            File.Copy(file, destination.FullName, true);
        }

        public void UploadFile(FileInfo source, string path)
        {
            string file = Path.Combine(m_root, path.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Copy(source.FullName, file, true);
        }

        public IEnumerable<string> GetDataDirs()
        {
            return Directory.GetDirectories(Path.Combine(m_root, "data"))
                .Select(Path.GetFileName)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();
        }

        public string GetActiveDataDir()
        {
            return ReadActive();
        }

        public IEnumerable<string> GetDatabaseList(string dataDir)
        {
            return Directory.GetFiles(Path.Combine(m_root, "data", dataDir), "*.xml")
                .Select(Path.GetFileName)
                .Where(name => !name.EndsWith(ChangesSuffix, StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();
        }

        public void DownloadDatabaseXml(string dataDir, string database, FileInfo destination)
        {
            string file = Path.Combine(m_root, "data", dataDir, database + ".xml");
            if (!File.Exists(file))
            {
                throw new MaintenanceServiceException("Database not found: " + dataDir + "/" + database);
            }
            File.Copy(file, destination.FullName, true);
        }

        public bool DownloadDatabaseChangesXml(string dataDir, string database, FileInfo destination)
        {
            string file = Path.Combine(m_root, "data", dataDir, database + ChangesSuffix);
            if (!File.Exists(file))
            {
                return false;
            }
            File.Copy(file, destination.FullName, true);
            return true;
        }

        public void UploadDatabaseChangesXml(string dataDir, string database, FileInfo source)
        {
            File.Copy(source.FullName, Path.Combine(m_root, "data", dataDir, database + ChangesSuffix), true);
        }

        public void Reboot()
        {
            File.WriteAllText(Path.Combine(m_root, "rebooted"), DateTime.Now.ToString("o"));
        }

        private string ReadActive()
        {
            string file = Path.Combine(m_root, "active");
            if (!File.Exists(file))
            {
                throw new MaintenanceServiceException("No active file on the drive.");
            }
            return File.ReadAllText(file).Trim();
        }
    }
}
