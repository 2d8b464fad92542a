/*
 * Turns virtual messages into tab-separated text lines, one field per column header. It either
 * writes them to a file with percentage progress or returns them as one string for copying. Both
 * paths share LogMessageToString, so a row's layout follows the header list's order and
 * visibility.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Threading.Tasks;
using Rendario.Infra.LogReader;

namespace Rendario.Infra.LogViewer.Classes
{
    public static class LogMessagesSaver
    {
        /// <summary>
        /// Runs the synchronous save on a thread-pool thread, so progressAction and any error
        /// message box run off the UI thread; write errors are caught inside, so the task does not
        /// fault for them.
        /// </summary>
        public static Task SaveLogItemsToFileAsync(string filename, IEnumerable<VirtualMessage> itemsToSave, int count, LogHeaderList logHeaders, Action<int> progressAction)
        {
            return Task.Run(()=> SaveLogItemsToFile(filename, itemsToSave, count, logHeaders, progressAction));
        }

        public static void SaveLogItemsToFile(string filename, IEnumerable<VirtualMessage> itemsToSave, int count, LogHeaderList logHeaders, Action<int> progressAction)
        {
            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(filename);
                var maxCount = count;
                var i = 0;
                var sb = new StringBuilder();
                foreach (var item in itemsToSave)
                {
                    i++;
                    sb.Clear();
                    // Progress is a percentage of count, not of the enumerated items: with count
                    // 200, the 50th item reports 50 * 100 / 200 = 25. Null items still advance it
                    // but write nothing.
                    progressAction.Invoke(i * 100 / maxCount);

                    if (item != null)
                    {
                        LogMessageToString(sb, item.Data, logHeaders);
                        writer.WriteLine(sb.ToString());
                    }
                }
                writer.Flush();
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and not rethrown.
                MessageBox.Show(ex.ToString(), "Export to File Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                    writer.Dispose();
                }
                // Progress is reset to 0 after success or failure.
                progressAction.Invoke(0);
            }
        }

        public static string GetSelectedListViewItem(IEnumerable<VirtualMessage> itemsToSave, LogHeaderList logHeaders)
        {
            var sb = new StringBuilder();
            // Rows are ordered by message time before building, whatever order they came in; each
            // row ends with a newline.
            foreach (var item in itemsToSave.OrderBy(x => x?.Data.DateTime))
            {
                if (item != null)
                {
                    LogMessageToString(sb, item.Data, logHeaders);
                    sb.Append(System.Environment.NewLine);
                }
            }

            return sb.ToString();

        }

        /// <summary>
        /// Appends one field per header in header order, with a tab after every header, visible or
        /// not, so hidden columns leave empty fields. For example, headers LogDate, Severity
        /// (hidden) and Message give date, tab, tab, message, tab. SeverityIcon writes its own name
        /// as literal text.
        /// </summary>
        private static void LogMessageToString(StringBuilder content, LogMessage logMessage, LogHeaderList logHeaders)
        {
            for (int i = 0; i < logHeaders.Count; i++)
            {
                if (logHeaders[i].IsVisible)
                {
                    switch (logHeaders[i].ColumnType)
                    {
                        case LogHeaderColumnType.LogDate:
                            content.Append(logMessage.LogDate);
                            break;
                        case LogHeaderColumnType.Severity:
                            content.Append(logMessage.Severity);
                            break;
                        case LogHeaderColumnType.SeverityIcon:
                            content.Append(@"SeverityIcon");
                            break;
                        case LogHeaderColumnType.Originator:
                            content.Append(logMessage.Originator);
                            break;
                        case LogHeaderColumnType.LogFileName:
                            content.Append(logMessage.LogFileName);
                            break;
                        case LogHeaderColumnType.Category:
                            content.Append(logMessage.Category);
                            break;
                        case LogHeaderColumnType.Message:
                            content.Append(logMessage.Message);
                            break;
                        case LogHeaderColumnType.ProcessID:
                            content.Append(logMessage.ProcessID.ToString());
                            break;
                        case LogHeaderColumnType.ThreadID:
                            content.Append(logMessage.ThreadID.ToString());
                            break;
                    }
                }
                content.Append("\t");
            }
        }

        private static void ExportToTxt(string FilePath, string Content)
        {
            // The writer is created before the try block, so a failure to create the file
            // propagates to the caller instead of reaching the message box.
            StreamWriter writer = new StreamWriter(FilePath);
            try
            {
                writer.WriteLine(Content);
                writer.Flush();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Export to File Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                writer.Close();
                writer.Dispose();
            }
        }
    }
}
