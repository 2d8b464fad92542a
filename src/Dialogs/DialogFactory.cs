/*
 * Static helpers that create and show each modal dialog of the viewer, setting its Owner where a
 * window is passed, and turn the outcome into plain values. A cancelled or closed dialog comes
 * back as an empty string, an empty array or false, so callers can test the result without
 * touching the dialog object.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Classes;

namespace Rendario.Infra.LogViewer.Dialogs
{
    public class DialogFactory
    {
        public static string ShowSaveToTextDialog()
        {
            var dlg = new SaveFileDialog
            {
                DefaultExt = ".txt",
                Filter = "Log Files (.txt)|*.txt"
            };

            // Show save file dialog box
            var res = dlg.ShowDialog();
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as a cancel.
            if (res != true)
            {
                return (string.Empty);
            }
            return (dlg.FileName);
        }

        public static string[] ShowOpenOnlineDialog(Window owner, List<string> opened)
        {
            var openOnlineDlg = new OpenOnlineDialog(opened);
            openOnlineDlg.Owner = owner;
            openOnlineDlg.ShowDialog();
            if ((openOnlineDlg.DialogResult != true))
            {
                // Empty rather than null, so callers can loop over the result without a null
                // check.
                return (new string[] { });
            }

            return (openOnlineDlg.SelectedFiles.ToArray());
        }

        public static string[] ShowOpenOfflineDialog(string lastUsedDir)
        {
            var openDlg = new OpenFileDialog
            {
                DefaultExt = ".log",
                Filter = "Log Files (.log)|*.log",
                Multiselect = true
            };

            // A blank path or a directory that no longer exists falls back to an empty
            // InitialDirectory, which leaves the start folder to the dialog's default.
            if (!string.IsNullOrWhiteSpace(lastUsedDir) && Directory.Exists(lastUsedDir))
            {
                openDlg.InitialDirectory = lastUsedDir;
            }
            else
            {
                openDlg.InitialDirectory = string.Empty;
            }

            var res = openDlg.ShowDialog();
            if (res != true)
            {
                return (new string[] { });
            }
            // Multiselect is on, so FileNames can hold several paths.
            return (openDlg.FileNames);
        }

        public static Boolean ShowPropertiesDialog(Window owner, LogMessage msg)
        {
            var propDailog = new PropertiesDialog(msg);
            propDailog.Owner = owner;
            propDailog.ShowDialog();
            // Returns the dialog's ApplyFilter value after the user closes it.
            return (propDailog.ApplyFilter);
        }

        public static bool ShowFilterSettingDialog(Window owner, List<VirtualLogFile> logFiles, FilterSpec filterSpec)
        {
            var filterDailog = new FilterSettingDialog(logFiles, filterSpec);
            filterDailog.Owner = owner;
            filterDailog.ShowDialog();
            if ((filterDailog.DialogResult != true))
            {
                return (false);
            }
            return true;
        }

        public static void ShowEditHighLightFiltersDialog(Window owner, IEnumerable<LogFile> logFiles, HighLightFilterCollection highLightFilters)
        {
            // The highlight dialog gets its data through a LogReaderDataProvider built over the
            // given log files, not from the files directly.
            var dataProvider = new LogReaderDataProvider(logFiles);
            var highlightFiltersDlg = new HighLightFiltersDialog(highLightFilters, dataProvider);
            highlightFiltersDlg.Owner = owner;
            highlightFiltersDlg.ShowDialog();
        }

        public static void ShowAboutDialog(Window owner)
        {
            var aboutDlg = new AboutDialog();
            aboutDlg.Owner = owner;
            aboutDlg.ShowDialog();
        }
    }
}
