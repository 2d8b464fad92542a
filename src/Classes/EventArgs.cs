/*
 * Event argument holders for a time range with a current time and index, a filter-update flag
 * alone, or a list of virtual log files; each constructor copies its parameters straight into
 * settable properties.
 */
using System;
using System.Collections.Generic;

namespace Rendario.Infra.LogViewer.Classes
{
    public class TimeEventArgs : EventArgs
  {
    public TimeEventArgs(DateTime beginning, DateTime end, DateTime current, bool updateFilters, int index)
    {
      Beginning = beginning;
      End = end;
      Current = current;
      UpdateFilters = updateFilters;
      Index = index;
    }

    public DateTime Beginning { get; set; }

    public DateTime End { get; set; }

    public DateTime Current { get; set; }

    public bool UpdateFilters { get; set; }

    public int Index { get; set; }
  }

  public class BoolEventArgs : EventArgs
  {
    public BoolEventArgs(bool updateFilters)
    {
        UpdateFilters = updateFilters;
    }

      public bool UpdateFilters { get; set; }
  }

  public class LogFileEventArgs : EventArgs
  {
    /// <summary>
    /// The list is stored by reference, so later changes the caller makes to it show through
    /// LogFiles.
    /// </summary>
    public LogFileEventArgs(List<VirtualLogFile> files)
    {
      LogFiles = files;
    }

    public List<VirtualLogFile> LogFiles { get; set; }
  }
}
