/*
 * One row of a filter control's SetupBinding table: the element to bind, its dependency property
 * and the path of the FilterData property it shows. The control builds a two-way Binding from the
 * path and calls SetBinding on the target.
 */
using System.Windows;

namespace Rendario.Infra.LogViewer.Controls
{
    public class UIBindingData
    {
        #region Members
        private FrameworkElement target;
        private DependencyProperty property;
        private string path;
        #endregion

        public UIBindingData(FrameworkElement target, DependencyProperty property, string path)
        {
            this.target = target;
            this.property = property;
            this.path = path;
        }

        #region Properties
        /// <summary>
        /// A FrameworkElement rather than a DependencyObject, because the controls call
        /// SetBinding on it.
        /// </summary>
        public FrameworkElement Target
        {
            get { return this.target; }
        }
        public DependencyProperty Property
        {
            get { return this.property; }
        }
        public string Path
        {
            get { return this.path; }
        }
        #endregion
    }
}
