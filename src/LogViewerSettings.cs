/*
 * Keeps the log viewer's settings in one XML file under the machine-wide application data folder
 * and rewrites that whole file after each property change. Each public setter raises
 * PropertyChanged, which the instance's own handler turns into Save, and Save serializes the
 * object while holding a named system mutex so that processes don't write the file at once.
 * ReadSettings loads the file, if present, into a new instance while the per-thread reading flag
 * keeps those setters from saving. ApplySettings then copies a loaded instance's fields into an
 * existing one without raising events, and BackupSettings copies the file beside itself with a
 * .bak suffix.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using Rendario.Infra.LogViewer.Classes;

namespace Rendario.Infra.LogViewer
{
    public class LogViewerSettings : INotifyPropertyChanged
    {
        // Event fired when a property changes so that it can be saved
        public event PropertyChangedEventHandler PropertyChanged;

        #region Constructor

        static LogViewerSettings()
        {
            // The path sits in the common, not per-user, data folder, so every user of the machine
            // reads and replaces the same file.
            _appSettingsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) 
                + "\\RENDARIO\\logviewer\\logviewer.config";

            // The tripled braces emit literal braces, so mutexId becomes
            // "Global\{LogViewerSettings}". The Global prefix makes the name visible across
            // sessions, so every process using this class shares one mutex.
            mutexId = string.Format("Global\\{{{0}}}", "LogViewerSettings");
            // Created without initial ownership; SerializeToXml is the only shown code that takes
            // it, and only around the file write.
            settingsSaveMutex = new Mutex(false, mutexId);
        }

        #endregion Constructor

        #region Private Data

        private static string mutexId;
        private static Mutex settingsSaveMutex;
        // Set while ReadSettings fills an instance, whose setters then save nothing
        [ThreadStatic]
        private static bool reading;
        private static string _appSettingsPath;
        private string _highLightFilters = string.Empty;
        /// <summary>
        /// Field initializers are the first-run defaults and also fill any element an older file
        /// lacks, because XmlSerializer builds the instance through the parameterless constructor
        /// before it sets the elements it finds.
        /// </summary>
        private bool _alwaysOnTop = true;
        private bool _callUpgrade = true;
        private string _lastUsedDir = String.Empty;
        private bool _autoRefresh = true;
        private bool _autoScroll = true;
        private uint _refreshFrequency = 1;
        private bool _enableHighLightFilters = true;

        // LogReader period members
        private string _lastPeriod = "minutes";
        /// <summary>
        /// Each period is a unit name plus a count: the last period starts as 60 "minutes", the
        /// forward offset as 5 and the backward offset as 60. Nothing here checks the unit string
        /// or bounds the counts; uint only rules out negatives.
        /// </summary>
        private uint _lastPeriodValue = 60;
        private string _offsetForward = "minutes";
        private uint _offsetForwardValue = 5;
        private string _offsetBackward = "minutes";
        private uint _offsetBackwardValue = 60;

        private bool _splitFiles = false;
        private bool _autoMove = false;
        /// <summary>
        /// Starts null; ApplySettings swaps a null or empty list for the default columns, but the
        /// getter can still return null on an instance that never went through ApplySettings.
        /// </summary>
        private LogHeaderList _logMessagesHeader;

        #endregion Private Data

        #region Properties
        
        /// <summary>
        /// XmlSerializer calls this constructor too, so deserialized instances also subscribe,
        /// which is why ReadSettings must set reading while it fills one.
        /// </summary>
        public LogViewerSettings()
        {
            // Save settings on property change
            PropertyChanged += AppConfiguration_PropertyChanged;
        }

        private void AppConfiguration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // reading is per thread, so only setters run on the thread inside ReadSettings are
            // muted; a setter called on another thread at the same time still saves.
            if (!reading)
                Save();
        }
        
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        #endregion Properties

        #region Public Methods
        /// <summary>
        /// Writes every serialized property, not just the changed one, so setting three properties
        /// in a row rewrites the file three times.
        /// </summary>
        public void Save()
        {
            SerializeToXml(this);
        }

        /// <summary>
        /// Assigns the fields directly instead of going through the setters, so no PropertyChanged
        /// is raised and nothing is written; call Save afterwards if the merged values must reach
        /// disk.
        /// </summary>
        public void ApplySettings(LogViewerSettings savedSettings)
        {
            this._enableHighLightFilters = savedSettings.EnableHighLightFilters;
            this._autoRefresh = savedSettings.AutoRefresh;
            this._autoScroll = savedSettings.AutoScroll;
            this._alwaysOnTop = savedSettings.AlwaysOnTop;
            this._callUpgrade = savedSettings.CallUpgrade;
            this._refreshFrequency = savedSettings.RefreshFrequency;
            this._lastUsedDir = savedSettings.LastUsedDir;
            this._highLightFilters = savedSettings.HighLightFilters;
            this._logMessagesHeader = savedSettings.LogMessagesHeader;
            this._splitFiles = savedSettings.SplitFiles;
            this._lastPeriod = savedSettings.LastPeriod;
            this._lastPeriodValue = savedSettings.LastPeriodValue;
            this._offsetBackward = savedSettings.OffsetBackward;
            this._offsetBackwardValue = savedSettings.OffsetBackwardValue;
            this._offsetForward = savedSettings.OffsetForward;
            this._offsetForwardValue = savedSettings.OffsetForwardValue;
            this._autoMove = savedSettings.AutoMove;
            // A file with no header element or an empty header list leads here.
            if (this._logMessagesHeader == null || this._logMessagesHeader.Count == 0)
            {
                this._logMessagesHeader = new LogHeaderList();
                this._logMessagesHeader.SetDefaultColumnHeader();
            }
        }

        #endregion Public Methods

        #region Static Methods

        /// <summary>
        /// Deserialize throws InvalidOperationException when the XML doesn't match T's shape; the
        /// exception is not caught here.
        /// </summary>
        static private T DeserializeFromXml<T>(string xml)
        {
            T result;
            XmlSerializer ser = new XmlSerializer(typeof(T));
            using (TextReader tr = new StringReader(xml))
            {
                result = (T)ser.Deserialize(tr);
            }
            return result;
        }

        public static void BackupSettings()
        {
            // Overwrite is true, so an earlier backup is replaced; File.Copy throws if the
            // settings file has never been written.
            File.Copy(_appSettingsPath, BackupSettingsPath, true);
        }
        
        public static void SerializeToXml<T> (T obj)
        {
            // Creating the folder first lets the very first save succeed; CreateDirectory also
            // makes any missing parent folders.
            var cfgdir = Path.GetDirectoryName(_appSettingsPath);
            if (!Directory.Exists(cfgdir))
            {
                Directory.CreateDirectory(cfgdir);
            }

            // Blocks with no timeout until any other process has finished its write.
            settingsSaveMutex.WaitOne();
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                // FileMode.Create truncates an existing file, and the mutex is held until the
                // stream is closed, so no other writer interleaves with this one.
                using (FileStream file = new FileStream(_appSettingsPath, FileMode.Create, FileAccess.ReadWrite))
                {
                    ser.Serialize(file, obj);
                }
            }
            finally
            {
                // In finally so a serialization exception still frees the mutex for other
                // processes.
                settingsSaveMutex.ReleaseMutex();
            }
        }

        static public string BackupSettingsPath
        {
            get 
            {
                return _appSettingsPath + ".bak";
            }
        }
        
        static public LogViewerSettings ReadSettings()
        {
            // Returned unchanged when no file exists, giving the field defaults; when a file
            // exists this instance is replaced, not filled.
            LogViewerSettings savedSettings = new LogViewerSettings();

            if (File.Exists(_appSettingsPath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                // A null resolver stops the loader from fetching external DTDs or entities named
                // in the file.
                xmlDoc.XmlResolver = null;
                // Load is outside the try, so a malformed file throws before reading is set, and
                // the exception reaches the caller.
                xmlDoc.Load(_appSettingsPath);
                reading = true;
                try
                {
                    savedSettings = DeserializeFromXml<LogViewerSettings>(xmlDoc.InnerXml);
                }
                finally
                {
                    // Cleared in finally so a failed deserialize doesn't leave this thread's
                    // setters muted for good.
                    reading = false;
                }
            }
                        
            return savedSettings;
        }
        #endregion Static Methods

        #region XmlSerialized Public Properties

        public const string LogMessagesHeaderProperty = "LogMessagesHeader";

        /// <summary>
        /// The XML element names are lower camel case and differ from the property names; renaming
        /// one makes existing files lose that value, which then keeps its default.
        /// </summary>
        [XmlElement("highLightFilters")]
        public string HighLightFilters
        {
            get { return _highLightFilters; }
            set 
            { 
                _highLightFilters = value;
                OnPropertyChanged(new PropertyChangedEventArgs(HighLightFiltersProperty));
            }
        }

        public const string HighLightFiltersProperty = "HighLightFilters";

        [XmlElement("alwaysOnTop")]
        public bool AlwaysOnTop
        {
            get { return _alwaysOnTop; }
            set 
            { 
                _alwaysOnTop = value;
                OnPropertyChanged(new PropertyChangedEventArgs(AlwaysOnTopProperty));
            }
        }

        /// <summary>
        /// Has no setter, so XmlSerializer skips it. True only when both flags are on: AutoRefresh
        /// false with AutoScroll true gives false.
        /// </summary>
        public bool IsAutoScrollEnabled
        {
            get
            {
                return this._autoRefresh && this._autoScroll;
            }
        }

        [XmlElement("callUpgrade")]
        public bool CallUpgrade
        {
            get { return _callUpgrade; }
            set 
            { 
                _callUpgrade = value;
                OnPropertyChanged(new PropertyChangedEventArgs(CallUpgradeProperty));
            }
        }

        [XmlElement("lastUsedDir")]
        public string LastUsedDir
        {
            get { return _lastUsedDir; }
            set
            {
                _lastUsedDir = value;
                OnPropertyChanged(new PropertyChangedEventArgs(LastUsedDirProperty));
            }
        }

        [XmlElement("autoRefresh")]
        public bool AutoRefresh
        {
            get { return _autoRefresh; }
            set 
            { 
                _autoRefresh = value;
                OnPropertyChanged(new PropertyChangedEventArgs(AutoRefreshProperty));
            }
        }

        [XmlElement("splitFiles")]
        public bool SplitFiles
        {
            get { return _splitFiles; }
            set
            {
                _splitFiles = value;
                OnPropertyChanged(new PropertyChangedEventArgs(SplitFilesProperty));
            }
        }

        [XmlElement("autoMove")]
        public bool AutoMove
        {
            get { return _autoMove; }
            set
            {
                _autoMove = value;
                OnPropertyChanged(new PropertyChangedEventArgs(AutoMoveProperty));
            }
        }

        [XmlElement("autoScroll")]
        public bool AutoScroll
        {
            get { return _autoScroll; }
            set 
            {
                _autoScroll = value;
                OnPropertyChanged(new PropertyChangedEventArgs(AutoScrollProperty));
            }
        }

        [XmlElement("refreshFrequency")]
        public uint RefreshFrequency
        {
            get { return _refreshFrequency; }
            set 
            { 
                _refreshFrequency = value;
                OnPropertyChanged(new PropertyChangedEventArgs(RefreshFrequencyProperty));
            }
        }

        [XmlElement("enableHighLightFilters")]
        public bool EnableHighLightFilters
        {
            get { return _enableHighLightFilters; }
            set
            {
                _enableHighLightFilters = value;
                OnPropertyChanged(new PropertyChangedEventArgs(EnableHighLightFiltersProperty));
            }
        }

        [XmlElement("lastPeriod")]
        public string LastPeriod
        {
            get { return _lastPeriod; }
            set 
            { 
                _lastPeriod = value;
                OnPropertyChanged(new PropertyChangedEventArgs(LastPeriodProperty));
            }
        }

        [XmlElement("lastPeriodValue")]
        public uint LastPeriodValue
        {
            get { return _lastPeriodValue; }
            set 
            { 
                _lastPeriodValue = value;
                OnPropertyChanged(new PropertyChangedEventArgs(LastPeriodValueProperty));
            }
        }

        [XmlElement("offsetForward")]
        public string OffsetForward
        {
            get { return _offsetForward; }
            set 
            { 
                _offsetForward = value;
                OnPropertyChanged(new PropertyChangedEventArgs(OffsetForwardProperty));
            }
        }

        [XmlElement("offsetForwardValue")]
        public uint OffsetForwardValue
        {
            get { return _offsetForwardValue; }
            set 
            { 
                _offsetForwardValue = value;
                OnPropertyChanged(new PropertyChangedEventArgs(OffsetForwardValueProperty));
            }
        }

        [XmlElement("offsetBackward")]
        public string OffsetBackward
        {
            get { return _offsetBackward; }
            set 
            { 
                _offsetBackward = value;
                OnPropertyChanged(new PropertyChangedEventArgs(OffsetBackwardProperty));
            }
        }

        [XmlElement("offsetBackwardValue")]
        public uint OffsetBackwardValue
        {
            get { return _offsetBackwardValue; }
            set 
            { 
                _offsetBackwardValue = value;
                OnPropertyChanged(new PropertyChangedEventArgs(OffsetBackwardValueProperty));
            }
        }

        /// <summary>
        /// These are the names passed to PropertyChangedEventArgs and match the C# property names,
        /// not the XML element names, e.g. "AutoRefresh" against "autoRefresh".
        /// </summary>
        public const string AutoRefreshProperty = "AutoRefresh";
        public const string AutoScrollProperty = "AutoScroll";
        public const string AlwaysOnTopProperty = "AlwaysOnTop";
        public const string CallUpgradeProperty = "CallUpgrade";
        public const string RefreshFrequencyProperty = "RefreshFrequency";
        public const string LastUsedDirProperty = "LastUsedDir";
        public const string SplitFilesProperty = "SplitFiles";
        public const string AutoMoveProperty = "AutoMove";
        public const string LastPeriodValueProperty = "LastPeriodValue";
        public const string LastPeriodProperty = "LastPeriod";
        public const string OffsetForwardValueProperty = "OffsetForwardValue";
        public const string OffsetForwardProperty = "OffsetForward";
        public const string OffsetBackwardValueProperty = "OffsetBackwardValue";
        public const string OffsetBackwardProperty = "OffsetBackward";
        public const string EnableHighLightFiltersProperty = "EnableHighLightFilters";
        
        /// <summary>
        /// Carries no XmlElement attribute, so XmlSerializer writes it under its own name,
        /// LogMessagesHeader; assigning a new list here saves the file like the other setters.
        /// </summary>
        public LogHeaderList LogMessagesHeader
        {
            get { return this._logMessagesHeader; }
            set
            {
                this._logMessagesHeader = value;
                OnPropertyChanged(new PropertyChangedEventArgs(LogMessagesHeaderProperty));
            }
        }
        
        #endregion XmlSerialized Public Properties
    }
}
