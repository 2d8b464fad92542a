/*
 * Stand-in for the absent LogReaderAPI.NET assembly (Rendario.Infra.LogReader), written from its
 * callers in the viewer. This file holds the message kinds, one log message, and the severity and
 * category tables that both message kinds share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Rendario.Infra.LogReader
{
    /// <summary>
    /// The two message kinds, each under two names. Application ("logging") messages are
    /// PercipioLogMessage/Logging and PercipioTaskLogMessage/Display; infra messages are
    /// InfraLogMessage/Log and PercipioTaskInfraLogMessage/Activity. An alias has the same value
    /// as its partner, so dictionaries keyed by either name see the same entries.
    /// </summary>
    public enum MessageType
    {
        PercipioLogMessage = 0,
        PercipioTaskLogMessage = 1,
        InfraLogMessage = 2,
        PercipioTaskInfraLogMessage = 3,
        Logging = PercipioLogMessage,
        Display = PercipioTaskLogMessage,
        Log = InfraLogMessage,
        Activity = PercipioTaskInfraLogMessage,
    }

    /// <summary>
    /// One record of a log file, or the placeholder that GetMessage returns for an index outside
    /// the view (IsNull set, MessageID 0, DateTime.MinValue, empty strings, zero numbers).
    /// </summary>
    public class LogMessage
    {
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        internal static readonly LogMessage Null = new LogMessage();

        private LogMessage()
        {
            Originator = string.Empty;
            Message = string.Empty;
            LogFileName = string.Empty;
            DateTime = DateTime.MinValue;
            IsNull = true;
        }

        internal LogMessage(ulong messageId, DateTime dateTime, MessageType messageType, uint severity,
            uint categoryMask, string originator, uint processId, uint threadId, string message, string logFileName)
        {
            MessageID = messageId;
            DateTime = dateTime;
            MessageType = messageType;
            Severity = severity;
            CategoryMask = categoryMask;
            Originator = originator;
            ProcessID = processId;
            ThreadID = threadId;
            Message = message;
            LogFileName = logFileName;
        }

        public DateTime DateTime { get; private set; }

        public string LogDate
        {
            get { return IsNull ? string.Empty : DateTime.ToString(DateFormat, CultureInfo.InvariantCulture); }
        }

        /// <summary>One of the severity ids 8, 4, 2, 1 (Fatal, Error, Warning, Informational).</summary>
        public uint Severity { get; private set; }

        public string Originator { get; private set; }

        /// <summary>Full text; a line break in it is "\r\n".</summary>
        public string Message { get; private set; }

        public uint ProcessID { get; private set; }

        public uint ThreadID { get; private set; }

        /// <summary>The name of the file the message came from, without its folder.</summary>
        public string LogFileName { get; private set; }

        /// <summary>The names of the message's category bits, joined by ", ".</summary>
        public string Category
        {
            get { return CategoryTables.Describe(CategoryMask); }
        }

        public MessageType MessageType { get; private set; }

        /// <summary>Unique among the open files, stable across refreshes, never 0 for a real message.</summary>
        public ulong MessageID { get; private set; }

        public bool IsNull { get; private set; }

        internal uint CategoryMask { get; private set; }

        internal bool IsInfra
        {
            get { return MessageType == MessageType.InfraLogMessage || MessageType == MessageType.PercipioTaskInfraLogMessage; }
        }

        /// <summary>
        /// Highlight test: the filter side of the message's kind decides; a missing side or filter
        /// means no match.
        /// </summary>
        public bool TestFilter(LogFilter f)
        {
            if (f == null || IsNull)
            {
                return false;
            }

            FilterExpression expression = IsInfra ? f.InfrastructureMsgFilter : f.ApplicationMsgFilter;
            return expression != null && expression.Evaluate(this);
        }
    }

    public class ApplicationLogMessage : LogMessage
    {
        internal ApplicationLogMessage(ulong messageId, DateTime dateTime, MessageType messageType, uint severity,
            uint categoryMask, string originator, uint processId, uint threadId, string message, string logFileName)
            : base(messageId, dateTime, messageType, severity, categoryMask, originator, processId, threadId, message, logFileName)
        {
        }

        /// <summary>Element [0] is "All" with the all-categories mask; then one entry per bit.</summary>
        public static KeyValuePair<uint, string>[] GetCategories()
        {
            return CategoryTables.Categories();
        }

        /// <summary>Fatal, Error, Warning, Informational (8, 4, 2, 1).</summary>
        public static KeyValuePair<uint, string>[] GetSeverities()
        {
            return CategoryTables.Severities();
        }
    }

    public class InfraLogMessage : LogMessage
    {
        internal InfraLogMessage(ulong messageId, DateTime dateTime, MessageType messageType, uint severity,
            uint categoryMask, string originator, uint processId, uint threadId, string message, string logFileName)
            : base(messageId, dateTime, messageType, severity, categoryMask, originator, processId, threadId, message, logFileName)
        {
        }

        /// <summary>Infra messages use the same category bits as application messages.</summary>
        public static KeyValuePair<uint, string>[] GetCategories()
        {
            return CategoryTables.Categories();
        }

        /// <summary>Infra messages use the same severities as application messages.</summary>
        public static KeyValuePair<uint, string>[] GetSeverities()
        {
            return CategoryTables.Severities();
        }
    }

    /// <summary>
    /// The bit values follow the viewer's CAT_* table. Bits 20-22 (end user, service,
    /// manufacturing) lie outside CAT_ALL (0xFF0FFFFF) and are left out.
    /// </summary>
    internal static class CategoryTables
    {
        internal const uint AllCategories = 0xFF0FFFFFu;

        private static readonly KeyValuePair<uint, string>[] categories =
        {
            new KeyValuePair<uint, string>(AllCategories, "All"),
            new KeyValuePair<uint, string>(1u, "State change"),
            new KeyValuePair<uint, string>(2u, "Parameter"),
            new KeyValuePair<uint, string>(4u, "Method invocation"),
            new KeyValuePair<uint, string>(8u, "Method parameter"),
            new KeyValuePair<uint, string>(16u, "Synchronization"),
            new KeyValuePair<uint, string>(32u, "Notification"),
            new KeyValuePair<uint, string>(64u, "Internal parameter"),
            new KeyValuePair<uint, string>(128u, "Startup"),
            new KeyValuePair<uint, string>(256u, "Configuration"),
            new KeyValuePair<uint, string>(512u, "Communication"),
            new KeyValuePair<uint, string>(1024u, "Hardware"),
            new KeyValuePair<uint, string>(2048u, "Process"),
            new KeyValuePair<uint, string>(4096u, "Internal error"),
            new KeyValuePair<uint, string>(8192u, "Decision point"),
            new KeyValuePair<uint, string>(1u << 24, "Develop 1"),
            new KeyValuePair<uint, string>(1u << 25, "Develop 2"),
            new KeyValuePair<uint, string>(1u << 26, "Develop 3"),
            new KeyValuePair<uint, string>(1u << 27, "Develop 4"),
            new KeyValuePair<uint, string>(1u << 28, "Develop 5"),
            new KeyValuePair<uint, string>(1u << 29, "Develop 6"),
            new KeyValuePair<uint, string>(1u << 30, "Develop 7"),
            new KeyValuePair<uint, string>(1u << 31, "Develop 8"),
        };

        private static readonly KeyValuePair<uint, string>[] severities =
        {
            new KeyValuePair<uint, string>(8u, "Fatal"),
            new KeyValuePair<uint, string>(4u, "Error"),
            new KeyValuePair<uint, string>(2u, "Warning"),
            new KeyValuePair<uint, string>(1u, "Informational"),
        };

        internal static KeyValuePair<uint, string>[] Categories()
        {
            return (KeyValuePair<uint, string>[])categories.Clone();
        }

        internal static KeyValuePair<uint, string>[] Severities()
        {
            return (KeyValuePair<uint, string>[])severities.Clone();
        }

        internal static bool IsSeverity(uint value)
        {
            return value == 1u || value == 2u || value == 4u || value == 8u;
        }

        /// <summary>Names of the set bits; a bit without a name shows as its hex value.</summary>
        internal static string Describe(uint mask)
        {
            var text = new StringBuilder();
            for (int bit = 0; bit < 32; bit++)
            {
                uint value = 1u << bit;
                if ((mask & value) == 0)
                {
                    continue;
                }

                string name = null;
                for (int i = 1; i < categories.Length; i++)
                {
                    if (categories[i].Key == value)
                    {
                        name = categories[i].Value;
                        break;
                    }
                }

                if (text.Length > 0)
                {
                    text.Append(", ");
                }
                text.Append(name ?? "0x" + value.ToString("X8", CultureInfo.InvariantCulture));
            }

            return text.ToString();
        }
    }
}
