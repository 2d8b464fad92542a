/*
 * Adds a timeline control to a StackPanel just before the panel's last child.
 */
using Rendario.Infra.LogViewer.Controls.Timeline;
using System.Windows.Controls;

namespace Rendario.Infra.LogViewer.Classes
{
  public static class ExtensionMethods
  {
    /// <summary>
    /// The panel needs at least one child, since the index is Count - 1.
    /// </summary>
    public static void AddTimeline(this StackPanel panel, TimeLineControl control)
    {
      panel.Children.Insert(panel.Children.Count - 1, control); // insert before the last child
    }
  }
}
