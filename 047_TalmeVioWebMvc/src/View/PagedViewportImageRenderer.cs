/*
 * Renders a paged viewport into a PNG picture and places it as a SpreadsheetGear shape on the
 * sheet that owns it. AddPagedViewPortImage calls GetImage, which sizes a bitmap from the
 * viewport's point dimensions times _ptToPx. GetImage draws the active viewport through a nested
 * ViewportImageRenderer, then draws each overlay on top. The picture is positioned through
 * AdjustFloatingObjectForSSG and appended to the _shapes list given to the constructor.
 * DrawViewport passes that same list to the nested renderer.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Data;
using SpreadsheetGear.Shapes;
using TalmeVio.Collections;

namespace TalmeVio.Web.Mvc.View
{
	public class PagedViewportImageRenderer : ImageRendererBase
	{
		DataEngine _de;
		WebBook _book;
		float _ptToPx;
		List<IShape> _shapes;
		int _dpi;
		public PagedViewportImageRenderer(DataEngine de, WebBook book, List<IShape> shapes)
		{
			_de = de;
			_book = book;
			_shapes = shapes;
			_dpi = book.WindowInfo.Dpi;
			// Points are 1/72 inch, so at 96 dpi the factor is 96 / 72 ≈ 1.333 and a 72 pt width
			// becomes 96 px.
			_ptToPx = (float)_dpi / 72f;
		}

		public void AddPagedViewPortImage(WebPagedViewport pvp)
		{
			using (Image img = GetImage(pvp))
			{
				if (img == null)
					return;

				var bytes = img.GetBytes(System.Drawing.Imaging.ImageFormat.Png);

				WebSheet ws = GetSheetForPagedViewport(pvp);
				// A viewport that belongs to no sheet yields no shape, and the rendered bytes are
				// dropped.
				if (ws != null)
				{
					RectangleF rect = AdjustFloatingObjectForSSG(ws, pvp);
					var image = ws.Worksheet.Shapes.AddPicture(bytes, rect.Left, rect.Top, rect.Width, rect.Height);
                    image.Line.Visible = false;
					image.PrintObject = pvp.PrintObject;
					_shapes.Add(image);
				}
			}
		}


		/// <summary>
		/// Gets the sheet for the paged viewport.
		/// </summary>
		/// <param name="pvp">The paged viewport.</param>
		/// <returns></returns>
		private WebSheet GetSheetForPagedViewport(WebPagedViewport pvp)
		{
			WebSheet ws = null;
			// Every sheet is checked, so if more than one contains the viewport, the last one
			// wins.
			foreach (WebSheet sheet in _book.WebSheets)
			{
				if (sheet.PagedViewports.Contains(pvp))
				{
					ws = sheet;
				}
			}
			return ws;
		}

		public Image GetImage(WebPagedViewport pvp)
		{
			var viewport = (WebViewport)pvp.ActiveViewport;
			// Pixel sizes are truncated, e.g. 100 pt at 96 dpi gives 133.33 and becomes 133 px;
			// the caller owns and disposes the returned bitmap.
			Bitmap bitmap = new Bitmap((int)(pvp.Width * _ptToPx), (int)(pvp.Height * _ptToPx));
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				g.SetToHighQuality();

				if (viewport != null)
					DrawViewport(g, viewport);

				// Overlays are drawn after the viewport and in list order, so later ones paint
				// over earlier ones.
				foreach (var overlay in pvp.Overlays)
				{
					DrawOverlay(g, pvp, overlay);
				}
			}
			return bitmap;
		}

		void DrawViewport(Graphics g, WebViewport vp)
		{
			// ZoomFactor 1 makes the nested renderer produce a bitmap at plain point-to-pixel
			// scale. Because the list is empty, AddViewPortImage skips any viewports nested inside
			// a table range, since it renders only viewports still in that list.
			ViewportImageRenderer viRnd = new ViewportImageRenderer(_de, _book);
			viRnd.ZoomFactor = 1;
			List<WebViewport> viewPorts = new List<WebViewport>();

			using (var image = viRnd.GetBitmap(false, vp, viewPorts, _shapes))
			{
				if (image != null)
				{
					g.DrawImage(image, vp.Left * _ptToPx, vp.Top * _ptToPx, vp.Width * _ptToPx, vp.Height * _ptToPx);
				}
			}
		}

		void DrawOverlay(Graphics g, WebPagedViewport pvp, PagedViewportOverlay ol)
		{
			double left = 0;
			double top = 0;


			// Positions are in points relative to the paged viewport; with width 200, overlay
			// width 50 and margins of 10, Left gives 10, Center gives 10 + 75 = 85 and Right gives
			// 200 - 50 - 10 = 140, while an unmatched alignment leaves 0.
			switch (ol.HAlignment)
			{
				case PagedViewportOverlayHorizontalAlignment.Left:
					left = ol.LeftMargin;
					break;
				case PagedViewportOverlayHorizontalAlignment.Center:
					left = ol.LeftMargin + (pvp.Width - ol.Width) / 2d;
					break;
				case PagedViewportOverlayHorizontalAlignment.Right:
					left = pvp.Width - ol.Width - ol.RightMargin;
					break;
			}

			switch (ol.VAlignment)
			{
				case PagedViewportOverlayVerticalAlignment.Top:
					top = ol.TopMargin;
					break;
				case PagedViewportOverlayVerticalAlignment.Center:
					top = ol.TopMargin + (pvp.Height - ol.Height) / 2d;
					break;
				case PagedViewportOverlayVerticalAlignment.Bottom:
					top = pvp.Height - ol.Height - ol.BottomMargin;
					break;
			}

			if (ol.IsImage)
			{
				g.DrawImage(ol.Image, (float)left * _ptToPx, (float)top * _ptToPx, (float)ol.Width * _ptToPx, (float)ol.Height * _ptToPx);
			}
			else
			{
				// Text overlays are laid out by the shared dashboard label routine at the same
				// scale and dpi.
				DashboardImageRenderer.DrawLabel(_book, _ptToPx, _dpi, g, ol.Label, left, top, ol.Width, ol.Height, null);
			}
		}
	}

}
