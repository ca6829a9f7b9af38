/*
 * Declares a form whose only setup input is a Grid.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IManageWritebacks : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(Grid grid);
	}
}
