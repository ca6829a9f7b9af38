/*
 * Declares a form that reads and writes a System.Drawing Font and Color.
 */
using System.Drawing;

namespace TalmeVio.ViewModel.Forms
{
    public interface IFontDialog : TalmeVio.ViewModel.Forms.IForm
    {
        Font Font { get; set; }
        Color Color { get; set; }
    }
}
