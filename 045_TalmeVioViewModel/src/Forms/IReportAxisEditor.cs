/*
 * Declares a form whose SetupForm receives a report definition and one of its axes.
 */
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface IReportAxisEditor : IForm
	{
		void SetupForm(Report report, Axis axis);
	}
}
