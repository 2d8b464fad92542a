/*
 * Wraps one LogFile as a list row with a checked flag, a usage value and a filtered flag, each
 * raising PropertyChanged when set. LogManager listens for IsChecked to close or reopen the file.
 * The LogFile property itself can be swapped without an event unless NotifyChanged is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Rendario.Infra.LogReader;

namespace Rendario.Infra.LogViewer.Classes
{
    public class VirtualLogFile : INotifyPropertyChanged
    {
        private bool isFiltered;
        private double usage;
        private bool isChecked = true;
        private List<Tuple<DateTime, DateTime>> continousIntervals = new List<Tuple<DateTime, DateTime>>();

        private static readonly PropertyChangedEventArgs AllPropertiesChanged = new PropertyChangedEventArgs(string.Empty);
        
        public VirtualLogFile(LogFile logFile)
        {
            LogFile = logFile;
            Granularity = new TimeSpan();
        }

        public TimeSpan Granularity { get; set; }

        public bool SplitFiles { get; set; }

        public static bool IsWinXp
        {
            get
            {
                return Environment.OSVersion.Version.Major == 5;
            }
        }

        public List<Tuple<DateTime, DateTime>> ContinousIntervals
        {
            get
            {
                // Recomputes the intervals from the LogFile on every read, using SplitFiles and
                // Granularity; Granularity starts as a zero TimeSpan.
                continousIntervals = LogFile.GetMessageTimeIntervals(SplitFiles, Granularity);
                return continousIntervals;
            }
        }

        public void GetMessageTimes(bool getAll)
        {
        }

        public bool IsFiltered
        {
            get
            {
                return isFiltered;
            }
            set
            {
                isFiltered = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsFiltered"));
            }
        }

        public bool IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                // Raises the event on every set, even with an unchanged value, so setting true
                // again still makes LogManager call ActivateFile.
                isChecked = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));
            }
        }

        public double Usage
        {
            get
            {
                return usage;
            }
            set
            {
                usage = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Usage"));
            }
        }

        public LogFile LogFile { get; set; }

        public string Name => Path.GetFileName(LogFile.FileName);

        public DateTime FirstMessageTime => LogFile.MinDateTime;

        public DateTime LastMessageTime => LogFile.MaxDateTime;

        public int NumOfMessages => LogFile.NumOfMessages;

        public bool IsOnline => ActiveLogFiles.GetActiveFiles().Contains(LogFile.FileName);

        public void NotifyChanged()
        {
            // Reuses one cached event-args instance; its empty name refreshes LogFile and the values read from it.
            OnPropertyChanged(AllPropertiesChanged);
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
