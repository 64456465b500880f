using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace DatabaseEditor
{
    /// <summary>
    /// Config/Project.xml of a release .zip: the project's name and its database files, e.g.
    /// &lt;Project Name="Release 2.1"&gt;&lt;DatabaseFile MainPath="Config/Database.xml"
    /// DataPath="config/database_changes.xml"/&gt;&lt;/Project&gt;.
    /// </summary>
    public class ProjectFile
    {
        /// <summary>
        /// A database of the release.
        /// </summary>
        public class DatabaseFile
        {
            /// <summary>
            /// The database XML's entry path in the release zip.
            /// </summary>
            public string MainPath { get; set; }

            /// <summary>
            /// The path of the database's change file on the drive.
            /// </summary>
            public string DataPath { get; set; }
        }

        /// <summary>
        /// The project's name, which names the release.
        /// </summary>
        public string ProjectName { get; private set; }

        /// <summary>
        /// The databases, in file order.
        /// </summary>
        public List<DatabaseFile> DatabaseFiles { get; } = new List<DatabaseFile>();

        /// <summary>
        /// Reads a Project.xml; null when the stream holds no such file.
        /// </summary>
        public static ProjectFile Open(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(stream);
            }
            catch (Exception)
            {
                return null;
            }

            XmlNode root = doc.DocumentElement;
            if (root == null || root.Name != "Project")
            {
                return null;
            }

            ProjectFile project = new ProjectFile { ProjectName = XmlHelper.GetAttribute(root, "Name") };
            foreach (XmlNode node in root.SelectNodes("DatabaseFile"))
            {
                project.DatabaseFiles.Add(new DatabaseFile
                {
                    MainPath = XmlHelper.GetAttribute(node, "MainPath"),
                    DataPath = XmlHelper.GetAttribute(node, "DataPath")
                });
            }
            return project;
        }
    }
}
