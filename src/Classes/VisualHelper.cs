/*
 * Depth-first search of the visual tree for the first descendant of type T: each child is tested,
 * then searched in full before its next sibling, and null is returned when none matches.
 */
using System.Windows;
using System.Windows.Media;

namespace Rendario.Infra.LogViewer.Classes
{
    public static class VisualHelper
    {
        public static T GetVisualChild<T>(Visual referenceVisual) where T : Visual
        {
            Visual child = null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(referenceVisual); i++)
            {
                child = VisualTreeHelper.GetChild(referenceVisual, i) as Visual;
                if (child != null && child is T)
                    break;
                if (child != null)
                {
                    child = GetVisualChild<T>(child);
                    if (child != null && child is T)
                        break;
                }
            }
            return child as T;
        }
    }
}
