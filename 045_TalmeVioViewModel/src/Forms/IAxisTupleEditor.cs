/*
 * Declares a web-view form that Init sets up with a grid and one of its Axes.
 */
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IAxisTupleEditor : IVueForm
	{
		void Init(Grid grid, Axes axis);
	}
}
