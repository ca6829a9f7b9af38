/*
 * Declares an IVueForm whose Init receives a workbook set, a table and one tabular column.
 */
using TalmeVio.Model;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface IVueTabularColumnEditor : IVueForm
	{
		void Init(WorkbookSet wbs, Table table, Column column);
	}
}
