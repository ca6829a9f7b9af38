namespace TalmeVio.Excel.Extensions
{
	/// <summary>
	/// A workbook of the Excel add-in as extensions see it (TalmeVio.Excel.Model.Workbook implements it);
	/// the desktop counterpart of TalmeVio.Web.Extensions.IWorkbook.
	/// </summary>
	public interface IWorkbook : TalmeVio.Extensions.IWorkbook
	{
	}
}
