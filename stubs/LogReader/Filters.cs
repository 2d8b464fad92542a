/*
 * Stand-in for the absent LogReaderAPI.NET assembly (Rendario.Infra.LogReader), written from its
 * callers in the viewer. This file holds the filter expressions and LogFilter.
 *
 * Evaluation: a leaf first computes its raw match; Exclude (and notFilter, its alias) negates it, every other
 * FilterType keeps it. On OriginatorFilter and ProcessThreadFilter, ArrowFilter means the sets
 * list excluded values. A text filter with an empty pattern and an unset DateTimeFilter pass
 * everything whatever their type. And/BinaryAnd are logical AND, Or is logical OR.
 * The filters are [Serializable] for the viewer's BinaryFormatter settings; compiled regexes are
 * [NonSerialized] and rebuilt on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rendario.Infra.LogReader
{
    public enum FilterType
    {
        NoneFilter,
        ArrowFilter,
        Accept,
        Exclusive,
        Include,
        Exclude,
        notFilter = Exclude,
    }

    public enum BinaryOperator
    {
        And,
        Or,
        BinaryAnd,
    }

    [Serializable]
    public abstract class FilterExpression
    {
        internal FilterExpression(FilterType filterType)
        {
            FilterType = filterType;
        }

        public FilterType FilterType { get; set; }

        /// <summary>The raw match with the polarity of FilterType applied.</summary>
        internal bool Evaluate(LogMessage message)
        {
            if (IsInert)
            {
                return true;
            }

            bool match = Match(message);
            return FilterType == FilterType.Exclude ? !match : match;
        }

        /// <summary>True for a leaf that lets every message through.</summary>
        internal virtual bool IsInert
        {
            get { return false; }
        }

        internal abstract bool Match(LogMessage message);

        /// <summary>A deep copy, taken when a filter is handed to the reader.</summary>
        internal abstract FilterExpression Clone();

        /// <summary>Throws RegexException if a regex in the expression does not compile.</summary>
        internal virtual void Validate()
        {
        }
    }

    [Serializable]
    public class BinaryExpression : FilterExpression
    {
        private readonly BinaryOperator op;

        public BinaryExpression(FilterExpression l, BinaryOperator op, FilterExpression r)
            : this(l, op, r, FilterType.NoneFilter)
        {
        }

        public BinaryExpression(FilterExpression l, BinaryOperator op, FilterExpression r, FilterType filterType)
            : base(filterType)
        {
            Left = l;
            this.op = op;
            Right = r;
        }

        public FilterExpression Left { get; set; }

        public FilterExpression Right { get; private set; }

        internal override bool Match(LogMessage message)
        {
            // A missing operand is neutral.
            bool left = Left == null || Left.Evaluate(message);
            if (op == BinaryOperator.Or)
            {
                return left || Right == null || Right.Evaluate(message);
            }

            return left && (Right == null || Right.Evaluate(message));
        }

        internal override FilterExpression Clone()
        {
            return new BinaryExpression(Left?.Clone(), op, Right?.Clone(), FilterType);
        }

        internal override void Validate()
        {
            Left?.Validate();
            Right?.Validate();
        }
    }

    /// <summary>
    /// Plain text is an ordinal substring search; a regex is a .NET Regex search. Both ignore case
    /// unless CaseSensitive is set.
    /// </summary>
    [Serializable]
    public abstract class RegExpFilter : FilterExpression
    {
        private string pattern;
        private bool caseSensitive;
        private bool useRegex;
        private bool isUpdated = true;

        [NonSerialized]
        private bool matcherReady;
        [NonSerialized]
        private Regex regex;
        [NonSerialized]
        private string regexError;
        [NonSerialized]
        private int regexErrorCode;

        internal RegExpFilter(string pattern, bool caseSensitive, bool useRegex, FilterType filterType)
            : base(filterType)
        {
            this.pattern = pattern ?? string.Empty;
            this.caseSensitive = caseSensitive;
            this.useRegex = useRegex;
        }

        public string Pattern
        {
            get { return pattern; }
            set { Change(ref pattern, value ?? string.Empty); }
        }

        public bool CaseSensitive
        {
            get { return caseSensitive; }
            set { Change(ref caseSensitive, value); }
        }

        public bool UseRegex
        {
            get { return useRegex; }
            set { Change(ref useRegex, value); }
        }

        /// <summary>Set when a setting changed; cleared when the matcher is rebuilt.</summary>
        public bool IsUpdated
        {
            get { return isUpdated; }
        }

        public bool IsValid()
        {
            EnsureMatcher();
            return pattern.Length > 0 && regexError == null;
        }

        internal override bool IsInert
        {
            get { return pattern.Length == 0; }
        }

        internal abstract string TargetText(LogMessage message);

        internal override bool Match(LogMessage message)
        {
            EnsureMatcher();
            string text = TargetText(message) ?? string.Empty;
            if (!useRegex)
            {
                return text.IndexOf(pattern, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // A pattern that does not compile matches nothing.
            return regex != null && regex.IsMatch(text);
        }

        internal override void Validate()
        {
            EnsureMatcher();
            if (regexError != null)
            {
                throw new RegexException(regexError, regexErrorCode);
            }
        }

        private void Change<T>(ref T field, T value)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                isUpdated = true;
                matcherReady = false;
            }
        }

        private void EnsureMatcher()
        {
            if (matcherReady)
            {
                return;
            }

            regex = null;
            regexError = null;
            if (useRegex && pattern.Length > 0)
            {
                try
                {
                    regex = new Regex(pattern, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
                }
                catch (ArgumentException ex)
                {
                    var parseError = ex as RegexParseException;
                    regexError = ex.Message;
                    regexErrorCode = (parseError != null && parseError.Error != RegexParseError.Unknown) ? (int)parseError.Error : 1;
                }
            }

            matcherReady = true;
            isUpdated = false;
        }
    }

    /// <summary>Matches the full message text.</summary>
    [Serializable]
    public class MessageTextFilter : RegExpFilter
    {
        public MessageTextFilter(string pattern, bool matchCase, bool regEx, FilterType filterType = FilterType.Include)
            : base(pattern, matchCase, regEx, filterType)
        {
        }

        public MessageTextFilter(MessageTextFilter other)
            : base(other.Pattern, other.CaseSensitive, other.UseRegex, other.FilterType)
        {
        }

        internal override string TargetText(LogMessage message)
        {
            return message.Message;
        }

        internal override FilterExpression Clone()
        {
            return new MessageTextFilter(this);
        }
    }

    /// <summary>Matches the originator name as text.</summary>
    [Serializable]
    public class OriginatorTextFilter : RegExpFilter
    {
        public OriginatorTextFilter(string pattern, bool matchCase, bool regEx, FilterType filterType)
            : base(pattern, matchCase, regEx, filterType)
        {
        }

        internal override string TargetText(LogMessage message)
        {
            return message.Originator;
        }

        internal override FilterExpression Clone()
        {
            return new OriginatorTextFilter(Pattern, CaseSensitive, UseRegex, FilterType);
        }
    }

    /// <summary>A set of originator names: excluded ones for ArrowFilter, wanted ones otherwise.</summary>
    [Serializable]
    public class OriginatorFilter : FilterExpression
    {
        private HashSet<string> values = new HashSet<string>();

        public OriginatorFilter(FilterType filterType)
            : base(filterType)
        {
        }

        public OriginatorFilter(OriginatorFilter other)
            : base(other.FilterType)
        {
            values = new HashSet<string>(other.values);
        }

        /// <summary>Never null; setting stores a copy.</summary>
        public HashSet<string> Values
        {
            get { return values; }
            set { values = value == null ? new HashSet<string>() : new HashSet<string>(value); }
        }

        public void Add(HashSet<string> set)
        {
            values.UnionWith(set);
        }

        public void Remove(HashSet<string> set)
        {
            values.ExceptWith(set);
        }

        public bool IsValid()
        {
            return values.Count > 0;
        }

        internal override bool Match(LogMessage message)
        {
            bool listed = values.Contains(message.Originator);
            return FilterType == FilterType.ArrowFilter ? !listed : listed;
        }

        internal override FilterExpression Clone()
        {
            return new OriginatorFilter(this);
        }
    }

    /// <summary>
    /// Process ids and (pid, tid) pairs. ArrowFilter: a message passes unless its pid or its pair
    /// is listed. Otherwise: it matches if its pair is listed, or its pid is listed and no pair
    /// of that pid is.
    /// </summary>
    [Serializable]
    public class ProcessThreadFilter : FilterExpression
    {
        private HashSet<uint> processIds = new HashSet<uint>();
        private HashSet<Tuple<uint, uint>> processThreadIds = new HashSet<Tuple<uint, uint>>();

        public ProcessThreadFilter(FilterType filterType)
            : base(filterType)
        {
        }

        public ProcessThreadFilter(ProcessThreadFilter other)
            : base(other.FilterType)
        {
            processIds = new HashSet<uint>(other.processIds);
            processThreadIds = new HashSet<Tuple<uint, uint>>(other.processThreadIds);
        }

        public HashSet<uint> ProcessIDs
        {
            get { return processIds; }
            set { processIds = value == null ? new HashSet<uint>() : new HashSet<uint>(value); }
        }

        public HashSet<Tuple<uint, uint>> ProcessThreadIDs
        {
            get { return processThreadIds; }
            set { processThreadIds = value == null ? new HashSet<Tuple<uint, uint>>() : new HashSet<Tuple<uint, uint>>(value); }
        }

        public void AddProcessIDs(HashSet<uint> set)
        {
            processIds.UnionWith(set);
        }

        public void RemoveProcessIDs(HashSet<uint> set)
        {
            processIds.ExceptWith(set);
        }

        public void AddProcessThreadIDs(HashSet<Tuple<uint, uint>> set)
        {
            processThreadIds.UnionWith(set);
        }

        public void RemoveProcessThreadIDs(HashSet<Tuple<uint, uint>> set)
        {
            processThreadIds.ExceptWith(set);
        }

        public bool IsValid()
        {
            return processIds.Count > 0 || processThreadIds.Count > 0;
        }

        internal override bool Match(LogMessage message)
        {
            uint pid = message.ProcessID;
            bool pairListed = processThreadIds.Contains(Tuple.Create(pid, message.ThreadID));
            if (FilterType == FilterType.ArrowFilter)
            {
                return !processIds.Contains(pid) && !pairListed;
            }

            return pairListed || (processIds.Contains(pid) && !processThreadIds.Any(pair => pair.Item1 == pid));
        }

        internal override FilterExpression Clone()
        {
            return new ProcessThreadFilter(this);
        }
    }

    /// <summary>
    /// A category mask per severity. A message matches if its severity's mask shares a bit with
    /// its categories; a message without categories matches only a full (all-categories) mask.
    /// </summary>
    [Serializable]
    public class SeverityCategoryFilter : FilterExpression
    {
        private readonly Dictionary<uint, uint> masks = new Dictionary<uint, uint>();
        private readonly uint allCategoriesMask;

        public SeverityCategoryFilter(uint[] severities, uint allCategoriesMask, uint initialMask, FilterType filterType)
            : base(filterType)
        {
            this.allCategoriesMask = allCategoriesMask;
            foreach (uint severity in severities ?? new uint[0])
            {
                masks[severity] = initialMask;
            }
        }

        private SeverityCategoryFilter(SeverityCategoryFilter other, bool skipEmptyMasks)
            : base(other.FilterType)
        {
            allCategoriesMask = other.allCategoriesMask;
            foreach (var pair in other.masks)
            {
                if (!skipEmptyMasks || pair.Value != 0)
                {
                    masks.Add(pair.Key, pair.Value);
                }
            }
        }

        /// <summary>A copy; changes are written back through the indexer.</summary>
        public Dictionary<uint, uint> Masks
        {
            get { return new Dictionary<uint, uint>(masks); }
        }

        public uint this[uint severity]
        {
            get
            {
                uint mask;
                return masks.TryGetValue(severity, out mask) ? mask : 0u;
            }
            set { masks[severity] = value; }
        }

        /// <summary>The AND of all masks; uint.MaxValue when there are none.</summary>
        public uint AllSeveritiesMask
        {
            get { return masks.Values.Aggregate(uint.MaxValue, (result, mask) => result & mask); }
        }

        public bool IsValid()
        {
            return masks.Values.Any(mask => mask != 0);
        }

        /// <summary>An independent copy without the zero masks, or null when all masks are zero.</summary>
        public FilterExpression CreateEffectiveFilter()
        {
            return IsValid() ? new SeverityCategoryFilter(this, true) : null;
        }

        internal override bool Match(LogMessage message)
        {
            uint mask = this[message.Severity];
            if (mask == 0)
            {
                return false;
            }

            return message.CategoryMask == 0 ? mask == allCategoriesMask : (message.CategoryMask & mask) != 0;
        }

        internal override FilterExpression Clone()
        {
            return new SeverityCategoryFilter(this, false);
        }
    }

    /// <summary>
    /// The half-open window Start &lt;= time &lt; End; End == DateTime.MaxValue has no upper bound.
    /// Start == DateTime.MinValue with End &lt;= Start is unset and passes everything.
    /// </summary>
    [Serializable]
    public class DateTimeFilter : FilterExpression
    {
        public DateTimeFilter(DateTime start, DateTime end, FilterType filterType)
            : base(filterType)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        internal override bool IsInert
        {
            get { return Start == DateTime.MinValue && End <= Start; }
        }

        internal override bool Match(LogMessage message)
        {
            return message.DateTime >= Start && (End == DateTime.MaxValue || message.DateTime < End);
        }

        internal override FilterExpression Clone()
        {
            return new DateTimeFilter(Start, End, FilterType);
        }
    }

    /// <summary>One expression per message kind; a new LogFilter has neither.</summary>
    [Serializable]
    public class LogFilter
    {
        public FilterExpression ApplicationMsgFilter { get; set; }

        public FilterExpression InfrastructureMsgFilter { get; set; }

        /// <summary>True only when both expressions are null.</summary>
        public bool IsEmptyFilter
        {
            get { return ApplicationMsgFilter == null && InfrastructureMsgFilter == null; }
        }

        /// <summary>A deep copy of the two expressions, so later edits by the caller do not race.</summary>
        internal LogFilter Snapshot()
        {
            return new LogFilter
            {
                ApplicationMsgFilter = ApplicationMsgFilter?.Clone(),
                InfrastructureMsgFilter = InfrastructureMsgFilter?.Clone(),
            };
        }

        /// <summary>Main-filter test: a missing expression lets the message through.</summary>
        internal bool Passes(LogMessage message)
        {
            FilterExpression expression = message.IsInfra ? InfrastructureMsgFilter : ApplicationMsgFilter;
            return expression == null || expression.Evaluate(message);
        }
    }

    /// <summary>A regular expression that does not compile; ErrorCode is non-zero.</summary>
    public class RegexException : Exception
    {
        internal RegexException(string message, int errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }
}
