/*
 * Immutable description of the row position sent with index-change notifications: the current
 * index and, when known, the top visible index and the number of visible rows.
 */
using System;

namespace Rendario.Infra.LogViewer.Classes
{
    public class CurrentIndexEventArgs
    {
        public bool HasOpenFiles
        {
            get; private set;
        }

        public int CurrentIndex
        {
            get;
            private set;
        }

        public int TopIndex
        {
            get;
            private set;
        }

        public int NumOfVisible
        {
            get;
            private set;
        }

      

        /// <summary>
        /// Used only for Empty, the one value whose HasOpenFiles is false.
        /// </summary>
        private CurrentIndexEventArgs()
        {
            CurrentIndex = 0;
            TopIndex = 0;
            NumOfVisible = 0;
            HasOpenFiles = false;
        }

        /// <summary>
        /// Marks files as open; TopIndex and NumOfVisible stay 0 when only the current index is
        /// known.
        /// </summary>
        public CurrentIndexEventArgs(int currentIndex)
        {
            CurrentIndex = currentIndex;
            TopIndex = 0;
            NumOfVisible = 0;
            HasOpenFiles = true;
        }

        public CurrentIndexEventArgs(int currentIndex, int topIndex, int numOfVisible)
        {
            CurrentIndex = currentIndex;
            TopIndex = topIndex;
            NumOfVisible = numOfVisible;
            HasOpenFiles = true;

        }


        public static readonly CurrentIndexEventArgs Empty = new CurrentIndexEventArgs();


        /// <summary>
        /// Example output: C=5 T=2 NV=30.
        /// </summary>
        public override string ToString()
        {
            return String.Format("C={0} T={1} NV={2}", CurrentIndex, TopIndex, NumOfVisible);
        }
    }
}
