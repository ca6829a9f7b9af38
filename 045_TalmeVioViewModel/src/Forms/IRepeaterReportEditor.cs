/*
 * Declares a form that holds a Repeater and one of its DataSource values, and both can be set.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IRepeaterReportEditor : IForm
	{
		Model.Repeater Repeater { get; set; }
		Model.Repeater.DataSource DataSource { get; set; }
	}
}
