// Stand-in for the outside Gen5PackageFormatLib library, which reads Gen5 .yfi release packages.
// This stand-in lists the files under databases/ in a plain zip archive and opens them from it.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Gen5PackageFormatLib
{
    /// <summary>
    /// The parameter databases a package holds.
    /// </summary>
    public class EditorData
    {
        private readonly string m_path;

        internal EditorData(string path, List<string> databaseNames)
        {
            m_path = path;
            DatabaseNames = databaseNames;
        }

        /// <summary>
        /// True when the package holds at least one database.
        /// </summary>
        public bool Valid
        {
            get { return DatabaseNames.Count > 0; }
        }

        /// <summary>
        /// True when the package holds more than one database.
        /// </summary>
        public bool MultipleDatabases
        {
            get { return DatabaseNames.Count > 1; }
        }

        /// <summary>
        /// Names of the databases, as file names under databases/ (for example "main.xml").
        /// </summary>
        public IReadOnlyList<string> DatabaseNames { get; }

        /// <summary>
        /// Opens a database's XML as an in-memory copy, so the package is closed again.
        /// </summary>
        /// <param name="name">A name from <see cref="DatabaseNames"/>.</param>
        /// <returns>A stream positioned at the start of the XML.</returns>
        /// <exception cref="FileNotFoundException">The package has no database of that name.</exception>
        public Stream OpenDatabaseXml(string name)
        {
            using (ZipArchive zip = ZipFile.OpenRead(m_path))
            {
                ZipArchiveEntry entry = zip.GetEntry(PackageReader.DatabasesFolder + name);
                if (entry == null)
                {
                    throw new FileNotFoundException("Database not found in package: " + name);
                }
                MemoryStream copy = new MemoryStream();
                using (Stream stream = entry.Open())
                {
                    stream.CopyTo(copy);
                }
                copy.Position = 0;
                return copy;
            }
        }
    }
}
