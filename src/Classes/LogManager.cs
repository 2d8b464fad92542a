/*
 * Manages the set of open logs around one shared LogFileReader, whose merged and filtered messages
 * back MessageList and the Refresh, Find and NumOfMessages calls. Opening, closing, checking and
 * unchecking a file, and applying filters, each run inside a RefreshHelper. The RefreshHelper
 * pauses the updater thread while the reader changes and resumes it afterwards. Unchecked files
 * stay in LogFileList but are closed in the reader, and their filter is kept by file name in
 * deactivated until they are checked or reopened. RunUpdaterThread must be called once before
 * these operations, or they throw InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Interfaces;
namespace Rendario.Infra.LogViewer.Classes
{
    public class LogManager : IRefreshProvider, IFindProvider, ILogReaderDataProvider
    {
        public static object DtLock = new object();
        /// <summary>
        /// Filters of unchecked files, keyed by file name; an entry exists only while the file is
        /// closed in the reader but still listed.
        /// </summary>
        private readonly Dictionary<string, LogFilter> deactivated = new Dictionary<string, LogFilter>();
        /// <summary>
        /// Null until RunUpdaterThread; every operation that suspends refresh or changes refresh
        /// settings checks it through EnsureUpdaterThreadCreated.
        /// </summary>
        private UpdaterThread updaterThread;
        private bool splitFiles;

        public LogManager()
        {
            LogFileReader = new LogFileReader();
            // Memory-mapped reading is switched on before MessageList is built over the same
            // reader; the updater thread is not created here.
            LogFileReader.SetIsMemoryMapped(true);

            FilterSpec = new FilterSpec();
            MessageList = new VirtualMessageList(LogFileReader);
            LogFileList = new ObservableCollection<VirtualLogFile>();
            updaterThread = null;
            splitFiles = false;
        }

        public bool Suspended { get; set; }

        public LogFileReader LogFileReader { get; private set; }
        public FilterSpec FilterSpec { get; private set; }

        public VirtualMessageList MessageList { get; private set; }

        public ObservableCollection<VirtualLogFile> LogFileList { get; private set; }

        /// <summary>
        /// Delegates to the reader with the list's current and top row indexes; the RefreshResult
        /// it returns carries old and new values of both, as read by RefreshEventArgs.
        /// </summary>
        public LogFileReader.RefreshResult Refresh(int currentIndex, int topIndex)
        {
            return LogFileReader.Refresh(currentIndex, topIndex);
        }

        /// <summary>
        /// Find next message that matches the criteria
        /// </summary>
        /// <param name="index">start searching from this index</param>
        /// <param name="direction">Up/Down - direction of search</param>
        /// <param name="filter">Expression containing the text to search for</param>
        /// <returns>index of the matching message</returns>
        public int Find(int index, SearchDirection direction, FilterExpression filter)
        {
            return LogFileReader.Find(index, direction, filter);
        }

        /// <summary>
        /// Number of messages in loaded files considering the current filter
        /// </summary>
        public int NumOfMessages
        {
            get { return LogFileReader.NumOfMessages; }
        }

        /// <summary>
        /// Setting it pushes the value to every listed file; files opened later get it when
        /// OpenFiles creates their VirtualLogFile.
        /// </summary>
        public bool SplitFiles
        {
            get { return splitFiles; }
            set
            {
                splitFiles = value;
                foreach (var vLogFile in LogFileList)
                {
                    vLogFile.SplitFiles = splitFiles;
                }
            }
        }

        /// <summary>
        /// Write-only; throws InvalidOperationException if RunUpdaterThread has not been called
        /// yet.
        /// </summary>
        public uint RefreshFrequency { set
        {
            EnsureUpdaterThreadCreated();
            updaterThread.SetRefreshFrequency(value);
        } }

        /// <summary>
        /// Returns null for a null virtual message, a missing message, or one whose IsNull is set.
        /// </summary>
        public LogMessage GetLogMesageFromVirtualMessage(VirtualMessage vmsg)
        {
            if (vmsg == null)
            {
                return null;
            }
            // Uses the message already held by the virtual message and only asks the reader by
            // Index when Data is null.
            var msg = vmsg.Data ?? LogFileReader.GetMessage(vmsg.Index);

            if (msg == null || msg.IsNull)
            {
                return null;
            }
            return msg;
        }
        /// <summary>
        /// Creates and starts the updater thread with the given UI updater; allowed once, and a
        /// second call throws.
        /// </summary>
        public void RunUpdaterThread(UiUpdater uiUpdater)
        {
            if (updaterThread == null)
            {
                updaterThread = new UpdaterThread(uiUpdater);
                updaterThread.RunThread();
            }
            else
            {
                throw new InvalidOperationException("Updater thread was already created");
            }
        }

        /// <summary>
        /// Does nothing if the thread was never created; the field is not cleared, so a later
        /// RunUpdaterThread call still throws.
        /// </summary>
        public void StopUpdaterThread()
        {
            if (updaterThread != null)
            {
                updaterThread.Stop();
            }
        }

        /// <summary>
        /// Scope guard used with using: the constructor suspends refresh on the updater thread and
        /// Dispose resumes it, even when the block throws. When the manager's Suspended flag was
        /// set at construction, refresh is already paused: it neither suspends nor resumes.
        /// </summary>
        private class RefreshHelper : IDisposable
        {
            private readonly bool suspended;
            private readonly UpdaterThread updaterThread;

            public RefreshHelper(UpdaterThread thread, bool forceAutoScroll, bool suspended, bool fileRefreshRequired)
            {
                this.suspended = suspended;
                updaterThread = thread;
                if (!suspended)
                {
                    updaterThread.SuspendRefresh(forceAutoScroll, fileRefreshRequired);
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool dispose)
            {
                if (!dispose)
                {
                    return;
                }

                if (!suspended)
                {
                    updaterThread.ResumeRefresh();
                }
            }
        }

        public List<string> GetOnlineFiles()
        {
            return ActiveLogFiles.GetActiveFiles();
        }

        /// <summary>
        /// Open log files
        /// </summary>
        /// <param name="filePaths"></param>
        public void OpenFiles(string[] filePaths)
        {
            // forceAutoScroll is true only when no files were listed before, so only the first
            // opened files trigger it; fileRefreshRequired is always true here.
            EnsureUpdaterThreadCreated();
            using (new RefreshHelper(updaterThread, LogFileList.Count == 0, Suspended, true))
            {
                foreach (var filePath in filePaths)
                {
                    try
                    {
                        // GetLogFileUsage failing with an IOException leaves usage at 0, and the
                        // file is still opened.
                        var usage = 0.0;
                        try
                        {
                            usage = Helpers.GetLogFileUsage(filePath);
                        }
                        catch (IOException)
                        {
                            
                        }
                        var file = LogFileReader.Open(filePath);
                        if (file != null)
                        {
                            // A path that was unchecked earlier reuses its existing list entry
                            // instead of adding a second one: the new LogFile replaces the closed
                            // one and gets its saved filter back.
                            if (deactivated.ContainsKey(filePath))
                            {
                                var lf = LogFileList.FirstOrDefault(x => x.LogFile.FileName == filePath);
                                if (lf == null)
                                {
                                    continue;
                                }
                                lf.LogFile = file;
                                lf.LogFile.SetFilter(deactivated[lf.LogFile.FileName]);
                                deactivated.Remove(lf.LogFile.FileName);
                                lf.Usage = usage;
                                // Setting IsChecked raises PropertyChanged, which reaches
                                // ActivateFile through lf_PropertyChanged; the deactivated entry
                                // is already removed by then, so that call does not apply the
                                // filter again.
                                lf.IsChecked = true;
                            }
                            else
                            {
                                // If the reader hands back a LogFile already held by a list entry,
                                // no new entry is added.
                                if (LogFileList.Any(item => item.LogFile == file))
                                {
                                    continue;
                                }
                                var vLogFile = new VirtualLogFile(file) { Usage = usage, SplitFiles = splitFiles};
                                // Subscribing here lets the row's checkbox drive ActivateFile and
                                // DeactivateFile; CloseFiles removes the handler.
                                vLogFile.PropertyChanged += lf_PropertyChanged;
                                LogFileList.Add(vLogFile);
                            }
                        }
                        else
                        {
                            MessageBox.Show(string.Format("Failed to open log file '{0}'.", filePath), "LogViewer Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception for one path is shown, and the loop goes on with the
                        // remaining paths.
                        MessageBox.Show(string.Format("Failed to open log file '{0}'. {1}", filePath, ex), "LogViewer Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Close one or more log files
        /// </summary>
        /// <param name="closeFiles"></param>
        public void CloseFiles(IList closeFiles)
        {
            EnsureUpdaterThreadCreated();
            using (new RefreshHelper(updaterThread, false, Suspended, true))
            {
                // Walks from the end so the indexes still point at the right items if removing
                // entries from LogFileList also removes them from closeFiles.
                for (var i = closeFiles.Count-1; i >= 0; i--)
                {
                    var vLogFile = closeFiles[i] as VirtualLogFile;
                    if (vLogFile == null)
                    {
                        continue; // Invalid argument
                    }
                    // A closed file drops any filter saved while it was unchecked, so opening the
                    // path again creates a fresh entry without it.
                    if (deactivated.ContainsKey(vLogFile.LogFile.FileName))
                    {
                        deactivated.Remove(vLogFile.LogFile.FileName);
                    }
                    try
                    {
                        LogFileList.Remove(vLogFile);
                        // The handler goes right after the entry leaves the list, so later
                        // IsChecked changes on it no longer open or close the file.
                        vLogFile.PropertyChanged -= lf_PropertyChanged;
                        var file = vLogFile.LogFile;
                        FilterSpec.Clear(file);
                        LogFileReader.Close(file);
                    }
                    catch (Exception
                         ex)
                    {
                        MessageBox.Show(string.Format("Failed to close log file '{0}'. {1}", vLogFile.LogFile.FileName, ex), "LogViewer Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        public void ActivateFile(VirtualLogFile vLogFile)
        {
            EnsureUpdaterThreadCreated();
            using (new RefreshHelper(updaterThread, LogFileList.Count == 0, Suspended, true))
            {
                try
                {
                    // Reopens the file by name and replaces the entry's LogFile. A saved filter is
                    // copied into FilterSpec for the new LogFile and applied through
                    // ApplyFilterSpec, which nests a second RefreshHelper.
                    vLogFile.LogFile = LogFileReader.Open(vLogFile.LogFile.FileName) ?? throw new IOException("The reader could not open the file.");
                    if (deactivated.ContainsKey(vLogFile.LogFile.FileName))
                    {
                        FilterSpec[vLogFile.LogFile] = deactivated[vLogFile.LogFile.FileName];
                        ApplyFilterSpec();
                        deactivated.Remove(vLogFile.LogFile.FileName);
                    }
                }
                catch (Exception
                     ex)
                {
                    MessageBox.Show(string.Format("Failed to open log file '{0}'. {1}", vLogFile.LogFile.FileName, ex), "LogViewer Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public void DeactivateFile(VirtualLogFile vLogFile)
        {
            EnsureUpdaterThreadCreated();
            using (new RefreshHelper(updaterThread, false, Suspended, true))
            {
                try
                {
                    // Unchecking a file twice is a no-op; the return still leaves the using block,
                    // so refresh is resumed.
                    if (deactivated.ContainsKey(vLogFile.LogFile.FileName))
                    {
                        return;
                    }
                    LogFileReader.Close(vLogFile.LogFile);
                    // The file stays in LogFileList; its FilterSpec entry is stored by name so
                    // ActivateFile or OpenFiles can restore it.
                    deactivated.Add(vLogFile.LogFile.FileName, FilterSpec[vLogFile.LogFile]);
                }
                catch (Exception
                     ex)
                {
                    MessageBox.Show(string.Format("Failed to close log file '{0}'. {1}", vLogFile.LogFile.FileName, ex), "LogViewer Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public void SetAutoRefresh(bool isAutoRefresh)
        {
            EnsureUpdaterThreadCreated();
            updaterThread.SetAutoRefresh(isAutoRefresh);
        }

        public void SetAutoScroll(bool isAutoScroll)
        {
            EnsureUpdaterThreadCreated();
            updaterThread.SetAutoScroll(isAutoScroll);
        }

        public void ApplyFilterSpec()
        {
            EnsureUpdaterThreadCreated();
            using (new RefreshHelper(updaterThread, false, Suspended, true))
            {
                LogFileReader.SetFilter(FilterSpec);
            }
        }

        public void SuspendRefresh(bool refreshFiles)
        {
            EnsureUpdaterThreadCreated();
            // Suspends directly, without RefreshHelper, so refresh stays suspended until
            // ResumeRefresh is called.
            updaterThread.SuspendRefresh(false, refreshFiles);
        }

        public void ResumeRefresh()
        {
            EnsureUpdaterThreadCreated();
            updaterThread.ResumeRefresh();
        }

        public void GetMessageTimes(bool getAll)
        {
            foreach (var vLogFile in LogFileList)
            {
                vLogFile.GetMessageTimes(getAll);
            }
        }

        /// <summary>
        /// Guard used by every method that reaches updaterThread, other than RunUpdaterThread and
        /// StopUpdaterThread.
        /// </summary>
        private void EnsureUpdaterThreadCreated()
        {
            if (updaterThread == null)
            {
                throw new InvalidOperationException("Updater thread was not created.");
            }
        }

        /// <summary>
        /// Only IsChecked changes matter: checked reopens the file and unchecked closes it; Usage,
        /// IsFiltered and LogFile notifications are ignored.
        /// </summary>
        void lf_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsChecked")
            {
                if (((VirtualLogFile)sender).IsChecked)
                {
                    ActivateFile((VirtualLogFile)sender);
                }
                else
                {
                    DeactivateFile((VirtualLogFile)sender);
                }
            }
        }

        /// <summary>
        /// Builds a new provider over the current LogFile of every listed entry, checked or not.
        /// </summary>
        public LogReaderDataProvider GetProvider()
        {
            return new LogReaderDataProvider(LogFileList.Select(x=>x.LogFile));
        }
    }
}
