/*
 * Declares a form whose only setup input is a website string, as in IManageScheduleGroups.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IManageScheduleLists : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(string website);
	}
}
