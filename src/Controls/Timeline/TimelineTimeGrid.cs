/*
 * Draws the time axis: grid lines, date or time labels over them, and a horizontal delimiter along
 * the axis bottom. The override acts only for the control named TimeLine.TimeAxis. It calls the
 * base method to get the new slice and first line, then steps curX, curDate and curLine up to
 * maxX. It places a line at every step and a label every few steps, spaced by the measured label
 * width so labels never collide.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows;
using System;
namespace Rendario.Infra.LogViewer.Controls.Timeline
{
    public class TimelineTimeGrid: TimelineGrid
    {
        /// <summary>
        /// The owning control; its Name decides whether this grid draws anything.
        /// </summary>
        private TimeLineControl owner;

        /// <summary>
        /// The delimiter line, created on the first DrawDelimiterLine call and afterwards only
        /// resized or moved.
        /// </summary>
        public Line Line { get; set; }

        public TimelineTimeGrid(TimeLineControl owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Метод для малювання основної структури
        /// </summary>
        /// <param name="grid">Графічна сітка куди буде намальована шкала часу.</param>
        /// <param name="firstLineDate">Дата першої лінії</param>
        /// <param name="firstLineDistance">Відстань від ніля до першої лінії</param>
        /// <param name="timeStep">Часова різниця для побудови лінії</param>
        /// <param name="unitSize">Розмір однієї одиниці</param>
        /// <param name="brush">Колір для малювання</param>
        /// <param name="majorEvery">Не використовуєтсья. Означає кожнужу лінію є великою</param>
        /// <param name="d">Бол для захисту на дати</param>
        /// <returns>Чи можна малювати</returns>
        public override bool DrawIncrementLines(Canvas grid, DateTime firstLineDate, double firstLineDistance, 
                                                TimeSpan timeStep, double unitSize, Brush brush, int majorEvery = 0, bool d = false)
        {
            // Any other control gets no drawing and false.
            if (owner.Name == TimeLine.TimeAxis)
            {
                if (base.DrawIncrementLines(grid, firstLineDate, firstLineDistance, timeStep, unitSize, brush, majorEvery, d))
                {
                    // This block is never added to the canvas; it only supplies the text and
                    // default font whose measured width sets the label spacing.
                    var tb = new TextBlock();


                    tb.Foreground = System.Windows.Media.Brushes.Black;
                    if (date)
                    {
                        tb.Text = firstLineDate.ToString("yyyy-MM-dd");
                    }
                    else if (miliseconds)
                    {
                        tb.Text = firstLineDate.ToString("HH:mm:ss.fff");
                    }
                    else if (seconds)
                    {
                        tb.Text = firstLineDate.ToString("HH:mm:ss");
                    }
                    else
                    {
                        tb.Text = firstLineDate.ToString("HH:mm");
                    }


                    // Width of the first line's label, used as the width of every label in this
                    // call.
                    double width = MeasureTextWidth(tb.Text, tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch, tb.FontSize);

                    // n is the number of steps one label covers, plus one, so labels placed n + 1
                    // steps apart are farther apart than the text is wide. Example: width 60 and
                    // unitSize 20 give n = 4, so labels fall on every fifth line, 100 px apart.
                    int n = (int)(width / unitSize) + 1;

                    // m counts lines since the last label; starting it at n lets the first line
                    // take a label.
                    int m = n;
                    int k = 0;
                    // When the base method skipped this.k lines, the local k delays the first
                    // label by n - this.k % (n + 1) lines. Example: this.k 7 and n 4 give 7 % 5 =
                    // 2, so k = 2 and the third drawn line gets the first label.
                    if (this.k > 0)
                    {
                        k = n - this.k % (n + 1);
                    }

                    while (curX < maxX)
                    {
                        // Slices wider than 4000 px are not drawn; curX only grows, so this fires
                        // before the first line or not at all.
                        if (maxX - curX > 4000)
                        {
                            return false;
                        }

                        // Every line is labelled once a step is at least four times
                        // MinimumUnitWidth; otherwise a label waits for the gap count and the
                        // delay.
                        if ((m >= n && k == 0) || unitSize >= 4 * MinimumUnitWidth)
                        {
                            // inserted text block
                            var label = new TextBlock();

                            if (date)
                            {
                                label.Text = curDate.ToString("yyyy-MM-dd");
                            }
                            else if (miliseconds)
                            {
                                label.Text = curDate.ToString("HH:mm:ss.fff");
                            }
                            else if (seconds)
                            {
                                label.Text = curDate.ToString("HH:mm:ss");
                            }
                            else
                            {
                                label.Text = curDate.ToString("HH:mm");
                            }
                            label.Foreground = System.Windows.Media.Brushes.Black;
                            label.Background = System.Windows.Media.Brushes.GhostWhite;
                            grid.Children.Add(label);
                            // Centred on its line; z-index 10 keeps it above the grid lines, which
                            // use 1.
                            Canvas.SetLeft(label, curX - width / 2);
                            Canvas.SetZIndex(label, 10);


                            m = 0;
                        }
                        else
                        {
                            m++;
                        }

                        // Rounded to whole pixels to match the aliased, pixel-snapped stroke set
                        // in DrawLine.
                        DrawLine(grid, curDate, brush, majorEvery, Math.Round(curX, 0), curLine);

                        curX += unitSize;
                        curDate += timeStep;
                        curLine++;
                        // Counts down the label delay taken from the base k.
                        if (k > 0) k--;
                    }
                }
                // Runs even when no new slice was exposed, so the delimiter follows the window on
                // every call.
                if (Height > 0)
                    DrawDelimiterLine(grid);

                return true;
            }
            else return false;
        }

        /// <summary>
        /// Метод для малювання вертикальної лінії яка відділяє візуально час шкалу від вікна відтворення. Вона буде малюватись до того часу поки нові лінії не будуть малюватись за сіткою яка вже намальована.
        /// </summary>
        /// <param name="grid">Графічна сітка куди буде намальована шкала часу.</param>
        public void DrawDelimiterLine(Canvas grid)
        {
            // The first call creates a 2 px black line along the axis bottom (y = Height - 1). Its
            // length is the whole StartDate to EndDate span or the drawn maxX, whichever is
            // longer. Lengths above 250000 px are cut to 250000 and centred on the window
            // midpoint. Example: window 400000..401000 gives left 400500 - 125000 = 275500.
            if (Line == null)
            {
                double w = 0;

                if ((EndDate - StartDate).TotalHours > 0)
                {
                    if (Math.Max((EndDate - StartDate).TotalHours * UnitSize, maxX) > 250000)
                    {
                        w = 250000;
                    }
                    else
                    {
                        w = Math.Max((EndDate - StartDate).TotalHours * UnitSize, maxX);
                    }
                }
                else
                {
                    // An empty or reversed date span falls back to the drawn extent.
                    w = maxX;
                }

                var line = new Line();
                line.StrokeThickness = 2;
                line.Stroke = Brushes.Black;
                line.X1 = 0;
                line.X2 = w;
                line.Y1 = Height - 1;
                line.Y2 = Height - 1;
                grid.Children.Add(line);

                if (w == 250000)
                {
                    Canvas.SetLeft(line, (WindowEnd + WindowStart) / 2 - 125000);
                }
                else
                {
                    Canvas.SetLeft(line, 0);
                }
                Canvas.SetZIndex(line, 100);

                Line = line;
            }
            else if (double.IsNaN(WindowStart) || double.IsNaN(WindowEnd))
            {
                double w = Math.Max((EndDate - StartDate).TotalHours * UnitSize, maxX);

                if (double.IsInfinity(UnitSize))
                {
                    Line.X2 = maxX;
                }
                else if (w > 0)
                {
                    Line.X2 = w;
                }
            }
            else
            {
                // With a window known, the line covers exactly the visible range.
                Line.X2 = WindowEnd - WindowStart;
                Canvas.SetLeft(Line, WindowStart);
            }
        }


        /// <summary>
        /// Draws a vertical 1 px line from y = 2 down to Height at x, with its date as tooltip;
        /// majorEvery, line and thicknes don't change it. Aliased edges and pixel snapping keep the
        /// one-pixel line sharp.
        /// </summary>
        public override Line DrawLine(Canvas grid, DateTime datetime, Brush brush, int majorEvery, double x, int line, int thicknes = -1, int zIndex = 1)
        {
            Line l = new Line();
            l.ToolTip = datetime.ToString("yyyy-M-d HH:mm:ss");
            l.SnapsToDevicePixels = true;
            RenderOptions.SetEdgeMode(l, EdgeMode.Aliased);
            l.StrokeThickness = 1;
            l.Stroke = brush;
            l.X1 = 0;
            l.X2 = 0;
            l.Y1 = 2;
            l.Y2 = Height;
            grid.Children.Add(l);
            Canvas.SetLeft(l, x);
            Canvas.SetZIndex(l, zIndex);

            return l;
        }

        /// <summary>
        /// Forwards to the overload above with majorEvery and line set to 0.
        /// </summary>
        public override Line DrawLine(Canvas grid, DateTime datetime, Brush brush, double x, int thicknes, int zIndex = 1)
        {
            return DrawLine(grid, datetime, brush, 0, x, 0, thicknes, zIndex);
        }
    }
}
