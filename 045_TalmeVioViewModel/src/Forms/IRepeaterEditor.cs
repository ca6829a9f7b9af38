/*
 * Declares a form that gets and sets a Repeater model.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IRepeaterEditor : IForm
	{
		Model.Repeater Repeater { get; set; }
	}
}
