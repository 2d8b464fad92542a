/*
 * Base of the FilterData classes that the filter controls expose through their Filter property.
 * It holds the include/exclude state that the controls bind two-way to their filter type buttons,
 * and raises PropertyChanged so a value set from code shows up in the view. The two flags are
 * stored separately: the message text filter can be include and exclude at once, so setting one
 * never clears the other.
 */
using System.ComponentModel;

namespace Rendario.Infra.LogViewer.Controls
{
    public abstract class FilterDataBase : INotifyPropertyChanged
    {
        #region Members
        private bool isIncludeFilter;
        private bool isExcludeFilter;
        #endregion

        protected FilterDataBase()
        {
            // A new filter includes, so a filter that is never loaded keeps every message rather
            // than excluding with an empty pattern.
            this.isIncludeFilter = true;
            this.isExcludeFilter = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties
        public bool IsIncludeFilter
        {
            get { return this.isIncludeFilter; }
            set
            {
                if (this.isIncludeFilter != value)
                {
                    this.isIncludeFilter = value;
                    this.OnPropertyChanged("IsIncludeFilter");
                }
            }
        }
        public bool IsExcludeFilter
        {
            get { return this.isExcludeFilter; }
            set
            {
                if (this.isExcludeFilter != value)
                {
                    this.isExcludeFilter = value;
                    this.OnPropertyChanged("IsExcludeFilter");
                }
            }
        }
        #endregion

        /// <summary>
        /// Lets the derived FilterData classes announce their own bound properties.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
