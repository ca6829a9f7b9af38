/*
 * Declares a form that is set up with a website string and a ReportSchedule.
 */
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;

namespace TalmeVio.ViewModel.Forms
{
	public interface IManageSchedule : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(string website, ReportSchedule schedule);
	}
}
