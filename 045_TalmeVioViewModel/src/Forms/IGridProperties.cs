/*
 * Declares a form that is set up with a grid and a two-dimensional string array of menus.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IGridProperties : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(Grid grid, string[,] allMenus);
	}
}
