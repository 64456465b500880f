/*
 * Connects to a device's maintenance service, lists what can be opened there, loads the chosen
 * parameter database, and can later upload its changes again. The service's
 * DownloadDatabaseByDataDir feature picks one of two modes. In one, entries are data directories
 * paired with database names and are downloaded as XML. In the other, entries are release names,
 * and a whole release zip is downloaded and read. ConnectCommandExecute must succeed before
 * OpenCommandExecute, because it sets the service and fills Files. Open then sets Database, Info
 * and ReleaseName, and the static ExportChanges uses that Info to send changes back to the same
 * host and path.
 */
using ScpCommunicationLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DatabaseEditor
{
    /// <summary>
    /// Interaction logic for LoadDatabaseFromRelease.xaml
    /// </summary>
    public partial class LoadDatabaseFromRelease : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by ConnectCommandExecute and used by OpenCommandExecute. Open is only reachable once
        /// a connect has filled Files, so a selection implies a service is present.
        /// </summary>
        private IMaintenanceService m_maintenanceService = null;

        private ObservableCollection<ReleaseFile> m_files = null;
        /// <summary>
        /// Replaced as a whole after a successful listing, never edited in place, so bindings see a
        /// single change notification.
        /// </summary>
        public ObservableCollection<ReleaseFile> Files
        {
            get
            {
                return m_files;
            }
            private set
            {
                SetProperty(ref m_files, value);
            }
        }

        private ParameterDatabase m_db = null;

        /// <summary>
        /// Set only when a database is opened successfully. It records the host, port and device
        /// paths that ExportChanges later needs.
        /// </summary>
        private ProjectInfo m_info = null;
        public ProjectInfo Info => m_info;

        /// <summary>
        /// When false, both open paths skip the change file and keep the database exactly as
        /// downloaded.
        /// </summary>
        private bool m_bImportChangeFile = true;
        public bool ImportChangeFile
        {
            get { return m_bImportChangeFile; }
            set { SetProperty(ref m_bImportChangeFile, value); }
        }

        /// <summary>
        /// IpAddress and Port read and write m_connectionInput directly, so they always reflect
        /// what is in that input.
        /// </summary>
        public string IpAddress
        {
            get { return m_connectionInput.IpAddress; }
            set { m_connectionInput.IpAddress = value; }
        }

        public ushort Port
        {
            get { return m_connectionInput.Port; }
            set { m_connectionInput.Port = value; }
        }

        public ParameterDatabase Database
        {
            get
            {
                return m_db;
            }
            set
            {
                SetProperty(ref m_db, value);
            }
        }

        /// <summary>
        /// Set when a database is opened. In data-dir mode it is the data directory name; in
        /// release mode it is the name reported by ParameterDatabase.LoadDatabaseFromRelease.
        /// </summary>
        public string ReleaseName
        {
            get;
            set;
        }

        public LoadDatabaseFromRelease()
        {
            InitializeComponent();
        }

        private void CanConnect(object sender, CanExecuteRoutedEventArgs e)
        {
            // The connect command is enabled only while m_connectionInput reports a valid address.
            e.CanExecute = m_connectionInput != null && m_connectionInput.IsValidAddress();
        }
        /// <summary>
        /// Lists the device entries in two background steps, first the entries and then the active
        /// name, while a MessageWindow shows progress and this window stays disabled. The finally
        /// block re-enables the window and closes the message on every exit path.
        /// </summary>
        private async void ConnectCommandExecute(object sender, ExecutedRoutedEventArgs e)
        {
            MessageWindow msg = null;
            try
            {
                m_connectionInput.SaveConnection();
                m_maintenanceService = MaintenanceServiceResolver.Connect(m_connectionInput.IpAddress, m_connectionInput.Port);
                IsEnabled = false;
                msg = new MessageWindow { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, MessageText = "Retrieving list of releases from the drive" };
                msg.Show();
                // The mode is read once here. Both background lambdas capture it, so listing and
                // active-name lookup use the same service calls.
                bool byDataDir = m_maintenanceService.Features.HasFlag(MaintenanceAccessFeature.DownloadDatabaseByDataDir);
                // The collection is filled off the UI thread and only assigned to Files
                // afterwards, so no bound collection is changed from a worker thread.
                ObservableCollection<ReleaseFile> files = new ObservableCollection<ReleaseFile>();
                await Task.Run(() =>
                {
                    // In data-dir mode, 2 directories with 3 databases each give 6 entries. In
                    // release mode, each release gives one entry with an empty database name.
                    foreach (string name in byDataDir ? m_maintenanceService.GetDataDirs() : m_maintenanceService.GetReleases())
                    {
                        if (byDataDir)
                        {
                            foreach (string db in m_maintenanceService.GetDatabaseList(name))
                            {
                                files.Add(new ReleaseFile(name, db));
                            }
                        }
                        else
                        {
                            files.Add(new ReleaseFile(name, ""));
                        }
                    }
                });
                // With nothing found, Files keeps its previous content and the finally block still
                // closes the message and re-enables the window.
                if (files.Count == 0)
                {
                    return;
                }
                msg.MessageText = "Getting the name of the active release";
                await Task.Run(() =>
                {
                    // Failing to get the active name only shows a message. The list is still
                    // published, just with no entry marked active.
                    try
                    {
                        string name = byDataDir ? m_maintenanceService.GetActiveDataDir() : m_maintenanceService.GetActiveRelease();
                        // Matching is by Name only, so in data-dir mode every database of the
                        // active directory is marked active.
                        foreach (ReleaseFile file in files.Where(file => file.Name == name))
                        {
                            file.MakeActive();
                        }
                    }
                    catch (MaintenanceServiceException exc)
                    {
                        MessageBox.Show("Failed to get name of the active release.\n\nDetails: " + exc.Message, "Failed to get the name of the active release.");
                    }
                });

                msg.Close();
                // Clearing msg stops the finally block from closing the window a second time.
                msg = null;
                Files = files;
            }
            catch (MaintenanceServiceException exc)
            {
                MessageBox.Show(string.Format("Error connection failed. Make sure that you have: \n{0}\n{1}\n{2}\n\nDetails:\n{3}",
                    "1. Entered the correct IP address",
                    "2. That your computer is connected to the same network as the target",
                    "3. That your computer network configuration is properly set up",
                    exc.Message));
            }
            finally
            {
                IsEnabled = true;
                if (msg != null)
                {
                    msg.Close();
                }
            }
        }

        private void CanOpen(object sender, CanExecuteRoutedEventArgs e)
        {
            // The open command is enabled whenever a row in m_releases is selected.
            e.CanExecute = m_releases.SelectedIndex != -1;
        }
        private void OpenCommandExecute(object sender, ExecutedRoutedEventArgs e)
        {
            if (m_releases.SelectedIndex == -1)
            {
                return;
            }
            // The selected index is used as an index into Files, which assumes m_releases lists
            // Files in the same order.
            ReleaseFile rls = Files[m_releases.SelectedIndex];
            if (rls == null)
            {
                return;
            }
            string releaseName;
            // Random file names keep temporary paths unique between opens. The fixed suffixes only
            // make the files recognisable.
            string tmpDstPath = Path.GetTempPath() + Path.GetRandomFileName() + "database.xml";
            string tmpChangePath = Path.GetTempPath() + Path.GetRandomFileName() + "db_changes_file.xml";
            
            try
            {
                if (m_maintenanceService.Features.HasFlag(MaintenanceAccessFeature.DownloadDatabaseByDataDir))
                {
                    string dataDir = rls.Name;
                    string db = rls.Database;
                    m_maintenanceService.DownloadDatabaseXml(dataDir, db, new FileInfo(tmpDstPath));
                    // The XML is parsed into memory first, so the temporary file can be deleted
                    // right away.
                    ParameterDatabase database = ParameterDatabase.LoadDatabase(tmpDstPath, true);
                    File.Delete(tmpDstPath);
                    // Because of short-circuiting, no change file is downloaded when
                    // ImportChangeFile is false. A false return from the download means there is
                    // nothing to import.
                    if (m_bImportChangeFile && m_maintenanceService.DownloadDatabaseChangesXml(dataDir, db, new FileInfo(tmpChangePath)))
                    {
                        database.ImportChangeFile(tmpChangePath);
                        File.Delete(tmpChangePath);
                    }
                    Database = database;
                    // RemoteDbChangesPath holds the database name here. ExportChanges passes it,
                    // together with MainDbPath, to UploadDatabaseChangesXml.
                    m_info = new ProjectInfo
                    {
                        LocalDb = false,
                        MainDbPath = dataDir,
                        Host = IpAddress,
                        HostPort = Port,
                        RemoteDbChangesPath = db
                    };
                    ReleaseName = dataDir;
                    DialogResult = true;
                }
                else
                {
                    // Release mode downloads the whole release archive.
                    // ParameterDatabase.LoadDatabaseFromRelease reads the database from it and
                    // also returns the device path of its change file and the release name.
                    string tmpFilePath = Path.GetTempPath() + Path.GetRandomFileName() + "release_temp.zip";
                    m_maintenanceService.DownloadRelease(rls.Name, new FileInfo(tmpFilePath));

                    string dbChangesPath;
                    ParameterDatabase tmpDb = ParameterDatabase.LoadDatabaseFromRelease(tmpFilePath, out dbChangesPath, out releaseName);
                    if (m_bImportChangeFile && !string.IsNullOrWhiteSpace(dbChangesPath))
                    {
                        string tmpPath = Path.GetTempPath() + Path.GetRandomFileName() + "db_changes_file.xml";
                        // A MaintenanceServiceException with ScpOperationFailed set is swallowed,
                        // and the database opens without changes. Any other one is rethrown to the
                        // outer handler.
                        try
                        {
                            m_maintenanceService.DownloadFile(dbChangesPath, new FileInfo(tmpPath));
                            tmpDb.ImportChangeFile(tmpPath);
                            File.Delete(tmpPath);
                        }
                        catch (MaintenanceServiceException exc)
                        {
                            if (exc.ScpOperationFailed == false) //because old releases does not have this file
                                throw;
                        }
                    }
                    File.Delete(tmpFilePath);
                    Database = tmpDb;
                    m_info = new ProjectInfo
                    {
                        LocalDb = false,
                        MainDbPath = rls.Name,
                        Host = IpAddress,
                        HostPort = Port,
                        RemoteDbChangesPath = dbChangesPath
                    };
                    ReleaseName = releaseName;
                    DialogResult = true;
                    Close();
                }
            }
            catch (MaintenanceServiceException exc)
            {
                // Any service failure during opening ends the dialog with DialogResult false after
                // showing the message.
                MessageBox.Show(exc.Message, "Failed to read database from the device");
                DialogResult = false;
            }
            Close();
        }
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// Assigns and raises PropertyChanged only when EqualityComparer&lt;T&gt;.Default sees a
        /// different value. CallerMemberName fills in the calling property's name, so setting the
        /// same value again raises nothing.
        /// </summary>
        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propName));
                }
            }
        }
        #endregion

        /// <summary>
        /// Writes the database's changed-from-default XML to a temporary file, opens a fresh
        /// service connection on a worker thread, and uploads the file. The upload uses the
        /// data-dir call or a plain file upload, depending on the feature flag. It relies on a
        /// ProjectInfo produced by OpenCommandExecute. Service failures inside the task surface at
        /// the await and are shown; the temporary file is deleted in every case.
        /// </summary>
        public static async Task ExportChanges(ParameterDatabase db, ProjectInfo info)
        {
            string xmlContent = db.ExportChangedFromDefaultToString();
            string tmpFile = Path.GetTempFileName();
            // TrimEnd removes any trailing '\0' characters from the exported string before it is
            // written.
            File.WriteAllText(tmpFile, xmlContent.TrimEnd('\0'));
            try {
                await Task.Run(() =>
                {
                    var service = MaintenanceServiceResolver.Connect(info.Host, info.HostPort);
                    if (service.Features.HasFlag(MaintenanceAccessFeature.DownloadDatabaseByDataDir))
                    {
                        service.UploadDatabaseChangesXml(info.MainDbPath, info.RemoteDbChangesPath, new FileInfo(tmpFile));
                    }
                    else
                    {
                        service.UploadFile(new FileInfo(tmpFile), info.RemoteDbChangesPath);
                    }
                });
            }
            catch (MaintenanceServiceException exc)
            {
                MessageBox.Show(exc.Message, "Failed to export database changes to the device");
            }
            finally
            {
                File.Delete(tmpFile);
            }
        }
    }
}
