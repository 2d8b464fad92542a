/*
 * Holds the date range of the timeline and its zoom slider as WPF dependency properties, so views
 * can bind to them and get change notification. All seven values default to DateTime.MinValue in
 * their metadata. Each new instance, however, sets TimelineStart to DateTime.MaxValue, leaving the
 * whole-timeline range inverted until real dates are assigned.
 */
using System;
using System.Windows;

namespace Rendario.Infra.LogViewer.Classes
{
    public class TimelineDates : DependencyObject
    {
      
        /// <summary>
        /// Each wrapper only forwards to GetValue and SetValue; WPF bindings set the dependency
        /// property directly without calling these setters, so logic placed in them would be
        /// skipped.
        /// </summary>
        public DateTime TimelineStart
        {
            get { return (DateTime)GetValue(TimelineStartProperty); }
            set { SetValue(TimelineStartProperty, value); }
        }

        public DateTime TimelineEnd
        {
            get { return (DateTime)GetValue(TimelineEndProperty); }
            set { SetValue(TimelineEndProperty, value); }
        }

        public DateTime SliderStart
        {
            get { return (DateTime)GetValue(SliderStartProperty); }
            set { SetValue(SliderStartProperty, value); }
        }

        public DateTime SliderEnd
        {
            get { return (DateTime)GetValue(SliderEndProperty); }
            set { SetValue(SliderEndProperty, value); }
        }

        public DateTime SliderCurrent
        {
            get { return (DateTime)GetValue(SliderCurrentProperty); }
            set { SetValue(SliderCurrentProperty, value); }
        }

        public DateTime FirstFileStart
        {
            get { return (DateTime)GetValue(FirstFileStartProperty); }
            set { SetValue(FirstFileStartProperty, value); }
        }

        public DateTime LastFileEnd
        {
            get { return (DateTime)GetValue(LastFileEndProperty); }
            set { SetValue(LastFileEndProperty, value); }
        }

        /// <summary>
        /// Starting time of whole timeline
        /// </summary>
        public static readonly DependencyProperty TimelineStartProperty =
            DependencyProperty.Register("TimelineStart", typeof(DateTime), typeof(TimelineDates),
            new UIPropertyMetadata(DateTime.MinValue));
       
        /// <summary>
        /// Ending of whole timeline
        /// </summary>
        public static readonly DependencyProperty TimelineEndProperty =
            DependencyProperty.Register("TimelineEnd", typeof (DateTime), typeof (TimelineDates),
            new UIPropertyMetadata(DateTime.MinValue));
        
        /// <summary>
        /// Left/starting thumb position on slider, represents start of zoom rectangle
        /// </summary>
        public static readonly DependencyProperty SliderStartProperty =
            DependencyProperty.Register("SliderStart", typeof (DateTime), typeof (TimelineDates),
            new UIPropertyMetadata(DateTime.MinValue));
        
        /// <summary>
        /// Right/ending thumb position on slider, represents end of zoom rectangle
        /// </summary>
        public static readonly DependencyProperty SliderEndProperty =
            DependencyProperty.Register("SliderEnd", typeof(DateTime), typeof(TimelineDates),
            new UIPropertyMetadata(DateTime.MinValue));
        
        /// <summary>
        /// Registered like the range properties with a MinValue default; this class itself never
        /// reads or sets it.
        /// </summary>
        public static readonly DependencyProperty SliderCurrentProperty =
            DependencyProperty.Register("SliderCurrent", typeof(DateTime), typeof(TimelineDates),
            new UIPropertyMetadata(DateTime.MinValue));

        /// <summary>
        /// FirstFileStart and LastFileEnd are separate from TimelineStart and TimelineEnd and are
        /// not set by the constructor, so they stay at DateTime.MinValue until assigned.
        /// </summary>
        public static readonly DependencyProperty FirstFileStartProperty =
            DependencyProperty.Register("FirstFileStart", typeof(DateTime), typeof(TimelineDates),
            new UIPropertyMetadata(DateTime.MinValue));

        public static readonly DependencyProperty LastFileEndProperty =
            DependencyProperty.Register("LastFileEnd", typeof(DateTime), typeof(TimelineDates),
            new UIPropertyMetadata(DateTime.MinValue));

        public TimelineDates()
        {
            // A MaxValue start and a MinValue end make the range inverted, start after end,
            // whereas the metadata default would leave both at MinValue.
            TimelineStart = DateTime.MaxValue;
            TimelineEnd = DateTime.MinValue;    
        }
    }
}
