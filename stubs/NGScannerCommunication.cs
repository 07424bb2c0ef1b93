// Stand-in for the scanner device and its link. A Scanner is a simulated device whose attribute
// table (id, datatype, permission, value) is read from an XML file shaped like a reply of
// GetScannerAttributes; RSMControl reads and writes that table as the device would.
using System.Linq;
using System.Xml.Linq;

namespace NGScannerCommunication
{
    public enum RSMStatus
    {
        RSM_SUCCESS,
        RSM_FAIL,
        RSM_NODATA,
        RSM_WRONG_PARAM,
        RSM_INVALIDRESPONSE
    }
    /// <summary>
    /// A simulated scanner: its attribute table, kept in memory once loaded from Filename.
    /// </summary>
    public class Scanner
    {
        public Scanner(string Filename)
        {
            Table = XDocument.Load(Filename).Root;
        }
        internal XElement Table { get; private set; }
        internal XElement Find(string ID)
        {
            return Table.Elements("attribute").FirstOrDefault(a => (string)a.Element("id") == ID);
        }
    }
    /// <summary>
    /// Reads and writes the attributes of a Scanner with the requests and replies of the device.
    /// </summary>
    public class RSMControl
    {
        public RSMStatus GetAllScannerAttributes(Scanner Scanner, out string Attributes)
        {
            Attributes = new XElement("attrib_list",
                Scanner.Table.Elements("attribute").Select(a => new XElement("attribute", (string)a.Element("id")))).ToString();
            return RSMStatus.RSM_SUCCESS;
        }
        public RSMStatus GetScannerAttributes(Scanner Scanner, string AttribList, out string Attributes)
        {
            XElement request = XElement.Parse(AttribList);
            // Entries left empty by a removed id are skipped, and so are ids the scanner does not hold.
            Attributes = new XElement("attrib_list",
                request.Value.Split(',').Select(id => Scanner.Find(id.Trim())).Where(a => a != null)
                    .Select(a => new XElement(a))).ToString();
            return RSMStatus.RSM_SUCCESS;
        }
        public RSMStatus SetAttributes(Scanner Scanner, string AttribList, bool Store)
        {
            // The table lives in memory, so a stored write and a temporary one are the same here.
            XElement request = XElement.Parse(AttribList);
            foreach (XElement write in request.Elements("attribute"))
            {
                string id = (string)write.Element("id");
                string value = (string)write.Element("value");
                if (id == "5006")
                {
                    // Resets the one attribute whose id is written as the value.
                    XElement target = Scanner.Find(value);
                    if (target == null) return RSMStatus.RSM_FAIL;
                    target.SetElementValue("value", "0");
                }
                else if (id == "6013")
                {
                    // Resets every statistic.
                    foreach (XElement a in Scanner.Table.Elements("attribute").Where(a => ((string)a.Element("id")).StartsWith("15")))
                        a.SetElementValue("value", "0");
                }
                else
                {
                    XElement target = Scanner.Find(id);
                    if (target == null) return RSMStatus.RSM_FAIL;
                    target.SetElementValue("value", value);
                }
            }
            return RSMStatus.RSM_SUCCESS;
        }
    }
}
