using System.IO;
using Microsoft.Win32;

namespace TalmeVio.Excel.Installer.Utility
{
    /// <summary>Provides a class for managing the V5 TalmeVio Add-In</summary>
    internal class TalmeVioV5AddinSettings : AddinSettings
    {
        private const string TALMEVIO_HKLM_KEY = @"HKEY_LOCAL_MACHINE\Software\TalmeVio Ltd\TalmeVio";
        private const string TALMEVIO_HKCU_KEY = @"HKEY_CURRENT_USER\Software\TalmeVio Ltd\TalmeVio";
        private const string INSTALLPATH_VALUENAME = "InstallPathV2";

        /// <summary>Provides the file name for the V5 Add-In: TalmeVioV2 .</summary>
        protected override string AddinName { get { return "TalmeVioV2.xla"; } }

        /// <summary>Provides the File Name based on the AddinDir.</summary>
        /// <param name="addinDir">The directory where the DorriliaXL add-ins are installed.</param>
        /// <returns>Provides the File Name based on the AddinDir.</returns>
        protected override string GetFullAddinPath(string addinDir)
        {
            // addinDir is ignored. InstallPathV2 is read again on each call, and a missing value
            // makes Path.Combine throw ArgumentNullException.
            return Path.Combine(Registry.GetValue(TALMEVIO_HKLM_KEY, INSTALLPATH_VALUENAME, null) as string, AddinName);
        }

        /// <summary>Gets a value representing all the applicable <see cref="ExcelVersion"/>s for the Add-In.</summary>
        public override ExcelVersion[] ApplicableExcelVersions
        {
            // Supported versions
            get
            {
                // Versions 2000 to 2007.
                return new[]
                {
                    ExcelVersion.Excel2000,
                    ExcelVersion.ExcelXP,
                    ExcelVersion.Excel2003,
                    ExcelVersion.Excel2007
                };
            }
        }

        /// <summary>Gets the add-in type</summary>
        protected override AddinType AddinType { get { return AddinType.Normal; } }
    }
}
