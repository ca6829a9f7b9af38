using System.IO;
using Microsoft.Win32;

namespace TalmeVio.Excel.Installer.Utility
{
    /// <summary>Provides a class for managing the V5 Spreadsheet Publisher Add-In</summary>
    internal class SpreadsheetPublisherV5AddinSettings : AddinSettings
    {
        private const string TALMEVIO_HKLM_KEY = @"HKEY_LOCAL_MACHINE\Software\TalmeVio Ltd\TalmeVio";
        /// <summary>
        /// Uses a value name separate from the InstallPathV2 used by the other V5 classes, so this
        /// add-in can live in a different folder.
        /// </summary>
        private const string INSTALLPATH_VALUENAME = "SpreadsheetPublisherInstallPath";

        private readonly string _installPath;

        /// <summary>Constructs a new <see cref="SpreadsheetPublisherV5AddinSettings"/>. This defaults to use the install path from the registry.</summary>
        internal SpreadsheetPublisherV5AddinSettings()
        {
            // Null if the key or value is missing, and GetFullAddinPath would then throw
            // ArgumentNullException from Path.Combine.
            _installPath = Registry.GetValue(TALMEVIO_HKLM_KEY, INSTALLPATH_VALUENAME, null) as string;
        }

        /// <summary>Constructs a new <see cref="SpreadsheetPublisherV5AddinSettings"/>. This allows you to set it directly, for non-standard installs.</summary>
        /// <param name="installPath">The V5 Spreadsheet Publisher install path.</param>
        internal SpreadsheetPublisherV5AddinSettings(string installPath)
        {
            // Stored unchecked; a null path fails later in GetFullAddinPath.
            _installPath = installPath;
        }

        /// <summary>Provides the file name for the V5 Add-In: TalmeVioSpreadsheet.</summary>
        protected override string AddinName { get { return "TalmeVioSpreadsheet.xla"; } }

        /// <summary>Provides the File Name based on the AddinDir.</summary>
        /// <param name="addinDir">The directory where the DorriliaXL add-ins are installed.</param>
        /// <returns>Provides the File Name based on the AddinDir.</returns>
        protected override string GetFullAddinPath(string addinDir)
        {
            // addinDir is ignored; the file is resolved against the install path fixed at
            // construction.
            return Path.Combine(_installPath, AddinName);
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
