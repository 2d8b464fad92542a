/*
 * Lets the user reorder the rows of a ListView by dragging them. The ListView's ItemsSource must be
 * an ObservableCollection of ItemType; with any other source the rows do not start a drag. Pressing
 * the left button on a row, outside a text box in it, and moving past the system drag distance
 * starts the drag, optionally showing a picture of the row that follows the cursor. Dropping on
 * another row raises ProcessDrop when a handler is attached, and otherwise moves the dragged item
 * to the index of that row with ObservableCollection.Move. Rows under the cursor are found with
 * MouseUtilities, because the mouse position that WPF reports is not kept up to date while a drag
 * is running.
 */
using System;
using System.Collections.ObjectModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Rendario.Infra.LogViewer.Controls
{
    public class ListViewDragDropManager<ItemType> where ItemType : class
    {
        #region Members
        private ListView listView;
        private bool showDragAdorner;
        private double dragAdornerOpacity;
        /// <summary>
        /// Row index under the cursor when the left button went down, or -1 when no drag can
        /// start.
        /// </summary>
        private int indexToDrag;
        private Point dragStartPoint;
        /// <summary>
        /// The item being dragged; it is not null only while DoDragDrop runs.
        /// </summary>
        private ItemType draggedItem;
        /// <summary>
        /// Where the cursor grabbed the row, so the adorner keeps the same spot under the cursor.
        /// </summary>
        private Point rowGrabPoint;
        private AdornerLayer adornerLayer;
        private DragAdorner dragAdorner;
        #endregion

        public ListViewDragDropManager(ListView listView)
        {
            if (listView == null)
            {
                throw new ArgumentNullException("listView");
            }
            this.listView = listView;
            this.showDragAdorner = true;
            this.dragAdornerOpacity = 0.7;
            this.indexToDrag = -1;

            this.listView.AllowDrop = true;
            this.listView.PreviewMouseLeftButtonDown += this.ListViewPreviewMouseLeftButtonDown;
            this.listView.PreviewMouseMove += this.ListViewPreviewMouseMove;
            // The preview events reach the ListView before any row content, such as a text box,
            // can handle the drag as its own.
            this.listView.PreviewDragOver += this.ListViewPreviewDragOver;
            this.listView.PreviewDrop += this.ListViewPreviewDrop;
        }

        /// <summary>
        /// Raised when a row is dropped on a row; a handler moves the item itself and reports the
        /// result through Effects. Without a handler the item is moved to the new index.
        /// </summary>
        public event EventHandler<ProcessDropEventArgs<ItemType>> ProcessDrop;

        #region Properties
        public bool ShowDragAdorner
        {
            get { return this.showDragAdorner; }
            set { this.showDragAdorner = value; }
        }
        public double DragAdornerOpacity
        {
            get { return this.dragAdornerOpacity; }
            set { this.dragAdornerOpacity = value; }
        }
        private ObservableCollection<ItemType> ItemsSource
        {
            get { return this.listView.ItemsSource as ObservableCollection<ItemType>; }
        }
        #endregion
        #region Methods & Events (Utility)
        private void ListViewPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Not handled, so the ListView still selects the pressed row. A press in a text box
            // of a row, such as a column width, selects text there instead of dragging the row.
            this.indexToDrag = IsInTextBox(e.OriginalSource as DependencyObject) ? -1 : this.GetIndexUnderMouse();
            this.dragStartPoint = e.GetPosition(this.listView);
        }
        private void ListViewPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                this.indexToDrag = -1;
                return;
            }
            if ((this.indexToDrag < 0) || (this.draggedItem != null))
            {
                return;
            }
            Point position = e.GetPosition(this.listView);
            if ((Math.Abs(position.X - this.dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance) &&
                (Math.Abs(position.Y - this.dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance))
            {
                return;
            }
            int index = this.indexToDrag;
            // One press starts at most one drag.
            this.indexToDrag = -1;
            if ((this.ItemsSource == null) || (index >= this.listView.Items.Count))
            {
                return;
            }
            ListViewItem row = this.listView.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
            ItemType item = this.listView.Items[index] as ItemType;
            if ((row != null) && (item != null))
            {
                this.DragRow(row, item);
            }
        }
        /// <summary>
        /// Runs the drag; DoDragDrop returns only after the drop or the cancel, by which time
        /// PreviewDrop has already moved the item.
        /// </summary>
        private void DragRow(ListViewItem row, ItemType item)
        {
            this.draggedItem = item;
            try
            {
                if (this.showDragAdorner)
                {
                    this.ShowAdorner(row);
                }
                DragDrop.DoDragDrop(this.listView, item, DragDropEffects.Move);
            }
            finally
            {
                if (this.dragAdorner != null)
                {
                    this.adornerLayer.Remove(this.dragAdorner);
                    this.dragAdorner = null;
                    this.adornerLayer = null;
                }
                this.draggedItem = null;
            }
        }
        private void ShowAdorner(ListViewItem row)
        {
            this.adornerLayer = AdornerLayer.GetAdornerLayer(this.listView);
            if (this.adornerLayer == null)
            {
                return;
            }
            this.rowGrabPoint = MouseUtilities.GetMousePosition(row);
            Point rowOrigin = row.TranslatePoint(new Point(0, 0), this.listView);
            this.dragAdorner = new DragAdorner(this.listView, row, this.dragAdornerOpacity);
            this.dragAdorner.SetOffsets(rowOrigin.X, rowOrigin.Y);
            this.adornerLayer.Add(this.dragAdorner);
        }
        private void ListViewPreviewDragOver(object sender, DragEventArgs e)
        {
            // Drags that this manager did not start are left to the ListView and its rows.
            if (this.draggedItem == null)
            {
                return;
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            if (this.dragAdorner != null)
            {
                Point position = e.GetPosition(this.listView);
                this.dragAdorner.SetOffsets(position.X - this.rowGrabPoint.X, position.Y - this.rowGrabPoint.Y);
            }
        }
        private void ListViewPreviewDrop(object sender, DragEventArgs e)
        {
            if (this.draggedItem == null)
            {
                return;
            }
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            ObservableCollection<ItemType> itemsSource = this.ItemsSource;
            int targetIndex = this.GetIndexUnderMouse();
            // A drop outside the rows, for example on the column header, moves nothing.
            if ((itemsSource == null) || (targetIndex < 0))
            {
                return;
            }
            // Indices are taken in the source collection, which may be ordered differently from
            // the rows when the ListView's view sorts them.
            int oldIndex = itemsSource.IndexOf(this.draggedItem);
            int newIndex = itemsSource.IndexOf(this.listView.Items[targetIndex] as ItemType);
            if ((oldIndex < 0) || (newIndex < 0))
            {
                return;
            }
            EventHandler<ProcessDropEventArgs<ItemType>> handler = this.ProcessDrop;
            if (handler != null)
            {
                ProcessDropEventArgs<ItemType> args = new ProcessDropEventArgs<ItemType>(itemsSource, this.draggedItem, oldIndex, newIndex, e.AllowedEffects);
                handler(this, args);
                e.Effects = args.Effects;
                return;
            }
            // Example: rows A B C D, dropping A on C gives B C A D; dropping D on B gives A D B C.
            if (oldIndex != newIndex)
            {
                itemsSource.Move(oldIndex, newIndex);
            }
            e.Effects = DragDropEffects.Move;
        }
        /// <summary>
        /// Returns the index of the row under the cursor, or -1. Rows scrolled out of a
        /// virtualized list have no container and are skipped.
        /// </summary>
        private int GetIndexUnderMouse()
        {
            for (int index = 0; index < this.listView.Items.Count; ++index)
            {
                ListViewItem row = this.listView.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
                // MouseUtilities throws for a visual that is not shown in a window.
                if ((row != null) && (PresentationSource.FromVisual(row) != null))
                {
                    Point position = MouseUtilities.GetMousePosition(row);
                    if (new Rect(row.RenderSize).Contains(position))
                    {
                        return index;
                    }
                }
            }
            return -1;
        }
        private static bool IsInTextBox(DependencyObject element)
        {
            while ((element != null) && !(element is ListViewItem))
            {
                if (element is TextBoxBase)
                {
                    return true;
                }
                // Text runs are content elements, which are not in the visual tree.
                element = (element is Visual) ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return false;
        }
        #endregion
        #region Nested Classes
        /// <summary>
        /// Draws a picture of the dragged row over the ListView at the offsets set by the
        /// manager. It takes no part in hit testing, so the drop still lands on the rows below it.
        /// </summary>
        private class DragAdorner : Adorner
        {
            private Rectangle child;
            private double offsetLeft;
            private double offsetTop;

            public DragAdorner(UIElement adornedElement, FrameworkElement row, double opacity)
                : base(adornedElement)
            {
                this.child = new Rectangle();
                this.child.Width = row.ActualWidth;
                this.child.Height = row.ActualHeight;
                this.child.Fill = new VisualBrush(row);
                this.child.Opacity = opacity;
                this.IsHitTestVisible = false;
                this.AddVisualChild(this.child);
            }
            public void SetOffsets(double left, double top)
            {
                this.offsetLeft = left;
                this.offsetTop = top;
                AdornerLayer layer = VisualTreeHelper.GetParent(this) as AdornerLayer;
                if (layer != null)
                {
                    layer.Update(this.AdornedElement);
                }
            }
            protected override int VisualChildrenCount
            {
                get { return 1; }
            }
            protected override Visual GetVisualChild(int index)
            {
                return this.child;
            }
            protected override Size MeasureOverride(Size constraint)
            {
                this.child.Measure(constraint);
                return this.child.DesiredSize;
            }
            protected override Size ArrangeOverride(Size finalSize)
            {
                this.child.Arrange(new Rect(finalSize));
                return finalSize;
            }
            public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
            {
                GeneralTransformGroup result = new GeneralTransformGroup();
                result.Children.Add(base.GetDesiredTransform(transform));
                result.Children.Add(new TranslateTransform(this.offsetLeft, this.offsetTop));
                return result;
            }
        }
        #endregion
    }
}
