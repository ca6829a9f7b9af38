/*
 * Declares a form whose SetupForm receives a report and an axis, with the same signature as the
 * report axis editor.
 */
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface ITupleSetDesigner : IForm
	{
		void SetupForm(Report report, Axis axis);
	}
}
