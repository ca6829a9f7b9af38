/*
 * Declares a form that exposes a ShowOldForm flag and a web server string, both read-only.
 */
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;

namespace TalmeVio.ViewModel.Forms
{
	public interface IManageSchedules : TalmeVio.ViewModel.Forms.IForm
	{
		bool ShowOldForm { get; }
		string WebServer { get; }
	}
}
