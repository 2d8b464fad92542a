/*
 * Lets the user choose which process and thread IDs a log filter covers, and whether matches are
 * included or excluded. The include/exclude radio buttons bind two-way to FilterData, which owns
 * both ID collections and is exposed through Filter. The two list views show those collections'
 * BindingSource. Callers fill the lists through an InitializeView overload and then call
 * UpdateView to clear the process selection. Pressing space in either list passes the selected
 * rows to that collection's RevertState, and selecting processes can narrow the thread list to
 * their threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

using Rendario.Infra.LogViewer.Classes;

namespace Rendario.Infra.LogViewer.Controls
{
    public partial class ProcessThreadFilterControl : UserControl
    {
        #region Members
        private bool isFilterTypeVisible;
        private FilterData wrapper;
        /// <summary>
        /// View over the thread rows used to hide threads of unselected processes; while it is
        /// null, a process selection does not narrow the thread list.
        /// </summary>
        private ICollectionView threadIDsCollectionView;
        #endregion

        public ProcessThreadFilterControl()
        {
            this.InitializeComponent();
            // Must exist before SetupBinding, which uses it as the binding source and reads its
            // collections.
            this.wrapper = new FilterData();
            this.SetupBinding();
            // Set to true first so the setter below sees a change and collapses the group box;
            // assigning false to a field that is already false would skip the setter's work and
            // leave the box visible.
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
        public void InitializeView(HashSet<uint> processIDs, HashSet<Tuple<uint, uint>> processThreadIDs)
        {
            this.wrapper.ProcessIDs.Initialize(processIDs);
            this.wrapper.ThreadIDs.Initialize(processThreadIDs);
            // Runs last, once both the process and the thread collections hold the new IDs.
            this.wrapper.ProcessIDs.UpdateThreadItems();
        }
        public void InitializeView(IEnumerable<Tuple<IEnumerable<uint>, IEnumerable<uint>>> processIDsSets, IEnumerable<Tuple<IEnumerable<Tuple<uint, uint>>, IEnumerable<Tuple<uint, uint>>>> processThreadIDsSets)
        {
            this.wrapper.ProcessIDs.Initialize(processIDsSets);
            this.wrapper.ThreadIDs.Initialize(processThreadIDsSets);
            this.wrapper.ProcessIDs.UpdateThreadItems();
        }
        public void UpdateView()
        {
            // Clearing the selection raises SelectionChanged with nothing selected, which removes
            // any thread filter when the thread view is set.
            this.processIDsView.SelectedIndex = -1;
        }
        public bool IsFilterTypeVisible
        {
            get { return this.isFilterTypeVisible; }
            set
            {
                // Only a real change touches the group box's Visibility.
                if (this.isFilterTypeVisible != value)
                {
                    this.isFilterTypeVisible = value; 
                    this.grpFilterType.Visibility = this.isFilterTypeVisible ? Visibility.Visible : Visibility.Collapsed;
                }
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
            // The process list takes the source directly, while the thread list binds through a
            // Binding with path ".", which uses the source object itself as ItemsSource.
            this.processIDsView.ItemsSource = this.wrapper.ProcessIDs.BindingSource;
            Binding sourceBinding = new Binding(".");
            sourceBinding.Source = this.wrapper.ThreadIDs.BindingSource;
            this.threadIDsView.SetBinding(ItemsControl.ItemsSourceProperty, sourceBinding);
            this.threadIDsCollectionView = CollectionViewSource.GetDefaultView(this.wrapper.ThreadIDs.BindingSource);
        }
        private void ThreadsListViewPreviewKeyDown(object sender, KeyEventArgs e)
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
                    // DeferRefresh holds back the view refresh until the using block ends, so
                    // toggling many rows refreshes the list once.
                    using (view.Items.DeferRefresh())
                    {
                        this.wrapper.ThreadIDs.RevertState(selectedItems);
                    }
                }
            }
        }
        private void ProcessesViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.threadIDsCollectionView != null)
            {
                IList selectedItems = this.processIDsView.SelectedItems;
                if ((selectedItems != null) && (selectedItems.Count > 0))
                {
                    // Example: with processes 4, 8 and 12 listed and 4 and 8 selected, pids is {4,
                    // 8}, and only threads whose ProcessID is 4 or 8 stay visible.
                    HashSet<uint> pids = new HashSet<uint>(selectedItems.Cast<ProcessIDsCollection.ProcessItem>().Select<ProcessIDsCollection.ProcessItem, uint>(item => item.ProcessID));
                    // Selecting every process shows all threads, the same as selecting none, so
                    // the filter is removed instead of being tested on each row.
                    if ((pids.Count == 0) || (pids.Count == this.wrapper.ProcessIDs.BindingSource.Count))
                    {
                        this.threadIDsCollectionView.Filter = null;
                        return;
                    }
                    // The lambda keeps its own pids set; each selection change builds a new set
                    // and a new filter.
                    this.threadIDsCollectionView.Filter = obj =>
                        {
                            ThreadIDsCollection.ThreadItem item = obj as ThreadIDsCollection.ThreadItem;
                            return (item != null) && (pids.Contains(item.ProcessID));
                        };
                    return;
                }
                // An empty selection shows every thread.
                this.threadIDsCollectionView.Filter = null;
            }
        }
        private void ProcessesListViewPreviewKeyDown(object sender, KeyEventArgs e)
        {
            ListView view = sender as ListView;
            if ((e.Key == Key.Space) && (view != null))
            {
                e.Handled = true;
                IList selectedItems = view.SelectedItems;
                if ((selectedItems != null) && (selectedItems.Count > 0))
                {
                    using (view.Items.DeferRefresh())
                    {
                        this.wrapper.ProcessIDs.RevertState(selectedItems);
                    }
                }
            }
        }
        #endregion
        #region Nested Classes
        /// <summary>
        /// Adds both ID collections to the include/exclude state that FilterDataBase provides.
        /// </summary>
        public class FilterData : FilterDataBase
        {
            private ThreadIDsCollection threadIDs;
            private ProcessIDsCollection processIDs;

            public FilterData()
            {
                this.threadIDs = new ThreadIDsCollection();
                // The thread collection is created first because the process collection is given
                // it.
                this.processIDs = new ProcessIDsCollection(this.threadIDs);
            }
            public void Clear()
            {
                // Resets only the selection on both collections; the include/exclude state is not
                // changed here.
                this.processIDs.SelectedItems = null;
                this.threadIDs.SelectedItems = null;
            }
            #region Properties
            public ProcessIDsCollection ProcessIDs
            {
                get { return this.processIDs; }
            }
            public ThreadIDsCollection ThreadIDs
            {
                get { return this.threadIDs; }
            }
            #endregion
        }
        #endregion
    }
}
