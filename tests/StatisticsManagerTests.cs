/*
 * Tests StatisticsManager against StatisticsDataDictionary.xml and against attribute tables that
 * are either the shipped scanner.xml or temporary files built from rows. Each test reads a
 * StatScanner through one RSMControl and flattens the result with Values into "id=value" pairs,
 * with "*" after changed items, so one string checks both values and change marks. Reset tests
 * read first, then reset, then refresh, because a reset only writes to the table and the items
 * show the new values after RefreshScannerStatistics.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using NGScannerCommunication;
using NGSolutionGlobals;
using NGStatistics;
using Xunit;

namespace NGStatistics.Tests
{
    public class StatisticsManagerTests
    {
        /// <summary>
        /// The definition and the XML fixtures are read from the folder the test assembly runs
        /// from.
        /// </summary>
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Definition = Path.Combine(Dir, "StatisticsDataDictionary.xml");
        /// <summary>
        /// xUnit builds a new class instance per test, so each test has its own control.
        /// RefreshMarksChanges also uses it directly to write to a table.
        /// </summary>
        readonly RSMControl control = new RSMControl();

        StatisticsManager Manager()
        {
            // LoadsDefinition asserts that GetManager() without arguments returns this same
            // instance.
            return StatisticsManager.GetManager(Definition, control);
        }
        static string Row(string ID, string Value, string Permission = "R")
        {
            // Builds one attribute in the shape that Scanner.Find and GetScannerAttributes read.
            // Permission defaults to "R", and the unknown-id test passes "RWP".
            return "<attribute><id>" + ID + "</id><datatype>D</datatype><permission>" + Permission + "</permission><value>" + Value + "</value></attribute>";
        }
        static StatScanner Connected(params string[] Rows)
        {
            string file = Path.GetTempFileName();
            // The rows are wrapped in attrib_list; once loaded, the Scanner works on its in-memory
            // copy of the file.
            File.WriteAllText(file, "<attrib_list>" + string.Concat(Rows) + "</attrib_list>");
            return new StatScanner { Scanner = new Scanner(file) };
        }
        static StatScanner Shipped()
        {
            return new StatScanner { Scanner = new Scanner(Path.Combine(Dir, "scanner.xml")) };
        }
        static string Values(StatScanner Scanner)
        {
            // Statistics come first, then StatisticsUnknown, so an id unknown to the definition,
            // such as 15050, sorts last.
            return string.Join(" ", Scanner.Statistics.Values.Concat(Scanner.StatisticsUnknown.Values)
                .Select(i => i.ID + "=" + i.CurrentValue + (i.IsChanged ? "*" : "")));
        }

        [Fact]
        public void LoadsDefinition()
        {
            StatisticsManager manager = Manager();
            Assert.Same(manager, StatisticsManager.GetManager());
            // This global exception id is why row 15099 is never read in
            // GlobalAndModuleExceptionListsAreLeftOut.
            Assert.Equal("15099", manager.GlobalExceptionAttribList);
            StatScanner scanner = Connected(Row("15010", "7"), Row("15011", "1"));
            Assert.Equal(RSMStatus.RSM_SUCCESS, manager.GetStatisticDataFromConnectedScanner(ref scanner));
            StatItem timer = scanner.Statistics["15010"];
            // Name, description, unit and group come from the definition; the scanner row gives
            // only the value.
            Assert.Equal(new[] { "Power-on time", "Time the scanner has been powered", "minutes", "2" },
                new[] { timer.Name, timer.Description, timer.Unit, timer.GroupID });
            Assert.Equal(GlobalEnumerations.StatDataTypes.STAT_DATATYPE_TIMER, timer.DataType);
            Assert.Equal(GlobalEnumerations.StatDataTypes.STAT_DATATYPE_ENUM, scanner.Statistics["15011"].DataType);
            Assert.Equal("Watchdog", scanner.Statistics["15011"].Values["1"]);
        }

        [Fact]
        public void ReadsConnectedScanner()
        {
            StatScanner scanner = Shipped();
            Assert.Equal(RSMStatus.RSM_SUCCESS, Manager().GetStatisticDataFromConnectedScanner(ref scanner));
            Assert.Equal("15001=1204 15002=37 15010=52110 15011=1 15050=9", Values(scanner));
            Assert.Equal(Visibility.Visible, scanner.StatisticsGroups["1"].IsResettable);
            Assert.Equal(Visibility.Collapsed, scanner.StatisticsGroups["2"].IsResettable);
        }

        [Fact]
        public void RefreshMarksChanges()
        {
            StatisticsManager manager = Manager();
            StatScanner scanner = new StatScanner();
            // A StatScanner with no Scanner has nothing to refresh and gets RSM_NODATA.
            Assert.Equal(RSMStatus.RSM_NODATA, manager.RefreshScannerStatistics(ref scanner));
            scanner = Shipped();
            manager.GetStatisticDataFromConnectedScanner(ref scanner);
            // Writes straight into the table as the device would, so the refresh marks only 15002
            // with "*".
            control.SetAttributes(scanner.Scanner, "<attrib_list>" + Row("15002", "40") + "</attrib_list>", false);
            Assert.Equal(RSMStatus.RSM_SUCCESS, manager.RefreshScannerStatistics(ref scanner));
            Assert.Equal("15001=1204 15002=40* 15010=52110 15011=1 15050=9", Values(scanner));
            manager.RefreshScannerStatistics(ref scanner);
            // SetCurrentValue recomputes IsChanged on every update, so an unchanged value clears
            // the mark.
            Assert.False(scanner.Statistics["15002"].IsChanged);
        }

        [Fact]
        public void OpensSavedFile()
        {
            StatisticsManager manager = Manager();
            StatScanner scanner = new StatScanner { Filename = Path.Combine(Dir, "saved.xml") };
            Assert.Equal(GlobalEnumerations.ScannerObjectStates.STATE_NO_ERROR, manager.GetStatisticDataFromFile(ref scanner));
            Assert.Equal("Checkout 3 before service", scanner.Notes);
            Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0), scanner.TimeStamp);
            Assert.Equal("15001=980 15002=21 15010=48000 15050=4", Values(scanner));
            // A group read from a file is left Collapsed, unlike group 1 from a connected scanner.
            Assert.Equal(Visibility.Collapsed, scanner.StatisticsGroups["1"].IsResettable);
            // There is no scanner behind a file, so a reset has nothing to do.
            Assert.True(manager.ResetStatistics(ref scanner, "1"));
            Assert.True(manager.ResetAllStatistics(ref scanner));
        }

        [Fact]
        public void ResetsGroup()
        {
            StatisticsManager manager = Manager();
            StatScanner scanner = Shipped();
            manager.GetStatisticDataFromConnectedScanner(ref scanner);
            Assert.True(manager.ResetStatistics(ref scanner, "1"));
            manager.RefreshScannerStatistics(ref scanner);
            // Only the two items of group 1 drop to 0 and are marked; the items of other groups
            // keep their values.
            Assert.Equal("15001=0* 15002=0* 15010=52110 15011=1 15050=9", Values(scanner));
        }

        [Fact]
        public void ResetsAll()
        {
            StatisticsManager manager = Manager();
            StatScanner scanner = Shipped();
            manager.GetStatisticDataFromConnectedScanner(ref scanner);
            Assert.True(manager.ResetAllStatistics(ref scanner));
            manager.RefreshScannerStatistics(ref scanner);
            // After a full reset every item reads 0 and is marked changed.
            Assert.Equal("15001=0* 15002=0* 15010=0* 15011=0* 15050=0*", Values(scanner));
        }

        [Fact]
        public void GlobalAndModuleExceptionListsAreLeftOut()
        {
            StatScanner scanner = Connected(Row("15099", "1"), Row("15001", "2"), Row("15002", "3"), Row("15010", "4"));
            Capability capability = new Capability { ID = "RSM-Statistics" };
            // The module list "15002,15010" is added under MODULE, and the definition's global
            // list adds 15099. All three are dropped from the request, so only 15001 is asked for
            // and read, though the table holds all four.
            capability.Attributes.Add(new NGSolutionGlobals.Attribute { ID = "EXCEPTION-ATTRIB-LIST", Value = "15002,15010" });
            PluginCapabilities module = new PluginCapabilities();
            module.Capabilities.Add(capability);
            scanner.Plugin.Capabilities.Add(GlobalEnumerations.NGScannerCapabilities.MODULE, module);
            Manager().GetStatisticDataFromConnectedScanner(ref scanner);
            Assert.Equal("<attrib_list>15001</attrib_list>", scanner.AttribString);
            Assert.Equal("15001=2", Values(scanner));
        }

        [Fact]
        public void ScaleGroupNeedsScaleElseEveryDefinedIdIsAsked()
        {
            StatisticsManager manager = Manager();
            StatScanner scanner = Connected(Row("965", "0"), Row("15001", "2"), Row("15020", "3"));
            // With 965 at "0", 15020 is neither asked for nor read; with 965 at "1", HasScale is
            // set and 15020 is read.
            manager.GetStatisticDataFromConnectedScanner(ref scanner);
            Assert.Equal("15001=2", Values(scanner));
            scanner = Connected(Row("965", "1"), Row("15001", "2"), Row("15020", "3"));
            manager.GetStatisticDataFromConnectedScanner(ref scanner);
            Assert.True(scanner.HasScale);
            Assert.Equal("15001=2 15020=3", Values(scanner));
            // With no id left to ask for, every id of the definition is asked for.
            scanner = Connected(Row("15020", "3"));
            manager.GetStatisticDataFromConnectedScanner(ref scanner);
            Assert.Equal("<attrib_list>15001,15002,15010,15011,15020</attrib_list>", scanner.AttribString);
            // GetScannerAttributes skips ids that the table lacks, so only 15020 comes back.
            Assert.Equal("15020=3", Values(scanner));
        }

        [Fact]
        public void UnknownIdsGoToGroup99AndRwpIdsAreNotAskedAgain()
        {
            StatisticsManager manager = Manager();
            StatScanner scanner = Connected(Row("15001", "2"), Row("15050", "3"), Row("15030", "4", "RWP"));
            manager.GetStatisticDataFromConnectedScanner(ref scanner);
            // The RWP row 15030 is left out of the request and leaves a trailing comma, whose
            // empty entry GetScannerAttributes skips. 15050 is not in the definition, so it lands
            // in StatisticsUnknown under group 99.
            Assert.Equal("<attrib_list>15001,15050,</attrib_list>", scanner.AttribString);
            Assert.Equal("15001=2 15050=3", Values(scanner));
            Assert.Equal(Visibility.Collapsed, scanner.StatisticsGroups["99"].IsResettable);
            Assert.Equal(RSMStatus.RSM_SUCCESS, manager.RefreshScannerStatistics(ref scanner));
            // The refresh reads the same two values and does not ask for 15030 again.
            Assert.Equal("15001=2 15050=3", Values(scanner));
        }

        [Fact]
        public void BadFilesAreReported()
        {
            StatisticsManager manager = Manager();
            string broken = Path.GetTempFileName();
            // An attribute with no id or value makes the file invalid as saved data, and the same
            // file as a definition throws.
            File.WriteAllText(broken, "<statistics><attrib_list><attribute/></attrib_list></statistics>");
            StatScanner scanner = new StatScanner { Filename = broken };
            Assert.Equal(GlobalEnumerations.ScannerObjectStates.STATE_INVALID, manager.GetStatisticDataFromFile(ref scanner));
            // A definition path with no file still returns the manager built earlier.
            Assert.Same(manager, StatisticsManager.GetManager(Path.Combine(Dir, "missing.xml"), control));
            Exception ex = Assert.Throws<Exception>(() => StatisticsManager.GetManager(broken, control));
            Assert.StartsWith("StatisticsManager Specification Error: ", ex.Message);
        }
    }
}
