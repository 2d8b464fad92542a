/*
 * Shows log files as a WPF timeline. On the left is a list of the checked files. On the right is
 * one horizontal row per file under a time axis, crossed by start, current and end slider lines
 * that select a time filter. GenerateTimeline rebuilds the rows from SourceFiles, and
 * ComputeTimeWindow pads the files' time span into the timeline range. UnitSize, in pixels per
 * hour, drives every conversion between time and pixels. Mouse, wheel and Ctrl-key handlers pan,
 * zoom and drag sliders. Slider changes flow through the dependency-property callbacks into
 * TimeFilterChanged, which mirrors them into Dates and raises TimeChanged.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Classes;
using Rendario.Infra.LogViewer.Interfaces;

namespace Rendario.Infra.LogViewer.Controls.Timeline
{
    public partial class TimeLine : UserControl, ITimelineInteraction
    {
        #region Event Classes

        /// <summary>
        /// Tells subscribers which slider started an interaction; SliderEnum.Unknown is passed when
        /// the interaction is a pan or a Ctrl press rather than a slider drag.
        /// </summary>
        public class SuspendRefreshEventArgs : EventArgs
        {
            public SuspendRefreshEventArgs(SliderEnum sliderThatMoved)
            {
                SliderThatMoved = sliderThatMoved;
            }

            public SliderEnum SliderThatMoved { get; private set; }
        }
        #endregion

        #region Fields

        /// <summary>
        /// Key under which the time-axis control is stored in the timelines dictionary, next to
        /// keys that are log file names; GenerateTimeline, the mouse handlers and the window
        /// callbacks all look the axis up through it.
        /// </summary>
        public static readonly string TimeAxis = "timelineTime";

        /// <summary>
        /// A value of 0 means the row height has not been measured yet; logFilesView2_LayoutUpdated
        /// measures it only while it is 0, and the change callback copies every new value into the
        /// grid drawer.
        /// </summary>
        public static readonly DependencyProperty LineHeightProperty =
            DependencyProperty.Register("LineHeight",
                                        typeof(Double),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(0d, OnLineHeightChanged));

        public static readonly DependencyProperty MinimumUnitWidthProperty =
            DependencyProperty.Register("MinimumUnitWidth",
                                        typeof(Double),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(20d, OnMinimumUnitWidthChanged));

        /// <summary>
        /// Pixels per hour of log time, the scale behind ConvertTimeToDistance and
        /// ConvertDistanceToTime; the default 5 is treated by ComputeUnitSizes as "never set" and
        /// replaced with NormalUnitSize.
        /// </summary>
        public static readonly DependencyProperty UnitSizeProperty =
            DependencyProperty.Register("UnitSize",
                                        typeof(double),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(5d, OnUnitSizeChanged));

        /// <summary>
        /// Lower bound for UnitSize, set to a tenth of NormalUnitSize by ComputeUnitSizes and
        /// TimeLine_SizeChanged, and enforced by the UnitSize setter and by Zoom.
        /// </summary>
        public static readonly DependencyProperty MinUnitSizeProperty =
            DependencyProperty.Register("MinUnitSize",
                                        typeof(double),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(0d));

        /// <summary>
        /// Upper bound for UnitSize, recomputed by ComputeUnitSizes from the length of the timeline
        /// so a longer range allows less zoom.
        /// </summary>
        public static readonly DependencyProperty MaxUnitSizeProperty =
            DependencyProperty.Register("MaxUnitSize",
                                        typeof(double),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(100d));

        /// <summary>
        /// Scale at which the whole timeline range fills the visible width; Ctrl+0, Ctrl+Home and
        /// the normal-zoom menu item jump back to it.
        /// </summary>
        public static readonly DependencyProperty NormalUnitSizeProperty =
            DependencyProperty.Register("NormalUnitSize",
                                        typeof(double),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(100d));

        /// <summary>
        /// Time that maps to pixel 0 of every row; all slider pixel positions are computed as
        /// ConvertTimeToDistance(value - StartDate).
        /// </summary>
        public static readonly DependencyProperty StartDateProperty =
            DependencyProperty.Register("StartDate",
                                        typeof(DateTime),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(DateTime.MinValue, OnStartDateChanged));

        public static readonly DependencyProperty EndDateProperty =
            DependencyProperty.Register("EndDate",
                                        typeof(DateTime),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(DateTime.MinValue, OnEndDateChanged));

        /// <summary>
        /// Pixel offset of the visible part of the rows, measured from StartDate; the setter rounds
        /// it to whole pixels and the callback pushes it to the grid, sliders, rows and frame.
        /// </summary>
        public static readonly DependencyProperty WindowStartProperty =
            DependencyProperty.Register("WindowStart",
                                        typeof(double),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(0d, OnWindowStartChanged));

        public static readonly DependencyProperty WindowEndProperty =
            DependencyProperty.Register("WindowEnd",
                                        typeof(double),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(0d, OnWindowEndChanged));

        /// <summary>
        /// Left bound of the time filter; setting it redraws the start slider and, unless
        /// updateSuspended is set, runs TimeFilterChanged.
        /// </summary>
        public static readonly DependencyProperty SliderStartProperty =
            DependencyProperty.Register("SliderStart",
                                        typeof(DateTime),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(DateTime.MinValue, OnSliderStartChanged));

        public static readonly DependencyProperty SliderEndProperty =
            DependencyProperty.Register("SliderEnd",
                                        typeof(DateTime),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(DateTime.MinValue, OnSliderEndChanged));

        public static readonly DependencyProperty SliderCurrentProperty =
            DependencyProperty.Register("SliderCurrent",
                                        typeof(DateTime),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(DateTime.MinValue, OnSliderCurrentChanged));

        /// <summary>
        /// LastPeriod and LastPeriodValue are passed together to Helpers.ParseDateTimeOffset by
        /// SetLastPeriodRange, as are the forward and backward offset pairs below by SetAtPosition.
        /// </summary>
        public static DependencyProperty LastPeriodProperty =
            DependencyProperty.Register("LastPeriod",
                                        typeof(String),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata("0"));

        public static DependencyProperty LastPeriodValueProperty =
            DependencyProperty.Register("LastPeriodValue",
                                        typeof(String),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata("0"));

        public static DependencyProperty OffsetForwardProperty =
            DependencyProperty.Register("OffsetForward",
                                        typeof(String),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata("0"));

        public static DependencyProperty OffsetForwardValueProperty =
            DependencyProperty.Register("OffsetForwardValue",
                                        typeof(String),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata("0"));

        public static DependencyProperty OffsetBackwardProperty =
            DependencyProperty.Register("OffsetBackward",
                                        typeof(String),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata("0"));

        public static DependencyProperty OffsetBackwardValueProperty =
           DependencyProperty.Register("OffsetBackwardValue",
                                       typeof(String),
                                       typeof(TimeLine),
                                       new UIPropertyMetadata("0"));

        /// <summary>
        /// Target time for SetAtPosition; DateTime.MinValue, the default, makes SetAtPosition do
        /// nothing.
        /// </summary>
        public static DependencyProperty AtPositionProperty =
            DependencyProperty.Register("AtPosition",
                                        typeof(DateTime),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(DateTime.MinValue));

        public static DependencyProperty AutoMoveProperty =
            DependencyProperty.Register("AutoMove",
                                        typeof(Boolean),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(false));

        /// <summary>
        /// Gates SetFromNowRange and disables the offline shortcut in TimeFilterChanged that
        /// reports a change without asking to update filters.
        /// </summary>
        public static DependencyProperty OnlineProperty =
            DependencyProperty.Register("Online",
                                        typeof(Boolean),
                                        typeof(TimeLine),
                                        new UIPropertyMetadata(false));

        /// <summary>
        /// True while the filter is the automatic full range. Any UnitSize change and any filter
        /// change raised with updateFilters set clear it, and GenerateTimeline restores the entire
        /// range when it was true before the rebuild.
        /// </summary>
        public bool DefaultTimeFilter { get; set; }
        /// <summary>
        /// Windows XP reports major version 5; the XP path uses plain row heights and background
        /// highlighting instead of border highlighting.
        /// </summary>
        bool IsWinXP { get { return Environment.OSVersion.Version.Major == 5; } }
        /// <summary>
        /// Timeline end from the last ComputeTimeWindow; OnSliderEndChanged cancels auto refresh
        /// whenever the end slider is moved before it.
        /// </summary>
        DateTime EndTimeline { get; set; }
        /// <summary>
        /// Maps each file name to its row control, plus the TimeAxis key to the axis control; every
        /// scale or window change is fanned out over all entries.
        /// </summary>
        public Dictionary<string, TimeLineControl> timelines = new Dictionary<string, TimeLineControl>();

        /// <summary>
        /// Files currently shown, in the order they were added; it is the list view's ItemsSource
        /// and GenerateTimeline diffs it against the checked files.
        /// </summary>
        readonly ObservableCollection<VirtualLogFile> sourceFiles = new ObservableCollection<VirtualLogFile>();
        /// <summary>
        /// Checked subset of the last SourceFiles assignment, kept as a deferred query so it
        /// reflects the IsChecked flags when GenerateTimeline enumerates it.
        /// </summary>
        IEnumerable<VirtualLogFile> files = new List<VirtualLogFile>();
        /// <summary>
        /// The full collection last assigned to SourceFiles; a file's index here, not in
        /// sourceFiles, is what AddFile passes to Helpers.PickBrush.
        /// </summary>
        ObservableCollection<VirtualLogFile> allfiles = new ObservableCollection<VirtualLogFile>();
        List<Color> colors = new List<Color>();
        /// <summary>
        /// Undo stack of (UnitSize, WindowStart) pairs, pushed before a grab pan, before the first
        /// wheel zoom of a Ctrl press and before a Ctrl drag zoom, and popped by
        /// MenuItem_UndoClick.
        /// </summary>
        HistoryStack historyStack = new HistoryStack();
        TimelineFileGrid grid = new TimelineFileGrid();

        /// <summary>
        /// Working copy of the scale: Zoom, SetEntireRange and FixZoomIfNecesarry change it and
        /// then push it through the UnitSize setter, and UpdateUnitSize(double) writes the clamped
        /// result back into it.
        /// </summary>
        double unitSize = 3;

        TimelineZoomer zoomer;
        /// <summary>
        /// Time span covered by 20 pixels at the current scale, handed to each file as its
        /// Granularity before its intervals are read.
        /// </summary>
        TimeSpan granularity;

        Canvas canvasGrid;
        Canvas canvasSliders;

        /// <summary>
        /// The width of the non-scrolled, fixed part of the Timeline, where the filenames are shown
        /// </summary>
        public double timelineVisibleWidth;

        /// <summary>
        /// Horizontal offset that AddFile applies as WindowStart; GenerateTimeline recomputes it
        /// when the timeline start moves earlier so the view stays on the same times.
        /// </summary>
        double wStart;

        CustomSlider sliderStart, sliderEnd, sliderCurrent;
        /// <summary>
        /// Slider currently being dragged, set by Slider_MouseDown and cleared by SliderMoved; null
        /// means no drag is in progress.
        /// </summary>
        CustomSlider moving;

        /// <summary>
        /// ctrl and shift track only the left keys. computeWindow starts false, so scroll changes
        /// do not update the window until Zoom, ZoomerEnd or FixZoomIfNecesarry set it. wheelFirst
        /// ensures one undo entry per Ctrl press. isShownEntire records whether the data fits the
        /// visible width.
        /// </summary>
        bool ctrl, shift, toolTipOpened,
             canDrawSliders, timelineInitialized,
             autoscroll, autorefresh, wheelFirst,
             isShownEntire, computeWindow;

        ListSortDirection currentSortDirection = ListSortDirection.Descending;
        GridViewColumnHeader curSortCol;
        SortAdorner curAdorner;
        /// <summary>
        /// Mouse position over the time axis captured when the context menu opens; the start, end
        /// and current menu items convert it to a time later.
        /// </summary>
        Point mousePosition;
        /// <summary>
        /// Anchor for a grab pan; each mouse move scrolls by the distance from this point.
        /// </summary>
        Point originalPosition;
        Point tooltipInitialPosition;

        /// <summary>
        /// Rectangle drawn on the grid canvas to highlight the row whose list item the mouse is
        /// over; UpdateUnitSize(double) re-adds it after clearing that canvas.
        /// </summary>
        Rectangle frame;
        GridViewColumnHeader currentSortColumn;
        /// <summary>
        /// Both flags are static, so they are shared by every TimeLine instance. updateSuspended
        /// lets a method set several sliders while only the last change runs TimeFilterChanged.
        /// </summary>
        static bool resizing;
        static bool updateSuspended;
        #endregion

        #region Constructor

        public TimeLine()
        {
            InitializeComponent();

            // Dates must exist before anything assigns UnitSize, because the UnitSize setter reads
            // Dates.TimelineStart and Dates.TimelineEnd.
            Dates = new TimelineDates();
            DefaultTimeFilter = true;

            // The axis and the row panel share the same pan, drag and Ctrl-zoom handlers, so
            // gestures behave the same on both.
            timelineTime.MouseEnter += TimeLine_MouseEnter;
            timelineTime.MouseLeave += TimeLine_MouseLeave;
            timelineTime.MouseMove += TimeLine_MouseMove;
            timelineTime.MouseLeftButtonUp += TimeLine_MouseLeftButtonUp;
            timelineTime.MouseLeftButtonDown += TimeLine_MouseLeftButtonDown;
            timelineTime.MouseRightButtonUp += TimeLine_MouseRightButtonUp;
            timelineTime.MouseRightButtonDown += TimeLine_MouseRightButtonDown;

            timelineVerticalScroll.MouseEnter += TimeLine_MouseEnter;
            timelineVerticalScroll.MouseLeave += TimeLine_MouseLeave;
            timeLines.MouseMove += TimeLine_MouseMove;
            timeLines.MouseLeftButtonUp += TimeLine_MouseLeftButtonUp;
            timeLines.MouseLeftButtonDown += TimeLine_MouseLeftButtonDown;
            timeLines.MouseRightButtonUp += TimeLine_MouseRightButtonUp;
            timeLines.MouseRightButtonDown += TimeLine_MouseRightButtonDown;

            // The wheel over the horizontal scroller zooms around the pointer; the handler always
            // marks the event handled, so the wheel never scrolls that viewer sideways.
            timelineHorizontalScroll.PreviewMouseWheel += timelineVerticalScroll_PreviewMouseWheel;
            PreviewKeyDown += TimeLine_KeyDown;
            PreviewKeyUp += TimeLine_KeyUp;

            // The wheel anywhere else in the main grid scrolls the rows and the file list
            // together, unless Ctrl is held.
            mainGrid.PreviewMouseWheel += TimelineGrid_PreviewMouseWheel;

            // The undo item binds to the history stack, so its state follows HistoryStack; the
            // "set at" and "from now" items bind to this control's properties.
            miUndo.DataContext = historyStack;
            miSetAt.DataContext = this;
            miFromNow.DataContext = this;

            Helpers.CreateColors(ref colors);

            // All six grid levels, from seconds to years, get the same opaque grey brush.
            grid.SecondsLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
            grid.MinuteLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
            grid.HourLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
            grid.DayLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
            grid.MonthLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
            grid.YearLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
        }

        #endregion

        #region Public Methods

        public IList<VirtualLogFile> GetSelectedVirtualLogFiles()
        {
            return logFilesView2.SelectedItems.Cast<VirtualLogFile>().ToList();
        }

        public bool HasSelectedVirtualLogFiles()
        {
            return logFilesView2.SelectedItems.Count != 0;
        }
        #endregion

        #region Event Handling

        /// <summary>
        ///   Event for passing the change in the time window.
        /// </summary>
        public event EventHandler<TimeEventArgs> TimeChanged;


        /// <summary>
        ///   Event is occurring when user selects some LogFiles or DoubleClicked
        /// </summary>
        public event EventHandler<LogFileEventArgs> LogFileClicked;


        /// <summary>
        ///   Event for notifing there was change in period (mostly user zooming)
        /// </summary>
        public event EventHandler ResetPeriod;


        /// <summary>
        /// Event for notifying autorefresh should turn off
        /// </summary>
        public event EventHandler CancelAutoRefresh;

        public event EventHandler<SuspendRefreshEventArgs> SuspendRefresh;

        public event EventHandler ResumeRefresh;

        /// <summary>
        /// Raises TimeChanged with the filter bounds; updateFilters false tells listeners the set
        /// of matching entries has not changed.
        /// </summary>
        public void OnTimeChanged(DateTime beginning, DateTime end, DateTime current, Boolean updateFilters, int index)
        {
            if (TimeChanged != null)
                TimeChanged(this, new TimeEventArgs(beginning, end, current, updateFilters, index));
        }

        public void OnLogFilesClicked(List<VirtualLogFile> logFiles)
        {
            if (LogFileClicked != null)
                LogFileClicked(this, new LogFileEventArgs(logFiles));
        }


        public void OnResetPeriod()
        {
            if (ResetPeriod != null)
                ResetPeriod(this, new EventArgs());
        }

        void OnResumeAutoRefresh()
        {
            if (ResumeRefresh != null)
                ResumeRefresh(this, new EventArgs());
        }

        /// <summary>
        /// Raised when a drag, a grab pan or a Ctrl press begins, so the host can hold auto
        /// refresh; ResumeRefresh is raised when the interaction ends.
        /// </summary>
        void OnSuspendAutoRefresh(SliderEnum slider)
        {
            if (SuspendRefresh != null)
                SuspendRefresh(this, new SuspendRefreshEventArgs(slider));
        }

        void OnCancelAutoRefresh()
        {
            if (CancelAutoRefresh != null)
                CancelAutoRefresh(this, new EventArgs());
        }
        #endregion

        #region Methods

        /// <summary>
        /// Rebuilds the rows after the checked set changes. It removes unchecked files, adds newly
        /// checked ones, recomputes the time range and scale, and keeps or resets the slider range
        /// depending on whether the first file has a filter. It then creates or updates the axis,
        /// adds rows with corrected heights, pushes the dates into the dependency properties and
        /// reapplies the filter, sort and entire-range view. With no checked files it clears
        /// everything.
        /// </summary>
        void GenerateTimeline()
        {
            // Removed files are shown files that are no longer checked; added files are checked
            // files not yet shown. These lists are materialized before sourceFiles is modified.
            var filesToRemove = sourceFiles.Except(from x in files where x.IsChecked select x).ToList();
            var filesToAdd = (from x in files where x.IsChecked select x).
                             Except(sourceFiles).ToList();
            // Deferred query: it is enumerated in the refresh loop, after additions, so at that
            // point it covers every file then in sourceFiles, including the ones just added.
            var filesToRefresh = sourceFiles.Except(filesToRemove);

            foreach (var file in filesToRemove)
            {
                // The row control is looked up by file name, so this relies on file names being
                // unique keys in timelines.
                timeLines.Children.Remove(timelines[file.LogFile.FileName]);

                sourceFiles.Remove(file);
                timelines.Remove(file.LogFile.FileName);
            }

            foreach (var file in filesToAdd)
            {
                sourceFiles.Add(file);
            }

            logFilesView2.ItemsSource = sourceFiles;
            logFilesView2.UpdateLayout();

            // Clearing timelineInitialized keeps the StartDate, EndDate and WindowStart callbacks
            // from redrawing the grid while dates change mid-rebuild; TimeFilterChanged is skipped
            // too.
            grid.DrawnOnce = false;
            timelineInitialized = false;

            if (sourceFiles.Count > 0)
            {
                Boolean oldDefaultFilter = DefaultTimeFilter;

                // When every shown file is new, this is a first build, so the grid and slider
                // canvases, the zoomer and the frame are created from scratch.
                if (filesToAdd.Count == sourceFiles.Count) //init timeline
                    InitializeCanvas();

                //Remember old start date
                DateTime timelineStart = Dates.TimelineStart;
                // Saves the window start as a time offset from the old timeline start, so the view
                // can be kept on the same times if the range grows to the left.
                TimeSpan oldTimelineRelativeStart = ConvertDistanceToTime(WindowStart);

                //refresh parameters
                ComputeTimeWindow();
                ComputeUnitSizes();

                // Only the filter of the first shown file decides whether the sliders reset to the
                // full file span or keep their positions.
                LogFilter filterSpec = Manager.FilterSpec[sourceFiles.First().LogFile];

                if (filterSpec.IsEmptyFilter)
                {
                    Dates.SliderStart = Dates.FirstFileStart;
                    Dates.SliderEnd = Dates.LastFileEnd;
                    Dates.SliderCurrent = ComputeCurrentIfRequired(Dates);
                }
                else
                {
                    // Kept slider bounds are reset to the file span only when they fall outside
                    // the new timeline range, or sit exactly on its edge.
                    if (Dates.SliderStart <= Dates.TimelineStart || Dates.SliderStart >= Dates.TimelineEnd)
                    {
                        Dates.SliderStart = Dates.FirstFileStart;
                    }

                    if (Dates.SliderEnd >= Dates.TimelineEnd || Dates.SliderEnd <= Dates.TimelineStart)
                    {
                        Dates.SliderEnd = Dates.LastFileEnd;
                    }
                }

                //ReCompute window:
                //If the TimelineStart moved, and we had a filter, move the window to the same position
                if (!DefaultTimeFilter && timelineStart != DateTime.MaxValue && Dates.TimelineStart < timelineStart)
                {
                    // Example: the old start was 10:00, the new start is 09:00 and the old window
                    // began 30 minutes in. That is 1.5 hours from the new start, so at 100 px per
                    // hour the scroll target is 150 px. The offset is then read back in case the
                    // viewer clamped it.
                    wStart = ConvertTimeToDistance(timelineStart - Dates.TimelineStart + oldTimelineRelativeStart);

                    timelineHorizontalScroll.ScrollToHorizontalOffset(wStart);
                    timelineHorizontalScroll.UpdateLayout();
                    wStart = timelineHorizontalScroll.HorizontalOffset;
                }

                DrawSliders();
                // The axis control is created once and afterwards only has its dates updated.
                if (!timelines.ContainsKey(TimeAxis))
                    AddTimeline(TimeAxis, Dates);
                else
                {
                    var tl = timelines[TimeAxis];
                    tl.TimelineStart = Dates.TimelineStart;
                    tl.TimelineEnd = Dates.TimelineEnd;
                    tl.LastFileEnd = Dates.LastFileEnd;
                }

                double heightToUse = 0;
                int heightComputedPrev = 0;

                // Granularity is the time covered by 20 pixels; for example, at 120 px per hour it
                // is 10 minutes.
                granularity = ConvertDistanceToTime(20);

                // On XP each new row gets the raw LineHeight; elsewhere the loop below corrects
                // for rounding.
                if (IsWinXP)
                {
                    foreach (VirtualLogFile file in filesToAdd)
                    {
                        AddFile(file, allfiles.IndexOf(file), Dates, LineHeight);
                    }
                }
                else
                {
                    //In the normal case: adapt the size of the boxes to correct calculation issues
                    foreach (VirtualLogFile file in filesToAdd)
                    {
                        // Keeps the rounded running total of row heights aligned with the exact
                        // total. With LineHeight 21.6: row 1 gives error 0 and height 21.6; row 2
                        // gives exact 43.2 against 44 rounded, so error 1 and height 20.6; row 3
                        // gives 64.8 against 65, so error 0 again.
                        heightToUse += LineHeight;

                        //we add the adjustment to correct to the upper value
                        heightComputedPrev += (int)Math.Round(LineHeight);

                        //we store the adjustment
                        int error = heightComputedPrev - (int)Math.Round(heightToUse);

                        //the adjustment is reapplied to the top bound
                        heightComputedPrev -= error;

                        //and the corrected height is used instead
                        AddFile(file, allfiles.IndexOf(file), Dates, LineHeight - error);
                    }
                }

                // Pushes the new timeline range and last file end into every shown row, since the
                // range may have grown or shrunk.
                foreach (VirtualLogFile file in filesToRefresh)
                {
                    var tl = timelines[file.LogFile.FileName];
                    tl.TimelineStart = Dates.TimelineStart;
                    tl.TimelineEnd = Dates.TimelineEnd;
                    tl.LastFileEnd = Dates.LastFileEnd;
                }

                // canDrawSliders stays false until at least one rebuild reaches this point, so
                // DrawSlider does nothing before the rows exist.
                grid.ChildrenCount = timeLines.Children.Count;
                canDrawSliders = true;

                StartDate = Dates.TimelineStart;
                EndDate = Dates.TimelineEnd;

                if (filterSpec.IsEmptyFilter)
                {
                    // An unfiltered view gets 15 pixels of margin at normal zoom on each side of
                    // the file span, unless auto refresh pins the end slider to the timeline end.
                    SliderStart = Dates.SliderStart - ConvertDistanceToTime(15, NormalUnitSize);
                    SliderEnd = autorefresh ?
                                Dates.TimelineEnd
                                :
                                Dates.SliderEnd + ConvertDistanceToTime(15, NormalUnitSize);
                    SliderCurrent = Dates.SliderCurrent;
                }
                else
                {
                    SliderStart = Dates.SliderStart;
                    SliderEnd = autorefresh ? Dates.TimelineEnd : Dates.SliderEnd;
                    SliderCurrent = Dates.SliderCurrent;
                }

                // Set before UpdateUnitSize and TimeFilterChanged so that both do their grid
                // drawing and filter work now.
                timelineInitialized = true;

                // Forces the new rows to regenerate their items and widths at the current scale.
                UpdateUnitSize();

                TimeFilterChanged();

                // Re-sorts the rows so they follow the list view's active sort column after rows
                // were added.
                if (currentSortColumn != null)
                {
                    SortTimeline(currentSortDirection, (String)currentSortColumn.Content);
                }

                // If the view was the default full range before the rebuild, it is restored, and
                // the flag is set again because the UnitSize change cleared it.
                if (oldDefaultFilter)
                {
                    SetEntireRange();
                    DefaultTimeFilter = true;
                }
            }
            else
            {
                timeLines.Children.Clear();
                timelines.Clear();
                timelineTime.Children.Clear();
                sourceFiles.Clear();
                // TimelineStart set to MaxValue makes the next rebuild skip the window-restoring
                // step, which checks for that value.
                Dates.TimelineStart = DateTime.MaxValue;
            }
        }


        /// <summary>
        /// Creates the row for one file at the current scale and window. It also reapplies wStart
        /// and the timeline start to this control's properties, so each call fans the same window
        /// out to all rows built so far.
        /// </summary>
        void AddFile(VirtualLogFile file, int fileIndex, TimelineDates dates, double height)
        {
            // Reassigning UnitSize first goes through the clamping setter and the change callback,
            // so the existing rows are brought to the scale before the new one is built.
            UnitSize = unitSize;
            GenerateItems(file, granularity);

            var tl = new TimelineFileControl
            {
                LogFile = file,
                MinimumWidth = 20,
                Name = Helpers.CreateFilename(file.LogFile.FileName),
                TimelineEnd = dates.TimelineEnd,
                TimelineStart = dates.TimelineStart,
                Height = height,
                Background = Brushes.Transparent,
                Items = file.ContinousIntervals,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                DrawTimeGrid = false,
                MinimumUnitWidth = 50,
                ColorBrush = Helpers.PickBrush(fileIndex, ref colors),
                UnitSize = unitSize,
                WindowStart = 0,
                WindowEnd = timelineVisibleWidth,
                Usage = file.Usage,
                LastFileEnd = dates.LastFileEnd
            };

            // Hovering a row forwards a mouse enter or leave to the matching list item.
            tl.MouseEnter += TimelineItem_MouseEnter;
            tl.MouseLeave += TimelineItem_MouseLeave;

            WindowStart = wStart;
            WindowEnd = WindowStart + this.timelineVisibleWidth;
            MinimumUnitWidth = 50;
            StartDate = dates.TimelineStart;

            timeLines.AddTimeline(tl);
            timelines.Add(file.LogFile.FileName, tl);
        }


        /// <summary>
        /// Creates the time-axis control, whose single item is the zero-length interval at the
        /// timeline end. Its height is one pixel less than the measured list header so the axis
        /// lines up with the list's column header.
        /// </summary>
        void AddTimeline(String name, TimelineDates dates)
        {
            var items = new List<Tuple<DateTime, DateTime>>
                        {
                            new Tuple<DateTime, DateTime>(dates.TimelineEnd, dates.TimelineEnd)
                        };

            var t = new TimelineTimeControl
            {
                Name = name,
                TimelineEnd = dates.TimelineEnd,
                TimelineStart = dates.TimelineStart,
                Height = HeaderHeight - 1,
                Background = Brushes.GhostWhite,
                Items = items,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                MinimumWidth = 0,
                DrawTimeGrid = true,
                MinimumUnitWidth = 25,
                UnitSize = unitSize,
                ToolTip = "From " + dates.TimelineStart + " to " + dates.TimelineEnd,
                WindowStart = 0,
                WindowEnd = timelineVisibleWidth,
                LastFileEnd = dates.LastFileEnd
            };

            timelineTime.Children.Add(t);
            timelines.Add(name, t);
        }


        /// <summary>
        /// Creates the canvases behind and above the rows. The rest of the code treats the first
        /// child of timeLines as the grid canvas and the last as the slider canvas, with file rows
        /// in between.
        /// </summary>
        void InitializeCanvas()
        {
            canvasGrid = new Canvas { Focusable = true, Background = Brushes.GhostWhite };
            canvasSliders = new Canvas { Focusable = true, Background = Brushes.Transparent };

            this.Background = Brushes.GhostWhite;

            timeLines.Children.Add(canvasGrid);
            timeLines.Children.Add(canvasSliders);

            zoomer = new TimelineZoomer(canvasSliders);

            frame = new Rectangle
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                RadiusX = 2,
                RadiusY = 2
            };

            canvasGrid.Children.Add(frame);

            // Nulling the sliders makes DrawSlider create new lines on the new slider canvas
            // instead of moving ones on the old canvas.
            sliderCurrent = null;
            sliderStart = null;
            sliderEnd = null;
        }


        /// <summary>
        /// Derives the scale bounds from the timeline length and visible width, then picks the
        /// working scale: NormalUnitSize if UnitSize is still the default 5 or infinite, otherwise
        /// UnitSize clamped to the bounds.
        /// </summary>
        public void ComputeUnitSizes()
        {
            // Example: over a 2.2-hour timeline MaxUnitSize is 7,800,000 / 2.2, about 3.5 million
            // pixels per hour. With an 880 px visible width NormalUnitSize is 400 and MinUnitSize
            // is 40.
            const int PixelMaximumUnitSize = 7800000;
            MaxUnitSize = PixelMaximumUnitSize / (Dates.TimelineEnd - Dates.TimelineStart).TotalHours;

            // A zero-length timeline divides by zero hours, and the infinite result is replaced
            // with fixed fallbacks: 10 for the maximum, 1 for the normal size.
            if (Double.IsInfinity(MaxUnitSize))
                MaxUnitSize = 10;

            // The visible width of the rows is the control width minus the width of the file list.
            timelineVisibleWidth = ActualWidth - logFilesView2.ActualWidth;

            NormalUnitSize = timelineVisibleWidth / ((Dates.TimelineEnd - Dates.TimelineStart).TotalHours);

            if (Double.IsInfinity(NormalUnitSize))
                NormalUnitSize = 1;

            MinUnitSize = NormalUnitSize / 10;

            if (UnitSize == 5 || Double.IsInfinity(UnitSize))
            {
                unitSize = NormalUnitSize;
                return;
            }
            if (UnitSize > MaxUnitSize)
            {
                unitSize = MaxUnitSize; return;
            }
            if (UnitSize < MinUnitSize)
            {
                unitSize = MinUnitSize; return;
            }

            unitSize = UnitSize;
        }


        /// <summary>
        /// Sets Dates from the minimum and maximum times of the non-empty shown files. File start
        /// and end are padded by one second, and the timeline by 5 percent of the span on each
        /// side. It then updates the bound dependency properties and every row's last file end. It
        /// does nothing while no shown file is checked.
        /// </summary>
        public void ComputeTimeWindow()
        {
            if (sourceFiles.Count(x => x.IsChecked) > 0)
            {
                DateTime minTime = DateTime.MaxValue;
                DateTime maxTime = DateTime.MinValue;

                //First we take the minmax
                //we ignore empty files in timeline computation
                foreach (VirtualLogFile log in sourceFiles.Where(x => x.LogFile.NumOfMessages > 0))
                {
                    if (log.LogFile.MinDateTime < minTime)
                        minTime = log.LogFile.MinDateTime;
                    if (log.LogFile.MaxDateTime > maxTime)
                        maxTime = log.LogFile.MaxDateTime;
                }

                try
                {
                    // Example: files spanning 10:00 to 12:00 give 7,200,000 ms, so halfSize is
                    // 360,000 ms (6 minutes). The timeline then runs from 09:54 to 12:06, and the
                    // file span from 09:59:59 to 12:00:01. Milliseconds are multiplied by 10000 to
                    // get ticks.
                    double halfSize = (maxTime - minTime).TotalMilliseconds / 20.0;

                    Dates.FirstFileStart = minTime.AddSeconds(-1);
                    Dates.LastFileEnd = maxTime.AddSeconds(1);
                    Dates.TimelineStart = minTime.Add(new TimeSpan((long)(-halfSize) * 10000));
                    Dates.TimelineEnd = maxTime.Add(new TimeSpan((long)(halfSize) * 10000));
                    EndTimeline = Dates.TimelineEnd;
                }
                catch (Exception)
                {
                    Dates.FirstFileStart = sourceFiles[0].LogFile.MinDateTime.Add(
                        new TimeSpan(10, 0, 0));
                    Dates.LastFileEnd = sourceFiles[0].LogFile.MinDateTime.Add(
                        new TimeSpan(20, 0, 0));
                    Dates.TimelineStart = sourceFiles[0].LogFile.MinDateTime;
                    Dates.TimelineEnd = sourceFiles[0].LogFile.MinDateTime.Add(
                        new TimeSpan(30, 0, 0));
                    EndTimeline = Dates.TimelineEnd;
                    Dates.SliderStart = sourceFiles[0].LogFile.MinDateTime;
                    Dates.SliderCurrent = sourceFiles[0].LogFile.MinDateTime;
                    Dates.SliderEnd = sourceFiles[0].LogFile.MinDateTime;
                }

                EndDate = Dates.TimelineEnd;
                StartDate = Dates.TimelineStart;

                foreach (var tlControl in timelines.Values)
                {
                    tlControl.LastFileEnd = Dates.LastFileEnd;
                }
            }
        }


        /// <summary>
        /// Removes one row control and its dictionary entry; it expects the name to be present.
        /// </summary>
        void RemoveFile(String fileName)
        {
            timeLines.Children.Remove(timelines[fileName]);
            timelines.Remove(fileName);
        }


        /// <summary>
        /// Setting Granularity before reading ContinousIntervals makes the file produce intervals
        /// at that resolution. A null file, such as a control without a log file, yields an empty
        /// list.
        /// </summary>
        List<Tuple<DateTime, DateTime>> GenerateItems(VirtualLogFile file, TimeSpan granularityValue)
        {
            if (file != null)
            {
                file.Granularity = granularityValue;
                return file.ContinousIntervals;
            }

            return new List<Tuple<DateTime, DateTime>>();
        }


        /// <summary>
        /// With Ctrl held, a left press starts a black zoom rectangle that will also move the
        /// sliders. Otherwise the press begins a grab pan (the grab cursor) or a slider drag (the
        /// resize cursor), and either one captures the mouse.
        /// </summary>
        void TimeLine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ctrl)
            {
                ZoomerStart(Colors.Black);
                return;
            }

            if (Cursor == Helpers.CursorGrab)
            {
                OnSuspendAutoRefresh(SliderEnum.Unknown);
                // The pre-pan scale and window are saved so Ctrl+Z can return to them.
                historyStack.Push(UnitSize, WindowStart);
                timeLines.CaptureMouse();
                Cursor = Helpers.CursorGrabbed;
                originalPosition = e.GetPosition(timeLines);
            }
            if (Cursor == Cursors.SizeWE)
                timeLines.CaptureMouse();
        }


        /// <summary>
        /// Leaving the area while dragging a slider commits the drag, as if the button were
        /// released.
        /// </summary>
        void TimeLine_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Cursor != Helpers.CursorGrabbed)
                Cursor = Cursors.Arrow;

            SliderMoved();
        }


        void TimeLine_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Cursor != Helpers.CursorGrabbed && Cursor != Cursors.Wait)
            {
                Cursor = Helpers.CursorGrab;
            }
            // Taking focus lets the PreviewKeyDown handler see Ctrl shortcuts as soon as the mouse
            // is over the timeline.
            Focus();
        }


        /// <summary>
        /// With Ctrl this finishes the rectangle zoom, moving the sliders. Otherwise it ends a pan
        /// or drag, clears CurrentIndex, commits any slider drag through SliderMoved and lets auto
        /// refresh resume.
        /// </summary>
        void TimeLine_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ctrl)
            {
                ZoomerEnd(true);
                Focus();
                return;
            }

            if (Cursor == Helpers.CursorGrabbed || Cursor == Cursors.SizeWE)
            {
                Cursor = Helpers.CursorGrab;
                timeLines.ReleaseMouseCapture();
            }

            CurrentIndex = -1;
            SliderMoved();
            OnResumeAutoRefresh();
        }


        /// <summary>
        /// A Ctrl right press starts a blue zoom rectangle; on release it zooms without moving the
        /// sliders.
        /// </summary>
        void TimeLine_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ctrl)
            {
                ZoomerStart(Colors.Blue);
            }
        }


        void TimeLine_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ctrl)
            {
                ZoomerEnd(false);
                if (e != null)
                {
                    e.Handled = true;
                }
                Focus();
            }
        }


        /// <summary>
        /// Recomputes the visible width and the normal and minimum scales on every size change, but
        /// refits the zoom only when the width changed. Nothing happens before any row exists.
        /// </summary>
        void TimeLine_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (timelines.Count <= 0)
                return;

            //Event raised always ! It doesn't mean that we really changed the window size
            //compute the parameter
            timelineVisibleWidth = Math.Max(ActualWidth - logFilesView2.ActualWidth, 0);

            NormalUnitSize = timelineVisibleWidth / ((Dates.TimelineEnd - Dates.TimelineStart).TotalHours);
            MinUnitSize = NormalUnitSize / 10;

            frame.Width = timelineVisibleWidth;

            if (e.WidthChanged)
            {
                FixZoomIfNecesarry();
            }
        }


        /// <summary>
        /// Handles three mouse gestures. A grab pan scrolls horizontally and vertically by the
        /// distance from the anchor, keeping the file list in step. A Ctrl drag stretches the zoom
        /// rectangle. A slider drag moves the slider within its neighbours, opening a tooltip on
        /// the first move and then offsetting it by the mouse travel.
        /// </summary>
        void TimeLine_MouseMove(object sender, MouseEventArgs e)
        {
            if (Cursor == Helpers.CursorGrabbed &&
                timelines[TimeAxis].IsMouseOver)
            {
                double offset = originalPosition.X - Mouse.GetPosition(timeLines).X + timelineHorizontalScroll.HorizontalOffset;
                timelineHorizontalScroll.ScrollToHorizontalOffset(offset);
                timelineHorizontalScroll.UpdateLayout();

                e.Handled = true;
            }

            if (Cursor == Helpers.CursorGrabbed)
            {
                //Horizontal dimension
                double offsetX = originalPosition.X - Mouse.GetPosition(timeLines).X + timelineHorizontalScroll.HorizontalOffset;
                timelineHorizontalScroll.ScrollToHorizontalOffset(offsetX);
                timelineHorizontalScroll.UpdateLayout();

                //Vertical dimension
                double offsetY = originalPosition.Y - Mouse.GetPosition(timeLines).Y + timelineVerticalScroll.VerticalOffset;
                timelineVerticalScroll.ScrollToVerticalOffset(offsetY);
                timelineVerticalScroll.UpdateLayout();
                // The file list is scrolled to the same vertical offset as the rows, so names stay
                // beside their lines.
                var scroller = (ScrollViewer)Helpers.GetScrollViewer(logFilesView2);
                scroller.ScrollToVerticalOffset(offsetY);
            }
            else if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (ctrl && frame != null)
                {
                    ZoomerMove();
                }
                else if (moving != null)
                {
                    double tle = timelines[TimeAxis].GetWidth();
                    // The drag position is the slider's canvas left plus the mouse offset from the
                    // slider line, which gives the pointer's x on the canvas.
                    double position = moving.GetLeftPosition() +
                                      Mouse.GetPosition(moving.GetSlider()).X;

                    // Positions at or beyond 0 and the axis width are ignored, so a slider cannot
                    // leave the drawn timeline.
                    if (position < tle && position > 0)
                    {
                        if (!toolTipOpened)
                        {
                            moving.ToolTip.IsOpen = true;
                            toolTipOpened = true;
                            tooltipInitialPosition = e.GetPosition(this);
                        }
                        else
                        {
                            moving.ToolTip.HorizontalOffset = e.GetPosition(this).X - tooltipInitialPosition.X;
                            moving.ToolTip.VerticalOffset = e.GetPosition(this).Y - tooltipInitialPosition.Y;
                        }

                        // A collision is when the start slider passes the current slider to the
                        // right, or the end slider passes it to the left; the current slider is
                        // then moved along to the same position.
                        bool collision = (sliderCurrent.GetLeftPosition() < position) && moving == sliderStart ||
                                         (sliderCurrent.GetLeftPosition() > position) && moving == sliderEnd;

                        // Start must stay left of end, end right of start, and current strictly
                        // between them; a move that would break this is dropped.
                        if (moving == sliderStart && position < sliderEnd.GetLeftPosition())
                        {
                            SetSliderPosition(position, moving.Type);
                            if (collision)
                                SetSliderPosition(position, SliderEnum.Current);
                        }
                        else if (moving == sliderEnd && position > sliderStart.GetLeftPosition())
                        {
                            SetSliderPosition(position, moving.Type);
                            if (collision)
                                SetSliderPosition(position, SliderEnum.Current);
                        }
                        else if (moving == sliderCurrent && position < sliderEnd.GetLeftPosition()
                                 && position > sliderStart.GetLeftPosition())
                        {
                            SetSliderPosition(position, moving.Type);
                        }
                    }

                    // The event is marked handled for any slider drag, even one rejected above.
                    e.Handled = true;
                }
            }
            else if (e.RightButton == MouseButtonState.Pressed &&
                     ctrl &&
                     frame != null)
            {
                ZoomerMove();
            }
        }


        /// <summary>
        /// Ctrl shortcuts: Z undoes, 0 or Home resets to normal zoom, plus and minus zoom about the
        /// view centre, arrow keys pan 50 px or scroll one row, and numpad 5, 7 and 9 put the
        /// current, start or end slider at the centre of the visible window. The handler also
        /// tracks the left Ctrl and Shift keys.
        /// </summary>
        void TimeLine_KeyDown(object sender, KeyEventArgs e)
        {
            if (ctrl)
            {
                if (e.Key == Key.Z)
                {
                    MenuItem_UndoClick(null, null);
                }
                else if (e.Key == Key.D0 || e.Key == Key.NumPad0 || e.Key == Key.Home)
                {
                    UnitSize = NormalUnitSize;
                }
                else if (e.Key == Key.OemPlus || e.Key == Key.Add)
                {
                    // Zooming about the visible centre passes the absolute centre in content
                    // pixels and the relative centre in the viewport, so the centre time stays
                    // fixed.
                    Zoom(new Point(timelineHorizontalScroll.HorizontalOffset + timelineVisibleWidth / 2, 0),
                         new Point(timelineVisibleWidth / 2, 0), 1);
                }
                else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
                {
                    Zoom(new Point(timelineHorizontalScroll.HorizontalOffset + timelineVisibleWidth / 2, 0),
                         new Point(timelineVisibleWidth / 2, 0), -1);
                }
                else if (e.Key == Key.Left || e.Key == Key.NumPad4)
                {
                    timelineHorizontalScroll.ScrollToHorizontalOffset(timelineHorizontalScroll.HorizontalOffset - 50);
                }
                else if (e.Key == Key.Right || e.Key == Key.NumPad6)
                {
                    timelineHorizontalScroll.ScrollToHorizontalOffset(timelineHorizontalScroll.HorizontalOffset + 50);
                }
                else if (e.Key == Key.Up || e.Key == Key.NumPad8)
                {
                    Scroll(1);
                    e.Handled = true;
                }
                else if (e.Key == Key.Down || e.Key == Key.NumPad2)
                {
                    Scroll(-1);
                    e.Handled = true;
                }
                else if (e.Key == Key.NumPad5)
                {
                    // The visible centre is WindowStart plus half the visible width, converted to
                    // a time from the timeline start.
                    SliderCurrent = Dates.TimelineStart +
                        ConvertDistanceToTime(WindowStart + timelineVisibleWidth / 2);
                }
                else if (e.Key == Key.NumPad7)
                {
                    SliderStart = Dates.TimelineStart +
                        ConvertDistanceToTime(WindowStart + timelineVisibleWidth / 2);
                }
                else if (e.Key == Key.NumPad9)
                {
                    SliderEnd = Dates.TimelineStart +
                        ConvertDistanceToTime(WindowStart + timelineVisibleWidth / 2);
                }
            }

            // Up and Down are handled even without Ctrl, so the preview stops them before the
            // inner scroll viewers act on them.
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                e.Handled = true;
            }

            // Pressing left Ctrl switches to the arrow cursor, arms wheelFirst so the next wheel
            // zoom pushes one undo entry, and holds auto refresh.
            if (!ctrl && e.Key == Key.LeftCtrl)
            {
                Cursor = Cursors.Arrow;
                ctrl = true;
                wheelFirst = true;
                OnSuspendAutoRefresh(SliderEnum.Unknown);
            }

            if (ctrl && !shift && e.Key == Key.LeftShift)
                shift = true;
        }


        /// <summary>
        /// Releasing left Ctrl hides the zoom rectangle, restores the grab cursor through the
        /// mouse-enter handler and lets auto refresh resume.
        /// </summary>
        void TimeLine_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl)
            {
                ctrl = false;
                if (zoomer != null)
                    zoomer.SetVisible(false);
                TimeLine_MouseEnter(null, null);
                OnResumeAutoRefresh();
            }

            if (e.Key == Key.LeftShift)
                shift = false;
        }


        /// <summary>
        /// Only flags the resize; FixZoomIfNecesarry reads the flag to choose its branch and clears
        /// it.
        /// </summary>
        void Timeline_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            resizing = true;
        }


        void timelineVerticalScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Zoom(e.GetPosition(timeLines), e.GetPosition(timelineHorizontalScroll), e.Delta);
            e.Handled = true;
        }

        void TimelineGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!ctrl)
            {
                Scroll(e.Delta);
                e.Handled = true;
            }
        }


        /// <summary>
        /// Maps the scroll offset to a window start in timeline pixels. For example, offset 500 of
        /// extent 5000 with 100 px per hour over 50 hours gives 0.1 × 5000 = 500. WindowEnd is set
        /// first so the WindowStart callback resizes the end slider with the new end.
        /// </summary>
        void timelineHorizontalScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (timelines.Count > 0 && computeWindow)
            {
                double timerange = (Dates.TimelineEnd - Dates.TimelineStart).TotalHours;
                double newStart = timelineHorizontalScroll.HorizontalOffset /
                                  timelineHorizontalScroll.ExtentWidth * unitSize * timerange;

                WindowEnd = newStart + timelineVisibleWidth;
                WindowStart = newStart;
            }
        }


        /// <summary>
        /// Any vertical scroll asks the axis control to redraw its grid; it only happens while
        /// computeWindow is set.
        /// </summary>
        void timelineVerticalScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (computeWindow && timelines.ContainsKey(TimeAxis))
            {
                timelines[TimeAxis].DrawTimeGrid = true;
                return;
            }
        }


        /// <summary>
        /// Row index is the child index minus one because the grid canvas is the first child; the
        /// matching list item gets a synthetic MouseLeave.
        /// </summary>
        void TimelineItem_MouseLeave(object sender, MouseEventArgs e)
        {
            var canvas = sender as TimeLineControl;
            int index = timeLines.Children.IndexOf(canvas) - 1;

            if (index >= 0)
            {
                var lvi =
                    (ListViewItem)logFilesView2.ItemContainerGenerator.
                                                    ContainerFromItem(logFilesView2.Items[index]);

                var ma = new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseLeaveEvent };

                lvi.RaiseEvent(ma);
            }
        }


        void TimelineItem_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover forwarding is skipped during a slider drag.
            if (moving == null)
            {
                var canvas = sender as TimeLineControl;
                int index = timeLines.Children.IndexOf(canvas) - 1;

                if (index >= 0)
                {
                    var lvi =
                        (ListViewItem)logFilesView2.ItemContainerGenerator.
                                                        ContainerFromItem(logFilesView2.Items[index]);

                    var ma = new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseEnterEvent };

                    lvi.RaiseEvent(ma);
                }
            }
        }


        /// <summary>
        /// Records where the menu was opened and enables only the slider actions that keep start
        /// before end: current needs a time between the sliders, end a time after start, and start
        /// a time before end.
        /// </summary>
        void ContexMenu_TimelineOpened(object sender, RoutedEventArgs e)
        {
            mousePosition = Mouse.GetPosition(timelines[TimeAxis]);
            // The time under the mouse is StartDate plus the time of its x offset on the axis
            // control.
            DateTime at = new DateTime(ConvertDistanceToTime(mousePosition.X).Ticks + StartDate.Ticks);

            if (SliderStart <= at && SliderEnd >= at)
            {
                miCurrent.IsEnabled = true;
            }
            else
            {
                miCurrent.IsEnabled = false;
            }

            miEnd.IsEnabled = (at > SliderStart ? true : false);
            miStart.IsEnabled = (at < SliderEnd ? true : false);
        }


        /// <summary>
        /// A border resize refits slider heights and forces a full grid redraw at the larger of the
        /// desired and actual row heights.
        /// </summary>
        void timelineBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawSliders();
            grid.DrawnOnce = false;
            grid.DrawTimeLineGrid(canvasGrid, Math.Max(DesiredSize.Height, timeLines.ActualHeight));
        }


        void MenuItem_SetAtClick(object sender, RoutedEventArgs e)
        {
            SetAtPosition();
        }


        void MenuItem_LastClick(object sender, RoutedEventArgs e)
        {
            SetLastPeriodRange();
        }


        void MenuItem_NormalZoomClick(object sender, RoutedEventArgs e)
        {
            UnitSize = NormalUnitSize;
        }


        void MenuItem_EntireClick(object sender, RoutedEventArgs e)
        {
            SetEntireRange();
        }


        void MenuItem_FromNowClick(object sender, RoutedEventArgs e)
        {
            SetFromNowRange();
        }


        /// <summary>
        /// Restores the most recent scale and window start from the history stack, shifting the
        /// restored offset by one pixel. Nothing happens when the stack is unused.
        /// </summary>
        void MenuItem_UndoClick(object sender, RoutedEventArgs e)
        {
            if (historyStack.IsUsed)
            {
                Tuple<double, double> value = historyStack.Pop();
                UnitSize = value.Item1;
                timelineHorizontalScroll.ScrollToHorizontalOffset(value.Item2 + 1);
                WindowEnd = value.Item2 + 1 + timelineVisibleWidth;
                WindowStart = value.Item2 + 1;
            }
        }


        /// <summary>
        /// Uses the position saved when the context menu opened; the current slider moves only if
        /// that time lies between the start and end sliders.
        /// </summary>
        void MenuItem_CurrentClick(object sender, RoutedEventArgs e)
        {
            DateTime at = new DateTime(ConvertDistanceToTime(mousePosition.X).Ticks + StartDate.Ticks);
            if (SliderStart <= at && SliderEnd >= at)
            {
                CurrentIndex = -1;
                SliderCurrent = at;
            }
        }


        /// <summary>
        /// A new start before the end slider is accepted, and the current slider is pulled up to it
        /// if it would fall behind.
        /// </summary>
        void MenuItem_StartClick(object sender, RoutedEventArgs e)
        {
            DateTime at = new DateTime(ConvertDistanceToTime(mousePosition.X).Ticks + StartDate.Ticks);
            if (at < SliderEnd)
            {
                SliderStart = at;

                if (SliderCurrent < SliderStart)
                    SliderCurrent = SliderStart;
            }
        }


        void MenuItem_EndClick(object sender, RoutedEventArgs e)
        {
            DateTime at = new DateTime(ConvertDistanceToTime(mousePosition.X).Ticks + StartDate.Ticks);
            if (at > SliderStart)
            {
                SliderEnd = at;

                if (SliderCurrent > SliderEnd)
                    SliderCurrent = SliderEnd;
            }
        }


        /// <summary>
        /// Swallows wheel events on the file list, so it only scrolls in step with the rows through
        /// Scroll.
        /// </summary>
        void LogFilesView2_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
        }


        /// <summary>
        /// The second column takes all width left after the first column and the scrollbar, but
        /// only while that remainder exceeds 100 px.
        /// </summary>
        void LogFilesView2_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var list = sender as ListView;

            if (list != null)
            {
                var gv = list.View as GridView;
                double totalWidth = list.ActualWidth - SystemParameters.VerticalScrollBarWidth;

                double subtract = totalWidth - gv.Columns[0].Width;

                if (subtract > 100)
                {
                    gv.Columns[1].Width = totalWidth - gv.Columns[0].Width;
                }
            }
        }


        /// <summary>
        /// Measures row and header heights from the list's visual tree the first time it has items.
        /// The template root is a Border on some framework versions and a ListBoxChrome on others;
        /// any other root falls back to 21 and 24 pixels.
        /// </summary>
        void logFilesView2_LayoutUpdated(object sender, EventArgs e)
        {
            if (logFilesView2.Items.Count > 0 && LineHeight == 0)
            {
                ScrollViewer scroller = null;
                ScrollContentPresenter presenter = null;
                double borderHeight = 0;

                if (VisualTreeHelper.GetChild(logFilesView2, 0) is Border) //.NET 4.0
                {
                    Border border =
                        (Border)VisualTreeHelper.GetChild(logFilesView2, 0);
                    scroller = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);
                    borderHeight = border.ActualHeight;
                }
                else if (VisualTreeHelper.GetChild(logFilesView2, 0) is Microsoft.Windows.Themes.ListBoxChrome)
                {
                    //.NET 4.5
                    Microsoft.Windows.Themes.ListBoxChrome Bd = (Microsoft.Windows.Themes.ListBoxChrome)VisualTreeHelper.GetChild(logFilesView2, 0);
                    scroller = (ScrollViewer)VisualTreeHelper.GetChild(Bd, 0);
                    borderHeight = Bd.ActualHeight;
                }
                else
                {
                    LineHeight = 21;
                    HeaderHeight = 24;
                }

                if (scroller != null)
                {
                    presenter =
                        (ScrollContentPresenter)scroller.Template.FindName("PART_ScrollContentPresenter",
                                                                           scroller);
                    if (presenter != null)
                    {
                        // Row height is the content extent divided by the item count. For example,
                        // 5 items in an extent of 105 px give 21 px per row.
                        LineHeight = presenter.ExtentHeight / logFilesView2.Items.Count;
                        // Header height is the chrome height minus the content presenter, then
                        // adjusted by half of whatever remains of the scroller after presenter and
                        // header. For example, a 202 px border, 200 px scroller and 176 px
                        // presenter give 26, then 26 + (200 − 176 − 26) / 2 = 25.
                        HeaderHeight = borderHeight - presenter.ActualHeight;
                        HeaderHeight += (scroller.ActualHeight - presenter.ActualHeight - HeaderHeight) / 2.0;
                    }
                }
            }

        }


        /// <summary>
        /// After a selection change the rows are scrolled to the list's vertical offset, found
        /// through the ListBoxChrome template part; other templates leave the rows where they are.
        /// </summary>
        void LogFilesView2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            logFilesView2.UpdateLayout();

            //.NET 4.5
            Microsoft.Windows.Themes.ListBoxChrome listBoxChrome = logFilesView2.Template.FindName("Bd", logFilesView2) as Microsoft.Windows.Themes.ListBoxChrome;
            if (listBoxChrome != null)
            {
                ScrollViewer scroller =
                    listBoxChrome.Child as ScrollViewer;

                if (scroller != null)
                {
                    ScrollContentPresenter presenter =
                        scroller.Template.FindName("PART_ScrollContentPresenter", scroller) as
                            ScrollContentPresenter;

                    if (presenter != null)
                    {
                        timelineVerticalScroll.ScrollToVerticalOffset(presenter.VerticalOffset);
                    }
                }
            }
        }



        /// <summary>
        /// Sorts the list by the clicked column's binding path and reorders the rows to match.
        /// Clicking the column already sorted ascending switches it to descending, and any other
        /// click sorts ascending. The previous column's adorner is removed first.
        /// </summary>
        void LogFilesView2_SortClick(object sender, RoutedEventArgs e)
        {
            currentSortColumn = sender as GridViewColumnHeader;
            if (currentSortColumn != null)
            {
                String field = ((Binding)currentSortColumn.Column.DisplayMemberBinding).Path.Path;

                if (curSortCol != null)
                {
                    AdornerLayer.GetAdornerLayer(curSortCol).Remove(curAdorner);
                    logFilesView2.Items.SortDescriptions.Clear();
                }

                currentSortDirection = ListSortDirection.Ascending;

                if (curSortCol == currentSortColumn && curAdorner.Direction == currentSortDirection)
                    currentSortDirection = ListSortDirection.Descending;

                curSortCol = currentSortColumn;
                curAdorner = new SortAdorner(curSortCol, currentSortDirection);
                AdornerLayer.GetAdornerLayer(curSortCol).Add(curAdorner);

                logFilesView2.Items.SortDescriptions.Clear();
                logFilesView2.Items.SortDescriptions.Add(new SortDescription(field, currentSortDirection));

                //Sort also the timeline:
                SortTimeline(currentSortDirection, (String)currentSortColumn.Content);
            }
        }

        /// <summary>
        /// Highlights the list item, with the background on XP and the border elsewhere, and shows
        /// the frame over the matching row; the index comes from the list's current, possibly
        /// sorted, order.
        /// </summary>
        void LogFilesItem_MouseEnter(object sender, MouseEventArgs e)
        {
            var item = sender as ListViewItem;
            if (item != null)
            {
                var index =
                    logFilesView2.Items.Cast<VirtualLogFile>().ToList().IndexOf((VirtualLogFile)item.DataContext);

                if (IsWinXP)
                {
                    item.Background = SystemColors.HighlightBrush;
                }
                else
                {
                    item.BorderBrush = Brushes.Black;
                }
                SetCurrentFrame(index);
            }
        }


        void LogFilesItem_MouseLeave(object sender, MouseEventArgs e)
        {
            var item = sender as ListViewItem;
            if (item != null)
            {
                if (IsWinXP)
                {
                    item.Background = SystemColors.ControlLightLightBrush;
                }
                else
                {
                    item.BorderBrush = Brushes.Transparent;
                }
                HideFrame();
            }
        }


        /// <summary>
        /// A double click reports the selected files through LogFileClicked; an empty selection
        /// raises nothing.
        /// </summary>
        void LogFileItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            List<VirtualLogFile> files = logFilesView2.SelectedItems.Cast<VirtualLogFile>().ToList();
            if (files != null && files.Count > 0)
            {
                OnLogFilesClicked(files);
            }
        }


        /// <summary>
        /// Identifies which slider line was pressed, remembers it as the one being dragged and
        /// holds auto refresh for that slider.
        /// </summary>
        void Slider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (sender == sliderStart.GetSlider())
                {
                    OnSuspendAutoRefresh(SliderEnum.Start);
                    moving = sliderStart;
                }
                else if (sender == sliderEnd.GetSlider())
                {
                    OnSuspendAutoRefresh(SliderEnum.End);
                    moving = sliderEnd;
                }
                else if (sender == sliderCurrent.GetSlider())
                {
                    OnSuspendAutoRefresh(SliderEnum.Current);
                    moving = sliderCurrent;
                }
            }
        }


        void Slider_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Cursor != Helpers.CursorGrabbed &&
                moving == null)
                Cursor = Helpers.CursorGrab;
        }


        /// <summary>
        /// Over a slider line the cursor becomes SizeWE, which is what a left press checks to start
        /// a slider drag instead of a pan.
        /// </summary>
        void Slider_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Cursor != Helpers.CursorGrabbed &&
                Cursor != Cursors.Wait)
                Cursor = Cursors.SizeWE;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Draws or repositions all three sliders, with start first and end last.
        /// </summary>
        void DrawSliders()
        {
            DrawSlider(SliderEnum.Start);
            DrawSlider(SliderEnum.Current);
            DrawSlider(SliderEnum.End);
        }


        /// <summary>
        /// Commits a finished drag: it closes and resets the tooltip, converts the dragged slider's
        /// pixel position back to a time, and does the same for the current slider if a collision
        /// moved it away from its time. The wait cursor is shown during the update.
        /// </summary>
        void SliderMoved()
        {
            if (moving != null)
            {
                moving.ToolTip.IsOpen = false;
                moving.ToolTip.HorizontalOffset = 0;
                moving.ToolTip.VerticalOffset = 0;
                toolTipOpened = false;

                Cursor = Cursors.Wait;

                UpdateTimes(moving.Type);

                if (sliderCurrent.GetLeftPosition() != ConvertTimeToDistance(SliderCurrent - StartDate))
                {
                    UpdateTimes(SliderEnum.Current);
                }

                Cursor = Cursors.Arrow;
            }

            moving = null;
        }


        /// <summary>
        /// On the first call for a slider this creates its line on the slider canvas and returns.
        /// Later calls resize the line and move it to the slider's time. Before any rebuild, or
        /// without a slider canvas, it does nothing.
        /// </summary>
        void DrawSlider(SliderEnum slider)
        {
            if (canvasSliders != null && canDrawSliders)
            {
                //Compute the height of the timlines
                double height = 0;

                // Sums the heights of the file rows, skipping the first and last children, which
                // are the grid and slider canvases.
                for (int i = 1; i < timeLines.Children.Count - 1; i++)
                {
                    height += ((Canvas)timeLines.Children[i]).Height;
                }

                // Apply to the sliders
                double maxHeight = timelineBorder.Height - height -
                                   timelineTime.ActualHeight -
                                   timelineBorder.BorderThickness.Top -
                                   timelineBorder.BorderThickness.Bottom - 2;

                // The slider canvas takes the border height minus the rows, the axis, the border
                // thickness and 2 px, and never goes below zero.
                canvasSliders.Height = maxHeight > 0 ? maxHeight : 0;

                if (slider == SliderEnum.Start)
                {
                    if (sliderStart == null)
                    {
                        var line = grid.DrawLine(canvasSliders, SliderStart, Brushes.Black,
                                                 ConvertTimeToDistance(SliderStart - StartDate),
                                                 4, 1);
                        line.MouseEnter += Slider_MouseEnter;
                        line.MouseLeave += Slider_MouseLeave;
                        line.MouseDown += Slider_MouseDown;

                        sliderStart = new CustomSlider(line, slider, canvasSliders,
                                                       TimelineItem_MouseEnter, TimelineItem_MouseLeave);
                        return;
                    }

                    sliderStart.SetHeight(-LineHeight * (timeLines.Children.Count - 2));
                    SetSliderPosition(ConvertTimeToDistance(SliderStart - StartDate), slider);
                }
                else if (slider == SliderEnum.End)
                {
                    if (sliderEnd == null)
                    {
                        var line = grid.DrawLine(canvasSliders, SliderEnd, Brushes.Black,
                                                  ConvertTimeToDistance(SliderEnd - StartDate),
                                                  4, 1);
                        line.MouseEnter += Slider_MouseEnter;
                        line.MouseLeave += Slider_MouseLeave;
                        line.MouseDown += Slider_MouseDown;

                        sliderEnd = new CustomSlider(line, slider, canvasSliders,
                                                     TimelineItem_MouseEnter, TimelineItem_MouseLeave);
                        return;
                    }

                    sliderEnd.SetHeight(-LineHeight * (timeLines.Children.Count - 2));
                    SetSliderPosition(ConvertTimeToDistance(SliderEnd - StartDate), slider);
                }
                else if (slider == SliderEnum.Current)
                {
                    if (sliderCurrent == null)
                    {
                        // The current slider is blue and drawn with different line arguments from
                        // the black start and end sliders.
                        var line = grid.DrawLine(canvasSliders, SliderCurrent, Brushes.Blue,
                                                 ConvertTimeToDistance(SliderCurrent - StartDate),
                                                 3, 10);
                        line.MouseEnter += Slider_MouseEnter;
                        line.MouseLeave += Slider_MouseLeave;
                        line.MouseDown += Slider_MouseDown;

                        sliderCurrent = new CustomSlider(line, slider, canvasSliders,
                                                         TimelineItem_MouseEnter, TimelineItem_MouseLeave);
                        return;
                    }

                    sliderCurrent.SetHeight(-LineHeight * (timeLines.Children.Count - 2));
                    SetSliderPosition(ConvertTimeToDistance(SliderCurrent - StartDate), slider);
                }
            }
        }


        /// <summary>
        /// Moves each slider that has a value to its time's pixel; sliders still at MinValue are
        /// left alone.
        /// </summary>
        void UpdateSliders()
        {
            if (SliderStart != DateTime.MinValue)
                SetSliderPosition(ConvertTimeToDistance(SliderStart - StartDate), SliderEnum.Start);
            if (SliderEnd != DateTime.MinValue)
                SetSliderPosition(ConvertTimeToDistance(SliderEnd - StartDate), SliderEnum.End);
            if (SliderCurrent != DateTime.MinValue)
                SetSliderPosition(ConvertTimeToDistance(SliderCurrent - StartDate), SliderEnum.Current);
        }


        void SlidersVisible(bool visible)
        {
            if (sliderStart != null)
                sliderStart.SetVisibility(visible ? Visibility.Visible : Visibility.Hidden);

            if (sliderEnd != null)
                sliderEnd.SetVisibility(visible ? Visibility.Visible : Visibility.Hidden);

            if (sliderCurrent != null)
                sliderCurrent.SetVisibility(visible ? Visibility.Visible : Visibility.Hidden);
        }


        /// <summary>
        /// Converts a slider's pixel position back into its time property, but only when it differs
        /// by more than 500 ms. Pixel rounding therefore cannot retrigger the filter: at 3600 px
        /// per hour one pixel is a second, so a sub-pixel change stays under the threshold.
        /// </summary>
        public void UpdateTimes(SliderEnum slider)
        {
            if (slider == SliderEnum.Start)
            {
                var date = new DateTime(ConvertDistanceToTime(sliderStart.GetLeftPosition()).Ticks + StartDate.Ticks);
                double milis = (SliderStart - date).TotalMilliseconds;
                if (milis > 500 || milis < -500)
                    SliderStart = date;
            }
            else if (slider == SliderEnum.End)
            {
                var date = new DateTime(ConvertDistanceToTime(sliderEnd.GetLeftPosition()).Ticks + StartDate.Ticks);
                double milis = (SliderEnd - date).TotalMilliseconds;
                if (milis > 500 || milis < -500)
                    SliderEnd = date;
            }
            else if (slider == SliderEnum.Current)
            {
                var date = new DateTime(ConvertDistanceToTime(sliderCurrent.GetLeftPosition()).Ticks + StartDate.Ticks);
                double milis = (SliderCurrent - date).TotalMilliseconds;
                if (milis > 500 || milis < -500)
                    SliderCurrent = date;
            }
        }

        /// <summary>
        /// Places a slider at a pixel position and sets its tooltip to the time there; positions of
        /// 0 or less are ignored. Moving the start or end slider also raises ResetPeriod.
        /// </summary>
        public void SetSliderPosition(double position, SliderEnum slider)
        {
            if (position > 0)
            {
                string tip;
                try
                {
                    tip = (StartDate + ConvertDistanceToTime(position)).ToString("yyyy-M-d HH:mm:ss");
                }
                catch (ArgumentOutOfRangeException)
                {
                    tip = DateTime.MaxValue.ToString("yyyy-M-d HH:mm:ss");
                }

                if (slider == SliderEnum.Start && sliderStart != null)
                {
                    // When the grid is taller than all rows, the line's Y1 is stretched to the
                    // grid height minus the file rows.
                    if (mainGrid.ActualHeight > LineHeight * timeLines.Children.Count)
                        sliderStart.GetSlider().Y1 = mainGrid.ActualHeight - LineHeight * (timeLines.Children.Count - 2);
                    sliderStart.SetLeftPosition(position, WindowStart);
                    sliderStart.SetTooltip(tip);
                    OnResetPeriod();
                }
                else if (slider == SliderEnum.End && sliderEnd != null)
                {
                    if (mainGrid.ActualHeight > LineHeight * timeLines.Children.Count)
                        sliderEnd.GetSlider().Y1 = mainGrid.ActualHeight - LineHeight * (timeLines.Children.Count - 2);
                    sliderEnd.SetLeftPosition(position, WindowEnd);
                    sliderEnd.SetTooltip(tip);
                    OnResetPeriod();
                }
                else if (slider == SliderEnum.Current && sliderCurrent != null)
                {
                    if (mainGrid.ActualHeight > LineHeight * timeLines.Children.Count)
                        sliderCurrent.GetSlider().Y1 = mainGrid.ActualHeight - LineHeight * (timeLines.Children.Count - 2);
                    sliderCurrent.SetLeftPosition(position, -1);
                    sliderCurrent.SetTooltip(tip);
                }
            }
        }


        /// <summary>
        /// Zooms by one tenth per step while keeping a point in place. It acts only with Ctrl held
        /// or with delta 0, and a step is skipped if it would cross MaxUnitSize or MinUnitSize.
        /// </summary>
        public void Zoom(Point absolutePos, Point relativePos, int delta)
        {
            if (ctrl || delta == 0)
            {
                if (timelineHorizontalScroll.ExtentWidth > 0)
                {
                    // Only the first wheel step after Ctrl is pressed records an undo entry, so
                    // one Ctrl session undoes as a whole.
                    if (ctrl && wheelFirst)
                    {
                        historyStack.Push(UnitSize, WindowStart);
                        wheelFirst = false;
                    }

                    // Keeps the zoom point still: it stores the point as a fraction of the extent
                    // and of the viewport. For example, 1000 of 4000 and 200 of 800 are both 0.25.
                    // After a 10 percent zoom the extent is 4400, so the scroll becomes 1100 − 200
                    // = 900, leaving the point 200 px into the view.
                    double offsetX = absolutePos.X / timelineHorizontalScroll.ExtentWidth;
                    double relX = relativePos.X / timelineHorizontalScroll.ViewportWidth;

                    if (delta > 0)
                    {
                        if (unitSize + unitSize / 10 < MaxUnitSize)
                            unitSize += unitSize / 10;
                    }
                    else if (delta < 0)
                    {
                        if (unitSize - unitSize / 10 > MinUnitSize)
                            unitSize -= unitSize / 10;
                    }

                    UnitSize = unitSize;

                    // computeWindow is off while layout and scrolling settle, so intermediate
                    // scroll events do not recompute the window; the window is computed once
                    // afterwards.
                    computeWindow = false;
                    timeLines.UpdateLayout();

                    timelineHorizontalScroll.ScrollToHorizontalOffset(timelineHorizontalScroll.ExtentWidth * offsetX - timelineHorizontalScroll.ViewportWidth * relX);
                    timelineHorizontalScroll.UpdateLayout();

                    computeWindow = true;

                    timelineHorizontalScroll_ScrollChanged(null, null);
                    timelineVerticalScroll_ScrollChanged(null, null);
                }
            }
        }


        /// <summary>
        /// Scrolls the list and the rows by one row height, up for a positive delta and down
        /// otherwise, keeping them aligned.
        /// </summary>
        public void Scroll(int delta)
        {
            var logViewer = (ScrollViewer)Helpers.GetScrollViewer(logFilesView2);

            if (delta > 0)
            {
                logViewer.ScrollToVerticalOffset(logViewer.VerticalOffset - LineHeight);
                timelineVerticalScroll.ScrollToVerticalOffset(timelineVerticalScroll.VerticalOffset - LineHeight);
            }
            else
            {
                timelineVerticalScroll.ScrollToVerticalOffset(timelineVerticalScroll.VerticalOffset + LineHeight);
                logViewer.ScrollToVerticalOffset(logViewer.VerticalOffset + LineHeight);
            }

            timelineVerticalScroll.UpdateLayout();
        }


        /// <summary>
        /// Begins a rectangle zoom: it saves an undo entry, captures the mouse and starts the
        /// zoomer at the pointer x. The rectangle's vertical extent is derived from the viewport
        /// and the slider canvas height.
        /// </summary>
        void ZoomerStart(Color color)
        {
            zoomer.Color = color;
            historyStack.Push(UnitSize, WindowStart);
            timeLines.CaptureMouse();

            Cursor = Cursors.Arrow;

            zoomer.SetVisible(true);
            zoomer.SetStart(Mouse.GetPosition(timeLines).X,
                            timelineVerticalScroll.ViewportHeight -
                            ((Canvas)timeLines.Children[timeLines.Children.Count - 1]).Height,
                            timelineVerticalScroll.ExtentHeight - timelineVerticalScroll.VerticalOffset -
                            timelineVerticalScroll.ViewportHeight);
        }


        /// <summary>
        /// Zooms so the selected span fills the visible width and scrolls to its start. With
        /// moveSliders the start and end sliders take the span's bounds, and the current slider is
        /// clamped into them.
        /// </summary>
        void ZoomerEnd(bool moveSliders)
        {
            timeLines.ReleaseMouseCapture();
            zoomer.SetVisible(false);

            TimeSpan startTime = ConvertDistanceToTime(zoomer.Start);
            TimeSpan endTime = ConvertDistanceToTime(zoomer.End);

            if (moveSliders)
            {
                SliderStart = Dates.TimelineStart + ConvertDistanceToTime(zoomer.Start);
                SliderEnd = Dates.TimelineStart + ConvertDistanceToTime(zoomer.End);

                if (SliderCurrent < SliderStart)
                    SliderCurrent = SliderStart;
                else if (SliderCurrent > SliderEnd)
                    SliderCurrent = SliderEnd;
            }

            computeWindow = false;
            // Example: a selection from 100 to 300 px at 100 px per hour covers 2 hours, so with
            // an 800 px view the new scale is 400 px per hour.
            UnitSize = timelineVisibleWidth / ((endTime - startTime).TotalHours);

            timeLines.UpdateLayout();
            timelineHorizontalScroll.ScrollToHorizontalOffset(ConvertTimeToDistance(startTime));
            timelineHorizontalScroll.UpdateLayout();

            computeWindow = true;

            timelineHorizontalScroll_ScrollChanged(null, null);
            timelineVerticalScroll_ScrollChanged(null, null);
        }


        void ZoomerMove()
        {
            zoomer.SetEnd(Mouse.GetPosition(timeLines).X,
                          timelineVerticalScroll.ViewportHeight -
                          ((Canvas)timeLines.Children[timeLines.Children.Count - 1]).Height,
                          timelineVerticalScroll.ExtentHeight - timelineVerticalScroll.VerticalOffset -
                          timelineVerticalScroll.ViewportHeight);
        }


        /// <summary>
        /// Shows the whole timeline: it resets every row's window to the left edge and fits the
        /// scale to the range. The sliders go to the file span padded by 15 px at the old scale,
        /// and the view is marked as the default filter.
        /// </summary>
        public void SetEntireRange()
        {
            if (timelines.Count > 0)
            {
                double needed = timelineVisibleWidth / ((Dates.TimelineEnd - Dates.TimelineStart).TotalHours);
                DateTime start = Dates.FirstFileStart - ConvertDistanceToTime(15, unitSize);
                DateTime end = Dates.LastFileEnd + ConvertDistanceToTime(15, unitSize);

                foreach (var timeline in timelines)
                {
                    timeline.Value.WindowEnd = timelineVisibleWidth;
                    timeline.Value.WindowStart = 0;
                }

                // Compared at five decimals so a nearly equal scale does not trigger a refit.
                if (Math.Round(UnitSize, 5) != Math.Round(needed, 5))
                {
                    isShownEntire = true;

                    unitSize = needed;

                    // With updates suspended, setting the start slider does not run the filter;
                    // only the end assignment after it reports the new pair.
                    updateSuspended = true;
                    SliderStart = start;
                    updateSuspended = false;

                    SliderEnd = end;
                    UnitSize = unitSize;
                }

                if (SliderStart != start || SliderEnd != end)
                {
                    SliderStart = start;
                    SliderEnd = end;

                    DefaultTimeFilter = true;
                }
            }
        }


        /// <summary>
        /// For online views, starts the filter at the local current time with an open end, zooms to
        /// the maximum scale and scrolls so the start slider sits a tenth of the width from the
        /// left.
        /// </summary>
        public void SetFromNowRange()
        {
            if (timelines.Count > 0 && Online)
            {
                updateSuspended = true;
                SliderStart = DateTime.UtcNow + DateTimeOffset.Now.Offset; //now + offset (now + 2, now etc)
                SliderEnd = DateTime.MaxValue;
                updateSuspended = false;

                SliderCurrent = SliderStart;
                UnitSize = MaxUnitSize;

                double offsetX = ConvertTimeToDistance(SliderStart - Dates.TimelineStart);

                timelineHorizontalScroll.ScrollToHorizontalOffset(offsetX - timelineVisibleWidth / 10);
            }
        }


        /// <summary>
        /// Shows the last period before the data end. The scale makes the period fill four fifths
        /// of the width; for example, with a 1000 px width and a 2-hour period it is 400 px per
        /// hour, or 800 px for the period. The window starts a tenth of the width left of the start
        /// slider. A non-positive period shows the entire range.
        /// </summary>
        public void SetLastPeriodRange()
        {
            TimeSpan range = Helpers.ParseDateTimeOffset(LastPeriodValue, LastPeriod);

            if (timelines.Count > 0)
            {
                if (range.Ticks > 0)
                {
                    UnitSize = (timelineVisibleWidth - timelineVisibleWidth / 5) /
                               ((Dates.TimelineEnd - (Dates.TimelineEnd - range)).TotalHours);

                    updateSuspended = true;
                    SliderEnd = Dates.LastFileEnd;

                    // The start is clipped to the first file start when the period reaches further
                    // back than the data.
                    if (Dates.FirstFileStart < Dates.LastFileEnd - range)
                    {
                        SliderStart = Dates.LastFileEnd - range;
                    }
                    else
                    {
                        SliderStart = Dates.FirstFileStart;
                    }
                    updateSuspended = false;

                    SliderCurrent = SliderStart;

                    // Uses the start slider's drawn position, which was updated when SliderStart
                    // was set above, so the assignments must stay in this order.
                    WindowEnd = sliderStart.GetLeftPosition() - timelineVisibleWidth / 10 + timelineVisibleWidth;
                    WindowStart = sliderStart.GetLeftPosition() - timelineVisibleWidth / 10;

                    timelineHorizontalScroll.ScrollToHorizontalOffset(WindowStart);
                }
                else
                {
                    SetEntireRange();
                }
            }
        }


        /// <summary>
        /// Centres a filter on AtPosition with backward and forward offsets, scaled so both offsets
        /// fill four fifths of the width. The time must lie strictly inside the timeline. Offsets
        /// are clipped to the timeline bounds.
        /// </summary>
        public void SetAtPosition()
        {
            DateTime at = AtPosition;

            if (at != DateTime.MinValue)
            {
                TimeSpan offsetBackward = Helpers.ParseDateTimeOffset(OffsetBackwardValue, OffsetBackward);
                TimeSpan offsetForward = Helpers.ParseDateTimeOffset(OffsetForwardValue, OffsetForward);

                if (at < Dates.TimelineEnd && at > Dates.TimelineStart)
                {
                    bool endReference = false;
                    updateSuspended = true;

                    UnitSize = (timelineVisibleWidth - timelineVisibleWidth / 5) /
                               ((offsetForward + offsetBackward).TotalHours);

                    // When the backward offset is clipped, the view is later anchored on the end
                    // slider, centred, instead of on the start slider.
                    if (at - offsetBackward > Dates.TimelineStart)
                    {
                        SliderStart = at - offsetBackward;
                    }
                    else
                    {
                        SliderStart = Dates.TimelineStart;
                        endReference = true;
                    }

                    if (at + offsetForward < Dates.TimelineEnd)
                    {
                        SliderEnd = at + offsetForward;
                    }
                    else
                    {
                        SliderEnd = Dates.TimelineEnd;
                    }

                    updateSuspended = false;

                    SliderCurrent = at;

                    if (endReference)
                    {
                        WindowEnd = sliderEnd.GetLeftPosition() - timelineVisibleWidth / 2 + timelineVisibleWidth;
                        WindowStart = sliderEnd.GetLeftPosition() - timelineVisibleWidth / 2;

                        timelineHorizontalScroll.ScrollToHorizontalOffset(WindowStart);
                        return;
                    }

                    WindowEnd = sliderStart.GetLeftPosition() - timelineVisibleWidth / 10 + timelineVisibleWidth;
                    WindowStart = sliderStart.GetLeftPosition() - timelineVisibleWidth / 10;

                    timelineHorizontalScroll.ScrollToHorizontalOffset(WindowStart);
                }
            }
        }


        /// <summary>
        /// Refits after a width change. If the whole data fits, the full range is refitted.
        /// Otherwise, outside a resize, the slider range is scaled to a seventh of the width with
        /// the view ending 100 px past the end slider. During a resize the current scale and window
        /// are kept and everything is redrawn. The resize flag is cleared at the end.
        /// </summary>
        void FixZoomIfNecesarry()
        {
            if (isShownEntire)
            {
                unitSize = timelineVisibleWidth / ((Dates.TimelineEnd - Dates.TimelineStart).TotalHours);

                computeWindow = true;
                WindowEnd = timelineVisibleWidth;
                WindowStart = 0;
                UnitSize = unitSize;

                timelineVerticalScroll_ScrollChanged(null, null);
                timelines[TimeAxis].grid.DrawnOnce = false;

                if (timelineInitialized && canvasGrid.ActualWidth > timelineVisibleWidth)
                    grid.DrawTimeLineGrid(canvasGrid, Math.Max(DesiredSize.Height, timeLines.ActualHeight));
            }
            else if (!resizing)
            {
                // Example: a 700 px width and a 1-hour slider range give 700 / 7 = 100 px per
                // hour, so the range covers 100 px.
                unitSize = timelineVisibleWidth / ((Dates.SliderEnd - Dates.SliderStart).TotalHours * 7);
                computeWindow = true;
                UnitSize = unitSize;
                WindowEnd = ConvertTimeToDistance(Dates.SliderEnd - Dates.TimelineStart) + 100;
                grid.DrawnOnce = false;
                WindowStart = WindowEnd - timelineVisibleWidth;
                timelineHorizontalScroll.ScrollToHorizontalOffset(WindowStart);
                timelineVerticalScroll_ScrollChanged(null, null);
            }
            else if (resizing)
            {
                UpdateUnitSize();

                // The end is set one pixel beyond the width and the start is then derived from it.
                WindowEnd = WindowStart + timelineVisibleWidth + 1;
                grid.DrawnOnce = false;
                WindowStart = WindowEnd - timelineVisibleWidth;

                if (timelineInitialized)
                    grid.DrawTimeLineGrid(canvasGrid, Math.Max(DesiredSize.Height, timeLines.ActualHeight));
                DrawSliders();

                timelines[TimeAxis].DrawTimeGrid = true;
                timelines[TimeAxis].DrawBackGround();
            }
            resizing = false;
        }


        /// <summary>
        /// Time to pixels is hours times the scale; for example, 90 minutes at 100 px per hour is
        /// 150 px. An infinite scale gives 0.
        /// </summary>
        internal double ConvertTimeToDistance(TimeSpan span)
        {
            if (Double.IsInfinity(UnitSize))
            {
                return 0;
            }

            return (span.TotalHours * UnitSize);
        }


        /// <summary>
        /// Pixels to time uses the given scale, or the current UnitSize when it is 0. The constants
        /// convert hours to ticks: 60 × 60 × 1000 × 10000. For example, 20 px at 120 px per hour is
        /// 1/6 hour, or 10 minutes.
        /// </summary>
        internal TimeSpan ConvertDistanceToTime(double theDistance, double theUnitySize = 0)
        {
            if (theUnitySize == 0)
                theUnitySize = UnitSize;

            return new TimeSpan((long)(theDistance / theUnitySize * 60 * 60 * 1000 * 10000));

        }

        /// <summary>
        /// Returns the select items of the listview
        /// </summary>
        /// <returns></returns>
        internal IList GetSelectedItems()
        {
            return logFilesView2.SelectedItems;
        }


        /// <summary>
        /// After split files change, forces a rescale and redraws the axis and grid. When auto
        /// scroll and AutoMove are both on, it scrolls so the current slider sits at nine tenths of
        /// the visible width.
        /// </summary>
        public void SplitFilesChanged()
        {
            if (timelines.Count > 0)
            {
                UpdateUnitSize();
                timelines[TimeAxis].DrawTimeGrid = true;

                grid.DrawTimeLineGrid(canvasGrid, Math.Max(DesiredSize.Height, timeLines.ActualHeight));

                if (autoscroll && AutoMove)
                {
                    timelineHorizontalScroll.ScrollToHorizontalOffset(sliderCurrent.GetLeftPosition() - timelineVisibleWidth * 9 / 10);
                }
            }
        }


        /// <summary>
        /// Stores the auto scroll and refresh settings; with both auto refresh and AutoMove on, the
        /// end slider jumps to the timeline end.
        /// </summary>
        public void AutoMoveTimelineAndUpdateSettings(bool autoScroll, bool autoRefresh)
        {
            autoscroll = autoScroll;
            autorefresh = autoRefresh;

            if (autorefresh && AutoMove)
                SliderEnd = Dates.TimelineEnd;

            OnResumeAutoRefresh();
        }


        public void UpdateTimelineDueRefresh(bool manualRefresh)
        {
            if (manualRefresh)
                SliderEnd = Dates.TimelineEnd;

            OnResumeAutoRefresh();
        }


        /// <summary>
        /// Keeps the current time if it lies strictly between start and end; otherwise it returns
        /// their midpoint, for example 11:00 for a 10:00 to 12:00 range.
        /// </summary>
        DateTime ComputeCurrentIfRequired(TimelineDates dates)
        {
            if (dates.SliderCurrent < dates.SliderEnd && dates.SliderCurrent > dates.SliderStart)
            {
                return dates.SliderCurrent;
            }

            return new DateTime(dates.SliderStart.Ticks +
                                (dates.SliderEnd - dates.SliderStart).Ticks / 2);
        }


        /// <summary>
        /// Reports the slider values as the time filter and copies start and end into Dates. It
        /// runs only after a rebuild has initialized the timeline.
        /// </summary>
        private void TimeFilterChanged()
        {
            if (timelineInitialized)
            {
                bool startChanged = false, endChanged = false;

                if (SliderStart != Dates.SliderStart)
                {
                    startChanged = true;
                }

                if (SliderEnd != Dates.SliderEnd)
                {
                    endChanged = true;
                }

                // Offline, if a bound moved while both its old and new values stay outside the
                // data, before the first file or after the last, and the other bound did not move,
                // the matching entries cannot change. The event is then raised with updateFilters
                // false and the default flag is left as is.
                if (!Online &&
                    (Dates.FirstFileStart > SliderStart && Dates.FirstFileStart > Dates.SliderStart && !endChanged
                    || Dates.LastFileEnd < SliderEnd && Dates.LastFileEnd < Dates.SliderEnd && !startChanged)
                   )
                {
                    OnTimeChanged(SliderStart, SliderEnd, SliderCurrent, false, CurrentIndex);
                }
                else
                {
                    OnTimeChanged(SliderStart, SliderEnd, SliderCurrent, true, CurrentIndex);
                    DefaultTimeFilter = false;
                }

                if (SliderStart != Dates.SliderStart)
                {
                    Dates.SliderStart = SliderStart;
                }

                if (SliderEnd != Dates.SliderEnd)
                {
                    Dates.SliderEnd = SliderEnd;
                }
            }
        }


        /// <summary>
        /// Lowers UnitSize by a tiny amount so the dependency property sees a new value and its
        /// callback rebuilds rows and grid even when the scale is effectively unchanged.
        /// </summary>
        void UpdateUnitSize()
        {
            UnitSize -= 0.00000001;
        }

        /// <summary>
        /// Updates the timeline and the grid.
        /// </summary>
        /// <param name="newValue"></param>
        void UpdateUnitSize(double newValue)
        {
            // Applies a new scale to everything: it regenerates each row's intervals at a 20 px
            // granularity, resizes rows to the full timeline width, clears the grid canvas except
            // the frame, redraws the grid and axis when the canvas fits the view, and redraws the
            // sliders. An infinite value is ignored.
            if (!Double.IsInfinity(newValue))
            {
                // isShownEntire records whether the file span fits in the visible width at the new
                // scale; FixZoomIfNecesarry uses it on the next width change.
                if (ConvertTimeToDistance(Dates.LastFileEnd - Dates.FirstFileStart) < timelineVisibleWidth)
                    isShownEntire = true;
                else
                    isShownEntire = false;

                grid.DrawnOnce = false;
                grid.UnitSize = newValue;
                unitSize = newValue;

                var list = new ConcurrentDictionary<String, List<Tuple<DateTime, DateTime>>>();
                granularity = ConvertDistanceToTime(20, 0);

                foreach (var timeline in timelines)
                {
                    list.GetOrAdd(timeline.Key, GenerateItems(timeline.Value.LogFile, granularity));
                }

                foreach (var t in timelines)
                {
                    t.Value.UnitSize = newValue;
                    t.Value.Items = list[t.Key];
                    // Every row is as wide as the whole timeline at this scale, which sets the
                    // horizontal scroll extent.
                    t.Value.Width = (ConvertTimeToDistance(EndDate - StartDate));
                }

                canvasGrid.Children.Clear();
                canvasGrid.Children.Add(frame);

                if (timelineInitialized && canvasGrid.ActualWidth <= timelineVisibleWidth)
                {
                    grid.DrawTimeLineGrid(canvasGrid, Math.Max(DesiredSize.Height, timeLines.ActualHeight));
                    timelines[TimeAxis].DrawTimeGrid = true;
                    timelines[TimeAxis].DrawBackGround();
                }
                DrawSliders();
            }
        }


        /// <summary>
        /// Shows the highlight frame over a row. The top is the row index times the average row
        /// height, which is the vertical extent without the slider canvas divided by the item
        /// count. For example, 210 px for 10 items puts row 3 at 63 px.
        /// </summary>
        void SetCurrentFrame(int index)
        {
            if (frame != null)
            {
                if (!canvasGrid.Children.Contains(frame))
                    canvasGrid.Children.Add(frame);
                frame.Visibility = Visibility.Visible;

                frame.Width = timelineVisibleWidth;
                frame.Height = LineHeight - 1;

                Canvas.SetLeft(frame, WindowStart);

                if (logFilesView2.Items.Count > 0)
                {
                    Canvas.SetTop(frame, (int)(timelineVerticalScroll.ExtentHeight -
                        ((Canvas)timeLines.Children[timeLines.Children.Count - 1]).Height)
                        / (logFilesView2.Items.Count * 1.0) * index);
                }
            }
        }


        void HideFrame()
        {
            if (frame != null)
            {
                frame.Visibility = Visibility.Hidden;
            }
        }


        /// <summary>
        /// Reorders the row controls among the timeLines children. Filename sorts by control name;
        /// any other column copies the list view's current order. Each insert goes before the last
        /// child, so the slider canvas stays last.
        /// </summary>
        void SortTimeline(ListSortDirection newDir, String collumn)
        {
            var list = new List<TimeLineControl>();
            foreach (var uiElement in timeLines.Children)
            {
                if (uiElement is TimeLineControl)
                    list.Add(uiElement as TimeLineControl);
            }

            foreach (var canvas in list)
            {
                timeLines.Children.Remove(canvas);
            }

            if (collumn == "Filename")
            {
                if (newDir == ListSortDirection.Ascending)
                    foreach (var timeLine in list.OrderBy(x => x.Name))
                    {
                        timeLines.Children.Insert(timeLines.Children.Count - 1, timeLine);
                    }
                else
                    foreach (var timeLine in list.OrderByDescending(x => x.Name))
                    {
                        timeLines.Children.Insert(timeLines.Children.Count - 1, timeLine);
                    }
            }
            else
            {
                // Rows are matched to list items through Helpers.CreateFilename, the same function
                // AddFile uses to name them.
                foreach (var item in logFilesView2.Items)
                {
                    timeLines.Children.Insert(timeLines.Children.Count - 1,
                                              list.First(
                                                  x => x.Name == Helpers.CreateFilename(((VirtualLogFile)item).LogFile.FileName)));
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        ///   Index representing the current, active logfile selected in the listview in lower left corner
        /// </summary>
        public int CurrentIndex { get; set; }

        /// <summary>
        /// Dates internally keeping track of last and other external dates for refresh's sake
        /// </summary>
        public TimelineDates Dates { get; set; }

        /// <summary>
        /// Height of the time axis header above the file lines
        /// </summary>
        public double HeaderHeight { get; set; }

        /// <summary>
        /// Log manager holding the filter specification per log file
        /// </summary>
        public LogManager Manager { get; set; }

        /// <summary>
        ///     Height for each represented file in the Timeline (as well as in the listview left)
        /// </summary>
        public Double LineHeight
        {
            get { return (Double)GetValue(LineHeightProperty); }
            set { SetValue(LineHeightProperty, value); }
        }


        /// <summary>
        /// Row height changes are passed to the grid drawer, which uses them for its line layout.
        /// </summary>
        static void OnLineHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timeline = d as TimeLine;
            if (timeline != null)
            {
                timeline.grid.LineHeight = (Double)e.NewValue;
            }
        }


        /// <summary>
        /// Minimum unit width, so the unit is not scaled to smaller than referenced
        /// </summary>
        public Double MinimumUnitWidth
        {
            get { return (Double)GetValue(MinimumUnitWidthProperty); }
            set { SetValue(MinimumUnitWidthProperty, value); }
        }


        static void OnMinimumUnitWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timeline = d as TimeLine;
            if (timeline != null)
            {
                timeline.grid.MinimumUnitWidth = (Double)e.NewValue;
            }
        }


        /// <summary>
        ///     Unit size in pixels of every represented file part in the Timeline
        /// </summary>
        public Double UnitSize
        {
            get
            {
                return (Double)GetValue(UnitSizeProperty);
            }
            set
            {
                // Clamps the scale into MinUnitSize to MaxUnitSize; for example, with bounds 40
                // and 1000, 2000 becomes 1000 and 10 becomes 40. For a zero-length timeline the
                // current value is written back, so the scale does not change.
                SetValue(UnitSizeProperty,
                         Dates.TimelineStart == Dates.TimelineEnd ? UnitSize : value > MaxUnitSize ? MaxUnitSize
                            : value < MinUnitSize ? MinUnitSize : value);
            }
        }


        /// <summary>
        /// Any scale change ends the default-filter state and rebuilds the rows and grid at the new
        /// scale.
        /// </summary>
        static void OnUnitSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timeline = d as TimeLine;
            if (timeline != null)
            {
                timeline.DefaultTimeFilter = false;
                timeline.UpdateUnitSize((Double)e.NewValue);
            }
        }


        /// <summary>
        ///  Minimum unit size of period represented in a line of timeline
        /// </summary>
        public Double MinUnitSize
        {
            get { return (Double)GetValue(MinUnitSizeProperty); }
            set { SetValue(MinUnitSizeProperty, value); }
        }


        /// <summary>
        /// Maximum unit size of period represented in a line of timeline
        /// </summary>
        public Double MaxUnitSize
        {
            get { return (Double)GetValue(MaxUnitSizeProperty); }
            set { SetValue(MaxUnitSizeProperty, value); }
        }


        /// <summary>
        /// Unit size of period represented in a line of timeline, that can fit the whole
        /// log file period in the visible window
        /// </summary>
        public Double NormalUnitSize
        {
            get { return (Double)GetValue(NormalUnitSizeProperty); }
            set { SetValue(NormalUnitSizeProperty, value); }
        }


        /// <summary>
        /// Start date represented at the LEFT of line which is the LEFT of visible and 'active' window
        /// </summary>
        public DateTime StartDate
        {
            get
            {
                return (DateTime)GetValue(StartDateProperty);
            }

            set { SetValue(StartDateProperty, value); }
        }


        /// <summary>
        /// The new start goes to the grid drawer, is redrawn once initialized, and is copied into
        /// every row.
        /// </summary>
        static void OnStartDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timeline = d as TimeLine;
            if (timeline != null)
            {
                timeline.grid.StartDate = (DateTime)e.NewValue;
                if (timeline.timelineInitialized)
                    timeline.grid.DrawTimeLineGrid(timeline.canvasGrid,
                                                   Math.Max(timeline.DesiredSize.Height,
                                                            timeline.timeLines.ActualHeight));

                foreach (var t in timeline.timelines)
                {
                    t.Value.TimelineStart = (DateTime)e.NewValue;
                }
            }
        }


        /// <summary>
        /// End date represented at the RIGHT of line - which is the RIGHT of visible and 'active' window
        /// </summary>
        public DateTime EndDate
        {
            get
            {
                return (DateTime)GetValue(EndDateProperty);
            }

            set { SetValue(EndDateProperty, value); }
        }


        static void OnEndDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timeline = d as TimeLine;
            if (timeline != null)
            {
                timeline.grid.EndDate = (DateTime)e.NewValue;
                if (timeline.timelineInitialized)
                    timeline.grid.DrawTimeLineGrid(timeline.canvasGrid,
                                                   Math.Max(timeline.DesiredSize.Height, timeline.timeLines.ActualHeight));

                foreach (var t in timeline.timelines)
                {
                    t.Value.TimelineEnd = (DateTime)e.NewValue;
                }
            }
        }


        /// <summary>
        ///  Horizontal scroll offset of the timeline - WindowStart is with respect to StartDate
        /// </summary>
        public Double WindowStart
        {
            get
            {
                return (Double)GetValue(WindowStartProperty);
            }
            set
            {
                SetValue(WindowStartProperty, Math.Round(value, 0));
            }
        }


        /// <summary>
        /// Pushes the window start to the grid, the sliders, every row and the frame, and redraws
        /// the grid and axis. Any exception stops the update silently, such as the time-axis lookup
        /// before the axis exists.
        /// </summary>
        static void OnWindowStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var timeline = d as TimeLine;
                if (timeline != null)
                {
                    timeline.grid.WindowStart = (Double)e.NewValue;

                    if (timeline.sliderStart != null)
                        timeline.sliderStart.Resize((Double)e.NewValue);
                    // The end slider is resized with the current WindowEnd, which callers set
                    // before WindowStart.
                    if (timeline.sliderEnd != null)
                        timeline.sliderEnd.Resize(timeline.WindowEnd);

                    foreach (var t in timeline.timelines)
                    {
                        t.Value.WindowStart = (double)e.NewValue;
                    }

                    if (timeline.timelineInitialized)
                        timeline.grid.DrawTimeLineGrid(timeline.canvasGrid,
                                                       Math.Max(timeline.DesiredSize.Height, timeline.timeLines.ActualHeight));

                    timeline.timelines[TimeAxis].DrawTimeGrid = true;
                    timeline.timelines[TimeAxis].DrawBackGround();

                    Canvas.SetLeft(timeline.frame, (Double)e.NewValue);
                }
            }
            catch (Exception)
            {
                return;
            }
        }


        /// <summary>
        /// Horizontal scroll end of the timeline - WindowStart is with respect to StartDate
        /// </summary>
        public Double WindowEnd
        {
            get
            {
                return (Double)GetValue(WindowEndProperty);
            }
            set
            {
                SetValue(WindowEndProperty, Math.Round(value, 0));
            }
        }


        /// <summary>
        /// The new window end goes to the grid drawer and to every row, with no redraw here; the
        /// WindowStart change that callers make next triggers the redraw.
        /// </summary>
        static void OnWindowEndChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var Timeline = d as TimeLine;
            if (Timeline != null)
            {
                Timeline.grid.WindowEnd = (Double)e.NewValue;

                foreach (var t in Timeline.timelines)
                {
                    t.Value.WindowEnd = (double)e.NewValue;
                }
            }
        }


        /// <summary>
        /// Slider start - AKA the left slider that can be dragged (notation comes from Windows Server 2008's EventLog).
        /// Should be in same timezone as all other [Event] Logs are displayed.
        /// Mostly represented as LEFT bound in filtering (filter >= start)
        /// </summary>
        public DateTime SliderStart
        {
            get
            {
                return (DateTime)GetValue(SliderStartProperty);
            }
            set { SetValue(SliderStartProperty, value); }
        }


        /// <summary>
        /// Redraws the start slider and, unless updates are suspended, reports the new filter.
        /// </summary>
        static void OnSliderStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timeline = d as TimeLine;
            if (timeline != null)
            {
                timeline.DrawSlider(SliderEnum.Start);

                if (!updateSuspended)
                    timeline.TimeFilterChanged();
            }
        }


        /// <summary>
        /// Slider end - AKA the right slider that can be dragged (notation comes from Windows Server 2008's EventLog).
        /// Should be in same timezone as all other [Event] Logs are displayed.
        /// Mostly represented as RIGHT bound in filtering (filter <= end)
        /// </summary>
        public DateTime SliderEnd
        {
            get
            {
                return (DateTime)GetValue(SliderEndProperty);
            }
            set { SetValue(SliderEndProperty, value); }
        }


        static void OnSliderEndChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timeline = d as TimeLine;
            if (timeline != null)
            {
                timeline.DrawSlider(SliderEnum.End);

                // Moving the end before the computed timeline end means the view no longer follows
                // new data, so auto refresh is cancelled.
                if ((DateTime)e.NewValue < timeline.EndTimeline)
                    timeline.OnCancelAutoRefresh();

                if (!updateSuspended)
                {
                    timeline.TimeFilterChanged();
                }
            }
        }


        /// <summary>
        /// Slider current - AKA the middle slider that can be dragged (notation comes from Windows Server 2008's EventLog).
        /// Should be in same timezone as all other [Event] Logs are displayed.
        /// Represents a specific datetime selected somewhere in the middle of visible window
        /// </summary>
        public DateTime SliderCurrent
        {
            get
            {
                return (DateTime)GetValue(SliderCurrentProperty);
            }
            set { SetValue(SliderCurrentProperty, value); }
        }


        /// <summary>
        /// Redraws the current slider and reports the filter. With AutoMove on and the slider
        /// outside the visible width, the view is recentred on it after forcing a rescale.
        /// </summary>
        static void OnSliderCurrentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timeline = d as TimeLine;
            if (timeline != null && (DateTime)e.NewValue != (DateTime)e.OldValue)
            {
                timeline.DrawSlider(SliderEnum.Current);

                if (!updateSuspended)
                {
                    timeline.TimeFilterChanged();
                    if (timeline.sliderCurrent != null)
                    {
                        bool isInWindow = timeline.timelineHorizontalScroll.HorizontalOffset < timeline.sliderCurrent.GetLeftPosition() &&
                            timeline.timelineHorizontalScroll.HorizontalOffset + timeline.timelineVisibleWidth > timeline.sliderCurrent.GetLeftPosition();
                        if (timeline.AutoMove && !isInWindow)
                        {
                            timeline.UpdateUnitSize();
                            timeline.timelineHorizontalScroll.ScrollToHorizontalOffset(timeline.sliderCurrent.GetLeftPosition() -
                                    timeline.timelineVisibleWidth / 2);
                            timeline.WindowEnd = timeline.sliderCurrent.GetLeftPosition() + timeline.timelineVisibleWidth / 2;
                            timeline.WindowStart = timeline.sliderCurrent.GetLeftPosition() - timeline.timelineVisibleWidth / 2;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Command for the last period
        /// </summary>
        public String LastPeriod
        {
            get
            {
                return (String)GetValue(LastPeriodProperty);
            }
            set
            {
                SetValue(LastPeriodProperty, value);
            }
        }


        /// <summary>
        /// Integer number for the last period
        /// </summary>
        public String LastPeriodValue
        {
            get
            {
                return (String)GetValue(LastPeriodValueProperty);
            }
            set
            {
                SetValue(LastPeriodValueProperty, value);
            }
        }


        /// <summary>
        /// String for the forward offset period
        /// </summary>
        public String OffsetForward
        {
            get
            {
                return (String)GetValue(OffsetForwardProperty);
            }
            set
            {
                SetValue(OffsetForwardProperty, value);
            }
        }


        /// <summary>
        /// Integer for the forward offset period
        /// </summary>
        public String OffsetForwardValue
        {
            get
            {
                return (String)GetValue(OffsetForwardValueProperty);
            }
            set
            {
                SetValue(OffsetForwardValueProperty, value);
            }
        }


        /// <summary>
        /// String for the backward offset period
        /// </summary>
        public String OffsetBackward
        {
            get
            {
                return (String)GetValue(OffsetBackwardProperty);
            }
            set
            {
                SetValue(OffsetBackwardProperty, value);
            }
        }


        /// <summary>
        /// Integer for the backward offset period
        /// </summary>
        public String OffsetBackwardValue
        {
            get
            {
                return (String)GetValue(OffsetBackwardValueProperty);
            }
            set
            {
                SetValue(OffsetBackwardValueProperty, value);
            }
        }


        /// <summary>
        /// Position where the timeline should be set
        /// </summary>
        public DateTime AtPosition
        {
            get
            {
                return (DateTime)GetValue(AtPositionProperty);
            }
            set
            {
                SetValue(AtPositionProperty, value);
            }
        }


        /// <summary>
        /// Should the user interface show autoMove
        /// </summary>
        public Boolean AutoMove
        {
            get
            {
                return (Boolean)GetValue(AutoMoveProperty);
            }
            set
            {
                SetValue(AutoMoveProperty, value);
            }
        }


        /// <summary>
        /// Should the user interface show autoRefresh
        /// </summary>
        public Boolean Online
        {
            get
            {
                return (Boolean)GetValue(OnlineProperty);
            }
            set
            {
                SetValue(OnlineProperty, value);
            }
        }


        /// <summary>
        /// Assigning a collection stores it as the full file set and rebuilds only when its checked
        /// files differ from the ones shown, in either direction.
        /// </summary>
        public ObservableCollection<VirtualLogFile> SourceFiles
        {
            get
            {
                return sourceFiles;
            }
            set
            {
                allfiles = value;
                var selected = from x in value where x.IsChecked select x;
                if (selected.Except(sourceFiles).Count() != 0 || sourceFiles.Except(selected).Count() != 0)
                {
                    files = selected;
                    GenerateTimeline();
                }
            }
        }

        #endregion
    }
}
