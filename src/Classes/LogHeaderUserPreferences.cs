using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;

namespace Rendario.Infra.LogViewer.Classes
{
    public interface IReverseItemsState
  {
    void RevertState(IList list);
  }

    /// <summary>
    /// Identification of Header Columns.
    /// </summary>
    [Serializable]
    public enum LogHeaderColumnType
    {
      Bookmark                           ///< Bookmark
      , IndexEx                             ///< Index
      , Severity                          ///< LogMessage.Severity
      , SeverityIcon                      ///< LogMessage.Severity in icon format.
      , LogDate                           ///< Date
      , LogFileName                       ///< Name of the Log File
      , Originator                        ///< Originator of the Log message.
      , Message                           ///< Body of the Log message.
      , Category                          ///< Category of the Log message.
      , MessageType                       ///< MessageType of the Log message.
      , ProcessID                         ///< Process ID of the Log message.
      , ThreadID                          ///< Thread ID of the Log message.
    };
}
