/*
 * Keeps a most-recent-first history of (unit size, window start) pairs, capped at 500 entries, and
 * reports through IsUsed whether any entry remains.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Rendario.Infra.LogViewer.Classes
{
    /// <summary>
    /// Stack used for visible range when scaling.
    /// </summary>
    public class HistoryStack : INotifyPropertyChanged
    {
        private LinkedList<Tuple<double, double>> stack = null;
        
        public HistoryStack()
        {
            stack = new LinkedList<Tuple<double,double>>();
        }

        public void Push(double unitSize, double windowStart)
        {
            // The oldest entry is dropped before the duplicate check, so a push that is skipped at
            // 500 entries still shortens the history.
            if (this.stack.Count == 500)
                this.stack.RemoveLast();
            
            if (this.stack.Count == 0)
            {
                stack.AddFirst(new Tuple<double,double>(unitSize, windowStart));
                IsUsed = true;
                OnPropertyChanged("IsUsed");
            }
            else
            {
                // A pair is skipped when it matches the top to 3 decimals and its start is within
                // 50: with top (1.2341, 100), (1.2344, 130) is skipped while (1.2341, 200) is
                // added.
                if ((Math.Round(stack.First.Value.Item1, 3) != Math.Round(unitSize, 3)) || (Math.Abs(stack.First.Value.Item2 - windowStart) > 50))
                    stack.AddFirst(new Tuple<double, double>(unitSize, windowStart));
            }
        }

        public Tuple<double, double> Pop()
        {
            // Pop on an empty stack throws, so callers rely on IsUsed, which turns false as the
            // last entry is removed.
            if ((stack.Count == 1))
            {
                IsUsed = false;
                OnPropertyChanged("IsUsed");
            }
            var value = stack.First.Value;
            stack.RemoveFirst();
            return value;
        }

        /// <summary>
        /// Used by the Undo Button
        /// </summary>
        public bool IsUsed { get; set; }
        
        #region INotifyPropertyChanged Members
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
        #endregion
}
}
