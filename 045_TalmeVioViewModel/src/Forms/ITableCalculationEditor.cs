/*
 * Declares a form whose Init receives a workbook set, a table and one of its client calculations.
 */
using TalmeVio.Model;
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Forms
{
	public interface ITableCalculationEditor: IForm
	{
		void Init(WorkbookSet wbs, Table table, Table.ClientCalculation calc);
	}
}
