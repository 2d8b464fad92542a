/*
 * Stand-in for the absent LogReaderAPI.NET assembly (Rendario.Infra.LogReader), written from its
 * callers in the viewer. LogFile holds the records of one log file, read from its text format:
 *
 *   UTF-8 (a BOM is skipped), one message per line ending in "\n" or "\r\n", eight fields
 *   separated by TAB:
 *     yyyy-MM-dd HH:mm:ss.fff  type  severity  categories  originator  pid  tid  message
 *   type        a MessageType name (PercipioLogMessage, Logging, InfraLogMessage, Log, ...)
 *   severity    1, 2, 4 or 8 (Informational, Warning, Error, Fatal)
 *   categories  decimal mask of the category bits (see GetCategories)
 *   pid, tid    decimal
 *   message     the rest of the line; "\n" stands for a line break (read as "\r\n", which is what
 *               the viewer splits on), "\t" for a TAB, "\\" for a backslash, "\r" for a carriage
 *               return ("\r\n" is one line break); any other backslash is kept as it is.
 *   The time is local wall time. A NUL byte ends the data (files may be pre-allocated with
 *   zeroes); an unfinished last line waits for the next refresh; blank and malformed lines are
 *   skipped.
 *
 * A file is read whole on Open and followed on every Refresh: new complete lines are parsed; if
 * the file got shorter than what was read, or its first bytes changed, it is read again from the
 * start. All members lock the reader's one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Rendario.Infra.LogReader
{
    public class LogFile
    {
        private const int HeadSize = 64;
        private const int ChunkSize = 64 * 1024;

        private static readonly Dictionary<string, MessageType> TypeNames =
            Enum.GetNames(typeof(MessageType)).ToDictionary(name => name, name => (MessageType)Enum.Parse(typeof(MessageType), name));

        private readonly object sync;
        private readonly string logFileName;
        private readonly ulong idBase;

        // Sorted by time, and by line within the same time.
        private readonly List<LogMessage> records = new List<LogMessage>();
        private readonly Dictionary<MessageType, HashSet<string>> originators = new Dictionary<MessageType, HashSet<string>>();
        private readonly Dictionary<MessageType, HashSet<Tuple<uint, uint>>> processThreads = new Dictionary<MessageType, HashSet<Tuple<uint, uint>>>();
        private bool hasInfra;

        private long readPosition;
        private long lineCount;
        private byte[] head = new byte[0];

        private LogFilter filter;
        private readonly List<LogMessage> passing = new List<LogMessage>();
        private bool passingStale = true;

        private List<Tuple<DateTime, DateTime>> intervals;
        private bool intervalsSplit;
        private TimeSpan intervalsGranularity;

        internal LogFile(string path, object sync)
        {
            FileName = path;
            this.sync = sync;
            logFileName = Path.GetFileName(path);
            idBase = (ulong)PathHash(path) << 32;
        }

        /// <summary>The path exactly as given to LogFileReader.Open.</summary>
        public string FileName { get; private set; }

        /// <summary>All records read so far, whatever the filter.</summary>
        public int NumOfMessages
        {
            get
            {
                lock (sync)
                {
                    return records.Count;
                }
            }
        }

        /// <summary>The earliest message time; DateTime.MinValue for an empty file.</summary>
        public DateTime MinDateTime
        {
            get
            {
                lock (sync)
                {
                    return records.Count == 0 ? DateTime.MinValue : records[0].DateTime;
                }
            }
        }

        /// <summary>The latest message time; DateTime.MinValue for an empty file.</summary>
        public DateTime MaxDateTime
        {
            get
            {
                lock (sync)
                {
                    return records.Count == 0 ? DateTime.MinValue : records[records.Count - 1].DateTime;
                }
            }
        }

        public bool HasInfraLoggingMessages
        {
            get
            {
                lock (sync)
                {
                    return hasInfra;
                }
            }
        }

        /// <summary>Fresh copies of the distinct originators of each message kind present.</summary>
        public Dictionary<MessageType, HashSet<string>> GetOriginatorsUniqueValues()
        {
            lock (sync)
            {
                return originators.ToDictionary(pair => pair.Key, pair => new HashSet<string>(pair.Value));
            }
        }

        /// <summary>Fresh copies of the distinct (pid, tid) pairs of each message kind present.</summary>
        public Dictionary<MessageType, HashSet<Tuple<uint, uint>>> GetProcessThreadIDs()
        {
            lock (sync)
            {
                return processThreads.ToDictionary(pair => pair.Key, pair => new HashSet<Tuple<uint, uint>>(pair.Value));
            }
        }

        /// <summary>
        /// Without splitFiles, one interval from the first to the last message. With it, a new
        /// interval starts wherever two consecutive times are more than granularity apart
        /// (granularity &lt;= 0 never splits). Empty for an empty file.
        /// </summary>
        public List<Tuple<DateTime, DateTime>> GetMessageTimeIntervals(bool splitFiles, TimeSpan granularity)
        {
            lock (sync)
            {
                if (intervals == null || intervalsSplit != splitFiles || intervalsGranularity != granularity)
                {
                    intervals = ComputeIntervals(splitFiles, granularity);
                    intervalsSplit = splitFiles;
                    intervalsGranularity = granularity;
                }

                return new List<Tuple<DateTime, DateTime>>(intervals);
            }
        }

        /// <summary>Takes a deep copy of the filter; the view changes at the next Refresh.</summary>
        public void SetFilter(LogFilter filter)
        {
            lock (sync)
            {
                ApplyFilter(filter);
            }
        }

        /// <summary>Raised by every filter change, so that the reader rebuilds its view.</summary>
        internal bool FilterChanged { get; set; }

        /// <summary>Caller holds the lock.</summary>
        internal void ApplyFilter(LogFilter newFilter)
        {
            filter = newFilter?.Snapshot();
            passingStale = true;
            FilterChanged = true;
        }

        /// <summary>The records that pass this file's filter, in time order. Caller holds the lock.</summary>
        internal List<LogMessage> Passing()
        {
            if (passingStale)
            {
                passing.Clear();
                passing.AddRange(records.Where(Passes));
                passingStale = false;
            }

            return passing;
        }

        /// <summary>
        /// Reads what was appended since the last call, or the whole file again if it was
        /// rewritten. Returns true if the records changed; addedPassing tells whether a newly
        /// read record passes the filter. Caller holds the lock (or owns the file alone).
        /// </summary>
        internal bool ReadNew(out bool addedPassing)
        {
            addedPassing = false;
            using (var stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                bool reset = stream.Length < readPosition || !HeadUnchanged(stream);
                if (reset)
                {
                    Clear();
                }

                stream.Position = readPosition;
                List<LogMessage> added = ReadCompleteLines(stream);
                RememberHead(stream);

                foreach (LogMessage message in added)
                {
                    bool passes = Passes(message);
                    Add(message, passes);
                    addedPassing |= passes;
                }

                if (added.Count > 0)
                {
                    intervals = null;
                }

                return reset || added.Count > 0;
            }
        }

        private bool Passes(LogMessage message)
        {
            return filter == null || filter.Passes(message);
        }

        private void Clear()
        {
            records.Clear();
            originators.Clear();
            processThreads.Clear();
            hasInfra = false;
            readPosition = 0;
            lineCount = 0;
            head = new byte[0];
            passingStale = true;
            intervals = null;
        }

        private void Add(LogMessage message, bool passes)
        {
            int count = records.Count;
            if (count == 0 || records[count - 1].DateTime <= message.DateTime)
            {
                records.Add(message);
                if (!passingStale && passes)
                {
                    passing.Add(message);
                }
            }
            else
            {
                // Out of order: insert after the last record with the same or an earlier time.
                int low = 0;
                int high = count;
                while (low < high)
                {
                    int middle = (low + high) / 2;
                    if (records[middle].DateTime <= message.DateTime)
                    {
                        low = middle + 1;
                    }
                    else
                    {
                        high = middle;
                    }
                }
                records.Insert(low, message);
                passingStale = true;
            }

            MessageType kind = message.MessageType;
            HashSet<string> names;
            if (!originators.TryGetValue(kind, out names))
            {
                originators[kind] = names = new HashSet<string>();
            }
            names.Add(message.Originator);

            HashSet<Tuple<uint, uint>> pairs;
            if (!processThreads.TryGetValue(kind, out pairs))
            {
                processThreads[kind] = pairs = new HashSet<Tuple<uint, uint>>();
            }
            pairs.Add(Tuple.Create(message.ProcessID, message.ThreadID));

            hasInfra |= message.IsInfra;
        }

        /// <summary>Parses the complete lines from the stream position up to the end or a NUL byte.</summary>
        private List<LogMessage> ReadCompleteLines(Stream stream)
        {
            var added = new List<LogMessage>();
            var buffer = new byte[ChunkSize];
            var carry = new MemoryStream();
            long chunkStart = readPosition;
            int read;
            bool endOfData = false;

            while (!endOfData && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                int limit = Array.IndexOf(buffer, (byte)0, 0, read);
                if (limit >= 0)
                {
                    endOfData = true;
                }
                else
                {
                    limit = read;
                }

                int start = 0;
                while (start < limit)
                {
                    int newline = Array.IndexOf(buffer, (byte)'\n', start, limit - start);
                    if (newline < 0)
                    {
                        carry.Write(buffer, start, limit - start);
                        break;
                    }

                    string line;
                    if (carry.Length > 0)
                    {
                        carry.Write(buffer, start, newline - start);
                        line = Encoding.UTF8.GetString(carry.GetBuffer(), 0, (int)carry.Length);
                        carry.SetLength(0);
                    }
                    else
                    {
                        line = Encoding.UTF8.GetString(buffer, start, newline - start);
                    }

                    LogMessage message = ParseLine(line, lineCount);
                    if (message != null)
                    {
                        added.Add(message);
                    }

                    lineCount++;
                    readPosition = chunkStart + newline + 1;
                    start = newline + 1;
                }

                chunkStart += read;
            }

            return added;
        }

        private bool HeadUnchanged(Stream stream)
        {
            if (head.Length == 0)
            {
                return true;
            }

            stream.Position = 0;
            byte[] current = ReadBytes(stream, head.Length);
            return current.AsSpan().SequenceEqual(head);
        }

        private void RememberHead(Stream stream)
        {
            if (head.Length < HeadSize && readPosition > head.Length)
            {
                stream.Position = 0;
                head = ReadBytes(stream, (int)Math.Min(HeadSize, readPosition));
            }
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            int total = 0;
            int read;
            while (total < count && (read = stream.Read(bytes, total, count - total)) > 0)
            {
                total += read;
            }

            return total == count ? bytes : bytes.AsSpan(0, total).ToArray();
        }

        /// <summary>One line of the format above, or null if it is blank or malformed.</summary>
        private LogMessage ParseLine(string line, long lineIndex)
        {
            if (line.Length > 0 && line[0] == '\uFEFF')
            {
                line = line.Substring(1);
            }
            if (line.Length > 0 && line[line.Length - 1] == '\r')
            {
                line = line.Substring(0, line.Length - 1);
            }

            string[] fields = line.Split('\t', 8);
            if (fields.Length != 8)
            {
                return null;
            }

            DateTime time;
            MessageType kind;
            uint severity, categories, pid, tid;
            if (!DateTime.TryParseExact(fields[0], LogMessage.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out time)
                || !TypeNames.TryGetValue(fields[1], out kind)
                || !TryParseNumber(fields[2], out severity) || !CategoryTables.IsSeverity(severity)
                || !TryParseNumber(fields[3], out categories)
                || !TryParseNumber(fields[5], out pid)
                || !TryParseNumber(fields[6], out tid))
            {
                return null;
            }

            ulong id = idBase | ((ulong)(lineIndex + 1) & 0xFFFFFFFFul);
            string text = Unescape(fields[7]);
            if (kind == MessageType.InfraLogMessage || kind == MessageType.PercipioTaskInfraLogMessage)
            {
                return new InfraLogMessage(id, time, kind, severity, categories, fields[4], pid, tid, text, logFileName);
            }

            return new ApplicationLogMessage(id, time, kind, severity, categories, fields[4], pid, tid, text, logFileName);
        }

        private static bool TryParseNumber(string text, out uint value)
        {
            return uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0)
            {
                return text;
            }

            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                char next = i + 1 < text.Length ? text[i + 1] : '\0';
                if (c != '\\' || (next != 'n' && next != 't' && next != 'r' && next != '\\'))
                {
                    result.Append(c);
                    continue;
                }

                i++;
                if (next == 'n')
                {
                    result.Append("\r\n");
                }
                else if (next == 't')
                {
                    result.Append('\t');
                }
                else if (next == '\\')
                {
                    result.Append('\\');
                }
                else if (string.CompareOrdinal(text, i + 1, "\\n", 0, 2) == 0)
                {
                    // "\r\n" is one line break.
                    result.Append("\r\n");
                    i += 2;
                }
                else
                {
                    result.Append('\r');
                }
            }

            return result.ToString();
        }

        private List<Tuple<DateTime, DateTime>> ComputeIntervals(bool splitFiles, TimeSpan granularity)
        {
            var result = new List<Tuple<DateTime, DateTime>>();
            if (records.Count == 0)
            {
                return result;
            }

            DateTime first = records[0].DateTime;
            DateTime last = records[records.Count - 1].DateTime;
            if (!splitFiles || granularity <= TimeSpan.Zero)
            {
                result.Add(Tuple.Create(first, last));
                return result;
            }

            DateTime start = first;
            DateTime previous = first;
            foreach (LogMessage record in records)
            {
                if (record.DateTime - previous > granularity)
                {
                    result.Add(Tuple.Create(start, previous));
                    start = record.DateTime;
                }
                previous = record.DateTime;
            }
            result.Add(Tuple.Create(start, previous));
            return result;
        }

        /// <summary>FNV-1a of the full path, so a MessageID stays the same across runs.</summary>
        private static uint PathHash(string path)
        {
            string key;
            try
            {
                key = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                key = path;
            }
            if (OperatingSystem.IsWindows())
            {
                key = key.ToUpperInvariant();
            }

            uint hash = 2166136261u;
            foreach (char c in key)
            {
                hash = (hash ^ c) * 16777619u;
            }

            return hash;
        }
    }
}
