/*
 * Declares a designer with a settable Table and a SetContext that takes a workbook set, a table
 * and a connection.
 */
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface ITabularReportDesigner : IForm
	{
		Table Table { get; set; }
		void SetContext(WorkbookSet wbs, Table tbl, Connection conn);
	}
}
