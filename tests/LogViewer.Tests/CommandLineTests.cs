/*
 * Checks what CommandLineManager takes from the arguments: the files to open, and the starting
 * filter. Start turns the starting filter into one filter per open file, then compares the
 * filtered rows with each case's messages joined by '|'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Infra.LogViewer.Classes;
using Xunit;

namespace Rendario.Infra.LogViewer.Tests
{
    /// <summary>The files and the starting filter that the command line gives.</summary>
    public sealed class CommandLineTests : IDisposable
    {
        private readonly TestLog log = new TestLog();

        public void Dispose()
        {
            log.Dispose();
        }

        [Fact]
        public void FilesToOpen_ComeFromFilesFoldersWildcardsAndFilesOption()
        {
            string plain = log.Write("plain.log", "");
            string x = log.Write(Path.Combine("dir", "x.log"), "");
            string y = log.Write(Path.Combine("dir", "sub", "y.log"), "");
            log.Write(Path.Combine("dir", "notes.txt"), "");
            string cv1 = log.Write(Path.Combine("w", "cV1.log"), "");
            string cv2 = log.Write(Path.Combine("w", "cV2.log"), "");
            log.Write(Path.Combine("w", "other.log"), "");
            string f1 = log.Write("f1.log", "");
            string f2 = log.Write("f2.log", "");

            // The folder brings in y.log from its subfolder but not notes.txt, and the wildcard
            // skips other.log. missing.log is never written, -proc names no file, and plain is
            // given twice. The expected list holds plain once and none of the rest.
            List<string> files = CommandLineManager.ProcessFilesToOpen(new[]
            {
                plain, Path.Combine(log.Folder, "dir"), Path.Combine(log.Folder, "w", "cV*.log"),
                "-files=" + f1 + ";" + f2 + ";" + Path.Combine(log.Folder, "missing.log"), "-proc=1200", plain,
            });

            // Both sides are sorted, so order does not matter, but a duplicate would still fail.
            Assert.Equal(new[] { plain, x, y, cv1, cv2, f1, f2 }.OrderBy(p => p), files.OrderBy(p => p));
        }

        [Theory]
        [InlineData("-proc=1200;x", "disk full|all fine")]
        [InlineData("-severity=Error;Warning -cat=CAT_ALL;-CAT_STARTUP;+CAT_PROCESS", "disk full|retry 7")]
        [InlineData("-severity=Error -cat=CAT_PROCESS;-CAT_STARTUP", "disk full")]
        [InlineData("-severity=Error;Fatal", "disk full|startup error 42|crash 9")]
        [InlineData("-origin=Alpha;Gamma", "disk full|retry 7|all fine")]
        [InlineData("-include=FULL", "disk full")]
        [InlineData(@"-exclude=RegEx:\d", "disk full|all fine")]
        [InlineData("-include=r -exclude=RegEx:^c", "startup error 42|retry 7")]
        public void StartingFilter_LeavesOnlyTheRowsTheOptionsAsk(string options, string expected)
        {
            // For example, -include=r keeps startup error 42, retry 7 and crash 9, then
            // -exclude=RegEx:^c drops crash 9; -include=FULL matching disk full shows that the
            // match ignores case.
            Assert.Equal(expected.Split('|'), Start(options.Split(' ')));
        }

        /// <summary>Opens the sample file and applies the starting filter as MainWindowViewModel.OnLoad does.</summary>
        private List<string> Start(string[] options)
        {
            // The last two numbers of each record match a severity id and a category bit of
            // CategoryTables, with 128 as Startup and 2048 as Process, so the -cat cases drop
            // startup error 42.
            string path = log.Write("start.log",
                TestLog.App(1, "Alpha", 1200, 1, "disk full", 4, 2048),
                TestLog.App(2, "Beta", 1300, 1, "startup error 42", 4, 128),
                TestLog.App(3, "Alpha", 1300, 2, "retry 7", 2, 1),
                TestLog.App(4, "Gamma", 1200, 1, "all fine", 1, 1),
                TestLog.App(5, "Beta", 1400, 3, "crash 9", 8, 2048));
            var manager = new LogManager();
            TestLog.Open(manager, path);

            // The path goes last, where a file argument stands.
            CommandLineManager onStart = CommandLineManager.InitStartingFilter(options.Append(path).ToArray());
            foreach (VirtualLogFile file in manager.LogFileList)
            {
                // CreateFilter gets the file's own originators and process/thread ids.
                manager.FilterSpec[file.LogFile] = onStart.CreateFilter(file.LogFile.GetOriginatorsUniqueValues(), file.LogFile.GetProcessThreadIDs());
            }
            return TestLog.Filtered(manager);
        }
    }
}
