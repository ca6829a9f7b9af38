/*
 * Declares a picker that takes a Connection and exposes an untyped, read-only SelectedObject.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.ViewModel.Forms
{
	public interface ITabularObjectPicker : IForm
	{
		Connection Connection { get; set; }

		object SelectedObject { get; }
	}
}
