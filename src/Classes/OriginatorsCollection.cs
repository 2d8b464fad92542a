/*
 * Keeps the bindable list of log originators, each with a three-way check value, headed by an
 * "All" entry, and translates between that list and sets of originator names. One Initialize
 * overload builds every row unchecked from a single name set. The other merges several pairs of
 * unchecked and checked name lists, marks a name mixed (null) when the lists disagree, and derives
 * the state of the "All" row. RevertState flips a whole list at once, SelectedItems reads or
 * applies a selection, and the two state-item properties split the names into checked and
 * unchecked. Rows after "All" are sorted case-insensitively.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;


namespace Rendario.Infra.LogViewer.Classes
{
  public class OriginatorsCollection : IReverseItemsState
  {
    /// <summary>
    /// One row of the list: a name plus a nullable state, where true is checked, false is unchecked
    /// and null is mixed. Only the State setter raises PropertyChanged.
    /// </summary>
    internal class OriginatorItem : INotifyPropertyChanged
    {
      public OriginatorItem(string orig, bool? st)
      {
        originator = orig;
        state = st;
      }

      public string Originator
      {
        get { return originator; }
      }

      public override string ToString()
      {
        return originator;
      }

      /// <summary>
      /// Merges another reading into the field without notifying. An equal value keeps the state, a
      /// differing value makes it mixed, and a mixed state stays mixed whatever arrives.
      /// </summary>
      public void UpdateState( bool st )
      {
        if( state.HasValue )
        {
          if( state.Value != st )
          {
            // Hi-mixed state
            state = mixedState;
          }
        }
      }

      public bool HasSelectedState
      {
        get{ return state.HasValue ? state.Value : false; }
      }
      public bool HasSelectedOrMixedState
      {
        // True when checked or when mixed (null).
        get{ return (state.HasValue ? state.Value : false) || (state.HasValue == false); }
      }
      public bool HasUnselectedState
      {
        get{ return state.HasValue ? (state.Value == false) : false; }
      }
      public bool HasUnselectedOrMixedState
      {
        // True when unchecked or when mixed (null).
        get{ return (state.HasValue ? (state.Value == false) : false) || (state.HasValue == false); }
      }

      public bool? State
      {
        get { return state; }
        set 
        { 
          state = value;
          // Raised on every assignment, even when the value is unchanged.
          this.NotifyPropertyChanged();
        }
      }

      // INotifyPropertyChanged implementation

      private static readonly PropertyChangedEventArgs eventArg = new PropertyChangedEventArgs("State");
      private void NotifyPropertyChanged()
      {
        if (PropertyChanged != null)
        {
          PropertyChanged(this, eventArg);
        }
      }

      public event PropertyChangedEventHandler PropertyChanged;

      private string originator;
      private bool? state;
      private static readonly bool? mixedState = null;
    }



    private ObservableCollection<OriginatorItem> originatorItems;

    public OriginatorsCollection()
    {
      originatorItems = new ObservableCollection<OriginatorItem>();
    }

    
    /// <summary>
    /// Exposes the ObservableCollection itself, so the Clear and Add calls below reach bound views
    /// as change notifications.
    /// </summary>
    public ICollection BindingSource
    {
      get { return originatorItems; }
    }

    public void Initialize( HashSet<string> originators )
    {
      originatorItems.Clear();
      // Row 0 is always the "All" entry, and RevertState reads its state from that position.
      OriginatorItem allOriginator = new OriginatorItem("All", false);
      originatorItems.Add(allOriginator);

      IEnumerable<OriginatorItem> items =
          originators.OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                     .Select(orig => new OriginatorItem(orig, false));

      foreach (OriginatorItem origItem in items)
      {
        originatorItems.Add(origItem);
      }
    }

    /// <summary>
    /// Each tuple's Item1 lists names to show unchecked and Item2 lists names to show checked.
    /// Example: "A" in Item1 of one tuple and in Item2 of another starts as false, then
    /// UpdateState(true) turns it to null.
    /// </summary>
    public void Initialize(IEnumerable<Tuple<IEnumerable<string>, IEnumerable<string>>> originatorsSets)
    {
      originatorItems.Clear();
      OriginatorItem allOriginator = new OriginatorItem("All", null);
      originatorItems.Add(allOriginator);

      // Keyed with default ordinal string equality, so names that differ only in case become
      // separate rows, though the later sort places them together.
      Dictionary<string, OriginatorItem> uniqueValues = new Dictionary<string, OriginatorItem>();

      foreach (var sets in originatorsSets)
      {
        AddOriginatorItems(sets.Item1, uniqueValues, false);
        AddOriginatorItems(sets.Item2, uniqueValues, true);
      }

      // "All" becomes checked when no tuple has unchecked names, unchecked when no tuple has
      // checked names, and otherwise stays null. An empty sequence passes the first test and gives
      // true. The sequence is enumerated several times, so it must be re-readable.
      if (originatorsSets.Where(x => x.Item1.Count() == 0).Count() == originatorsSets.Count())
      {
        allOriginator.State = true;
      }
      else if (originatorsSets.Where(x => x.Item2.Count() == 0).Count() == originatorsSets.Count())
      {
        allOriginator.State = false;
      }

      foreach (var item in uniqueValues.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
      {
        originatorItems.Add(item.Value);
      }
    }

    /// <summary>
    /// Uses the first item's state to pick one new value for every item: checked becomes unchecked,
    /// while unchecked or mixed becomes checked. items must be non-empty and hold only
    /// OriginatorItem.
    /// </summary>
    public void RevertState( IList items )
    {
      OriginatorItem allOriginator = items[0] as OriginatorItem;
      bool revertedState = allOriginator.State.HasValue ? (!allOriginator.State.Value) : true;

      foreach( OriginatorItem origItem in items.Cast<OriginatorItem>() )
      {
        origItem.State = revertedState;
      }
    }

    public HashSet<string> SelectedItems
    {
      get
      {
        // Includes "All" whenever that row is checked, because it is filtered like any other row.
        return new HashSet<string>( 
          originatorItems.Where( x => x.HasSelectedState ).Select<OriginatorItem, string>( item => item.Originator ) );
      }
      set
      {
        HashSet<string> selectedOriginators = value;

        // A null or empty set unchecks every row, "All" included. Otherwise each row, "All" too,
        // is checked exactly when its name is in the set.
        if ( (selectedOriginators == null) || (selectedOriginators.Count == 0) )
        {
          foreach (OriginatorItem origItem in originatorItems)
          {
            origItem.State = false;
          }
        }
        else
        {
          foreach( OriginatorItem origItem in originatorItems )
          {
            origItem.State = selectedOriginators.Contains(origItem.Originator);
          }
        }
      }
    }

    public HashSet<string> SelectedStateItems
    {
      get
      {
        return new HashSet<string>(
          originatorItems.Where(x => x.HasSelectedState).Select<OriginatorItem, string>(item => item.Originator));
      }
    }

    public HashSet<string> UnselectedStateItems
    {
      get
      {
        return new HashSet<string>(
          originatorItems.Where(x => x.HasUnselectedState).Select<OriginatorItem, string>(item => item.Originator));
      }
    }

    /// <summary>
    /// The first sighting of a name creates its row with the given state. Later sightings go
    /// through UpdateState and may make the row mixed.
    /// </summary>
    private void AddOriginatorItems( IEnumerable<string> newItems, Dictionary<string, OriginatorItem> uniqueValues, bool selected )
    {
      foreach( string origItem in newItems )
      {
        OriginatorItem listedOriginator = null;
        if( !uniqueValues.TryGetValue(origItem, out listedOriginator) )
        {
          listedOriginator = new OriginatorItem(origItem, selected);
          uniqueValues.Add(origItem, listedOriginator);
        }
        else
        {
          listedOriginator.UpdateState(selected);
        }
      }
    }
  }
}
