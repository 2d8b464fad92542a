/*
 * Drives LogManager against small log files that TestLog writes into a per-test temp folder. Files
 * are opened through TestLog.Open. TestLog.Rows refreshes the manager and sets the list count, so
 * every assertion on MessageList comes after such a refresh. The tests cover merging several files
 * into one time-ordered list, files that grow and close, bookmarks that survive reordering, and
 * the Files tab row with its timeline intervals.
 */
using System;
using System.IO;
using System.Linq;
using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Classes;
using Xunit;

namespace Rendario.Infra.LogViewer.Tests
{
    /// <summary>Opening, following and closing files, bookmarks, and the Files tab and timeline rows.</summary>
    public sealed class MessageListTests : IDisposable
    {
        private readonly TestLog log = new TestLog();

        public void Dispose()
        {
            log.Dispose();
        }

        [Fact]
        public void TwoFilesRefreshedTogether_GiveOneListInTimeOrder_WithTheFieldsAsWritten()
        {
            var manager = new LogManager();
            TestLog.Open(manager, log.Write("a.log",
                TestLog.Line(1, "Logging", 4, 2048, "Alpha", 1200, 7, @"first\nsecond"),
                TestLog.App(3, "Alpha", 1200, 7, "a3")));
            TestLog.Open(manager, log.Write("b.log",
                TestLog.Line(2, "Log", 2, 128, "Beta", 1300, 8, @"tab\there"),
                TestLog.App(4, "Beta", 1300, 8, "b4")));

            // Rows from both files interleave by timestamp (seconds 1, 2, 3, 4), and the backslash
            // escapes written in the file come back as CRLF and a real tab.
            Assert.Equal(new[] { "first\r\nsecond", "tab\there", "a3", "b4" }, TestLog.Rows(manager));

            VirtualMessage row = manager.MessageList[0];
            LogMessage message = row.Data;
            // The list row shows only the first line of a multi-line message followed by " [...]",
            // while Data keeps the whole text.
            Assert.Equal("first [...]", row.Message);
            Assert.Equal(TestLog.Day.AddSeconds(1), message.DateTime);
            Assert.Equal("2024-03-01 10:00:01.000", message.LogDate);
            Assert.Equal(MessageType.Logging, message.MessageType);
            Assert.Equal(4u, message.Severity);
            Assert.Equal("Process", message.Category);
            Assert.Equal("Alpha", message.Originator);
            Assert.Equal(1200u, message.ProcessID);
            Assert.Equal(7u, message.ThreadID);
            Assert.Equal("a.log", message.LogFileName);

            LogMessage infra = manager.MessageList[1].Data;
            // The second row is the b.log line, of type Log with categories 128, which the test
            // expects to read as category Startup.
            Assert.Equal(new object[] { MessageType.Log, 2u, "Startup", "Beta", 1300u, 8u, "b.log" },
                new object[] { infra.MessageType, infra.Severity, infra.Category, infra.Originator, infra.ProcessID, infra.ThreadID, infra.LogFileName });

            // Copying the selected rows gives them in time order, one line each, skipping a null item.
            var messageColumn = new LogHeaderList { new LogHeader(LogHeaderColumnType.Message, "Message") };
            // The rows are passed as index 3 and then 2, yet a3 comes first; with a single Message
            // column, each line is that field followed by a tab.
            Assert.Equal("a3\t" + Environment.NewLine + "b4\t" + Environment.NewLine,
                LogMessagesSaver.GetSelectedListViewItem(new[] { manager.MessageList[3], null, manager.MessageList[2] }, messageColumn));
        }

        [Fact]
        public void AppendedLinesAppearAtTheNextRefresh_AndAClosedFilesRowsGo()
        {
            var manager = new LogManager();
            string a = log.Write("a.log", TestLog.App(1, "Alpha", 1, 1, "a1"));
            LogFile b = TestLog.Open(manager, log.Write("b.log", TestLog.App(2, "Beta", 1, 1, "b2")));
            TestLog.Open(manager, a);
            Assert.Equal(new[] { "a1", "b2" }, TestLog.Rows(manager));

            log.Append(a, TestLog.App(3, "Alpha", 1, 1, "a3"));
            // After one line is appended to a.log, the next refresh reports new items and a total
            // of three; a refresh with nothing appended reports none.
            LogFileReader.RefreshResult grown = manager.Refresh(1, 0);
            Assert.True(grown.NewItemsAdded);
            Assert.Equal(3, grown.NumOfMessages);
            Assert.False(manager.Refresh(2, 0).NewItemsAdded);

            // Closing b through the reader drops b2 at the next refresh, leaving only the rows of
            // a.log.
            manager.LogFileReader.Close(b);
            Assert.Equal(new[] { "a1", "a3" }, TestLog.Rows(manager));
        }

        [Fact]
        public void Bookmarks_StayOnTheirMessages_WhenARefreshInsertsEarlierRows()
        {
            var manager = new LogManager();
            TestLog.Open(manager, log.Write("a.log", TestLog.App(10, "A", 1, 1, "a10"), TestLog.App(20, "A", 1, 1, "a20"), TestLog.App(30, "A", 1, 1, "a30")));
            string b = log.Write("b.log", TestLog.App(40, "B", 1, 1, "b40"));
            TestLog.Open(manager, b);
            TestLog.Rows(manager);
            manager.MessageList[1].IsBookmarked = true;

            // The appended lines carry earlier times, so the order becomes b5, a10, b15, a20, a30,
            // b40 and a20 moves from index 1 to 3.
            log.Append(b, TestLog.App(5, "B", 1, 1, "b5"), TestLog.App(15, "B", 1, 1, "b15"));
            LogFileReader.RefreshResult result = manager.Refresh(1, 0);
            // The count is set from the refresh result before any row is indexed, as Rows does.
            manager.MessageList.SetCount(result.NumOfMessages);

            Assert.Equal(3, result.NewCurrentIndex);
            Assert.Equal("a20", manager.MessageList[3].Data.Message);
            // The bookmark follows a20 to index 3 instead of staying at index 1, and the count
            // stays at one.
            Assert.Equal(new[] { 3 }, manager.MessageList.Where(row => row.IsBookmarked).Select(row => row.Index));
            Assert.Equal(1, manager.MessageList.BookmarksCount);
        }

        [Fact]
        public void FilesTabRow_ShowsNameTimesCountAndWhetherTheFileIsOnline()
        {
            string online = Path.Combine(log.Folder, "online");
            // Written out of order (2, 9, 5), yet the row expects first 2 and last 9: these are
            // the earliest and latest times, not the first and last lines.
            log.Write(Path.Combine("online", "c.log"), TestLog.App(2, "C", 1, 1, "c2"), TestLog.App(9, "C", 1, 1, "c9"), TestLog.App(5, "C", 1, 1, "c5"));
            string other = log.Write("a.log", TestLog.App(1, "A", 1, 1, "a1"));
            string saved = Environment.GetEnvironmentVariable("LOGREADER_ACTIVE_DIR");
            // GetOnlineFiles is expected to list the files in the folder this variable names; the
            // old value is restored in finally so other tests see it unchanged.
            Environment.SetEnvironmentVariable("LOGREADER_ACTIVE_DIR", online);
            try
            {
                var manager = new LogManager();
                foreach (string path in manager.GetOnlineFiles().Append(other))
                {
                    TestLog.Open(manager, path);
                }

                VirtualLogFile row = manager.LogFileList[0];
                Assert.Equal(new object[] { "c.log", TestLog.Day.AddSeconds(2), TestLog.Day.AddSeconds(9), 3, true },
                    new object[] { row.Name, row.FirstMessageTime, row.LastMessageTime, row.NumOfMessages, row.IsOnline });
                Assert.False(manager.LogFileList[1].IsOnline);
            }
            finally
            {
                Environment.SetEnvironmentVariable("LOGREADER_ACTIVE_DIR", saved);
            }
        }

        [Fact]
        public void ContinousIntervals_AreOneSpan_UntilSplitFilesBreaksThemAtGapsOverTheGranularity()
        {
            var manager = new LogManager();
            TestLog.Open(manager, log.Write("a.log", TestLog.App(0, "A", 1, 1, "m"), TestLog.App(30, "A", 1, 1, "m"), TestLog.App(600, "A", 1, 1, "m"), TestLog.App(610, "A", 1, 1, "m")));
            VirtualLogFile row = manager.LogFileList[0];
            // Times are 0, 30, 600 and 610 seconds; with a one-minute granularity, only the
            // 570-second gap between 30 and 600 exceeds it.
            row.Granularity = TimeSpan.FromMinutes(1);
            DateTime t = TestLog.Day;

            Assert.Equal(new[] { Tuple.Create(t, t.AddSeconds(610)) }, row.ContinousIntervals);
            // The row was listed with SplitFiles false, so this assert relies on the manager's
            // setting reaching rows already in LogFileList.
            manager.SplitFiles = true;
            Assert.Equal(new[] { Tuple.Create(t, t.AddSeconds(30)), Tuple.Create(t.AddSeconds(600), t.AddSeconds(610)) }, row.ContinousIntervals);
        }
    }
}
