/*
 * Modal picker that lists the log files ActiveLogFiles reports as active, marks those already open
 * in the viewer, and returns the user's choice through SelectedFiles. The OK button collects the
 * path of every selected row, while a double-click takes only the selected row and closes at once.
 * Clicking a column header sorts the list by that column's bound property, flips the direction on
 * repeated clicks and shows an arrow template on the sorted header. The last header and direction
 * are kept in fields between clicks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Rendario.Infra.LogReader;
using System.IO;

namespace Rendario.Infra.LogViewer.Dialogs
{
    /// <summary>
    /// Interaction logic for OpenOnlineDialog.xaml
    /// </summary>
    public partial class OpenOnlineDialog : Window
    {
        /// <summary>
        /// Stays empty unless OK or a double-click fills it, so a cancelled dialog reports no
        /// files.
        /// </summary>
        private List<string> selectedFiles;

        private GridViewColumnHeader _lastHeaderClicked = null;
        private ListSortDirection _lastDirection = ListSortDirection.Ascending;

        /// <summary>
        /// Row model for the list; FileName and Directory are computed from the full path on each
        /// read, so columns can bind to them and sort on them.
        /// </summary>
        private class OnlineLogFile
        {
            private string filePath;

            public OnlineLogFile(string Path, bool isOpenedBefore)
            {
                this.filePath = Path;
                this.IsOpened = isOpenedBefore;
            }

            public string FilePath
            {
                get { return this.filePath; }
            }

            public string FileName
            {
                get { return System.IO.Path.GetFileName(this.filePath); }
            }

            public string Directory
            {
                get { return System.IO.Path.GetDirectoryName(this.filePath); }
            }

            public bool IsOpened { get; private set; }
        }

        public OpenOnlineDialog(List<string> alreadyOpened)
        {
            InitializeComponent();
            this.selectedFiles = new List<string>();

            List<string> sources = ActiveLogFiles.GetActiveFiles().ToList();
            // IsOpened is set by an exact string match of the full path against the caller's list.
            onlineFilesListView.ItemsSource = sources.Select(fname => new OnlineLogFile(fname, alreadyOpened.Contains(fname))).ToArray();
            onlineFilesListView.Focus();
        }

        public List<string> SelectedFiles { get { return this.selectedFiles; } }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            // Replaces the list with the paths of all selected rows.
            this.selectedFiles =
                onlineFilesListView.SelectedItems.Cast<OnlineLogFile>().Select(it => it.FilePath).ToList();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        private void ListViewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var logFile = onlineFilesListView.SelectedValue as OnlineLogFile;
            if (logFile != null)
            {
                // Adds to the list that is still empty at this point, so only the double-clicked
                // file is returned.
                this.selectedFiles.Add(logFile.FilePath);
                this.DialogResult = true;
                this.Close();
            }
        }

        private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
        {
            var headerClicked = e.OriginalSource as GridViewColumnHeader;
            if (headerClicked != null)
            {
                if (_lastHeaderClicked != null)
                {
                    // Removes the arrow from the previously sorted header before the new header
                    // may get one.
                    _lastHeaderClicked.Column.HeaderTemplate = null;
                }

                ListSortDirection direction;
                // A different header always starts ascending; clicking the same header again flips
                // the direction.
                if (headerClicked != _lastHeaderClicked)
                {
                    direction = ListSortDirection.Ascending;
                }
                else
                {
                    if (_lastDirection == ListSortDirection.Ascending)
                    {
                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                    }
                }

                var columnBinding = headerClicked.Column.DisplayMemberBinding as Binding;
                // Only columns that use a DisplayMemberBinding can be sorted; its path, e.g.
                // FileName, names the property to sort on.
                if (columnBinding != null)
                {
                    string sortBy = columnBinding.Path.Path;

                    Sort(sortBy, direction);

                    if (direction == ListSortDirection.Ascending)
                    {
                        headerClicked.Column.HeaderTemplate =
                          Resources["HeaderTemplateArrowUp"] as DataTemplate;
                    }
                    else
                    {
                        headerClicked.Column.HeaderTemplate =
                          Resources["HeaderTemplateArrowDown"] as DataTemplate;
                    }
                    _lastHeaderClicked = headerClicked;
                    _lastDirection = direction;
                }
            }
        }
        private void Sort(string sortBy, ListSortDirection direction)
        {
            // Clearing first keeps a single sort key, so the newest column replaces the previous
            // order instead of being added to it.
            onlineFilesListView.Items.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            onlineFilesListView.Items.SortDescriptions.Add(sd);
            onlineFilesListView.Items.Refresh();
        }
    }
}
