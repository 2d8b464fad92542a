/*
 * Defines the column kinds of the log list view, an observable list of column headers that writes
 * and reads itself as XML, and the header objects the view binds to. Headers made with the
 * column-type constructors take their Order from one static counter shared by all headers. The
 * parameterless constructor leaves Order at zero, and XML loading sets it from the saved data.
 * SetDefaultColumnHeader builds the standard layout. ReadXml and LoadColumnHeader add to whatever
 * the list already holds.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace Rendario.Infra.LogViewer.Classes
{
    /// The LogHeaderColumnType enum type describes of the column in the list view.
    /// Extension information are grouped together. 
    public enum LogHeaderColumnType
    {
        // LogMessage's properties
        None = 0,
        /// <summary>
        /// The members after None get implicit values in declaration order, so inserting one
        /// renumbers the rest. XmlSerializer writes enum members by name, so renaming one stops
        /// saved column layouts from loading.
        /// </summary>
        Bookmark,
        IndexEx,

        // LogMessage's properties. These properties is independent of extension.
        LogEntry,
        MessageLevel,  
        MessageType,
        ExtenedMessageType,  
        LogDate, 
        ApplicationName,        
        SystemHost,                
        ProcessID,
        ThreadID,      
        LogFileName,
        Message,
        Originator,

        // Infra related properties
        Group,
        ModuleId,
        ExceptionType,
        GlobalLogId,
        MessageTypeEx,
        MsgCode,

        // Combined logging and Infrastructure properties 
        Severity, 
        SeverityIcon, 
        Category,

        LogKeyForExtensions, 
    };

    /// <summary>
    /// Being an ObservableCollection, every Clear and Add here raises collection-change
    /// notifications for bound views. IXmlSerializable lets the list write its items as a single
    /// LogHeader array inside its own element.
    /// </summary>
    [Serializable]
    public class LogHeaderList : ObservableCollection<LogHeader>, IXmlSerializable
    {
        /// <summary>
        /// Clearing first means repeated calls replace the columns rather than duplicate them.
        /// Every new header still advances the shared counter, so in a fresh process a first call
        /// gives Orders 1 to 12 and a second call gives 13 to 24.
        /// </summary>
        public void SetDefaultColumnHeader()
        {
            Clear();

            // The Bookmark column has an empty display name and binds to IsBookmarked. The last
            // three headers in this list start hidden.
            Add(new LogHeader(LogHeaderColumnType.Bookmark, "Bookmark", string.Empty, "IsBookmarked", 25));
            Add(new LogHeader(LogHeaderColumnType.IndexEx, "IndexEx", "#", "IndexEx", 50));
            Add(new LogHeader(LogHeaderColumnType.Severity, "Severity", "Severity", "Severity", 25));
            Add(new LogHeader(LogHeaderColumnType.SeverityIcon, "SeverityIcon", "SeverityIcon", "SeverityIcon", 25));            
            Add(new LogHeader(LogHeaderColumnType.LogDate, "LogDate", "Time", "LogDate", 170));
            // This shorter constructor uses the one name as the name, the display name and the
            // binding path.
            Add(new LogHeader(LogHeaderColumnType.Originator, "Originator", 100));
            Add(new LogHeader(LogHeaderColumnType.Message, "Message", 500));
            Add(new LogHeader(LogHeaderColumnType.ProcessID, "ProcessID", 65));
            Add(new LogHeader(LogHeaderColumnType.ThreadID, "ThreadID", 65));
            Add(new LogHeader(LogHeaderColumnType.Category, "Category", 200, false));            
            Add(new LogHeader(LogHeaderColumnType.LogFileName, "LogFileName", "File", "LogFileName", 150, false));
            Add(new LogHeader(LogHeaderColumnType.MessageType, "MessageType", "Type", "MessageType", 100, false));
        }

        /// <summary>
        /// Appends without clearing and adds the same header objects, not copies, so a change to a
        /// header shows in both lists.
        /// </summary>
        public void LoadColumnHeader(LogHeaderList loadedHeader)
        {
            for(int i = 0; i < loadedHeader.Count; i++)
            {
                Add(loadedHeader[i]);             
            }
        }

        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// The XmlSerializer writes a snapshot array inside the element the caller has already
        /// opened for this list.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer ser = new XmlSerializer(typeof(LogHeader[]));
            
            LogHeader[] headerToSave = this.ToArray();                        
            ser.Serialize(writer, headerToSave);
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer ser = new XmlSerializer(typeof(LogHeader[]));

            // Steps past this list's own start element so the serializer sees the array element.
            // ReadEndElement then consumes the list's end tag. Items are appended to any already
            // present.
            reader.Read();
            LogHeader[] loadedHeader = (ser.Deserialize(reader) as LogHeader[]);

            // A null result from the serializer adds nothing instead of throwing.
            foreach (LogHeader t in loadedHeader ?? new LogHeader[0])
            {
                Add(t);
            }
            reader.ReadEndElement();
        }

        #endregion
    }

    [Serializable]
    [XmlType]
    public class LogHeader : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Creates a <see cref="LogHeader"/> object.
        /// </summary>
        /// <param name="columnType">The type of this log header.</param>
        /// <param name="columnName">The name of this log header.</param>
        /// <param name="columnWidth">The width of the column of this log header.</param>
        /// <param name="isVisible">Indicates the visibility of this log header.</param>
        public LogHeader(LogHeaderColumnType columnType, string columnName, uint columnWidth = 75, bool isVisible = true)
        {
            this.columnType = columnType;
            this.name = columnName;
            this.displayName = columnName;
            this.bindName = columnName;
            
            this.width = columnWidth;
            this.order = GetNextColumnOrder();
            this.isVisible = isVisible;
        }

        /// <summary>
        /// Creates a <see cref="LogHeader"/> object.
        /// </summary>
        /// <param name="columnType">The type of this log header.</param>
        /// <param name="columnName">The name of this log header.</param>
        /// <param name="columnDisplayName">The display name of this log header.</param>
        /// <param name="columnBindName">The binding name of this log header.</param>
        /// <param name="columnWidth">The width of the column of this log header.</param>
        /// <param name="isVisible">Indicates the visibility of this log header.</param>
        public LogHeader(LogHeaderColumnType columnType, string columnName, string columnDisplayName, string columnBindName, uint columnWidth = 75, bool isVisible = true)
        {
            this.columnType = columnType;
            this.name = columnName;
            this.displayName = columnDisplayName;
            this.bindName = columnBindName;
            
            this.width = columnWidth;
            this.order = GetNextColumnOrder();
            this.isVisible = isVisible;
        }

        /// <summary>
        /// The XmlSerializer needs this constructor to create headers while loading. It does not
        /// advance the order counter, so Order stays 0 unless the XML sets it.
        /// </summary>
        public LogHeader()
        {
            this.columnType = LogHeaderColumnType.IndexEx;
            this.name = String.Empty;
            this.displayName = String.Empty;
            this.bindName = String.Empty;
            this.width = 75;
            this.isVisible = true;
        }

        /// <summary>
        /// Pre-increment means the first header created in a process gets Order 1. The counter is
        /// never reset.
        /// </summary>
        private uint GetNextColumnOrder()
        {
            return ++LogHeader.nextColumnOrder;
        }

        /// <summary>
        /// Only Width, IsVisible, IsInvisible and IsSearchable raise PropertyChanged. Changes to
        /// ColumnType, Name, DisplayName, BindName and Order are not announced to bindings.
        /// </summary>
        public LogHeaderColumnType ColumnType
        {
            get { return this.columnType; }
            set { this.columnType = value; }
        }

        public String Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public String DisplayName
        {
            get { return this.displayName; }
            set { this.displayName = value; }
        }

        public String BindName
        {
            get { return this.bindName; }
            set { this.bindName = value; }
        }

        public uint Width
        {
            get { return this.width; }
            set 
            { 
                this.width = value;

                OnPropertyChanged("Width");
            }
        }

        /// <summary>
        /// Order is saved to and loaded from XML, but the counter is not. After loading headers
        /// saved with Orders 1 to 12, the next header made with a column-type constructor also gets
        /// Order 1.
        /// </summary>
        public uint Order
        {
            get { return this.order; }
            set { this.order = value; }
        }

        /// <summary>
        /// Both names are raised because IsInvisible is derived from the same field.
        /// </summary>
        public Boolean IsVisible
        {
            get { return this.isVisible; }
            set 
            { 
                this.isVisible = value;

                // Update other bindings
                OnPropertyChanged("IsVisible");
                OnPropertyChanged("IsInvisible");
            }
        }

        /// <summary>
        /// Marked XmlIgnore because it is only the inverse of IsVisible, which is the value that
        /// gets saved.
        /// </summary>
        [XmlIgnore]
        public Boolean IsInvisible
        {
            get { return !this.isVisible; }
            set
            {
                this.isVisible = !value;

                OnPropertyChanged("IsVisible");
                OnPropertyChanged("IsInvisible");
            }
        }

        /// <summary>
        /// Not saved, so after loading from XML it is false until set.
        /// </summary>
        [XmlIgnore]
        public Boolean IsSearchable
        {
            get { return this.isSearchable; }
            set 
            { 
                this.isSearchable = value;            
                OnPropertyChanged("IsSearchable");
            }
        }

        /// <summary>
        /// Returns the same field as DisplayName. Because DisplayName's setter raises no event,
        /// bindings to this property do not refresh when it changes.
        /// </summary>
        [XmlIgnore]
        public String GridViewDisplayName
        {
            get
            {
                return this.displayName;
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        LogHeaderColumnType columnType;
        String name;
        String displayName;
        String bindName;
        uint width;
        uint order;
        Boolean isVisible;
        Boolean isSearchable;

        /// <summary>
        /// Static, so every LogHeader in the process shares it and neither serializer stores it.
        /// </summary>
        [NonSerialized]
        static uint nextColumnOrder;
    };
}
