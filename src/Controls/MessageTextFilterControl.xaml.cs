/*
 * Lets the user enter the message text a log filter includes and the text it excludes, with the
 * match case and regular expression options. Every box binds two-way to FilterData, which is
 * exposed through Filter, so the dialogs load and save the filter through FilterData alone. The
 * include and exclude choices are check boxes rather than radio buttons: the filter setting dialog
 * loads and saves a filter that includes one pattern and excludes another, and a radio group would
 * clear one flag as soon as the other is set. HasValidationErrors reports a pattern that is not a
 * valid regular expression while UseRegex is on, and FocusPattern takes the user to it.
 */
using System;
using System.Text.RegularExpressions;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Rendario.Infra.LogViewer.Controls
{
    public partial class MessageTextFilterControl : UserControl
    {
        #region Members
        private FilterData wrapper;
        private bool isAnsiPattern;
        #endregion

        public MessageTextFilterControl()
        {
            this.InitializeComponent();
            // Must exist before SetupBinding, which uses it as the binding source.
            this.wrapper = new FilterData();
            this.SetupBinding();
        }
        #region Properties
        public FilterData Filter
        {
            get { return this.wrapper; }
        }
        /// <summary>
        /// Set by the filter setting dialog, whose patterns go to the log reader rather than to the
        /// highlight filters. The control only keeps the value; nothing in the view depends on it.
        /// </summary>
        public bool IsAnsiPattern
        {
            get { return this.isAnsiPattern; }
            set { this.isAnsiPattern = value; }
        }
        /// <summary>
        /// True when UseRegex is on and either pattern does not parse as a .NET regular
        /// expression. Without UseRegex the patterns are plain text and always valid.
        /// </summary>
        public bool HasValidationErrors
        {
            get
            {
                if (!this.wrapper.UseRegex)
                {
                    return false;
                }
                return !IsValidRegex(this.wrapper.Pattern) || !IsValidRegex(this.wrapper.PatternExclude);
            }
        }
        #endregion
        #region Methods & Events (Utility)
        /// <summary>
        /// Moves the keyboard focus to the include pattern, or to the exclude pattern when only
        /// that one is an invalid regular expression, and selects its text.
        /// </summary>
        public void FocusPattern()
        {
            TextBox patternBox = this.tbPattern;
            if (this.wrapper.UseRegex && IsValidRegex(this.wrapper.Pattern) && !IsValidRegex(this.wrapper.PatternExclude))
            {
                patternBox = this.tbPatternExclude;
            }
            // The filter setting dialog calls this while the control may still be hidden and only
            // then selects the tree item that shows it; a hidden box cannot take the focus, so the
            // focus is moved once the dispatcher has shown the control.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    patternBox.Focus();
                    patternBox.SelectAll();
                }));
        }
        private void SetupBinding()
        {
            UIBindingData[] bindingData = 
            {
                // Filter Type
                new UIBindingData(this.cbInclude, ToggleButton.IsCheckedProperty, "IsIncludeFilter"),
                new UIBindingData(this.cbExclude, ToggleButton.IsCheckedProperty, "IsExcludeFilter"),

                // Patterns and options
                new UIBindingData(this.tbPattern, TextBox.TextProperty, "Pattern"),
                new UIBindingData(this.tbPatternExclude, TextBox.TextProperty, "PatternExclude"),
                new UIBindingData(this.cbCaseSensitive, ToggleButton.IsCheckedProperty, "CaseSensitive"),
                new UIBindingData(this.cbUseRegex, ToggleButton.IsCheckedProperty, "UseRegex"),
            };
            foreach (UIBindingData data in bindingData)
            {
                Binding binding = new Binding(data.Path);
                binding.Mode = BindingMode.TwoWay;
                // Typed text reaches FilterData at once, so HasValidationErrors and the dialogs
                // see it without waiting for the box to lose the focus.
                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                binding.Source = this.wrapper;
                data.Target.SetBinding(data.Property, binding);
            }
        }
        /// <summary>
        /// An empty pattern counts as valid; it is what a filter without text holds.
        /// </summary>
        private static bool IsValidRegex(string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return true;
            }
            try
            {
                new Regex(pattern);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
        #endregion
        #region Nested Classes
        /// <summary>
        /// Adds the two patterns and the match options to the include/exclude state that
        /// FilterDataBase provides. Pattern is the text to include and PatternExclude the text to
        /// exclude.
        /// </summary>
        public class FilterData : FilterDataBase
        {
            private string pattern;
            private string patternExclude;
            private bool caseSensitive;
            private bool useRegex;

            public FilterData()
            {
                this.pattern = string.Empty;
                this.patternExclude = string.Empty;
            }
            public void Clear()
            {
                // Empties the patterns and resets the options; the include/exclude state is not
                // changed here, as in the other filter controls.
                this.Pattern = string.Empty;
                this.PatternExclude = string.Empty;
                this.CaseSensitive = false;
                this.UseRegex = false;
            }
            #region Properties
            public string Pattern
            {
                get { return this.pattern; }
                set
                {
                    if (this.pattern != value)
                    {
                        this.pattern = value;
                        this.OnPropertyChanged("Pattern");
                    }
                }
            }
            public string PatternExclude
            {
                get { return this.patternExclude; }
                set
                {
                    if (this.patternExclude != value)
                    {
                        this.patternExclude = value;
                        this.OnPropertyChanged("PatternExclude");
                    }
                }
            }
            public bool CaseSensitive
            {
                get { return this.caseSensitive; }
                set
                {
                    if (this.caseSensitive != value)
                    {
                        this.caseSensitive = value;
                        this.OnPropertyChanged("CaseSensitive");
                    }
                }
            }
            public bool UseRegex
            {
                get { return this.useRegex; }
                set
                {
                    if (this.useRegex != value)
                    {
                        this.useRegex = value;
                        this.OnPropertyChanged("UseRegex");
                    }
                }
            }
            #endregion
        }
        #endregion
    }
}
