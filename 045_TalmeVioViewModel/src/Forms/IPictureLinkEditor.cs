/*
 * Declares a form with an IsNew flag and a settable PictureLink, which returns a System.Drawing
 * image.
 */
using System.Drawing;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IPictureLinkEditor : TalmeVio.ViewModel.Forms.IForm
	{
		bool IsNew { get; set; }

		PictureLink PictureLink { get; set; }
		System.Drawing.Image Image { get; }
	}
}
