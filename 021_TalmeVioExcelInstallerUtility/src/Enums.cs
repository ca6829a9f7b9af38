/*
 * Enumerates Excel builds, split by bitness from 2010 on, and three add-in kinds.
 */
namespace TalmeVio.Excel.Installer.Utility
{
    internal enum ExcelVersion
    {
        Excel2000, ExcelXP, Excel2003, Excel2007, Excel2010x86, Excel2010x64, Excel2013x86, Excel2013x64, Excel2016x86, Excel2016x64, NotExcel
    }

    public enum AddinType
    {
        Normal,
        Automation,
        Xll
    }
}
