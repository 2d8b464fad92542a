/*
 * Holds the process-ID rows of a filter list as observable items that a UI can bind to through
 * BindingSource. Each row has a tri-state check value, where null means mixed. Either Initialize
 * overload rebuilds the rows sorted by ID without raising any per-item notification, so
 * UpdateThreadItems has to be called afterwards to push every process state into the linked
 * ThreadIDsCollection. Later changes to a row's State flow back through the private
 * PidStateUpdated to that thread collection, which enables or disables the threads of that
 * process.
 */
namespace Rendario.Infra.LogViewer.Classes
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.ComponentModel;
  using System.Linq;

  public class ProcessIDsCollection : IReverseItemsState
  {
    private ObservableCollection<ProcessItem> processIDsItems;
    /// <summary>
    /// Receives every process state change, both from UpdateThreadItems and from each individual
    /// State assignment.
    /// </summary>
    private ThreadIDsCollection tidsCollection;

    public ProcessIDsCollection(ThreadIDsCollection tids)
    {
      this.processIDsItems = new ObservableCollection<ProcessItem>();
      this.tidsCollection = tids;
    }

    public ICollection BindingSource
    {
      get { return this.processIDsItems; }
    }

    public void Initialize(HashSet<uint> processIDs)
    {
      this.processIDsItems.Clear();
      // HashSet order is not defined, so IDs are sorted ascending here; every row starts
      // unselected (false).
      foreach (ProcessItem item in processIDs.OrderBy(pid => pid).Select(pid => new ProcessItem(pid, false, this)))
      {
        this.processIDsItems.Add(item);
      }
    }

    /// <summary>
    /// Each tuple lists unselected IDs in Item1 and selected IDs in Item2, and an ID seen with both
    /// states across the sets becomes mixed (null). Example: pid 7 in Item1 of the first tuple and
    /// in Item2 of the second starts false, then UpdateState(true) turns it null, and it stays null
    /// for any later occurrence.
    /// </summary>
    public void Initialize(IEnumerable<Tuple<IEnumerable<uint>, IEnumerable<uint>>> processesSets)
    {
      this.processIDsItems.Clear();
      // Duplicates across all sets are merged before any row is added, so each ID yields exactly
      // one row.
      Dictionary<uint, ProcessItem> uniqueValues = new Dictionary<uint, ProcessItem>();
      foreach (var processSet in processesSets)
      {
        this.AddProcessItems(processSet.Item1, uniqueValues, false);
        this.AddProcessItems(processSet.Item2, uniqueValues, true);
      }

      foreach (var item in uniqueValues.OrderBy(item => item.Key))
      {
        this.processIDsItems.Add(item.Value);
      }
    }

    /// <summary>
    /// Needed after Initialize, because building rows sets their state fields directly and never
    /// reaches the thread collection.
    /// </summary>
    public void UpdateThreadItems()
    {
      foreach (ProcessItem item in this.processIDsItems)
      {
        this.tidsCollection.PidStateUpdated(item.ProcessID, item.State, false);
      }
    }

    /// <summary>
    /// The first element is taken as the clicked row and must be a ProcessItem. Its flipped state
    /// (false to true, true to false, mixed to true) is applied to every row in the list, itself
    /// included.
    /// </summary>
    public void RevertState(IList items)
    {
      // revert the state of the item that was clicked:
      ProcessItem clickedItem = items[0] as ProcessItem;
      bool? sameState = clickedItem.State.HasValue ? !clickedItem.State.Value : true;

      // set state to all other selected items:
      foreach (ProcessItem item in items.Cast<ProcessItem>())
      {
        item.State = sameState;
      }
    }

    public HashSet<uint> SelectedItems
    {
      // Only rows whose state is exactly true; mixed rows are left out.
      get { return new HashSet<uint>(this.processIDsItems.Where(x => x.HasSelectedState).Select(item => item.ProcessID)); }
      set
      {
        HashSet<uint> selectedProcessIDs = value;
        // A null or empty set clears every row to false rather than leaving states as they were.
        if (selectedProcessIDs == null || selectedProcessIDs.Count == 0)
        {
          foreach (ProcessItem item in this.processIDsItems)
          {
            item.State = false;
          }
        }
        else
        {
          foreach (ProcessItem item in this.processIDsItems)
          {
            // Each assignment goes through the State setter, so every row raises a change
            // notification and updates its threads, even when its state is unchanged.
            item.State = (selectedProcessIDs.Contains(item.ProcessID));
          }
        }
      }
    }

    public HashSet<uint> SelectedStateItems
    {
      get { return new HashSet<uint>(this.processIDsItems.Where(x => x.HasSelectedState).Select(item => item.ProcessID)); }
    }

    public HashSet<uint> UnselectedStateItems
    {
      // Only rows whose state is exactly false; mixed rows belong neither to this set nor to
      // SelectedStateItems.
      get { return new HashSet<uint>(this.processIDsItems.Where(x => x.HasUnselectedState).Select(item => item.ProcessID)); }
    }

    private void AddProcessItems(IEnumerable<uint> newItems, Dictionary<uint, ProcessItem> uniqueValues, bool selected)
    {
      foreach (uint newItem in newItems)
      {
        ProcessItem item = null;
        if (!uniqueValues.TryGetValue(newItem, out item))
        {
          item = new ProcessItem(newItem, selected, this);
          uniqueValues.Add(newItem, item);
        }
        else
        {
          item.UpdateState(selected);
        }
      }
    }

    /// <summary>
    /// Reached from ProcessItem.State and passes true as the last argument, where UpdateThreadItems
    /// passes false.
    /// </summary>
    private void PidStateUpdated(uint pid, bool? state)
    {
      this.tidsCollection.PidStateUpdated(pid, state, true);
    }

    // nested
    internal class ProcessItem : INotifyPropertyChanged
    {
      private readonly uint pid;
      private readonly string pidName;
      private bool? state;
      private ProcessIDsCollection parent;

      /// <summary>
      /// One shared argument object serves every notification, since only State is ever reported.
      /// </summary>
      private static readonly PropertyChangedEventArgs eventArg = new PropertyChangedEventArgs("State");
      private static readonly bool? mixedState = null;

      public ProcessItem(uint processID, bool? st, ProcessIDsCollection parent)
      {
        this.pid = processID;
        // The display text is computed once, as pid is readonly.
        this.pidName = this.pid.ToString();
        this.state = st;
        this.parent = parent;
      }

      public uint ProcessID
      {
        get
        {
          return this.pid;
        }
      }

      public string PidName
      {
        get
        {
          return this.pidName;
        }
      }

      public override string ToString()
      {
        return this.pidName;
      }

      /// <summary>
      /// Only a row with a definite state that differs from st becomes mixed; a mixed row stays
      /// mixed, since it has no value to compare.
      /// </summary>
      public void UpdateState(bool st)
      {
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
        get{ return (this.state.HasValue && !this.state.Value) || (!this.state.HasValue); }
      }

      public bool? State
      {
        get
        {
          return this.state;
        }

        set
        {
          // Always notifies and informs the parent, even when the value is unchanged; the parent
          // forwards the new state to the thread collection.
          this.state = value;
          this.NotifyPropertyChanged();
          this.parent.PidStateUpdated(this.pid, this.state);
        }
      }

      public event PropertyChangedEventHandler PropertyChanged;
    
      private void NotifyPropertyChanged()
      {
        PropertyChangedEventHandler handler = this.PropertyChanged;
        if (handler != null)
        {
          handler(this, eventArg);
        }
      }
    }
  }
}
