/*
 * Declares a form whose Init takes a single Workbook.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IManageSessionCalculations : TalmeVio.ViewModel.Forms.IForm
	{
		void Init(Workbook workbook);
	}
}
