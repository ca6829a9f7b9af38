/*
 * Declares a form that is set up with a collection of client calculated members, a grid and the
 * workbook set.
 */
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IManageGridCalculations : TalmeVio.ViewModel.Forms.IForm
	{
		void Init(ClientCalculatedMemberCollection calcs, Grid grid, WorkbookSet wbs);
	}
}
