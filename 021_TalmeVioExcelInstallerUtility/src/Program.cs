/*
 * Dispatches on the first command-line argument after lower-casing it. With no argument, or /mode,
 * the version selection dialog opens; /modeon opens it with installed versions pre-ticked; the
 * other switches run registration steps without any UI. Any exception thrown by the chosen action
 * is written to the console instead of escaping Main. Reg and Unreg are internal so that the
 * dialog's Enable and Disable buttons reuse exactly these steps.
 */
using System;
using System.Windows.Forms;

namespace TalmeVio.Excel.Installer.Utility
{
    /// <summary>Provides a class for displaying startup options for the main theme DorriliaXL.</summary>
    public class Program
    {
        /// <summary>The main entry point for the Installer.</summary>
        /// <param name="args">The array of arguments passed into the Utility.</param>
        public static void Main(string[] args)
        {
            try
            {
                if (args.Length < 1)
                {
                    ShowModeUI();
                }
                else
                {
                    switch (args[0].ToLower())
                    {
                        case "/mode": ShowModeUI(); break;
                        case "/modeon": ShowModeUIWithDefaultOn(); break;
                        case "/unreg": Unreg(); break;
                        case "/reg":
                            // /reg with a second argument uses that argument as the add-in
                            // directory; otherwise the executable's own directory is used.
                            if (args.Length < 2)
                            {
                                Reg();
                            }
                            else
                            {
                                Reg(args[1]);
                            }
                            break;
                        case "/regctls": AssemblyRegistration.RegisterTypes(); break;
                        case "/unregctls": AssemblyRegistration.UnregisterTypes(); break;
                        // Both switches first re-register the COM types and the native libraries,
                        // then take all three add-ins off Excel's disabled list.
                        case "/fix":
                        case "/fixdisabled":
                            AssemblyRegistration.RegisterTypes();
                            RemoveAddinsFromDisabledAddins();
                            break;
                        // Any unrecognised switch prints the help text. The help text describes
                        // only /mode, /reg, /unreg and /fix.
                        default: DisplayHelp(); break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Printing the exception here keeps failures visible when the utility is run from
                // an installer or a console.
                Console.WriteLine(ex.ToString());
            }
        }

        private static void DisplayHelp()
        {
            Console.WriteLine("Controls the startup options for TalmeVio Excel Edition." + Environment.NewLine
                              + Environment.NewLine + "/mode\tControl whether TalmeVio is loaded with Excel by default."
                              + Environment.NewLine + "/reg\tAdds TalmeVio to Excel (non-interactive)."
                              + Environment.NewLine + "/unreg\tRemoves TalmeVio from Excel (non-interactive)."
                              + Environment.NewLine + "/fix\tRemoves TalmeVio from the Disabled Add-ins list (non-interactive).", "TalmeVio Startup Options");
        }

        private static void ShowModeUI()
        {
            // Visual styles must be enabled before the form is created for its controls to pick
            // them up.
            Application.EnableVisualStyles();
            // The using block disposes the form once ShowDialog returns, whichever way it was
            // closed.
            using (var form = new ExcelVersionSelectionForm())
            {
                form.ShowDialog();
            }
        }

        private static void ShowModeUIWithDefaultOn()
        {
            Application.EnableVisualStyles();
            using (var form = new ExcelVersionSelectionForm(true))
            {
                form.ShowDialog();
            }
        }

        internal static void Reg()
        {
            Reg(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
        }

        private static void Reg(string addinDir)
        {
            // The 32-bit settings are applied first, then the 64-bit ones, and finally the ribbon
            // helper is taken off Excel's disabled list so that it can load.
            new TalmeVio32BitAddinSettings().AddAddinToExcelStartup(addinDir);
            new TalmeVio64BitAddinSettings().AddAddinToExcelStartup(addinDir);
            new TalmeVioRibbonHelperAddinSettings().RemoveAddinFromDisabledAddins();
        }

        internal static void Unreg()
        {
            new TalmeVio32BitAddinSettings().RemoveAddinFromExcelStartup();
            new TalmeVio64BitAddinSettings().RemoveAddinFromExcelStartup();
            // Unreg takes the ribbon helper off the disabled list rather than out of startup, so
            // it leaves the helper in the same state that Reg does.
            new TalmeVioRibbonHelperAddinSettings().RemoveAddinFromDisabledAddins();
        }

        private static void RemoveAddinsFromDisabledAddins()
        {
            new TalmeVio32BitAddinSettings().RemoveAddinFromDisabledAddins();
            new TalmeVio64BitAddinSettings().RemoveAddinFromDisabledAddins();
            new TalmeVioRibbonHelperAddinSettings().RemoveAddinFromDisabledAddins();
        }
    }
}
