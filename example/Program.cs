/*
 * Loads a statistics definition into a StatisticsManager, then either opens a saved statistics
 * file or reads a scanner's attribute table, and prints every group with its items. When a group
 * argument is given, it resets that group or all groups, refreshes, and prints again. The same
 * StatScanner is passed by ref through the read, reset and refresh calls, so the reset and refresh
 * act on what the first read filled in. The exit code is 2 for wrong arguments, 1 for any load,
 * read or refresh failure, and 0 otherwise.
 */
using System;
using System.Linq;
using System.Windows;
using NGScannerCommunication;
using NGSolutionGlobals;
using NGStatistics;

namespace NGStatisticsExample
{
    /// <summary>
    /// Reads the statistics of a stand-in scanner, and resets and refreshes them, or opens a saved
    /// statistics file.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // With "--file" the saved file name is the third argument, so "Example.exe dict.xml
            // --file" fails here. Any other second argument names the scanner's attribute table,
            // and the group is optional.
            if (args.Length < 2 || (args[1] == "--file" && args.Length < 3))
            {
                Console.WriteLine("Usage: Example.exe DICTIONARY SCANNER [GROUP|all]");
                Console.WriteLine("       Example.exe DICTIONARY --file SAVED");
                return 2;
            }
            StatisticsManager manager;
            try
            {
                // A malformed definition throws, and the tests expect a message starting
                // "StatisticsManager Specification Error: ". Here it is printed and the program
                // exits with 1.
                manager = StatisticsManager.GetManager(args[0], new RSMControl());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            // A missing definition leaves no manager.
            if (manager == null)
            {
                Console.WriteLine("No statistics definition at " + args[0]);
                return 1;
            }
            StatScanner scanner = new StatScanner();
            if (args[1] == "--file")
            {
                scanner.Filename = args[2];
                // On success this fills Notes, TimeStamp and the statistic dictionaries from
                // Filename. Any state other than STATE_NO_ERROR, such as STATE_INVALID for a
                // malformed file, ends with 1.
                GlobalEnumerations.ScannerObjectStates state = manager.GetStatisticDataFromFile(ref scanner);
                if (state != GlobalEnumerations.ScannerObjectStates.STATE_NO_ERROR)
                {
                    Console.WriteLine(state);
                    return 1;
                }
                Console.WriteLine("Notes: " + scanner.Notes);
                Console.WriteLine("Time stamp: " + scanner.TimeStamp.ToString("dd/MM/yyyy HH:mm:ss"));
                Print(scanner);
                return 0;
            }
            // The Scanner constructor loads the attribute table from args[1] at once, and a set
            // Scanner makes IsConnectedScanner true.
            scanner.Scanner = new Scanner(args[1]);
            RSMStatus status = manager.GetStatisticDataFromConnectedScanner(ref scanner);
            if (status != RSMStatus.RSM_SUCCESS)
            {
                Console.WriteLine(status);
                return 1;
            }
            Print(scanner);
            // Without a group argument the program stops after the first print.
            if (args.Length < 3) return 0;
            // "all" resets every group, and any other value is taken as a group id. The result is
            // only printed, and the refresh below runs either way, so the second print shows
            // whatever the table now holds.
            bool reset = args[2] == "all" ? manager.ResetAllStatistics(ref scanner) : manager.ResetStatistics(ref scanner, args[2]);
            Console.WriteLine((args[2] == "all" ? "Reset all: " : "Reset group " + args[2] + ": ") + (reset ? "succeeded" : "failed"));
            status = manager.RefreshScannerStatistics(ref scanner);
            if (status != RSMStatus.RSM_SUCCESS)
            {
                Console.WriteLine(status);
                return 1;
            }
            Print(scanner);
            return 0;
        }
        /// <summary>
        /// For each group it prints a heading, then the items of both Statistics and
        /// StatisticsUnknown whose GroupID matches. A group with no items prints only its heading.
        /// </summary>
        static void Print(StatScanner Scanner)
        {
            foreach (StatGroup group in Scanner.StatisticsGroups.Values)
            {
                Console.WriteLine("Group " + group.ID + (group.IsResettable == Visibility.Visible ? " (resettable)" : ""));
                // Ids that the definition does not know are in group 99.
                foreach (StatItem item in Scanner.Statistics.Values.Concat(Scanner.StatisticsUnknown.Values).Where(i => i.GroupID == group.ID))
                {
                    // Shows the id, then the name padded to 20, the value right-aligned in 8 and
                    // the unit padded to 10. " changed" is added when IsChanged is set, and
                    // TrimEnd drops the unit padding when there is no marker.
                    Console.WriteLine(string.Format("  {0} {1,-20} {2,8} {3,-10}{4}", item.ID, item.Name, item.CurrentValue, item.Unit, item.IsChanged ? " changed" : "").TrimEnd());
                }
            }
        }
    }
}
