/*
 * Declares a form that gets and sets a Treemap.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface ITreemapEditor : IForm
	{
		Treemap Treemap { get; set; }
	}
}
