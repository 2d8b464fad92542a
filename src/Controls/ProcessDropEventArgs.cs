/*
 * Carries one drop in a drag-and-drop reorder of an ObservableCollection. It holds the collection,
 * the dragged item, the item's old and new indices and the effects the drag allows, all fixed when
 * the object is created. The handler reports the result by setting Effects, which starts as
 * DragDropEffects.None.
 */
using System;
using System.Collections.ObjectModel;

using System.Windows;

namespace Rendario.Infra.LogViewer.Controls
{
    public class ProcessDropEventArgs<ItemType> : EventArgs where ItemType : class
    {
        private ObservableCollection<ItemType> itemsSource;
        private ItemType dataItem;
        private int oldIndex;
        private int newIndex;
        private DragDropEffects allowedEffects;
        private DragDropEffects effects;
        /// <summary>
        /// The constructor is internal, so only code in this assembly can create these arguments.
        /// </summary>
        internal ProcessDropEventArgs(ObservableCollection<ItemType> itemsSource, ItemType dataItem, int oldIndex, int newIndex, DragDropEffects allowedEffects)
        {
            this.itemsSource = itemsSource;
            this.dataItem = dataItem;
            this.oldIndex = oldIndex;
            this.newIndex = newIndex;
            this.allowedEffects = allowedEffects;
        }
        public ObservableCollection<ItemType> ItemsSource
        {
            get { return this.itemsSource; }
        }
        public ItemType DataItem
        {
            get { return this.dataItem; }
        }
        public int OldIndex
        {
            get { return this.oldIndex; }
        }
        public int NewIndex
        {
            get { return this.newIndex; }
        }
        public DragDropEffects AllowedEffects
        {
            get { return this.allowedEffects; }
        }
        public DragDropEffects Effects
        {
            get { return this.effects; }
            set { this.effects = value; }
        }
    }
}
