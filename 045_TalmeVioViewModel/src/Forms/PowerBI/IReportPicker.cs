/*
 * Declares a picker that holds an access token and a selected report view model, with a SetReport
 * method that takes a model Report.
 */
using TalmeVio.Model.PowerBI;

namespace TalmeVio.ViewModel.Forms.PowerBI
{
    public interface IReportPicker : IForm
    {
		string AccessToken { get; set; }

		TalmeVio.ViewModel.PowerBI.ReportViewModel SelectedReport { get; set; }

        void SetReport(Report rep);
    }
}
