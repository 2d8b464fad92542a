/*
 * Connects the main window to a LogManager and turns user actions into LogManager calls. The
 * constructor only stores its inputs. OnLoad must run next: it creates the UiUpdater and
 * SearchImpl, starts the updater thread, opens the command-line files and applies the starting
 * filter. Runtime options go through LogViewerSettings, and its PropertyChanged handler pushes
 * each changed value on to LogManager and the timeline. Filtering works by editing
 * LogManager.FilterSpec for each file and then calling ApplyFilterSpec.
 */
namespace Rendario.Infra.LogViewer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.IO;
    using System.Windows.Controls;
    using System.Collections;
    using Rendario.Infra.LogReader;
    using Rendario.Infra.LogViewer.Classes;
    using Rendario.Infra.LogViewer.Interfaces;
    
    public class MainWindowViewModel
    {
        /// <summary>
        /// Command-line arguments kept until OnLoad reads from them both the files to open and the
        /// starting filter.
        /// </summary>
        readonly string[] args;

        #region properties
        public IUiLoggerWithUserInput Logger { get; private set; }
        public IFocusProvider FocusProvider { get; private set; }
        public ITimelineInteraction TimelineInteraction { get; private set; }
        public LogViewerSettings LogViewerSettings { get; private set; }
        public CommandLineManager LogFilterOnStart { get; private set; }
        public LogManager LogManager { get; private set; }
        public SearchImpl SearchImpl { get; private set; }
        public UiUpdater UiUpdater { get; private set; }

        #endregion properties

        public MainWindowViewModel(IUiLoggerWithUserInput logger, IFocusProvider focusProvider, ITimelineInteraction timelineInteraction, string[] inputargs, LogViewerSettings inSettings)
        {
            Logger = logger;
            FocusProvider = focusProvider;
            TimelineInteraction = timelineInteraction;
            LogViewerSettings = inSettings;
            args = inputargs;

            // After construction only LogManager exists; UiUpdater, SearchImpl and
            // LogFilterOnStart stay null until OnLoad.
            LogManager = new LogManager();
        }

        public void OnLoad(ICurrentIndexProvider indexprovider, IScrollProvider scrollProvider, ICollectionView collectionView, Func<int, ListViewItem> visualizeListViewItemDlg)
        {
            // The updater is built before the thread that runs it starts. Settings are copied into
            // LogManager once here, and later changes arrive through the PropertyChanged
            // subscription below.
            UiUpdater = new UiUpdater(indexprovider, LogManager, Logger);
            LogManager.RunUpdaterThread(UiUpdater);
            LogManager.RefreshFrequency = LogViewerSettings.RefreshFrequency;
            LogManager.SetAutoRefresh(LogViewerSettings.AutoRefresh);
            LogManager.SplitFiles = LogViewerSettings.SplitFiles;
            SearchImpl = new SearchImpl(Logger, LogManager, LogManager, collectionView, scrollProvider, visualizeListViewItemDlg);
            LogViewerSettings.PropertyChanged += LogViewerSettingsPropertyChanged;

            // Files are opened before filters are built, because each starting filter is derived
            // from that file's originator values and process/thread IDs.
            List<string> paths = CommandLineManager.ProcessFilesToOpen(args);
            LogFilterOnStart = CommandLineManager.InitStartingFilter(args);
            if (paths.Count > 0)
            {
                UpdateLastUsedDir(paths[0]);
            }
            OpenFiles(paths.ToArray());

            foreach (var logFile in LogManager.LogFileList)
            {
                var simpleFilter = LogFilterOnStart.CreateFilter(logFile.LogFile.GetOriginatorsUniqueValues(), logFile.LogFile.GetProcessThreadIDs());
                LogManager.FilterSpec[logFile.LogFile] = simpleFilter;
            }

            // The spec is applied once for all files, and only after that is each file flagged as
            // filtered.
            LogManager.ApplyFilterSpec();
            foreach (var logFile in LogManager.LogFileList)
            {
                logFile.IsFiltered = true;
            }
        }

        /// <summary>
        /// Refresh is suspended while each file's IsChecked changes and resumed once after the
        /// loop.
        /// </summary>
        public void CheckAllFiles(bool state, IEnumerable<VirtualLogFile> logFiles)
        {
            LogManager.Suspended = true;
            LogManager.SuspendRefresh(true);
            foreach (VirtualLogFile logFileVM in logFiles)
            {
                logFileVM.IsChecked = state;
            }
            LogManager.Suspended = false;
            LogManager.ResumeRefresh();
        }

        public void StopUpdaterThread()
        {
            LogManager.StopUpdaterThread();
        }

        public void SuspendRefresh(bool refreshFiles)
        {
            LogManager.Suspended = true;
            LogManager.SuspendRefresh(refreshFiles);
        }

        public void ResumeRefresh()
        {
            LogManager.Suspended = false;
            LogManager.ResumeRefresh();
        }

        /// <summary>
        /// Writes only the setting; the RefreshFrequency case of LogViewerSettingsPropertyChanged
        /// passes the value on to LogManager.
        /// </summary>
        public void UpdateRefreshFrequency(uint refreshFrequency)
        {
            LogViewerSettings.RefreshFrequency = refreshFrequency;
        }

        public List<string> GetOppenedFileNames()
        {
            return LogManager.LogFileList.Select(x => x.LogFile.FileName).ToList();
        }

        public List<LogFile> GetOppenedFiles()
        {
            return LogManager.LogFileList.Select(x => x.LogFile).ToList();
        }

        public void OpenFiles(string[] filePaths)
        {
            // A null or empty array is ignored, so LogManager.OpenFiles is never called with
            // nothing to open.
            if (filePaths?.Length > 0)
            {
                LogManager.OpenFiles(filePaths);
            }
        }

        public void AcceptDrop(string[] dropFileNames)
        {
            // Keeps existing files whose extension is .log, compared case-insensitively, then adds
            // every .log file under each dropped directory and its subdirectories. For example,
            // dropping a.LOG, notes.txt and a folder holding x.log and sub/y.log opens a.LOG,
            // x.log and sub/y.log. Duplicates are not removed.
            List<string> filesToOpen = new List<string>(dropFileNames.Where(fname => StringComparer.OrdinalIgnoreCase.Equals(Path.GetExtension(fname), ".log") && File.Exists(fname)));
            filesToOpen.AddRange(dropFileNames.Where(Directory.Exists).SelectMany(dir => Directory.EnumerateFiles(dir, "*.log", SearchOption.AllDirectories)));
            OpenFiles(filesToOpen.ToArray());
        }

        public void CloseFiles(IList list)
        {
            if (list?.Count > 0)
            {
                LogManager.CloseFiles(list);
            }
        }

        public bool HasOpenedFiles()
        {
            return LogManager.LogFileList.Count != 0;
        }

        /// <summary>
        /// A relative name is resolved against the current directory, so C:\logs\a.log gives
        /// C:\logs. Exceptions from resolving the path are swallowed, which leaves LastUsedDir
        /// unchanged.
        /// </summary>
        public void UpdateLastUsedDir(string filename)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filename))
                    return;

                string fullPathName = Path.GetFullPath(filename);
                LogViewerSettings.LastUsedDir = Path.GetDirectoryName(fullPathName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces each file's filter with a new LogFilter that holds only an include date range
        /// for both message kinds, dropping earlier conditions, and marks the file unfiltered. The
        /// new spec is given to the reader before it is applied.
        /// </summary>
        public void DeleteFilters(DateTime begin, DateTime end)
        {
            foreach (VirtualLogFile logFile in LogManager.LogFileList)
            {
                LogFilter logFilter = new LogFilter();
                LogManager.FilterSpec[logFile.LogFile] = logFilter;
                var simpleDateTimeFilter = new DateTimeFilter(begin, end, FilterType.Include);
                logFilter.ApplicationMsgFilter = simpleDateTimeFilter;
                logFilter.InfrastructureMsgFilter = simpleDateTimeFilter;
                logFile.IsFiltered = false;
            }

            LogManager.LogFileReader.SetFilter(LogManager.FilterSpec);
            LogManager.ApplyFilterSpec();
        }

        public void SetTimefilter(DateTime begintime, DateTime endtime)
        {
            //Apply a datetime filter on all logs!
            foreach (VirtualLogFile logFile in LogManager.LogFileList)
            {
                var currentFilter = LogManager.FilterSpec[logFile.LogFile];
                var filter = new DateTimeFilter(begintime, endtime, FilterType.Include);
                // Each filter keeps at most one date range. An empty filter, or one that is only a
                // date range, is replaced. A filter whose left operand is a date range gets that
                // operand swapped. Otherwise the new range is ANDed in front of the existing
                // expression, where the second case finds it the next time.
                if (currentFilter.IsEmptyFilter || currentFilter.ApplicationMsgFilter is DateTimeFilter)
                {
                    currentFilter.ApplicationMsgFilter = filter;
                    currentFilter.InfrastructureMsgFilter = filter;
                }
                else if (((BinaryExpression)currentFilter.ApplicationMsgFilter).Left is DateTimeFilter)
                {
                    ((BinaryExpression)currentFilter.ApplicationMsgFilter).Left = filter;
                    ((BinaryExpression)currentFilter.InfrastructureMsgFilter).Left = filter;
                }
                else
                {
                    currentFilter.ApplicationMsgFilter = new BinaryExpression(filter, BinaryOperator.And, currentFilter.ApplicationMsgFilter, FilterType.Include);
                    currentFilter.InfrastructureMsgFilter = new BinaryExpression(filter, BinaryOperator.And, currentFilter.InfrastructureMsgFilter, FilterType.Include);
                }
            }

            LogManager.ApplyFilterSpec();
        }

        /// <summary>
        /// Applies the whole filter spec, then flags only the given files as filtered.
        /// </summary>
        public void SetFiltered(List<VirtualLogFile> logFiles)
        {
            LogManager.ApplyFilterSpec();

            foreach (var logFile in logFiles)
            {
                logFile.IsFiltered = true;
            }
        }

        public void UpdateHighLightFilter(string base64)
        {
            LogViewerSettings.HighLightFilters = base64;
        }

        /// <summary>
        /// Acts only on the property names listed; other names are ignored. An AutoRefresh change
        /// also re-applies auto-scroll, because the timeline update takes both values.
        /// </summary>
        private void LogViewerSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case nameof(LogViewerSettings.AutoRefresh):
                    FocusProvider.FocusOnMessagesView();
                    LogManager.SetAutoScroll(LogViewerSettings.IsAutoScrollEnabled);
                    LogManager.SetAutoRefresh(LogViewerSettings.AutoRefresh);
                    TimelineInteraction.AutoMoveTimelineAndUpdateSettings(LogViewerSettings.IsAutoScrollEnabled, LogViewerSettings.AutoRefresh);
                    break;
                case nameof(LogViewerSettings.AutoScroll):
                    FocusProvider.FocusOnMessagesView();
                    LogManager.SetAutoScroll(LogViewerSettings.IsAutoScrollEnabled);
                    break;
                case nameof(LogViewerSettings.RefreshFrequency):
                    LogManager.RefreshFrequency = LogViewerSettings.RefreshFrequency;
                    break;
                case nameof(LogViewerSettings.SplitFiles):
                    LogManager.SplitFiles = LogViewerSettings.SplitFiles;
                    // After the split mode changes, message times are fetched again with true and
                    // the timeline is notified.
                    LogManager.GetMessageTimes(true);
                    TimelineInteraction.SplitFilesChanged();
                    break;
                case nameof(LogViewerSettings.AutoMove):
                    TimelineInteraction.AutoMoveTimelineAndUpdateSettings(LogViewerSettings.IsAutoScrollEnabled, LogViewerSettings.AutoRefresh);
                    break;
            }
        }
    }
}
