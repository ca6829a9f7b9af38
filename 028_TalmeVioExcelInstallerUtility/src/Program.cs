/*
 * Prints a usage summary of startup switches for the add-in's Excel integration whenever at least
 * one command-line argument is given.
 */
using System;

namespace TalmeVio.Excel.Installer.Utility {
    public class Program {
        public static void Main(string[] args) {
            try {
                // Any first argument, whatever its value, leads to the same help output; with no
                // arguments nothing is printed.
                if (args.Length >= 1) {
                    string text = args[0].ToLower();
                    DisplayHelp();
                }
            } catch (Exception e) {
                // An exception is printed in full to the console instead of escaping Main.
                global::System.Console.WriteLine(e.ToString());
            }
        }

        private static void DisplayHelp() {
            // Each switch sits on its own line, with a tab between the switch and its description.
            global::System.Console.WriteLine($"Controls the startup options for TalmeVio Excel Edition.{Environment.NewLine}{Environment.NewLine}" +
                                       $"/mode\tControl whether TalmeVio is loaded with Excel by default.{Environment.NewLine}" + $"/reg\tAdds TalmeVio to Excel (non-interactive).{Environment.NewLine}" +
                                       $"/unreg\tRemoves TalmeVio from Excel (non-interactive).{Environment.NewLine}" + $"/fix\tRemoves TalmeVio from the Disabled Add-ins list (non-interactive).",
                                           "TalmeVio Startup Options");
        }
    }
}
