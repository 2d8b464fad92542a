/*
 * Links one log file to a filter and keeps, for two filter sets (a logging one and an infra one),
 * the originators, process IDs and process/thread pairs that are in each set's filters and those
 * that are not. The constructor reads the file's originator and process/thread maps once and hands
 * both maps to one FiltersSetEditData per set. Each of those objects picks the message types it
 * covers and merges them with values its filter already holds. Updates from outside always go to
 * the logging set, and go to the infra set only when the file reported infra messages at
 * construction. The combined in/not-in views follow the same rule by concatenating both sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Infra.LogReader;

namespace Rendario.Infra.LogViewer.Classes
{
    public class SimpleFileFilter
    {
        /// <summary>
        /// Both edit-data objects share the same two maps. Each picks its message types by its own
        /// FiltersSet.IsInfraLogging flag, not by which property of logFilter it came from.
        /// </summary>
        public SimpleFileFilter(LogFile file, SimpleLogFilter filter)
        {
            logFile = file;
            // Read once here, so all forwarding and the combined views keep using this value even
            // if the file's flag changes later.
            hasInfraLoggingMessages = logFile.HasInfraLoggingMessages;
            logFilter = filter;

            var originatorsMap = logFile.GetOriginatorsUniqueValues();
            var pidTidMap = logFile.GetProcessThreadIDs();
            loggingFlt = new FiltersSetEditData(logFilter.LoggingFilters, originatorsMap, pidTidMap);
            infraFlt = new FiltersSetEditData(logFilter.InfraFilters, originatorsMap, pidTidMap);
        }

        public LogFile LogFile { get { return logFile; } }
        public SimpleLogFilter LogFilter { get { return logFilter; } }
        public bool HasInfraLoggingMessages { get { return hasInfraLoggingMessages; } }
        public MessageTextFilter MessageFilter { get { return logFilter.MessageFilter; } }
        /// <summary>
        /// Each read builds a new (in filter, not in filter) pair. Its sequences come from the
        /// private properties below and are read when enumerated, not copied.
        /// </summary>
        public Tuple<IEnumerable<string>, IEnumerable<string>> OriginatorsSets
        {
            get { return new Tuple<IEnumerable<string>, IEnumerable<string>>(OriginatorsInFilter, OriginatorsNotInFilter); }
        }
        public Tuple<IEnumerable<uint>, IEnumerable<uint>> ProcessIDsSets
        {
            get { return new Tuple<IEnumerable<uint>, IEnumerable<uint>>(ProcessIDsInFilter, ProcessIDsNotInFilter); }
        }
        public Tuple<IEnumerable<Tuple<uint, uint>>, IEnumerable<Tuple<uint, uint>>> ThreadIDsSets
        {
            get { return new Tuple<IEnumerable<Tuple<uint, uint>>, IEnumerable<Tuple<uint, uint>>>(ThreadIDsInFilter, ThreadIDsNotInFilter); }
        }
        public CategoryMasks LoggingCategoryMasks { get { return loggingFlt.CategoryMasks; } }
        public CategoryMasks InfraCategoryMasks { get { return infraFlt.CategoryMasks; } }

        /// <summary>
        /// The same selection goes to both sets. Each set narrows it to the originators it knows,
        /// so names that belong only to the other set are ignored there.
        /// </summary>
        public void UpdateOriginatorsFilters(HashSet<string> selectedOriginators, HashSet<string> unselectedOriginators)
        {
            loggingFlt.UpdateOriginatorsFilters(selectedOriginators, unselectedOriginators);
            if (hasInfraLoggingMessages)
                infraFlt.UpdateOriginatorsFilters(selectedOriginators, unselectedOriginators);
        }

        public void UpdateSeverityCategoryFilter()
        {
            loggingFlt.UpdateSeverityCategoryFilter();
            if (hasInfraLoggingMessages)
                infraFlt.UpdateSeverityCategoryFilter();
        }

        public void UpdateProcessThreadsFilter(HashSet<uint> selectedPids, HashSet<uint> unselectedPids,
                                HashSet<Tuple<uint, uint>> selectedTids, HashSet<Tuple<uint, uint>> unselectedTids)
        {
            loggingFlt.UpdateProcessThreadsFilter(selectedPids, unselectedPids, selectedTids, unselectedTids);
            if (hasInfraLoggingMessages)
                infraFlt.UpdateProcessThreadsFilter(selectedPids, unselectedPids, selectedTids, unselectedTids);
        }


        //----------------------------------- Private ---------------------------------

        private IEnumerable<string> OriginatorsInFilter
        {
            get
            {
                if (!hasInfraLoggingMessages) return loggingFlt.OriginatorsInFilter; 
                // The two sets are concatenated without removing duplicates, so a name known to
                // both the logging and the infra set appears twice.
                return loggingFlt.OriginatorsInFilter.Concat(infraFlt.OriginatorsInFilter);
            }
        }
        private IEnumerable<string> OriginatorsNotInFilter
        {
            get
            {
                if (!hasInfraLoggingMessages) return loggingFlt.OriginatorsNotInFilter;
                return loggingFlt.OriginatorsNotInFilter.Concat(infraFlt.OriginatorsNotInFilter);
            }
        }
        private IEnumerable<uint> ProcessIDsInFilter
        {
            get
            {
                if (!hasInfraLoggingMessages) return loggingFlt.ProcessIDsInFilter;
                // Same rule as the originator views: a process ID held by both sets is listed
                // twice.
                return loggingFlt.ProcessIDsInFilter.Concat(infraFlt.ProcessIDsInFilter);
            }
        }
        private IEnumerable<uint> ProcessIDsNotInFilter
        {
            get
            {
                if (!hasInfraLoggingMessages) return loggingFlt.ProcessIDsNotInFilter;
                return loggingFlt.ProcessIDsNotInFilter.Concat(infraFlt.ProcessIDsNotInFilter);
            }
        }
        private IEnumerable<Tuple<uint, uint>> ThreadIDsInFilter
        {
            get
            {
                if (!hasInfraLoggingMessages) return loggingFlt.ThreadIDsInFilter;
                return loggingFlt.ThreadIDsInFilter.Concat(infraFlt.ThreadIDsInFilter);
            }
        }
        private IEnumerable<Tuple<uint, uint>> ThreadIDsNotInFilter
        {
            get
            {
                if (!hasInfraLoggingMessages) return loggingFlt.ThreadIDsNotInFilter;
                return loggingFlt.ThreadIDsNotInFilter.Concat(infraFlt.ThreadIDsNotInFilter);
            }
        }


        private LogReader.LogFile logFile;
        private SimpleLogFilter logFilter;
        /// <summary>
        /// Edit data for logFilter.LoggingFilters; it is updated on every call.
        /// </summary>
        private FiltersSetEditData loggingFlt;
        /// <summary>
        /// Edit data for logFilter.InfraFilters. It is built even when the file has no infra
        /// messages, but it is only updated and read when hasInfraLoggingMessages is true.
        /// </summary>
        private FiltersSetEditData infraFlt;
        private bool hasInfraLoggingMessages;


        /// <summary>
        /// Editable view of one FiltersSet: the known originators, process IDs and process/thread
        /// pairs, each split into those in the set's filters and the rest, plus the set's category
        /// masks.
        /// </summary>
        public class FiltersSetEditData
        {
            private FiltersSet filters;

            private HashSet<string> allOriginators;
            /// <summary>
            /// These sets are assigned only during construction. The Update methods change the
            /// filter itself, and notInFilterOriginators is not recomputed after them.
            /// </summary>
            private HashSet<string> inFilterOriginators;
            private HashSet<string> notInFilterOriginators;

            private HashSet<uint> allPids;
            private HashSet<uint> inFilterPids;
            private HashSet<uint> notInFilterPids;

            private HashSet<System.Tuple<uint, uint>> allPidTids;
            private HashSet<System.Tuple<uint, uint>> inFilterPidTids;
            private HashSet<System.Tuple<uint, uint>> notInFilterPidTids;

            private CategoryMasks categoryMasks;

            public FiltersSetEditData(FiltersSet filtersSet,
                Dictionary<LogReader.MessageType, HashSet<string>> originatorsMap,
                Dictionary<LogReader.MessageType, HashSet<Tuple<uint, uint>>> pidTidMap)
            {
                this.filters = filtersSet;
                // This branch decides which message types feed the known sets and which mask
                // layout CategoryMasks builds.
                if (filters.IsInfraLogging)
                {
                    InitOriginatorsSets(InfraOriginators(originatorsMap));
                    InitPidTidSets(InfraProcessThreadIDs(pidTidMap));
                    categoryMasks = CategoryMasks.InfraCategoryMasks(filters.SeverityCategoryFilter);
                }
                else
                {
                    InitOriginatorsSets(LoggingOriginators(originatorsMap));
                    InitPidTidSets(LoggingProcessThreadIDs(pidTidMap));
                    categoryMasks = CategoryMasks.LoggingCategoryMasks(filters.SeverityCategoryFilter);
                }
            }

            public HashSet<string> OriginatorsInFilter { get { return inFilterOriginators; } }
            public HashSet<string> OriginatorsNotInFilter { get { return notInFilterOriginators; } }
            public HashSet<uint> ProcessIDsInFilter { get { return inFilterPids; } }
            public HashSet<uint> ProcessIDsNotInFilter { get { return notInFilterPids; } }
            public HashSet<System.Tuple<uint, uint>> ThreadIDsInFilter { get { return inFilterPidTids; } }
            public HashSet<System.Tuple<uint, uint>> ThreadIDsNotInFilter { get { return notInFilterPidTids; } }
            public CategoryMasks CategoryMasks { get { return categoryMasks; } }

            public void UpdateOriginatorsFilters(HashSet<string> selectedOriginators, HashSet<string> unselectedOriginators)
            {
                // Unselected names are added to the filter and selected names are removed, each
                // narrowed first to allOriginators. Example: with allOriginators {A, B} and
                // unselected {B, C}, only B is added, because C belongs to no message type of this
                // set.
                var toAdd = new HashSet<string>( allOriginators.Intersect(unselectedOriginators));
                var toRemove = new HashSet<string>( allOriginators.Intersect(selectedOriginators));
                
                filters.OriginatorFilter.Add(toAdd);
                filters.OriginatorFilter.Remove(toRemove);
            }

            public void UpdateSeverityCategoryFilter()
            {
                // Edits are made on the object returned by CategoryMasks. This method only calls
                // its Save and does not rebuild the masks.
                categoryMasks.Save();
            }

            public void UpdateProcessThreadsFilter(HashSet<uint> selectedPids, HashSet<uint> unselectedPids,
                                            HashSet<Tuple<uint, uint>> selectedTids, HashSet<Tuple<uint, uint>> unselectedTids)
            {
                // The same narrowing as for originators, done separately for process IDs against
                // allPids and for pairs against allPidTids. Tuple compares by value, so pairs
                // built by the caller match the stored ones.
                var pidsToAdd = new HashSet<uint>(allPids.Intersect(unselectedPids));
                var pidsToRemove = new HashSet<uint>(allPids.Intersect(selectedPids));
                var pidTidsToAdd = new HashSet<Tuple<uint, uint>>(allPidTids.Intersect(unselectedTids));
                var pidTidsToRemove = new HashSet<Tuple<uint, uint>>(allPidTids.Intersect(selectedTids));

                // Pairs are applied before bare process IDs, and within each group additions come
                // before removals.
                filters.PidTidFilter.AddProcessThreadIDs(pidTidsToAdd);
                filters.PidTidFilter.RemoveProcessThreadIDs(pidTidsToRemove);
                filters.PidTidFilter.AddProcessIDs(pidsToAdd);
                filters.PidTidFilter.RemoveProcessIDs(pidsToRemove);
            }

            private void InitOriginatorsSets(IEnumerable<HashSet<string>> originators)
            {
                // The known set is the union of the map's non-null sets plus whatever the filter
                // already holds, so an originator kept in the filter but absent from this file
                // still shows up.
                allOriginators = new HashSet<string>();
                foreach (var value in originators)
                {
                    if (value != null)
                        allOriginators.UnionWith(value);
                }

                inFilterOriginators = filters.OriginatorFilter.Values;
                if (inFilterOriginators.Count != 0)
                    allOriginators.UnionWith(inFilterOriginators);

                notInFilterOriginators = new HashSet<string>(allOriginators);
                if (inFilterOriginators.Count != 0)
                    notInFilterOriginators.ExceptWith(inFilterOriginators);
            }

            /// <summary>
            /// The logging side covers the Logging and Display message types. Keys missing from the
            /// map yield nothing, and null values are dropped.
            /// </summary>
            public static IEnumerable<HashSet<string>> LoggingOriginators(Dictionary<MessageType, HashSet<string>> map)
            {
                var nonNull = map.Where(item => item.Key == MessageType.Logging || item.Key == MessageType.Display).Where(item => item.Value != null);
                return nonNull.Select(item => item.Value);
            }

            /// <summary>
            /// The infra side covers the Log and Activity message types, with the same null
            /// handling.
            /// </summary>
            public static IEnumerable<HashSet<string>>InfraOriginators(Dictionary<MessageType, HashSet<string>> map)
            {
                var nonNull = map.Where(item => item.Key == MessageType.Log || item.Key == MessageType.Activity).Where(item => item.Value != null);
                return nonNull.Select(item => item.Value);
            }

            private void InitPidTidSets(IEnumerable<HashSet<Tuple<uint, uint>>> pidTids)
            {
                allPidTids = new HashSet<System.Tuple<uint, uint>>();
                foreach (var value in pidTids)
                {
                    if (value != null)
                        allPidTids.UnionWith(value);
                }
                // The filter's existing pairs join the known pairs, as with originators, before
                // the not-in set is taken as the difference.
                inFilterPidTids = filters.PidTidFilter.ProcessThreadIDs;
                if (inFilterPidTids.Count != 0)
                    allPidTids.UnionWith(inFilterPidTids);

                notInFilterPidTids = new HashSet<Tuple<uint, uint>>(allPidTids);
                if (inFilterPidTids.Count != 0)
                    notInFilterPidTids.ExceptWith(inFilterPidTids);

                // Process IDs come from Item1 of every known pair, plus the filter's own
                // ProcessIDs. Example: pairs {(10,1),(10,2),(20,5)} and filter IDs {30} give
                // allPids {10,20,30} and notInFilterPids {10,20}.
                allPids = new HashSet<uint>(allPidTids.Select(item => item.Item1));
                inFilterPids = filters.PidTidFilter.ProcessIDs;
                if (inFilterPids.Count != 0)
                    allPids.UnionWith(inFilterPids);

                notInFilterPids = new HashSet<uint>(allPids);
                if (inFilterPids.Count != 0)
                    notInFilterPids.ExceptWith(inFilterPids);
            }

            private IEnumerable<HashSet<Tuple<uint, uint>>> LoggingProcessThreadIDs(Dictionary<MessageType, HashSet<Tuple<uint, uint>>> map)
            {
                // Uses the same message-type selection as LoggingOriginators, applied to
                // process/thread pairs.
                var nonNull = map.Where(item => item.Key == MessageType.Logging || item.Key == MessageType.Display).Where(item => item.Value != null);
                return nonNull.Select(item => item.Value);
            }

            private IEnumerable<HashSet<Tuple<uint, uint>>> InfraProcessThreadIDs(Dictionary<MessageType, HashSet<Tuple<uint, uint>>> map)
            {
                // Infra counterpart over the Log and Activity message types.
                var nonNull = map.Where(item => item.Key == MessageType.Log || item.Key == MessageType.Activity).Where(item => item.Value != null);
                return nonNull.Select(item => item.Value);
            }
        }
    }
}
