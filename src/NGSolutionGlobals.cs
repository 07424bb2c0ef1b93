using System.Collections.Generic;

namespace NGSolutionGlobals
{
    public class GlobalEnumerations
    {
        public enum StatDataTypes
        {
            STAT_DATATYPE_COUNTER,
            STAT_DATATYPE_COUNTEREX,
            STAT_DATATYPE_TIMER,
            STAT_DATATYPE_ENUM,
            STAT_DATATYPE_WARNING,
            STAT_DATATYPE_WARNING_INVERTED,
            STAT_DATATYPE_TEXT
        }
        public enum NGScannerCapabilities
        {
            MODULE
        }
        public enum ScannerObjectStates
        {
            STATE_NO_ERROR,
            STATE_INVALID
        }
    }
    /// <summary>
    /// One named setting of a capability, for example EXCEPTION-ATTRIB-LIST.
    /// </summary>
    public class Attribute
    {
        public string ID { get; set; }
        public string Value { get; set; }
    }
    /// <summary>
    /// A capability of a scanner module, such as rsm-statistics, with its attributes.
    /// </summary>
    public class Capability
    {
        public string ID { get; set; }
        public List<object> Attributes { get { return attributes; } }
        private List<object> attributes = new List<object>();
    }
    /// <summary>
    /// The capabilities that a plugin declares under one heading.
    /// </summary>
    public class PluginCapabilities
    {
        public List<object> Capabilities { get { return capabilities; } }
        private List<object> capabilities = new List<object>();
    }
    /// <summary>
    /// The plugin that drives a scanner, described by its capabilities.
    /// </summary>
    public class ScannerPlugin
    {
        public Dictionary<GlobalEnumerations.NGScannerCapabilities, PluginCapabilities> Capabilities { get { return capabilities; } }
        private Dictionary<GlobalEnumerations.NGScannerCapabilities, PluginCapabilities> capabilities = new Dictionary<GlobalEnumerations.NGScannerCapabilities, PluginCapabilities>();
    }
}
