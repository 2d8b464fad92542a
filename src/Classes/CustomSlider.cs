/*
 * Wraps one timeline slider line and, for start and end sliders, a translucent gray rectangle on
 * the same canvas that shades the range outside the slider. SetLeftPosition moves the line and
 * resizes the rectangle against the given width. SetHeight keeps the rectangle aligned with the
 * line's length. Mouse moves over the rectangle are forwarded as enter and leave calls to the rows
 * of the surrounding panel, so rows still highlight under the shading.
 */
using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Controls.Timeline;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Rendario.Infra.LogViewer.Classes
{
    public class CustomSlider
    {
        private Line slider=null;
        public ToolTip ToolTip { get; set; }
        private Rectangle rectangle = null;
        public SliderEnum Type { get; set; }
        Canvas canvas;
        MouseEventHandler mouseEnter;
        MouseEventHandler mouseLeave;
        /// <summary>
        /// Panel row last passed to mouseEnter; -1 before any.
        /// </summary>
        private int index = -1;

        /// <summary>
        /// C'tor for specific left/right sliders.
        /// </summary>
        /// <param name="slider">Slider object.</param>
        /// <param name="type">Slider type.</param>
        /// <param name="canvas">Left/Right canvas object.</param>
        /// <param name="mouseEnter">StackPanel MouseEnter event.</param>
        /// <param name="mouseLeave">StackPanel MouseLeave event.</param>
        public CustomSlider(Line slider, SliderEnum type, Canvas canvas, MouseEventHandler mouseEnter, MouseEventHandler mouseLeave)
        {
            this.Type = type;
            this.ToolTip = new ToolTip();
            this.ToolTip.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
            this.slider = slider;
            // A Current slider gets no rectangle and keeps no canvas or handlers, so the members
            // that use the rectangle check it for null.
            if (type != SliderEnum.Current)
            {
                this.rectangle = new Rectangle();
                this.rectangle.Opacity = 0.25;
                this.rectangle.Fill = System.Windows.Media.Brushes.Gray;
                this.rectangle.MouseMove += new MouseEventHandler(rectangle_MouseMove);
                canvas.Children.Add(this.rectangle);
                this.canvas = canvas;
                this.mouseEnter = mouseEnter;
                this.mouseLeave = mouseLeave;
            }
        }

        // called when mouse moves on rectangle
        private void rectangle_MouseMove(object sender, MouseEventArgs e)
        {
            // Expects the canvas inside a StackPanel that sits in a ScrollViewer and whose last
            // child is a Canvas. Rows are the children between the first and the last, so row i is
            // Children[i + 1]. Example: extent 1000, last canvas 100 and 11 children give 9 rows
            // of 100; Y = 250 gives row 2, which is Children[3].
            StackPanel panel = canvas.Parent as StackPanel;
            if (panel != null)
            {
                double scrollViewSize = ((ScrollViewer)panel.Parent).ExtentHeight - ((Canvas)(panel.Children[panel.Children.Count - 1])).Height;
                // divide sizes by number of lines (the location of the first part of the line)
                double size = scrollViewSize / ((double)panel.Children.Count - 2);
                
                // mouse location
                double mousePosition = (Mouse.GetPosition(panel).Y);
                int tmpIndex = (int)(mousePosition / size);

                // Handlers run only when the row changes, leaving the old row before entering the
                // new one with null event args; an index outside the rows is still stored but
                // triggers no call.
                if (index != tmpIndex)
                {
                    if (index >= 0 && index < (panel.Children.Count - 2))
                        mouseLeave(panel.Children[index + 1], null);

                    if (tmpIndex >= 0 && tmpIndex < (panel.Children.Count - 2))
                        mouseEnter(panel.Children[tmpIndex + 1], null);
                    
                    index = tmpIndex;
                }
            }
        }

        public double GetLeftPosition()
        {
            return Canvas.GetLeft(this.slider);
        }

        /// <summary>
        /// Used to set the location of the sliders when the size of the timeline has changed.
        /// </summary>
        /// <param name="window">New width of the timeline</param>
        public void Resize(double window)
        {
            double position = Canvas.GetLeft(this.slider);
            // Canvas.GetLeft returns NaN for a line never placed, and NaN > 0 is false, so an
            // unplaced slider, or one at 0, is not moved.
            if (position > 0)
                this.SetLeftPosition(position, window);
        }

        public void SetLeftPosition(double position, double window)
        {
            Canvas.SetLeft(this.slider, position);
            if (window >= 0 && this.rectangle != null)
            {
                // Start shades from 0 to the slider, e.g. position 120 gives left 0 and width 120;
                // past window it shades from window to the slider instead.
                if (this.Type == SliderEnum.Start)
                {
                    if (position > window)
                    {
                        Canvas.SetLeft(this.rectangle, window);
                        this.rectangle.Width = position - window;
                    }
                    else
                    {
                        Canvas.SetLeft(this.rectangle, 0);
                        this.rectangle.Width = position;
                    }
                }
                else
                {
                    if (this.Type == SliderEnum.End)
                    {
                        // End shades from the slider to window, e.g. position 300 with window 800
                        // gives width 500, and gives 0 when at or past window.
                        Canvas.SetLeft(this.rectangle, position);

                        if (position < window)
                            this.rectangle.Width = window - position;
                        else
                            this.rectangle.Width = 0;
                    }
                }
                this.rectangle.Height = slider.Y1 - slider.Y2;
            }
        }

        public void SetVisibility(Visibility visibility)
        {
            this.slider.Visibility = visibility;
            if (this.rectangle != null)
                this.rectangle.Visibility = visibility;
        }

        public void SetTooltip(string tooltip)
        {
            this.ToolTip.Content = tooltip;
            this.ToolTip.ToolTip = tooltip;
            this.slider.ToolTip = this.ToolTip;
        }

        public double GetAbsolutePosition(DateTime beginning)
        {
            return 0;
        }

        public Line GetSlider()
        {
            return this.slider;
        }
        public void SetHeight(Double height)
        {
            slider.Y2 = height;

            if (this.rectangle != null)
            {
                rectangle.Height = Math.Abs(height);
                Canvas.SetTop(rectangle, height);
            }
        }
    }
}
