namespace TalmeVio.Excel.Installer.Utility {
internal class TalmeVio64BitAddinSettings : TalmeVioAddinSettings
{
	protected override string AddinName { get { return "TalmeVio64.xll"; } }

	/// <summary>
	/// Only x64 builds, so TalmeVio.xll and TalmeVio64.xll never claim the same version.
	/// </summary>
	public override ExcelVersion[] ApplicableExcelVersions { get { return new [] { ExcelVersion.Excel2010x64, ExcelVersion.Excel2013x64, ExcelVersion.Excel2016x64 }; } }
}
}
