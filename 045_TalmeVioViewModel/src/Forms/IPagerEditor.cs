/*
 * Declares a form that is set up with a workbook set, a workbook and a Pager, and returns the
 * Pager.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IPagerEditor : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(WorkbookSet wbs, Workbook wb, Pager pager);

		Pager Pager { get; }
	}
}
