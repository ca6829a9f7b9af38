/*
 * Declares viewport control members: size in points, visibility of interaction controls, bitmap
 * capture and a SetShapeSize event.
 */
using System.Drawing;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IViewportControl
	{
		SizeF SizeinPoints { get; set; }

		bool InteractionControlsVisible { get; set; }
		Bitmap GetBitmap();

		event System.EventHandler<TalmeVio.EventArgs<SizeF>> SetShapeSize;
	}
}
