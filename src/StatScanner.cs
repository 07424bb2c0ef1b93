using System;
using System.Collections.Generic;
using NGScannerCommunication;
using NGSolutionGlobals;

namespace NGStatistics
{
    /// <summary>
    /// The statistics of one scanner, read live through its Scanner or opened from Filename.
    /// </summary>
    public class StatScanner
    {
        public Scanner Scanner { get; set; }
        public ScannerPlugin Plugin { get { return plugin; } set { plugin = value; } }
        private ScannerPlugin plugin = new ScannerPlugin();
        public bool HasScale { get; set; }
        public string AttribString { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Notes { get; set; }
        public string Filename { get; set; }
        // Only a scanner that is reached through RSMControl is live; one opened from a file has none.
        public bool IsConnectedScanner { get { return Scanner != null; } }
        public Dictionary<string, StatItem> Statistics { get { return statistics; } }
        private Dictionary<string, StatItem> statistics = new Dictionary<string, StatItem>();
        public Dictionary<string, StatItem> StatisticsUnknown { get { return statisticsUnknown; } }
        private Dictionary<string, StatItem> statisticsUnknown = new Dictionary<string, StatItem>();
        public Dictionary<string, StatGroup> StatisticsGroups { get { return statisticsGroups; } }
        private Dictionary<string, StatGroup> statisticsGroups = new Dictionary<string, StatGroup>();
    }
    /// <summary>
    /// One statistic of a scanner with its current value.
    /// </summary>
    public class StatItem
    {
        public StatItem(string ID, string Name, GlobalEnumerations.StatDataTypes DataType, string Unit, string Description, string GroupID)
        {
            this.ID = ID;
            this.Name = Name;
            this.DataType = DataType;
            this.Unit = Unit;
            this.Description = Description;
            this.GroupID = GroupID;
        }
        public string ID { get; private set; }
        public string Name { get; private set; }
        public GlobalEnumerations.StatDataTypes DataType { get; private set; }
        public string Unit { get; private set; }
        public string Description { get; private set; }
        public string GroupID { get; private set; }
        public Dictionary<string, string> Values { get { return values; } set { values = value; } }
        private Dictionary<string, string> values = new Dictionary<string, string>();
        public string CurrentValue { get; private set; }
        public bool IsChanged { get; private set; }
        public void SetCurrentValue(string Value, bool trackChange)
        {
            // Only a tracked update marks a change, and only when the value differs from the one held.
            IsChanged = trackChange && Value != CurrentValue;
            CurrentValue = Value;
        }
    }
    /// <summary>
    /// A group of statistics, offered for reset when IsResettable is Visible.
    /// </summary>
    public class StatGroup
    {
        public StatGroup(string ID, string Name, string Description)
        {
            this.ID = ID;
            this.Name = Name;
            this.Description = Description;
        }
        public string ID { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public System.Windows.Visibility IsResettable { get { return isResettable; } set { isResettable = value; } }
        private System.Windows.Visibility isResettable = System.Windows.Visibility.Collapsed;
    }
}
