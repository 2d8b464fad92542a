/*
 * Canvas that lays out a list of time intervals as rounded rectangles along a horizontal time axis
 * and hands the background grid to a TimelineTimeGrid. Time maps to distance linearly: hours since
 * TimelineStart multiplied by UnitSize. Dependency property changes are forwarded to the grid. A
 * WindowStart change re-lays out the intervals that overlap the visible window, except on the
 * control named as the time axis, and then redraws the grid. Rectangles are reused between
 * layouts, and intervals that start close to LastFileEnd are pulled left.
 */
namespace Rendario.Infra.LogViewer.Controls.Timeline
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using Rendario.Infra.LogViewer.Classes;

    /// <summary>
    /// This class is responsible for drawing a timeLine
    /// </summary>
    public class TimeLineControl : Canvas
    {
        // Dependency properties
        public static readonly DependencyProperty MinimumWidthProperty = DependencyProperty.Register("MinWidth", typeof(Double), typeof(TimeLineControl), new UIPropertyMetadata(0.0));
        public static readonly DependencyProperty MinimumUnitWidthProperty = DependencyProperty.Register("MinimumUnitWidth", typeof(Double), typeof(TimeLineControl), new UIPropertyMetadata(10.0, new PropertyChangedCallback(OnMinimumUnitWidthChanged)));
        public static readonly DependencyProperty DrawTimeGridProperty = DependencyProperty.Register("DrawTimeGrid", typeof(bool), typeof(TimeLineControl), new UIPropertyMetadata(true, new PropertyChangedCallback(OnDrawTimeGridChanged)));
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(List<Tuple<DateTime, DateTime>>), typeof(TimeLineControl), new UIPropertyMetadata(new List<Tuple<DateTime, DateTime>>(), new PropertyChangedCallback(OnItemsChanged)));

        /// <summary>
        /// Distance units per hour. Every time-to-distance conversion in this class depends on it.
        /// </summary>
        public static readonly DependencyProperty UnitSizeProperty = DependencyProperty.Register("UnitSize", typeof(Double), typeof(TimeLineControl),
            new UIPropertyMetadata(5.0, OnUnitSizeChanged));
        public static readonly DependencyProperty StartDateProperty = DependencyProperty.Register("StartDate", typeof(DateTime), typeof(TimeLineControl)
            , new UIPropertyMetadata(DateTime.MinValue, OnStartDateChanged));
        public static readonly DependencyProperty EndDateProperty = DependencyProperty.Register("EndDate", typeof(DateTime), typeof(TimeLineControl)
            , new UIPropertyMetadata(DateTime.MinValue, OnEndDateChanged));
        /// <summary>
        /// The window bounds are distances from TimelineStart in the same units as UnitSize, not
        /// dates.
        /// </summary>
        public static readonly DependencyProperty WindowStartProperty = DependencyProperty.Register("WindowStart", typeof(Double), typeof(TimeLineControl)
            , new UIPropertyMetadata(0.0, OnWindowStartChanged));
        public static readonly DependencyProperty WindowEndProperty = DependencyProperty.Register("WindowEnd", typeof(Double), typeof(TimeLineControl)
            , new UIPropertyMetadata(0.0, OnWindowEndChanged));
        /// <summary>
        /// Backing field for LastFileEnd, which InitializeItems uses to pull intervals near the end
        /// back to the left.
        /// </summary>
        private DateTime _lastFileEnd;

        /// <summary>
        /// Grid helper that draws the background lines onto this canvas. It receives this control
        /// and mirrors its dates, window and unit size.
        /// </summary>
        public TimelineTimeGrid grid;
        /// <summary>
        /// Constructor
        /// </summary>
        public TimeLineControl()
        {
            // Created first, because every property-changed handler here dereferences grid.
            grid = new TimelineTimeGrid(this);
            Focusable = true;

            //timelineset
            grid.SecondsLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
            // All grid levels use the same opaque dark gray.
            grid.MinuteLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
            grid.HourLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
            grid.DayLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
            grid.MonthLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
            grid.YearLineBrush = new SolidColorBrush(new Color { R = 80, G = 80, B = 80, A = 255 });
        }

        public Line Line { get; set; }
        /// <summary>
        /// Gets or sets usage of timeLine control - e.g Fileusage, or timeAxis.
        /// </summary>
        public Double Usage { get; set; }

        /// <summary>
        /// Virtual log file, if used as Filetimeline control.
        /// </summary>
        public VirtualLogFile LogFile { get; set; }

        public Brush ColorBrush { get; set; }

        public DateTime LastFileEnd { get => _lastFileEnd; set => _lastFileEnd = value; }

        private bool DrawnOnce { get; set; }

        /// <summary>
        /// Gets or sets minimum width of the timelineControl.
        /// </summary>
        public Double MinimumWidth
        {
            get { return (double)GetValue(MinimumWidthProperty); }
            set { SetValue(MinimumWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets minimum width of the smallest time unit.
        /// </summary>
        public Double MinimumUnitWidth
        {
            get { return (Double)GetValue(MinimumUnitWidthProperty); }
            set { SetValue(MinimumUnitWidthProperty, value); }
        }

        /// <summary>
        /// Handles changes in minimum time unit width.
        /// </summary>
        private static void OnMinimumUnitWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as TimeLineControl;
            if (control != null)
                control.grid.MinimumUnitWidth = (Double)e.NewValue;
        }

        /// <summary>
        /// Determines whether control should draw grid.
        /// </summary>
        public bool DrawTimeGrid
        {
            get { return (Boolean)GetValue(DrawTimeGridProperty); }
            set { SetValue(DrawTimeGridProperty, value); }
        }

        /// <summary>
        /// Handles changes to grid settings
        /// </summary>
        private static void OnDrawTimeGridChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as TimeLineControl;
            if (control != null && e.NewValue != e.OldValue)
                control.DrawBackGround();
        }

        /// <summary>
        /// Gets or sets items to draw
        /// </summary>
        public List<Tuple<DateTime, DateTime>> Items
        {
            get { return (List<Tuple<DateTime, DateTime>>)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        /// <summary>
        /// Handles new items to draw
        /// </summary>
        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as TimeLineControl;
            if (control != null)
            {
                try
                {
                    // An ArgumentOutOfRangeException from the layout is swallowed, so a failed
                    // layout keeps whatever rectangle positions were already set.
                    control.InitializeItems(e.NewValue as List<Tuple<DateTime, DateTime>>);
                }
                catch (ArgumentOutOfRangeException)
                {
                }
            }
        }

        /// <summary>
        /// Gets or sets size of the grid time unit. (e.g Hour grid line size, day grid line size)
        /// </summary>
        public Double UnitSize
        {
            get { return (Double)GetValue(UnitSizeProperty); }
            set { SetValue(UnitSizeProperty, value); }
        }

        private static void OnUnitSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeLineControl control = d as TimeLineControl;
            if (control != null)
            {
                // A new unit size invalidates the cached lines and the drawn-once flags of both
                // the control and the grid. Turning DrawTimeGrid off means later DrawBackGround
                // calls do nothing until DrawTimeGrid is set back to true.
                control.Line = null;
                control.grid.Line = null;
                control.grid.DrawnOnce = false;
                control.grid.UnitSize = (Double)e.NewValue;
                control.DrawTimeGrid = false;
                control.DrawnOnce = false;
            }
        }

        /// <summary>
        /// Starting date of the timeline.
        /// </summary>
        public DateTime TimelineStart
        {
            get { return (DateTime)GetValue(StartDateProperty); }
            set { SetValue(StartDateProperty, value); }
        }

        private static void OnStartDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeLineControl control = d as TimeLineControl;
            if (control != null)
            {
                // The grid must receive the new date before the redraw.
                control.grid.StartDate = (DateTime)e.NewValue;
                control.DrawBackGround();
            }
        }

        /// <summary>
        /// End date of the timeline.
        /// </summary>
        public DateTime TimelineEnd
        {
            get { return (DateTime)GetValue(EndDateProperty); }
            set { SetValue(EndDateProperty, value); }
        }

        private static void OnEndDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeLineControl control = d as TimeLineControl;
            if (control != null)
            {
                control.grid.EndDate = (DateTime)e.NewValue;
                control.DrawBackGround();
            }
        }

        /// <summary>
        /// Timeline window start - e.g TimeLineWindow start
        /// </summary>
        public Double WindowStart
        {
            get { return (Double)GetValue(WindowStartProperty); }
            // Rounds to a whole distance unit. Values set directly through SetValue or a binding
            // bypass this wrapper and are not rounded.
            set { SetValue(WindowStartProperty, Math.Round(value, 0)); }
        }

        private static void OnWindowStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeLineControl control = d as TimeLineControl;
            if (control != null)
            {
                control.grid.WindowStart = (Double)e.NewValue;
                // Only controls not named as the time axis re-lay out their items here.
                if (control.Name != TimeLine.TimeAxis)
                    control.InitializeItems(control.Items);
                control.DrawBackGround();
            }
        }

        /// <summary>
        /// Timeline window end - e.g TimeLineWindow end
        /// </summary>
        public Double WindowEnd
        {
            get { return (Double)GetValue(WindowEndProperty); }
            set { SetValue(WindowEndProperty, Math.Round(value, 0)); }
        }

        private static void OnWindowEndChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeLineControl control = d as TimeLineControl;
            if (control != null)
            {
                // Only the grid learns the new end. The items are not re-laid out and nothing is
                // redrawn here.
                control.grid.WindowEnd = (Double)e.NewValue;
            }
        }

        /// <summary>
        /// Helper method, coonvert unit of time to distance - e,g, 10 hours onto current distance
        /// </summary>
        internal Double ConvertTimeToDistance(TimeSpan span, Double unitSize = 0)
        {
            // A unitSize of 0 means use UnitSize. For example, 2 h 30 min with UnitSize 5 gives
            // 2.5 × 5 = 12.5.
            if (unitSize == 0)
                unitSize = UnitSize;
            return span.TotalHours * unitSize;
        }

        /// <summary>
        /// Helper method, convert distance onto current time
        /// </summary>
        internal TimeSpan ConvertDistanceToTime(Double distance)
        {
            // Inverse of ConvertTimeToDistance: distance / UnitSize gives hours, which are scaled
            // to 100 ns ticks (10,000 per millisecond). For example, 10 with UnitSize 5 is 2
            // hours, or 72,000,000,000 ticks. The cast drops any fraction of a tick.
            return new TimeSpan((long)(distance / UnitSize * 60 * 60 * 1000 * 10000));
        }

        /// <summary>
        /// Draws item depending on dates
        /// </summary>
        private void InitializeItems(List<Tuple<DateTime, DateTime>> continousIntervals)
        {
            // Skips the layout when there is no list or when either window bound is NaN.
            if( continousIntervals != null && !Double.IsNaN(WindowStart) && ! Double.IsNaN(WindowEnd) )
            { 
                // Window distances are turned back into dates relative to TimelineStart so they
                // can be compared with the intervals.
                var wStart = this.TimelineStart + this.ConvertDistanceToTime(this.WindowStart);
                var wEnd = this.TimelineStart + this.ConvertDistanceToTime(this.WindowEnd);
                
                // Keeps intervals that overlap the window. Both comparisons are strict, so an
                // interval that only touches a window edge is left out.
                var intervalsInView = continousIntervals.Where(x => x.Item2 > wStart && x.Item1 < wEnd).ToList();
                var numIntervals = intervalsInView.Count();

                // Children are reused. Extras beyond the visible count are removed from the end
                // and missing ones are appended, leaving one child per visible interval.
                if (this.Children.Count > numIntervals)
                    this.Children.RemoveRange(numIntervals, this.Children.Count - numIntervals);

                while (this.Children.Count < numIntervals)
                {
                    // Create rectangle to represent item
                    Rectangle rectangle = new Rectangle();
                    // Fill, corner radius, height and top are set only when a rectangle is
                    // created, so reused rectangles keep their earlier values.
                    rectangle.Fill = ColorBrush;
                    rectangle.RadiusX = 3;
                    rectangle.RadiusY = 3;
                    rectangle.Width = MinimumWidth;
                    // Leaves a margin below to pair with the top offset of 2. A height under 5 is
                    // used as is.
                    rectangle.Height = (Height >= 5) ? Height - 5 : Height;
                    SetTop(rectangle, 2);
                    SetLeft(rectangle, 0);
                    this.Children.Add(rectangle);
                }

                var index = 0;
                Double minWidth = MinimumWidth;
                // Walks the children and the visible intervals in step by index. Every child is
                // expected to be a Rectangle.
                foreach (Rectangle rect in this.Children)
                {
                    var item = intervalsInView[index];
                    DateTime start = item.Item1;
                    Double width = ConvertTimeToDistance( item.Item2 - start);
                    Double distance = ConvertTimeToDistance( start - TimelineStart);
                    // An interval that starts after LastFileEnd, or less than MinimumWidth before
                    // it, has its left edge set to MinimumWidth before LastFileEnd. For example,
                    // with UnitSize 5, MinimumWidth 10, LastFileEnd 20 h after TimelineStart and a
                    // start at 19 h: 5 < 10, so the left edge becomes 100 − 10 = 90 instead of 95.
                    if (ConvertTimeToDistance( LastFileEnd - start) < MinimumWidth )
                        distance = ConvertTimeToDistance( LastFileEnd - TimelineStart) - MinimumWidth;
                    // Widths below MinimumWidth are raised to it.
                    rect.Width = width < minWidth ? minWidth : width;
                    rect.ToolTip = "From " + intervalsInView[index].Item1 + " to " + intervalsInView[index].Item2;
                    SetLeft(rect, distance);
                    ++index;
                }
            }
        }

        /// <summary>
        /// Draws background - grid
        /// </summary>
        public void DrawBackGround()
        {
            // Grid drawing is skipped entirely while DrawTimeGrid is false.
            if (DrawTimeGrid)
            {
                // Passes the larger of the measured height and the set height.
                grid.DrawTimeLineGrid(this, Math.Max(DesiredSize.Height, Height));
            }
        }

        /// <summary>
        /// Gets whole width of the control - direct distance from start to finish
        /// </summary>
        internal Double GetWidth()
        {
            // Full span from TimelineStart to TimelineEnd in distance units, using the current
            // UnitSize.
            return ConvertTimeToDistance(TimelineEnd - TimelineStart);
        }
    }
}
