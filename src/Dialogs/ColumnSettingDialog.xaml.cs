/*
 * Edits the caller's LogHeaderList in place: reordering, visibility, width and reset all change
 * those same objects, so the changes exist whether the dialog is accepted or cancelled, and the
 * caller reads DialogResult to decide what to keep. The refresh frequency travels separately
 * through a bound property that the caller reads after closing. Return in a width box commits that
 * edit by moving focus away, and Return in the list presses OK.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;

using Rendario.Infra.LogViewer.Classes;
using Rendario.Infra.LogViewer.Controls;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Peers;

namespace Rendario.Infra.LogViewer.Dialogs
{
    /// <summary>
    /// Interaction logic for ColumnSettingDialog.xaml
    /// </summary>
    public partial class ColumnSettingDialog : Window
    {
        /// <summary>
        /// This is the list the caller passed in, not a copy, so every edit here alters it.
        /// </summary>
        private LogHeaderList logHeaders;
        /// <summary>
        /// The rows of the list: the headers without the bookmark header, in their order.
        /// </summary>
        private ObservableCollection<LogHeader> listHeaders = new ObservableCollection<LogHeader>();
        private ListViewDragDropManager<LogHeader> dragMgr;

        public ColumnSettingDialog(LogHeaderList headers, uint refreshFrequency)
        {
            InitializeComponent();

            logHeaders = headers;
            this.RefreshFrequency = refreshFrequency;

            logHeaderListView.SelectionChanged += LogHeaderListViewSelectionChanged;
            // The list shows every header except the one bound to IsBookmarked.
            FillListHeaders();
            listHeaders.CollectionChanged += ListHeadersCollectionChanged;
            logHeaderListView.ItemsSource = listHeaders;
            this.contentCtrl.Content = this.logHeaders;
            // The selection handler is attached before this line, so this first selection also
            // sets the move buttons' enabled state.
            this.logHeaderListView.SelectedIndex = 0;

            // Initialize the drag manager.
            dragMgr = new ListViewDragDropManager<LogHeader>(logHeaderListView)
            {
                ShowDragAdorner = true,
                DragAdornerOpacity = 1.0,
            };

            // The binding reads the property once when it is set, so the value must be assigned
            // first. Typed text is written back when the box loses focus, and text that cannot
            // convert to an unsigned number leaves the property unchanged.
            var bind = new Binding("RefreshFrequency") { Source = this, Mode = BindingMode.TwoWay };
            tbRefreshFrequency.SetBinding(TextBox.TextProperty, bind);
        }

        public UInt32 RefreshFrequency { get; set; }

        private void LogHeaderListViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = logHeaderListView.SelectedIndex;

            // With five headers, index 4 disables Move Down and index 0 disables Move Up; no
            // selection (-1) disables both.
            this.MoveDownButton.IsEnabled = (index >= 0) && (index < this.listHeaders.Count - 1);
            this.MoveUpButton.IsEnabled = (index > 0) && (index < this.listHeaders.Count);
        }

        private void FillListHeaders()
        {
            this.listHeaders.Clear();
            foreach (LogHeader header in this.logHeaders.Where(h => !h.BindName.Equals("IsBookmarked")))
            {
                this.listHeaders.Add(header);
            }
        }

        private void ListHeadersCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Move)
            {
                return;
            }

            // A move in the list, by button or drag, is written back to the caller's list: its
            // non-bookmark slots take the list's order, and the bookmark header keeps its slot.
            int next = 0;
            for (int i = 0; i < this.logHeaders.Count; i++)
            {
                if (!this.logHeaders[i].BindName.Equals("IsBookmarked"))
                {
                    this.logHeaders[i] = this.listHeaders[next++];
                }
            }
        }

        private void MoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            int index = this.logHeaderListView.SelectedIndex;
            if (index == 0)
            {
                return;
            }

            // Moves the header one slot earlier, then reselects it so the selection follows; for
            // example, index 3 becomes 2.
            this.listHeaders.Move(index, index - 1);
            this.logHeaderListView.SelectedIndex = index - 1;
        }

        private void MoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            int index = this.logHeaderListView.SelectedIndex;
            if (index == this.listHeaders.Count - 1)
            {
                return;
            }

            // Same move in the other direction: index 1 becomes 2, and the selection follows.
            this.listHeaders.Move(index, index + 1);
            this.logHeaderListView.SelectedIndex = index + 1;
        }

        private void ShowButton_Click(object sender, RoutedEventArgs e)
        {
            LogHeader header = this.logHeaderListView.SelectedItem as LogHeader;
            if (header != null)
            {
                header.IsVisible = true;
            }
        }

        private void HideButton_Click(object sender, RoutedEventArgs e)
        {
            LogHeader header = this.logHeaderListView.SelectedItem as LogHeader;
            if (header != null)
            {
                header.IsVisible = false;
            }
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            this.logHeaders.SetDefaultColumnHeader();
            FillListHeaders();
        }

        private void PixelTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Moving focus off the text box commits its Width binding, which updates on lost
            // focus.
            if (e.Key == Key.Return)
            {                
                logHeaderListView.Focus();
            }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and becomes its return
            // value.
            DialogResult = true;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void LogHeaderListView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Invoking through the automation peer raises the OK button's Click, so Return
                // accepts the dialog through the same handler.
                ButtonAutomationPeer buttonPeer = new ButtonAutomationPeer(okButton);
                IInvokeProvider invokeProv = buttonPeer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
                if (invokeProv != null)
                {
                    invokeProv.Invoke();
                }
            }
        }
    }
}
