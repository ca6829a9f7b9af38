/*
 * Writes or deletes one DWORD per listed web worker process name under the machine-wide browser
 * emulation key.
 */
using Microsoft.Win32;



namespace TalmeVio.Web.Installer.Utility
{
    public static class PdfRegistryFixer
    {
        const string EmulationKeyPath = @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION";
        const int AlwaysUseInternetExplorer8 = 8888;
        static string[] EmulationProcessList = { "w3wp.exe", "aspnet_wp.exe" };

        public static void AddPdfRegistryEntries()
        {
            using (RegistryKey EmulationKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(EmulationKeyPath))
            {
                foreach (string ProcessName in EmulationProcessList)
                {
                    EmulationKey.SetValue(ProcessName, AlwaysUseInternetExplorer8, RegistryValueKind.DWord);
                }
            }
        }

        public static void RemovePdfRegistryEntries()
        {
            // CreateSubKey opens the key, or creates it if it is missing, so removal does not fail
            // when the key was never written.
            using (RegistryKey EmulationKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(EmulationKeyPath))
            {
                foreach (string ProcessName in EmulationProcessList)
                {
                    // Passing false means a value that is not there is skipped instead of raising
                    // an exception.
                    EmulationKey.DeleteValue(ProcessName, false);
                }
            }
        }

    }
}
