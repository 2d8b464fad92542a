/*
 * Declares a single RevertState operation that takes a list of items.
 */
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
}
