/*
 * Renders dimension slicers to bitmaps at a given DPI. ImageRenderer draws one slicer: it fills
 * the background from the slicer's highlight item format, optionally adds a title band, then draws
 * either wrapped rounded member buttons or a bordered box of selected captions.
 * DimensionSlicerListImageRenderer places each slicer's image side by side or stacked on one
 * bitmap, then draws the list border over them. Sizes are in points and become pixels via dpi /
 * 72, so at 144 DPI a 100pt wide slicer gives a 200px bitmap. Both Render methods return null if
 * any step throws.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;
using Borders = TalmeVio.Model.Borders;

namespace TalmeVio.Web.Mvc.View.DimensionSlicers
{
	public class DimensionSlicerListImageRenderer
	{
		WebBook Book;
		TalmeVio.Web.Mvc.Model.DimensionSlicerList List;
		/// <summary>
		/// _dpi and _ptToPx hold the values from the latest Render call and are read by every
		/// drawing step.
		/// </summary>
		int _dpi;
		float _ptToPx;

		public DimensionSlicerListImageRenderer(WebBook book, TalmeVio.Web.Mvc.Model.DimensionSlicerList list) {
			Book = book;
			List = list;
		}

		public Image Render(int dpi) {
			Bitmap img = null;
			try {
				_dpi = dpi;
				_ptToPx = dpi / 72.0f;

				// The casts truncate: 100.5pt at 96 DPI (1.333 px/pt) gives 134px.
				img = new Bitmap((int)(List.Width * _ptToPx), (int)(List.Height * _ptToPx));
				img.SetResolution(dpi, dpi);
				// Slicers start just inside the border plus 2px; a 1pt border at 96 DPI gives
				// (int)1.333 + 2 = 3px.
				int left = (int)(List.BorderThickness * _ptToPx) + 2;
				int top = (int)(List.BorderThickness * _ptToPx) + 2;

				using (var graphics = Graphics.FromImage(img)) {
					graphics.Clear(List.Backcolour);

					foreach (var wbSlicer in List.Slicers) {
						// If a child render returns null, DrawImage throws and the catch below
						// makes the whole list render return null.
						var renderer = new ImageRenderer(Book, (TalmeVio.Web.Mvc.Model.DimensionSlicer)wbSlicer.Slicer);
						using (var slicerImg = renderer.Render(dpi)) {
							graphics.DrawImage(slicerImg, new Point(left, top));

							// The cursor advances by the image's own pixel size plus the slicer's
							// right margin (horizontal) or bottom margin (vertical).
							if (List.IsHorizontal) {
								left += slicerImg.Width + (int)(wbSlicer.Margin.Right * _ptToPx);
							} else {
								top += slicerImg.Height + (int)(wbSlicer.Margin.Bottom * _ptToPx);
							}
						}
					}

					// The border goes on last so it sits over the slicer images. The pen is
					// centred on the rectangle edge, so insetting by half its width keeps the
					// whole stroke inside the bitmap.
					if(List.BorderThickness > 0) {
						using (var pen = new Pen(List.BorderColour, List.BorderThickness * _ptToPx)) {
							graphics.DrawRectangle(pen, List.BorderThickness * _ptToPx / 2, List.BorderThickness * _ptToPx / 2, img.Width - List.BorderThickness * _ptToPx, img.Height - List.BorderThickness * _ptToPx);
						}
					}
				}
				return img;
			} catch {
				img?.Dispose();
				return null;
			}
		}
	}

	public class ImageRenderer
	{
		WebBook Book;
		TalmeVio.Web.Mvc.Model.DimensionSlicer Slicer;
		int _dpi;
		float _ptToPx;

		public ImageRenderer(WebBook book, TalmeVio.Web.Mvc.Model.DimensionSlicer slicer) {
			Book = book;
			Slicer = slicer;
		}

		public Image Render(int dpi) {
			Bitmap img = null;
			try {
				_dpi = dpi;
				_ptToPx = dpi / 72.0f;

				var format = Book.GridFormats.GetDimensionSlicerHighlight(Slicer.Name);

				img = new Bitmap((int)(Slicer.Width * _ptToPx), (int)(Slicer.Height * _ptToPx));
				img.SetResolution(dpi, dpi);

				using (var graphics = Graphics.FromImage(img)) {

					graphics.TextRenderingHint = TextRenderingHint.AntiAlias;

					var textFmt = format.ItemFormat;

					// The item back colour is used unless it is empty or fully transparent, in
					// which case the background is white.
					using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(!(textFmt.BackColor == Color.Empty) && textFmt.BackColor.A != 0 ? textFmt.BackColor : System.Drawing.Color.White)) {
						graphics.FillRectangle(brush, 0, 0, img.Width, img.Height);
					}

					int top = 0;

					// top is the next free y position; DrawTitle advances it so the body starts
					// below the title band.
					if (Slicer.ShowTitle) {
						DrawTitle(img, graphics, format, ref top);
					}
					if (Slicer.SlicerType == TalmeVio.Model.DimensionSlicer.DimensionSlicerType.Buttons) {
						DrawButtons(img, graphics, format, textFmt, top);
					} else {
						DrawSelectedMembers(img, graphics, textFmt, top);
					}
				}

				return img;
			} catch {
				img?.Dispose();
				return null;
			}
		}

		/// <summary>
		/// Fills a 15pt band at top (20px at 96 DPI). A single rectangle border is drawn only when
		/// all title edges match, using the top edge's colour. The text is inset by 1px, and top is
		/// then moved past the band.
		/// </summary>
		public static void DrawTitle(string text, Image img, Graphics g, DimensionSlicerHighlight fmt, float ptToPx, ref int top, int thinLineWidth) {
			int height = (int)(15f * ptToPx);
			var titleFmt = fmt.TitleFormat;

			using (SolidBrush brush = new SolidBrush(titleFmt.BackColor)) {
				g.FillRectangle(brush, 0, top, img.Width, height);
			}

			if (Borders.AllEdgesMatch(titleFmt.Borders)) {
				using (Pen pen = new Pen(titleFmt.Borders[Borders.BorderPositions.Top].Color, thinLineWidth)) {
					g.DrawRectangle(pen, 0, top, img.Width - 1, height - 1);
				}
			}

			using (var font = titleFmt.GetFont())
			using (var brush = new SolidBrush(titleFmt.ForeColor != Color.Empty ? titleFmt.ForeColor : Color.Black))
			using (var align = titleFmt.GetStringAlignment()) {
				g.DrawString(text, font, brush, new RectangleF(1, top + 1, img.Width - 2, height - 2), align);
			}

			top += height;
		}

		void DrawTitle(Image img, Graphics g, DimensionSlicerHighlight fmt, ref int top) {
			// A builder with no data engine is created only to produce the title text.
			var slicerBuilder = new TalmeVio.View.DimensionSlice.DimensionSliceBuilder((TalmeVio.Model.DimensionSlicer)Slicer, null, Book);
			DrawTitle(slicerBuilder.GetTitle(), img, g, fmt, _ptToPx, ref top, ThinLinePenWidth);
		}

		/// <summary>
		/// Places buttons left to right with a 4pt gap and a 2pt floored offset, wrapping when the
		/// next button would pass the right edge. Example at 96 DPI: gap 5px, offset 2px, 300px
		/// image and 100px buttons give lefts of 2 and 107; then 212 + 100 &gt; 300 wraps, so two
		/// buttons fit per row. Placement stops once top passes the image height.
		/// </summary>
		void DrawButtons(Image img, Graphics g, DimensionSlicerHighlight fmt, CellFormat textFmt, int top) {
			int buttonMargin = (int)(4f * _ptToPx);
			int buttonMarginPx = (int)Math.Floor(2f * _ptToPx);
			int left = buttonMarginPx;
			top += (int)Math.Floor(2f * _ptToPx);

			int buttonWidth = (int)(Slicer.ButtonSize.Width * _ptToPx);
			int buttonHeight = (int)(Slicer.ButtonSize.Height * _ptToPx);

			foreach (var member in Slicer.RetrievedMembers) {
				if (top > img.Height) {
					break;
				}
				DrawButtons(g, fmt, textFmt, left, top, member);
				left += buttonWidth + buttonMargin;
				if (left + buttonWidth > img.Width) {
					left = buttonMarginPx;
					top += buttonHeight + buttonMargin;
				}
			}
		}

		/// <summary>
		/// Lines drawn at ServerSettings.PrintDpi use a 4px pen; any other DPI uses 1px.
		/// </summary>
		int ThinLinePenWidth => _dpi == ServerSettings.PrintDpi ? 4 : 1;

		/// <summary>
		/// Draws one button with a corner radius equal to the 4pt margin. Four quarter pies fill
		/// the corners; three rectangles fill the middle band and the top and bottom strips. A
		/// silver outline of arcs and lines follows, then the centred caption. The selected format
		/// is used when the member's unique name is in MembersSelected.
		/// </summary>
		void DrawButtons(Graphics g, DimensionSlicerHighlight fmt, CellFormat textFmt, int left, int top, Data.MemberInfo member) {
			int buttonMargin = (int)(4f * _ptToPx);
			int buttonMargin2 = buttonMargin * 2;

			int buttonWidth = (int)(Slicer.ButtonSize.Width * _ptToPx);
			int buttonHeight = (int)(Slicer.ButtonSize.Height * _ptToPx);

			var buttonFmt = Slicer.MembersSelected.Contains(member.UniqueName) ? fmt.ButtonSelectedFormat : fmt.ButtonFormat;
			using (SolidBrush brush = new SolidBrush(buttonFmt.BackColor)) {
				g.FillPie(brush, left, top, buttonMargin2, buttonMargin2, 180, 90);
				g.FillPie(brush, left + buttonWidth - buttonMargin2, top, buttonMargin2, buttonMargin2, 270, 90);
				g.FillPie(brush, left + buttonWidth - buttonMargin2, top + buttonHeight - buttonMargin2, buttonMargin2, buttonMargin2, 0, 90);
				g.FillPie(brush, left, top + buttonHeight - buttonMargin2, buttonMargin2, buttonMargin2, 90, 90);

				g.FillRectangle(brush, left, top + buttonMargin, buttonWidth, buttonHeight - buttonMargin2);
				g.FillRectangle(brush, left + buttonMargin, top, buttonWidth - buttonMargin2, buttonMargin);
				g.FillRectangle(brush, left + buttonMargin, top + buttonHeight - buttonMargin, buttonWidth - buttonMargin2, buttonMargin);
			}

			using (Pen pen = new Pen(Color.Silver, ThinLinePenWidth)) {
				g.DrawArc(pen, left, top, buttonMargin2, buttonMargin2, 180, 90);
				g.DrawLine(pen, left + buttonMargin, top, left + buttonWidth - buttonMargin, top);
				g.DrawArc(pen, left + buttonWidth - buttonMargin2, top, buttonMargin2, buttonMargin2, 270, 90);
				g.DrawLine(pen, left + buttonWidth, top + buttonMargin, left + buttonWidth, top + buttonHeight - buttonMargin);
				g.DrawArc(pen, left + buttonWidth - buttonMargin2, top + buttonHeight - buttonMargin2, buttonMargin2, buttonMargin2, 0, 90);
				g.DrawLine(pen, left + buttonWidth - buttonMargin, top + buttonHeight, left + buttonMargin, top + buttonHeight);
				g.DrawArc(pen, left, top + buttonHeight - buttonMargin2, buttonMargin2, buttonMargin2, 90, 90);
				g.DrawLine(pen, left, top + buttonHeight - buttonMargin, left, top + buttonMargin);
			}

			using (StringFormat align = new StringFormat()) {
				align.Alignment = StringAlignment.Center;
				align.LineAlignment = StringAlignment.Center;

				using (SolidBrush brush = new SolidBrush(buttonFmt.ForeColor != Color.Empty ? buttonFmt.ForeColor : Color.Black))
				using(Font font = buttonFmt.GetFont()) {
					g.DrawString(member.Caption, font, brush, new RectangleF(left, top, buttonWidth, buttonHeight), align);
				}
			}
		}

		/// <summary>
		/// The area below the title gets a silver outline. Selected captions are joined with ", "
		/// and drawn left-aligned and vertically centred; nothing is written when
		/// MembersSelectedCaptions is null.
		/// </summary>
		void DrawSelectedMembers(Image img, Graphics g, CellFormat textFmt, int top) {

			int height = img.Height - top;

			using (Pen pen = new Pen(Color.Silver, ThinLinePenWidth)) {
				g.DrawRectangle(pen, 0, top, img.Width - 1, height - 1);
			}

			if (Slicer.MembersSelectedCaptions != null) {
				using (StringFormat align = new StringFormat()) {
					align.Alignment = StringAlignment.Near;
					align.LineAlignment = StringAlignment.Center;

					string text = Slicer.MembersSelectedCaptions.Join(", ");
					using (Font textFont = textFmt.GetFont())
					using (SolidBrush valueBrush = new SolidBrush(textFmt.ForeColor != Color.Empty ? textFmt.ForeColor : Color.Black)) {
						g.DrawString(text, textFont, valueBrush, new RectangleF(1, top + 1, img.Width - 2, height - 2), align);
					}
				}
			}
		}


	}
}
