/*
 * Declares a colour form with the same single SelectedColour property as IColourPicker, without
 * deriving from it.
 */
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
    public interface IColourPickerWithModes : TalmeVio.ViewModel.Forms.IForm
    {
        Color SelectedColour { get; set; }
    }
}
