/*
 * Declares a form that is set up with a ClientCalculatedMember, a grid and the workbook set.
 */
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IGridCalculationEditor : TalmeVio.ViewModel.Forms.IForm
	{
		void Init(ClientCalculatedMember calc, Grid grid, WorkbookSet wbs);
	}
}
