/*
 * Checks reading a release's project file and loading a database from a release zip. It uses
 * in-memory text streams and a zip written to a temporary path.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using DatabaseEditor;
using Xunit;

namespace DatabaseEditor.Tests
{
    public class ReleaseTests
    {
        private static Stream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void ProjectFileReadsTheProjectNameAndItsDatabases()
        {
            // A Project root yields its Name and its DatabaseFile paths. Any other root, or text
            // that is not XML, yields null instead of an exception.
            ProjectFile project = ProjectFile.Open(Text(
                "<Project Name=\"Release 2.1\"><DatabaseFile MainPath=\"Config/Database.xml\" DataPath=\"config/database_changes.xml\"/></Project>"));

            Assert.Equal("Release 2.1", project.ProjectName);
            Assert.Equal(("Config/Database.xml", "config/database_changes.xml"), (project.DatabaseFiles[0].MainPath, project.DatabaseFiles[0].DataPath));
            Assert.Single(project.DatabaseFiles);
            Assert.Null(ProjectFile.Open(Text("<root><DatabaseInfo/></root>")));
            Assert.Null(ProjectFile.Open(Text("not xml")));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<Project Name=\"Empty\"/>")]
        public void ReleaseWithoutProjectOrDatabaseGivesNoDatabase(string projectXml)
        {
            string path = Path.GetTempFileName() + ".zip";
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(projectXml == null ? "Config/Other.xml" : "Config/Project.xml").Open()))
                {
                    writer.Write(projectXml ?? "<root/>");
                }
            }

            Assert.Null(ParameterDatabase.LoadDatabaseFromRelease(path, out string changeFile, out _));
            Assert.Equal(string.Empty, changeFile);
            File.Delete(path);
        }
    }
}
