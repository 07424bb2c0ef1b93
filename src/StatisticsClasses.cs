/*
 * Loads a data dictionary of statistic attributes from an XML file and uses it to build a
 * scanner's statistics, either from a connected scanner through RSMControl or from a saved XML
 * file. The two-argument GetManager must run first, because it builds the single shared
 * StatisticsManager that the parameterless GetManager returns. For a connected scanner,
 * GetStatisticDataFromConnectedScanner chooses which attribute IDs to ask for and stores them as
 * Scanner.AttribString. UpdateStats and RefreshScannerStatistics then read those IDs and fill the
 * scanner's Statistics, StatisticsUnknown and StatisticsGroups. Both read paths drop IDs found in
 * the combined exception list, and the reset methods write attributes back to a connected scanner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NGSolutionGlobals;
using Forms = System.Windows.Forms;
using Graphics = System.Drawing;
using System.Xml;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Win32;
using System.Timers;
using System.Globalization;
using NGScannerCommunication;
using System.Windows;

namespace NGStatistics
{
    /// <summary>
    /// One entry of the data dictionary, filled from a single attribute element by the
    /// StatisticsManager constructor and looked up by ID while building statistics.
    /// </summary>
    public class StatAttribute
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Title { get; set; }
        public GlobalEnumerations.StatDataTypes DataType { get; set; }
        public bool IsResettable { get; set; }
        public string GroupID { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Maps each value's id to its text, from the optional values element; it stays empty when
        /// that element is absent.
        /// </summary>
        public Dictionary<string, string> Values { get { return values; } set { values = value; } }
        private Dictionary<string, string> values = new Dictionary<string, string>();
    }
    public class StatisticsManager
    {
        /// <summary>
        /// Kept from the constructor and used for every read and write to a connected scanner.
        /// </summary>
        private RSMControl rsmControl;
        private static StatisticsManager singleton;
        /// <summary>
        /// Throws until the two-argument overload has built the manager with an existing dictionary
        /// file.
        /// </summary>
        public static StatisticsManager GetManager()
        {
            if (singleton == null)
                throw new Exception("StatisticsManager Module Not initialied");
            return singleton;
        }
        public string GlobalExceptionAttribList { get { return globalExceptionAttribList; } }
        /// <summary>
        /// Keyed by the attribute's id; it decides whether a scanner attribute becomes a named
        /// statistic or falls into the unknown group "99".
        /// </summary>
        private Dictionary<string, StatAttribute> AttributeDataDictionary = new Dictionary<string, StatAttribute>();
        private string globalExceptionAttribList = string.Empty;
        /// <summary>
        /// Any missing required node or attribute makes the property access throw a
        /// NullReferenceException, and a duplicate id makes Dictionary.Add throw; both are rethrown
        /// with the "StatisticsManager Specification Error" prefix.
        /// </summary>
        private StatisticsManager(string DataDictionaryPath, RSMControl RSMController)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                string xml = File.ReadAllText(DataDictionaryPath);
                doc.LoadXml(xml);
                rsmControl = RSMController;
                // The global-exception-attribute-list element is required; its text is later put
                // in front of every scanner's exception list.
                globalExceptionAttribList = doc.SelectSingleNode("//global-exception-attribute-list").InnerText;
                foreach (XmlNode node in doc.SelectNodes("//attribute"))
                {
                    StatAttribute attrib = new StatAttribute();
                    // The id, group-id, resettable and datatype attributes and the name and title
                    // elements are required; description, unit and values are optional.
                    attrib.ID = node.Attributes["id"].InnerText;
                    attrib.Name = node.SelectSingleNode("name").InnerText;
                    attrib.Title = node.SelectSingleNode("title").InnerText;
                    attrib.GroupID = node.Attributes["group-id"].InnerText;
                    XmlNode temp = node.SelectSingleNode("description");
                    if (temp != null)
                    {
                        attrib.Description = temp.InnerText;
                    }
                    temp = node.SelectSingleNode("unit");
                    if (temp != null)
                    {
                        attrib.Unit = temp.InnerText;
                    }
                    // Only the exact text "yes" marks the attribute resettable; any other value
                    // leaves IsResettable false.
                    if (node.Attributes["resettable"].InnerText == "yes")
                        attrib.IsResettable = true;
                    temp = node.SelectSingleNode("values");
                    if (temp != null)
                    {
                        foreach (XmlNode vnode in temp.SelectNodes("value"))
                        {
                            attrib.Values.Add(vnode.Attributes["id"].InnerText, vnode.Attributes["text"].InnerText);
                        }
                    }
                    string dataType = node.Attributes["datatype"].InnerText;
                    switch (dataType)
                    {
                        case "counter":
                            attrib.DataType = GlobalEnumerations.StatDataTypes.STAT_DATATYPE_COUNTER;
                            break;
                        case "counter-ex":
                            attrib.DataType = GlobalEnumerations.StatDataTypes.STAT_DATATYPE_COUNTEREX;
                            break;
                        case "timer":
                            attrib.DataType = GlobalEnumerations.StatDataTypes.STAT_DATATYPE_TIMER;
                            break;
                        case "enum":
                            attrib.DataType = GlobalEnumerations.StatDataTypes.STAT_DATATYPE_ENUM;
                            break;
                        case "warning":
                            attrib.DataType = GlobalEnumerations.StatDataTypes.STAT_DATATYPE_WARNING;
                            break;
                        case "warning-inverted":
                            attrib.DataType = GlobalEnumerations.StatDataTypes.STAT_DATATYPE_WARNING_INVERTED;
                            break;
                        case "text":
                            attrib.DataType = GlobalEnumerations.StatDataTypes.STAT_DATATYPE_TEXT;
                            break;
                        // Any unrecognised datatype text is treated as a counter rather than
                        // rejected.
                        default:
                            attrib.DataType = GlobalEnumerations.StatDataTypes.STAT_DATATYPE_COUNTER;
                            break;
                    }
                    AttributeDataDictionary.Add(attrib.ID, attrib);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("StatisticsManager Specification Error: " + ex.Message);
            }
        }

        /// <summary>
        /// When the file does not exist, no manager is built and the current singleton is returned
        /// unchanged, which is null if none was built before.
        /// </summary>
        public static StatisticsManager GetManager(string DataDictionaryPath, RSMControl RSMController)
        {
            if (File.Exists(DataDictionaryPath)) singleton = new StatisticsManager(DataDictionaryPath, RSMController);
            return singleton;
        }
        /// <summary>
        /// Builds a comma-separated ID list inside attrib_list tags, stores it in
        /// Scanner.AttribString, and then reads the values at once through UpdateStats with change
        /// tracking off.
        /// </summary>
        public RSMStatus GetStatisticDataFromConnectedScanner(ref StatScanner Scanner)
        {
            string attribs = "";
            string exceptionAttribList = GetExceptionAttribList(Scanner);
            string scannerAttributes;
            // The list of all attributes the scanner reports is the first source of IDs, and the
            // data dictionary is the fallback.
            if (rsmControl.GetAllScannerAttributes(Scanner.Scanner, out scannerAttributes) == RSMStatus.RSM_SUCCESS)
            {
                string scaleAttribute;
                // This plain text search avoids a second query when attribute 965 is not listed;
                // if 965's reply contains ">1<", the scanner is marked HasScale.
                if (scannerAttributes.Contains(">965<"))
                {
                    rsmControl.GetScannerAttributes(Scanner.Scanner, "<attrib_list>965</attrib_list>", out scaleAttribute);
                    if (scaleAttribute.Contains(">1<")) Scanner.HasScale = true;
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(scannerAttributes);
                foreach (XmlNode node in doc.SelectNodes(".//attribute"))
                {
                    string samId = node.InnerText.Trim();
                    // Only IDs starting with "15", plus "25004", are candidates, and they also
                    // need exactly five characters, so "15001" passes while "1500" and "150012" do
                    // not.
                    if (samId.StartsWith("15") || samId == "25004")
                    {
                        // The exception check looks for the ID anywhere in the comma-joined text,
                        // not as a whole list entry.
                        if (samId.Length == 5 && !exceptionAttribList.Contains(samId))
                        {
                            // The ID is kept if the scanner has a scale, or if the ID is not in
                            // the dictionary, or if its GroupID does not occur inside the text "8
                            // 9". For example, a dictionary ID in group "8" is dropped on a
                            // scanner without a scale.
                            if (Scanner.HasScale || !AttributeDataDictionary.ContainsKey(samId) || !"8 9".Contains(AttributeDataDictionary[samId].GroupID))
                                attribs = attribs + samId + ",";
                        }

                    }
                }
                // Removes the trailing comma, so "15001,15002," becomes "15001,15002".
                if (attribs.EndsWith(",")) attribs = attribs.Substring(0, attribs.Length - 1);
            }
            // If GetAllScannerAttributes method failed, the next step is to get predefined list of attributes
            // The ones that are in the list AND in the dataDictionary will be added to the statistics
            if (attribs == "")
            {
                // This fallback uses every dictionary ID with no exception or group filtering.
                foreach (string attrib in AttributeDataDictionary.Keys)
                {
                    attribs = attribs + attrib + ",";
                }
                if (attribs.Length > 1) attribs = attribs.Substring(0, attribs.Length - 1);
            }
            // Only reached when the scanner gave no usable IDs and the dictionary is empty, so
            // nothing is requested.
            if (attribs.Length == 0) return RSMStatus.RSM_WRONG_PARAM;
            attribs = @"<attrib_list>" + attribs + "</attrib_list>";
            Scanner.AttribString = attribs;
            return UpdateStats(Scanner, false);
        }
        /// <summary>
        /// Combines the global exception list with the EXCEPTION-ATTRIB-LIST value of the scanner
        /// plugin's "rsm-statistics" module capability, if there is one.
        /// </summary>
        private string GetExceptionAttribList(StatScanner Scanner)
        {
            string exceptionAttribList = "";
            if (Scanner.Plugin.Capabilities.ContainsKey(GlobalEnumerations.NGScannerCapabilities.MODULE))
            {
                foreach (var cap in Scanner.Plugin.Capabilities[GlobalEnumerations.NGScannerCapabilities.MODULE].Capabilities)
                {
                    if (cap is Capability)
                    {
                        Capability capability = (Capability)cap;
                        // The capability ID is compared in lower case, so "RSM-Statistics" matches
                        // too.
                        if (capability.ID.ToLower() == "rsm-statistics")
                        {
                            foreach (var attr in capability.Attributes)
                            {
                                if (attr is NGSolutionGlobals.Attribute)
                                {
                                    NGSolutionGlobals.Attribute attribute = (NGSolutionGlobals.Attribute)attr;
                                    if (attribute.ID == "EXCEPTION-ATTRIB-LIST")
                                    {
                                        // The module's whole value is kept, and the search stops
                                        // at the first match.
                                        exceptionAttribList = attribute.Value;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The global list always comes first, and the module's entry is appended with a comma.
            // For example, global "15010,15011" and module "15020,15021" give
            // "15010,15011,15020,15021".
            exceptionAttribList = GlobalExceptionAttribList + (exceptionAttribList == "" ? "" : "," + exceptionAttribList);
            return exceptionAttribList;
        }
        /// <summary>
        /// Needs an AttribString that begins with "&lt;attrib_list&gt;", as set by
        /// GetStatisticDataFromConnectedScanner. It returns RSM_NODATA without one, RSM_FAIL when
        /// the read fails, and RSM_INVALIDRESPONSE when the reply is not valid XML.
        /// </summary>
        public RSMStatus UpdateStats(StatScanner Scanner, bool trackChange)
        {
            if (String.IsNullOrEmpty(Scanner.AttribString) || !Scanner.AttribString.StartsWith(@"<attrib_list>")) return RSMStatus.RSM_NODATA;
            string xml = string.Empty;
            if (rsmControl.GetScannerAttributes(Scanner.Scanner, Scanner.AttribString, out xml) != RSMStatus.RSM_SUCCESS) return RSMStatus.RSM_FAIL;
            // The timestamp is set as soon as the read succeeds, even if parsing the reply fails
            // after it.
            Scanner.TimeStamp = DateTime.Now;
            string samId;
            // Unavailable attributes are to be removed for next time
            XmlDocument statXml = new XmlDocument();
            try
            {
                statXml.InnerXml = xml;
            }
            catch (Exception)
            {
                return RSMStatus.RSM_INVALIDRESPONSE;
            }
            foreach (XmlNode node in statXml.SelectNodes("//attribute"))
            {
                // Each returned attribute needs id, permission and value child elements, or the
                // indexer gives null and the access throws.
                samId = node["id"].InnerText;
                if (node["permission"].InnerText == "RWP")
                {
                    // Removing "id," first and then the bare ID takes the ID out of the request
                    // list whether or not a comma follows it, so later refreshes stop asking for
                    // it. The ID is also taken out wherever it appears inside a longer ID.
                    Scanner.AttribString = Scanner.AttribString.Replace(samId + ",", "").Replace(samId, "");
                    continue;
                }
                else if (AttributeDataDictionary.ContainsKey(samId))
                {
                    StatAttribute statAttribute = AttributeDataDictionary[samId];
                    // Items and their groups are made only the first time an ID is seen, and later
                    // calls just update the value.
                    if (!Scanner.Statistics.ContainsKey(samId))
                    {
                        StatItem item = new StatItem(
                            samId,
                            statAttribute.Name,
                            statAttribute.DataType,
                            statAttribute.Unit,
                            statAttribute.Description,
                            statAttribute.GroupID);
                        // Allowed values are set only when the dictionary lists some, so an item
                        // without them keeps its default from StatItem.
                        if (statAttribute.Values.Count > 0) item.Values = statAttribute.Values;
                        Scanner.Statistics.Add(samId, item);
                        if (!Scanner.StatisticsGroups.ContainsKey(statAttribute.GroupID))
                        {
                            // Groups are created with an empty name and are keyed by the
                            // dictionary's GroupID.
                            StatGroup groupItem = new StatGroup(statAttribute.GroupID, "", null);
                            Scanner.StatisticsGroups.Add(statAttribute.GroupID, groupItem);
                        }
                    }
                    Scanner.Statistics[samId].SetCurrentValue(node["value"].InnerText.Trim(), trackChange);
                    // Once any resettable attribute of a group is read, the group is shown as
                    // resettable, and nothing here sets it back to Collapsed.
                    if (statAttribute.IsResettable)
                        Scanner.StatisticsGroups[statAttribute.GroupID].IsResettable = Visibility.Visible;
                }
                else
                {
                    // Attributes missing from the dictionary are kept apart as text items in group
                    // "99", which is always marked not resettable.
                    if (!Scanner.StatisticsUnknown.ContainsKey(samId))
                    {
                        StatItem item = new StatItem(
                            samId,
                            "",
                            GlobalEnumerations.StatDataTypes.STAT_DATATYPE_TEXT,
                            "",
                            null,
                            "99");
                        Scanner.StatisticsUnknown.Add(samId, item);
                        if (!Scanner.StatisticsGroups.ContainsKey("99"))
                        {
                            StatGroup groupItem = new StatGroup("99", "", null);
                            Scanner.StatisticsGroups.Add("99", groupItem);
                            Scanner.StatisticsGroups["99"].IsResettable = Visibility.Collapsed;
                        }
                    }
                    Scanner.StatisticsUnknown[samId].SetCurrentValue(node["value"].InnerText.Trim(), trackChange);
                }
            }
            return RSMStatus.RSM_SUCCESS;
        }

        /// <summary>
        /// Passes true for trackChange so SetCurrentValue can note changes, unlike the first read,
        /// and returns RSM_NODATA while no ID list has been built yet.
        /// </summary>
        public RSMStatus RefreshScannerStatistics(ref StatScanner Scanner)
        {
            if (Scanner.AttribString != null)
                return UpdateStats(Scanner, true);
            return RSMStatus.RSM_NODATA;
        }
        /// <summary>
        /// Reads a statistics file from Scanner.Filename. The notes and time-stamp metadata are
        /// optional, and each attrib_list child needs id and value elements. Any exception returns
        /// STATE_INVALID, and items already added before the failure remain on the scanner.
        /// </summary>
        public GlobalEnumerations.ScannerObjectStates GetStatisticDataFromFile(ref StatScanner Scanner)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                string exceptionAttribList = GetExceptionAttribList(Scanner);
                doc.Load(Scanner.Filename);
                XmlElement root = doc.DocumentElement;
                if (root.SelectSingleNode("metadata/notes") != null)
                {
                    Scanner.Notes = root.SelectSingleNode("metadata/notes").InnerText;
                }
                if (root.SelectSingleNode("metadata/time-stamp") != null)
                {
                    var timestamp = root.SelectSingleNode("metadata/time-stamp").InnerText;
                    DateTime date;
                    // If the text does not match "dd/MM/yyyy HH:mm:ss", the time of opening is
                    // stored instead.
                    if (!DateTime.TryParseExact(timestamp, "dd/MM/yyyy HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) date = DateTime.Now;
                    Scanner.TimeStamp = date;
                }
                // Unlike the connected path, IDs here are not limited to those starting with "15";
                // only the exception list filters them.
                foreach (XmlNode node in root.SelectNodes(@"attrib_list/*"))
                {
                    string samId = node["id"].InnerText;
                    if (!exceptionAttribList.Contains(samId))
                    {
                        if (AttributeDataDictionary.ContainsKey(samId))
                        {
                            StatAttribute statAttribute = AttributeDataDictionary[samId];
                            if (!Scanner.Statistics.ContainsKey(samId))
                            {
                                StatItem item = new StatItem(
                                     samId,
                                     statAttribute.Name,
                                     statAttribute.DataType,
                                     statAttribute.Unit,
                                     statAttribute.Description,
                                     statAttribute.GroupID);
                                if (statAttribute.Values.Count > 0) item.Values = statAttribute.Values;
                                Scanner.Statistics.Add(samId, item);
                                if (!Scanner.StatisticsGroups.ContainsKey(statAttribute.GroupID))
                                {
                                    StatGroup groupItem = new StatGroup(statAttribute.GroupID, "", null);
                                    // Groups loaded from a file are set Collapsed, and this path
                                    // never makes them resettable.
                                    groupItem.IsResettable = Visibility.Collapsed;
                                    Scanner.StatisticsGroups.Add(statAttribute.GroupID, groupItem);
                                }
                            }
                            // Values from the file are stored as written, without the Trim used in
                            // UpdateStats, and change tracking is off.
                            Scanner.Statistics[samId].SetCurrentValue(node["value"].InnerText, false);
                        }
                        else
                        {
                            if (!Scanner.StatisticsUnknown.ContainsKey(samId))
                            {
                                StatItem item = new StatItem(
                                    samId,
                                    "",
                                    GlobalEnumerations.StatDataTypes.STAT_DATATYPE_TEXT,
                                    "",
                                    "",
                                    "99");
                                Scanner.StatisticsUnknown.Add(samId, item);
                                if (!Scanner.StatisticsGroups.ContainsKey("99"))
                                {
                                    StatGroup groupItem = new StatGroup("99", "", null);
                                    groupItem.IsResettable = Visibility.Collapsed;
                                    Scanner.StatisticsGroups.Add("99", groupItem);
                                }
                            }
                            Scanner.StatisticsUnknown[samId].SetCurrentValue(node["value"].InnerText, false);
                        }
                    }
                }
                return GlobalEnumerations.ScannerObjectStates.STATE_NO_ERROR;
            }
            catch (Exception)
            {
                return GlobalEnumerations.ScannerObjectStates.STATE_INVALID;
            }
        }
        /// <summary>
        /// For every known item in the given group it writes attribute 5006 with the item's ID as
        /// its value, all in one SetAttributes call. Items in StatisticsUnknown are not included.
        /// </summary>
        public bool ResetStatistics(ref StatScanner Scanner, string GroupID)
        {
            // A scanner loaded from a file has nothing to reset, so true is returned without any
            // call.
            if (!Scanner.IsConnectedScanner) return true;
            string xml = "";
            foreach (StatItem item in Scanner.Statistics.Values)
            {
                if (item.GroupID == GroupID)
                    xml = xml + @"<attribute><id>5006</id><datatype>W</datatype><value>" + item.ID + @"</value></attribute>";
            }
            // A group with no matching items counts as a success and sends no request.
            if (xml.Length == 0) return true;

            xml = "<attrib_list>" + xml + "</attrib_list>";
            try
            {
                // An exception from SetAttributes becomes false rather than propagating.
                return rsmControl.SetAttributes(Scanner.Scanner, xml, false) == RSMStatus.RSM_SUCCESS;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Writes attribute 6013 with value 0 in a single call, and returns true without any call
        /// for a scanner that is not connected.
        /// </summary>
        public bool ResetAllStatistics(ref StatScanner Scanner)
        {
            if (!Scanner.IsConnectedScanner) return true;
            return rsmControl.SetAttributes(Scanner.Scanner,
                "<attrib_list><attribute><id>6013</id><datatype>X</datatype><value>0</value></attribute></attrib_list>", false) == RSMStatus.RSM_SUCCESS;
        }
    }
}
