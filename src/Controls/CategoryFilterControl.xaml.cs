/*
 * Hosts a category filter panel whose include/exclude radio buttons bind two-way to a FilterData
 * instance and whose list view shows that instance's category collection. The constructor builds
 * FilterData before SetupBinding, because the bindings and ItemsSource point at it, and then
 * collapses the filter-type group. Callers fill the list with InitializeView, change the severity
 * shown with SetSeverityView, and read results through Filter. Pressing Space in the list passes
 * the selected entries to the collection's RevertState.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Rendario.Infra.LogViewer.Classes;


namespace Rendario.Infra.LogViewer.Controls
{
    public partial class CategoryFilterControl
    {
        /// <summary>
        /// Binding source for the panel; Clear resets only the collection's editable mask and
        /// leaves the include/exclude state alone.
        /// </summary>
        public class FilterData : FilterDataBase
        {
            private CategoriesCollection categories;

            public FilterData()
            {
                this.categories = new CategoriesCollection();
            }

            public void Clear()
            {
                this.categories.ClearEditableMask();
            }

            public CategoriesCollection Categories
            {
                get { return this.categories; }
            }
        }

        private bool isFilterTypeVisible;
        private FilterData wrapper;

        public CategoryFilterControl()
        {
            this.InitializeComponent();
            this.wrapper = new FilterData();
            SetupBinding();

            // Set to true first so that assigning false below differs from the field and the
            // setter collapses grpFilterType; otherwise the setter's change check would skip the
            // visibility update.
            this.isFilterTypeVisible = true;
            this.IsFilterTypeVisible = false;
        }

        public FilterData Filter { get { return (this.wrapper); } }

        public void InitializeView(System.Collections.Generic.KeyValuePair<uint, string>[] categories)
        {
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

        public void SetSeverityView(uint severityId)
        {
            // Avoids calling the collection's SeverityId setter when the value is already current.
            if (this.wrapper.Categories.SeverityId == severityId) { return; }
            this.wrapper.Categories.SeverityId = severityId;
        }

        private void SetupBinding()
        {
            var bindings = new UIBindingData[]
            {
                // Filter Type
                new UIBindingData(this.rbInclude,   RadioButton.IsCheckedProperty,  "IsIncludeFilter"),
                new UIBindingData(this.rbExclude,   RadioButton.IsCheckedProperty,  "IsExcludeFilter"),

                // FilterData.Categories will be treated separately.   
            };

            foreach (UIBindingData data in bindings)
            {
                // Each path, e.g. IsIncludeFilter, resolves against the wrapper, and TwoWay mode
                // pushes radio-button clicks back into it.
                var binding = new System.Windows.Data.Binding(data.Path);
                binding.Mode = System.Windows.Data.BindingMode.TwoWay;
                binding.Source = this.wrapper;
                data.Target.SetBinding(data.Property, binding);
            }

            this.categoriesView.ItemsSource = this.wrapper.Categories.BindingSource;
        }

        private void CategoriesListViewPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var list = sender as ListView;
            if (e.Key == Key.Space && list != null)
            {
                // Marked handled so the ListView does not apply its own Space handling on top of
                // the state change.
                e.Handled = true;
                var selectedItems = list.SelectedItems;
                if (selectedItems != null && selectedItems.Count > 0)
                {
                    // DeferRefresh holds view refreshes until disposal, so changing several items
                    // refreshes the list only once.
                    using (list.Items.DeferRefresh())
                    {
                        this.wrapper.Categories.RevertState(selectedItems);
                    }
                }
            }
        }
    }
}
