using System.IO;

namespace TalmeVio.Excel.Installer.Utility
{
    /// <summary>Provides a base class for Add-Ins which are XLLs.</summary>
    internal abstract class TalmeVioAddinSettings : AddinSettings
    {
        /// <summary>Gets the add-in type</summary>
        protected override AddinType AddinType { get { return AddinType.Xll; } }

        /// <summary>Provides the File Name based on the AddinDir.</summary>
        /// <param name="addinDir">The directory where the DorriliaXL add-ins are installed.</param>
        /// <returns>Provides the File Name based on the AddinDir.</returns>
        protected override string GetFullAddinPath(string addinDir)
        {
            // XLLs are resolved against the directory the caller passes, normally this
            // executable's folder.
            return Path.Combine(addinDir, AddinName);
        }

        /// <summary>
        /// Called when the add-in is being added to Excel's startup list
        /// </summary>
        /// <param name="excelVersion">The Excel version the add-in is being added to.</param>
        protected override void OnAddingAddinToExcelStartup(ExcelVersion excelVersion)
        {
            // The base hook runs first. After it, each of the five older add-ins is removed from
            // startup for this same version only; other versions keep their entries.
            base.OnAddingAddinToExcelStartup(excelVersion);

            new SpreadsheetPublisherV5AddinSettings().RemoveAddinFromExcelStartupForVersion(excelVersion);
            new RibbonV5AddinSettings().RemoveAddinFromExcelStartupForVersion(excelVersion);
            new PublishCheckerV5AddinSettings().RemoveAddinFromExcelStartupForVersion(excelVersion);
            new TalmeVioV5AddinSettings().RemoveAddinFromExcelStartupForVersion(excelVersion);
            new FunctionsXL3AddinSettings().RemoveAddinFromExcelStartupForVersion(excelVersion);
        }
    }
}
