// Stand-in for the outside Gen5PackageFormatLib library, which reads Gen5 .yfi release packages.
// This stand-in reads a plain zip archive instead: metadata.txt (key=value lines) and the
// database XML files under databases/.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Gen5PackageFormatLib
{
    /// <summary>
    /// Reads a release package file.
    /// </summary>
    public class PackageReader
    {
        internal const string DatabasesFolder = "databases/";

        private readonly string m_path;

        /// <summary>
        /// Creates a reader for a package file.
        /// </summary>
        /// <param name="path">Path of the package file.</param>
        public PackageReader(string path)
        {
            m_path = path;
        }

        /// <summary>
        /// Reads which databases the package holds.
        /// </summary>
        /// <returns>The package's editor data.</returns>
        public EditorData ReadEditorData()
        {
            using (ZipArchive zip = ZipFile.OpenRead(m_path))
            {
                List<string> names = zip.Entries
                    .Where(entry => entry.FullName.StartsWith(DatabasesFolder, StringComparison.Ordinal) && entry.Name.Length > 0)
                    .Select(entry => entry.FullName.Substring(DatabasesFolder.Length))
                    .ToList();
                return new EditorData(m_path, names);
            }
        }

        /// <summary>
        /// Reads the key=value lines of metadata.txt; blank and malformed lines are skipped.
        /// </summary>
        /// <returns>The metadata, empty when the package has no metadata.txt.</returns>
        public Dictionary<string, string> ExtractMetadata()
        {
            Dictionary<string, string> metadata = new Dictionary<string, string>();
            using (ZipArchive zip = ZipFile.OpenRead(m_path))
            {
                ZipArchiveEntry entry = zip.GetEntry("metadata.txt");
                if (entry == null)
                {
                    return metadata;
                }
                using (StreamReader reader = new StreamReader(entry.Open()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int split = line.IndexOf('=');
                        if (split <= 0)
                        {
                            continue;
                        }
                        string key = line.Substring(0, split).Trim();
                        if (key.Length > 0)
                        {
                            metadata[key] = line.Substring(split + 1).Trim();
                        }
                    }
                }
            }
            return metadata;
        }
    }
}
