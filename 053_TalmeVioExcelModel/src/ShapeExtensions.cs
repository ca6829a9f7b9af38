/*
 * Extension helpers for Excel interop objects. Two turn a shape, or a pair of corner cells, into a
 * rectangle measured in columns and rows. A third reads an image from the Windows clipboard,
 * trying a bitmap, then PNG data that keeps transparency, then any image, and returns null when
 * none is present.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace TalmeVio.Excel.Model
{
	/// <summary>
	/// General extensions to the <see cref="Microsoft.Office.Interop.Excel.Shape"/> class.
	/// </summary>
	public static class ShapeExtensions
	{
		public static Rectangle GetAssociatedRectangle(this Microsoft.Office.Interop.Excel.Shape shp)
		{
			return GetAssociatedRectangle(shp.TopLeftCell, shp.BottomRightCell);
		}

		/// <summary>
		/// Left and top are zero-based, while width and height include both corner cells: for
		/// C2:E6, left is 3-1=2, top is 2-1=1, width is 5-2=3 and height is 6-1=5.
		/// </summary>
		public static Rectangle GetAssociatedRectangle(this Microsoft.Office.Interop.Excel.Range topleft, Microsoft.Office.Interop.Excel.Range bottomright)
		{
			int left = topleft.Column - 1;
			int top = topleft.Row - 1;
			int width = bottomright.Column - left;
			int height = bottomright.Row - top;

			return new Rectangle(left, top, width, height);
		}

        public static Image ImageFromClipboard()
        {
            var data = Clipboard.GetDataObject();
            var formats = data?.GetFormats();
            if (formats != null && formats.Contains("System.Drawing.Bitmap"))
            {
                return data.GetData("System.Drawing.Bitmap") as Bitmap;
            }
            else if (formats != null && formats.Contains("PNG"))
            {
                // An alpha image!
                using (var ms = (data.GetData("PNG") as System.IO.MemoryStream))
                {
                    // If the PNG entry is not a memory stream, this falls back to the clipboard's
                    // standard image.
                    if (ms == null) return Clipboard.GetImage();
                    using (Image alphaImage = Image.FromStream(ms))
                    {
                        // GDI+ needs the stream kept open, so a copy that owns its pixels is returned.
                        return new Bitmap(alphaImage);
                    }
                }
            }
            else if (Clipboard.ContainsImage())
            {
                return Clipboard.GetImage();
            }
            else
            {
                return null;
            }
        }
    }
}
