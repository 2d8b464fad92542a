/*
 * Points the private static settings path of LogViewerSettings at a file in a temp folder for each
 * test, then checks saving, reading back, damaged files and the save lock. The constructor swaps
 * the path before any settings are touched, and Dispose puts it back before deleting the folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;
using Xunit;

namespace Rendario.Infra.LogViewer.Tests
{
    /// <summary>The settings file, pointed at a temp folder.</summary>
    public sealed class SettingsTests : IDisposable
    {
        private readonly TestLog log = new TestLog();
        private readonly FieldInfo pathField = typeof(LogViewerSettings).GetField("_appSettingsPath", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly object savedPath;

        public SettingsTests()
        {
            // Runs the static constructor before the field is read and replaced, so static
            // initialization cannot happen later and overwrite the temp path.
            RuntimeHelpers.RunClassConstructor(typeof(LogViewerSettings).TypeHandle);
            savedPath = pathField.GetValue(null);
            pathField.SetValue(null, Path.Combine(log.Folder, "cfg", "logviewer.config"));
        }

        public void Dispose()
        {
            pathField.SetValue(null, savedPath);
            log.Dispose();
        }

        [Fact]
        public void Settings_SavedOnChangeAndReadBackAtStartup_AndADamagedFileIsBackedUp()
        {
            // Each property set here is expected to save at once, since nothing calls Save before
            // the second instance reads the file.
            var settings = new LogViewerSettings();
            settings.RefreshFrequency = 7;
            settings.SplitFiles = true;
            settings.LastUsedDir = log.Folder;
            settings.OffsetBackwardValue = 15;

            var started = new LogViewerSettings();
            started.ApplySettings(LogViewerSettings.ReadSettings());
            Assert.Equal(new object[] { 7u, true, log.Folder, 15u, true },
                new object[] { started.RefreshFrequency, started.SplitFiles, started.LastUsedDir, started.OffsetBackwardValue, started.AutoRefresh });
            // A fresh settings object carries twelve message-list columns; removing one and saving
            // gives eleven on the next read.
            Assert.Equal(12, started.LogMessagesHeader.Count);

            started.LogMessagesHeader.RemoveAt(0);
            started.Save();
            Assert.Equal(11, LogViewerSettings.ReadSettings().LogMessagesHeader.Count);

            string config = (string)pathField.GetValue(null);
            // A file that holds the header before refreshFrequency, with one column only, still
            // reads as one column and frequency 9.
            File.WriteAllText(config, "<LogViewerSettings><LogMessagesHeader><ArrayOfLogHeader><LogHeader><Name>Message</Name></LogHeader>"
                + "</ArrayOfLogHeader></LogMessagesHeader><refreshFrequency>9</refreshFrequency></LogViewerSettings>");
            LogViewerSettings headerFirst = LogViewerSettings.ReadSettings();
            Assert.Equal(new object[] { 1, 9u }, new object[] { headerFirst.LogMessagesHeader.Count, headerFirst.RefreshFrequency });

            // Truncated XML makes ReadSettings throw. BackupSettings keeps the damaged text at
            // BackupSettingsPath, and saving a fresh object then replaces the config, so reading
            // gives RefreshFrequency 1 again.
            File.WriteAllText(config, "<LogViewerSettings><refreshFrequency>");
            Assert.Throws<XmlException>(() => LogViewerSettings.ReadSettings());
            LogViewerSettings.BackupSettings();
            new LogViewerSettings().Save();
            Assert.Equal("<LogViewerSettings><refreshFrequency>", File.ReadAllText(LogViewerSettings.BackupSettingsPath));
            Assert.Equal(1u, LogViewerSettings.ReadSettings().RefreshFrequency);
        }

        [Fact]
        public void Settings_ReadingLeavesTheFileAsItIs_AndAFailedSaveFreesTheSaveLock()
        {
            string config = (string)pathField.GetValue(null);
            // lastPeriodValue holds text that isn't a number, so reading fails with
            // InvalidOperationException and the file must stay exactly as written.
            string xml = "<LogViewerSettings><refreshFrequency>7</refreshFrequency><lastPeriodValue>x</lastPeriodValue></LogViewerSettings>";
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, xml);
            Assert.Throws<InvalidOperationException>(() => LogViewerSettings.ReadSettings());
            Assert.Equal(xml, File.ReadAllText(config));

            File.Delete(config);
            // A folder at the config path makes the save throw.
            Directory.CreateDirectory(config);
            Assert.Throws<UnauthorizedAccessException>(() => new LogViewerSettings().Save());
            var saveMutex = (Mutex)typeof(LogViewerSettings).GetField("settingsSaveMutex", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            bool free = false;
            // Mutex ownership is per thread, so the check runs on another thread. A mutex still
            // held after the failed save would make WaitOne(0) return false there, while the
            // owning thread could simply re-enter it.
            var other = new Thread(() => { free = saveMutex.WaitOne(0); if (free) saveMutex.ReleaseMutex(); });
            other.Start();
            other.Join();
            Assert.True(free);
        }
    }
}
