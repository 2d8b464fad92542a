/*
 * Carries one reader refresh result to the UI, together with the visible row count and two UI
 * flags, setDefaultCursor and forceAutoScroll. Its properties only read the stored RefreshResult,
 * and the two Changed properties compare its old and new index values.
 */
using Rendario.Infra.LogReader;

namespace Rendario.Infra.LogViewer.Classes
{
    public class RefreshEventArgs
    {
        private readonly LogFileReader.RefreshResult refreshResult;
        private readonly int numOfVisible;
        private readonly bool setDefaultCursor;
        private readonly bool forceAutoScroll;

        /// <summary>
        /// The two flags default to false when a caller passes only the result and the visible
        /// count.
        /// </summary>
        public RefreshEventArgs(LogFileReader.RefreshResult refreshResult, int numOfVisible, bool setDefaultCursor = false, bool forceAutoScroll = false)
        {
            this.refreshResult = refreshResult;
            this.numOfVisible = numOfVisible;
            this.setDefaultCursor = setDefaultCursor;
            this.forceAutoScroll = forceAutoScroll;
        }

        public int NumOfMessages
        {
            get { return refreshResult.NumOfMessages; }
        }

        public int OldCurrentIndex
        {
            get { return refreshResult.OldCurrentIndex; }
        }

        public int NewCurrentIndex
        {
            get { return refreshResult.NewCurrentIndex; }
        }

        public bool CurrentIndexChanged
        {
            // True when the refresh moved the current row, e.g. old 10 and new 12.
            get { return !(refreshResult.NewCurrentIndex == refreshResult.OldCurrentIndex); }
        }

        public int OldTopIndex
        {
            get { return refreshResult.OldTopIndex; }
        }

        public int NewTopIndex
        {
            get { return refreshResult.NewTopIndex; }
        }

        public bool TopIndexChanged
        {
            get { return !(refreshResult.NewTopIndex == refreshResult.OldTopIndex); }
        }

        public bool NewItemsAdded
        {
            get { return refreshResult.NewItemsAdded; }
        }

        public bool HasChanges
        {
            get { return refreshResult.HasChanges; }
        }
        public bool SetDefaultCursor
        {
            get { return setDefaultCursor; }
        }

        public bool ForceAutoScroll
        {
            get { return forceAutoScroll; }
        }

        public override string ToString()
        {
            // One-line dump with fields in this order: old and new current index, old and new top
            // index, visible count, message count, new-items flag, default-cursor flag, forced
            // auto-scroll flag.
            return string.Format(
                "OC={0} NC={1} OT={2} NT={3} NV={4} NM={5} New={6} DC={7} FAS={8}",
                refreshResult.OldCurrentIndex, refreshResult.NewCurrentIndex,
                refreshResult.OldTopIndex,
                refreshResult.NewTopIndex,
                numOfVisible,
                refreshResult.NumOfMessages,
                refreshResult.NewItemsAdded,
                setDefaultCursor,
                forceAutoScroll);
        }
    }
}
