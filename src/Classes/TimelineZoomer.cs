/*
 * Draws a zoom selection on a canvas as three lines: two vertical markers and a horizontal line
 * between them at half height. SetStart collapses all three onto one X, and later SetEnd calls
 * move the right marker while Start and End record the range. The lines are drawn upward from
 * -offsetY over sizeY units.
 */
using System;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;

namespace Rendario.Infra.LogViewer.Classes
{
    /// <summary>
    /// Markers in the timeline slider for visual feedback when zooming
    /// </summary>
    public class TimelineZoomer
    {
        private Line lineLeft;
        private Line lineRight;
        private Line lineCenter;
        private double origin;
        
        public double Start {get; private set;}
        public double End { get; private set; }
        
        /// <summary>
        /// Setting Color gives all three lines one new brush; until then they use the black brush
        /// set in the constructor.
        /// </summary>
        private System.Windows.Media.Color color = Colors.Black;

        public System.Windows.Media.Color Color
        {
            get { return color; }
            set
            {
                color = value;
                SolidColorBrush solidColorBrush = new SolidColorBrush(color);
                lineLeft.Stroke = solidColorBrush;
                lineRight.Stroke = solidColorBrush;
                lineCenter.Stroke = solidColorBrush;
            }
        }

        public TimelineZoomer(Canvas canvas)
        {
            lineLeft = new Line();
            lineRight = new Line();
            lineCenter = new Line();
            canvas.Children.Add(lineLeft);
            canvas.Children.Add(lineRight);
            canvas.Children.Add(lineCenter);
            lineLeft.StrokeThickness = 2.0;
            lineRight.StrokeThickness = 2.0;
            lineCenter.StrokeThickness = 2.0;
            lineLeft.Stroke = System.Windows.Media.Brushes.Black;
            lineRight.Stroke = System.Windows.Media.Brushes.Black;
            lineCenter.Stroke = System.Windows.Media.Brushes.Black;
        }

        public void SetVisible(bool visible)
        {
            if (visible)
            {
                lineLeft.Visibility = System.Windows.Visibility.Visible;
                lineRight.Visibility = System.Windows.Visibility.Visible;
                lineCenter.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                lineLeft.Visibility = System.Windows.Visibility.Hidden;
                lineRight.Visibility = System.Windows.Visibility.Hidden;
                lineCenter.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Left and right markers run from y -offsetY to -(offsetY + sizeY); the center line sits
        /// halfway, at -(offsetY + sizeY / 2), with zero length.
        /// </summary>
        public void SetStart(double X, double sizeY, double offsetY)
        {
            origin = X;
            Start = X;
            End = X;
            Canvas.SetLeft(lineLeft, X);
            Canvas.SetLeft(lineRight, X);
            Canvas.SetLeft(lineCenter, X);
            Canvas.SetTop(lineLeft, -offsetY);
            Canvas.SetTop(lineRight, -offsetY);
            Canvas.SetTop(lineCenter, -(offsetY + sizeY / 2));
            lineLeft.Y2 = -sizeY;
            lineRight.Y2 = -sizeY;
            lineCenter.X2 = 0;
        }

        public void SetEnd(double X, double sizeY, double offsetY)
        {
            // Negative X is clamped to 0. Start and End span the SetStart point and X: after
            // SetStart(100), SetEnd(150) gives 100 and 150, and a following SetEnd(80) gives 80
            // and 100 while the right marker moves to 80.
            if (X < 0)
            {
                X = 0;
            }
            Start = Math.Min(origin, X);
            End = Math.Max(origin, X);
            Canvas.SetTop(lineLeft, -offsetY);
            Canvas.SetTop(lineRight, -offsetY);
            Canvas.SetTop(lineCenter, -(offsetY + sizeY / 2));
            Canvas.SetLeft(lineRight, X);
            lineLeft.Y2 = -sizeY;
            lineRight.Y2 = -sizeY;
            // GetLeft is NaN when SetStart was never called, and then the center line keeps its
            // length. Otherwise its length is X minus the left marker's position, negative when
            // dragging left of it.
            if (!double.IsNaN(Canvas.GetLeft(lineLeft)))
            {
                lineCenter.X2 = X - Canvas.GetLeft(lineLeft);
            }
        }
    }
}
