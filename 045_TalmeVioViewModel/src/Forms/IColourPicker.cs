/*
 * Declares a form that reads and writes one System.Drawing.Color as SelectedColour.
 */
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IColourPicker : TalmeVio.ViewModel.Forms.IForm
	{
		System.Drawing.Color SelectedColour { get; set; }
	}
}
