/*
 * Declares a form whose only setup input is a website string.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IManageScheduleGroups : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(string website);
	}
}
