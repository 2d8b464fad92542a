/*
 * Holds a list of log categories as tri-state check items and keeps their check states in step
 * with a set of per-severity category bit masks. Each item's id is a bit mask. SetSeverityView
 * compares it with the AND and the OR of all filter masks for the current severity, and marks the
 * item checked, unchecked or mixed. When the user changes an item, CategoryItem.State calls back
 * into UpdateState. UpdateState edits every CategoryMasks and re-runs SetSeverityView, which
 * pushes the new states back to the items and raises their change events. Severity id 0 stands for
 * all severities at once.
 */
using Rendario.Infra.LogReader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Rendario.Infra.LogViewer.Classes
{
    public class CategoriesCollection : IReverseItemsState
    {
        /// <summary>
        /// Check item for one category. A null state means mixed, which is how the three-argument
        /// constructor starts it.
        /// </summary>
        internal class CategoryItem : INotifyPropertyChanged
        {
            static readonly PropertyChangedEventArgs eventArg = new PropertyChangedEventArgs("State");
            static readonly bool? mixedState = null;
            uint id;
            string name;
            bool? state;
            CategoriesCollection parent;

            public CategoryItem(uint id, string name, CategoriesCollection parent)
            {
                this.id = id;
                this.name = name;
                this.state = mixedState;
                this.parent = parent;
            }
            public CategoryItem(uint id, string name, bool? state, CategoriesCollection parent)
            {
                this.id = id;
                this.name = name;
                this.state = state;
                this.parent = parent;
            }
            public uint Id
            {
                get
                {
                    return id;
                }
            }
            public string Name
            {
                get
                {
                    // Appends the CAT_ name in parentheses when the id is in the static name
                    // table. For example, id 2 named "Params" shows as "Params (CAT_PARAMETER)",
                    // and an unknown id shows just the plain name.
                    return CategoriesCollection.FormatCategoryNameWithSuffix(name, id);
                }
            }

            public override string ToString()
            {
                return Name;
            }

            public bool? State
            {
                get { return state; }
                set
                {
                    // A null on either side always counts as a change, so setting mixed to mixed
                    // still reaches the parent.
                    if (!state.HasValue || !value.HasValue || state.Value != value.Value)
                    {
                        state = value;
                        // Writes the change into the masks. The parent then recomputes every item
                        // and calls UpdateState on this one, which notifies only if the computed
                        // state is null or differs from the value just stored.
                        parent.UpdateState(id, state);
                    }
                        
                }
            }

            public void UpdateState(bool? newState)
            {
                // Uses the same change test as the setter, but it only notifies listeners and
                // never calls the parent, so SetSeverityView cannot start a loop through it.
                if (!state.HasValue || !newState.HasValue || (state.Value != newState.Value))
                {
                    state = newState;
                    NotifyPropertyChanged();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged()
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, eventArg);
            }
        }


        /// <summary>
        /// Severity id that selects the masks combined across all severities instead of the mask of
        /// one severity.
        /// </summary>
        const uint AllSeverityId = 0;

        /// <summary>
        /// Static id-to-name table used only for display suffixes and name lookup. Most of its keys
        /// are single bits.
        /// </summary>
        private static Dictionary<uint, string> categoryNames = CreateCategoryNames();

        static Dictionary<uint, string> CreateCategoryNames()
        {
            var names = new Dictionary<uint, string>();
            
            names.Add(1u, "CAT_STATE_CHANGE");
            names.Add(2u, "CAT_PARAMETER");
            names.Add(4u, "CAT_METHOD_INVOCATION");
            names.Add(16u, "CAT_SYNCHRONIZATION");
            names.Add(32u, "CAT_NOTIFICATION");
            names.Add(128u, "CAT_STARTUP");
            names.Add(256u, "CAT_CONFIGURATION");
            names.Add(512u, "CAT_COMMUNICATION");
            names.Add(1024u, "CAT_HARDWARE");
            names.Add(4096u, "CAT_INTERNAL_ERROR");
            names.Add(8192u, "CAT_DECISIONPOINT");
            names.Add(8u, "CAT_METHOD_PARAMETER");
            names.Add(64u, "CAT_INTERNAL_PARAMETER");
            names.Add(2048u, "CAT_PROCESS");
            names.Add(1048576u, "CAT_END_USER");
            names.Add(2097152u, "CAT_SERVICE");
            names.Add(4194304u, "CAT_MANUFACTURING");
            names.Add(16777216u, "CAT_DEVELOP1");
            names.Add(33554432u, "CAT_DEVELOP2");
            names.Add(67108864u, "CAT_DEVELOP3");
            names.Add(134217728u, "CAT_DEVELOP4");
            names.Add(268435456u, "CAT_DEVELOP5");
            names.Add(536870912u, "CAT_DEVELOP6");
            names.Add(1073741824u, "CAT_DEVELOP7");
            names.Add(2147483648u, "CAT_DEVELOP8");
            names.Add(4279238655u, "CAT_ALL");

            return names;
        }

        /// <summary>
        /// Linear search of the table. When no name matches, FirstOrDefault yields a default pair,
        /// so the result is 0.
        /// </summary>
        public static uint GetIDByName(string categoryName)
        {
            var itemKVP = categoryNames.FirstOrDefault(x => x.Value == categoryName);
            return itemKVP.Key;
        }

        public static string FormatCategoryNameWithSuffix(string name, uint id)
        {
            if (categoryNames.ContainsKey(id))
                return string.Format("{0} ({1})", name, categoryNames[id]);
            else
                return name;
        }

        uint severityId;
        uint allCategoriesMask;
        ObservableCollection<CategoryItem> categoryItems;
        List<CategoryMasks> filterMasks;

        /// <summary>
        /// Starts with no items, no masks and an all-ones mask, so SetSeverityView has nothing to
        /// update yet.
        /// </summary>
        public CategoriesCollection()
        {
            categoryItems = new ObservableCollection<CategoryItem>();
            filterMasks = new List<CategoryMasks>();
            severityId = AllSeverityId;
            allCategoriesMask = UInt32.MaxValue;
            SetSeverityView();
        }

        /// <summary>
        /// The first category's key becomes the all-categories mask, so the array must be non-empty
        /// and must list that entry first. Items start unchecked until the masks decide their
        /// state.
        /// </summary>
        public CategoriesCollection(KeyValuePair<uint, string>[] categories, IEnumerable<CategoryMasks> masks)
        {
            categoryItems = new ObservableCollection<CategoryItem>();
            filterMasks = new List<CategoryMasks>(masks);
            allCategoriesMask = categories[0].Key;
            foreach (var cat in categories)
            {
                categoryItems.Add(new CategoryItem(cat.Key, cat.Value, false, this));
            }
            severityId = AllSeverityId;
            SetSeverityView();
        }

        public ICollection BindingSource
        {
            get
            {
                return categoryItems;
            }
        }

        /// <summary>
        /// Replaces the items but keeps the current masks, resets the severity to all and
        /// recomputes the states. The same first-entry rule as the constructor applies.
        /// </summary>
        public void Initialize(KeyValuePair<uint, string>[] categories)
        {
            if (categoryItems.Count > 0)
                categoryItems.Clear();
            allCategoriesMask = categories[0].Key;
            foreach (var cat in categories)
            {
                categoryItems.Add(new CategoryItem(cat.Key, cat.Value, false, this));
            }
            severityId = AllSeverityId;
            SetSeverityView();
        }

        public void ClearEditableMask()
        {
            filterMasks.Clear();
            SetSeverityView();
        }

        /// <summary>
        /// Single-mask view of filterMasks. Reading gives the first mask or null, and writing
        /// replaces the whole list with zero or one mask.
        /// </summary>
        public CategoryMasks EditableMask
        {
            get
            {
                return filterMasks.Count == 0 ? null : filterMasks[0];
            }
            set
            {
                filterMasks.Clear();
                if (value != null)
                    filterMasks.Add(value);
                SetSeverityView();
            }
        }

        public IEnumerable<CategoryMasks> EditableMasks
        {
            get
            {
                // Returns the live list, so changes made through it appear only after something
                // calls SetSeverityView.
                return filterMasks;
            }
            set
            {
                filterMasks.Clear();
                filterMasks.AddRange(value);
                SetSeverityView();
            }
        }

        /// <summary>
        /// Toggles the selected items as a group, following the first item: checked becomes
        /// unchecked, and unchecked or mixed becomes checked. The ids are ORed together, so ids 1
        /// and 4 give 5. That mask is then included in or excluded from every filter mask for the
        /// current severity. Expects a non-empty list of CategoryItem objects.
        /// </summary>
        public void RevertState(IList items)
        {
            var firstItem = items[0] as CategoryItem;
            var revertedState = firstItem.State == null ? true : !firstItem.State.Value;
            var selectedItemsMask = items.Cast<CategoryItem>().Aggregate((uint)0, (sum, item) => sum |= item.Id);
            filterMasks.ForEach(mask => mask.AdjustMask(severityId, selectedItemsMask, revertedState));
            SetSeverityView();
        }

        public void UpdateState(uint categoryMask, bool? state)
        {
            // A mixed (null) state is treated as include.
            var st = state == null ? true : state.Value;
            filterMasks.ForEach(mask => mask.AdjustMask(severityId, categoryMask, st));
            SetSeverityView();
        }

        public uint SeverityId
        {
            get
            {
                return severityId;
            }

            set
            {
                if (severityId != value)
                {
                    severityId = value;
                    SetSeverityView();
                }
                
            }
        }

        /// <summary>
        /// Bits set in every mask. With all severities selected, each mask contributes its own AND
        /// across severities. Starting from allCategoriesMask clips the result to the known
        /// categories.
        /// </summary>
        uint ProductOfAllMasks
        {
            get
            {
                uint product;
                if (severityId == AllSeverityId)
                {
                    product = filterMasks.Aggregate(allCategoriesMask, (prod, mask) => prod = prod & mask.Product);
                }
                else
                {
                    product = filterMasks.Aggregate(allCategoriesMask, (prod, mask) => prod = prod & mask.GetMask(severityId));
                }
                return product;
            }
        }
        /// <summary>
        /// Bits set in at least one mask, using the same per-severity choice as ProductOfAllMasks.
        /// The seed of 0 means the result is 0 when there are no masks.
        /// </summary>
        uint SumOfAllMasks
        {
            get
            {
                uint total;
                if (severityId == AllSeverityId)
                {
                    total = filterMasks.Aggregate((uint)0, (sum, mask) => sum |= mask.Sum);
                }
                else
                {
                    total = filterMasks.Aggregate((uint)0, (sum, mask) => sum |= mask.GetMask(severityId));
                }
                return total;
            }
        }

        private void SetSeverityView()
        {
            // With no masks nothing can be included, so every item is shown unchecked.
            if (filterMasks.Count == 0)
            {
                foreach (var cat in categoryItems)
                {
                    cat.UpdateState(false);
                }
                return;
            }
            var productOfAllMasks = ProductOfAllMasks;
            var sumOfAllMasks = SumOfAllMasks;
            foreach (var cat in categoryItems)
            {
                bool? catState;
                // If all of the item's bits are present in every mask, it is checked. If any bit
                // is absent from all masks, it is unchecked. Otherwise it is mixed. For example,
                // with product 5 and sum 7, id 4 is checked, id 2 is mixed and id 8 is unchecked.
                if ((productOfAllMasks & cat.Id) == cat.Id)
                {
                    catState = true;
                }
                else if ((sumOfAllMasks & cat.Id) != cat.Id)
                {
                    catState = false;
                }
                else
                {
                    catState = null;
                }
                cat.UpdateState(catState);
            }
        }
    }
}
