/*
 * Declares a form that is set up with a grid and a linked named range typed by
 * Grid.NamedRangeTypes.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IGridNamedRangeEditor : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(Grid grid, LinkedNamedRange<Grid.NamedRangeTypes> namedRange);
	}
}
