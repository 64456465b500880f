/*
 * Holds a parameter database made of a configuration wrapper and a signal wrapper, and moves it to
 * and from XML. Loading runs from a release archive (a .yfi package, or a zip holding
 * Config/Project.xml), a file or a stream down to the XmlDocument overload, which reads
 * DatabaseInfo, the two parameter sections and the virtual mapping tables. Saving writes a
 * DatabaseInfo element and then hands each section to its wrapper. The change export writes only
 * what differs from the defaults, and ImportChangeFile merges such a file back into a loaded
 * database. Load failures end in a null return, several of them after an error message box.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using WpfHelper;

namespace DatabaseEditor {
    /// <summary>
    /// Treats two parameters as equal when their names are equal (ordinal, case-sensitive), so it
    /// can remove duplicate names with LINQ Distinct; both methods throw if a parameter or its Name
    /// is null.
    /// </summary>
    public class DistinctParameterNameComparer : IEqualityComparer<Parameter> {
        public bool Equals(Parameter x, Parameter y) {
            return x.Name.Equals(y.Name);
        }
        public int GetHashCode(Parameter x) {
            return x.Name.GetHashCode();
        }
    }

    public class ParameterDatabase : ObservableObject {
        private ParameterDatabaseWrapper m_configDb;
        private ParameterDatabaseWrapper m_signalDb;
        /// <summary>
        /// Holds the same two wrapper instances as the fields above, configuration first, so any
        /// change made through ConfigDatabase or SignalDatabase also shows through Databases.
        /// </summary>
        private ObservableCollection<ParameterDatabaseWrapper> m_databases;

        private string m_name;
        private string m_version;
        /// <summary>
        /// Round-trips through the AllowDatabaseTasks attribute of DatabaseInfo; ToXml writes it
        /// but the change export does not.
        /// </summary>
        private bool m_bAllowDatabaseTasks;

        public ParameterDatabase() {
            m_configDb = new ParameterDatabaseWrapper("Configuration Parameters", false);
            m_signalDb = new ParameterDatabaseWrapper("Signal Parameters", true);

            m_databases = new ObservableCollection<ParameterDatabaseWrapper>() {
                m_configDb,
                m_signalDb
            };
        }

        /// <summary>
        /// Writes DatabaseInfo and then the configuration and signal sections as siblings inside
        /// whatever element the caller has opened; SaveToString supplies the root element. The
        /// boolean is written through bool.ToString, giving "True" or "False".
        /// </summary>
        public void ToXml(XmlWriter xmlWriter) {
            // Database Info
            xmlWriter.WriteStartElement("DatabaseInfo");
            xmlWriter.WriteAttributeString("Version", m_version);
            xmlWriter.WriteAttributeString("LayoutVersion", "1.3.0");
            xmlWriter.WriteAttributeString("Name", m_name);

            xmlWriter.WriteAttributeString("AllowDatabaseTasks", m_bAllowDatabaseTasks.ToString() );
            xmlWriter.WriteEndElement();

            m_configDb.ToXml(xmlWriter);
            m_signalDb.ToXml(xmlWriter);
        }

        /// <summary>
        /// The XmlWriter is disposed by the inner using before the buffer is read, so all buffered
        /// output reaches the stream; GetBuffer returns the whole underlying array, which is why
        /// the stream length bounds the decode.
        /// </summary>
        public string SaveToString() {
            // Stream to string
            using(MemoryStream stream = new MemoryStream()) {
                var settings = new XmlWriterSettings() {
                    Indent = true,
                    IndentChars = "\t",
                    Encoding = Encoding.UTF8
                };
                using(XmlWriter xmlWriter = XmlWriter.Create(stream, settings)) {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("root");

                    ToXml(xmlWriter);

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                }
                return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        /// <summary>
        /// Dispatches on the file extension: .yfi files go to the package loader, while anything
        /// else is opened as a zip archive. Both out values start empty and stay empty on the early
        /// null returns.
        /// </summary>
        public static ParameterDatabase LoadDatabaseFromRelease(string path, out string changeFile, out string release_name) {
            // Check for new .yfi file and use the new release loader
            if (path.EndsWith(".yfi", StringComparison.OrdinalIgnoreCase)) {
                return LoadDatabaseFromGen5Release(path, out changeFile, out release_name);
            }

            changeFile = string.Empty;
            release_name = string.Empty;
            // Open file as Zip
            using(ZipArchive zip = ZipFile.OpenRead(path)) {
                // Load Project.xml file and get the path to the parameter database file
                var projectFile = zip.Entries.Where(ent => ent.FullName == @"Config/Project.xml").FirstOrDefault();
                if (projectFile == null) {
                    return null;
                }

                ProjectFile projSettings = ProjectFile.Open(projectFile.Open());
                if(projSettings == null || projSettings.DatabaseFiles.Count == 0) {
                    return null;
                }
                release_name = projSettings.ProjectName;
                ZipArchiveEntry databaseFile = null;
                string dbPath = string.Empty;

                // A path is taken only when the project lists exactly one database file; with two
                // or more, dbPath stays empty and the lookup below searches for an entry with an
                // empty name.
                if(projSettings.DatabaseFiles.Count == 1) {
                    dbPath = projSettings.DatabaseFiles[0].MainPath;
                    changeFile = projSettings.DatabaseFiles[0].DataPath;
                } 
                
                // Find the parameter database file
                databaseFile = zip.Entries.Where( ent => ent.FullName == dbPath).FirstOrDefault();

                if(databaseFile != null) {
                    // The database is parsed inside the using block because an entry stream can
                    // only be read while its archive is still open.
                    return ParameterDatabase.LoadDatabase(databaseFile.Open());
                }
                return null;
            }
        }

        /// <summary>
        /// Any exception thrown while reading the package, including the one raised for a package
        /// without editor data, is caught, shown in a message box and turned into a null return.
        /// releaseName takes the package metadata value "data_dir" when present. changeFile
        /// receives the chosen database name rather than a file path. When the package holds
        /// several databases the user picks one in a dialog; cancelling returns null with
        /// changeFile left empty.
        /// </summary>
        public static ParameterDatabase LoadDatabaseFromGen5Release(string path, out string changeFile, out string releaseName) {
            releaseName = string.Empty;
            changeFile = string.Empty;
            try {
                Gen5PackageFormatLib.PackageReader reader = new Gen5PackageFormatLib.PackageReader( path );
                var data = reader.ReadEditorData();
                if(!data.Valid) {
                    throw new Exception("Release package doesn't contain parameter database");
                }


                var metadata = reader.ExtractMetadata();
                string data_dir;
                if(metadata.TryGetValue( "data_dir", out data_dir)) {
                    releaseName = data_dir;
                }

                if(data.MultipleDatabases) {
                    var dlg = new DatabaseSelectDialog( data.DatabaseNames );

                    if ( dlg.ShowDialog() != true ) {
                        // Cancel selection
                        return null;
                    }
                    changeFile = dlg.SelectedDatabase.Name;

                    return LoadDatabase( data.OpenDatabaseXml( dlg.SelectedDatabase.Name ) );
                } else {
                    // First throws when the package lists no database names; the catch below
                    // reports that like any other read failure.
                    changeFile = data.DatabaseNames.First();
                    return LoadDatabase( data.OpenDatabaseXml( changeFile ) );
                }
            } catch ( Exception e ) {
                MessageBox.Show( "Failed to read database from the release pacakge!\r\n" + e.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error );
                return null;
            }
        }

        /// <summary>
        /// XmlDocument reads the whole stream, so closing the file when the stream overload returns
        /// is fine.
        /// </summary>
        public static ParameterDatabase LoadDatabase(string filename, bool isDefaultDb = true) {
            using(FileStream stream = File.OpenRead(filename)) {
                return LoadDatabase(stream, isDefaultDb);
            }
        }

        /// <summary>
        /// Parse errors are reported and return null. The stream is not closed here, so it stays
        /// owned by the caller.
        /// </summary>
        public static ParameterDatabase LoadDatabase(Stream stream, bool isDefaultDb = true) {
            XmlDocument doc = new XmlDocument();
            try {
                doc.Load(stream);
            } catch(Exception e) {
                MessageBox.Show("Invalid XML stream!\r\n" + e.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            return LoadDatabase(doc, isDefaultDb);
        }

        /// <summary>
        /// Only DatabaseInfo is required, and it must be a direct child of the document element;
        /// each other section is optional and skipped when absent. The configuration section is
        /// always loaded with isDefaultDb false, while the signal section and the mapping tables
        /// receive the caller's flag.
        /// </summary>
        public static ParameterDatabase LoadDatabase(XmlDocument doc, bool isDefaultDb) {
            XmlNode root = doc.DocumentElement;
            XmlNode infoNode = root.SelectSingleNode("DatabaseInfo");
            if(infoNode == null) {
                MessageBox.Show("Not a valid database!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            ParameterDatabase db = new ParameterDatabase() {
                Name = XmlHelper.GetAttribute(infoNode, "Name"),
                Version = XmlHelper.GetAttribute(infoNode, "Version"),
                AllowDatabaseTasks = XmlHelper.GetAttributeValueBool(infoNode, "AllowDatabaseTasks", false)
            };

            XmlNode configNode = root.SelectSingleNode("ConfigurationParameters");
            if(configNode != null) {
                LoadParameters(configNode, db.ConfigDatabase, false);
            }

            XmlNode signalNode = root.SelectSingleNode("SignalParameters");
            if(signalNode != null) {
                LoadParameters(signalNode, db.SignalDatabase, isDefaultDb);
            }

            XmlNode mappingNode = root.SelectSingleNode("VirtualMappingTables");
            if(mappingNode != null) {
                // Mapping tables always attach to the signal wrapper, never to the configuration
                // wrapper.
                LoadMappingTables(mappingNode, db.SignalDatabase, isDefaultDb);
            }
            return db;
        }

        /// <summary>
        /// Regular and custom parameters both land in the same Parameters list, regular ones first.
        /// Entries for which FromXml returns null are skipped. Each parameter keeps only a weak
        /// reference to its wrapper.
        /// </summary>
        private static void LoadParameters(XmlNode rootParamsNode, ParameterDatabaseWrapper db, bool isDefaultDb) {
            XmlNode paramsNode = rootParamsNode.SelectSingleNode("Parameters");
            if(paramsNode != null) {
                foreach(XmlNode node in paramsNode.SelectNodes("Parameter")) {
                    Parameter param = Parameter.FromXml(node, new WeakReference<ParameterDatabaseWrapper>(db), isDefaultDb);
                    if(param != null) {
                        db.Parameters.Add(param);
                    }
                }
            }

            XmlNode customNode = rootParamsNode.SelectSingleNode("CustomParameters");
            if(customNode != null) {
                foreach(XmlNode node in customNode.SelectNodes("Parameter")) {
                    Parameter param = Parameter.FromXml(node, new WeakReference<ParameterDatabaseWrapper>(db), isDefaultDb);
                    if(param != null) {
                        db.Parameters.Add(param);
                    }
                }
            }

            XmlNode groupsNode = rootParamsNode.SelectSingleNode("ParameterGroups");
            if(groupsNode == null) {
                return;
            }

            // Groups are read in document order, and a parent path can only resolve to groups
            // added earlier, so a parent must appear in the XML before its children.
            foreach(XmlNode groupNode in groupsNode.SelectNodes("Group")) {
                string name = XmlHelper.GetElementString(groupNode);
                string members = XmlHelper.GetAttribute(groupNode, "Members");
                string parentPath = XmlHelper.GetAttribute(groupNode, "Parent");

                ParameterGroup group = new ParameterGroup(name);
                group.SetMembers(members);
                // Set to the wrapper even when the group ends up nested under another group.
                group.Parent = db;

                // The Parent attribute is a colon-separated chain of TrueNames walked from the
                // top-level groups downward. For example, "A:B" finds top-level group A and then
                // its child B, and the new group is added under B. If any step fails to match, the
                // group falls through to the top level; with duplicate names, FirstOrDefault takes
                // the first match.
                if(!string.IsNullOrEmpty(parentPath)) {
                    // Walk the parent path to find the group to attach to
                    ParameterGroup parent = null;
                    foreach(string path in parentPath.Split(':')) {
                        if(parent == null) {
                            parent = db.Groups.Where(g => g.TrueName == path).FirstOrDefault();
                        } else {
                            parent = parent.Children.Where(g => g.TrueName == path).FirstOrDefault();
                        }
                        if(parent == null) {
                            break;
                        }
                    }
                    if(parent != null) {
                        parent.Children.Add(group);
                        continue;
                    }
                }
                db.Groups.Add(group);
            }
        }

        /// <summary>
        /// Replaces the wrapper's mapping-table collection with a new one instead of appending to
        /// it; when the node has no VirtualMappingTable children, the existing collection is left
        /// untouched.
        /// </summary>
        private static void LoadMappingTables(XmlNode mappingTablesNode, ParameterDatabaseWrapper db, bool isDefaultDb) {
            if(mappingTablesNode == null || !mappingTablesNode.HasChildNodes) {
                return;
            }

            XmlNodeList tableNodes = mappingTablesNode.SelectNodes("VirtualMappingTable");
            if(tableNodes == null || tableNodes.Count == 0) {
                return;
            }

            var tables = new ObservableCollection<VirtualMappingTable>();
            foreach(XmlNode node in tableNodes) {
                VirtualMappingTable table = VirtualMappingTable.FromXml(node, !isDefaultDb);
                if(table != null) {
                    tables.Add(table);
                }
            }
            db.VirtualMappingTables = tables;
        }

        /// <summary>
        /// Resolves each mapping's real address against db and then drops every mapping that found
        /// no parameter, changing the passed table in place.
        /// </summary>
        public static void UpdateMappingTable(VirtualMappingTable table, ParameterDatabaseWrapper db) {
            foreach(VirtualMapping mapping in table.Parameters) {
                mapping.MappedParameter = db.Find(mapping.RealAddress);
            }
            // Remove mappings that point to unknown parameters
            foreach(VirtualMapping mapping in table.Parameters.Where(v => v.MappedParameter == null).ToList()) {
                table.Parameters.Remove(mapping);
            }
        }

        /// <summary>
        /// Returns false for a blank path or a file that fails to load. Parameters are matched by
        /// Pid. Custom parameters that are not already present are moved into this database. Known
        /// regular configuration parameters take over only the imported ActualValue, and known
        /// regular signal parameters import events. Unknown regular parameters are ignored.
        /// </summary>
        public bool ImportChangeFile(string path) {
            if(string.IsNullOrWhiteSpace(path)) {
                return false;
            }

            ParameterDatabase changes = LoadDatabase(path, true);
            if(changes == null) {
                return false;
            }

            foreach(Parameter param in changes.ConfigDatabase.Parameters) {
                Parameter existing = ConfigDatabase.Find(param.Pid);
                if(param.IsCustom) {
                    if(existing == null) {
                        // The parameter object is taken over from the temporary change database,
                        // so its parent reference is reset to point at this wrapper.
                        param.SetParent(new WeakReference<ParameterDatabaseWrapper>(ConfigDatabase));
                        AddConfigParameter(param);
                    }
                } else if(existing != null) {
                    existing.ActualValue = param.ActualValue;
                }
            }

            foreach(Parameter param in changes.SignalDatabase.Parameters) {
                if(param.IsCustom) {
                    if(SignalDatabase.Find(param.Pid) == null) {
                        param.SetParent(new WeakReference<ParameterDatabaseWrapper>(SignalDatabase));
                        AddSignalParameter(param);
                    }
                } else {
                    Parameter existing = SignalDatabase.Find(param.Pid);
                    if(existing != null) {
                        existing.ImportEvents(param);
                    }
                }
            }

            // Parameters are merged before the tables are resolved, so a mapping can point at a
            // custom signal that was added just above. Tables are appended without any check for
            // duplicates.
            foreach(VirtualMappingTable table in changes.SignalDatabase.VirtualMappingTables) {
                UpdateMappingTable(table, SignalDatabase);
                SignalDatabase.VirtualMappingTables.Add(table);
            }
            return true;
        }

        /// <summary>
        /// Writes only what a change file needs: DatabaseInfo without AllowDatabaseTasks, the
        /// configuration values changed from their defaults, the new events and custom signals, and
        /// the mapping tables. ImportChangeFile reads this same layout back through LoadDatabase.
        /// </summary>
        public void ExportChangedFromDefaultToXml(XmlWriter xmlWriter) {
            // Database Info
            xmlWriter.WriteStartElement("DatabaseInfo");
            xmlWriter.WriteAttributeString("Version", m_version);
            xmlWriter.WriteAttributeString("LayoutVersion", "1.3");
            xmlWriter.WriteAttributeString("Name", m_name);
            xmlWriter.WriteEndElement();

            m_configDb.ExportChangedFromDefaultToXml(xmlWriter, true);
            m_signalDb.ExportNewEventsAndCustomSignalsToXml(xmlWriter);
            m_signalDb.ExportVirtualMappingTablesToXml(xmlWriter);
        }

        /// <summary>
        /// Delegates to both wrappers, configuration first.
        /// </summary>
        public void CleanAndReset() {
            m_configDb.CleanAndReset();
            m_signalDb.CleanAndReset();
        }

        public string ExportChangedFromDefaultToString() {
            using(MemoryStream stream = new MemoryStream()) {
                var settings = new XmlWriterSettings() {
                    Indent = true,
                    IndentChars = "\t",
                    Encoding = Encoding.UTF8
                };
                using(XmlWriter xmlWriter = XmlWriter.Create(stream, settings)) {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("root");

                    // Stamps the export with the local time. LoadDatabase looks only for named
                    // sections, so this Date element is ignored on import.
                    xmlWriter.WriteElementString("Date", DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss"));
                    ExportChangedFromDefaultToXml(xmlWriter);

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                }
                return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        /// <summary>
        /// Adds the parameter without setting its parent; ImportChangeFile calls SetParent before
        /// using this method.
        /// </summary>
        public void AddSignalParameter(Parameter signalParam) {
            m_signalDb.Parameters.Add(signalParam);
        }

        public void AddConfigParameter(Parameter configParam) {
            m_configDb.Parameters.Add(configParam);
        }

        /// <summary>
        /// Stops at the first wrapper that fails, checking configuration before signal, and msg
        /// carries that wrapper's message; on success msg is empty.
        /// </summary>
        public bool Validate(out string msg) {
            if(!m_configDb.Validate(out msg)) return false;
            if(!m_signalDb.Validate(out msg)) return false;
            msg = string.Empty;
            return true;
        }

        /// <summary>
        /// Items that are not Parameter objects are skipped. Outside Advanced mode only custom
        /// parameters are deleted, and group membership is cleared only in Advanced mode. The
        /// wrapper is chosen from the parameter's own parent, not from the list it came in.
        /// </summary>
        public void DeleteParameters(IList parameters, UserMode mode) {
            // Remove parameters from all mapping tables
            foreach (object obj in parameters) {
                Parameter param = obj as Parameter;
                if (param != null) {
                    // Only remove custom parameters unless we are in the advanced mode
                    if (mode == UserMode.Advanced || param.IsCustom) {
                        // Remove parameter from parameter list
                        ParameterDatabaseWrapper db = param.Parent.IsSignalDatabase ? SignalDatabase : ConfigDatabase;
                        db.Parameters.Remove(param);
                        if(mode == UserMode.Advanced) {
                            // If in the advanced mode, also remove it from all groups
                            foreach(ParameterGroup group in db.Groups) {
                                group.Remove(param.Pid);
                            }
                        }
                        if(param.Parent.IsSignalDatabase) {
                            // Remove parameter from any virtual mapping tables
                            foreach(VirtualMappingTable table in db.VirtualMappingTables) {
                                // Removes only the first mapping with this address from each
                                // table.
                                VirtualMapping mapping = table.Parameters.FirstOrDefault(vp => vp.RealAddress == param.Pid);
                                if(mapping != null) {
                                    table.Parameters.Remove(mapping);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one constant per named parameter, configuration first and then signal. Spaces,
        /// dots and hyphens become underscores, the name is upper-cased and "_PID" is appended; a
        /// leading digit in the original name adds a "P" prefix. For example, "3v3 rail.max-value"
        /// with Pid 42 becomes "P3V3_RAIL_MAX_VALUE_PID = 42". Other characters are kept as they
        /// are, and repeated names are not merged.
        /// </summary>
        public string ExportToPython() {
            var sb = new StringBuilder();
            sb.AppendLine("# Configuration Parameters");
            foreach (var item in ConfigDatabase.Parameters) {
                if(!string.IsNullOrWhiteSpace(item.Name)) {
                    string name = item.Name.Replace(' ', '_').Replace('.', '_').Replace('-', '_').ToUpper();
                    sb.AppendLine((Char.IsDigit(item.Name[0]) ? "P" : string.Empty) + $"{name}_PID = {item.Pid}");
                }
            }
            sb.AppendLine("# Signal Parameters");
            foreach (var item in SignalDatabase.Parameters) {
                if(!string.IsNullOrWhiteSpace(item.Name)) {
                    string name = item.Name.Replace(' ', '_').Replace('.', '_').Replace('-', '_').ToUpper();
                    sb.AppendLine((Char.IsDigit(item.Name[0]) ? "P" : string.Empty) + $"{name}_PID = {item.Pid}");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Delegates to the signal wrapper; GetCustomConfigParameters below does the same for the
        /// configuration wrapper.
        /// </summary>
        public List<Parameter> GetCustomSignalParameters() {
            return m_signalDb.GetCustomParameters();
        }

        public List<Parameter> GetCustomConfigParameters() {
            return m_configDb.GetCustomParameters();
        }

        #region Properties
        /// <summary>
        /// Name, Version and AllowDatabaseTasks store their values through SetProperty from the
        /// ObservableObject base.
        /// </summary>
        public string Name {
            get { return m_name; }
            set { SetProperty(ref m_name, value, nameof(Name)); }
        }

        public string Version {
            get { return m_version; }
            set { SetProperty(ref m_version, value, nameof(Version)); }
        }

        public bool AllowDatabaseTasks {
            get { return m_bAllowDatabaseTasks; }
            set { SetProperty(ref m_bAllowDatabaseTasks, value, nameof(AllowDatabaseTasks)); }
        }

        /// <summary>
        /// Read-only: both wrappers are created in the constructor and never replaced, so
        /// references to them stay valid for the life of this object; each load builds a new
        /// ParameterDatabase instead.
        /// </summary>
        public ParameterDatabaseWrapper ConfigDatabase {
            get { return m_configDb; }
        }

        public ParameterDatabaseWrapper SignalDatabase {
            get { return m_signalDb; }
        }

        public ObservableCollection<ParameterDatabaseWrapper> Databases {
            get { return m_databases; }
        }
        #endregion
    }
}
