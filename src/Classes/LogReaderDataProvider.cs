/*
 * Collects, from a set of log files, the distinct originators and process/thread ID pairs, split
 * into an application-logging group and an infra group, and keeps a combined set for each. The
 * static constructor loads the category and severity name tables for both message types once, then
 * derives the severity ID arrays and the all-categories masks from them. The instance constructor
 * runs the two Init methods, which create every instance set. The Add methods only merge into
 * those sets, keeping each group set and its matching All set in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Infra.LogReader;

namespace Rendario.Infra.LogViewer.Classes
{
    public class LogReaderDataProvider
    {
        /// <summary>
        /// Name tables returned by the message classes; the properties below hand out these same
        /// arrays, so a caller that changes an element changes it for every user.
        /// </summary>
        private static readonly KeyValuePair<uint, string>[] loggingCategoryNames;
        private static readonly KeyValuePair<uint, string>[] loggingSeverityNames;
        private static readonly KeyValuePair<uint, string>[] infraCategoryNames;
        private static readonly KeyValuePair<uint, string>[] infraSeverityNames;

        /// <summary>
        /// Keys of the severity tables, in the same order as the names.
        /// </summary>
        private static readonly uint[] loggingSeverities;
        private static readonly uint[] infraSeverities;

        /// <summary>
        /// Taken from the first entry of each category table, so index 0 must exist; with an empty
        /// table the static constructor throws and the type becomes unusable.
        /// </summary>
        private static readonly uint loggingAllCategoriesMask;
        private static readonly uint infraAllCategoriesMask;

        static LogReaderDataProvider()
        {
            loggingCategoryNames = ApplicationLogMessage.GetCategories();
            loggingSeverityNames = ApplicationLogMessage.GetSeverities();

            infraCategoryNames = InfraLogMessage.GetCategories();
            infraSeverityNames = InfraLogMessage.GetSeverities();

            loggingSeverities = loggingSeverityNames.Select((kvp) => kvp.Key).ToArray();
            infraSeverities = infraSeverityNames.Select((kvp) => kvp.Key).ToArray();

            loggingAllCategoriesMask = loggingCategoryNames[0].Key;
            infraAllCategoriesMask = infraCategoryNames[0].Key;
        }

        public static KeyValuePair<uint, string>[] LoggingCategoryNames => loggingCategoryNames;
        public static KeyValuePair<uint, string>[] LoggingSeverityNames => loggingSeverityNames;
        public static uint[] LoggingSeverityIDs => loggingSeverities;
        public static uint LoggingAllCategoriesMask => loggingAllCategoriesMask;


        public static KeyValuePair<uint, string>[] InfraCategoryNames => infraCategoryNames;
        public static KeyValuePair<uint, string>[] InfraSeverityNames => infraSeverityNames;
        public static uint[] InfraSeverityIDs => infraSeverities;
        public static uint InfraAllCategoriesMask => infraAllCategoriesMask;


        /// <summary>
        /// The files are enumerated twice, once per Init call. Both calls must complete before any
        /// Add method runs, because they create the sets those methods union into.
        /// </summary>
        public LogReaderDataProvider(IEnumerable<LogFile> files)
        {
            InitOriginatorsSets(files);
            InitProcessThreadIDsSets(files);
        }

        private HashSet<string> allOriginators;
        private HashSet<string> loggingOriginators;
        private HashSet<string> infraOriginators;

        /// <summary>
        /// Returns the live set rather than a copy, so callers see later Add calls and can alter
        /// the provider's state.
        /// </summary>
        public HashSet<string> AllOriginators
        {
            get { return allOriginators; }
        }

        public HashSet<string> LoggingOriginators
        {
            get { return loggingOriginators; }
        }

        public HashSet<string> InfraOriginators
        {
            get { return infraOriginators; }
        }

        /// <summary>
        /// Merges into both the group set and the combined set; values already present are ignored
        /// by the HashSet, and a null set throws ArgumentNullException.
        /// </summary>
        public void AddLoggingOriginators(HashSet<string> set)
        {
            loggingOriginators.UnionWith(set);
            allOriginators.UnionWith(set);
        }

        public void AddInfraOriginators(HashSet<string> set)
        {
            infraOriginators.UnionWith(set);
            allOriginators.UnionWith(set);
        }

        /// <summary>
        /// Tuple compares by value, so the same (pid, tid) pair coming from different files is
        /// stored once.
        /// </summary>
        private HashSet<Tuple<uint, uint>> allPidTids;
        private HashSet<Tuple<uint, uint>> loggingPidTids;
        private HashSet<Tuple<uint, uint>> infraPidTids;


        public HashSet<Tuple<uint, uint>> AllProcessThreadIDs => allPidTids;
        public HashSet<Tuple<uint, uint>> LoggingProcessThreadIDs => loggingPidTids;
        public HashSet<Tuple<uint, uint>> InfraProcessThreadIDs => infraPidTids;

        /// <summary>
        /// Also derives process IDs from the pairs; for example {(10,1),(10,2),(11,1)} adds pids
        /// {10,11} to both the logging and All process sets.
        /// </summary>
        public void AddLoggingProcessThreadIDs(HashSet<Tuple<uint, uint>> set)
        {
            loggingPidTids.UnionWith(set);
            allPidTids.UnionWith(set);

            var pids = new HashSet<uint>(set.Select((pidtid) => pidtid.Item1));
            loggingPids.UnionWith(pids);
            allPids.UnionWith(pids);
        }

        public void AddInfraProcessThreadIDs(HashSet<Tuple<uint, uint>> set)
        {
            infraPidTids.UnionWith(set);
            allPidTids.UnionWith(set);

            var pids = new HashSet<uint>(set.Select((pidtid) => pidtid.Item1));
            infraPids.UnionWith(pids);
            allPids.UnionWith(pids);
        }

        private HashSet<uint> allPids;
        private HashSet<uint> loggingPids;
        private HashSet<uint> infraPids;

        public HashSet<uint> AllProcessIDs => allPids;
        public HashSet<uint> LoggingProcessIDs => loggingPids;
        public HashSet<uint> InfraProcessIDs => infraPids;

        /// <summary>
        /// Touches only the pid sets, not the pair sets, so a pid added here may have no matching
        /// (pid, tid) pair.
        /// </summary>
        public void AddLoggingProcessIDs(HashSet<uint> set)
        {
            loggingPids.UnionWith(set);
            allPids.UnionWith(set);
        }

        public void AddInfraProcessIDs(HashSet<uint> set)
        {
            infraPids.UnionWith(set);
            allPids.UnionWith(set);
        }

        /// <summary>
        /// Aggregate threads one seed pair of mutable sets through every file. PercipioLogMessage
        /// and PercipioTaskLogMessage values go to Item1 (logging), while InfraLogMessage and
        /// PercipioTaskInfraLogMessage values go to Item2 (infra). Message types missing from a
        /// file are skipped through ContainsKey, any other keys are ignored, and an empty file list
        /// leaves both sets empty.
        /// </summary>
        private void InitOriginatorsSets(IEnumerable<LogFile> files)
        {
            var initial = new Tuple<HashSet<string>, HashSet<string>>(
                new HashSet<string>(), new HashSet<string>());

            var sets = files.Aggregate(initial,
                (result, file) =>
                {
                    var dict = file.GetOriginatorsUniqueValues();

                    if (dict.ContainsKey(MessageType.PercipioLogMessage))
                    {
                        result.Item1.UnionWith(dict[MessageType.PercipioLogMessage]);
                    }

                    if (dict.ContainsKey(MessageType.PercipioTaskLogMessage))
                    {
                        result.Item1.UnionWith(dict[MessageType.PercipioTaskLogMessage]);
                    }

                    if (dict.ContainsKey(MessageType.InfraLogMessage))
                    {
                        result.Item2.UnionWith(dict[MessageType.InfraLogMessage]);
                    }

                    if (dict.ContainsKey(MessageType.PercipioTaskInfraLogMessage))
                    {
                        result.Item2.UnionWith(dict[MessageType.PercipioTaskInfraLogMessage]);
                    }

                    return result;
                });

            loggingOriginators = sets.Item1;
            infraOriginators = sets.Item2;

            // A new set is built here so that adding to the combined set never alters either group
            // set.
            allOriginators = new HashSet<string>();
            allOriginators.UnionWith(loggingOriginators);
            allOriginators.UnionWith(infraOriginators);
        }

        /// <summary>
        /// Uses the same grouping of message types as InitOriginatorsSets, applied to each file's
        /// pid/tid pairs instead of originators.
        /// </summary>
        private void InitProcessThreadIDsSets(IEnumerable<LogFile> files)
        {
            var initial = new Tuple<HashSet<Tuple<uint, uint>>, HashSet<Tuple<uint, uint>>>(
                new HashSet<Tuple<uint, uint>>(), new HashSet<Tuple<uint, uint>>());

            var sets = files.Aggregate(initial,
                (Tuple<HashSet<Tuple<uint, uint>>, HashSet<Tuple<uint, uint>>> result, LogFile file) =>
                {
                    var dict = file.GetProcessThreadIDs();

                    if (dict.ContainsKey(MessageType.PercipioLogMessage))
                    {
                        result.Item1.UnionWith(dict[MessageType.PercipioLogMessage]);
                    }

                    if (dict.ContainsKey(MessageType.PercipioTaskLogMessage))
                    {
                        result.Item1.UnionWith(dict[MessageType.PercipioTaskLogMessage]);
                    }

                    if (dict.ContainsKey(MessageType.InfraLogMessage))
                    {
                        result.Item2.UnionWith(dict[MessageType.InfraLogMessage]);
                    }

                    if (dict.ContainsKey(MessageType.PercipioTaskInfraLogMessage))
                    {
                        result.Item2.UnionWith(dict[MessageType.PercipioTaskInfraLogMessage]);
                    }

                    return result;
                });

            this.loggingPidTids = sets.Item1;
            this.infraPidTids = sets.Item2;

            this.allPidTids = new HashSet<Tuple<uint, uint>>();
            this.allPidTids.UnionWith(loggingPidTids);
            this.allPidTids.UnionWith(infraPidTids);

            // Process ID sets are projected from the pair sets, so each group's pids are exactly
            // the first items of its pairs at construction time.
            this.loggingPids = new HashSet<uint>(
                loggingPidTids.Select((pidtid) => pidtid.Item1));

            this.infraPids = new HashSet<uint>(
                infraPidTids.Select((pidtid) => pidtid.Item1));

            // Built as a separate set from both groups, so later Add calls can grow it
            // independently.
            this.allPids = new HashSet<uint>();
            this.allPids.UnionWith(loggingPids);
            this.allPids.UnionWith(infraPids);
        }
    }
}
