/*
 * Edits the filters of several log files in one modal window, keeping one SimpleFileFilter per
 * file and showing one editor control at a time, chosen by the selected tree item. The constructor
 * builds the per-file filters, stores a view-activation delegate in each tree item's Tag, loads
 * the editors from the filters and writes read-only summaries taken from the first file's filter.
 * TreeViewSelectedItemChanged runs the delegate of the selected item, which shows one of the five
 * editor controls and hides the rest. On OK, the message text setting is spliced into each file's
 * ApplicationMsgFilter expression tree, with any time window kept as the outer left operand. The
 * same originator, process, thread and category selections are then written into every file filter
 * before the dialog result is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Classes;
using Rendario.Infra.LogViewer.Controls;

namespace Rendario.Infra.LogViewer.Dialogs
{
    /// <summary>
    /// Interaction logic for FilterSettingDialog.xaml
    /// </summary>
    public partial class FilterSettingDialog : Window
    {
        /// <summary>
        /// Log files passed in by the caller; InitFilters builds one filter per entry, in the same
        /// order.
        /// </summary>
        private List<VirtualLogFile> logFiles;
        /// <summary>
        /// One filter wrapper per log file, parallel to logFiles; every editor view and every
        /// summary is built from this list.
        /// </summary>
        private List<SimpleFileFilter> filters;
        /// <summary>
        /// True when at least one file filter reports infra logging messages; it gates the infra
        /// severity tree items, the infra category editor and the visibility of the infra tree
        /// root.
        /// </summary>
        private bool hasInfraLoggingMessages;

        /// <summary>
        /// The steps below depend on their order. InitFilters sets filters and
        /// hasInfraLoggingMessages, which the tree and views read. InitFiltersViews must run before
        /// InitSummaryText, because the severity summary reads the logging category editor's masks.
        /// </summary>
        public FilterSettingDialog(List<VirtualLogFile> fileList, FilterSpec filterSpec)
        {
            InitializeComponent();
            logFiles = fileList;
            InitFilters(filterSpec);
            InitTreeView();
            InitFiltersViews();
            InitSummaryText();
            // Items[0] of the logging root is the "All" item added by AddSeverities, so the dialog
            // normally opens on the logging categories for all severities; the originators item is
            // the fallback when that first item is not a TreeViewItem.
            var item = this.tviLoggingRoot.Items[0] as TreeViewItem;
            if (item != null)
                item.IsSelected = true;
            else
                this.tviOriginators.IsSelected = true;
            tviInfraRoot.Visibility = hasInfraLoggingMessages ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Gets each file's SimpleLogFilter from the spec and wraps it together with the file.
        /// Everything after this indexes filters[0] or calls First(), so at least one log file is
        /// needed.
        /// </summary>
        private void InitFilters(FilterSpec filterSpec)
        {
            filters = (from item in logFiles
                       select new SimpleFileFilter(item.LogFile, filterSpec.GetLogFilterT<SimpleLogFilter>(item.LogFile))).ToList();
            hasInfraLoggingMessages = filters.Any(item => item.HasInfraLoggingMessages);
        }

        private void InitFiltersViews()
        {
            InitMessageTextFilterView();

            // Each editor receives one set per file rather than a merged set, so it can show the
            // choices of all files together.
            this.originatorFltCtrl.InitializeView(from item in filters select item.OriginatorsSets);

            this.processThreadFltCtrl.InitializeView(from item in filters select item.ProcessIDsSets,
                                                      from item in filters select item.ThreadIDsSets);

            this.loggingCategoryFltCtrl.InitializeView(LogReaderDataProvider.LoggingCategoryNames);
            // The masks are handed over as a deferred LINQ sequence over filters; it is evaluated
            // whenever the control enumerates it, not copied here.
            this.loggingCategoryFltCtrl.Filter.Categories.EditableMasks = (from item in filters select item.LoggingCategoryMasks);

            // Without infra messages the infra editor is never initialized; its tree root is
            // hidden by the constructor and no severity items are added to it, so it cannot be
            // reached.
            if (hasInfraLoggingMessages)
            {
                this.infraCategoryFltCtrl.InitializeView(LogReaderDataProvider.InfraCategoryNames);
                this.infraCategoryFltCtrl.Filter.Categories.EditableMasks = (from item in filters select item.InfraCategoryMasks);
            }
        }

        /// <summary>
        /// Only the first file's filter feeds the message, originator, thread and process
        /// summaries; the severity summary reads the shared logging category editor instead.
        /// </summary>
        private void InitSummaryText()
        {
            SimpleFileFilter selectedFilter = filters.First();
            CreateMessageSummary(selectedFilter);
            CreateOriginatorSummary(selectedFilter);
            CreateThreadSummary(selectedFilter);
            CreateProcessSummary(selectedFilter);
            CreateSeveritySummary();
        }

        /// <summary>
        /// Writes the pattern of the file's message filter, or an empty text when that filter is
        /// null.
        /// </summary>
        private void CreateMessageSummary(SimpleFileFilter filter)
        {
            StringBuilder sb = new StringBuilder();
            MessageTextFilter mtf = filter.MessageFilter;
            if (mtf != null)
            {
                sb.AppendFormat("Message includes text '{0}'.", filter.MessageFilter.Pattern);
            }
            this.messageSumFilterTb.Text = sb.ToString();
        }

        /// <summary>
        /// Item1 of the originator tuple is listed as the excluded originators, joined with commas
        /// and no spaces. An empty Item1 gives the default-settings text, and a null tuple leaves
        /// the summary empty.
        /// </summary>
        private void CreateOriginatorSummary(SimpleFileFilter filter)
        {
            StringBuilder sb = new StringBuilder();
            var seq = filter.OriginatorsSets;
            if (seq != null)
            {
                int count = seq.Item1.ToList().Count;
                if(count > 0)
                {
                    sb.Append("Filter excludes originator(s): ");
                    sb.Append(string.Join(",", seq.Item1.ToArray()));
                }
                else
                    sb.Append("Filter originator(s) has default settings.");
            }
            this.originatorSumFilterTb.Text = sb.ToString();
        }

        /// <summary>
        /// Lists the excluded process IDs from Item1 separated by ", ". Each value that equals the
        /// last one gets no separator, so Item1 = {4, 7, 9} prints "4, 7, 9".
        /// </summary>
        private void CreateProcessSummary(SimpleFileFilter filter)
        {
            StringBuilder sb = new StringBuilder();
            var seq = filter.ProcessIDsSets;
            if (seq != null)
            {
                int count = seq.Item1.ToList().Count;
                if (count > 0)
                {
                    sb.Append("Filter excludes process(es): ");
                    uint last = seq.Item1.Last();
                    foreach (uint x in seq.Item1)
                    {
                        if (last.Equals(x))
                            sb.AppendFormat("{0}", x);
                        else
                            sb.AppendFormat("{0}, ", x);
                    }
                }
                else
                    sb.Append("Filter process(es) has default settings.");
            }
            this.processSumFilterTb.Text = sb.ToString();
        }

        /// <summary>
        /// Like CreateProcessSummary, but with (thread, process) tuples. Tuple.ToString and
        /// structural Tuple.Equals are used, so {(12,4),(13,4)} prints "(12, 4), (13, 4)".
        /// </summary>
        private void CreateThreadSummary(SimpleFileFilter filter)
        {
            StringBuilder sb = new StringBuilder();
            var seq = filter.ThreadIDsSets;
            if (seq != null)
            {
                int count = seq.Item1.ToList().Count;
                if (count > 0)
                {
                    sb.Append("Filter excludes thread(s)(ThreadID,ProcessID): ");
                    Tuple<uint, uint> last = seq.Item1.Last();
                    foreach (Tuple<uint, uint> x in seq.Item1)
                    {
                        if (last.Equals(x))
                            sb.AppendFormat("{0}", x);
                        else
                            sb.AppendFormat("{0}, ", x);
                    }
                }
                else
                    sb.Append("Filter thread(s) has default settings.");
            }
            this.threadSumFilterTb.Text = sb.ToString();
        }

        /// <summary>
        /// Reports each logging severity that has at least one unchecked category. isNoFilterUsed
        /// both decides whether a comma is needed and, when it is still true after the loop,
        /// replaces the whole text with the default message.
        /// </summary>
        private void CreateSeveritySummary()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Severity filter excludes some column(s): ");
            bool isNoFilterUsed = true;
            foreach (var item in LogReaderDataProvider.LoggingSeverityNames)
            {
                // Sets the shared Categories collection to each severity in turn so that
                // BindingSource lists that severity's categories; the collection is left on the
                // last severity in LoggingSeverityNames.
                this.loggingCategoryFltCtrl.Filter.Categories.SeverityId = item.Key;
                foreach (CategoriesCollection.CategoryItem cat in this.loggingCategoryFltCtrl.Filter.Categories.BindingSource)
                {
                    // The first unchecked category is enough to name the severity; the break stops
                    // it from being listed once per category.
                    if (!cat.State.Value)
                    {
                        if (isNoFilterUsed)
                            sb.AppendFormat("{0}", item.Value);
                        else
                            sb.AppendFormat(", {0}", item.Value);
                        isNoFilterUsed = false;
                        break;
                    }
                }
            }
            if (isNoFilterUsed)
            {
                sb.Clear();
                sb.Append("Severity filter has default settings.");
            }
            this.severitySumFilterTb.Text = sb.ToString();
        }

        /// <summary>
        /// Fills the message editor from the filter trees. When every file has the same pattern,
        /// case and regex flags (or there is only one file), the first file's tree is decoded;
        /// otherwise a placeholder pattern is shown.
        /// </summary>
        private void InitMessageTextFilterView()
        {
            MessageTextFilter mtf = filters.First().MessageFilter;
            Func<MessageTextFilter, MessageTextFilter, bool> cmp = (lhs, rhs) =>
                lhs.Pattern == rhs.Pattern && lhs.CaseSensitive == rhs.CaseSensitive && lhs.UseRegex == rhs.UseRegex;
            // IsAnsiPattern is set to true before any pattern is loaded into the control.
            messageTextFltCtrl.IsAnsiPattern = true;
            // The comparison reads Pattern, CaseSensitive and UseRegex of every file's
            // MessageFilter against the first one.
            if (filters.Count == 1 || filters.All(item => cmp(mtf, item.MessageFilter)))
            {
                // The tree is expected to have the shape [window AND] (base AND message), the same
                // shape okButtonClick builds. The message part is the Right of the outer node, or
                // the Right of that Right when the outer Left is a DateTimeFilter.
                FilterExpression msgFlt = ((BinaryExpression)filters[0].LogFilter.ApplicationMsgFilter).Right;
                if (((BinaryExpression)filters[0].LogFilter.ApplicationMsgFilter).Left is DateTimeFilter)
                    msgFlt = ((BinaryExpression)msgFlt).Right;
                MessageTextFilter mf = msgFlt as MessageTextFilter;
                BinaryExpression be = msgFlt as BinaryExpression;
                if (mf != null)
                {
                    FiltersDataConverter.Load(messageTextFltCtrl.Filter, mf);
                }
                else if (be != null)
                {
                    // A node with message filters on both sides is the include-and-exclude pair
                    // built on OK: the left one is the include pattern, the right one the exclude
                    // pattern, and case and regex flags come from the left.
                    MessageTextFilter leftMf = be.Left as MessageTextFilter;
                    MessageTextFilter rightMf = be.Right as MessageTextFilter;
                    if (leftMf != null && rightMf != null)
                    {
                        messageTextFltCtrl.Filter.CaseSensitive = leftMf.CaseSensitive;
                        messageTextFltCtrl.Filter.UseRegex = leftMf.UseRegex;
                        messageTextFltCtrl.Filter.IsExcludeFilter = true;
                        messageTextFltCtrl.Filter.IsIncludeFilter = true;
                        messageTextFltCtrl.Filter.Pattern = leftMf.Pattern;
                        messageTextFltCtrl.Filter.PatternExclude = rightMf.Pattern;
                    }
                }
            }
            else
            {
                // This exact text is the marker that okButtonClick compares, ignoring case, to
                // leave each file's message filter unchanged.
                messageTextFltCtrl.Filter.Pattern = "(multiple message filters defined)";
                messageTextFltCtrl.Filter.UseRegex = filters.First().MessageFilter.UseRegex;
                messageTextFltCtrl.Filter.CaseSensitive = filters.First().MessageFilter.CaseSensitive;
            }
        }

        /// <summary>
        /// Each Tag holds the delegate that TreeViewSelectedItemChanged runs when that item is
        /// selected.
        /// </summary>
        private void InitTreeView()
        {
            tviOriginators.Tag = (Func<TreeViewItem, bool>)ActivateOriginatorsView;
            tviMessageText.Tag = (Func<TreeViewItem, bool>)ActivateMessageTextView;
            tviPidTidRoot.Tag = (Func<TreeViewItem, bool>)ActivateProcessThreadView;
            AddSeverities(tviLoggingRoot, LogReaderDataProvider.LoggingSeverityNames, ActivateLoggingCategoriesView);
            if (hasInfraLoggingMessages)
                AddSeverities(tviInfraRoot, LogReaderDataProvider.InfraSeverityNames, ActivateInfraCategoriesView);
            
        }

        /// <summary>
        /// Adds an "All" item with severity ID 0, then one item per severity. All of them share one
        /// activation delegate, which tells them apart by the SeverityItem in the header.
        /// </summary>
        private void AddSeverities(TreeViewItem parent, KeyValuePair<uint, string>[] severities, Func<TreeViewItem, bool> activateViewFunc)
        {
            TreeViewItem allItem = new TreeViewItem();
            allItem.Header = new SeverityItem(0, "All" );
            allItem.Tag = activateViewFunc;
            parent.Items.Add(allItem);
            foreach (var item in severities)
            {
                TreeViewItem tvi = new TreeViewItem();
                tvi.Header = new SeverityItem(item.Key, item.Value);
                tvi.Tag = activateViewFunc;
                parent.Items.Add(tvi);
            }
        }

        /// <summary>
        /// Each Activate method shows exactly one of the five editor controls and hides the other
        /// four; the returned bool is not used by TreeViewSelectedItemChanged.
        /// </summary>
        private bool ActivateOriginatorsView(TreeViewItem tvi)
        {
            this.originatorFltCtrl.Visibility = System.Windows.Visibility.Visible;
            this.messageTextFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.processThreadFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.loggingCategoryFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.infraCategoryFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            return true;
        }

        /// <summary>
        /// Switches the logging category editor to the severity of the selected item, where 0 is
        /// the "All" item.
        /// </summary>
        private bool ActivateLoggingCategoriesView(TreeViewItem tvi)
        {
            SeverityItem si = tvi.Header as SeverityItem;
            // Returns false with no visibility change when the header is not a SeverityItem.
            if (si == null)
                return false;
            loggingCategoryFltCtrl.SetSeverityView(si.SeverityId);
            loggingCategoryFltCtrl.Visibility = System.Windows.Visibility.Visible;
            this.originatorFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.messageTextFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.processThreadFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.infraCategoryFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            return true;
        }

        private bool ActivateInfraCategoriesView(TreeViewItem tvi)
        {
            SeverityItem si = tvi.Header as SeverityItem;
            if (si == null)
                return false;
            infraCategoryFltCtrl.SetSeverityView(si.SeverityId);
            infraCategoryFltCtrl.Visibility = System.Windows.Visibility.Visible;
            loggingCategoryFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.originatorFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.messageTextFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.processThreadFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            return true;
        }

        private bool ActivateMessageTextView(TreeViewItem tvi)
        {
            this.messageTextFltCtrl.Visibility = System.Windows.Visibility.Visible;
            this.infraCategoryFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.loggingCategoryFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.originatorFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.processThreadFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            return true;
        }

        private bool ActivateProcessThreadView(TreeViewItem tvi)
        {
            this.processThreadFltCtrl.Visibility = System.Windows.Visibility.Visible;
            this.messageTextFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.infraCategoryFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.loggingCategoryFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.originatorFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            return true;
        }

        /// <summary>
        /// Runs the delegate stored in the newly selected item's Tag. When there is no such item or
        /// no delegate, all editors are hidden, so a stale editor never stays on screen.
        /// </summary>
        private void TreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem tvi = e.NewValue as TreeViewItem;
            Func<TreeViewItem, bool> initView = null;
            if (tvi != null && (initView = tvi.Tag as Func<TreeViewItem, bool>) != null)
            {
                initView(tvi);
                return;
            }

            this.infraCategoryFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.loggingCategoryFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.originatorFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.messageTextFltCtrl.Visibility = System.Windows.Visibility.Hidden;
            this.processThreadFltCtrl.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Validates, rewrites every file filter from the editors, then closes with a positive
        /// result. A validation error in a real pattern (not the placeholder) keeps the dialog open
        /// and moves the user to the message text item.
        /// </summary>
        private void okButtonClick(object sender, RoutedEventArgs e)
        {
            // Focus moves to the OK button so that a control that was being edited loses focus
            // before its values are read below.
            okButton.Focus();
            // check errors
            if ((String.Compare(messageTextFltCtrl.Filter.Pattern, "(multiple message filters defined)", true) != 0) &&
                messageTextFltCtrl.HasValidationErrors == true)
            {
                messageTextFltCtrl.FocusPattern();
                tviMessageText.IsSelected = true;
                return;
            }


            // Message filters are only rewritten when the pattern is not the placeholder. When the
            // files had differing message filters and the user left the placeholder, each file
            // keeps its own.
            bool changeMessage = (String.Compare(messageTextFltCtrl.Filter.Pattern, 
                "(multiple message filters defined)", true) != 0 &&
                messageTextFltCtrl.HasValidationErrors == false);

            // These selections are read once and applied unchanged to every file filter in the
            // loop.
            HashSet<string> originatorExclude = originatorFltCtrl.Filter.Originators.UnselectedStateItems;
            HashSet<string> originatorInclude = originatorFltCtrl.Filter.Originators.SelectedStateItems;
            HashSet<uint> pidsExclude = processThreadFltCtrl.Filter.ProcessIDs.UnselectedStateItems;
            HashSet<uint> pidsInclude = processThreadFltCtrl.Filter.ProcessIDs.SelectedStateItems;
            HashSet<Tuple<uint,uint>> tidsExclude = processThreadFltCtrl.Filter.ThreadIDs.UnselectedStateItems;
            HashSet<Tuple<uint, uint>> tidsInclude = processThreadFltCtrl.Filter.ThreadIDs.SelectedStateItems;

            foreach (SimpleFileFilter filter in filters)
            {
                // message filter 
                if (changeMessage == true)
                {
                    BinaryExpression be;
                    MessageTextFilter mf;
                    // the time window stays on the left, where SetTimefilter finds it
                    DateTimeFilter window = ((BinaryExpression)filter.LogFilter.ApplicationMsgFilter).Left as DateTimeFilter;
                    // With a time window present, the tree is unwrapped to its Right so that the
                    // removal below works on (base AND message) in every case.
                    if (window != null)
                        filter.LogFilter.ApplicationMsgFilter = ((BinaryExpression)filter.LogFilter.ApplicationMsgFilter).Right;
                    // A Right node whose Left is a message filter is either the
                    // include-and-exclude pair, where the whole pair is dropped to leave base, or
                    // a node with another right operand, which is rebuilt as base AND that
                    // operand. A Right node with a non-message Left is left untouched.
                    if ((be = ((BinaryExpression)filter.LogFilter.ApplicationMsgFilter).Right as BinaryExpression) != null)
                    {
                        if (be.Left is MessageTextFilter)
                            filter.LogFilter.ApplicationMsgFilter = be.Right is MessageTextFilter ? ((BinaryExpression)filter.LogFilter.ApplicationMsgFilter).Left
                                : new BinaryExpression(((BinaryExpression)filter.LogFilter.ApplicationMsgFilter).Left, BinaryOperator.And, be.Right, FilterType.NoneFilter);
                    }
                    else if ((mf = ((BinaryExpression)filter.LogFilter.ApplicationMsgFilter).Right as MessageTextFilter) != null)
                    {
                        // A single message filter on the right is removed by keeping only the left
                        // operand.
                        filter.LogFilter.ApplicationMsgFilter = ((BinaryExpression)filter.LogFilter.ApplicationMsgFilter).Left;
                    }
                    
                    // When IsIncludeFilter is false, the last branch adds an exclude filter with
                    // PatternExclude whatever IsExcludeFilter says. Example: window AND (X AND
                    // include) is stripped to X, then becomes X AND newInclude.
                    if (messageTextFltCtrl.Filter.IsIncludeFilter &&
                        messageTextFltCtrl.Filter.IsExcludeFilter)
                    {
                        // make if LogFilter && (include and exclude)
                        MessageTextFilter includeFlt = new MessageTextFilter(messageTextFltCtrl.Filter.Pattern, messageTextFltCtrl.Filter.CaseSensitive,
                                                     messageTextFltCtrl.Filter.UseRegex, FilterType.Include);
                        MessageTextFilter excludeFlt = new MessageTextFilter(messageTextFltCtrl.Filter.PatternExclude, messageTextFltCtrl.Filter.CaseSensitive,
                                                     messageTextFltCtrl.Filter.UseRegex, FilterType.Exclude);
                        filter.LogFilter.ApplicationMsgFilter = new BinaryExpression(filter.LogFilter.ApplicationMsgFilter, BinaryOperator.And,
                                        new BinaryExpression(includeFlt, BinaryOperator.And, excludeFlt, FilterType.Include), FilterType.Include);
                    }
                    else if (messageTextFltCtrl.Filter.IsIncludeFilter)
                    {
                        // make if LogFilter && include 
                        MessageTextFilter includeFlt = new MessageTextFilter(messageTextFltCtrl.Filter.Pattern, messageTextFltCtrl.Filter.CaseSensitive,
                                                     messageTextFltCtrl.Filter.UseRegex, FilterType.Include);
                        filter.LogFilter.ApplicationMsgFilter = new BinaryExpression(filter.LogFilter.ApplicationMsgFilter,
                                                        BinaryOperator.And, includeFlt, FilterType.Include);
                    }
                    else
                    {
                        // make if LogFilter && exclude
                        MessageTextFilter msgFlt = new MessageTextFilter(messageTextFltCtrl.Filter.PatternExclude,
                                                messageTextFltCtrl.Filter.CaseSensitive,
                                                messageTextFltCtrl.Filter.UseRegex, FilterType.Exclude);
                        filter.LogFilter.ApplicationMsgFilter = new BinaryExpression(filter.LogFilter.ApplicationMsgFilter,
                            BinaryOperator.And, msgFlt, FilterType.Include);
                    }
                    // The window is put back as the outer left operand, giving window AND (X AND
                    // newInclude), the shape that InitMessageTextFilterView decodes.
                    if (window != null)
                        filter.LogFilter.ApplicationMsgFilter = new BinaryExpression(window, BinaryOperator.And, filter.LogFilter.ApplicationMsgFilter, FilterType.Include);
                }

                // These updates run for every file, whether or not the message filter was changed.
                filter.UpdateOriginatorsFilters(originatorInclude, originatorExclude);
                filter.UpdateSeverityCategoryFilter();
                filter.UpdateProcessThreadsFilter(pidsInclude, pidsExclude, tidsInclude, tidsExclude);
            }
            
            // Setting DialogResult on a window shown with ShowDialog closes it and returns true to
            // the caller.
            this.DialogResult = true;
            e.Handled = true;
        }

        /// <summary>
        /// Header object of a severity tree item: it carries the ID read by the category activation
        /// methods and shows its name through ToString.
        /// </summary>
        private class SeverityItem
        {
            private uint severityId;
            private string name;

            public SeverityItem(uint severityId, string name)
            {
                this.severityId = severityId;
                this.name = name;
            }

            public uint SeverityId
            {
                get { return severityId; }
            }

            /// <summary>
            /// TreeViewItem shows a non-UI header object through ToString, so the tree displays the
            /// severity name.
            /// </summary>
            public override string ToString()
            {
                return this.name;
            }
        }
    }
}
