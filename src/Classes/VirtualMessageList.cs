/*
 * Presents the messages of a LogFileReader as a read-only, fixed-size list whose length is set
 * from outside through Count or SetCount, so a bound view can request rows by index. The indexer
 * creates a lightweight VirtualMessage per index on demand and keeps the wrappers in a cache of
 * about 300 entries, pruned around the index being read. Bookmark hashes are held in a set and
 * copied into each wrapper's IsBookmarked flag when the wrapper is created. Changing the length
 * raises a Reset collection change plus Item[] and Count property changes. Every mutating list
 * member throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using Rendario.Infra.LogReader;


namespace Rendario.Infra.LogViewer.Classes
{
  public class VirtualMessageList : IList<VirtualMessage>, IList, INotifyPropertyChanged, INotifyCollectionChanged
  {
    private int m_Count;
    private LogFileReader logFileReader;
    private object syncRoot;
    /// <summary>
    /// Maps an index to its wrapper. Rebuilt when it fills up and emptied on every length
    /// assignment.
    /// </summary>
    Dictionary<int, VirtualMessage> cache;

    /// <summary>
    /// IDs of bookmarked messages, matched against each wrapper's BookMarkID.
    /// </summary>
    private HashSet<ulong> bookmarks;
    
    public int BookmarksCount { get { return bookmarks.Count; } }

    #region Ctor
    public VirtualMessageList(LogFileReader logReader)
    {
      logFileReader = logReader;
      m_Count = 0;
      cache = new Dictionary<int, VirtualMessage>();
      bookmarks = new HashSet<ulong>();
    }

    /// <summary>
    /// Only wrappers created afterwards see the change. Wrappers already cached keep their
    /// IsBookmarked value until the cache is cleared.
    /// </summary>
    public void AddBookmark(ulong hash)
    {
      bookmarks.Add(hash);
    }

    public void RemoveBookmark(ulong hash)
    {
      bookmarks.Remove(hash);
    }

    #endregion

    #region Public Properties

    public LogFileReader LogFileReader { get { return logFileReader;} }

    #endregion

    #region Protected methods

    protected void OnPropertyChanged(PropertyChangedEventArgs e)
    {
      PropertyChangedEventHandler handlers = PropertyChanged;
      if (handlers != null)
        handlers(this, e);
    }

    /// <summary>
    /// Exceptions thrown by handlers are swallowed here, so a failing listener never reaches the
    /// code that changed the count.
    /// </summary>
    protected void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
      try
      {
        NotifyCollectionChangedEventHandler handlers = CollectionChanged;
        if (handlers != null)
          handlers(this, e);
      }
      catch (Exception)
      { }
    }

    private static readonly PropertyChangedEventArgs s_IndexerChanged = new PropertyChangedEventArgs("Item[]");
    private static readonly PropertyChangedEventArgs s_CountChanged = new PropertyChangedEventArgs("Count");
    private static readonly NotifyCollectionChangedEventArgs s_CollectionReset =
      new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);

    protected void OnCollectionReset()
    {
      OnCollectionChanged(s_CollectionReset);
    }

    #endregion

    #region // private methods
    /// <summary>
    /// A Reset is raised rather than item-level changes because the list knows only its new length,
    /// not which items changed.
    /// </summary>
    private void NotifyCollectionChanged()
    {
      // notify anyone who was listening to collection
      OnCollectionReset();
      
      // notify anyone who was listening to index or count
      OnPropertyChanged(s_IndexerChanged);
      OnPropertyChanged(s_CountChanged);
    }

    #endregion

    public LogMessage LoadData(int index)
    {
      // ended up in getting random access to messages files
      return logFileReader.GetMessage(index);
    }

    #region IList<VirtualMessage> Members

    /// <summary>
    /// Identity comes from the wrapper's own List and Index, so no search is made. A wrapper from
    /// another list, or null, gives -1.
    /// </summary>
    public int IndexOf(VirtualMessage item)
    {
      if (item == null || item.List != this)
        return -1;
      return item.Index;
    }

    public void Insert(int index, VirtualMessage item)
    {
      throw new NotSupportedException();
    }

    public void RemoveAt(int index)
    {
      throw new NotSupportedException();
    }

    public VirtualMessage this[int index]
    {
      get
      {
        VirtualMessage cachedMessage = null;
        if (!cache.TryGetValue(index, out cachedMessage))
        {
          cachedMessage = new VirtualMessage(index, this);
          // keep the cache from growing without bound
          if (cache.Count >= 300)
          {
            // On a cache miss with 300 or more entries, only entries within 150 of the requested
            // index survive. Example: a cache holding 0..299 and a read of index 350 keeps
            // 200..299 and then adds 350; a read of index 1000 keeps none of them.
            Dictionary<int, VirtualMessage> updatedCache = new Dictionary<int, VirtualMessage>();
            foreach (KeyValuePair<int, VirtualMessage> kvPair in cache)
            {
              if (index - 150 <= kvPair.Key && kvPair.Key <= index + 150)
              {
                updatedCache.Add(kvPair.Key, kvPair.Value);
              }
            }
            cache = updatedCache;
          }

          // The bookmark flag is fixed when the wrapper is created and is not refreshed on later
          // cache hits.
          cachedMessage.IsBookmarked = bookmarks.Contains(cachedMessage.BookMarkID);

          cache.Add(index, cachedMessage);
        }
        return cachedMessage;
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    #endregion

    private void ClearCache()
    {
      if (cache.Count > 0)
      {
        cache.Clear();
      }
    }

    #region IList<VirtualData> Members
    public int Count
    {
      get { return m_Count; }
      // The cache is cleared afterwards whether or not the value changed, so assigning the same
      // count still forces fresh wrappers and fresh bookmark lookups. The notifications go out
      // before that clear.
      set 
      {
        if (m_Count != value)
        {
          m_Count = value;
          if (m_Count == 0)
          {
            cache.Clear();
          }

          NotifyCollectionChanged();
        }

        ClearCache();
      }
    }

    /// <summary>
    /// Follows the same steps as the Count setter.
    /// </summary>
    public void SetCount( int newCount )
    {
      if (m_Count != newCount)
      {
        m_Count = newCount;
        if (m_Count == 0)
        {
          cache.Clear();
        }

        NotifyCollectionChanged();
      }

      ClearCache();
    }

    public void Add(VirtualMessage item)
    {
      throw new NotSupportedException();
    }

    public void Clear()
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// True for any wrapper that belongs to this list, without checking its index against Count.
    /// </summary>
    public bool Contains(VirtualMessage item)
    {
      return item != null && item.List == this;
    }

    /// <summary>
    /// index must lie inside the array even when the list is empty, and the space from index to the
    /// end must fit Count items.
    /// </summary>
    public void CopyTo(VirtualMessage[] array, int index)
    {
      if (array == null)
        throw new ArgumentNullException("array");
      if (index < 0)
        throw new ArgumentOutOfRangeException("index");
      if (index >= array.Length)
        throw new ArgumentException("index is greater or equal than the array length");
      if (index + Count > array.Length)
        throw new ArgumentException("Number of elements in list is greater than available space");

      foreach (VirtualMessage item in this)
        array[index++] = item;
    }

    public bool IsReadOnly
    {
      get { return true; }
    }

    public bool Remove(VirtualMessage item)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Reads Count on each step and goes through the indexer, so enumerating a long list creates
    /// wrappers and keeps pruning the cache.
    /// </summary>
    public IEnumerator<VirtualMessage> GetEnumerator()
    {
      for (int index = 0; index < Count; index++)
        yield return this[index];
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
      for (int index = 0; index < Count; index++)
        yield return this[index];
    }

    #endregion

    #region IList Members

    public int Add(object value)
    {
      throw new NotSupportedException();
    }

    public bool Contains(object value)
    {
      return Contains(value as VirtualMessage);
    }

    public int IndexOf(object value)
    {
      return IndexOf(value as VirtualMessage);
    }

    public void Insert(int index, object value)
    {
      throw new NotSupportedException();
    }

    public bool IsFixedSize
    {
      get { return true; }
    }

    public void Remove(object value)
    {
      throw new NotSupportedException();
    }

    object IList.this[int index]
    {
      get
      {
        return this[index];
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    #endregion

    #region ICollection Members

    /// <summary>
    /// The checks use GetLowerBound and GetUpperBound, so arrays that do not start at 0 are
    /// accepted. Example: index 0, Count 3 and upper bound 1 give 0+3-1=2 &gt; 1, which throws. A
    /// VirtualMessage[] goes to the typed overload; other element types are filled with SetValue,
    /// and any failure is rethrown as InvalidCastException.
    /// </summary>
    public void CopyTo(Array array, int index)
    {
      if (array == null)
        throw new ArgumentNullException("array");
      if (array.Rank != 1)
        throw new ArgumentException("Array rank must be 1");
      if (index < array.GetLowerBound(0))
        throw new ArgumentOutOfRangeException("index");
      if (index > array.GetUpperBound(0))
        throw new ArgumentException("index is greater or equal than the array upper bound");
      if (index + Count - 1 > array.GetUpperBound(0))
        throw new ArgumentException("Number of elements in list is greater than available space");

      VirtualMessage[] messages = array as VirtualMessage[];
      if (messages != null)
      {
        CopyTo(messages, index);
        return;
      }

      try
      {
        foreach (VirtualMessage item in this)
          array.SetValue(item, index++);
      }
      catch (Exception ex)
      {
        throw new InvalidCastException("Type of datalist cannot be converted to the type of the destination array", ex);
      }
    }

    public bool IsSynchronized
    {
      get { return false; }
    }

    /// <summary>
    /// Created lazily, and CompareExchange ensures that callers racing on first use all receive the
    /// same object.
    /// </summary>
    public object SyncRoot
    {
      get
      {
        if (syncRoot == null)
          Interlocked.CompareExchange(ref syncRoot, new object(), null);

        return syncRoot;
      }
    }
    #endregion

    #region INotifyPropertyChanged methods

    public event NotifyCollectionChangedEventHandler CollectionChanged;
    public event PropertyChangedEventHandler PropertyChanged;
    #endregion

  }
}
