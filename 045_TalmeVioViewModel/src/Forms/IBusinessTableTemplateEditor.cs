/*
 * Declares a form whose only input is a TalmeVio.Model.Table, passed to SetContext.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IBusinessTableTemplateEditor : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(TalmeVio.Model.Table table);
	}
}
