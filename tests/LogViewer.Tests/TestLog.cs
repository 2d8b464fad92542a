using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Classes;

namespace Rendario.Infra.LogViewer.Tests
{
    /// <summary>A temp folder of small log files, deleted on Dispose.</summary>
    public sealed class TestLog : IDisposable
    {
        public static readonly DateTime Day = new DateTime(2024, 3, 1, 10, 0, 0);

        public TestLog()
        {
            Folder = Path.Combine(Path.GetTempPath(), "LogViewerTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; private set; }

        /// <summary>One line: second after Day, type, severity, categories, originator, pid, tid, message.</summary>
        public static string Line(int second, string type, int severity, uint categories, string originator, int pid, int tid, string message)
        {
            return string.Join("\t", Day.AddSeconds(second).ToString("yyyy-MM-dd HH:mm:ss.fff"), type, severity, categories,
                originator, pid, tid, message) + "\n";
        }

        /// <summary>An application message with only a time, originator, pid, tid and text.</summary>
        public static string App(int second, string originator, int pid, int tid, string message, int severity = 1, uint categories = 1)
        {
            return Line(second, "Logging", severity, categories, originator, pid, tid, message);
        }

        public string Write(string name, params string[] lines)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Concat(lines));
            return path;
        }

        public void Append(string path, params string[] lines)
        {
            File.AppendAllText(path, string.Concat(lines));
        }

        /// <summary>Opens a file in the reader and lists it, as LogManager.OpenFiles does.</summary>
        public static LogFile Open(LogManager manager, string path)
        {
            LogFile file = manager.LogFileReader.Open(path);
            manager.LogFileList.Add(new VirtualLogFile(file) { SplitFiles = manager.SplitFiles });
            return file;
        }

        /// <summary>Refreshes as the updater does and returns the messages of the list.</summary>
        public static List<string> Rows(LogManager manager)
        {
            manager.MessageList.SetCount(manager.Refresh(-1, -1).NumOfMessages);
            return manager.MessageList.Select(row => row.Data.Message).ToList();
        }

        /// <summary>Hands the manager's FilterSpec to the reader, then returns the rows as Rows does.</summary>
        public static List<string> Filtered(LogManager manager)
        {
            manager.LogFileReader.SetFilter(manager.FilterSpec);
            return Rows(manager);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
