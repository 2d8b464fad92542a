/*
 * Searches and navigates a log message list view by text and by bookmarks. The public Find stores
 * the pattern and options and configures one filter for each chosen column: Message, Originator,
 * Severity, Category, ProcessID, ThreadID and LogDate. The private Find then asks the find
 * provider for a hit with each active filter, starting one message past the current one. If
 * nothing is found, it offers to restart from the first or last message. FindNext and FindPrev
 * reuse the filters from the last public Find call and change only the direction. A hit becomes
 * the view's current item and is scrolled into view. A regex error is kept and reported again
 * until the next public Find call.
 */
using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Rendario.Infra.LogViewer.Classes
{
    public class SearchImpl
    {
        private readonly MessageTextFilter filterMessage = new MessageTextFilter(string.Empty, false, false, FilterType.Accept);
        private readonly OriginatorTextFilter filterOriginator = new OriginatorTextFilter(string.Empty, false, false, FilterType.Accept);
        /// <summary>
        /// Not readonly, because Find replaces this filter whenever the Severity or Category column
        /// is searched.
        /// </summary>
        private SeverityCategoryFilter filterSeverityCategory = new SeverityCategoryFilter(new uint[] { }, uint.MinValue, uint.MinValue, FilterType.Accept);
        private readonly ProcessThreadFilter filterProcessThread = new ProcessThreadFilter(FilterType.Accept);
        private readonly DateTimeFilter filterDate = new DateTimeFilter(DateTime.MinValue, DateTime.MinValue, FilterType.Accept);

        /// <summary>
        /// Holds the column names from the last Find call and is null until then. The empty-Pattern
        /// check in the private Find keeps FindIndex from reaching it before that call.
        /// </summary>
        private List<string> headers;

        /// <summary>
        /// Set by CreateRegex or by a RegexException during the search. While set with UseRegex,
        /// every search stops and reports lastRegexErrorMsg instead.
        /// </summary>
        private bool invalidRegex = false;
        private string lastRegexErrorMsg = string.Empty;

        private readonly Interfaces.IScrollProvider scrollProvider;
        private readonly ICollectionView messagesCollectionView;
        private readonly Func<int, ListViewItem> visualizeListViewItem;

        private readonly Interfaces.ILogReaderDataProvider readerDataProvider;
        private readonly Interfaces.IFindProvider findProvider;

        public SearchImpl(IUiLoggerWithUserInput ownerWnd, IFindProvider ifindProvider, ILogReaderDataProvider dataProvider, ICollectionView messagesCollectionView, IScrollProvider msgView, Func<int, ListViewItem> visualizeListViewItemDlg)
        {
            this.scrollProvider = msgView;
            this.messagesCollectionView = messagesCollectionView;
            this.visualizeListViewItem = visualizeListViewItemDlg;
            this.findProvider = ifindProvider;

            Logger = ownerWnd;
            SearchDirection = SearchDirection.Forward;

            this.readerDataProvider = dataProvider;
        }

        public IUiLoggerWithUserInput Logger { get; private set; }

        public bool UseRegex { get; private set; }
        public bool CaseSensitive { get; private set; }
        public string Pattern { get; private set; }
        public SearchDirection SearchDirection { get; private set; }

        /// <summary>
        /// True when the find provider has any message at all; it does not check whether a pattern
        /// has been set.
        /// </summary>
        public bool CanFind { get { return findProvider.NumOfMessages != 0; } }

        /// <summary>
        /// Searches with the pattern and filters from the last Find call; only the direction
        /// changes.
        /// </summary>
        public void FindNext()
        {
            SearchDirection = SearchDirection.Forward;
            Find();
        }

        public void FindPrev()
        {
            SearchDirection = SearchDirection.Backward;
            Find();
        }
        /// <summary>
        /// Starts search process by supplied pattern starting from the current messge in message viewer
        /// </summary>
        /// <param name="searchPattern">pattern to search for</param>
        public void Find(string searchPattern, bool isCaseSensitive, bool useRegexp, SearchDirection searchDir, List<string> hdrs)
        {
            Pattern = searchPattern;
            CaseSensitive = isCaseSensitive;
            UseRegex = useRegexp;
            SearchDirection = searchDir;
            headers = hdrs;
            // Cleared here so a corrected pattern can search again; CreateRegex below may set it
            // back before the search starts.
            invalidRegex = false;

            // Column names are compared exactly with List.Contains, so a differently cased name
            // configures no filter.
            if (headers.Contains("Message"))
            {
                filterMessage.Pattern = Pattern;
                filterMessage.CaseSensitive = isCaseSensitive;
                filterMessage.UseRegex = useRegexp;
                if (filterMessage.IsUpdated)
                {
                    invalidRegex = false;
                }
            }

            if (headers.Contains("Originator"))
            {
                filterOriginator.Pattern = Pattern;
                filterOriginator.CaseSensitive = isCaseSensitive;
                filterOriginator.UseRegex = useRegexp;
                if (filterOriginator.IsUpdated)
                {
                    invalidRegex = false;
                }
            }

            if (headers.Contains("Severity"))
            {
                uint[] selectedSeverities = null;
                if (useRegexp)
                {
                    // With an invalid pattern rx is null, so no severity matches. The error kept
                    // by CreateRegex then stops the private Find before any search.
                    Regex rx = CreateRegex(isCaseSensitive);
                    selectedSeverities = (from x in LogReaderDataProvider.LoggingSeverityNames
                                          where rx != null && rx.IsMatch(x.Value)
                                          select x.Key).ToArray();
                }
                else
                {
                    if (isCaseSensitive)
                    {
                        selectedSeverities = (from x in LogReaderDataProvider.LoggingSeverityNames
                                              where x.Value.Contains(Pattern)
                                              select x.Key).ToArray();
                    }
                    else
                    {
                        // Lowers both sides so the match ignores case; for example, "warn" matches
                        // a name "Warning".
                        selectedSeverities = (from x in LogReaderDataProvider.LoggingSeverityNames
                                              where x.Value.ToLower().Contains(Pattern.ToLower())
                                              select x.Key).ToArray();
                    }
                }

                // Rebuilt from scratch, so severities matched by an earlier pattern do not carry
                // over.
                filterSeverityCategory = new SeverityCategoryFilter(selectedSeverities, LogReaderDataProvider.InfraAllCategoriesMask, LogReaderDataProvider.LoggingAllCategoriesMask, FilterType.Accept);
            }

            if (headers.Contains("Category"))
            {
                uint[] selectedCategories = null;
                if (useRegexp)
                {
                    Regex rx = CreateRegex(isCaseSensitive);
                    selectedCategories = (from x in LogReaderDataProvider.LoggingCategoryNames
                                          where rx != null && rx.IsMatch(x.Value)
                                          select x.Key).ToArray();
                }
                else
                {
                    if (isCaseSensitive)
                    {
                        selectedCategories = (from x in LogReaderDataProvider.LoggingCategoryNames
                                              where x.Value.Contains(Pattern)
                                              select x.Key).ToArray();
                    }
                    else
                    {
                        selectedCategories = (from x in LogReaderDataProvider.LoggingCategoryNames
                                              where x.Value.ToLower().Contains(Pattern.ToLower())
                                              select x.Key).ToArray();
                    }
                }

                // ORs the keys of all matching categories into one mask, e.g. keys 0x1 and 0x4
                // give 0x5. With no match the mask stays 0.
                uint selectedCategoriesMask = 0;
                foreach (var value in selectedCategories)
                {
                    selectedCategoriesMask = selectedCategoriesMask | value;
                }

                // Severities found by name keep all their categories, so either column can match.
                var severityMasks = headers.Contains("Severity") ? filterSeverityCategory.Masks : new Dictionary<uint, uint>();
                // Gives every severity ID the matched-category mask. The masks from the
                // severity-only filter then overwrite their own severities, so they are captured
                // above before this line replaces that filter.
                filterSeverityCategory = new SeverityCategoryFilter(LogReaderDataProvider.LoggingSeverityIDs, LogReaderDataProvider.LoggingAllCategoriesMask, selectedCategoriesMask, FilterType.Accept);
                foreach (var severityMask in severityMasks)
                {
                    filterSeverityCategory[severityMask.Key] = severityMask.Value;
                }
            }

            if (headers.Contains("ProcessID"))
            {
                LogReaderDataProvider logData = readerDataProvider.GetProvider();
                // Matches on the decimal text of the process ID, so pattern "12" matches both 312
                // and 1200.
                var pids = from t in logData.AllProcessThreadIDs where t.Item1.ToString().Contains(Pattern) select t.Item1;
                filterProcessThread.ProcessIDs = new HashSet<uint>(pids);
                filterProcessThread.ProcessThreadIDs = new HashSet<Tuple<uint, uint>>((from t in logData.AllProcessThreadIDs where t.Item1.ToString().Contains(Pattern) select t).ToList());
            }

            if (headers.Contains("ThreadID"))
            {
                LogReaderDataProvider logData = readerDataProvider.GetProvider();
                // Selects the process IDs (Item1) of the pairs whose thread ID text contains the
                // pattern.
                var pids = from t in logData.AllProcessThreadIDs where t.Item2.ToString().Contains(Pattern) select t.Item1;
                // IDs found by process ID are kept, so either column can match.
                var processMatches = headers.Contains("ProcessID") ? filterProcessThread.ProcessThreadIDs : new HashSet<Tuple<uint, uint>>();
                // Relies on the ProcessID block above running first, since processMatches reads
                // the pairs it stored.
                filterProcessThread.ProcessIDs = new HashSet<uint>(pids.Concat(processMatches.Select(t => t.Item1)));
                filterProcessThread.ProcessThreadIDs = new HashSet<Tuple<uint, uint>>((from t in logData.AllProcessThreadIDs where t.Item2.ToString().Contains(Pattern) select t).Concat(processMatches).ToList());
            }

            if (headers.Contains("LogDate"))
            {
                DateTime dtStart, dtEnd;
                // The pattern is parsed into a start and end time; a pattern that does not parse
                // leaves no date range.
                if (MathUtil.ParseDate(Pattern, out dtStart, out dtEnd))
                {
                    filterDate.Start = dtStart;
                    filterDate.End = dtEnd;
                }
                else
                {
                    // DateTime.MinValue tells FindIndex to skip the date filter.
                    filterDate.Start = filterDate.End = DateTime.MinValue;
                }
            }

            Find();
        }

        private void Find()
        {
            // Pattern is null until the public Find runs, so FindNext or FindPrev called before it
            // stop here.
            if (string.IsNullOrEmpty(Pattern))
            {
                Logger.ReportInfo("Search string is not specified");
                return;
            }

            if (UseRegex && invalidRegex)
            {
                Logger.ReportError(lastRegexErrorMsg);
                return;
            }

            int numberOfMessages = findProvider.NumOfMessages;
            if (numberOfMessages == 0)
            {
                Logger.ReportInfo("There are no log messages to search for");
                return;
            }

            int current = messagesCollectionView.CurrentPosition;
            // A CurrentPosition of -1 means nothing is selected, so the search proceeds as if
            // message 0 were current.
            int position = (current == -1) ? 0 : current;
            int index = -1;

            try
            {
                // FindIndex first steps position one message in the search direction; that stepped
                // value is what the question below shows.
                index = FindIndex(numberOfMessages, SearchDirection, ref position);
                if (index < 0)
                {
                    string question = string.Format("No messages found starting from position {0}, restart search from the {1} position", position, (SearchDirection == SearchDirection.Backward) ? "last" : "first");
                    if (!Logger.AskYesNo("No messages found",question))
                    {
                        return;
                    }

                    // -1 makes FindIndex step forward to message 0, or wrap backward to the last
                    // message. The retry therefore starts at an end of the list.
                    position = -1;
                    index = FindIndex(numberOfMessages, SearchDirection, ref position);
                    if (index < 0)
                    {
                        Logger.ReportInfo("No messages found");
                        return;
                    }
                }
            }
            catch (RegexException ex)
            {
                invalidRegex = true;
                // An ErrorCode of 0 means the exception message is shown as is; any other code
                // gets the invalid-pattern prefix.
                if (ex.ErrorCode == 0)
                {
                    lastRegexErrorMsg = ex.Message;
                }
                else
                {
                    lastRegexErrorMsg = string.Format("Invalid regular expression pattern.\n{0}", ex.Message);
                }

                Logger.ReportError(lastRegexErrorMsg);
                return;
            }

            messagesCollectionView.MoveCurrentToPosition(index);
            // The scroll happens only when the delegate returns a ListViewItem for that index.
            ListViewItem lvi = visualizeListViewItem(index);
            if (lvi != null)
            {
                scrollProvider.ScrollSelectedMessageIntoView();
            }
        }

        /// <summary>
        /// The regex that the Severity and Category columns match names with, or null with the error kept for Find to report.
        /// </summary>
        private Regex CreateRegex(bool isCaseSensitive)
        {
            try
            {
                // Built once per column, for Severity and for Category, each with the same pattern
                // and case option.
                return new Regex(Pattern, (isCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase));
            }
            catch (ArgumentException ex)
            {
                invalidRegex = true;
                lastRegexErrorMsg = string.Format("Invalid regular expression pattern.\n{0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike Find, this needs no pattern and asks nothing: when no bookmark is found ahead, it
        /// silently restarts from the first or last message.
        /// </summary>
        public void FindBookmark(SearchDirection searchDir)
        {
            int numberOfMessages = findProvider.NumOfMessages;
            if (numberOfMessages == 0)
            {
                Logger.ReportInfo("There are no bookmark to search for");
                return;
            }

            int current = messagesCollectionView.CurrentPosition;
            int position = (current == -1) ? 0 : current;
            int index = -1;

            try
            {
                index = FindBookmarkIndex(numberOfMessages, searchDir, ref position);
                if (index < 0)
                {
                    position = -1;
                    index = FindBookmarkIndex(numberOfMessages, searchDir, ref position);
                    if (index < 0)
                    {
                        Logger.ReportInfo("No bookmark found");
                        return;
                    }
                }
            }
            catch (RegexException ex)
            {
                // Recorded the same way as in Find. The next FindNext or FindPrev with UseRegex
                // will therefore report this error until Find is called again.
                invalidRegex = true;
                if (ex.ErrorCode == 0)
                {
                    lastRegexErrorMsg = ex.Message;
                }
                else
                {
                    lastRegexErrorMsg = string.Format("Invalid regular expression pattern.\n{0}", ex.Message);
                }

                Logger.ReportError(lastRegexErrorMsg);
                return;
            }

            messagesCollectionView.MoveCurrentToPosition(index);
            ListViewItem lvi = visualizeListViewItem(index);
            if (lvi != null)
            {
                scrollProvider.ScrollSelectedMessageIntoView();
            }
        }

        private int FindBookmarkIndex(int numberOfMessages, SearchDirection searchDir, ref int current)
        {
            if (searchDir == SearchDirection.Backward)
            {
                // The step wraps around the list. With 10 messages, backward from 0 gives 9, and
                // forward from 9 gives 0.
                current = (current > 0) ? current - 1 : numberOfMessages - 1;
            }
            else
            {
                current = (current < numberOfMessages - 1) ? current + 1 : 0;
            }

            VirtualMessage vm = null;
            // This is a copy of the ref parameter, because C# lambdas cannot capture ref
            // parameters.
            int cur = current;
            // Scans SourceCollection, the view's underlying collection, and returns the message's
            // Index, which the caller then uses as the view position.
            IEnumerable<VirtualMessage> messages = messagesCollectionView.SourceCollection.Cast<VirtualMessage>();
            if (searchDir == SearchDirection.Backward)
            {
                vm = messages.LastOrDefault((VirtualMessage it) => { return it.Index <= cur && it.IsBookmarked; });
            }
            else
            {
                vm = messages.FirstOrDefault((VirtualMessage it) => { return it.Index >= cur && it.IsBookmarked; });
            }

            if (vm != null)
            {
                return vm.Index;
            }

            return -1;
        }

        private int FindIndex(int numberOfMessages, SearchDirection searchDir, ref int current)
        {
            if (searchDir == SearchDirection.Backward)
            {
                // Same wrap-around step as in FindBookmarkIndex, so a position of -1 becomes the
                // last message going backward and message 0 going forward.
                current = (current > 0) ? current - 1 : numberOfMessages - 1;
            }
            else
            {
                current = (current < numberOfMessages - 1) ? current + 1 : 0;
            }

            List<int> results = new List<int>();

            if (headers.Contains("Message"))
            {
                results.Add(findProvider.Find(current, searchDir, filterMessage));
            }
            if (headers.Contains("Originator"))
            {
                results.Add(findProvider.Find(current, searchDir, filterOriginator));
            }
            // The severity and category filter is skipped when its AllSeveritiesMask equals
            // uint.MaxValue.
            if (filterSeverityCategory.AllSeveritiesMask != uint.MaxValue)
            {
                if (headers.Contains("Severity") || headers.Contains("Category"))
                {
                    results.Add(findProvider.Find(current, searchDir, filterSeverityCategory));
                }
            }
            // Skipped when no process or thread ID matched, since the filter's ProcessIDs set is
            // empty then.
            if (filterProcessThread.ProcessIDs.Count > 0)
            {
                if (headers.Contains("ProcessID") || headers.Contains("ThreadID"))
                {
                    results.Add(findProvider.Find(current, searchDir, filterProcessThread));
                }
            }
            // Skipped when the pattern did not parse as a date, because Find then leaves Start at
            // DateTime.MinValue.
            if (filterDate.Start != DateTime.MinValue)
            {
                if (headers.Contains("LogDate"))
                {
                    results.Add(findProvider.Find(current, searchDir, filterDate));
                }
            }

            // Each column's search returns -1 when it has no hit; those entries are removed so
            // that only real indexes are compared.
            while (results.Contains(-1))
            {
                results.Remove(-1);
            }

            if (results.Count == 0)
            {
                return -1;
            }

            // Hits from several columns are combined: forward takes the smallest and backward the
            // largest. For example, forward results 40, -1 and 12 give 12.
            if (searchDir == SearchDirection.Backward)
            {
                return results.Max();
            }
            else
            {
                return results.Min();
            }
        }
    }
}
