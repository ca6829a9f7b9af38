using System.IO;
using Microsoft.Win32;

namespace TalmeVio.Excel.Installer.Utility
{
    /// <summary>Provides a class for managing the V5 Publish Checker Add-In.</summary>
    internal class PublishCheckerV5AddinSettings : AddinSettings
    {
        /// <summary>
        /// Registry.GetValue yields null when either the key or the value is missing.
        /// </summary>
        private const string TALMEVIO_HKLM_KEY = @"HKEY_LOCAL_MACHINE\Software\TalmeVio Ltd\TalmeVio";
        private const string INSTALLPATH_VALUENAME = "InstallPathV2";

        private readonly string _installPath;

        /// <summary>Constructs a new <see cref="PublishCheckerV5AddinSettings"/>. This defaults to obtaining the install path from the registry.</summary>
        internal PublishCheckerV5AddinSettings()
        {
            // If the value is absent, _installPath stays null, and Path.Combine in
            // GetFullAddinPath would then throw ArgumentNullException.
            _installPath = Registry.GetValue(TALMEVIO_HKLM_KEY, INSTALLPATH_VALUENAME, null) as string;
        }

        /// <summary>Constructs a new <see cref="PublishCheckerV5AddinSettings"/>. This allows you to set it directly, for non-standard installs.</summary>
        /// <param name="installPath">The V5 Publish Checker install path.</param>
        internal PublishCheckerV5AddinSettings(string installPath)
        {
            // Taken as given, without checking; null leads to the same throw in GetFullAddinPath.
            _installPath = installPath;
        }

        /// <summary>Provides the file name for the V5 Add-In: XL3PublishChecker.</summary>
        protected override string AddinName { get { return "XL3PublishChecker.xla"; } }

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

        /// <summary>Provides the File Name based on the AddinDir.</summary>
        /// <param name="addinDir">The directory where the DorriliaXL add-ins are installed.</param>
        /// <returns>Provides the File Name based on the AddinDir.</returns>
        protected override string GetFullAddinPath(string addinDir)
        {
            // addinDir is ignored; the path always comes from the install path captured in the
            // constructor.
            return Path.Combine(_installPath, AddinName);
        }

        /// <summary>Gets the add-in type</summary>
        protected override AddinType AddinType { get { return AddinType.Normal; } }
    }
}
