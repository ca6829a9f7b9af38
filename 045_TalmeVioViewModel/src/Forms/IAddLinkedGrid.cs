/*
 * Declares a form that is given a grid through a write-only property and hands back a NewGrid.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IAddLinkedGrid : TalmeVio.ViewModel.Forms.IForm
	{
		Grid Grid { set; }
		Grid NewGrid { get; }
	}
}
