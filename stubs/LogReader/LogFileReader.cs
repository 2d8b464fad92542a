/*
 * Stand-in for the absent LogReaderAPI.NET assembly (Rendario.Infra.LogReader), written from its
 * callers in the viewer. LogFileReader merges the open files into one view sorted by time.
 *
 * The view is published by Refresh only: Open, Close and SetFilter take effect at the next
 * Refresh, so GetMessage, NumOfMessages and Find keep answering for the rows the UI shows until
 * the RefreshResult reaches it. Refresh reads what the files gained, rebuilds the view if
 * anything changed, and maps the caller's current and top rows to the same messages (by
 * MessageID) in the new view. One lock guards the reader and all its files; the UI thread and
 * the updater thread may call any member at any time.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Rendario.Infra.LogReader
{
    public enum SearchDirection
    {
        Forward,
        Backward,
    }

    public class LogFileReader
    {
        private readonly object sync = new object();
        private readonly List<LogFile> openFiles = new List<LogFile>();
        private List<LogMessage> view = new List<LogMessage>();
        private bool filesChanged;
        private bool isMemoryMapped;

        public LogFileReader()
        {
        }

        /// <summary>Kept as a flag only; files are read with ordinary shared reads.</summary>
        public void SetIsMemoryMapped(bool on)
        {
            lock (sync)
            {
                isMemoryMapped = on;
            }
        }

        /// <summary>
        /// Reads the whole file and returns its LogFile, or the same LogFile if the path is open
        /// already. Throws if the file cannot be read. Its messages join the view at the next
        /// Refresh.
        /// </summary>
        public LogFile Open(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            lock (sync)
            {
                LogFile existing = FindOpen(path);
                if (existing != null)
                {
                    return existing;
                }
            }

            // Not yet shared with anyone, so it is read outside the lock.
            var file = new LogFile(path, sync);
            bool unused;
            file.ReadNew(out unused);

            lock (sync)
            {
                LogFile existing = FindOpen(path);
                if (existing != null)
                {
                    return existing;
                }

                openFiles.Add(file);
                filesChanged = true;
                return file;
            }
        }

        /// <summary>Its messages leave the view at the next Refresh; the LogFile stays readable.</summary>
        public void Close(LogFile f)
        {
            lock (sync)
            {
                if (openFiles.Remove(f))
                {
                    filesChanged = true;
                }
            }
        }

        /// <summary>Each open file gets a copy of its entry in spec, or no filter if it has none.</summary>
        public void SetFilter(FilterSpec spec)
        {
            lock (sync)
            {
                foreach (LogFile file in openFiles)
                {
                    file.ApplyFilter(spec == null ? null : spec.Find(file));
                }
            }
        }

        /// <summary>The size of the view published by the last Refresh.</summary>
        public int NumOfMessages
        {
            get
            {
                lock (sync)
                {
                    return view.Count;
                }
            }
        }

        /// <summary>The message at index in the view, or a placeholder (IsNull) outside it.</summary>
        public LogMessage GetMessage(int index)
        {
            lock (sync)
            {
                return index >= 0 && index < view.Count ? view[index] : LogMessage.Null;
            }
        }

        /// <summary>
        /// The first index from index on (Forward) or the last index up to index (Backward) whose
        /// message matches filter, or -1. index is clamped to the view; the search does not wrap.
        /// Throws RegexException if a regex in filter does not compile.
        /// </summary>
        public int Find(int index, SearchDirection dir, FilterExpression filter)
        {
            lock (sync)
            {
                if (filter == null)
                {
                    return -1;
                }

                filter.Validate();
                if (view.Count == 0)
                {
                    return -1;
                }

                index = Math.Max(0, Math.Min(index, view.Count - 1));
                int step = dir == SearchDirection.Backward ? -1 : 1;
                for (int i = index; i >= 0 && i < view.Count; i += step)
                {
                    if (filter.Evaluate(view[i]))
                    {
                        return i;
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// Reads what the open files gained, applies pending Open, Close and SetFilter calls,
        /// and publishes the new view. currentIndex and topIndex are rows of the previous view.
        /// </summary>
        public RefreshResult Refresh(int currentIndex, int topIndex)
        {
            lock (sync)
            {
                bool hasChanges = filesChanged;
                bool newItemsAdded = false;

                foreach (LogFile file in openFiles)
                {
                    hasChanges |= file.FilterChanged;
                    file.FilterChanged = false;
                    try
                    {
                        bool addedPassing;
                        hasChanges |= file.ReadNew(out addedPassing);
                        newItemsAdded |= addedPassing;
                    }
                    catch (IOException)
                    {
                        // Gone or locked for now: keep what was read and try again next time.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                filesChanged = false;

                List<LogMessage> oldView = view;
                if (hasChanges)
                {
                    view = Merge();
                }

                return new RefreshResult(
                    currentIndex, Remap(oldView, currentIndex),
                    topIndex, Remap(oldView, topIndex),
                    view.Count, newItemsAdded, hasChanges);
            }
        }

        private LogFile FindOpen(string path)
        {
            StringComparer comparer = FilterSpec.PathComparer;
            return openFiles.Find(file => comparer.Equals(file.FileName, path));
        }

        /// <summary>
        /// Merges the passing records of the open files by time. On equal times the file opened
        /// first comes first, and within a file the earlier line.
        /// </summary>
        private List<LogMessage> Merge()
        {
            var lists = openFiles.ConvertAll(file => file.Passing());
            var positions = new int[lists.Count];
            int total = 0;
            lists.ForEach(list => total += list.Count);

            var merged = new List<LogMessage>(total);
            while (merged.Count < total)
            {
                int best = -1;
                for (int i = 0; i < lists.Count; i++)
                {
                    if (positions[i] < lists[i].Count
                        && (best < 0 || lists[i][positions[i]].DateTime < lists[best][positions[best]].DateTime))
                    {
                        best = i;
                    }
                }

                merged.Add(lists[best][positions[best]]);
                positions[best]++;
            }

            return merged;
        }

        /// <summary>
        /// The index in the current view of the message at oldIndex in oldView, or else of the
        /// first message at or after its time (at most the last row); -1 if there is none.
        /// </summary>
        private int Remap(List<LogMessage> oldView, int oldIndex)
        {
            if (oldIndex < 0 || oldIndex >= oldView.Count || view.Count == 0)
            {
                return -1;
            }
            if (ReferenceEquals(oldView, view))
            {
                return oldIndex;
            }

            LogMessage message = oldView[oldIndex];
            int low = 0;
            int high = view.Count;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (view[middle].DateTime < message.DateTime)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            for (int i = low; i < view.Count && view[i].DateTime == message.DateTime; i++)
            {
                if (view[i].MessageID == message.MessageID)
                {
                    return i;
                }
            }

            return Math.Min(low, view.Count - 1);
        }

        /// <summary>What a Refresh changed; the Old* values echo its arguments.</summary>
        public class RefreshResult
        {
            public RefreshResult(int oldCurrentIndex, int newCurrentIndex, int oldTopIndex, int newTopIndex,
                int numOfMessages, bool newItemsAdded, bool hasChanges)
            {
                OldCurrentIndex = oldCurrentIndex;
                NewCurrentIndex = newCurrentIndex;
                OldTopIndex = oldTopIndex;
                NewTopIndex = newTopIndex;
                NumOfMessages = numOfMessages;
                NewItemsAdded = newItemsAdded;
                HasChanges = hasChanges;
            }

            public int OldCurrentIndex { get; private set; }

            public int NewCurrentIndex { get; private set; }

            public int OldTopIndex { get; private set; }

            public int NewTopIndex { get; private set; }

            public int NumOfMessages { get; private set; }

            /// <summary>True if the files gained messages that pass their filters.</summary>
            public bool NewItemsAdded { get; private set; }

            /// <summary>False only when the view is exactly as before.</summary>
            public bool HasChanges { get; private set; }
        }
    }
}
