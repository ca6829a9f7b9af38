/*
 * Settings for a normal add-in covering Excel 2007 to 2013 in both bitnesses, unlike the xll
 * settings, which split versions by bitness.
 */
using System.IO;

namespace TalmeVio.Excel.Installer.Utility {
internal class TalmeVioRibbonHelperAddinSettings : AddinSettings
{
	protected override string AddinName { get { return "TalmeVio (Ribbon Helper)"; } }

	protected override AddinType AddinType { get { return AddinType.Normal; } }

	public override ExcelVersion[] ApplicableExcelVersions { get { return new [] { ExcelVersion.Excel2007, ExcelVersion.Excel2010x86, ExcelVersion.Excel2010x64, ExcelVersion.Excel2013x86, ExcelVersion.Excel2013x64 }; } }

	protected override bool ExcelStartupModeCanBeSet { get { return false; } }

	/// <summary>
	/// Joins the directory with AddinName unchanged, so the file name is "TalmeVio (Ribbon
	/// Helper)".
	/// </summary>
	protected override string GetFullAddinPath(string addinDir) { return Path.Combine(addinDir, AddinName); }
}
}
