/*
 * Stand-in for the absent LogReaderAPI.NET assembly (Rendario.Infra.LogReader), written from its
 * callers in the viewer. FilterSpec holds one LogFilter per log file, keyed by the file's path,
 * so a file that is closed and opened again finds its entry under the new LogFile instance.
 */
using System;
using System.Collections.Generic;

namespace Rendario.Infra.LogReader
{
    public class FilterSpec
    {
        private readonly Dictionary<string, LogFilter> filters = new Dictionary<string, LogFilter>(PathComparer);

        public FilterSpec()
        {
        }

        /// <summary>Paths compare ignoring case on Windows only.</summary>
        internal static StringComparer PathComparer
        {
            get { return OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal; }
        }

        /// <summary>
        /// Get returns the stored filter, or stores and returns a new empty one. Setting null
        /// removes the entry.
        /// </summary>
        public LogFilter this[LogFile f]
        {
            get
            {
                LogFilter filter;
                if (!filters.TryGetValue(f.FileName, out filter) || filter == null)
                {
                    filter = new LogFilter();
                    filters[f.FileName] = filter;
                }
                return filter;
            }
            set
            {
                if (value == null)
                {
                    filters.Remove(f.FileName);
                }
                else
                {
                    filters[f.FileName] = value;
                }
            }
        }

        public void Clear(LogFile f)
        {
            filters.Remove(f.FileName);
        }

        /// <summary>
        /// The entry if it is a T; otherwise a new T, stored as the entry. A non-empty entry of
        /// another type (a time window) stays on the left of each of the new T's expressions.
        /// </summary>
        public T GetLogFilterT<T>(LogFile f) where T : LogFilter, new()
        {
            LogFilter filter;
            if (filters.TryGetValue(f.FileName, out filter) && filter is T)
            {
                return (T)filter;
            }

            var created = new T();
            if (filter != null && !filter.IsEmptyFilter)
            {
                created.ApplicationMsgFilter = Combine(filter.ApplicationMsgFilter, created.ApplicationMsgFilter);
                created.InfrastructureMsgFilter = Combine(filter.InfrastructureMsgFilter, created.InfrastructureMsgFilter);
            }

            filters[f.FileName] = created;
            return created;
        }

        private static FilterExpression Combine(FilterExpression entry, FilterExpression created)
        {
            return entry == null ? created : new BinaryExpression(entry, BinaryOperator.And, created);
        }

        /// <summary>Looks up an entry without creating one.</summary>
        internal LogFilter Find(LogFile f)
        {
            LogFilter filter;
            return filters.TryGetValue(f.FileName, out filter) ? filter : null;
        }
    }
}
