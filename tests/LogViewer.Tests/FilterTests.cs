/*
 * Drives a file's filter through SimpleFileFilter editors, the time window through
 * MainWindowViewModel, and Find through a LogManager, each against small logs written by TestLog.
 * Edit builds a fresh editor over the filter currently stored for the file, so each step reads
 * back what the one before stored. Both time-window tests run the manager's updater thread and
 * stop it in finally. Ui stands in for the window and reports row 0 as current only while
 * HasOpenFiles is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Classes;
using Rendario.Infra.LogViewer.Interfaces;
using Xunit;

namespace Rendario.Infra.LogViewer.Tests
{
    /// <summary>A file's filter edited as the filter dialog does, the timeline's time window, and Find.</summary>
    public sealed class FilterTests : IDisposable
    {
        private readonly TestLog log = new TestLog();

        public void Dispose()
        {
            log.Dispose();
        }

        [Fact]
        public void EditingAFilesFilter_NarrowsAndRestoresItsRows_ForBothMessageKinds()
        {
            var manager = new LogManager();
            LogFile file = TestLog.Open(manager, log.Write("a.log",
                TestLog.App(1, "Alpha", 1200, 1, "a1", 4, 2048),
                TestLog.App(2, "Beta", 1200, 2, "b2", 4, 128),
                TestLog.App(3, "Alpha", 1300, 1, "a3"),
                TestLog.Line(4, "Log", 1, 1, "Beta", 1200, 1, "i4"),
                TestLog.Line(5, "Log", 4, 2048, "Alpha", 1400, 1, "i5")));
            var none = new HashSet<string>();
            var nopids = new HashSet<uint>();
            var notids = new HashSet<Tuple<uint, uint>>();

            // Alpha passes and Beta is hidden for both message kinds, so only a1, a3 and the infra
            // record i5 stay.
            Edit(manager, file).UpdateOriginatorsFilters(new HashSet<string> { "Alpha" }, new HashSet<string> { "Beta" });
            Assert.Equal(new[] { "a1", "a3", "i5" }, TestLog.Filtered(manager));

            SimpleFileFilter reopened = Edit(manager, file);
            // A new editor reads the stored originator sets back, with Beta in Item1.
            Assert.Equal(new[] { "Beta" }, reopened.OriginatorsSets.Item1.Distinct());
            reopened.UpdateOriginatorsFilters(new HashSet<string> { "Beta" }, none);
            // Beta shows again, while process 1300 and thread 2 of process 1200 are hidden, which
            // drops a3 and b2.
            reopened.UpdateProcessThreadsFilter(nopids, new HashSet<uint> { 1300 }, notids, new HashSet<Tuple<uint, uint>> { Tuple.Create(1200u, 2u) });
            Assert.Equal(new[] { "a1", "i4", "i5" }, TestLog.Filtered(manager));

            SimpleFileFilter third = Edit(manager, file);
            // The hidden ids are restored. AdjustMask with 0 then clears bit 2048 (Process) across
            // the severities of the application side, which drops a1 but keeps the infra record i5
            // that carries the same bit.
            third.UpdateProcessThreadsFilter(new HashSet<uint> { 1300 }, nopids, new HashSet<Tuple<uint, uint>> { Tuple.Create(1200u, 2u) }, notids);
            third.LoggingCategoryMasks.AdjustMask(0, 2048, false);
            third.UpdateSeverityCategoryFilter();
            Assert.Equal(new[] { "b2", "a3", "i4", "i5" }, TestLog.Filtered(manager));

            // A category kept for one severity only shows as mixed (null) over all severities.
            CategoryMasks masks = third.LoggingCategoryMasks;
            masks.AdjustMask(4, 2048, true);
            // The collection's items are read by reflection for their Id and State.
            var states = new CategoriesCollection(LogReaderDataProvider.LoggingCategoryNames, new[] { masks }).BindingSource.Cast<object>().ToDictionary(
                item => (uint)item.GetType().GetProperty("Id").GetValue(item), item => (bool?)item.GetType().GetProperty("State").GetValue(item));
            Assert.Equal(new bool?[] { null, true }, new[] { states[2048], states[128] });
        }

        [Fact]
        public void TimeWindow_NarrowsAFilteredFile_OutlivesTheFilterDialog_AndAMovedWindowReplacesTheOldOne()
        {
            var vm = new MainWindowViewModel(new Ui(), null, null, new string[0], null);
            LogManager manager = vm.LogManager;
            manager.RunUpdaterThread(new UiUpdater(new Ui(), manager, new Ui()));
            try
            {
                // Records sit at 0, 10, 20 and 30 s, and -origin=Alpha hides b10 in this file
                // only.
                LogFile filtered = TestLog.Open(manager, log.Write("a.log",
                    TestLog.App(0, "Alpha", 1, 1, "a0"), TestLog.App(10, "Beta", 1, 1, "b10"), TestLog.App(20, "Alpha", 1, 1, "a20"), TestLog.App(30, "Alpha", 1, 1, "a30")));
                LogFile plain = TestLog.Open(manager, log.Write("b.log", TestLog.App(1, "C", 1, 1, "c1"), TestLog.App(15, "C", 1, 1, "c15")));
                manager.FilterSpec[filtered] = CommandLineManager.InitStartingFilter(new[] { "-origin=Alpha" })
                    .CreateFilter(filtered.GetOriginatorsUniqueValues(), filtered.GetProcessThreadIDs());

                vm.SetTimefilter(TestLog.Day.AddSeconds(5), TestLog.Day.AddSeconds(25));
                // The 5 to 25 s window leaves c15 and a20: a0 and c1 fall before it, a30 falls
                // after it, and b10 is already filtered out.
                Assert.Equal(new[] { "c15", "a20" }, TestLog.Rows(manager));

                // The filter dialog opening the file that has no filter of its own keeps the window.
                Edit(manager, plain);
                Assert.Equal(new[] { "c15", "a20" }, TestLog.Filtered(manager));

                vm.SetTimefilter(TestLog.Day, TestLog.Day.AddSeconds(35));
                // A 0 to 35 s window shows every Alpha row and both b.log rows; intersecting it
                // with the old window would have left only c15 and a20.
                Assert.Equal(new[] { "a0", "c1", "c15", "a20", "a30" }, TestLog.Rows(manager));
            }
            finally
            {
                // In finally, so a failed assertion still stops the thread.
                manager.StopUpdaterThread();
            }
        }

        [Fact]
        public void TimeWindowSetAtTheEndOfAMarkerDrag_LeavesPeriodicRefreshRunning()
        {
            var ui = new Ui { HasOpenFiles = true };
            var vm = new MainWindowViewModel(ui, null, null, new string[0], null);
            LogManager manager = vm.LogManager;
            var updater = new UiUpdater(ui, manager, ui);
            var refreshes = new BlockingCollection<RefreshEventArgs>();
            // Each refresh event is queued so this thread can wait on it.
            updater.RefreshManagerEvent += refreshes.Add;
            string path = log.Write("a.log", TestLog.App(1, "A", 1, 1, "a1"), TestLog.App(2, "A", 1, 1, "a2"));
            TestLog.Open(manager, path);
            manager.RunUpdaterThread(updater);
            try
            {
                manager.SetAutoRefresh(true);
                // Suspend, a pause, the window and Resume come in the order of a marker drag that
                // ends by setting the window.
                vm.SuspendRefresh(true);
                Thread.Sleep(300);
                vm.SetTimefilter(TestLog.Day, TestLog.Day.AddHours(1));
                vm.ResumeRefresh();
                RefreshEventArgs args;
                // Waits for the refresh that sets the default cursor back; a TryTake that gets
                // nothing within 10 s also ends the loop.
                while (refreshes.TryTake(out args, TimeSpan.FromSeconds(10)) && !args.SetDefaultCursor)
                {
                }

                // The appended record can reach the view only through the periodic refresh.
                log.Append(path, TestLog.App(3, "A", 1, 1, "a3"));
                while (refreshes.TryTake(out args, TimeSpan.FromSeconds(10)) && args.NumOfMessages < 3)
                {
                }
                // args is null when the last wait timed out, so the assertion then fails against 3
                // instead of throwing.
                Assert.Equal(3, args?.NumOfMessages);
            }
            finally
            {
                manager.StopUpdaterThread();
            }
        }

        [Fact]
        public void Find_GoesForwardAndBackOnEachSearchedColumn_AndABadRegexThrows()
        {
            var manager = new LogManager();
            TestLog.Open(manager, log.Write("a.log",
                TestLog.App(0, "Alpha", 1200, 1, "boot ok"),
                TestLog.App(60, "Beta", 1300, 2, "disk failed", 4),
                TestLog.App(120, "Alpha", 1200, 1, "disk low", 2),
                TestLog.App(180, "Gamma", 1400, 1, "net failed", 4)));
            // Called only for its effect; its list is not checked.
            TestLog.Rows(manager);

            // The expressions SearchImpl.Find builds for each column, searched from the row after
            // (or before) the current one as SearchImpl.FindIndex does.
            var message = new MessageTextFilter("DISK", false, false, FilterType.Accept);
            // The rows are 0 boot ok, 1 disk failed, 2 disk low, 3 net failed. DISK finds row 2
            // going forward from row 1 and row 1 going back from row 2, so case is ignored.
            Assert.Equal(new[] { 2, 1 }, new[] { Next(manager, 1, message), Previous(manager, 2, message) });

            var originator = new OriginatorTextFilter("alpha", false, false, FilterType.Accept);
            // Forward from row 0, the first Alpha is row 2; back from row 2, skipping Beta at row
            // 1, it is row 0.
            Assert.Equal(new[] { 2, 0 }, new[] { Next(manager, 0, originator), Previous(manager, 2, originator) });

            // Names containing err select Error (4). Forward from row 1 skips the Warning at row 2
            // and finds row 3, and back from row 3 finds row 1.
            uint[] severities = LogReaderDataProvider.LoggingSeverityNames.Where(x => x.Value.ToLower().Contains("err")).Select(x => x.Key).ToArray();
            var severity = new SeverityCategoryFilter(severities, LogReaderDataProvider.InfraAllCategoriesMask, LogReaderDataProvider.LoggingAllCategoriesMask, FilterType.Accept);
            Assert.Equal(new[] { 3, 1 }, new[] { Next(manager, 1, severity), Previous(manager, 3, severity) });

            // Only process 1200 contains 12, so row 1 (1300) is skipped in both directions.
            HashSet<Tuple<uint, uint>> ids = manager.GetProvider().AllProcessThreadIDs;
            var process = new ProcessThreadFilter(FilterType.Accept)
            {
                ProcessIDs = new HashSet<uint>(ids.Where(t => t.Item1.ToString().Contains("12")).Select(t => t.Item1)),
                ProcessThreadIDs = new HashSet<Tuple<uint, uint>>(ids.Where(t => t.Item1.ToString().Contains("12"))),
            };
            Assert.Equal(new[] { 2, 0 }, new[] { Next(manager, 0, process), Previous(manager, 2, process) });

            var range = new object[] { "2024-03-01 10:02", null, null };
            // ParseDate is private, so it is called by reflection, and its two out values come
            // back in range[1] and range[2].
            Assert.True((bool)typeof(MathUtil).GetMethod("ParseDate", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, range));
            var date = new DateTimeFilter((DateTime)range[1], (DateTime)range[2], FilterType.Accept);
            // The parsed span holds row 2 alone. Forward from row 2 starts at row 3, and Find does
            // not wrap, so the result is -1.
            Assert.Equal(new[] { 2, 2, -1 }, new[] { Next(manager, 0, date), Previous(manager, 3, date), Next(manager, 2, date) });

            // The true argument makes disk( a regex, and that regex does not compile.
            Assert.Throws<RegexException>(() => manager.Find(0, SearchDirection.Forward, new MessageTextFilter("disk(", false, true, FilterType.Accept)));
        }

        private static int Next(LogManager manager, int current, FilterExpression filter)
        {
            // Find includes its start row, so the search begins one row past current.
            return manager.Find(current + 1, SearchDirection.Forward, filter);
        }

        private static int Previous(LogManager manager, int current, FilterExpression filter)
        {
            // Likewise, a backward search begins one row before current.
            return manager.Find(current - 1, SearchDirection.Backward, filter);
        }

        /// <summary>A new editor over the file's filter, as FilterSettingDialog makes on opening.</summary>
        private static SimpleFileFilter Edit(LogManager manager, LogFile file)
        {
            return new SimpleFileFilter(file, manager.FilterSpec.GetLogFilterT<SimpleLogFilter>(file));
        }

        /// <summary>The window's logger; unless HasOpenFiles is set it gives no current row, so the updater thread never refreshes.</summary>
        private sealed class Ui : IUiLoggerWithUserInput, ICurrentIndexProvider
        {
            public bool HasOpenFiles { get; set; }

            public void ReportError(string format, params object[] parameters)
            {
            }

            public void ReportInfo(string format, params object[] parameters)
            {
            }

            public bool AskYesNo(string header, string message)
            {
                return false;
            }

            public CurrentIndexEventArgs GetCurrentIndex()
            {
                return HasOpenFiles ? new CurrentIndexEventArgs(0) : null;
            }
        }
    }
}
