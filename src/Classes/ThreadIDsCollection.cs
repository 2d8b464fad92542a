/*
 * Holds the thread rows of a filter list, one per (process ID, thread ID) pair, as observable
 * tri-state items bound through BindingSource, where a null state means mixed. Either Initialize
 * overload rebuilds the rows, sorted by process ID and then thread ID. The thread list receives
 * process state changes through PidStateUpdated, which enables a process's threads unless that
 * process is exactly unselected. The enabled flag then shapes the selection sets: disabled rows
 * are skipped by RevertState, SelectedItems and UnselectedStateItems, but are always counted in
 * SelectedStateItems.
 */
namespace Rendario.Infra.LogViewer.Classes
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.ComponentModel;
  using System.Linq;

  public class ThreadIDsCollection : IReverseItemsState
  {
    private ObservableCollection<ThreadItem> threadIDsItems;

    public ThreadIDsCollection()
    {
      this.threadIDsItems = new ObservableCollection<ThreadItem>();
    }

    public ICollection BindingSource
    {
      get { return this.threadIDsItems; }
    }

    public void Initialize(HashSet<Tuple<uint, uint>> processThreadIDs)
    {
      this.threadIDsItems.Clear();
      // Tuples compare by Item1 and then Item2, so rows sort by process ID and then thread ID.
      // Rows from this overload start unselected and disabled until PidStateUpdated reports a
      // process state other than false.
      foreach (ThreadItem item in processThreadIDs.OrderBy(pidtid => pidtid).Select(pidtid => new ThreadItem(pidtid, false, false)))
      {
        this.threadIDsItems.Add(item);
      }
    }
 
    /// <summary>
    /// Item1 of each tuple holds unselected pairs and Item2 holds selected ones; a pair seen with
    /// both states becomes mixed (null).
    /// </summary>
    public void Initialize(IEnumerable<Tuple<IEnumerable<Tuple<uint, uint>>, IEnumerable<Tuple<uint, uint>>>> processThreadsSets)
    {
      this.threadIDsItems.Clear();
      // Tuple keys compare by value, so the same pid/tid pair coming from different sets maps to
      // one row.
      Dictionary<Tuple<uint, uint>, ThreadItem> uniqueValues = new Dictionary<Tuple<uint, uint>, ThreadItem>();
      foreach(var processThreadSet in processThreadsSets)
      {
        this.AddThreadItems(processThreadSet.Item1, uniqueValues, false);
        this.AddThreadItems(processThreadSet.Item2, uniqueValues, true);
      }

      foreach (var item in uniqueValues.OrderBy(item => item.Key))
      {
        this.threadIDsItems.Add(item.Value);
      }
    }

    /// <summary>
    /// The new state comes from the first row (false to true, true to false, mixed to true), but
    /// only enabled rows receive it. Example: clicking an enabled true row next to a disabled
    /// neighbour sets the clicked row false and leaves the neighbour as it was.
    /// </summary>
    public void RevertState(IList items)
    {
      // revert the state of the item that was clicked:
      ThreadItem clickedItem = items[0] as ThreadItem;
      bool? sameState = clickedItem.State.HasValue ? !clickedItem.State.Value : true;

      // set state to all other selected items:
      foreach (ThreadItem item in items.Cast<ThreadItem>())
      {
        if (item.IsEnabled)
        {
          item.State = sameState;
        }
      }
    }


    public HashSet<Tuple<uint, uint>> SelectedItems
    {
      // Counts a row only if it is exactly true and enabled.
      get { return new HashSet<Tuple<uint, uint>>(this.threadIDsItems.Where(x => x.HasSelectedState && x.IsEnabled).Select(item => item.ProcessThreadIDs)); }
      // Unlike RevertState, the setter assigns every row regardless of IsEnabled; a null or empty
      // set makes all rows false.
      set
      {
        HashSet<Tuple<uint, uint>> selectedThreadIDs = value;
        if (selectedThreadIDs == null || selectedThreadIDs.Count == 0)
        {
          foreach (ThreadItem item in this.threadIDsItems)
          {
            item.State = false;
          }
        }
        else
        {
          foreach (ThreadItem item in this.threadIDsItems)
          {
            item.State = (selectedThreadIDs.Contains(item.ProcessThreadIDs));
          }
        }
      }
    }

    public HashSet<Tuple<uint, uint>> SelectedStateItems
    {
      // A disabled row is included whatever its own state, so all threads of a process reported as
      // false appear here; enabled mixed rows do not.
      get { return new HashSet<Tuple<uint, uint>>(this.threadIDsItems.Where(x => x.HasSelectedState || !x.IsEnabled).Select(item => item.ProcessThreadIDs)); }
    }

    public HashSet<Tuple<uint, uint>> UnselectedStateItems
    {
      // Only enabled rows whose state is exactly false.
      get { return new HashSet<Tuple<uint, uint>>(this.threadIDsItems.Where(x => x.HasUnselectedState && x.IsEnabled).Select(item => item.ProcessThreadIDs)); }
    }

    /// <summary>
    /// Only a state of exactly false disables the matching threads; true and mixed (null) both
    /// enable them. Example: pid 4 reported as null sets IsEnabled to true on every row (4, x).
    /// </summary>
    public void PidStateUpdated(uint pid, bool? state, bool updateState)
    {
      foreach (var item in this.threadIDsItems.Where(item => item.ProcessID == pid))
      {
        item.IsEnabled = !(state == false);
      }
    }

    private void AddThreadItems(IEnumerable<Tuple<uint, uint>> newItems, Dictionary<Tuple<uint, uint>, ThreadItem> uniqueValues, bool selected)
    {
      foreach (Tuple<uint, uint> newItem in newItems)
      {
        ThreadItem item = null;
        if (!uniqueValues.TryGetValue(newItem, out item))
        {
          // Rows created here start enabled, unlike those from the HashSet overload.
          item = new ThreadItem(newItem, selected, true);
          uniqueValues.Add(newItem, item);
        }
        else
        {
          item.UpdateState(selected);
        }
      }
    }

    //nested
    internal class ThreadItem : INotifyPropertyChanged
    {
      private readonly Tuple<uint, uint> pidTid;
      private readonly string tidName;
      private bool? state;
      private bool isEnabled;

      public ThreadItem(Tuple<uint, uint> processThreadIDs, bool? st, bool isEnabled)
      {
        this.pidTid = processThreadIDs;
        // Only the thread ID is shown as text; the process ID stays in pidTid.
        this.tidName = this.pidTid.Item2.ToString();
        this.state = st;
        this.isEnabled = isEnabled;
      }

      public string TidName
      {
        get
        {
          return this.tidName;
        }
      }

      public override string ToString()
      {
        return this.tidName;
      }

      public uint ThreadID
      {
        get
        {
          return this.pidTid.Item2;
        }
      }

      public uint ProcessID
      {
        get
        {
          return this.pidTid.Item1;
        }
      }

      public Tuple<uint, uint> ProcessThreadIDs
      {
        get
        {
          return this.pidTid;
        }
      }

      public bool IsEnabled
      {
        get
        {
          return this.isEnabled;
        }

        set
        {
          // Notifies only on a real change, unlike the State setter, which notifies on every
          // assignment.
          if (this.isEnabled != value)
          {
            this.isEnabled = value;
            NotifyPropertyChanged(isEnabledEventArg);
          }
        }
      }

      public void UpdateState(bool st)
      {
        // A definite state that differs from st turns mixed; an already mixed row stays mixed.
        if (state.HasValue && state.Value != st)
        {
          this.state = mixedState;
        }
      }

      public bool HasSelectedState
      {
        get { return this.state.HasValue && this.state.Value; }
      }

      public bool HasSelectedOrMixedState
      {
        get { return (this.state.HasValue && this.state.Value) || (!this.state.HasValue); }
      }

      public bool HasUnselectedState
      {
        get { return this.state.HasValue && !this.state.Value; }
      }

      public bool HasUnselectedOrMixedState
      {
        get { return (this.state.HasValue && !this.state.Value) || (!this.state.HasValue); }
      }

      public bool? State
      {
        get
        {
          return this.state;
        }

        set
        {
          this.state = value;
          NotifyPropertyChanged(stateEventArg);
        }
      }

      public event PropertyChangedEventHandler PropertyChanged;
    
      private void NotifyPropertyChanged(PropertyChangedEventArgs eventArg)
      {
        PropertyChangedEventHandler handler = this.PropertyChanged;
        if (handler != null)
        {
          handler(this, eventArg);
        }
      }

      /// <summary>
      /// Shared argument objects, one per reported property name, reused for every notification.
      /// </summary>
      private static readonly PropertyChangedEventArgs stateEventArg = new PropertyChangedEventArgs("State");
      private static readonly PropertyChangedEventArgs isEnabledEventArg = new PropertyChangedEventArgs("IsEnabled");
      /// <summary>
      /// The null value of a bool? stands for the mixed check state.
      /// </summary>
      private static readonly bool? mixedState = null;
    }
  }

}
