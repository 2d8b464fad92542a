/*
 * Runs a find dialog that loads its pattern and options from a SearchImpl, sends the pattern,
 * options and checked searchable columns to SearchImpl.Find on OK, and schedules live highlighting
 * in the owner window. Each edit of the pattern, options or column checkboxes restarts a 200 ms
 * timer, and the timer's tick resets and reapplies highlighting through the owner, which it casts
 * to MainWindow. Closing and Cancel only hide the window, so one instance and its settings are
 * reused.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Controls;
using System.Timers;
using Rendario.Infra.LogViewer.Classes;

namespace Rendario.Infra.LogViewer.Dialogs
{
	public partial class FindDialog
	{
		/// <summary>
		/// Search state read when the dialog opens and driven by the OK button.
		/// </summary>
		private readonly SearchImpl searchImpl;
		private readonly Timer delayTimer;

		public FindDialog()
		{
			InitializeComponent();
			// System.Timers.Timer raises Elapsed off the UI thread, so the tick marshals its work
			// through the Dispatcher.
			delayTimer = new Timer() { Interval = 200 };
			delayTimer.Elapsed += delayTimer_Tick;
		}

		public FindDialog(SearchImpl searchImpl, LogHeaderList logHeaders) : this()
		{
			this.searchImpl = searchImpl;
			// Only visible headers whose bind names are outside this list are offered as
			// searchable columns.
			logHeaderListView.ItemsSource = logHeaders.Where(h => h.IsVisible && !h.BindName.Equals("IsBookmarked") && !h.BindName.Equals("MessageType") && !h.BindName.Equals("LogFileName") && !h.BindName.Equals("IsBookmarked") && !h.BindName.Equals("SeverityIcon") && !h.BindName.Equals("IndexEx"));

            var checkLogHeaders = logHeaderListView.Items.SourceCollection;
            // The Message column is made searchable whenever it is visible, so it starts checked
            // even when no column was checked before.
            foreach(LogHeader lh in checkLogHeaders)
			{
                if (lh.BindName.Equals("Message") && lh.IsVisible)
				{
                    lh.IsSearchable = true;
				}
			}

			// Runs after the loop so the summary already includes a Message column that was just
			// switched on.
			SearchableColumn.Text = SetSearchableText();

			tbPattern.Text = searchImpl.Pattern;
			cbIsCaseSensitive.IsChecked = searchImpl.CaseSensitive;
			cbUseRegex.IsChecked = searchImpl.UseRegex;
			// Only Backward checks the box; any other direction leaves it unchecked.
			cbIsSearchUp.IsChecked = searchImpl.SearchDirection == SearchDirection.Backward;
			tbPattern.Focus();
		}

		private void OkBtnClick(object sender, RoutedEventArgs e)
		{
			tbPattern.Focus();
			e.Handled = true;
			var pattern = tbPattern.Text;
			// An empty pattern shows a message and leaves SearchImpl untouched.
			if (string.IsNullOrEmpty(pattern))
			{
				MessageBox.Show("Search string is not specified");
				return;
			}
			// The columns are passed by bind name, and an indeterminate checkbox counts as false.
			searchImpl.Find(pattern,
				ConvertNullableBool(cbIsCaseSensitive.IsChecked),
				ConvertNullableBool(cbUseRegex.IsChecked),
				FindDirection,
                logHeaderListView.Items.SourceCollection.Cast<LogHeader>().Where(x => x.IsSearchable).Select(x => x.BindName).ToList()
            );

			this.Focus();
		}

		private void CancelBtnClick(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			Hide();
			Owner.Focus();
		}

		private SearchDirection FindDirection => cbIsSearchUp.IsChecked == true ? SearchDirection.Backward : SearchDirection.Forward;

	    public bool IsCaseSensitive => cbIsCaseSensitive.IsChecked == true;

	    public bool IsRegExp => cbUseRegex.IsChecked == true;

	    private bool ConvertNullableBool(bool? value)
		{
			return value ?? false;
		}

		private void WindowClosing(object sender, CancelEventArgs e)
		{
			// Cancelling the close and hiding keeps the same dialog and its state for the next
			// open.
			e.Cancel = true;
			Hide();
			Owner.Focus();
		}

		private void WindowActivated(object sender, System.EventArgs e)
		{
			ICollectionView view = CollectionViewSource.GetDefaultView(logHeaderListView.ItemsSource);
			view.Refresh();  // for update SearchableColumn
			// Selecting all lets new typing replace the previous pattern.
			tbPattern.Focus();
			tbPattern.SelectAll();
		}

		private void tbPattern_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			FindSearchString();
		}

		private void cbIsCaseSensitive_Click(object sender, RoutedEventArgs e)
		{
			FindSearchString();
		}

		private void cbUseRegex_Click(object sender, RoutedEventArgs e)
		{
			FindSearchString();
		}

		private void delayTimer_Tick(object sender, System.EventArgs e)
		{
			// Stopping makes the timer fire once per burst of changes instead of repeating every
			// 200 ms.
			delayTimer.Stop();
			Dispatcher.Invoke(() =>
			{
				((MainWindow)Owner).HighlightReset();
				((MainWindow)Owner).HighLight();
			});
		}

		private void FindSearchString()
		{
			// Stop then Start restarts the countdown: three keystrokes 100 ms apart give one
			// highlight, 200 ms after the last one.
			delayTimer.Stop();
			delayTimer.Start();
		}

		private string SetSearchableText()
		{
			// Joins the display names of the checked columns, for example "A, B" for two columns
			// named A and B, or an empty string when none are checked.
			string[] headers = logHeaderListView.ItemsSource.Cast<LogHeader>().Where(item => item.IsSearchable).Select(item => item.Name).ToArray();
			return string.Join(", ", headers);
		}

		private void CheckBox_Click(object sender, RoutedEventArgs e)
		{
			// Toggling a column updates the summary and reschedules highlighting with the new
			// column set.
			SearchableColumn.Text = SetSearchableText();
			FindSearchString();
		}
	}
}
