/*
 * A lazily loaded row for one message position in a VirtualMessageList. The LogMessage is fetched
 * from the list on first access and cached, and the display text derived from it is cached too.
 * Clear drops both caches and the bookmark flag, then raises a change notification for all
 * properties. Equality and hashing use the index together with the owning list, while bookmarks
 * are keyed by the loaded message's ID.
 */
using Rendario.Infra.LogReader;
using System;
using System.ComponentModel;

namespace Rendario.Infra.LogViewer.Classes
{
    public class VirtualMessage : INotifyPropertyChanged
  {
    private readonly int index;
    private bool isBookmarked;
    private readonly VirtualMessageList list;
    private LogMessage data = null;
    private string message = null;
    private Guid guid;

    public VirtualMessage(int index, VirtualMessageList list)
    {
      this.index = index;
      this.list = list;
    }

    #region Properties

    public bool IsBookmarked
    {
      get
      {
        return isBookmarked;
      }
      set
      {
        // The list is updated before the field, and reading BookMarkID loads Data if it is not
        // loaded yet.
        if (value)
        {
          list.AddBookmark(BookMarkID);
        }
        else
        {
          list.RemoveBookmark(BookMarkID);
        }

        isBookmarked = value;
        OnPropertyChanged(new PropertyChangedEventArgs("IsBookmarked"));
      }
    }

    /// <summary>
    /// Zero based index value of the entry
    /// </summary>
    public int Index
    {
      get
      {
        return index;
      }
    }

    /// <summary>
    /// Extended version of the index starting with 1 rather than 0 as used for Index
    /// </summary>
    public int IndexEx
    {
      get
      {
        return index + 1;
      }
    }

    public VirtualMessageList List
    {
      get
      {
        return list;
      }
    }

    public String Message
    {
      get
      {
        // Only the first line is kept: a message "a\r\nb" is cached as "a [...]".
        if (message == null)
        {
          message = Data.Message;
          int i = message.IndexOf("\r\n");
          if (i != -1)
          {
            message = message.Substring(0, i);
            message += " [...]";
          }
        }

        return message;
      }
    }

    public LogMessage Data
    {
      get
      {
        if (data == null)
          data = list.LoadData(index);
        return data;
      }
    }

    public Guid Guid
    {
      get
      {
        // The Guid is created on first read and then stays fixed for the object's life.
        if (guid == Guid.Empty)
        {
          guid = Guid.NewGuid();
        }

        return this.guid;
      }
    }
    #endregion

    public void Clear()
    {
      data = null;
      message = null;
      isBookmarked = false;
      // An empty property name tells listeners that every property may have changed.
      OnPropertyChanged(s_PropertiesChanged);
    }

    public override int GetHashCode()
    {
      return index ^ list.GetHashCode();
    }

    public UInt64 BookMarkID
    {
      get
      {
        LogMessage msg = Data;
        // A missing message gives an ID of 0.
        return msg == null ? 0 : msg.MessageID;
      }
    }

    public int GetHashCodeFromElements()
    {
      return Data == null ? 0 : Data.MessageID.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      VirtualMessage message = obj as VirtualMessage;
      // The lists are compared by reference, so two distinct list instances never match, even with
      // the same index.
      return message != null && index == message.index && (Object)list == (Object)message.list;
    }

    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(PropertyChangedEventArgs e)
    {
      if (PropertyChanged != null)
        PropertyChanged(this, e);
    }

    private static readonly PropertyChangedEventArgs s_PropertiesChanged = new PropertyChangedEventArgs(string.Empty);

    #endregion

  }
}
