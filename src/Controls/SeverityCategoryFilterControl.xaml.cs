/*
 * Lets the user pick a severity and the categories a log filter covers, and whether matches are
 * included or excluded. The include/exclude radio buttons bind two-way to FilterData, which owns
 * the category collection and is exposed through Filter. Severities are added straight to the left
 * list as SeverityItem rows headed by an "All" row, and choosing one writes its id to
 * Categories.SeverityId. Space in the category list passes the selected rows to RevertState.
 * Callers run InitializeView to fill both lists, then UpdateView to go back to the first row.
 */
using System.Collections;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

using Rendario.Infra.LogViewer.Classes;

namespace Rendario.Infra.LogViewer.Controls
{
    public partial class SeverityCategoryFilterControl : UserControl
    {
        #region Members
        private bool isFilterTypeVisible;
        private FilterData wrapper;
        #endregion
        #region Nested Classes
        /// <summary>
        /// A row of the severity list: keeps the id for the filter and the name for display.
        /// </summary>
        private class SeverityItem
        {
            private uint severityId;
            private string name;
            public SeverityItem(uint severityId, string name)
            {
                this.severityId = severityId;
                this.name = name;
            }
            public uint SeverityId
            {
                get { return this.severityId; }
            }
            public string Name
            {
                get { return this.name; }
            }
            /// <summary>
            /// The XAML sets no item template or display path, so the list shows each row through
            /// ToString, which returns the name.
            /// </summary>
            public override string ToString()
            {
                return this.name;
            }
        }
        #endregion

        public SeverityCategoryFilterControl()
        {
            this.InitializeComponent();
            this.wrapper = new FilterData();
            this.SetupBinding();
            // Set to true first so the setter below sees a change and collapses the group box.
            this.isFilterTypeVisible = true;
            this.IsFilterTypeVisible = false;
        }
        #region Properties
        public FilterData Filter
        {
            get { return this.wrapper; }
        }
        #endregion
        #region Methods & Events (Utility)
        public void InitializeView(KeyValuePair<uint, string>[] severities, KeyValuePair<uint, string>[] categories)
        {
            // The "All" row always comes first with id 0, which is the row UpdateView selects with
            // index 0.
            SeverityItem allItem = new SeverityItem(0, "All");
            // Rows go straight into Items rather than through an ItemsSource, unlike the
            // categories, which come from the collection's BindingSource.
            this.severitiesView.Items.Add(allItem);
            foreach (KeyValuePair<uint, string> severity in severities)
            {
                SeverityItem item = new SeverityItem(severity.Key, severity.Value);
                this.severitiesView.Items.Add(item);
            }
            this.wrapper.Categories.Initialize(categories);
        }
        public bool IsFilterTypeVisible
        {
            get { return this.isFilterTypeVisible; }
            set
            {
                if (this.isFilterTypeVisible != value)
                {
                    this.isFilterTypeVisible = value;
                    this.grpFilterType.Visibility = this.isFilterTypeVisible ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
        public void UpdateView()
        {
            // Example: with the third row selected, index 0 raises SelectionChanged, the handler
            // sets SeverityId to 0, and the check below finds nothing to change; if index 0 was
            // already selected no event fires, and the check pushes the id instead.
            this.severitiesView.SelectedIndex = 0;
            // No SelectedValuePath is set, so SelectedValue is the selected row itself.
            SeverityItem item = this.severitiesView.SelectedValue as SeverityItem;
            if ((item != null) && (this.wrapper.Categories.SeverityId != item.SeverityId))
            {
                this.wrapper.Categories.SeverityId = item.SeverityId;
            }
        }
        private void SetupBinding()
        {
            UIBindingData[] bindingData = 
            {
                new UIBindingData(this.rbInclude, ToggleButton.IsCheckedProperty, "IsIncludeFilter"),
                new UIBindingData(this.rbExclude, ToggleButton.IsCheckedProperty, "IsExcludeFilter"),
            };
            foreach (UIBindingData data in bindingData)
            {
                Binding binding = new Binding(data.Path);
                binding.Mode = BindingMode.TwoWay;
                binding.Source = this.wrapper;
                data.Target.SetBinding(data.Property, binding);
            }
            this.categoriesView.ItemsSource = this.wrapper.Categories.BindingSource;
        }
        private void CategoriesListViewPreviewKeyDown(object sender, KeyEventArgs e)
        {
            ListView view = sender as ListView;
            if ((e.Key == Key.Space) && (view != null))
            {
                // Marked handled even when no row is selected, so the ListView never applies its
                // own space-key behaviour.
                e.Handled = true;
                IList selectedItems = view.SelectedItems;
                if ((selectedItems != null) && (selectedItems.Count > 0))
                {
                    // DeferRefresh holds back the view refresh until the block ends, so toggling
                    // many rows refreshes the list once.
                    using (view.Items.DeferRefresh())
                    {
                        this.wrapper.Categories.RevertState(selectedItems);
                    }
                }
            }
        }
        private void SeveritiesViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Null when the selection is cleared, which leaves SeverityId unchanged.
            SeverityItem selectedItem = this.severitiesView.SelectedValue as SeverityItem;
            if (selectedItem != null)
            {
                this.wrapper.Categories.SeverityId = selectedItem.SeverityId;
            }
        }
        #endregion
        #region Nested Classes
        public class FilterData : FilterDataBase
        {
            private CategoriesCollection categories;
            public FilterData()
            {
                this.categories = new CategoriesCollection();
            }
            public void Clear()
            {
                // Only the editable mask is cleared; SeverityId and the include/exclude state stay
                // as they are.
                this.categories.ClearEditableMask();
            }
            #region Properties
            public CategoriesCollection Categories
            {
                get { return this.categories; }
            }
            #endregion
        }
        #endregion
    }
}
