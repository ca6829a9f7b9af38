/*
 * Declares a form that is set up by a parameterless SetContext and exposes the chosen
 * PredfinedTemplate.
 */
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IBusinessTableTemplatePicker : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext();

		PredfinedTemplate SelectedTemplate { get; }
	}
}
