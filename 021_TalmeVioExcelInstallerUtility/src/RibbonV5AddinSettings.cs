using System.IO;
using Microsoft.Win32;

namespace TalmeVio.Excel.Installer.Utility
{
    /// <summary>Provides a class for managing the Old V5 <see cref="ExcelVersion"/> Add-In: TalmeVioRibbon.</summary>
    internal class RibbonV5AddinSettings : AddinSettings
    {
        private const string TALMEVIO_HKLM_KEY = @"HKEY_LOCAL_MACHINE\Software\TalmeVio Ltd\TalmeVio";
        private const string TALMEVIO_HKCU_KEY = @"HKEY_CURRENT_USER\Software\TalmeVio Ltd\TalmeVio";
        private const string INSTALLPATH_VALUENAME = "InstallPathV2";

        /// <summary>Provides the file name for the V5 Add-In: XL3Ribbon.</summary>
        protected override string AddinName { get { return "XL3Ribbon.xlam"; } }


        /// <summary>Provides the File Name based on the AddinDir.</summary>
        /// <param name="addinDir">The directory where the DorriliaXL add-ins are installed.</param>
        /// <returns>Provides the File Name based on the AddinDir.</returns>
        protected override string GetFullAddinPath(string addinDir)
        {
            // addinDir is ignored. The registry is read on every call, and a missing value makes
            // Path.Combine throw ArgumentNullException.
            return Path.Combine(Registry.GetValue(TALMEVIO_HKLM_KEY, INSTALLPATH_VALUENAME, null) as string, AddinName);
        }

        /// <summary>Gets a value representing all the applicable <see cref="ExcelVersion"/>s for the Add-In.</summary>
        public override ExcelVersion[] ApplicableExcelVersions
        {
            // Supported versions
            get
            {
                // Only Excel 2007, matching the .xlam format.
                return new[]
                {
                    ExcelVersion.Excel2007
                };
            }
        }

        /// <summary>Gets the add-in type</summary>
        protected override AddinType AddinType { get { return AddinType.Normal; } }
    }
}
