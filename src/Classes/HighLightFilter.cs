namespace Rendario.Infra.LogViewer.Classes
{
    using Rendario.Infra.LogReader;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using System.Security.Permissions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Represents a highlight filter where a matching log message will be marked with a distinct background.
    /// </summary>
    [Serializable]
    public class HighLightFilter : INotifyPropertyChanged, ISerializable
    {
        /// <summary>
        /// Construcs a <see cref="HighLightFilter"/> with a WhiteSmoke background color.
        /// </summary>
        public HighLightFilter() : this(Brushes.WhiteSmoke)
        {
        }

        /// <summary>
        /// Constructs a <see cref="HighLightFilter"/> with a specified <paramref name="brush"/> as background color.
        /// </summary>
        /// <param name="brush">A background color for matching log messages.</param>
        public HighLightFilter(SolidColorBrush brush)
        {
            this.brush = brush;

            this.description = string.Empty;
            this.enabledFiltersFlags = EnabledFiltersFlags.MessageText;
            this.logFilter = new LogFilter();

            this.msgFilter = new MessageTextFilter(string.Empty, matchCase: false, regEx: false, filterType: FilterType.Exclusive);
            this.loggingFilters = new FiltersSet(false, true);
            this.infraFilters = new FiltersSet(true, true);
        }

        /// <summary>
        /// Indicates whether this instance of <see cref="HighLightFilter"/> contains valid filters.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // No filter is enabled
                if (this.enabledFiltersFlags == EnabledFiltersFlags.None)
                {
                    return false;
                }

                return this.CreateLogFilterExpressions();
            }
        }

        /// <summary>
        /// A text description for this <see cref="HighLightFilter"/>.
        /// </summary>
        public string Description
        {
            get
            {
                return this.description;
            }

            set
            {
                this.description = value;
                this.NotifyPropertyChanged(DescriptionEventArg);
            }
        }

        /// <summary>
        /// Get/Set the background color.
        /// </summary>
        public SolidColorBrush Brush
        {
            get
            {
                return this.brush;
            }
            set
            {
                this.brush = value;
                this.NotifyPropertyChanged(BrushEventArg);
            }
        }

        /// <summary>
        /// Gets the <see cref="LogFilter"/> that corresponds to the highlight filter.
        /// </summary>
        public LogFilter LogFilter
        {
            get
            {
                return this.logFilter;
            }
        }

        /// <summary>
        /// Gets the <see cref="MessageTextFilter"/> that corresponds to the message text filter in the LogFilter.
        /// </summary>
        /// <remarks>
        /// This is used to track the changes in the ui side, and the LogFilter object
        /// is only created via a call to <see cref="CreateLogFilterExpressions"/>.
        /// </remarks>
        public MessageTextFilter MessageFilter
        {
            get
            {
                return this.msgFilter;
            }
        }

        /// <summary>
        /// Gets the <see cref="OriginatorFilter"/> object in the logging filters set.
        /// </summary>
        public OriginatorFilter LoggingOriginatorFilter
        {
            get
            {
                return this.loggingFilters.OriginatorFilter;
            }
        }

        /// <summary>
        /// Gets the <see cref="OriginatorFilter"/> object in the infrastructure filters set.
        /// </summary>
        public OriginatorFilter InfraOriginatorFilter
        {
            get
            {
                return this.infraFilters.OriginatorFilter;
            }
        }

        /// <summary>
        /// Gets the <see cref="SeverityCategoryFilter"/> object in the logging filters set.
        /// </summary>
        public SeverityCategoryFilter LoggingSeverityCategoryFilter
        {
            get
            {
                return this.loggingFilters.SeverityCategoryFilter;
            }
        }

        /// <summary>
        /// Gets the <see cref="SeverityCategoryFilter"/> object in the infrastructure filters set.
        /// </summary>
        public SeverityCategoryFilter InfraSeverityCategoryFilter
        {
            get
            {
                return this.infraFilters.SeverityCategoryFilter;
            }
        }

        /// <summary>
        /// Gets the <see cref="ProcessThreadFilter"/> object in the logging filters set.
        /// </summary>
        public ProcessThreadFilter LoggingProcessThreadFilter
        {
            get
            {
                return this.loggingFilters.PidTidFilter;
            }
        }

        /// <summary>
        /// Gets the <see cref="ProcessThreadFilter"/> object in the infrastructure filters set.
        /// </summary>
        public ProcessThreadFilter InfraProcessThreadFilter
        {
            get
            {
                return this.infraFilters.PidTidFilter;
            }
        }

        /// <summary>
        /// Gets the <see cref="CategoryMasks"/> object in the logging filters set.
        /// </summary>
        public CategoryMasks LoggingCategoryMasks
        {
            get
            {
                return this.loggingFilters.CategoryMasks;
            }
        }

        /// <summary>
        /// Gets the <see cref="CategoryMasks"/> object in the infrastructure filters set.
        /// </summary>
        public CategoryMasks InfraCategoryMasks
        {
            get
            {
                return this.infraFilters.CategoryMasks;
            }
        }

        /// <summary>
        /// Indicates whether the MessageText filter is enabled.
        /// </summary>
        public bool IsMessageTextEnabled
        {
            get
            {
                return this.TestFlag(EnabledFiltersFlags.MessageText);
            }

            set
            {
                this.ChangeFlag(EnabledFiltersFlags.MessageText, value);
                this.NotifyPropertyChanged(IsMessageTextEnabledEventArg);
            }
        }

        /// <summary>
        /// Indicates whether the Originator filter is enabled.
        /// </summary>
        public bool IsOriginatorEnabled
        {
            get
            {
                return this.TestFlag(EnabledFiltersFlags.Originator);
            }

            set
            {
                this.ChangeFlag(EnabledFiltersFlags.Originator, value);
                this.NotifyPropertyChanged(IsOriginatorEnabledEventArg);
            }
        }

        /// <summary>
        /// Indicates whether the ProcessThreadIDs filter is enabled.
        /// </summary>
        public bool IsProcessThreadIDsEnabled
        {
            get
            {
                return this.TestFlag(EnabledFiltersFlags.ProcessThreadIDs);
            }

            set
            {
                this.ChangeFlag(EnabledFiltersFlags.ProcessThreadIDs, value);
                this.NotifyPropertyChanged(IsProcessThreadIDsEnabledEventArg);
            }
        }

        /// <summary>
        /// Indicates whether the SeverityCategory filter for the Logging UI Message filter is enabled.
        /// </summary>
        public bool IsLoggingSeverityCategoryEnabled
        {
            get
            {
                return this.TestFlag(EnabledFiltersFlags.LoggingSeverityCategory);
            }

            set
            {
                this.ChangeFlag(EnabledFiltersFlags.LoggingSeverityCategory, value);
                this.NotifyPropertyChanged(IsLoggingSeverityCategoryEnabledEventArg);
            }
        }

        /// <summary>
        /// Indicates whether the SeverityCategory filter for the ExtInfra Message filter is enabled.
        /// </summary>
        public bool IsInfraSeverityCategoryEnabled
        {
            get
            {
                return this.TestFlag(EnabledFiltersFlags.InfraSeverityCategory);
            }

            set
            {
                this.ChangeFlag(EnabledFiltersFlags.InfraSeverityCategory, value);
                this.NotifyPropertyChanged(IsInfraSeverityCategoryEnabledEventArg);
            }
        }

        /// <summary>
        /// Creates a Background style based on the current brush and the existing <paramref name="baseStyle"/>.
        /// </summary>
        /// <param name="baseStyle">The base style to use for setting the Background style.</param>
        /// <returns>A <see cref="Style"/> based on the base style, but containing the newly added Background.</returns>
        public Style CreateStyle(Style baseStyle)
        {
            Style s = new Style(typeof(ListViewItem), baseStyle);

            SolidColorBrush b = this.brush.CloneCurrentValue();
            b.Freeze();

            Setter setter = new Setter(Control.BackgroundProperty, b);

            s.Setters.Add(setter);

            // No further changes can be made to a sealed style
            s.Seal();

            return s;
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when a property value changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event with the specified <paramref name="eventArg"/>.
        /// </summary>
        /// <param name="eventArg">A <see cref="PropertyChangedEventArgs"/>.</param>
        private void NotifyPropertyChanged(PropertyChangedEventArgs eventArg)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, eventArg);
            }
        }

        #endregion
         
        /// <summary>
        /// Creates the <see cref="LogFilter"/> based on the currently selected filter options.
        /// </summary>
        /// <returns>True if the resulting LogFilter is not empty, otherwise false.</returns>
        private bool CreateLogFilterExpressions()
        {
            EnabledFiltersFlags createdFiltersFlags = EnabledFiltersFlags.None;

            Queue<FilterExpression> appExpressions = new Queue<FilterExpression>(4);
            Queue<FilterExpression> infraExpressions = new Queue<FilterExpression>(4);

            // Message text filter
            if (this.TestFlag(EnabledFiltersFlags.MessageText) && this.msgFilter.IsValid())
            {
                createdFiltersFlags |= EnabledFiltersFlags.MessageText;

                MessageTextFilter msgFilter = new MessageTextFilter(this.msgFilter);

                appExpressions.Enqueue(msgFilter);
                infraExpressions.Enqueue(msgFilter);
            }

            // Originator filter
            if (this.TestFlag(EnabledFiltersFlags.Originator) && this.loggingFilters.OriginatorFilter.IsValid())
            {
                createdFiltersFlags |= EnabledFiltersFlags.Originator;

                OriginatorFilter originatorFilter = new OriginatorFilter(this.loggingFilters.OriginatorFilter);

                appExpressions.Enqueue(originatorFilter);
            }
            if (this.TestFlag(EnabledFiltersFlags.Originator) && this.infraFilters.OriginatorFilter.IsValid())
            {
                createdFiltersFlags |= EnabledFiltersFlags.Originator;

                OriginatorFilter originatorFilter = new OriginatorFilter(this.infraFilters.OriginatorFilter);

                infraExpressions.Enqueue(originatorFilter);
            }

            // PID/TID filter
            if (this.TestFlag(EnabledFiltersFlags.ProcessThreadIDs) && this.loggingFilters.PidTidFilter.IsValid())
            {
                createdFiltersFlags |= EnabledFiltersFlags.ProcessThreadIDs;

                ProcessThreadFilter pidTidFilter = new ProcessThreadFilter(this.loggingFilters.PidTidFilter);

                appExpressions.Enqueue(pidTidFilter);
            }
            if (this.TestFlag(EnabledFiltersFlags.ProcessThreadIDs) && this.infraFilters.PidTidFilter.IsValid())
            {
                createdFiltersFlags |= EnabledFiltersFlags.ProcessThreadIDs;

                ProcessThreadFilter pidTidFilter = new ProcessThreadFilter(this.infraFilters.PidTidFilter);

                infraExpressions.Enqueue(pidTidFilter);
            }

            // Severity Category filter
            if (this.TestFlag(EnabledFiltersFlags.LoggingSeverityCategory) && this.loggingFilters.SeverityCategoryFilter.IsValid())
            {
                FilterExpression severityCategoryFilter = this.loggingFilters.SeverityCategoryFilter.CreateEffectiveFilter();

                if (severityCategoryFilter != null)
                {
                    createdFiltersFlags |= EnabledFiltersFlags.LoggingSeverityCategory;

                    appExpressions.Enqueue(severityCategoryFilter);
                }
            }
            if (this.TestFlag(EnabledFiltersFlags.InfraSeverityCategory) && this.infraFilters.SeverityCategoryFilter.IsValid())
            {
                FilterExpression severityCategoryFilter = this.infraFilters.SeverityCategoryFilter.CreateEffectiveFilter();

                if (severityCategoryFilter != null)
                {
                    createdFiltersFlags |= EnabledFiltersFlags.InfraSeverityCategory;

                    infraExpressions.Enqueue(severityCategoryFilter);
                }
            }

            if (createdFiltersFlags == EnabledFiltersFlags.None)
            {
                this.logFilter = new LogFilter();

                // No filter criteria
                return false;
            }

            this.logFilter = new LogFilter();
            this.logFilter.ApplicationMsgFilter = this.CreateExpression(appExpressions);
            this.logFilter.InfrastructureMsgFilter = this.CreateExpression(infraExpressions);

            return !this.logFilter.IsEmptyFilter;
        }

        /// <summary>
        /// Creates a single <see cref="FilterExpression"/> by combining all the FilterExpressions in
        /// the specified <paramref name="exprQueue"/>.
        /// </summary>
        /// <param name="exprQueue">The input queue to use.</param>
        /// <returns>The resulting filter expression, or null if the queue is empty.</returns>
        private FilterExpression CreateExpression(Queue<FilterExpression> exprQueue)
        {
            while (exprQueue.Count > 1)
            {
                FilterExpression first = exprQueue.Dequeue();
                FilterExpression second = exprQueue.Dequeue();

                BinaryExpression binaryExpr = new BinaryExpression(first, BinaryOperator.And, second, FilterType.Exclusive);

                exprQueue.Enqueue(binaryExpr);
            }

            if (exprQueue.Count != 1)
            {
                return null;
            }

            return exprQueue.Dequeue();
        }

        #region private Flags util

        /// <summary>
        /// Masks and tests whether the given <paramref name="flag"/> is set in the specified <paramref name="mask"/>.
        /// </summary>
        /// <param name="mask">The mask to compare.</param>
        /// <param name="flag">The flag to be set.</param>
        /// <returns>True if the flags are set, otherwise false.</returns>
        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
        private bool TestFlag(EnabledFiltersFlags mask, EnabledFiltersFlags flag)
        {
            return (mask & flag) != EnabledFiltersFlags.None;
        }

        /// <summary>
        /// Masks and tests whether the specifed <paramref name="flag"/> is set.
        /// </summary>
        /// <param name="flag">The flag to test.</param>
        /// <returns>True if the flag is set, otherwise false.</returns>
        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
        private bool TestFlag(EnabledFiltersFlags flag)
        {
            return (this.enabledFiltersFlags & flag) != EnabledFiltersFlags.None;
        }

        /// <summary>
        /// Sets the specified <paramref name="flag"/> in the existing filter flags.
        /// </summary>
        /// <param name="flag">The flag to set.</param>
        private void SetFlag(EnabledFiltersFlags flag)
        {
            this.enabledFiltersFlags |= flag;
        }

        /// <summary>
        /// Clears the specified <paramref name="flag"/> in the existing filter flags.
        /// </summary>
        /// <param name="flag">The flag to clear.</param>
        private void ClearFlag(EnabledFiltersFlags flag)
        {
            this.enabledFiltersFlags &= ~flag;
        }

        /// <summary>
        /// Sets/Clears the specified <paramref name="flag"/> in the existing filter flags.
        /// </summary>
        /// <param name="flag">The flag to set/clear.</param>
        /// <param name="value">True to set, false to clear.</param>
        private void ChangeFlag(EnabledFiltersFlags flag, bool value)
        {
            if (value)
            {
                this.enabledFiltersFlags |= flag;
            }
            else
            {
                this.enabledFiltersFlags &= ~flag;
            }
        }

        /// <summary>
        /// Masks the specified <paramref name="mask"/> with the existing filter flags.
        /// </summary>
        /// <param name="mask">The mask to apply.</param>
        /// <returns>The resulting filter flags.</returns>
        private EnabledFiltersFlags GetFlagsWithinMask(EnabledFiltersFlags mask)
        {
            return this.enabledFiltersFlags & mask;
        }

        /// <summary>
        /// Applies the specified <paramref name="mask"/> to the existing filter flags and
        /// sets the specified <paramref name="flags"/>.
        /// </summary>
        /// <param name="mask">The mask to apply.</param>
        /// <param name="flags">A combination of flags to be set.</param>
        private void ChangeFlagsWithinMask(EnabledFiltersFlags mask, EnabledFiltersFlags flags)
        {
            this.enabledFiltersFlags = (this.enabledFiltersFlags & ~mask) | (flags & mask);
        }


        #endregion


        #region Serialization/Deserialization

        /// <summary>
        /// Constructs a new instance of HighLightFilter and initializes it with data
        /// stored in <see cref="SerializationInfo"/>.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected HighLightFilter(SerializationInfo info, StreamingContext context)
        {
            this.logFilter = new LogFilter();

            int version = info.GetInt32("Version");

            string backgnd = info.GetString("Background");
            this.enabledFiltersFlags = (EnabledFiltersFlags)info.GetUInt32("EnabledFiltersFlags");
            this.description = info.GetString("Description");

            this.brush = MyBrushConverter.ConvertBack(backgnd);

            this.msgFilter = info.GetValue("MessageTextFilter", typeof(MessageTextFilter)) as MessageTextFilter;
            this.loggingFilters = info.GetValue("LoggingFilters", typeof(FiltersSet)) as FiltersSet;
            this.infraFilters = info.GetValue("InfraFilters", typeof(FiltersSet)) as FiltersSet;
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Version", 1);

            info.AddValue("Background", MyBrushConverter.Convert(this.brush));
            info.AddValue("EnabledFiltersFlags", (uint)this.enabledFiltersFlags);
            info.AddValue("Description", this.description);
            info.AddValue("MessageTextFilter", this.msgFilter, typeof(MessageTextFilter));
            info.AddValue("LoggingFilters", this.loggingFilters, typeof(FiltersSet));
            info.AddValue("InfraFilters", this.infraFilters, typeof(FiltersSet));
        }

        #endregion

        /// <summary>
        /// Specifies flags indicating which filters are enabled.
        /// </summary>
        [Flags]
        private enum EnabledFiltersFlags
        {
            None = 0,
            MessageText = 1,
            Originator = 1 << 1,
            ProcessThreadIDs = 1 << 2,
            LoggingSeverityCategory = 1 << 3,
            InfraSeverityCategory = 1 << 4,

            SeverityCategoryMask = LoggingSeverityCategory | InfraSeverityCategory,
        }

        #region Private Fields

        private static readonly BrushConverter bc = new BrushConverter();
        private static readonly PropertyChangedEventArgs BrushEventArg = new PropertyChangedEventArgs("Brush");
        private static readonly PropertyChangedEventArgs DescriptionEventArg = new PropertyChangedEventArgs("Description");
        private static readonly PropertyChangedEventArgs IsMessageTextEnabledEventArg = new PropertyChangedEventArgs("IsMessageTextEnabled");
        private static readonly PropertyChangedEventArgs IsOriginatorEnabledEventArg = new PropertyChangedEventArgs("IsOriginatorEnabled");
        private static readonly PropertyChangedEventArgs IsProcessThreadIDsEnabledEventArg = new PropertyChangedEventArgs("IsProcessThreadIDsEnabled");
        private static readonly PropertyChangedEventArgs IsLoggingSeverityCategoryEnabledEventArg = new PropertyChangedEventArgs("IsLoggingSeverityCategoryEnabled");
        private static readonly PropertyChangedEventArgs IsInfraSeverityCategoryEnabledEventArg = new PropertyChangedEventArgs("IsInfraSeverityCategoryEnabled");

        #endregion

        #region private member variables

        private SolidColorBrush brush;
        private LogFilter logFilter;
        private string description;

        private readonly MessageTextFilter msgFilter;
        private readonly FiltersSet loggingFilters;
        private readonly FiltersSet infraFilters;

        private EnabledFiltersFlags enabledFiltersFlags;

        #endregion

    }
}
