namespace TalmeVio.Excel.Installer.Utility {
internal class TalmeVio32BitAddinSettings : TalmeVioAddinSettings
{
	protected override string AddinName { get { return "TalmeVio.xll"; } }

	/// <summary>
	/// Excel2007 has no bitness suffix and is listed with the x86 builds served by TalmeVio.xll.
	/// </summary>
	public override ExcelVersion[] ApplicableExcelVersions { get { return new [] { ExcelVersion.Excel2007, ExcelVersion.Excel2010x86, ExcelVersion.Excel2013x86, ExcelVersion.Excel2016x86 }; } }
}
}
