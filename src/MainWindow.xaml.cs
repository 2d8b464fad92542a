/*
 * Runs the main log viewer window: it builds the message grid from saved column headers, shows the
 * opened log files and keeps the message list, the timeline control and the time-window fields in
 * step with each other. Refresh events from vm.UiUpdater can arrive off the UI thread, so each
 * handler posts its work through the Dispatcher to UpdateMessagesList, UpdateTimeline or the
 * file-list refresh. Those methods restore selection, scroll offset and focus after each refresh.
 * Search highlighting runs after a short debounce timer. The upToDateItems dictionary records, for
 * each cell, whether it was last drawn highlighted or plain, so only cells that need it are
 * redrawn. Keyboard gestures and routed commands are registered in one place, and column headers
 * and highlight filters are written back to the settings when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Timers;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Collections.Specialized;
using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Classes;
using Rendario.Infra.LogViewer.Controls.Timeline;
using Rendario.Infra.LogViewer.Dialogs;
using Rendario.Infra.LogViewer.Interfaces;
using static Rendario.Infra.LogViewer.Controls.Timeline.TimeLine;
using RefreshEventArgs = Rendario.Infra.LogViewer.Classes.RefreshEventArgs;

namespace Rendario.Infra.LogViewer
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window, ICurrentIndexProvider, IScrollProvider, IFocusProvider
  {
    /// <summary>
    /// The order of steps matters here. The view model must exist before InitializeLogMessagesView,
    /// which reads vm.LogViewerSettings and vm.LogManager.MessageList. defaultCursor is captured
    /// before any refresh switches to the wait cursor, so EndRefresh has something to restore. The
    /// timeline receives the LogManager before its events are hooked.
    /// </summary>
    public MainWindow(LogViewerSettings inSettings, string[] inputargs)
    {
      InitializeComponent();
      defaultCursor = Cursor;
      vm = new MainWindowViewModel(new DefaultLogger(this), this, tmTimeLine, inputargs, inSettings);
      vm.LogViewerSettings.PropertyChanged += LogViewerSettingsChanged;
      vm.LogManager.MessageList.PropertyChanged += MessageListPropertyChanged;
      messagesGridView = new GridView() { AllowsColumnReorder = false };
      InitializeLogMessagesView();
      logFilesView.ItemsSource = vm.LogManager.LogFileList;

      tmTimeLine.Manager = vm.LogManager;
      tmTimeLine.AutoMoveTimelineAndUpdateSettings(inSettings.IsAutoScrollEnabled, inSettings.AutoRefresh);
      tmTimeLine.TimeChanged += tm_TimeChanged;
      tmTimeLine.LogFileClicked += tm_LogFileClicked;
      tmTimeLine.CancelAutoRefresh += tm_CancelAutoRefresh;
      tmTimeLine.SuspendRefresh += tm_SuspendRefresh;
      tmTimeLine.ResumeRefresh += tm_ResumeRefresh;
      SetInputGestures();

      upToDateItems = new Dictionary<string, int>();
      textBindingLst = new Dictionary<int, Binding>();
      // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread. Each
      // HighLight call stops and restarts it, so a burst of calls ends in a single highlight pass
      // 30 ms after the last one.
      delayHighlightTimer = new System.Timers.Timer {Interval = 30};
      delayHighlightTimer.Elapsed += delayHighlightTimer_Tick;
      // The zoom slider stays disabled until the timeline raises its first TimeChanged.
      // tm_TimeChanged enables it and reveals the time-window fields, and slZoom_ValueChanged
      // ignores changes until then.
      slZoom.IsEnabled = false;
    }

    /// <summary>
    /// Runs once the visual tree exists, so the VirtualizingStackPanel inside logMessagesView can
    /// be found. Every later scroll and index calculation reads virtualPanel, so none of them works
    /// before this point. The UiUpdater handlers are attached after vm.OnLoad, and only then is the
    /// first refresh started, so none of its events is missed.
    /// </summary>
    private void WindowLoaded()
    {
      SetupUiBinding();
      EnableHightlightFilter();
      // The code below treats this panel's VerticalOffset and ViewportHeight as row counts. It
      // converts them directly to the top row index and to the number of visible rows.
      virtualPanel = VisualHelper.GetVisualChild<VirtualizingStackPanel>(logMessagesView);
      tbTotalMessageTextBlock.Text = "0";
      tbSelectedLineTextBlock.Text = "0";

      // The window itself is passed twice, together with the list's default collection view and
      // VisualizeListViewItem as a callback the view model can use to bring a row into view.
      vm.OnLoad(this, this, CollectionViewSource.GetDefaultView(logMessagesView.ItemsSource), VisualizeListViewItem);

      vm.UiUpdater.RefreshListEvent += UIUpdater_RefreshListEvent;
      vm.UiUpdater.RefreshTimelineEvent += UIUpdater_RefreshTimelineEvent;
      vm.UiUpdater.RefreshManagerEvent += UIUpdater_RefreshManagerEvent;
      vm.UiUpdater.BeginRefreshEvent += UIUpdater_BeginRefreshEvent;
      vm.UiUpdater.EndRefreshEvent += UIUpdater_EndRefreshEvent;

      vm.UiUpdater.RunRefresh(false, false, true);
    }

    private void UIUpdater_EndRefreshEvent(object sender, EventArgs e)
    {
      // Restores the cursor captured in the constructor. The change is posted because the event
      // can be raised from a worker thread.
      Dispatcher.BeginInvoke(new Action(() => Cursor = defaultCursor), null);
    }

    private void UIUpdater_BeginRefreshEvent(object sender, EventArgs e)
    {
      // Shows the wait cursor for the length of a refresh. The change is posted to the UI thread
      // like every other UiUpdater handler.
      Dispatcher.BeginInvoke(new Action(() => Cursor = System.Windows.Input.Cursors.Wait), null);
    }

    /// <summary>
    /// Runs on the UI thread. It first notifies every VirtualLogFile so the file list's bindings
    /// update. Message times and per-file usage are recomputed only when the refresh reports new
    /// items. An InvalidOperationException, such as the one foreach throws when LogFileList changes
    /// during enumeration, is traced instead of ending the callback.
    /// </summary>
    private void UIUpdater_RefreshManagerEvent(RefreshEventArgs args)
    {
      Dispatcher.BeginInvoke(new Action(() =>
      {
        try
        {
          foreach (VirtualLogFile vlf in vm.LogManager.LogFileList)
          {
            vlf.NotifyChanged();
          }

          // Without new items, the notifications above are enough and the more costly time and
          // usage updates are skipped.
          if (!args.NewItemsAdded)
            return;

          vm.LogManager.GetMessageTimes(false);
          foreach (VirtualLogFile item in vm.LogManager.LogFileList)
          {
            item.Usage = Helpers.GetLogFileUsage(item.LogFile.FileName);
          }
        }
        catch (InvalidOperationException ex)
        {
          var msg = $"UIUpdater thrown exception in Update: {ex.Message} StackTrace: {ex.StackTrace}";
          Trace.TraceError(msg);
        }
      }), null);    
    }

    private void UIUpdater_RefreshTimelineEvent(RefreshEventArgs args)
    {
      // Timeline recomputation touches UI elements, so it is posted to the dispatcher rather than
      // run on the raising thread.
      Dispatcher.BeginInvoke(new Action(UpdateTimeline), null);
    }

    private void UIUpdater_RefreshListEvent(RefreshEventArgs args)
    {
      // The refresh arguments travel with the posted delegate, so UpdateMessagesList sees the
      // counts and indexes that the refresh computed.
      Dispatcher.BeginInvoke(new Action<RefreshEventArgs>(UpdateMessagesList), args);
    }

    /// <summary>
    /// Moves arrow, Home, End and page keys onto the correct row when keyboard focus is on the list
    /// rather than on one of its rows. If a row already has focus, the list is empty, or the key is
    /// not a navigation key, the event passes through and the row only becomes the list's logical
    /// focus. Otherwise the current row is brought into view and focused, and the key is raised
    /// again on it. For example, Down pressed while the list holds focus and the current position
    /// is 500 focuses row 500 and then moves to 501.
    /// </summary>
    private void LogMessagesViewPreviewKeyDown(object sender, KeyEventArgs e)
    {
      var count = vm.LogManager.MessageList.Count;
      var listViewItem = e.OriginalSource as ListViewItem;
      // && binds tighter than ||, so the last operand is the whole chain of key comparisons: any
      // key outside the eight navigation keys lets the event pass through.
      if (listViewItem?.Content is VirtualMessage || count == 0 || e.Key != Key.Left && e.Key != Key.Right && e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Home &&
          e.Key != Key.End && e.Key != Key.PageUp && e.Key != Key.PageDown)
      {
        if (listViewItem != null)
          FocusManager.SetFocusedElement(logMessagesView, listViewItem);

        return;
      }

      var current = messagesCollectionView.CurrentPosition;
      // CurrentPosition is -1 when there is no current item, and it can be past the end after the
      // list shrank. In either case the top visible row is used as the starting point.
      if (current < 0 || current >= count)
        current = Convert.ToInt32(virtualPanel.VerticalOffset);

      listViewItem = VisualizeListViewItem(current);
      if (listViewItem == null)
      {
        // The key is marked handled even when no row could be realized, so the ListView does not
        // move from an unrelated element.
        e.Handled = true;
        return;
      }

      e.Handled = true;
      listViewItem.Focus();
      // Builds a fresh KeyDown for the same key, sourced at the focused row. InputManager then
      // routes it as if it had been pressed there, so the ListView's own navigation starts from
      // that row.
      var downEvent = new KeyEventArgs(e.KeyboardDevice, PresentationSource.FromVisual(listViewItem), 0, e.Key)
      {
        RoutedEvent = Keyboard.KeyDownEvent
      };
      InputManager.Current.ProcessInput(downEvent);
    }

    /// <summary>
    /// Reports the selected position, the top visible row and the number of visible rows, all read
    /// from the collection view and virtualPanel. When no files and no messages are loaded,
    /// CurrentIndexEventArgs.Empty is returned instead.
    /// </summary>
    public CurrentIndexEventArgs GetCurrentIndex()
    {
      if (vm.LogManager.LogFileList.Count == 0 && vm.LogManager.MessageList.Count == 0)
        return CurrentIndexEventArgs.Empty;

      var selectedIndex = messagesCollectionView.CurrentPosition;
      var topIndex = Convert.ToInt32(virtualPanel.VerticalOffset);
      var viewPortHeight = Convert.ToInt32(virtualPanel.ViewportHeight);
      return new CurrentIndexEventArgs(selectedIndex, topIndex, viewPortHeight);
    }

    /// <summary>
    /// Applies one refresh result on the UI thread. It first resizes the virtual list to
    /// NumOfMessages and re-syncs the selection with the timeline slider without scrolling. It then
    /// either jumps to the last row or applies the indexes the refresh computed. Finally it
    /// refreshes the rows, scrolls the selection into view and restores focus to the current row.
    /// </summary>
    private void UpdateMessagesList(RefreshEventArgs e)
    {
      vm.LogManager.MessageList.SetCount(e.NumOfMessages);
      TimefilterUpdated(false, vm.LogManager);

      // Captured before Items.Refresh below regenerates the row containers, so the focus restore
      // at the end can tell whether the list had keyboard focus.
      var isKeyboardFocusWithin = logMessagesView.IsKeyboardFocusWithin;
      if (e.SetDefaultCursor)
        Cursor = defaultCursor;

      tmTimeLine.SourceFiles = vm.LogManager.LogFileList;

      // Auto-scroll runs when the refresh forces it, or when new items arrived and the auto-scroll
      // setting is on. For example, with 1200 messages, index 1199 becomes current and the top row
      // is set to e.NewTopIndex.
      if (e.ForceAutoScroll || e.NewItemsAdded && vm.LogViewerSettings.IsAutoScrollEnabled)
      {
        var newSelectedIndex = e.NumOfMessages - 1;
        // With an empty list newSelectedIndex is -1, and both the selection and the scroll are
        // left alone.
        if (newSelectedIndex >= 0)
        {
          SafeMoveCurrentToPosition(newSelectedIndex);
          virtualPanel.SetVerticalOffset(e.NewTopIndex);
        }

        if (e.ForceAutoScroll)
          logMessagesView.Focus();

      }
      else
      {
        // A refresh without changes needs no index or scroll updates and skips the row refresh as
        // well.
        if (!e.HasChanges) 
          return;

        var jumpTo = Convert.ToInt32(virtualPanel.VerticalOffset);
        // The refresh computed its new top row from the offset it saw as OldTopIndex. The new top
        // is applied only if the panel is still there. For example, with OldTopIndex 100 and the
        // panel still at 100, the offset moves to NewTopIndex; if the user has scrolled to 140
        // meanwhile, their position is kept.
        var topIndexScorllSynced = e.OldTopIndex == jumpTo;
        if (e.NewCurrentIndex >= 0 && e.CurrentIndexChanged)
          SafeMoveCurrentToPosition(e.NewCurrentIndex);

        if (topIndexScorllSynced && e.NewTopIndex >= 0 && e.TopIndexChanged)
        {
          virtualPanel.SetVerticalOffset(e.NewTopIndex);
        }
      }

      // Forces the visible rows to re-read the virtual list after SetCount has changed its size.
      logMessagesView.Items.Refresh();
      Helpers.ScrollIntoView(logMessagesView, logMessagesView.SelectedIndex);

      var currentIndex = messagesCollectionView.CurrentPosition;
      // ContainerFromIndex returns null for rows that are not realized, so focus is restored only
      // when the current row has a container. If the list had keyboard focus, the row gets real
      // keyboard focus; otherwise it only becomes the logical focus within the list's focus scope.
      if (logMessagesView.ItemContainerGenerator.ContainerFromIndex(currentIndex) is UIElement element)
      {
        if (isKeyboardFocusWithin)
          element.Focus();
        else
          FocusManager.SetFocusedElement(logMessagesView, element);
      }
      // Keeps the "check all" box in the file list header in step with whether any file is
      // checked.
      SetCxChecked(vm.LogManager.LogFileList.Any(x => x.IsChecked));
    }

    /// <summary>
    /// MoveCurrentToPosition throws ArgumentOutOfRangeException for positions below -1 or at or
    /// past the count. Such calls are turned into no-ops here, so callers can pass indexes that
    /// were computed before the list shrank.
    /// </summary>
    public void SafeMoveCurrentToPosition(int position)
    {
      try
      {
        messagesCollectionView.MoveCurrentToPosition(position);
      }
      catch (ArgumentOutOfRangeException)
      {
      }
    }

    /// <summary>
    /// Returns the row container for selectedIndex, scrolling as little as possible to get one. A
    /// realized row inside the viewport is returned as is. A row below the viewport becomes the
    /// last visible row, and a row above it becomes the top row. For example, with top 100,
    /// viewport 30 and index 140, the new top is 111, so rows 111 to 140 are visible. UpdateLayout
    /// makes the panel realize containers for the new offset before the second lookup, which can
    /// still return null.
    /// </summary>
    public ListViewItem VisualizeListViewItem(int selectedIndex)
    {
      var listViewItem = logMessagesView.ItemContainerGenerator.ContainerFromIndex(selectedIndex) as ListViewItem;
      var topIndex = Convert.ToInt32(virtualPanel.VerticalOffset);
      var viewportHeight = Convert.ToInt32(virtualPanel.ViewportHeight);
      // Both ends of the range count as visible. With top 100 and height 30, indexes 100 to 130
      // pass this test.
      var isVisibleInViewPort = topIndex <= selectedIndex && !(selectedIndex > topIndex + viewportHeight);

      if (listViewItem != null && isVisibleInViewPort)
        return listViewItem;

      var desiredTopIndex = topIndex;
      if (selectedIndex + 1 > topIndex + viewportHeight)
        desiredTopIndex = Math.Max(0, selectedIndex + 1 - viewportHeight);

      if (selectedIndex < topIndex)
        desiredTopIndex = selectedIndex;

      if (topIndex != desiredTopIndex)
        virtualPanel.SetVerticalOffset(desiredTopIndex);

      logMessagesView.UpdateLayout();
      listViewItem = logMessagesView.ItemContainerGenerator.ContainerFromIndex(selectedIndex) as ListViewItem;
      return listViewItem;
    }

    /// <summary>
    /// Guards every read and write of upToDateItems, both in the state updates of highlight passes
    /// and in HighlightReset.
    /// </summary>
    private readonly object lockUpToDateItems=new object();
    /// <summary>
    /// The four cell states. Used means the cell was touched in the current highlight pass; Unused
    /// means it was carried over from the previous pass. Highlighted and Normal record whether the
    /// cell was last drawn with match runs or as plain text.
    /// </summary>
    private const int UsedHighlighted = 1;
    private const int UsedNormal = 3;
    private const int UnusedHighlighted = 2;
    private const int UnusedNormal = 4;
    /// <summary>
    /// Maps a cell key of the form "IndexEx.columnPosition" (built in HighlightText) to one of the
    /// four states above. MakeUpToDateItemsReady ages and prunes it between passes.
    /// </summary>
    private readonly Dictionary<string, int> upToDateItems;
    private readonly System.Timers.Timer delayHighlightTimer;

    /// <summary>
    /// Returns early while the style selector does not exist yet, because the settings handler can
    /// fire before InitializeLogMessagesView has created it. Items.Refresh regenerates the rows so
    /// the style selector runs again with the new setting.
    /// </summary>
    private void EnableHightlightFilter()
    {
      if (logMessageStyleSelector == null)
        return;

      logMessageStyleSelector.EnableHighLightFilter = vm.LogViewerSettings.EnableHighLightFilters;
      logMessagesView.Focus();
      logMessagesView.Items.Refresh();
    }

    private readonly MainWindowViewModel vm;
    private readonly GridView messagesGridView;
    private readonly Cursor defaultCursor;

    /// <summary>
    /// Column definitions in display order, including hidden columns. The same list is shared with
    /// the find dialog, the column settings dialog and the saver, and it is written to the settings
    /// on close.
    /// </summary>
    private LogHeaderList logHeaders;
    private HighLightFilterCollection highLightFilters;
    private LogMessageStyleSelector logMessageStyleSelector;
    private FindDialog findDlg;

    /// <summary>
    /// Default view over MessageList. Its CurrentPosition is the selection that navigation, the
    /// command availability checks and timeline sync all work from.
    /// </summary>
    private ICollectionView messagesCollectionView;

    /// <summary>
    /// Current sort column of the log file list and the arrow adorner drawn on its header.
    /// </summary>
    private GridViewColumnHeader curSortCol;
    private SortAdorner curAdorner;
    /// <summary>
    /// Last time window the timeline pushed into the view model. It is used to skip repeated
    /// SetTimefilter calls for an unchanged window, and it is the range passed to DeleteFilters.
    /// </summary>
    private DateTime beginning, end;
    private VirtualizingStackPanel virtualPanel;

    /// <summary>
    /// Sorts the log file list by the binding path of the clicked column. Columns without a
    /// DisplayMemberBinding, such as template columns, are ignored. The first click on a column
    /// sorts descending. Clicking the same column again flips to ascending only when the current
    /// direction is descending, so repeated clicks alternate between the two.
    /// </summary>
    private void SortClick(object sender, RoutedEventArgs e)
    {
      if (!(sender is GridViewColumnHeader headerClicked) || headerClicked.Column.DisplayMemberBinding == null)
        return;
      var binding = (System.Windows.Data.Binding)headerClicked.Column.DisplayMemberBinding;
      var sortBy = binding.Path.Path;

      if (curSortCol != null)
      {
        // The old arrow is removed before a new adorner is added, so only one header ever shows a
        // sort arrow.
        AdornerLayer.GetAdornerLayer(curSortCol).Remove(curAdorner);
        logFilesView.Items.SortDescriptions.Clear();
      }

      var newDir = ListSortDirection.Descending;
      if (curSortCol == headerClicked && curAdorner.Direction == newDir)
        newDir = ListSortDirection.Ascending;

      curSortCol = headerClicked;
      curAdorner = new SortAdorner(curSortCol, newDir);
      AdornerLayer.GetAdornerLayer(curSortCol).Add(curAdorner);

      logFilesView.Items.SortDescriptions.Clear();
      logFilesView.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
    }

    private void WindowLoaded(object sender, RoutedEventArgs e)
    {
      WindowLoaded();
    }

    /// <summary>
    /// Two properties have direct effects: EnableHighLightFilters and AlwaysOnTop. After any
    /// settings change, the tooltips of the "at" and "last period" timeline buttons are rebuilt
    /// from the date picker, the time box and the offset settings. The range checks keep the
    /// DateTime arithmetic in range, because adding or subtracting past MinValue or MaxValue
    /// throws.
    /// </summary>
    private void LogViewerSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case LogViewerSettings.EnableHighLightFiltersProperty:
          EnableHightlightFilter();
          break;

        case LogViewerSettings.AlwaysOnTopProperty:
          this.Topmost = vm.LogViewerSettings.AlwaysOnTop;
          break;
      }

      if (!dpDate.SelectedDate.HasValue)
        return;

      // When tbTime does not parse, time is TimeSpan.Zero and atposValid is false, so the "at"
      // tooltip keeps its previous text.
      var atposValid = TimeSpan.TryParse(tbTime.Text, out var time);
      var atpos = dpDate.SelectedDate.Value.Add(time);
      var offsetBackwardSpan = Helpers.ParseDateTimeOffset(vm.LogViewerSettings.OffsetBackwardValue.ToString(), vm.LogViewerSettings.OffsetBackward);
      var offsetForwardSpan = Helpers.ParseDateTimeOffset(vm.LogViewerSettings.OffsetForwardValue.ToString(), vm.LogViewerSettings.OffsetForward);
      if (atposValid && atpos > DateTime.MinValue + offsetBackwardSpan && atpos < DateTime.MaxValue - offsetForwardSpan)
      {
        // For example, with a position of 10:00 and offsets that parse to 5 minutes backward and
        // 10 minutes forward, the tooltip reads from 09:55 to 10:10.
        btTimelineAt.ToolTip = "Sets time filter from " + (atpos - offsetBackwardSpan) + " to " + (atpos + offsetForwardSpan);
      }

      var lastPeriodSpan = Helpers.ParseDateTimeOffset(vm.LogViewerSettings.LastPeriodValue.ToString(), vm.LogViewerSettings.LastPeriod);
      if (tmTimeLine.Dates.LastFileEnd > DateTime.MinValue + lastPeriodSpan)
      {
        btTimelineLast.ToolTip = "Sets time filter from " + (tmTimeLine.Dates.LastFileEnd - lastPeriodSpan) + " to the end \n(from " + vm.LogViewerSettings.LastPeriodValue + " " + vm.LogViewerSettings.LastPeriod + " before " + tmTimeLine.Dates.LastFileEnd + ")";
      }
    }

    /// <summary>
    /// The order of these steps matters. Highlight filters must exist before the style selector
    /// that takes them. ItemsSource must be set before the default collection view is fetched for
    /// it. Headers are loaded before SetListViewHeader builds the columns from them, and the
    /// Columns CollectionChanged handler is attached only after that first build.
    /// </summary>
    private void InitializeLogMessagesView()
    {
      var style = TryFindResource("LogMessagesBaseStyle") as Style;
      InitHighLightFilters(style);
      CreateLogMessageStyleSelector(style);
      this.Topmost = vm.LogViewerSettings.AlwaysOnTop;
      logMessagesView.ItemsSource = vm.LogManager.MessageList;
      logMessagesView.ItemContainerStyleSelector = logMessageStyleSelector;
      messagesCollectionView = CollectionViewSource.GetDefaultView(logMessagesView.ItemsSource);
      // With no context menu of its own, the list still raises ContextMenuOpening. The handler
      // reacts only when it opens over a column header, which happens with the GridView's header
      // context menu.
      logMessagesView.ContextMenu = null;
      logMessagesView.ContextMenuOpening += ListViewLogMessageContextMenuOpening;
      LoadInitialLogHeader();
      SetListViewHeader();
      messagesGridView.Columns.CollectionChanged += ColumnsCollectionChanged;
    }

    /// <summary>
    /// Both row styles are derived from the base style, so each inherits it. The selector gets the
    /// highlight filters and all three styles to choose from for each row. Both resources must be
    /// present, because BasedOn is set without a null check.
    /// </summary>
    private void CreateLogMessageStyleSelector(Style logMessagesBaseStyle)
    {
      var evenStyle = TryFindResource("EvenLogMessagesStyle") as Style;
      var oddStyle = TryFindResource("OddLogMessagesStyle") as Style;
      evenStyle.BasedOn = logMessagesBaseStyle;
      oddStyle.BasedOn = logMessagesBaseStyle;
      logMessageStyleSelector = new LogMessageStyleSelector(highLightFilters, logMessagesBaseStyle, evenStyle, oddStyle);
    }

    /// <summary>
    /// Ends with highLightFilters never null. With no stored text, the finally block creates an
    /// empty collection. Text that deserializes to null also gives an empty collection. If
    /// deserialization throws, a warning is shown and the finally block again supplies an empty
    /// collection.
    /// </summary>
    private void InitHighLightFilters(Style baseStyle)
    {
      try
      {
        highLightFilters = null;
        var serialized = vm.LogViewerSettings.HighLightFilters;
        if (!string.IsNullOrEmpty(serialized))
        {
          var filters = HighLightFilterCollection.Deserialize(serialized);
          highLightFilters = filters == null ? new HighLightFilterCollection(baseStyle) : new HighLightFilterCollection(filters, baseStyle);
        }
      }
      catch (Exception)
      {
        MessageBox.Show(this, "Failed to load Highlight filters from configuration", "Warning!", MessageBoxButton.OK, MessageBoxImage.Warning);
      }
      finally
      {
        if (highLightFilters == null)
          highLightFilters = new HighLightFilterCollection(baseStyle);
      }
    }

    /// <summary>
    /// Falls back to the default column set when the settings getter throws, returns null or
    /// returns an empty list. logHeaders is therefore always usable by SetListViewHeader.
    /// </summary>
    private void LoadInitialLogHeader()
    {
      try
      {
        logHeaders = null;
        logHeaders = vm.LogViewerSettings.LogMessagesHeader;
      }
      catch
      {
        // ignored
      }
      finally
      {
        if (logHeaders == null || logHeaders.Count == 0)
        {
          logHeaders = new LogHeaderList();
          logHeaders.SetDefaultColumnHeader();
        }
      }
    }

    /// <summary>
    /// Reacts only to Move actions. The rendered widths are copied into the headers first, and then
    /// logHeaders is reordered with the same old and new indexes.
    /// </summary>
    private void ColumnsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e.Action == NotifyCollectionChangedAction.Move)
      {
        UpdateLogHeaderWidth();
        logHeaders.Move(e.OldStartingIndex, e.NewStartingIndex);
      }
    }

    /// <summary>
    /// Rebuilds every column from the visible headers. The LogHeader object itself is used as the
    /// column header, and HighlightText later reads it back to decide whether a column is
    /// searchable. The severity icon and bookmark columns use cell templates. The message column
    /// binds BindName directly on the row item. Every other column binds "Data." plus BindName,
    /// except IndexEx, which also binds on the row item.
    /// </summary>
    public void SetListViewHeader()
    {
      var headerTemplate = TryFindResource("GridViewColumnHeaderTemplate") as DataTemplate;

      if (messagesGridView.Columns.Count != 0)
        messagesGridView.Columns.Clear();

      foreach (var header in logHeaders.Where(logHeader => logHeader.IsVisible))
      {
        GridViewColumn column = new GridViewColumn {Header = header, Width = header.Width};

        switch (header.ColumnType)
        {
          case LogHeaderColumnType.SeverityIcon:
            // The severity column shows only an icon, so it gets no header object and a fixed
            // width of 32 instead of the stored one.
            column.Header = null;
            column.Width = 32;
            column.CellTemplate = CreateSeverityIconTemplate();
            break;
          case LogHeaderColumnType.Bookmark:
            column.CellTemplate = CreateBookmarkTemplate();
            break;
          case LogHeaderColumnType.Message:
            var mbinding = new Binding(header.BindName) { Mode = BindingMode.OneWay };
            column = new GridViewColumn {Header = header, Width = header.Width, DisplayMemberBinding = mbinding};
            break;
          default:
            // For example, a header with BindName "LogDate" gets the binding path "Data.LogDate",
            // while the IndexEx column keeps the plain path "IndexEx".
            var typereference = header.ColumnType != LogHeaderColumnType.IndexEx ? "Data." + header.BindName : header.BindName;
            var binding = new Binding(typereference) {Mode = BindingMode.OneWay};
            column = new GridViewColumn {Header = header, Width = header.Width, DisplayMemberBinding = binding};
            break;
        }

        messagesGridView.Columns.Add(column);
      }

      messagesGridView.ColumnHeaderTemplate = headerTemplate;
      // The header context menu is regenerated on every rebuild, so its check marks always match
      // the current visibility of each column.
      messagesGridView.ColumnHeaderContextMenu = SetHeaderContextMenu();
      logMessagesView.View = messagesGridView;
    }

    private DataTemplate CreateSeverityIconTemplate()
    {
      return TryFindResource("SeverityImageTemplate") as DataTemplate;
    }

    private DataTemplate CreateBookmarkTemplate()
    {
      return TryFindResource("BookmarkTemplate") as DataTemplate;
    }

    private DataTemplate CreateFilterTemplate()
    {
      return TryFindResource("FilterTemplate") as DataTemplate;
    }

    /// <summary>
    /// Copies the rendered column widths into logHeaders before the header menu opens. Actions from
    /// that menu rebuild the columns from the stored widths, so changes made by dragging are kept.
    /// </summary>
    private void ListViewLogMessageContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      var headerClicked = TryFindParent<GridViewColumnHeader>(e.OriginalSource as DependencyObject);
      if (headerClicked != null)
      {
        UpdateLogHeaderWidth();
      }
    }

    /// <summary>
    /// Walks up the visual tree from current and returns the nearest ancestor of type T, never
    /// current itself. It returns null when no such ancestor exists, or when GetParent throws, for
    /// example for a null argument or an element that is not a Visual, such as a Run.
    /// </summary>
    public static T TryFindParent<T>(DependencyObject current) where T : class
    {
      DependencyObject parent;
      try
      {
        parent = VisualTreeHelper.GetParent(current);
      }
      catch (Exception)
      {
        return null;
      }

      if (parent == null)
      {
        return null;
      }

      if (parent is T)
      {
        return parent as T;
      }

      return TryFindParent<T>(parent);
    }

    /// <summary>
    /// Online mode is set on the timeline before the files open. This also enables the "from now"
    /// range command, whose availability depends on it. The names of files already open are passed
    /// to the dialog.
    /// </summary>
    public void OpenOnline()
    {
      var opendedFiles = vm.GetOppenedFileNames();

      var newFiles = DialogFactory.ShowOpenOnlineDialog(this, opendedFiles);
      if (newFiles.Length > 0)
      {
        tmTimeLine.Online = true;
        vm.OpenFiles(newFiles);
      }
    }

    public void OpenOffline()
    {
      // An empty array means the dialog chose nothing. Otherwise the first returned path is stored
      // as the last used location before all files are opened.
      var newFiles = DialogFactory.ShowOpenOfflineDialog(vm.LogViewerSettings.LastUsedDir);
      if (newFiles.Length > 0)
      {
        vm.UpdateLastUsedDir(newFiles[0]);
        vm.OpenFiles(newFiles);
      }
    }

    /// <summary>
    /// Closes the files selected in the file list. Once none is left open, the timeline returns to
    /// its default time filter.
    /// </summary>
    private void CloseFiles()
    {
      vm.CloseFiles(logFilesView.SelectedItems);
      if (!vm.HasOpenedFiles())
        tmTimeLine.DefaultTimeFilter = true;
    }

    /// <summary>
    /// Deleting on the timeline tab does not close files. It only unchecks the selected files,
    /// which removes them from the timeline.
    /// </summary>
    private void RemoveFromTimeline()
    {
      var list = tmTimeLine.GetSelectedVirtualLogFiles();
      vm.CheckAllFiles(false, list);
    }

    /// <summary>
    /// Writes the selected rows as text in logHeaders column order. The count is passed alongside
    /// the lazily cast sequence, and progress is reported through SetProgressBar, which posts to
    /// the UI thread.
    /// </summary>
    private async void Save()
    {
      var filename = DialogFactory.ShowSaveToTextDialog();
      if (!string.IsNullOrEmpty(filename))
        await LogMessagesSaver.SaveLogItemsToFileAsync(filename, logMessagesView.SelectedItems.Cast<VirtualMessage>(), logMessagesView.SelectedItems.Count, logHeaders, SetProgressBar);
    }

    /// <summary>
    /// Same as Save, but for every row of the list view rather than only the selection.
    /// </summary>
    private async void SaveAll()
    {
      var filename = DialogFactory.ShowSaveToTextDialog();
      if (!string.IsNullOrEmpty(filename))
        await LogMessagesSaver.SaveLogItemsToFileAsync(filename, logMessagesView.Items.Cast<VirtualMessage>(), logMessagesView.Items.Count, logHeaders, SetProgressBar);
    }

    /// <summary>
    /// Copies the selected rows as text in column order. Any exception, for example from a
    /// clipboard that another process holds open, is swallowed, so Ctrl+C never shows an error.
    /// </summary>
    private void Copy()
    {
      try
      {
        var text = LogMessagesSaver.GetSelectedListViewItem(logMessagesView.SelectedItems.Cast<VirtualMessage>(), logHeaders);
        Clipboard.SetText(text);
      }
      catch (Exception)
      {
        // ignored
      }
    }

    /// <summary>
    /// Finds the header with this BindName in the find dialog's header list. The column is
    /// searchable only if that header is visible and marked searchable; FirstOrDefault yields false
    /// when none matches. For the LogDate column, a non-empty pattern that MathUtil.ValidateDate
    /// rejects also turns highlighting off, so searching "error" never marks anything in the date
    /// column.
    /// </summary>
    private bool IsSearchableColumn(string headerName, string pattern)
    {
      var view = findDlg.logHeaderListView.Items.SourceCollection;
      var isSearchable = (from object item in view
                          let li = (LogHeader)item
                          where li.BindName.Equals(headerName) && li.IsVisible
                          select li.IsSearchable).FirstOrDefault();

      if (pattern != "" && isSearchable && headerName == "LogDate" && !MathUtil.ValidateDate(pattern))
      {
        isSearchable = false;
      }

      return isSearchable;
    }

    /// <summary>
    /// Forgets every cell state, so the next highlight pass treats all cells as new and redraws
    /// them. It is hooked to the row generator's ItemsChanged in InitializeFindDialog.
    /// </summary>
    public void HighlightReset()
    {
      lock (lockUpToDateItems)
      {
        upToDateItems.Clear();
      }
    }

    /// <summary>
    /// Can be called from the save worker, so the update is posted to the UI thread. Because value
    /// is an int, the 0.5 test skips only repeats of the value already shown.
    /// </summary>
    private void SetProgressBar(int value)
    {
      Dispatcher.BeginInvoke(new Action(() =>
      {
        if (Math.Abs(value - pgProgress.Value) > 0.5)
        {
          pgProgress.Value = value;
        }
      }), null);
    }

    /// <summary>
    /// Ages the cell states in two steps. First it removes entries still marked Unused, meaning no
    /// pass touched them since the last call. Then it turns every remaining Used entry into Unused.
    /// For example, a cell stored as UsedHighlighted becomes UnusedHighlighted, and it is removed
    /// on the following call unless HighlightText touches it before then. The keys are copied with
    /// ToList because a Dictionary cannot be changed while it is enumerated.
    /// </summary>
    private void MakeUpToDateItemsReady()
    {
      lock (lockUpToDateItems)
      {
        foreach (var key in upToDateItems.Keys.ToList())
        {
          if (upToDateItems[key] == UnusedHighlighted || upToDateItems[key] == UnusedNormal)
            upToDateItems.Remove(key);
        }

        foreach (var key in upToDateItems.Keys.ToList())
        {
          switch (upToDateItems[key])
          {
            case UsedHighlighted: 
              upToDateItems[key] = UnusedHighlighted; 
              break;
            case UsedNormal: 
              upToDateItems[key] = UnusedNormal; 
              break;
          }
        }
      }
    }

    /// <summary>
    /// Creates the find dialog on first use and ties highlighting to the row generator.
    /// ItemsChanged resets all cell states, and StatusChanged, raised as containers are generated
    /// while scrolling, schedules a highlight pass. Since findDlg is reused afterwards, these
    /// handlers are attached only once.
    /// </summary>
    private void InitializeFindDialog()
    {
      findDlg = new FindDialog(vm.SearchImpl, logHeaders) {Owner = this};
      logMessagesView.ItemContainerGenerator.ItemsChanged += (s, a) => HighlightReset();
      logMessagesView.ItemContainerGenerator.StatusChanged += (s, a) => HighLight();
    }

    private void Find()
    {
      // The dialog is modeless and kept after the first use, so it is created only once and later
      // calls just show and focus it again.
      if (findDlg == null)
        InitializeFindDialog();

      findDlg.Show();
      findDlg.Focus();
    }

    /// <summary>
    /// Ages the cell states, then synchronously puts bound plain text back into the realized cells.
    /// Stop followed by Start restarts the debounce timer, so the actual highlight pass runs once
    /// the calls have stopped for 30 ms.
    /// </summary>
    public void HighLight()
    {
      MakeUpToDateItemsReady();
      ClearHighlight();
      delayHighlightTimer.Stop();
      delayHighlightTimer.Start();
    }

    /// <summary>
    /// Runs on a thread-pool thread. The timer is stopped first, so one burst produces exactly one
    /// pass. All visual tree work is posted to the dispatcher, and the states are aged again before
    /// the pass.
    /// </summary>
    private void delayHighlightTimer_Tick(object sender, EventArgs e)
    {
      delayHighlightTimer.Stop();
      Dispatcher.BeginInvoke(new Action(() => { MakeUpToDateItemsReady(); HighlightsHelper(logMessagesView); }));
    }

    /// <summary>
    /// Reads the pattern and the options from the find dialog on each call, then walks the visual
    /// tree recursively. At each ListViewItem it calls HighlightText on that item once per child
    /// position, and the walk also continues down into each child.
    /// </summary>
    public void HighlightsHelper(DependencyObject obj)
    {
      var findString = findDlg.tbPattern.Text;
      var isCaseSensitive = findDlg.cbIsCaseSensitive.IsChecked.Value;
      var isRegExp = findDlg.cbUseRegex.IsChecked.Value;
      // The count is taken once, before the loop, and is reused for every child position of this
      // element.
      var count = VisualTreeHelper.GetChildrenCount(obj);

      for (var i = 0; i < count; i++)
      {
        if (obj is ListViewItem itx)
          HighlightText(itx, i, findString, isCaseSensitive, isRegExp, false);

        HighlightsHelper(VisualTreeHelper.GetChild(obj, i));
      }
    }

    private void ClearHighlight()
    {
      ClearHighlightsHelper(logMessagesView);
    }

    /// <summary>
    /// Same walk as HighlightsHelper, but with an empty pattern and the clear flag set. Each cell
    /// gets its bound text back without any match runs.
    /// </summary>
    private void ClearHighlightsHelper(DependencyObject obj)
    {
      var count = VisualTreeHelper.GetChildrenCount(obj);

      for (var i = 0; i < count; i++)
      {
        if (obj is ListViewItem itx)
          HighlightText(itx, i, "", false, false, true);

        ClearHighlightsHelper(VisualTreeHelper.GetChild(obj, i));
      }
    }

    /// <summary>
    /// Caches the original Text binding of a cell TextBlock, keyed by its column position, so it
    /// can be put back after the inlines have replaced the bound text. It is static and shared by
    /// all rows. UpdateLogHeaderWidth clears it.
    /// </summary>
    private static Dictionary<int, Binding> textBindingLst = new Dictionary<int, Binding>();

    /// <summary>
    /// For a TextBlock, it decides from the column header whether the column is searchable and
    /// skips rows whose item is disconnected. It consults upToDateItems to decide whether the cell
    /// needs redrawing, puts the bound text back, and then posts an inline rebuild for the matches.
    /// Any other element is walked recursively, each child getting its position among its siblings
    /// as index. For cells inside a GridViewRowPresenter, that position is the column position.
    /// </summary>
    private void HighlightText(object itx, int index, string findString,
      bool isCaseSensitive, bool isRegExp, bool clearHighlights)
    {
      if (itx != null)
      {
        switch (itx)
        {
          case TextBlock _:
            {
              var textBlock = (TextBlock)itx;
              if (textBlock.Parent == null)
                return;

              var isSearchable = false;

              if (textBlock.Parent != null)
              {
                // The cast assumes the cell sits directly in a GridViewRowPresenter. Any failure
                // here leaves isSearchable false, such as a different parent or a column whose
                // header is not a LogHeader.
                var row = (GridViewRowPresenter)textBlock.Parent;
                try
                {
                  var logHeader = (LogHeader)row.Columns[index].Header;
                  isSearchable = IsSearchableColumn(logHeader.BindName, findString);
                }
                catch
                {
                  //ok
                }
              }

              // Recycled containers carry WPF's disconnected-item sentinel as DataContext, whose
              // ToString is "{DisconnectedItem}". There is no message behind such a row, so it is
              // skipped.
              if (textBlock.DataContext.ToString() == "{DisconnectedItem}")
                return;

              // One key per message and column, for example "1057.2" for the message with IndexEx
              // 1057 in column position 2.
              var key = ((VirtualMessage)textBlock.DataContext).IndexEx + "." + index;
              var continueHighLight = false;
              // A new key is recorded as UsedNormal when clearing or UsedHighlighted otherwise,
              // and the cell is redrawn. An existing UnusedNormal entry is redrawn and takes the
              // state of the current mode. Any other existing entry is set to UsedHighlighted and
              // not redrawn. For example, the first highlight pass over "1057.2" adds
              // UsedHighlighted and draws the matches.
              lock (lockUpToDateItems)
              {
                if (upToDateItems.ContainsKey(key))
                {
                  continueHighLight = false;
                  if (upToDateItems[key] == UnusedNormal)
                  {
                    continueHighLight = true;
                    if (clearHighlights)
                      upToDateItems[key] = UsedNormal;
                    else
                      upToDateItems[key] = UsedHighlighted;
                  }
                  else        
                    upToDateItems[key] = UsedHighlighted;
                }
                else
                {
                  upToDateItems.Add(key, clearHighlights ? UsedNormal : UsedHighlighted); 
                  continueHighLight = true;
                }
              }

              if (!continueHighLight)
                return;

              // The binding is captured the first time a column position is seen. Re-applying it
              // before every redraw makes Text the bound value again, so matching never runs
              // against text from an earlier highlight.
              if (!textBindingLst.ContainsKey(index) || textBindingLst[index] == null)
              {
                textBindingLst[index] = BindingOperations.GetBinding(textBlock, TextBlock.TextProperty);
              }

              if (textBindingLst[index] != null)
              {
                textBlock.SetBinding(TextBlock.TextProperty, textBindingLst[index]);
              }

              var text = textBlock.Text;

              // Clearing is done once the binding is back. Empty text has nothing to match.
              if (clearHighlights || text == "")
                return;

              try
              {
                // In plain-text mode the pattern is escaped, so "a.b" matches only those three
                // characters. An invalid regular expression throws in the Regex constructor and is
                // swallowed by the catch below, and the cell keeps its plain text.
                if (!isRegExp)
                  findString = Regex.Escape(findString);

                var reg = new Regex(findString, isCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
                var matches = reg.Matches(textBlock.Text);
                // The inline rebuild is posted rather than run here. findString, now possibly
                // escaped, is passed along only so HighlightTextInlines can test its length.
                Dispatcher.BeginInvoke(new Action(() => HighlightTextInlines(textBlock, matches, isSearchable, findString, index)), DispatcherPriority.Normal);
              }
              catch
              {
                //ok
              }
            }
            break;
          default:
            var count = VisualTreeHelper.GetChildrenCount(itx as DependencyObject);

            for (var i = 0; i < count; i++)
              HighlightText(VisualTreeHelper.GetChild(itx as DependencyObject, i), i, findString, isCaseSensitive, isRegExp, clearHighlights);

            break;
        }
      }
    }

    /// <summary>
    /// Replaces the TextBlock content with alternating plain strings and yellow runs. An empty
    /// pattern, a column that is not searchable, or no match leaves one plain string. For example,
    /// "disk error, error 5" with pattern "error" matches at 5 and 12 and becomes "disk ", [error],
    /// ", ", [error], " 5".
    /// </summary>
    private void HighlightTextInlines(TextBlock textBlock, MatchCollection matches, bool isSearchable, string findString, int index)
    {
      var text = textBlock.Text;

      if (findString.Length == 0 || !isSearchable || matches.Count == 0)
      {
        textBlock.Inlines.Clear();
        textBlock.Inlines.Add(text);
        return;
      }

      textBlock.Inlines.Clear();

      var counter = 0;
      var prevIndex = 0;

      foreach (Match m in matches)
      {
        // A match at position 0 has no leading text. Empty pieces, including the empty matches a
        // pattern such as "a*" produces, are skipped, so no empty inlines are added.
        if (m.Index > 0)
        {
          var x = text.Substring(prevIndex, m.Index - prevIndex);
          if (x != "")
            textBlock.Inlines.Add(x);
        }
        var possibleMatch = text.Substring(m.Index, m.Length);
        if (possibleMatch != "")
        {
          var matchRun = new Run(possibleMatch) { Background = Brushes.Yellow };
          textBlock.Inlines.Add(matchRun);
        }
        // Only after the last match is the remaining tail of the text appended.
        if (matches.Count - 1 == counter)
        {
          var possibleAfterMatch = text.Substring(m.Index + m.Length);
          if (possibleAfterMatch != "")
            textBlock.Inlines.Add(possibleAfterMatch);
        }
        prevIndex = m.Index + m.Length;
        counter++;
      }
    }

    /// <summary>
    /// The local vm here is the selected message and hides the view model field. Only a selected
    /// VirtualMessage is toggled.
    /// </summary>
    private void ToggleBookmark()
    {
      if (logMessagesView.SelectedValue is VirtualMessage vm)
        vm.IsBookmarked = !vm.IsBookmarked;
    }

    /// <summary>
    /// Clears the bookmark on every bookmarked row of the list view, then refreshes the default
    /// view so the bookmark cells redraw.
    /// </summary>
    private void DeleteBookmarks()
    {
      foreach (var vm in logMessagesView.Items.Cast<VirtualMessage>().Where(x => x.IsBookmarked))
        vm.IsBookmarked = false;
      var collectionView = CollectionViewSource.GetDefaultView(logMessagesView.ItemsSource);
      collectionView.Refresh();
    }

    /// <summary>
    /// Looks up the full log message behind the selected row. If the properties dialog returns
    /// true, the filter spec is applied again. this.vm is needed because the local vm hides the
    /// field.
    /// </summary>
    private void LogMessageProperties()
    {
      var vm = logMessagesView.SelectedValue as VirtualMessage;

      var item = this.vm.LogManager.GetLogMesageFromVirtualMessage(vm);
      if (item != null)
        if (DialogFactory.ShowPropertiesDialog(this, item))
          this.vm.LogManager.ApplyFilterSpec();
    }

    /// <summary>
    /// The dialog holds the same logHeaders objects, so the rendered widths are copied into them
    /// before it opens. On OK the columns are rebuilt, and a new refresh frequency is applied only
    /// if it is positive.
    /// </summary>
    private void ViewSettings()
    {
      var settingsDialog = new ColumnSettingDialog(logHeaders, vm.LogViewerSettings.RefreshFrequency) {Owner = this};
      UpdateLogHeaderWidth();
      settingsDialog.ShowDialog();
      if (settingsDialog.DialogResult == true)
      {
        SetListViewHeader();
        var frequency = settingsDialog.RefreshFrequency;
        if (frequency > 0)
        {
          vm.UpdateRefreshFrequency(frequency);
        }
      }
    }

    /// <summary>
    /// Edits filters for the files selected on whichever tab is showing: timeline items on the
    /// timeline tab, the file list otherwise. With no selection nothing happens.
    /// </summary>
    private void Filters()
    {
      var list = tabTimeline.IsSelected ? tmTimeLine.GetSelectedItems() : logFilesView.SelectedItems;

      if (list == null || list.Count == 0)
        return;

      var logFiles = list.Cast<VirtualLogFile>().ToList();
      EditFilters(logFiles);
    }

    private void EditFilters(List<VirtualLogFile> logFiles)
    {
      if (DialogFactory.ShowFilterSettingDialog(this, logFiles, vm.LogManager.FilterSpec))
      {
        vm.SetFiltered(logFiles);
      }
    }

    /// <summary>
    /// The selection only decides whether anything happens. The filters removed are those for the
    /// last time window pushed by the timeline, beginning to end.
    /// </summary>
    private void DeleteFilters()
    {
      var list = tabTimeline.IsSelected ? tmTimeLine.GetSelectedItems() : logFilesView.SelectedItems;
      if (list == null || list.Count == 0)
        return;

      vm.DeleteFilters(beginning, end);
    }

    /// <summary>
    /// The dialog edits the collection in place. Afterwards it is serialized to the settings, the
    /// active filter set is recomputed, and the rows are refreshed so the style selector applies
    /// the new filters.
    /// </summary>
    private void EditHighLightFilters(HighLightFilterCollection newhighLightFilters)
    {
      DialogFactory.ShowEditHighLightFiltersDialog(this, vm.GetOppenedFiles(), newhighLightFilters);
      var serialized = HighLightFilterCollection.Serialize(newhighLightFilters);
      newhighLightFilters.UpdateActiveFilters();
      vm.UpdateHighLightFilter(serialized);
      logMessagesView.Items.Refresh();
    }

    private void About()
    {
      DialogFactory.ShowAboutDialog(this);
    }

    /// <summary>
    /// A double click with the left button opens the message properties. One with the right button
    /// opens the files named in the message; that needs sender to be the row, as it is when the
    /// handler is attached to the row container.
    /// </summary>
    private void ListViewLogMessageMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed)
        LogMessageProperties();

      if (e.RightButton == MouseButtonState.Pressed)
        if (sender is ListViewItem listItem)
          OpenFilesFromMessage(listItem);
    }

    private void ListViewLogMessageMouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.MiddleButton == MouseButtonState.Pressed)
        if (sender is ListViewItem listItem)
          OpenFilesFromMessage(listItem);
    }

    /// <summary>
    /// Extracts file paths from the message text and opens each existing one with its associated
    /// application through the shell. Paths that do not exist are skipped. A failure to open one
    /// file shows a warning and the loop continues with the next.
    /// </summary>
    private void OpenFilesFromMessage(ListViewItem listItem)
    {
      var vm = listItem.DataContext as VirtualMessage;

      var item = this.vm.LogManager.GetLogMesageFromVirtualMessage(vm);
      if (item == null)
        return;

      var files = FileNameFromTextExtractor.GetFullFilePathFromText(item.Message);
      if (files.Count == 0)
        return;

      foreach (var file in files)
      {
        try
        {
          if (File.Exists(file))
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
          MessageBox.Show(this, "Failed to open file " + file + " with the associated application.\nError: " + ex.Message, "Warning!", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
      }
    }

    /// <summary>
    /// Copies the rendered widths first, so the saved headers keep the user's column sizes. Headers
    /// and serialized highlight filters are stored and saved, and only then is the updater thread
    /// stopped.
    /// </summary>
    private void MainWindowClosed(object sender, EventArgs e)
    {
      UpdateLogHeaderWidth();
      vm.LogViewerSettings.LogMessagesHeader = logHeaders;
      vm.LogViewerSettings.HighLightFilters = HighLightFilterCollection.Serialize(highLightFilters);
      vm.LogViewerSettings.Save();
      vm.StopUpdaterThread();
    }

    /// <summary>
    /// The line number shown is one-based. A negative message Index shows 0 and leaves the timeline
    /// alone. For example, Index 41 shows 42, sets the timeline's CurrentIndex to 42 and moves its
    /// slider to that message's time.
    /// </summary>
    private void LogMessagesViewSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (logMessagesView.SelectedItem == null)
        return;

         var index = ((VirtualMessage)logMessagesView.SelectedItem).Index;
      if (index < 0)
        index = 0;
      else
      {
        index += 1; // (starts from 0)
        tmTimeLine.SliderCurrent = ((VirtualMessage)logMessagesView.SelectedItem).Data.DateTime;
        tmTimeLine.CurrentIndex = index;
      }

      tbSelectedLineTextBlock.Text = Convert.ToString(index);
    }

    private void LogFileItemMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      var list = logFilesView.SelectedItems.Cast<VirtualLogFile>().ToList();
      if (list.Count > 0)
        EditFilters(list);
    }

    private void MessageListPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // The total shown comes from LogManager.NumOfMessages, whatever property of the message list
      // changed.
      tbTotalMessageTextBlock.Text = Convert.ToString(vm.LogManager.NumOfMessages);
    }

    /// <summary>
    /// The indeterminate state of the header checkbox counts as unchecked, so all listed files are
    /// unchecked.
    /// </summary>
    private void CheckBox_All(object sender, RoutedEventArgs e)
    {
      var checkBox = (CheckBox)e.Source;
      var isChecked = checkBox.IsChecked != null && checkBox.IsChecked.Value;
      vm.CheckAllFiles(isChecked, logFilesView.Items.Cast<VirtualLogFile>());
    }

    public void SetCxChecked(bool isChecked)
    {
      CxActive.IsChecked = isChecked;
    }

    /// <summary>
    /// SelectionChanged bubbles up from nested selectors such as lists and combo boxes, so only
    /// events raised by a TabControl are handled. The zoom controls appear on the timeline tab. The
    /// time-window fields appear only once zooming has been enabled, and their dates are filled
    /// from the sliders when the time axis exists.
    /// </summary>
    private void tabControl1_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (!(e.Source is TabControl))
        return;
      if (tabTimeline.IsSelected)
      {
        tbZoom.Visibility = Visibility.Visible;
        slZoom.Visibility = Visibility.Visible;
        if (!slZoom.IsEnabled)
          return;
        lblTimeWindow.Visibility = Visibility.Visible;
        lbTimeWindowTo.Visibility = Visibility.Visible;
        tbDateFrom.Visibility = Visibility.Visible;
        tbDateTo.Visibility = Visibility.Visible;
        if (tmTimeLine.timelines.ContainsKey(TimeLine.TimeAxis))
        {
          tbDateFrom.Text = tmTimeLine.SliderStart.ToString();
          tbDateTo.Text = tmTimeLine.SliderEnd.ToString();
        }
      }
      else
      {
        lblTimeWindow.Visibility = Visibility.Hidden;
        lbTimeWindowTo.Visibility = Visibility.Hidden;
        tbDateFrom.Visibility = Visibility.Hidden;
        tbDateTo.Visibility = Visibility.Hidden;
        slZoom.Visibility = Visibility.Hidden;
        tbZoom.Visibility = Visibility.Hidden;
      }
    }

    /// <summary>
    /// The current time from the last TimeChanged. TimefilterUpdated looks for the message nearest
    /// to it.
    /// </summary>
    private DateTime currentSlider;

    /// <summary>
    /// The first event enables the zoom slider and toolbar and shows the time-window fields. When
    /// UpdateFilters is set, the window is pushed to the view model only if beginning or end
    /// actually changed. Otherwise the selection moves to the message nearest the current time,
    /// with scrolling.
    /// </summary>
    private void tm_TimeChanged(object sender, TimeEventArgs e)
    {
      if (!slZoom.IsEnabled)
      {
        slZoom.IsEnabled = true;
        timelineToolbar.IsEnabled = true;
        tbZoom.Visibility = Visibility.Visible;
        slZoom.Visibility = Visibility.Visible;
        lblTimeWindow.Visibility = Visibility.Visible;
        lbTimeWindowTo.Visibility = Visibility.Visible;
        tbDateFrom.Visibility = Visibility.Visible;
        tbDateTo.Visibility = Visibility.Visible;
      }

      tbDateFrom.Text = e.Beginning.ToString();
      tbDateTo.Text = e.End.ToString();
      currentSlider = e.Current;

      if (e.UpdateFilters)
      {
        if (this.beginning == e.Beginning && this.end == e.End)
          return;

        this.beginning = e.Beginning;
        this.end = e.End;

        vm.SetTimefilter(e.Beginning, e.End);
      }
      else
      {
        TimefilterUpdated(true, vm.LogManager);
      }
    }

    /// <summary>
    /// Moves the selection to the message whose time is nearest currentSlider. It relies on
    /// MessageList being in ascending time order. The search starts at the middle and halves a
    /// rounded step each round, moving up when the probed message is earlier and down otherwise.
    /// The nearer neighbour is then chosen. For example, with 100 messages and the target at 80,
    /// the index goes 50, 75, 88, 81, 77, 79, 80.
    /// </summary>
    public void TimefilterUpdated(bool allowScroll, LogManager manager)
    {
      var divider = (int)Math.Round(manager.NumOfMessages / 2d, 0);
      var index = divider;
      VirtualMessage virtualMessage = null;
      while (divider > 1)
      {
        divider = (int)Math.Round(divider / 2d, 0);
        virtualMessage = manager.MessageList[index];

        if (virtualMessage.Data.DateTime < currentSlider)
          index += divider;
        else
          index -= divider;
      }

      // Pulls an index that has run past the end back inside the list before the neighbour
      // comparison reads it.
      if (index >= manager.NumOfMessages)
        index = manager.NumOfMessages - 2;

      if (manager.NumOfMessages > 0)
      {
        virtualMessage = manager.MessageList[index];
        if (currentSlider < virtualMessage.Data.DateTime)
        {
          if (currentSlider - manager.MessageList[index - 1].Data.DateTime < virtualMessage.Data.DateTime - currentSlider)
            virtualMessage = manager.MessageList[index - 1];
        }
        else if (virtualMessage.Data.DateTime < currentSlider &&
                 manager.MessageList[index + 1].Data.DateTime - currentSlider < currentSlider - manager.MessageList[index].Data.DateTime)
          virtualMessage = manager.MessageList[index + 1];

        // The selection is left alone when the selected message already has the slider's exact
        // time. If the nearest message is already selected, the slider snaps to that message's
        // time instead of moving the selection.
        if ((logMessagesView.SelectedItem == null || ((VirtualMessage)logMessagesView.SelectedItem).Data.DateTime != currentSlider) && virtualMessage.Index >= 0)
        {
          if (logMessagesView.SelectedIndex == virtualMessage.Index)
            tmTimeLine.SliderCurrent = virtualMessage.Data.DateTime;
          else
            SafeMoveCurrentToPosition(virtualMessage.Index);

          if (allowScroll)
          {
            Helpers.ScrollIntoView(logMessagesView, logMessagesView.SelectedIndex);
          }
        }
      }
      else if (tmTimeLine.SliderCurrent != tmTimeLine.SliderStart)
      {
        tmTimeLine.SliderCurrent = tmTimeLine.SliderStart;
      }
    }

    private void tm_SuspendRefresh(object sender, SuspendRefreshEventArgs e)
    {
      // Refreshes are held back while a timeline slider is dragged. The flag tells the view model
      // whether the slider moved was one other than the current-position slider.
      vm.SuspendRefresh(e.SliderThatMoved != SliderEnum.Current);
    }

    private void tm_ResumeRefresh(object sender, EventArgs e)
    {
      vm.ResumeRefresh();
    }

    private void tm_LogFileClicked(object sender, LogFileEventArgs e)
    {
      EditFilters(e.LogFiles);
    }

    internal void SetProgress(double progress)
    {
      // Unlike SetProgressBar, this uses Invoke, so the caller waits until the progress bar has
      // been updated.
      Dispatcher.Invoke(new Action(() => { this.pgProgress.Value = progress; }));
    }

    private void tm_CancelAutoRefresh(object sender, EventArgs e)
    {
      // The checkbox is two-way bound to the AutoRefresh setting, so unchecking it also switches
      // that setting off.
      autoRefreshCheckBox.IsChecked = false;
    }

    internal void UpdateTimeline()
    {
      // The time window is computed before the split files are updated from it.
      tmTimeLine.ComputeTimeWindow();
      tmTimeLine.SplitFilesChanged();
    }

    /// <summary>
    /// Opens the button's context menu below it and moves focus to its input: the time box for the
    /// "at" dropdown, the period value for the other. SetAtCmdExecuted also calls it, with null
    /// event arguments.
    /// </summary>
    private void btTimelineDropDown_Click(object sender, RoutedEventArgs e)
    {
      ((Button)sender).ContextMenu.IsEnabled = true;
      ((Button)sender).ContextMenu.PlacementTarget = (Button)sender;
      ((Button)sender).ContextMenu.Placement = PlacementMode.Bottom;
      ((Button)sender).ContextMenu.IsOpen = true;

      if (((Button)sender).Name == "btTimelineAtDropDown")
      {
        tbTime.SelectAll();
        FocusManager.SetFocusedElement((Button)sender, tbTime);
      }
      else
      {
        tbLastPeriodValue.SelectAll();
        FocusManager.SetFocusedElement((Button)sender, tbLastPeriodValue);
      }
    }

    private void ContexMenu_Click(object sender, RoutedEventArgs e)
    {
      //Prevent context menus in toolbar to close their context when clicked
      var item = (MenuItem)((ContextMenu)sender).ItemContainerGenerator.ContainerFromIndex(0);
      // Only the first item, the one that holds the input fields, is made to stay open on click.
      item.StaysOpenOnClick = true;
    }

    /// <summary>
    /// Limits the box to 5 digits, counting typed text as replacing the selection. Text.Length
    /// minus SelectedText.Length is what remains. For example, "12345" with "23" selected leaves 3,
    /// so typing is allowed. Any non-digit character rejects the input.
    /// </summary>
    private void NumericTextBox_Input(object sender, TextCompositionEventArgs e)
    {
      var tb = (TextBox)sender;

      if (tb.Text.Length - tb.SelectedText.Length >= 5)
      {
        e.Handled = true;
        return;
      }

      if (e.Text.Any(c => !char.IsDigit(c)))
      {
        e.Handled = true;
      }
    }

    /// <summary>
    /// 12 characters fit a time in "HH:mm:ss.fff" form, the form ContexMenuAt_Opened fills in.
    /// Input is rejected only when it contains no digit, colon or dot at all.
    /// </summary>
    private void TimeTextBox_Input(object sender, TextCompositionEventArgs e)
    {
      var tb = (TextBox)sender;

      if (tb.Text.Length - tb.SelectedText.Length >= 12)
      {
        e.Handled = true;
        return;
      }

      if (!e.Text.Any(c => char.IsDigit(c) || c == ':' || c == '.'))
      {
        e.Handled = true;
      }
    }

    private void ContexMenuAt_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Enter applies the "at" position on the timeline and closes the menu, like the OK button.
      if (e.Key == Key.Return)
      {
        tmTimeLine.SetAtPosition();
        ((ContextMenu)sender).IsOpen = false;
      }
    }

    private void ContexMenuLast_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Enter applies the last-period range and closes the menu, like the OK button.
      if (e.Key == Key.Return)
      {
        tmTimeLine.SetLastPeriodRange();
        ((ContextMenu)sender).IsOpen = false;
      }
    }

    /// <summary>
    /// AtPosition is updated only when the time box also parses. dateChanged tells
    /// dpDate_CalendarClosed to move focus to the time box.
    /// </summary>
    private void dpDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
      if (dpDate.SelectedDate.HasValue && TimeSpan.TryParse(tbTime.Text, out var ts))
        tmTimeLine.AtPosition = dpDate.SelectedDate.Value.Add(ts);
      dateChanged = true;
    }

    /// <summary>
    /// Without a date nothing is updated. A valid time sets AtPosition and hides the error border;
    /// an invalid one shows a 1-pixel border as the only feedback.
    /// </summary>
    private void tbTime_TextChanged(object sender, TextChangedEventArgs e)
    {
      if (dpDate.SelectedDate == null)
        return;

      if (TimeSpan.TryParse(tbTime.Text, out var ts))
      {
        tmTimeLine.AtPosition = dpDate.SelectedDate.Value.Add(ts);
        tbTimeIsValid.BorderThickness = new Thickness(0);
      }
      else
      {
        tbTimeIsValid.BorderThickness = new Thickness(1);
      }
    }

    private void tbTime_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      // Marks the focus change as handled when the text does not parse as a TimeSpan.
      if (!TimeSpan.TryParse(tbTime.Text, out _))
        e.Handled = true;
    }

    private void dpDate_CalendarClosed(object sender, RoutedEventArgs e)
    {
      if (dateChanged)
      {
        tbTime.SelectAll();
        FocusManager.SetFocusedElement(btTimelineAtDropDown, tbTime);
        tbTime.Focus();
        dateChanged = false;
      }
    }

    /// <summary>
    /// Zooms around the centre of the visible timeline. The first point is that centre in content
    /// coordinates, the scroll offset plus half the visible width; the second is the centre within
    /// the viewport. Changes are ignored while the slider is disabled.
    /// </summary>
    private void slZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      if (!slZoom.IsEnabled)
        return;

      tmTimeLine.Zoom(new Point(tmTimeLine.timelineHorizontalScroll.HorizontalOffset + tmTimeLine.timelineVisibleWidth / 2, 0), new Point(tmTimeLine.timelineVisibleWidth / 2, 0), 0);
    }

    /// <summary>
    /// Set when the date picker's date changes, and cleared once the calendar closes and focus has
    /// moved to the time box.
    /// </summary>
    private bool dateChanged = false;

    private void btTimelineAtDropDown_ButtonOKClick(object sender, RoutedEventArgs e)
    {
      // Runs the same logic as Ctrl+Shift+P. A valid date and time apply the position; otherwise
      // the dropdown is opened again for input.
      SetAtCmdExecuted(null, null);

      if (btTimelineAtDropDown.ContextMenu != null)
        btTimelineAtDropDown.ContextMenu.IsOpen = false;

      logMessagesView.Focus();
    }

    private void btTimelineLastDropDown_ButtonOKClick(object sender, RoutedEventArgs e)
    {
      tmTimeLine.SetLastPeriodRange();

      if (btTimelineLastDropDown.ContextMenu != null)
        btTimelineLastDropDown.ContextMenu.IsOpen = false;

      logMessagesView.Focus();
    }

    private void ContexMenuLast_Opened(object sender, RoutedEventArgs e)
    {
      // Puts focus in the period value and removes the rectangle elements from the menu item's
      // Grid.
      tbLastPeriodValue.Focus();
      RemoveMenuItemSidePanel(spTimelineLast);
    }

    private void ContexMenuAt_Opened(object sender, RoutedEventArgs e)
    {
      // Prefills the time part of the last file end, 12 characters long, which matches the
      // TimeTextBox limit.
      tbTime.Text = tmTimeLine.Dates.LastFileEnd.ToString("HH:mm:ss.fff");
      tbTime.Focus();
      RemoveMenuItemSidePanel(spTimelineAt);
    }

    /// <summary>
    /// Climbs exactly seven visual parents from the panel and expects a Grid there; the cast throws
    /// if the menu item's template nests differently. The Rectangle children are collected first
    /// and removed afterwards, because a UIElementCollection cannot be changed while it is
    /// enumerated.
    /// </summary>
    private void RemoveMenuItemSidePanel(StackPanel sp)
    {
      DependencyObject parent = sp;
      for (var i = 0; i < 7; i++)
        parent = VisualTreeHelper.GetParent(parent);
      var children = ((Grid)parent).Children;

      var rectList = new List<UIElement>();
      foreach (var element in children)
        if (element is System.Windows.Shapes.Rectangle)
          rectList.Add((UIElement)element);

      foreach (var element in rectList)
      {
        if (element is System.Windows.Shapes.Rectangle)
          children.Remove(element);
      }
      rectList.Clear();
    }

    /// <summary>
    /// Each menu item and its checkbox share one two-way binding to the same setting, so toggling
    /// either updates the other through LogViewerSettings. A second set of one-way bindings feeds
    /// the same period and offset settings into the timeline's dependency properties. The zoom
    /// slider's value, minimum and maximum follow the timeline's unit sizes through
    /// UnitSizeToZoomConverter. The date picker follows the date of the last file end.
    /// </summary>
    private void SetupUiBinding()
    {
      var bindingAutoRefresh = new Binding("AutoRefresh")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      MenuAutoRefresh.SetBinding(MenuItem.IsCheckedProperty, bindingAutoRefresh);
      autoRefreshCheckBox.SetBinding(ToggleButton.IsCheckedProperty, bindingAutoRefresh);

      //bind auto refresh and autoscroll menus and checkbox
      MenuAutoScroll.SetBinding(IsEnabledProperty, bindingAutoRefresh);
      autoScrollCheckBox.SetBinding(IsEnabledProperty, bindingAutoRefresh);
      var bindingAutoScroll = new Binding("AutoScroll")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      MenuAutoScroll.SetBinding(MenuItem.IsCheckedProperty, bindingAutoScroll);
      autoScrollCheckBox.SetBinding(ToggleButton.IsCheckedProperty, bindingAutoScroll);

      //bind AlwaysOnTop
      var bindingAlwaysOnTop = new Binding("AlwaysOnTop")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      MenuAlwaysOnTop.SetBinding(MenuItem.IsCheckedProperty, bindingAlwaysOnTop);
      alwaysOnTopCheckBox.SetBinding(ToggleButton.IsCheckedProperty, bindingAlwaysOnTop);

      //bind EnableHighLightFiltersn
      var bindingHighLight = new Binding("EnableHighLightFilters")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      MenuEnableHighLightFilters.SetBinding(MenuItem.IsCheckedProperty, bindingHighLight);
      enableHighLightFiltersCheckBox.SetBinding(ToggleButton.IsCheckedProperty, bindingHighLight);

      //bind SplitfFiles
      var bindingSplitFiles = new Binding("SplitFiles")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      SplitFiles.SetBinding(MenuItem.IsCheckedProperty, bindingSplitFiles);
      cxSplitFiles.SetBinding(ToggleButton.IsCheckedProperty, bindingSplitFiles);

      //bind AutoMove
      var bindingAutoMove = new Binding("AutoMove")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      AutoMove.SetBinding(MenuItem.IsCheckedProperty, bindingAutoMove);
      cxAutomMove.SetBinding(ToggleButton.IsCheckedProperty, bindingAutoMove);
      // AutoMove also reaches the timeline, so the timeline and its two toggles stay in step.
      tmTimeLine.SetBinding(TimeLine.AutoMoveProperty, bindingAutoMove);

      //timeline behaviour
      var bindingLast = new Binding("LastPeriod")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      cbLastPeriod.ItemsSource = Helpers.timeList;
      // The index is set before the binding is attached. The binding then pushes the stored
      // setting into SelectedItem.
      cbLastPeriod.SelectedIndex = 1;
      cbLastPeriod.SetBinding(Selector.SelectedItemProperty, bindingLast);

      var bindingLastPV = new Binding("LastPeriodValue")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      tbLastPeriodValue.SetBinding(TextBox.TextProperty, bindingLastPV);

      var bindingOffsetForward = new Binding("OffsetForward")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      cbOffsetForward.ItemsSource = Helpers.timeList;
      cbOffsetForward.SelectedIndex = 1;
      cbOffsetForward.SetBinding(Selector.SelectedItemProperty, bindingOffsetForward);

      var bindingOffsetForwardValue = new Binding("OffsetForwardValue")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      tbOffsetForwardValue.SetBinding(TextBox.TextProperty, bindingOffsetForwardValue);

      var bindingOffsetBackward = new Binding("OffsetBackward")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      cbOffsetBackward.ItemsSource = Helpers.timeList;
      cbOffsetBackward.SelectedIndex = 1;
      cbOffsetBackward.SetBinding(Selector.SelectedItemProperty, bindingOffsetBackward);

      var bindingOffsetBackwardValue = new Binding("OffsetBackwardValue")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
      };
      tbOffsetBackwardValue.SetBinding(TextBox.TextProperty, bindingOffsetBackwardValue);

      var bindingLastPeriod = new Binding("LastPeriod")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.OneWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = false,
        NotifyOnTargetUpdated = true,
      };
      tmTimeLine.SetBinding(TimeLine.LastPeriodProperty, bindingLastPeriod);

      var bindingLastPeriodValue = new Binding("LastPeriodValue")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.OneWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = false,
        NotifyOnTargetUpdated = true,
      };
      tmTimeLine.SetBinding(TimeLine.LastPeriodValueProperty, bindingLastPeriodValue);

      var bindingOffsetForward2 = new Binding("OffsetForward")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.OneWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = false,
        NotifyOnTargetUpdated = true,
      };
      tmTimeLine.SetBinding(TimeLine.OffsetForwardProperty, bindingOffsetForward2);

      var bindingOffsetForwardValue2 = new Binding("OffsetForwardValue")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.OneWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = false,
        NotifyOnTargetUpdated = true,
      };
      tmTimeLine.SetBinding(TimeLine.OffsetForwardValueProperty, bindingOffsetForwardValue2);

      var bindingOffsetBackward2 = new Binding("OffsetBackward")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.OneWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = false,
        NotifyOnTargetUpdated = true,
      };
      tmTimeLine.SetBinding(TimeLine.OffsetBackwardProperty, bindingOffsetBackward2);

      var bindingOffsetBackwardValue2 = new Binding("OffsetBackwardValue")
      {
        Source = vm.LogViewerSettings,
        Mode = BindingMode.OneWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = false,
        NotifyOnTargetUpdated = true,
      };
      tmTimeLine.SetBinding(TimeLine.OffsetBackwardValueProperty, bindingOffsetBackwardValue2);

      var bindingZoom = new Binding("UnitSize")
      {
        Source = tmTimeLine,
        Mode = BindingMode.TwoWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = true,
        NotifyOnTargetUpdated = true,
        Converter = new UnitSizeToZoomConverter()
      };
      // Two-way: dragging the slider writes UnitSize back through the converter, and zooming on
      // the timeline moves the slider.
      slZoom.SetBinding(RangeBase.ValueProperty, bindingZoom);

      var bindingMinZoom = new Binding("MinUnitSize")
      {
        Source = tmTimeLine,
        Mode = BindingMode.OneWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = false,
        NotifyOnTargetUpdated = true,
        Converter = new UnitSizeToZoomConverter()
      };
      slZoom.SetBinding(RangeBase.MinimumProperty, bindingMinZoom);

      var bindingMaxZoom = new Binding("MaxUnitSize")
      {
        Source = tmTimeLine,
        Mode = BindingMode.OneWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = false,
        NotifyOnTargetUpdated = true,
        Converter = new UnitSizeToZoomConverter()
      };
      slZoom.SetBinding(RangeBase.MaximumProperty, bindingMaxZoom);

      var bindingDate = new Binding("LastFileEnd")
      {
        Source = tmTimeLine.Dates,
        Mode = BindingMode.OneWay,
        BindsDirectlyToSource = true,
        NotifyOnSourceUpdated = false,
        NotifyOnTargetUpdated = true,
        Converter = new DateTimeToDateConverter()
      };
      dpDate.SetBinding(DatePicker.SelectedDateProperty, bindingDate);
    }

    /// <summary>
    /// Bindings on the window work wherever focus is. Save, Copy, SelectAll, Properties and
    /// AutoSize are bound on logMessagesView, so their keys act only while the message list has
    /// focus. Delete uses one KeyBinding to Close on both file lists, but each list has its own
    /// CommandBinding: the file list closes files, while the timeline list only removes them from
    /// the timeline.
    /// </summary>
    private void SetInputGestures()
    {
      var openGesture = new KeyGesture(Key.O, ModifierKeys.Control, "Ctrl+O");
      InputBindings.Add(new KeyBinding(ApplicationCommands.Open, openGesture));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, OpenCmdExecuted, OpenCmdCanExecute));

      var lastRangeGesture = new KeyGesture(Key.L, ModifierKeys.Control | ModifierKeys.Shift, "Ctrl+Shift+L");
      InputBindings.Add(new KeyBinding(AppCommands.SetLastRangeCmd, lastRangeGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.SetLastRangeCmd, SetLastRangeCmdExecuted, SetLastRAngeCmdCanExecute));

      var atGesture = new KeyGesture(Key.P, ModifierKeys.Control | ModifierKeys.Shift, "Ctrl+Shift+P");
      InputBindings.Add(new KeyBinding(AppCommands.SetAtCmd, atGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.SetAtCmd, SetAtCmdExecuted, SetAtCmdCanExecute));

      var entireGesture = new KeyGesture(Key.A, ModifierKeys.Control | ModifierKeys.Shift, "Ctrl+Shift+A");
      InputBindings.Add(new KeyBinding(AppCommands.SetEntireRangeCmd, entireGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.SetEntireRangeCmd, SetEntireCmdExecuted, SetEntireCmdCanExecute));

      var fromNowGesture = new KeyGesture(Key.N, ModifierKeys.Control | ModifierKeys.Shift, "Ctrl+Shift+N");
      InputBindings.Add(new KeyBinding(AppCommands.SetFromNowCmd, fromNowGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.SetFromNowCmd, SetFromNowCmdExecuted, SetFromNowCmdCanExecute));

      // Open online has no key gesture and is reached only through the command.
      CommandBindings.Add(new CommandBinding(AppCommands.OpenOnline, OpenOnlineCmdExecuted, OpenOnlineCmdCanExecute));

      var saveGesture = new KeyGesture(Key.S, ModifierKeys.Control, "Ctrl+S");
      logMessagesView.InputBindings.Add(new KeyBinding(ApplicationCommands.Save, saveGesture));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, SaveCmdExecuted, SaveCmdCanExecute));

      CommandBindings.Add(new CommandBinding(AppCommands.SaveAll, SaveAllCmdExecuted, SaveAllCmdCanExecute));

      var copyGesture = new KeyGesture(Key.C, ModifierKeys.Control, "Ctrl+C");
      logMessagesView.InputBindings.Add(new KeyBinding(ApplicationCommands.Copy, copyGesture));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, CopyCmdExecuted, CopyCmdCanExecute));

      // Ctrl+A on the message list selects all rows, while Ctrl+Shift+A on the window sets the
      // entire time range.
      var selectAllGesture = new KeyGesture(Key.A, ModifierKeys.Control);
      logMessagesView.InputBindings.Add(new KeyBinding(ApplicationCommands.SelectAll, selectAllGesture));
      logMessagesView.CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, SelectAllCmdExecuted, SelectAllCmdCanExecute));

      var deleteGesture = new KeyGesture(Key.Delete, ModifierKeys.None, "Del");
      var deleteBinding = new KeyBinding(ApplicationCommands.Close, deleteGesture);
      logFilesView.InputBindings.Add(deleteBinding);
      tmTimeLine.logFilesView2.InputBindings.Add(deleteBinding);
      logFilesView.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, CloseCmdExecuted, CloseCmdCanExecute));
      tmTimeLine.logFilesView2.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, RemoveCmdExecuted, RemoveCmdCanExecute));

      var findGesture = new KeyGesture(Key.F, ModifierKeys.Control, "Ctrl+F");
      InputBindings.Add(new KeyBinding(ApplicationCommands.Find, findGesture));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Find, FindCmdExecuted, FindCmdCanExecute));

      var findNextGesture = new KeyGesture(Key.F3, ModifierKeys.None, "F3");
      InputBindings.Add(new KeyBinding(AppCommands.FindNextCmd, findNextGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.FindNextCmd, FindNextCmdExecuted, FindNextCmdCanExecute));

      var findPrevGesture = new KeyGesture(Key.F3, ModifierKeys.Shift, "Shift+F3");
      InputBindings.Add(new KeyBinding(AppCommands.FindPrevCmd, findPrevGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.FindPrevCmd, FindPrevCmdExecuted, FindPrevCmdCanExecute));

      var filtersGesture = new KeyGesture(Key.I, ModifierKeys.Control, "Ctrl+I");
      InputBindings.Add(new KeyBinding(AppCommands.FiltersCmd, filtersGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.FiltersCmd, FilterCmdExecuted, FilterCmdCanExecute));

      var deleteFiltersGesture = new KeyGesture(Key.D, ModifierKeys.Control, "Ctrl+D");
      InputBindings.Add(new KeyBinding(AppCommands.DeleteFiltersCmd, deleteFiltersGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.DeleteFiltersCmd, DeleteFilterCmdExecuted, DeleteFilterCmdCanExecute));

      var highLightGesture = new KeyGesture(Key.H, ModifierKeys.Control, "Ctrl+H");
      InputBindings.Add(new KeyBinding(AppCommands.HighLightFiltersCmd, highLightGesture));
      // No CanExecute handler is given, so editing highlight filters is always available.
      CommandBindings.Add(new CommandBinding(AppCommands.HighLightFiltersCmd, HighLightFilterCmdExecuted));

      var propertiesGesture = new KeyGesture(Key.Return, ModifierKeys.Control, "Ctrl+Enter");
      logMessagesView.InputBindings.Add(new KeyBinding(ApplicationCommands.Properties, propertiesGesture));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Properties, PropertiesCmdExecuted, PropertiesCmdCanExecute));

      var refreshGesture = new KeyGesture(Key.F5, ModifierKeys.None, "F5");
      InputBindings.Add(new KeyBinding(NavigationCommands.Refresh, refreshGesture));
      CommandBindings.Add(new CommandBinding(NavigationCommands.Refresh, RefreshCmdExecuted, RefreshCmdCanExecute));

      var helpGesture = new KeyGesture(Key.F1, ModifierKeys.None, "F1");
      InputBindings.Add(new KeyBinding(ApplicationCommands.Help, helpGesture));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, AboutCmdExecuted, AboutCmdCanExecute));

      var autoSizeGesture = new KeyGesture(Key.Add, ModifierKeys.Control, "Ctrl+Add");
      logMessagesView.InputBindings.Add(new KeyBinding(AppCommands.AutoSizeMessageViewCmd, autoSizeGesture));
      logMessagesView.CommandBindings.Add(new CommandBinding(AppCommands.AutoSizeMessageViewCmd, AutoSizeMessageViewCmdExecuted, AutoSizeMessageViewCmdCanExecute));

      var bookmarkGesture = new KeyGesture(Key.F9, ModifierKeys.None, "F9");
      InputBindings.Add(new KeyBinding(AppCommands.BookmarkCmd, bookmarkGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.BookmarkCmd, BookmarkCmdExecuted, BookmarkCmdCanExecute));

      var deleteBookmarksGesture = new KeyGesture(Key.F10, ModifierKeys.None, "F10");
      InputBindings.Add(new KeyBinding(AppCommands.DeleteBookmarksCmd, deleteBookmarksGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.DeleteBookmarksCmd, DeleteBookmarksCmdExecuted, DeleteBookmarksCmdCanExecute));

      var nextBookmarkGesture = new KeyGesture(Key.F2, ModifierKeys.None, "F2");
      InputBindings.Add(new KeyBinding(AppCommands.FindNextBookmarkCmd, nextBookmarkGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.FindNextBookmarkCmd, FindNextBookmarkCmdExecuted, FindNextBookmarkCmdCanExecuted));

      var prevBookmarkGesture = new KeyGesture(Key.F2, ModifierKeys.Shift, "Shift+F2");
      InputBindings.Add(new KeyBinding(AppCommands.FindPrevBookmarkCmd, prevBookmarkGesture));
      CommandBindings.Add(new CommandBinding(AppCommands.FindPrevBookmarkCmd, FindPrevBookmarkCmdExecuted, FindPrevBookmarkCmdCanExecuted));
    }

    #region Bookmarks commands

    /// <summary>
    /// The wait cursor overrides every element for the length of the synchronous bookmark search,
    /// and null gives control back to each element's own cursor.
    /// </summary>
    private void FindNextBookmarkCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      Mouse.OverrideCursor = Cursors.Wait;

      vm.SearchImpl.FindBookmark(SearchDirection.Forward);

      Mouse.OverrideCursor = null;
    }

    private void FindNextBookmarkCmdCanExecuted(object target, CanExecuteRoutedEventArgs e)
    {
      // Available only when the list has rows and at least one bookmark.
      e.CanExecute = !messagesCollectionView.IsEmpty && messagesCollectionView.CurrentPosition >= -1 &&
                     ((VirtualMessageList)logMessagesView.Items.SourceCollection).BookmarksCount > 0;
    }

    private void FindPrevBookmarkCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      Mouse.OverrideCursor = Cursors.Wait;

      vm.SearchImpl.FindBookmark(SearchDirection.Backward);

      Mouse.OverrideCursor = null;
    }

    private void FindPrevBookmarkCmdCanExecuted(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = !messagesCollectionView.IsEmpty && messagesCollectionView.CurrentPosition >= -1 &&
                     ((VirtualMessageList)logMessagesView.Items.SourceCollection).BookmarksCount > 0;
    }
    #endregion

    #region Commands

    /// <summary>
    /// Assigning the rendered width first makes the following NaN a real change of value. That
    /// makes the GridView auto-size each column again to its currently realized content.
    /// </summary>
    private void AutoSizeMessageViewCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      foreach (var gridViewColumn in messagesGridView.Columns)
      {
        gridViewColumn.Width = gridViewColumn.ActualWidth;
        gridViewColumn.Width = double.NaN;
      }
    }

    private void AutoSizeMessageViewCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = vm.LogManager.MessageList.Count > 0;
    }

    private void SetLastRangeCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      tmTimeLine.SetLastPeriodRange();
    }

    private void SetLastRAngeCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = tmTimeLine.SourceFiles.Count > 0;
    }

    /// <summary>
    /// A valid date and time apply the position directly. Otherwise the "at" dropdown opens so the
    /// user can enter them.
    /// </summary>
    private void SetAtCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      if (dpDate.SelectedDate != null && TimeSpan.TryParse(tbTime.Text, out var ts))
        tmTimeLine.SetAtPosition();
      else
        btTimelineDropDown_Click(btTimelineAtDropDown, null);
    }

    private void SetAtCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = tmTimeLine.SourceFiles.Count > 0;
    }

    private void SetFromNowCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      tmTimeLine.SetFromNowRange();
    }

    private void SetFromNowCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // Starting a range from now only applies to online files.
      e.CanExecute = tmTimeLine.Online && tmTimeLine.SourceFiles.Count > 0;
    }

    private void SetEntireCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      tmTimeLine.SetEntireRange();
    }

    private void SetEntireCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = tmTimeLine.SourceFiles.Count > 0;
    }

    private void OpenCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      OpenOffline();
    }

    private void OpenCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = true;
    }

    private void OpenOnlineCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      OpenOnline();
    }

    private void OpenOnlineCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = true;
    }

    private void SaveCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      Save();
    }

    private void SaveCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = !messagesCollectionView.IsEmpty && messagesCollectionView.CurrentPosition >= -1;
    }

    private void SaveAllCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      SaveAll();
    }

    private void SaveAllCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = !messagesCollectionView.IsEmpty;
    }

    private void BookmarkCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      ToggleBookmark();
    }

    private void BookmarkCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = !messagesCollectionView.IsEmpty && messagesCollectionView.CurrentPosition >= -1;
    }

    private void DeleteBookmarksCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      DeleteBookmarks();
    }

    private void DeleteBookmarksCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = !messagesCollectionView.IsEmpty && messagesCollectionView.CurrentPosition >= -1 &&
                     ((VirtualMessageList)logMessagesView.Items.SourceCollection).BookmarksCount > 0;
    }

    private void CopyCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      Copy();
    }

    private void CopyCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = !messagesCollectionView.IsEmpty && messagesCollectionView.CurrentPosition >= -1;
    }

    private void SelectAllCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      logMessagesView.SelectAll();
    }

    private void SelectAllCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = true;
    }

    private void FindCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      Find();
    }

    private void FindCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      // Find depends on the reader's message count, not on the filtered list.
      e.CanExecute = vm.LogManager.LogFileReader.NumOfMessages > 0;
    }

    /// <summary>
    /// With no pattern yet, F3 opens the find dialog instead of searching. The event is marked
    /// handled in both cases.
    /// </summary>
    private void FindNextCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      if (string.IsNullOrEmpty(vm.SearchImpl.Pattern))
      {
        Find();
      }
      else
      {
        vm.SearchImpl.FindNext();
      }
    }

    private void FindNextCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = vm.SearchImpl.CanFind;
    }

    private void FindPrevCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      if (string.IsNullOrEmpty(vm.SearchImpl.Pattern))
      {
        Find();
      }
      else
      {
        vm.SearchImpl.FindPrev();
      }
    }

    private void FindPrevCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = vm.SearchImpl.CanFind;
    }

    private void FilterCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      Filters();
    }

    private void DeleteFilterCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      DeleteFilters();
    }

    private void DeleteFilterCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = logFilesView.SelectedItems.Count > 0 || tmTimeLine.HasSelectedVirtualLogFiles();
    }

    private void FilterCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = logFilesView.SelectedItems.Count > 0 || tmTimeLine.HasSelectedVirtualLogFiles();
    }

    private void HighLightFilterCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      EditHighLightFilters(highLightFilters);
    }

    private void PropertiesCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      LogMessageProperties();
    }

    private void PropertiesCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = !messagesCollectionView.IsEmpty && messagesCollectionView.CurrentPosition >= -1;
    }

    /// <summary>
    /// A manual refresh is allowed only while auto refresh is off. It refreshes the manager once
    /// and updates the timeline.
    /// </summary>
    private void RefreshCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      if (autoRefreshCheckBox.IsChecked.HasValue && !autoRefreshCheckBox.IsChecked.Value)
      {
        logMessagesView.Focus();
        vm.LogManager.SetAutoRefresh(false);
        vm.TimelineInteraction.UpdateTimelineDueRefresh(true);
      }
    }

    private void RefreshCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = autoRefreshCheckBox.IsChecked != null && !autoRefreshCheckBox.IsChecked.Value;
    }

    private void AboutCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      About();
    }

    private void AboutCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = true;
    }

    private void PropertiesMouseExecuted(object target, ExecutedRoutedEventArgs e)
    {
      LogMessageProperties();
    }

    private void PropertiesMouseCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = true;
    }

    private void CloseCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      CloseFiles();
    }

    private void RemoveCmdExecuted(object target, ExecutedRoutedEventArgs e)
    {
      RemoveFromTimeline();
    }

    /// <summary>
    /// Delete closes files only on the second tab and with a file selected.
    /// </summary>
    private void CloseCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = tabControl1.SelectedIndex == 1 && logFilesView.SelectedIndex != -1;
    }

    private void RemoveCmdCanExecute(object target, CanExecuteRoutedEventArgs e)
    {
      // The same Delete key on the first tab removes timeline entries instead.
      e.CanExecute = tabControl1.SelectedIndex == 0 && tmTimeLine.logFilesView2.SelectedIndex != -1;
    }
    #endregion

    private void MainWindowDrop(object sender, DragEventArgs e)
    {
      // Only file-drop data is accepted, and its paths arrive as a string array that is passed to
      // the view model.
      var dataObject = e.Data;
      if (!dataObject.GetDataPresent(DataFormats.FileDrop))
        return;

      var files = dataObject.GetData(DataFormats.FileDrop) as string[];
      vm.AcceptDrop(files);
    }

    /// <summary>
    /// Builds one checkable item for every header, hidden ones included, checked according to
    /// visibility. Checking or unchecking an item changes the header's visibility and rebuilds the
    /// columns. A final "Reset columns" item restores the default order and widths.
    /// </summary>
    private ContextMenu SetHeaderContextMenu()
    {
      // Set style
      var menuItemHeaderTemplate = TryFindResource("MenuItemHeaderTemplate") as DataTemplate;
      var cm = new ContextMenu();
      // Generate menu item for each visible header
      foreach (var item in logHeaders)
      {
        var mi = new MenuItem
        {
          Header = item,
          IsCheckable = true,
          IsChecked = item.IsVisible,
        };
        mi.Unchecked += HeaderContextMenuItemUnchecked;
        mi.Checked += HeaderContextMenuItemChecked;
        mi.HeaderTemplate = menuItemHeaderTemplate;
        cm.Items.Add(mi);
      }
      // Generate Recover Columns
      cm.Items.Add(new Separator());
      var mi2 = new MenuItem
      {
        Header = "Reset columns",
        ToolTip = "Reset default order and width of columns",
        IsCheckable = false,
      };
      mi2.Click += (a, b) =>
      {
        logHeaders.SetDefaultColumnHeader();
        SetListViewHeader();
      };
      cm.Items.Add(mi2);
      return cm;
    }

    private void HeaderContextMenuItemUnchecked(object sender, RoutedEventArgs e)
    {
      // SetListViewHeader also recreates this context menu, so the check marks stay in step with
      // the columns.
      if (sender is MenuItem mi && mi.Header is LogHeader header)
        header.IsVisible = false;
      SetListViewHeader();
    }

    private void HeaderContextMenuItemChecked(object sender, RoutedEventArgs e)
    {
      if (sender is MenuItem mi && mi.Header is LogHeader header)
        header.IsVisible = true;
      SetListViewHeader();
    }

    private void MenuExitClick(object sender, RoutedEventArgs e)
    {
      // Ends the whole application, not just this window.
      Application.Current.Shutdown();
    }

    private void MenuSettingsClick(object sender, RoutedEventArgs e)
    {
      ViewSettings();
    }

    private void MenuAboutClick(object sender, RoutedEventArgs e)
    {
      About();
    }

    private void MenuUsageClick(object sender, RoutedEventArgs e)
    {
      // The usage dialog is modal and blocks this window until it closes.
      var usage = new Usage(this);
      usage.ShowDialog();
    }

    private void UpdateLogHeaderWidth()
    {
      //make sure change is calculated by reset Binding
      textBindingLst.Clear();

      // Copies each rendered column width back into its header. Hidden columns keep their stored
      // width. Convert.ToUInt32 rounds halves to even, so 120.5 becomes 120 and 121.5 becomes 122.
      var columns = messagesGridView.Columns;
      foreach (var col in columns)
      {
        if (col.Header is LogHeader header)
        {
          header.Width = Convert.ToUInt32(col.ActualWidth);
        }
      }
    }

    public void ScrollSelectedMessageIntoView()
    {
      // Scrolls to the selected item, if there is one; this does not move the selection.
      logMessagesView.ScrollIntoView(logMessagesView.SelectedItem);
    }

    public void FocusOnMessagesView()
    {
      logMessagesView.Focus();
    }
  }

  // Converts a message severity into its icon (SeverityImageTemplate)
  public class SeverityIconConverter : IValueConverter
  {
    /// <summary>
    /// Only uint values yield an icon. Any other type, int included, gives null, and the cell stays
    /// empty.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      return value is uint severity ? SeverityIcons.GetIconImage(severity) : null;
    }

    /// <summary>
    /// Severity is shown only, never edited, so converting back is not supported.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
