/*
 * Declares an IVueForm whose Init takes report details and a server address; both are also exposed
 * as settable properties.
 */
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;

namespace TalmeVio.ViewModel.Forms
{
	public interface IVueScheduleReportEditor : IVueForm
	{
        string ServerAddress { get; set; }
        ReportDetails ReportDetails { get; set; }

        void Init(ReportDetails editingReport, string serverAddress);
    }
}
