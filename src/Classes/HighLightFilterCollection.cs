namespace Rendario.Infra.LogViewer.Classes
{
    using Rendario.Infra.LogReader;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System;

    public class HighLightFilterCollection : ObservableCollection<HighLightFilter>
    {
        public HighLightFilterCollection(Style basedOnStyle)
        {
            this.baseStyle = basedOnStyle;
            this.noActiveFilters = true;

            this.UpdateActiveFilters();
        }

        public HighLightFilterCollection(IEnumerable<HighLightFilter> collection, Style basedOnStyle) : base(collection)
        {
            this.baseStyle = basedOnStyle;
            this.noActiveFilters = true;

            this.UpdateActiveFilters();
        }

        public HighLightFilterCollection(List<HighLightFilter> list, Style basedOnStyle) : base(list)
        {
            this.baseStyle = basedOnStyle;
            this.noActiveFilters = true;

            this.UpdateActiveFilters();
        }

        /// <summary>
        /// Tests a LogMesssage object against the filters in this <see cref="HighLightFilterCollection"/>.
        /// </summary>
        /// <param name="message">the log message.</param>
        /// <returns>The matching style, or null if there is no matching filter.</returns>
        public Style TestFilters(LogMessage message)
        {
            if (this.noActiveFilters || message == null || message.IsNull)
            {
                return null;
            }

            Tuple<Style, LogFilter> matching = this.activeFilters.FirstOrDefault( item => message.TestFilter(item.Item2));

            if (matching != null)
            {
                return matching.Item1;
            }
            return null;
        }

        /// <summary>
        /// Indicates whether there are available active filters in this collection.
        /// </summary>
        public bool HasActiveFilters
        {
            get
            {
                return !this.noActiveFilters;
            }
        }

        /// <summary>
        /// Updates the active filter list based on the current filter items.
        /// </summary>
        public void UpdateActiveFilters()
        {
            this.activeFilters = this.Where(item => item.IsValid).Select(
                item => new Tuple<Style, LogFilter>(item.CreateStyle(this.baseStyle), item.LogFilter)).ToList<Tuple<Style, LogFilter>>();

            this.noActiveFilters = this.activeFilters == null || this.activeFilters.Count == 0;
        }

        /// <summary>
        /// Serializes the given <see cref=" HighLightFilterCollection"/>
        /// </summary>
        public static string Serialize(HighLightFilterCollection collection)
        {
            if (collection.Count == 0)
            {
                return string.Empty;
            }

            // Copy all HighlightFilters into an array 
            HighLightFilter[] array = collection.ToArray<HighLightFilter>();

            MemoryStream ms = new MemoryStream(array.Length * 1024);
            BinaryFormatter formatter = new BinaryFormatter
            {
                AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Full,
                TypeFormat = System.Runtime.Serialization.Formatters.FormatterTypeStyle.TypesWhenNeeded,
                FilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full
            };

            formatter.Serialize(ms, array);

            // Work around for BufferedStream.Flush issue.
            ms.Position = 0;

            byte[] buffer = new byte[ms.Length];
            ms.Read(buffer, 0, buffer.Length);

            // Obtain the base64 string
            string ret = Convert.ToBase64String(buffer, Base64FormattingOptions.InsertLineBreaks);

            ms.Close();

            return ret;
        }

        /// <summary>
        /// Deserialize a string into <see cref=" HighLightFilter[]"/>
        /// </summary>
        /// <param name="base64">The base64 string to deserialize.</param>
        /// <returns>An array of HighLightFilter objects.</returns>
        public static HighLightFilter[] Deserialize(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64))
            {
                return new HighLightFilter[0];
            }

            byte[] buffer = Convert.FromBase64String(base64);

            MemoryStream ms = new MemoryStream(buffer);
            ms.Position = 0;

            BinaryFormatter formatter = new BinaryFormatter
            {
                AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Full,
                TypeFormat = System.Runtime.Serialization.Formatters.FormatterTypeStyle.TypesWhenNeeded,
                FilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low,
                Binder = new HighLightFilterBinder()
            };

            HighLightFilter[] ret = formatter.Deserialize(ms) as HighLightFilter[];

            ms.Close();

            return ret;
        }

        /// <summary>
        /// List of tuples of the background style and the corresponding log filter for all the active filters in this collection.
        /// </summary>
        private List<Tuple<Style, LogFilter>> activeFilters;

        /// <summary>
        /// Indicates if there's no available valid filter in this collection.
        /// </summary>
        private bool noActiveFilters;

        /// <summary>
        /// The base style used for comparison.
        /// </summary>
        private Style baseStyle;

        /// <summary>
        /// Lets Deserialize create only the types that Serialize writes: the filters of this program and
        /// of the reader, and the arrays, tuples and generic collections of them and of primitives.
        /// </summary>
        private sealed class HighLightFilterBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, true);
                if (!IsExpected(type))
                {
                    throw new SerializationException("Unexpected type in the highlight filters: " + type.FullName);
                }
                return type;
            }

            private static bool IsExpected(Type type)
            {
                if (type.IsArray)
                {
                    return IsExpected(type.GetElementType());
                }
                if (type.IsGenericType)
                {
                    return (type.Namespace == "System.Collections.Generic" || type.FullName.StartsWith("System.Tuple`"))
                        && type.GetGenericArguments().All(IsExpected);
                }
                return type.IsPrimitive || type == typeof(string)
                    || type.Assembly == typeof(HighLightFilter).Assembly || type.Assembly == typeof(LogFilter).Assembly;
            }
        }
    }
}
