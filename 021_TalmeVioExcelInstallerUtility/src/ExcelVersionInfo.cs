/*
 * Wraps one ExcelVersion for display, using ExcelHelper for its name and for its install check.
 * GetInstalledExcelVersionInfos builds the list of detected versions.
 */
using System.Collections.Generic;

namespace TalmeVio.Excel.Installer.Utility
{
    internal class ExcelVersionInfo
    {
        public ExcelVersion ExcelVersion { get; private set; }

        public string InstallPath { get; private set; }

        public ExcelVersionInfo(ExcelVersion version)
        {
            ExcelVersion = version;
        }

        /// <summary>
        /// Not cached: each read queries the registry again through ExcelHelper.
        /// </summary>
        public bool IsInstalled => ExcelHelper.IsExcelInstalled(ExcelVersion);

        public override string ToString()
        {
            // Gives the display name, e.g. Excel 2007.
            return ExcelHelper.GetExcelName(ExcelVersion);
        }

        /// <summary>
        /// Checks a fixed sequence from Excel 2000 through Excel 2013 64-bit and returns the
        /// installed ones in that order; the result is empty when none is found.
        /// </summary>
        public static ExcelVersionInfo[] GetInstalledExcelVersionInfos()
        {
            List<ExcelVersionInfo> infos = new List<ExcelVersionInfo>();

            ExcelVersionInfo info = new ExcelVersionInfo(ExcelVersion.Excel2000);
            if(info.IsInstalled)
                infos.Add(info);

            info = new ExcelVersionInfo(ExcelVersion.ExcelXP);
            if (info.IsInstalled)
                infos.Add(info);

            info = new ExcelVersionInfo(ExcelVersion.Excel2003);
            if (info.IsInstalled)
                infos.Add(info);

            info = new ExcelVersionInfo(ExcelVersion.Excel2007);
            if (info.IsInstalled)
                infos.Add(info);

            info = new ExcelVersionInfo(ExcelVersion.Excel2010x86);
            if (info.IsInstalled)
                infos.Add(info);

            info = new ExcelVersionInfo(ExcelVersion.Excel2010x64);
            if (info.IsInstalled)
                infos.Add(info);

            info = new ExcelVersionInfo(ExcelVersion.Excel2013x86);
            if (info.IsInstalled)
                infos.Add(info);

            info = new ExcelVersionInfo(ExcelVersion.Excel2013x64);
            if (info.IsInstalled)
                infos.Add(info);

            return infos.ToArray();
        }
    }
}
