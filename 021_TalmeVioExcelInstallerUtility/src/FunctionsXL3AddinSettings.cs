using System.IO;

namespace TalmeVio.Excel.Installer.Utility
{
    /// <summary>Provides a class for managing the Old V5 <see cref="ExcelVersion"/> Add-In: FunctionsXL3.</summary>
    internal class FunctionsXL3AddinSettings : AddinSettings
    {
        /// <summary>Provides the name of the Automation Add-In.</summary>
        protected override string AddinName
        {
            // This string is both the automation add-in name and, through GetFullAddinPath, the
            // file name joined onto addinDir.
            get { return "TalmeVio.Excel.Addin.FunctionsXL4"; }
        }

        /// <summary>Gets the add-in type</summary>
        protected override AddinType AddinType { get { return AddinType.Automation; } }

        /// <summary>Provides the File Name based on the AddinDir.</summary>
        /// <param name="addinDir">The directory where the DorriliaXL add-ins are installed.</param>
        /// <returns>Provides the File Name based on the AddinDir.</returns>
        protected override string GetFullAddinPath(string addinDir)
        {
            // Joined as is, with no extension added. For example, a directory of C:\Addins gives
            // C:\Addins\TalmeVio.Excel.Addin.FunctionsXL4.
            return Path.Combine(addinDir, AddinName);
        }

        /// <summary>Gets a value representing all the applicable <see cref="ExcelVersion"/>s for the Add-In.</summary>
        public override ExcelVersion[] ApplicableExcelVersions
        {
            // Supported versions
            get
            {
                // Only XP and 2003. A new array is returned on each call.
                return new[]
                {
                    ExcelVersion.ExcelXP,
                    ExcelVersion.Excel2003
                };
            }
        }
    }
}
