/*
 * Maps ExcelVersion values to display names, Office version strings and registry locations, and
 * opens the keys that AddinSettings edits. Per-user Options and Resiliency keys live under HKCU,
 * keyed by version string. Install detection reads the InstallRoot Path value under HKLM, in the
 * 32- or 64-bit registry view that matches the edition. LaunchExcel starts excel.exe from a given
 * install folder.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;

namespace TalmeVio.Excel.Installer.Utility
{
    internal static class ExcelHelper
    {
        /// <summary>
        /// Indexed by the integer value of ExcelVersion, so its order must match the enum's;
        /// out-of-range values throw.
        /// </summary>
        private readonly static string[] _excelNames = { "Excel 2000", "Excel XP", "Excel 2003", "Excel 2007", "Excel 2010 (32-bit)", "Excel 2010 (64-bit)", "Excel 2013 (32-bit)", "Excel 2013 (64-bit)", "Excel 2016 and 2019 (32-bit)", "Excel 2016 and 2019 (64-bit)" };

        public static string GetExcelName(ExcelVersion version)
        {
            if ((int)version < 0 || (int)version >= _excelNames.Length)
                throw new ArgumentOutOfRangeException(nameof(version));

            return _excelNames[(int)version];
        }

        /// <summary>
        /// 32- and 64-bit editions share a version string, e.g. both 2010 entries give 14.0, so
        /// they map to the same HKCU keys.
        /// </summary>
        private static readonly string[] _excelVersionStrings = { "9.0", "10.0", "11.0", "12.0", "14.0", "14.0", "15.0", "15.0", "16.0", "16.0" };
        public static string GetExcelVersionString(ExcelVersion version)
        {
            if ((int)version < 0 || (int)version >= _excelVersionStrings.Length)
                throw new ArgumentOutOfRangeException(nameof(version));

            return _excelVersionStrings[(int)version];
        }

        public static RegistryKey GetExcelOptionsRegistryKey(ExcelVersion version)
        {
            // Opened writable and created when missing, so callers can add OPEN values for a
            // version that has never run.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(GetExcelOptionsRegistryKeyPath(version), true);

            if (key == null)
                key = Registry.CurrentUser.CreateSubKey(GetExcelOptionsRegistryKeyPath(version), RegistryKeyPermissionCheck.ReadWriteSubTree);

            return key;
        }

        private static string GetExcelOptionsRegistryKeyPath(ExcelVersion version)
        {
            return string.Format(@"Software\Microsoft\Office\{0}\Excel\Options", GetExcelVersionString(version));
        }

        public static RegistryKey GetExcelDisabledItemsRegistryKey(ExcelVersion version)
        {
            // Opened without creation; returns null when the key does not exist.
            return Registry.CurrentUser.OpenSubKey(GetExcelDisabledItemsRegistryKeyPath(version), true);
        }

        private static string GetExcelDisabledItemsRegistryKeyPath(ExcelVersion version)
        {
            return string.Format(@"Software\Microsoft\Office\{0}\Excel\Resiliency\DisabledItems", GetExcelVersionString(version));
        }

        public static RegistryKey GetExcelStartupItemsRegistryKey(ExcelVersion version)
        {
            return Registry.CurrentUser.OpenSubKey(GetExcelStartupItemsRegistryKeyPath(version), true);
        }

        private static string GetExcelStartupItemsRegistryKeyPath(ExcelVersion version)
        {
            return string.Format(@"Software\Microsoft\Office\{0}\Excel\Resiliency\StartupItems", GetExcelVersionString(version));
        }

        public static string GetExcelInstallPath(ExcelVersion version)
        {
            RegistryView requestedView;
            // Older versions and x86 editions read the 32-bit registry view; x64 editions read the
            // 64-bit view.
            switch (version)
            {
                case ExcelVersion.Excel2000:
                case ExcelVersion.ExcelXP:
                case ExcelVersion.Excel2003:
                case ExcelVersion.Excel2007:
                case ExcelVersion.Excel2010x86:
                case ExcelVersion.Excel2013x86:
                case ExcelVersion.Excel2016x86:
                    requestedView = RegistryView.Registry32;
                    break;
                case ExcelVersion.Excel2010x64:
                case ExcelVersion.Excel2013x64:
                case ExcelVersion.Excel2016x64:
                    requestedView = RegistryView.Registry64;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(version));
            }

            // A 64-bit edition cannot be installed on a 32-bit OS, so it is reported as not
            // installed without reading the registry.
            if (requestedView == RegistryView.Registry64 && !Environment.Is64BitOperatingSystem)
                return null;

            string registryKey = string.Format(@"Software\Microsoft\Office\{0}\Excel\InstallRoot", GetExcelVersionString(version));
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, requestedView))
            {
                if (baseKey == null)
                    return null;

                using (RegistryKey key = baseKey.OpenSubKey(registryKey))
                {
                    if (key == null)
                        return null;

                    // Returns the Path value, or null when it is absent.
                    return key.GetValue("Path", null) as string;
                }
            }
        }

        public static bool IsExcelInstalled(ExcelVersion version)
        {
            // Installed means a non-empty Path was found for that version's view.
            return !string.IsNullOrEmpty(GetExcelInstallPath(version));
        }

        public static void LaunchExcel(string excelInstallPath)
        {
            string excelExe = Path.Combine(excelInstallPath, "excel.exe");
            // Starts Excel only when excel.exe exists in the given folder; otherwise does nothing.
            if (File.Exists(excelExe))
            {
                Process.Start(excelExe);
            }
        }
    }
}
