/*
 * Names the timeline slider handles start, end and current, plus Unknown.
 */
using System.Windows;
using System.Windows.Controls;
using Rendario.Infra.LogViewer.Properties;

namespace Rendario.Infra.LogViewer.Controls.Timeline
{
    public enum SliderEnum
  {
    Start = 0,
    End = 1,
    Current = 2,
    Unknown = 3

  }
}
