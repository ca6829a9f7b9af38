using MSExcel = Microsoft.Office.Interop.Excel;
using MSOffice = Microsoft.Office.Core;
using Microsoft.VisualBasic;

namespace TalmeVio.Excel.Publication
{
	/// <summary>
	/// Empty class; it holds no state or behaviour of its own.
	/// </summary>
	public class ChartingAutomaticConvertor
	{
	}
}
