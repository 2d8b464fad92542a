/*
 * Lets the user choose which originators a log filter covers. FilterData owns the originator
 * collection and is exposed through Filter; the list view shows the collection's BindingSource,
 * one three-state check box per originator bound to its State, where the mixed state means the
 * filtered files disagree. Callers fill the list through an InitializeView overload: a plain set
 * of names starts every row unchecked, a sequence of per-file sets gives each row the state those
 * files share. Pressing space in the list passes the selected rows to RevertState.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Windows.Controls;
using System.Windows.Input;

using Rendario.Infra.LogViewer.Classes;

namespace Rendario.Infra.LogViewer.Controls
{
    public partial class OriginatorFilterControl : UserControl
    {
        #region Members
        private FilterData wrapper;
        #endregion

        public OriginatorFilterControl()
        {
            this.InitializeComponent();
            // Must exist before SetupBinding, which reads its collection.
            this.wrapper = new FilterData();
            this.SetupBinding();
        }
        #region Properties
        public FilterData Filter
        {
            get { return this.wrapper; }
        }
        #endregion
        #region Methods & Events (Utility)
        public void InitializeView(HashSet<string> originators)
        {
            this.wrapper.Originators.Initialize(originators);
        }
        public void InitializeView(IEnumerable<Tuple<IEnumerable<string>, IEnumerable<string>>> originatorsSets)
        {
            this.wrapper.Originators.Initialize(originatorsSets);
        }
        private void SetupBinding()
        {
            // FilterData has no include/exclude buttons here; only the list is bound.
            this.originatorsView.ItemsSource = this.wrapper.Originators.BindingSource;
        }
        private void OriginatorsListViewPreviewKeyDown(object sender, KeyEventArgs e)
        {
            ListView view = sender as ListView;
            if ((e.Key == Key.Space) && (view != null))
            {
                // Marked handled even when no row is selected, so neither the ListView nor the
                // row's check box applies its own space-key behaviour.
                e.Handled = true;
                IList selectedItems = view.SelectedItems;
                if ((selectedItems != null) && (selectedItems.Count > 0))
                {
                    // DeferRefresh holds back the view refresh until the block ends, so toggling
                    // many rows refreshes the list once.
                    using (view.Items.DeferRefresh())
                    {
                        this.wrapper.Originators.RevertState(selectedItems);
                    }
                }
            }
        }
        #endregion
        #region Nested Classes
        public class FilterData : FilterDataBase
        {
            private OriginatorsCollection originators;

            public FilterData()
            {
                this.originators = new OriginatorsCollection();
            }
            public void Clear()
            {
                // Unchecks every originator; the include/exclude state is not changed here.
                this.originators.SelectedItems = null;
            }
            #region Properties
            public OriginatorsCollection Originators
            {
                get { return this.originators; }
            }
            #endregion
        }
        #endregion
    }
}
