/*
 * Draws bare grid lines, without labels, across the rows of a timeline, whose height comes from
 * LineHeight times ChildrenCount minus two. DrawIncrementLines lets the base method pick the new
 * slice and first line, then steps one line per unit up to maxX through the first DrawLine
 * overload.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System;

namespace Rendario.Infra.LogViewer.Controls.Timeline
{
    /// <summary>
    /// Клас для термінової шкали часу
    /// </summary>
    public class TimelineFileGrid:TimelineGrid
    {
        /// <summary>
        /// Height of one row; with ChildrenCount it sets how far the lines reach.
        /// </summary>
        public double LineHeight { get; set; }
        public int ChildrenCount { get; set; }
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
        public override bool DrawIncrementLines(Canvas grid, DateTime firstLineDate, double firstLineDistance, TimeSpan timeStep, double unitSize, 
                                                Brush brush, int majorEvery = 0, bool d = false)
        {
            // There is no owner check here. When the base finds nothing new, the loop is skipped
            // and true is still returned, so false comes only from the 4000 px guard.
            if (base.DrawIncrementLines(grid, firstLineDate, firstLineDistance, timeStep, unitSize, brush, majorEvery, d))
            {
                while (curX < maxX)
                {
                    // curX only grows, so this fires before the first line or not at all.
                    if (maxX - curX > 4000)
                    {
                        return false;
                    }

                    DrawLine(grid, curDate, brush, majorEvery, Math.Round(curX, 0), curLine);

                    curX += unitSize;
                    curDate += timeStep;
                    curLine++;
                }
            }

            return true;
        }

        

        /// <summary>
        /// Draws upward from the canvas top (Y2 is negative) by the height of ChildrenCount - 2
        /// rows, starting below 0 when ExtentHeight exceeds that. Example: LineHeight 20,
        /// ChildrenCount 7 and ExtentHeight 300 give Y1 = 300 - 100 = 200 and Y2 = -100.
        /// </summary>
        public override Line DrawLine(Canvas grid, DateTime datetime, Brush brush, double x, int thicknes, int zIndex = 1)
        {
            Line l = new Line();
            l.ToolTip = datetime.ToString("yyyy-M-d HH:mm:ss");
            l.StrokeThickness = thicknes;
            l.Stroke = brush;
            l.X1 = 0;
            l.X2 = 0;
            if (ExtentHeight > LineHeight * (ChildrenCount - 2))
            {
                l.Y1 = ExtentHeight - LineHeight * (ChildrenCount - 2);
            }
            else
            {
                l.Y1 = 0;
            }

            l.Y2 = -LineHeight * (ChildrenCount - 2);
            grid.Children.Add(l);
            Canvas.SetLeft(l, x);
            Canvas.SetZIndex(l, zIndex);

            return l;
        }
        /// <summary>
        /// Used by the upward overload above to set where its lines start.
        /// </summary>
        public double ExtentHeight { get; set; }

        /// <summary>
        /// Малювати вертикальну лінію на шкалі часу.
        /// </summary>
        /// <param name="grid">Графічна сітка куди буде намальована лінія.</param>
        /// <param name="datetime">Інформація даної лінії про дату.</param>
        /// <param name="brush">Колір лінії.</param>
        /// <param name="majorEvery">Не використовіється.</param>
        /// <param name="x">Координата Х для малювання лінії</param>
        /// <param name="line">Не використовіється.</param>
        /// <param name="thicknes">Не використовіється.</param>
        /// <param name="zIndex">Z-індекс лінії.</param>
        /// <returns></returns>
        public override Line DrawLine(Canvas grid, DateTime datetime, Brush brush, int majorEvery, double x, int line, int thicknes = -1, int zIndex = 1)
        {
            // Lines run from y = 0 down to the taller of the rows' height and Height. Example:
            // LineHeight 20, ChildrenCount 7 and Height 80 give max(100, 80) = 100.
            Line l = new Line();
            l.StrokeThickness = 1;

            l.SnapsToDevicePixels = true;
            RenderOptions.SetEdgeMode(l, EdgeMode.Aliased);

            l.Stroke = brush;
            l.X1 = 0;
            l.X2 = 0;
            l.Y1 = 0;
            l.Y2 = Math.Max(LineHeight * (ChildrenCount - 2), Height);
            grid.Children.Add(l);
            Canvas.SetLeft(l, x);
            Canvas.SetZIndex(l, zIndex);

            return l;
        }
    }
}
