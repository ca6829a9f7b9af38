/*
 * Adds web layout data to the shared viewport model: a z-order, a bounding rectangle and a
 * background colour, with zindex and backcolor read from and written to XML through the base
 * class's element overrides. Two static helpers support placing floating objects: one tests an
 * object against a rectangle and gives its offset, the other measures a range's position and size
 * from visible column widths and row heights. WebViewportCollection makes its collection create
 * WebViewports.
 */
using SpreadsheetGear;
using System.Drawing;
using System.Xml;
using TalmeVio.Model;
using TalmeVio.Repository;

namespace TalmeVio.Web.Mvc.Model
{
	public class WebViewport : Viewport, IFloatingWebObject
	{
		public int ZIndex { get; set; }
		public RectangleF BoundingRectangle { get; set; }
		public System.Drawing.Color BackgroundColour { get; set; }

        public WebViewport()
        {
            // New viewports print by default.
            PrintObject = true;
        }

        protected override void WriteElements(XmlWriter writer)
		{
            writer.WriteElementString("zindex", this.ZIndex.ToString());
			// An empty colour writes no element, so reading it back leaves BackgroundColour at
			// Empty.
			if (this.BackgroundColour != System.Drawing.Color.Empty)
			{
				writer.WriteElementString("backcolor", System.Drawing.ColorTranslator.ToHtml(this.BackgroundColour));
			}
		}

		/// <summary>
		/// Returns true only for the two names it consumed; any other element is reported as not
		/// handled.
		/// </summary>
		protected override bool ReadElement(XmlReader reader)
		{
			switch (reader.LocalName)
			{
				case "backcolor":
					BackgroundColour = System.Drawing.ColorTranslator.FromHtml(reader.ReadElementContentAsString());
					return true;
				case "zindex":
					ZIndex = reader.ReadElementContentAsInt();
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// ObjLocation is the object's offset from the rectangle's top-left: a rect at (100, 50)
		/// and an object at (130, 70) give (30, 20). With IncludeObjectsOutsideViewport every
		/// object counts, and its offset may be negative.
		/// </summary>
		public static bool Contains(System.Drawing.RectangleF rect, IFloatingWebObject obj, bool IncludeObjectsOutsideViewport, out System.Drawing.PointF ObjLocation)
		{
			System.Drawing.RectangleF r2 = new System.Drawing.RectangleF(obj.Left, obj.Top, obj.Width, obj.Height);
			if (IncludeObjectsOutsideViewport || rect.IntersectsWith(r2))
			{
				ObjLocation = new System.Drawing.PointF(r2.Left - rect.Left, r2.Top - rect.Top);
				return true;
			}
			else
			{
				ObjLocation = PointF.Empty;
				return false;
			}
		}

		/// <summary>
		/// X and Y sum the visible column widths left of the range and the visible row heights
		/// above it; width and height sum the range's own visible columns and rows, in WebSheet's
		/// units. A range at column 2 after columns of 64 and 30 gets X = 94. With addBorders, each
		/// outer edge that has a border line adds 1.
		/// </summary>
		public static RectangleF CalcDivSize(WebBook book, IRange rng, bool addBorders = false)
		{
			IWorksheet sheet = rng.Worksheet;
			WebSheet wSheet = (WebSheet)book.Worksheets[rng.Worksheet.Name];
			if (wSheet == null) // sheet doesn't exist?
				return Rectangle.Empty;

			float initWidth = 0, initHeight = 0, width = 0, height = 0;
			IRange cell;
			for (int rows = 0; rows < rng.Column; rows++)
			{
				cell = sheet.Cells[0, rows];
				if (!wSheet.ColumnHidden(cell))
					initWidth += wSheet.ColumnWidth(cell);
			}

			for (int cols = 0; cols < rng.Row; cols++)
			{
				cell = sheet.Cells[cols, 0];
				if (!wSheet.RowHidden(cell))
					initHeight += wSheet.RowHeight(cell);
			}

			for (int rows = 0; rows < rng.ColumnCount; rows++)
			{
				cell = rng.Cells[0, rows];
				if (!wSheet.ColumnHidden(cell))
					width += wSheet.ColumnWidth(cell);
			}

			for (int cols = 0; cols < rng.RowCount; cols++)
			{
				cell = rng.Cells[cols, 0];
				if (!wSheet.RowHidden(cell))
					height += wSheet.RowHeight(cell);
			}

			if (addBorders)
            {
				SpreadsheetGear.IRange rangeTopLeft, rangeBottomRight;
				rangeTopLeft = rng.Cells[0, 0];
				rangeBottomRight = rng.Cells[rng.RowCount - 1, rng.ColumnCount - 1];

				if (rangeTopLeft.Borders[SpreadsheetGear.BordersIndex.EdgeLeft].LineStyle != SpreadsheetGear.LineStyle.None)
					width += 1;

				if (rangeBottomRight.Borders[SpreadsheetGear.BordersIndex.EdgeRight].LineStyle != SpreadsheetGear.LineStyle.None)
					width += 1;

				if (rangeTopLeft.Borders[SpreadsheetGear.BordersIndex.EdgeTop].LineStyle != SpreadsheetGear.LineStyle.None)
					height += 1;

				if (rangeBottomRight.Borders[SpreadsheetGear.BordersIndex.EdgeBottom].LineStyle != SpreadsheetGear.LineStyle.None)
					height += 1;
			}

			return new RectangleF(initWidth, initHeight, width, height);
		}
	}


	public class WebViewportCollection : ViewportCollection
	{
		protected override Viewport New(XmlReader reader)
		{
			return new WebViewport();
		}

		public override Viewport NewViewport()
		{
			return new WebViewport();
		}
	}
}
