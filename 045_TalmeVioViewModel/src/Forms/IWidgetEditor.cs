/*
 * Declares a form whose SetContext receives a WidgetContainer.
 */
using TalmeVio.Model.Widgets;

namespace TalmeVio.ViewModel.Forms
{
	public interface IWidgetEditor : IForm
	{
		void SetContext(WidgetContainer container);
	}
}
