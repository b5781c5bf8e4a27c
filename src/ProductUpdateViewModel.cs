/*
 * Tracks one product's update state, such as status, retry count, next check date and the pending
 * download, in a per-product XML file, and starts the updater client process. Reads and writes of
 * that file go through FileLocker, so another process never sees a half-written file. A
 * FileSystemWatcher on the file reloads the values and raises PropertyChanged for CurrentStatus
 * whenever another writer changes it, and SaveToSettingsFile turns the watcher off around its own
 * write. The parameterless constructor exists for deserialization and keeps the name and version
 * setters from reading the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Permissions;
using Utilities;

namespace ZalraTro
{
    [Serializable]
    [XmlRoot(ElementName = "Product")]
    public class ProductUpdateViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Milliseconds to wait for the cross-process file lock before FileLocker throws
        /// TimeoutException.
        /// </summary>
        private const int TimeToWaitForFile = 1000;
        private KeyValuePair<string, string> _productAndVersion;
        private string _productName;
        private string _currentVersion;
        private bool _defaultConstruction;

        public event PropertyChangedEventHandler PropertyChanged;

        private DateTime _nextRun = DateTime.Now;
        /// <summary>
        /// Field initializers run for both constructors, so even temporary deserialized instances
        /// get a watcher, but only the public constructor configures and starts it.
        /// </summary>
        [NonSerialized]
        private FileSystemWatcher _settingsFileWatcher = new FileSystemWatcher();

        internal ProductUpdateViewModel()
        {
            _defaultConstruction = true;
            ProductName = string.Empty;
            CurrentVersion = string.Empty;
            // A fresh default record schedules the next run one day ahead.
            NextRun = DateTime.Now + TimeSpan.FromDays(1);
            CurrentStatus = StatusValue.Idle;
            Message = string.Empty;
            RetryCount = 0;
            NextVersion = string.Empty;
            DownloadUrl = null;
            LocalFilePath = string.Empty;
            InfoUrl = null;
            FileHashCode = string.Empty;
        }

        public ProductUpdateViewModel(KeyValuePair<string, string> productAndVersion)
        {
            Logging.Info("ProductUpdateViewModel constructed");
            // The pair is assigned directly so the watcher below targets the right file even when
            // the setter returns early for a null key. The ProductName setter then loads stored
            // values, and the watcher starts only after that first read.
            _productAndVersion = productAndVersion;
            _currentVersion = productAndVersion.Value;
            ProductName = productAndVersion.Key;
            StartFileSystemWatcher();
        }

        /// <summary>
        /// This is so we can serialize as "yyyy-mm-dd", and still keep NextRun a DateTime
        /// </summary>
        [XmlElement("NextRun")]
        public string NextRunString
        {
            // Only the date is kept, so a round trip sets the time of day to midnight; any text
            // not in yyyy-MM-dd form makes ParseExact throw during deserialization.
            get { return NextRun.ToString("yyyy-MM-dd", CultureInfo.CreateSpecificCulture("en-US")); }
            set { NextRun = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.CreateSpecificCulture("en-US")); }
        }

        [XmlIgnore]
        public DateTime NextRun
        {
            get
            {
                return _nextRun;
            }
            set
            {
                _nextRun = value;
            }
        }

        [XmlAttribute("name")]
        public string ProductName
        {
            get
            {
                return _productName;
            }
            set
            {
                if (value == _productName)
                {
                    return;
                }

                _productName = value;
                if (_defaultConstruction == false)
                {
                    // This setter never creates default settings; if the product is not
                    // configured, values stay as they are.
                    _productAndVersion = new KeyValuePair<string, string>(_productName, _currentVersion);
                    Logging.Info(string.Format(CultureInfo.InvariantCulture, "ProductSettingViewModel: ProductName = {0}", _productName));

                    UpdateValuesFromTheSettingsFile();
                }
            }
        }

        [XmlAttribute("ver")]
        public string CurrentVersion
        {
            get
            {
                return _currentVersion;
            }
            set
            {
                if (value == _currentVersion)
                {
                    return;
                }

                _currentVersion = value;
                if (_defaultConstruction == false)
                {
                    _productAndVersion = new KeyValuePair<string, string>(_productName, _currentVersion);
                    UpdateValuesFromTheSettingsFile();
                }
            }
        }

        public int RetryCount { get; set; }

        public StatusValue CurrentStatus { get; set; }

        public string Message { get; set; }

        public string NextVersion { get; set; }

        [XmlIgnore]
        public Uri DownloadUrl { get; set; }

        [XmlElement(ElementName = "DownloadUrl")]
        public string DownloadLinkString
        {
            get { return DownloadUrl == null ? string.Empty : DownloadUrl.ToString(); }
            // An empty element maps to a null Uri and back to an empty string; a non-empty
            // relative or malformed value makes the Uri constructor throw.
            set { DownloadUrl = string.IsNullOrEmpty(value) ? null : new Uri(value); }
        }

        [XmlElement(ElementName = "LocalPath")]
        public string LocalFilePath { get; set; }

        [XmlElement(ElementName = "InfoUrl")]
        public string InfoLinkString
        {
            get { return InfoUrl == null ? string.Empty : InfoUrl.ToString(); }
            set { InfoUrl = string.IsNullOrEmpty(value) ? null : new Uri(value); }
        }

        [XmlIgnore]
        public Uri InfoUrl { get; set; }

        [XmlElement(ElementName = "HashCode")]
        public string FileHashCode { get; set; }

        public void ResetErrors(string productName, string productVersion)
        {
            // Takes the non-install path, so the stored status is also cleared and saved before
            // the updater starts with the reseterrors prefix.
            LaunchUpdaterClientExe(productName, productVersion, false, true);
        }

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.AllFlags)]
        public void LaunchUpdater(string productName, string productVersion)
        {
            LaunchUpdater(productName, productVersion, false);
        }

        public void LaunchUpdater(string productName, string productVersion, bool installProduct)
        {
            LaunchUpdaterClientExe(productName, productVersion, installProduct, false);
        }

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.AllFlags)]
        public void LaunchUpdaterClientExe(string productName, string productVersion, bool installProduct, bool bResetError)
        {
            // The launch is skipped when an updater client is already running. It is also skipped
            // when the check itself fails with Win32Exception, so an unreadable process list never
            // starts a second copy.
            bool skipLaunch = false;

            try
            {
                if (ProcessHelpers.IsRunning("SOLVOFENUpdClt.exe"))
                {
                    Logging.Info(string.Format(CultureInfo.InvariantCulture, "LaunchUpdater: {0} {1}, skipping update check since one is already in process.",
                        productName, productVersion));
                    skipLaunch = true;
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Logging.Info(string.Format(CultureInfo.InvariantCulture, "LaunchUpdater: checking to see if process {0} is running caused exception {1}.",
                    "SOLVOFENUpdClt.exe", e.ToString()));
                skipLaunch = true;
            }
            
            if (!skipLaunch)
            {
                using (var updProcess = new Process())
                {
                    var info = new ProcessStartInfo();

                    // SaveToSettingsFile below takes the file lock and can throw, for example on a
                    // lock timeout, which aborts the launch before any process starts.
                    if (!installProduct)
                    {
                        // Reset errors so the next launch will not be confused that an error just occurred (only if this is not 
                        // an install request (we do this in the Notification, when the status is read).

                        // Let application know that the updater is starting and get it out of the "failed" status (if it was stuck there)
                        // This (hopefully) will get reset to a status of "Failed" if the update does fail
                        CurrentStatus = StatusValue.Idle;
                        FileHashCode = string.Empty;
                        LocalFilePath = string.Empty;
                        NextVersion = string.Empty;
                        DownloadUrl = null;
                        InfoUrl = null;
                        SaveToSettingsFile();
                    }

                    // The client is found under the common program files folder, not through the
                    // search path.
                    info.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "ObsaDex Shared\\Updater\\SOLVOFENUpdClt.exe");
                    info.CreateNoWindow = true;
                    info.UseShellExecute = false;
                    // Each value is quoted after removing quotes and trailing backslashes, because
                    // a backslash before a closing quote would escape it in Windows argument
                    // parsing. Example: name Tool "Pro"\ and version ver give "Tool Pro" "ver"; an
                    // install appends install, and a reset puts reseterrors in front.
                    info.Arguments = "\"" + SanitizeArgument(productName) + "\" \"" + SanitizeArgument(productVersion) + "\"";
                    if (installProduct)
                    {
                        info.Arguments += " install";
                    }
                    if (bResetError)
                    {
                        info.Arguments = "reseterrors " + info.Arguments;
                    }

                    Logging.Info(string.Format(CultureInfo.InvariantCulture, "LaunchUpdater: {0} {1}", info.FileName, info.Arguments));

                    updProcess.StartInfo = info;
                    // The Process object is disposed on leaving the block, but the started updater
                    // keeps running, and nothing waits for it to finish.
                    if (false == updProcess.Start())
                    {
                        Logging.Error(string.Format(CultureInfo.InvariantCulture, "Unable to start updater. Exit code={0}", updProcess.ExitCode));
                    }
                }
            }
        }

        private static string SanitizeArgument(string value)
        {
            return value == null ? string.Empty : value.Replace("\"", string.Empty).TrimEnd('\\');
        }

        public void ReadFromSettingsFile(KeyValuePair<string, string> productAndVersion)
        {
            Logging.Info(String.Format(CultureInfo.InvariantCulture, "ProductUpdateViewModel: ReadFromSettingsFile: {0}", productAndVersion));

            try
            {
                var xmlSerializer = new XmlSerializer(typeof(ProductUpdateViewModel));
                // The lock is held for the whole read, so a concurrent SaveToSettingsFile cannot
                // replace the file mid-parse. A lock timeout throws TimeoutException, which is not
                // caught here.
                using (new FileLocker(TimeToWaitForFile))
                {
                    using (var fileStream = new FileStream(SettingFileHelper.GetSettingsFilePath(XmlType.ProductUpdate,productAndVersion), FileMode.Open, FileAccess.Read))
                    {
                        // Deserialization builds a separate default-constructed instance, so its
                        // setters do not recurse into this method. The update-state fields are
                        // copied across, but this instance keeps its own name and version.
                        var settings = (ProductUpdateViewModel)xmlSerializer.Deserialize(fileStream);
                        CurrentStatus = settings.CurrentStatus;
                        DownloadUrl = settings.DownloadUrl;
                        FileHashCode = settings.FileHashCode;
                        InfoUrl = settings.InfoUrl;
                        LocalFilePath = settings.LocalFilePath;
                        Message = settings.Message;
                        NextRun = settings.NextRun;
                        NextVersion = settings.NextVersion;
                        RetryCount = settings.RetryCount;
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // Malformed XML, which XmlSerializer reports as InvalidOperationException, and a
                // missing file are only logged and leave current values in place; other IO errors,
                // such as a missing directory, reach the caller.
                EventLogHelper.WriteTypeEntry(ex, EventLogEntryType.Error);
            }
            catch (System.IO.FileNotFoundException ex)
            {
                EventLogHelper.WriteTypeEntry(ex, EventLogEntryType.Error);
            }
        }

        private void NotifyPropertyChanged(string info)
        {
            // The log line notes when no handler is attached, in which case the notification goes
            // nowhere.
            Logging.Info(String.Format(CultureInfo.InvariantCulture, "ProductSettingViewModel: NotifyPropertyChanged: {0} {1}", info, PropertyChanged == null ? "(no handler)" : ""));
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        [SuppressMessage("Microsoft.Security", "CA2122:Do not indirectly expose methods with link demands")]
        public void SaveToSettingsFile()
        {
            Logging.Info(String.Format(CultureInfo.InvariantCulture, "ProductUpdateViewModel: SaveToSettingsFile: Product={0}", _productAndVersion));
            // Turning events off keeps this process's own write from triggering a reload. The
            // catch path turns them back on before rethrowing, so the watcher is re-enabled on
            // both outcomes.
            _settingsFileWatcher.EnableRaisingEvents = false;
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(ProductUpdateViewModel));
                using (var stringWriter = new StringWriter(CultureInfo.InvariantCulture))
                {
                    xmlSerializer.Serialize(stringWriter, this);
                    var xmlDoc = new XmlDocument();
                    // The file is written only after serialization has succeeded, so a
                    // serialization error leaves the existing file as it was.
                    xmlDoc.LoadXml(stringWriter.ToString());

                    using (new FileLocker(TimeToWaitForFile))
                    {
                        xmlDoc.Save(SettingFileHelper.GetSettingsFilePath(XmlType.ProductUpdate, _productAndVersion));
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogHelper.WriteTypeEntry(ex, EventLogEntryType.Error);
                _settingsFileWatcher.EnableRaisingEvents = true;
                throw;
            }
            _settingsFileWatcher.EnableRaisingEvents = true;
        }

        public bool NextVersionAlreadyInstalled()
        {
            if (!string.IsNullOrEmpty(NextVersion))
            {
                // Matching is ordinal and ignores case, against every installed version of the
                // same product name; an empty NextVersion always gives false.
                IEnumerable<string> versionsInstalled = SettingFileHelper.GetAllCurrentVersionsInstalledOfProduct(_productAndVersion.Key);
                foreach (string version in versionsInstalled)
                {
                    if (string.Compare(version, NextVersion, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void ReadFromSettingsFile()
        {
            ReadFromSettingsFile(_productAndVersion);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void UpdateValuesFromTheSettingsFile()
        {
            try
            {
                // Read failures of any kind, including lock timeouts and a failing configured
                // check, are logged and swallowed here, so the watcher callback and the setters do
                // not throw for them.
                if (SettingFileHelper.IsProductConfigured(_productAndVersion))
                {
                    ReadFromSettingsFile(_productAndVersion);
                }
            }
            catch (Exception ex)
            {
                EventLogHelper.WriteTypeEntry(ex, EventLogEntryType.Error);
            }
        }

        [SuppressMessage("Microsoft.Security", "CA2122:Do not indirectly expose methods with link demands")]
        private void StartFileSystemWatcher()
        {
            string fileSettingsPath = SettingFileHelper.GetSettingsFilePath(XmlType.ProductUpdate, _productAndVersion);
            // The watcher observes the settings file's folder, filtered to its exact file name,
            // and counts only last-write changes.
            _settingsFileWatcher.Path = Path.GetDirectoryName(fileSettingsPath);
            _settingsFileWatcher.Filter = Path.GetFileName(fileSettingsPath);
            _settingsFileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            // Handlers run on a thread-pool thread, and one save can raise several Changed events,
            // each causing a full reload.
            _settingsFileWatcher.Changed += SettingsFileWatcherChanged;
            _settingsFileWatcher.EnableRaisingEvents = true;
            Logging.Info(String.Format(CultureInfo.InvariantCulture, "ProductSettingViewModel: FileSystemWatcher: Path={0}, Filter={1}",
                _settingsFileWatcher.Path, _settingsFileWatcher.Filter));
        }

        private void SettingsFileWatcherChanged(object sender, FileSystemEventArgs e)
        {
            Logging.Info(String.Format(CultureInfo.InvariantCulture, "SettingsFileWatcherChanged: Path={0}, Type={1}", e.FullPath, e.ChangeType));
            UpdateValuesFromTheSettingsFile();
            // Only CurrentStatus is announced, although the reload may have changed every
            // update-state field.
            NotifyPropertyChanged("CurrentStatus");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            // Releases the watcher, after which file changes no longer reload this instance.
            _settingsFileWatcher.Dispose();
        }
    }
}
