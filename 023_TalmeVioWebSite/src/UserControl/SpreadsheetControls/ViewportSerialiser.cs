using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Path = TalmeVio.Web.Path;
using Color = System.Drawing.Color;
using SpreadsheetGear;
using Model = TalmeVio.Model;
using WebModel = TalmeVio.Web.Mvc.Model;
using TalmeVio;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
	public class ViewportSerialiser : RangeSerialiserBase
	{
		ControlFactory _controlFactory;
		ControlFactory ControlFactory
		{
			get
			{
				if (_controlFactory == null)
				{
					// The factory is built once, on first use. It uses the floating object's sheet
					// when there is one, and otherwise the active sheet.
					var wsht = _objectSheet ?? Book.ActiveWebSheet;
					_controlFactory = new ControlFactory(DataEngine, Book, wsht, Zoom, BaseUrl, m_ssvState);
				}

				return _controlFactory;
			}
		}

		WebModel.WebSheet _objectSheet;
		WebModel.IFloatingWebObject _floatingObject;
		Model.Shapes.IShape _shapeObject;

		const int GroupingNumberBoxSize = 16;
		float _scaleX;
		float _scaleY;
		float _scaledWidth;
		float _scaledHeight;

		HtmlGenericControl _dummyCtrl;

		public bool PositionAbsolute { get; set; }
		public bool ExpandRangeForMerge { get; set; }

		public ViewportSerialiser(WebModel.WebBook book, int zoom, SpreadsheetViewState ssvState, Model.Padding cssCellPadding)
			: this(book, zoom, ssvState, cssCellPadding, null, null)
		{ }

		public ViewportSerialiser(WebModel.WebBook book, int zoom, SpreadsheetViewState ssvState, Model.Padding cssCellPadding, WebModel.WebViewport viewport, string viewportSheetName) : base(book, zoom, ssvState, cssCellPadding, viewport, viewportSheetName)
		{
			PositionAbsolute = true;
			ExpandRangeForMerge = true;
			_dummyCtrl = new HtmlGenericControl("div");

			if (m_Viewport != null && Book != null)
			{
				switch (m_Viewport.Type)
				{
					case Model.Viewport.Types.Floating:
					case Model.Viewport.Types.Scrollable:
					case Model.Viewport.Types.Stretched:
					case Model.Viewport.Types.Cameo:
						Range = m_Viewport.IsValid ? Book.Workbook.Worksheets[m_ViewportSheetName].EvaluateRange(m_Viewport.Range.GetAddress(true, true, true)) : null;
						if (Range != null && Range.CellCount == 1 && Range.MergeCells)
							Range = Range.MergeArea;	// Merge area always includes more than one cell
						break;
					case Model.Viewport.Types.Camera:
						switch (m_Viewport.FloatingObjectType)
						{
							case Model.FloatingObjectTypes.Region:
								// do nothing
								break;
							case Model.FloatingObjectTypes.SpreadsheetChart:
								_floatingObject = book.FindWebChart(m_Viewport.FloatingObjectSheetName, m_Viewport.FloatingObjectID, out _objectSheet);
								break;
							case Model.FloatingObjectTypes.ShapeGroup:
								_shapeObject = book.FindGroupedShape(m_Viewport.FloatingObjectSheetName, m_Viewport.FloatingObjectID, out _objectSheet);
								break;
							case Model.FloatingObjectTypes.SmallMultipleChart:
								// Guid.Parse throws if the stored ID is not a GUID.
								var smc = (WebModel.SmallMultipleChart)book.FindSmallMultipleChart(Guid.Parse(m_Viewport.FloatingObjectID));
								_floatingObject = smc;
								// The owning sheet is the first one that contains the chart. It is
								// null if no sheet holds it.
								_objectSheet = (WebModel.WebSheet)book.Worksheets.FirstOrDefault(ws => ws.SmallMultipleCharts.Contains(smc));
								break;
							case Model.FloatingObjectTypes.Treemap:
								var tree = (WebModel.Treemap)book.FindTreemap(Guid.Parse(m_Viewport.FloatingObjectID));
								_floatingObject = tree;
								_objectSheet = (WebModel.WebSheet)book.Worksheets.FirstOrDefault(ws => ws.Treemaps.Contains(tree));
								break;
						}
						break;
				}
			}
		}

		#region Rendering

		/// <summary>
		/// A range viewport resolves its sheet from the range. Object viewports use the sheet found
		/// in the constructor.
		/// </summary>
		private WebModel.WebSheet ViewportTargetSheet => Range != null ? Book.WebSheets[Range.Worksheet.Name] : _objectSheet;

		protected override void Render(HtmlTextWriter writer)
		{
			// There is nothing to draw without a range, chart or shape, so no markup is written.
			if (Range == null && _floatingObject == null && _shapeObject == null)
				return;		// Must have the underlying floating object

			m_Div.Supress = SupressContainerDiv;
			if (IsCameraObject)
				SetupCameraDiv();

			IEnumerable<WebModel.IFloatingWebObject> chartList;
			if (Range != null)
			{
				CreateViewportPanes();
			}
			else if (_floatingObject != null || _shapeObject != null)
			{ // FLOATING CHART, SMALLMULTIPLE OR TREEMAP serialisation
				var sheet = ViewportTargetSheet;
				if (_floatingObject != null)
					chartList = new[] { _floatingObject };
				else if (_shapeObject.Type == Model.Shapes.Types.Group)
				{
					var list = new List<WebModel.IFloatingWebObject>();
					foreach (var item in ((Model.Shapes.GroupedShape)_shapeObject).GroupedItems)
					{
						WebModel.WebSheet currentSheet;
						var chart = Book.FindWebChart(sheet.Name, item.Name, out currentSheet);
						if (chart != null)
							list.Add(chart);
					}
					chartList = list;
				}
				else
					throw new NotImplementedException();

				foreach (var cht in chartList)
				{
					var fos = ControlFactory.CreateSerialiser(cht);

					// Charts are placed at the viewport's top-left before their size is set.
					cht.Left = cht.Top = 0;
					// The width and height are reduced by the serialiser's adjustment plus one,
					// scaled by the point-to-pixel ratio, so the chart's resizable border stays
					// inside the viewport.
					cht.Width = m_Viewport.Width - (fos.WidthAdjustment + 1) * Book.WindowInfo.PointToPixelRatio;		// Reduced width and height to prevent the resizable border showing up as a scroll bar.
					cht.Height = m_Viewport.Height - (fos.HeightAdjustment + 1) * Book.WindowInfo.PointToPixelRatio;
					if (cht is IGuidObject) // if it can be redrawn
						ControlFactory.Redraw(cht);					// Ensure status renders afresh.
					fos.InteractionControlsVisible = false;
					// Negative offsets cancel the serialiser's own left and top adjustments, so
					// the chart sits at the viewport origin.
					fos.RelativePosition = new PointF(-fos.LeftAdjustment / Book.WindowInfo.PointToPixelRatio, -fos.TopAdjustment / Book.WindowInfo.PointToPixelRatio);
					m_Div.Controls.Add(fos);
				}
			}

			// A picture link to this viewport gets a cover element that carries the viewport name
			// in the PL attribute.
			if (IsCameraObject && m_Viewport != null && Book.FindPictureLink(m_Viewport.Name) != null)
			{
				// div for custom css marker, not being pixel-perfect matters not - image won't display anyway
				HtmlControl remover;
				// Internet Explorer gets a transparent image instead of an empty div.
				if (Browser.IsIEAnyVersion(Context.Request.Browser))
				{
					remover = new HtmlImage { Src = Path.CombinePath("/Images/Transparent1x1.png") };
				}
				else
				{
					remover = new HtmlGenericControl("div");
				}
				remover.Attributes["class"] = "xl3-ViewportCover";
				remover.Attributes["PL"] = m_Viewport.Name;
				m_Div.Controls.Add(remover);
			}
			
			
			Controls.Add(m_Div);

			base.Render(writer);
		}

		private void SetupCameraDiv()
		{
			m_Div.Attributes["sheet"] = ViewportTargetSheet.Name;
			m_Div.Attributes["class"] = "xl3-Viewport";

			if (m_Viewport.Type == Model.Viewport.Types.Scrollable)
				m_Div.Attributes["class"] += " xl3-ViewportScroll";

			m_Div.Attributes["guid"] = m_Viewport.Guid.ToString();

			// If the viewport has inbuilt padding settings or border attributes in the viewportSerialiser then they need to be applied.
			SetBorder(m_Div, m_Viewport.BorderColor, m_Viewport.BorderWidth, 0, m_Viewport.BorderStyle);
			// An empty or transparent colour counts as having no back colour, so the sheet's
			// colour is tried next.
			if (m_Viewport.BackColor != Color.Empty && !m_Viewport.BackColor.IsTransparent())
				m_Div.Style.Add("background-color", ColorTranslator.ToHtml(m_Viewport.BackColor));
			else
			{
				// Without its own back colour the viewport inherits the worksheet back colour
				var sheetBackColor = ViewportTargetSheet.BackColor;
				if (sheetBackColor != Color.Empty && !sheetBackColor.IsTransparent())
					m_Div.Style.Add("background-color", ColorTranslator.ToHtml(sheetBackColor));
			}

			AddPositionAttributes(m_Div);
		}

		private void ApplyStretch(HtmlControl div)
		{
			var viewportSizeOnSheet = WebModel.WebViewport.CalcDivSize(Book, Range, true);
			
			// Scaling is applied only when the size on the sheet differs from the viewport size by
			// more than 5 on either axis. Smaller differences render at natural size.
			if (Math.Abs(viewportSizeOnSheet.Width - m_Viewport.Width) > 5 || Math.Abs(viewportSizeOnSheet.Height - m_Viewport.Height) > 5)
			{
				_scaleX = m_Viewport.Width / viewportSizeOnSheet.Width;
				_scaleY = m_Viewport.Height / viewportSizeOnSheet.Height;

				if (m_Viewport.Type == Model.Viewport.Types.Cameo)
					_scaleX = _scaleY = Math.Min(_scaleX, _scaleY);

				// Invariant culture keeps a '.' decimal separator, which CSS requires whatever the
				// server locale is.
				div.Style.Add("transform", "scale(" + _scaleX.ToString(CultureInfo.InvariantCulture) + ", " + _scaleY.ToString(CultureInfo.InvariantCulture) + ")");

				string yOrigin = "top";
				string xOrigin = "left";
				// Top and General keep the default origin. Other alignments are used by their
				// lower-cased enum name, for example "bottom".
				if (m_Viewport.VerticalAlignment != Model.CellFormat.VerticalAlignments.Top && m_Viewport.VerticalAlignment != Model.CellFormat.VerticalAlignments.Automatic)
					yOrigin = m_Viewport.VerticalAlignment.ToString().ToLower();
				if (m_Viewport.HorizontalAlignment != Model.CellFormat.HorizontalAlignments.Left && m_Viewport.HorizontalAlignment != Model.CellFormat.HorizontalAlignments.Automatic)
					xOrigin = m_Viewport.HorizontalAlignment.ToString().ToLower();

				div.Style.Add("transform-origin", yOrigin + " " + xOrigin);
			}

			// The unscaled sheet size is stored even when no transform is added.
			// AddPositionAttributes reads it back.
			_scaledWidth = viewportSizeOnSheet.Width;
			_scaledHeight = viewportSizeOnSheet.Height;
		}

		private HtmlGenericControl CreateViewportPanes()
		{
			IWorksheetWindowInfo wsWindowInfo = Range.Worksheet.WindowInfo;

			// See if the range contains any outlining groupings .. the margin display will need to be expanded to accommodate this.
			GroupingCalculator g = new GroupingCalculator(Range);

			bool hasColFreeze = false;
			bool hasRowFreeze = false;
			float widthAdjustForHeading = 0;
			float heightAdjustForHeading = 0;

			// Headings force both freeze strips. They reserve 32 points across and one 16-point
			// grouping box down.
			if (CanDisplayHeadings && wsWindowInfo.DisplayHeadings)
			{
				hasColFreeze = hasRowFreeze = true;
				widthAdjustForHeading += 32;
				heightAdjustForHeading += GroupingNumberBoxSize;
			}

			if (CanDisplayGroupings && wsWindowInfo.DisplayOutline)
				g.CalculateGroupings();

			if (CanFreezePanes && wsWindowInfo.FreezePanes)
			{
				// We want to freeze if the display range includes some (but not all) of the freeze pane
				hasColFreeze = hasColFreeze || (wsWindowInfo.SplitColumns > Range.Column && wsWindowInfo.SplitColumns < Range.Column + Range.ColumnCount);
				hasRowFreeze = hasRowFreeze || (wsWindowInfo.SplitRows > Range.Row && wsWindowInfo.SplitRows < Range.Row + Range.RowCount);
			}

			// Pane index follows the frozen layout: 3 when both rows and columns are frozen, 1
			// when only one is, and 0 when the sheet has no freeze panes.
			int initialPaneIndex = (wsWindowInfo.FreezePanes ? (hasRowFreeze && hasColFreeze) ? 3 : 1 : 0);

			IPane initalPane = wsWindowInfo.Panes[initialPaneIndex];

			float colFreezePixelOffset = 0;
			float rowFreezePixelOffset = 0;

			// Work out the offsets to position the floating chart over the available space.
			if (hasColFreeze || hasRowFreeze)
			{
				// The initial pane is scrolled back to the origin so that the frozen offsets below
				// are measured from the start of the sheet.
				initalPane.ScrollColumn = 0;
				initalPane.ScrollRow = 0;

				WebModel.WebSheet sheet = Book.WebSheets[Range.Worksheet.Name];

				if (hasColFreeze)
				{
					for (int cIdx = 0; cIdx < initalPane.ScrollColumn - Range.Column; cIdx++)
						colFreezePixelOffset += PointToPx(sheet.ColumnWidth(Range.Cells[0, cIdx]));
				}
				if (hasRowFreeze)
				{
					for (int rIdx = 0; rIdx < initalPane.ScrollRow - Range.Row; rIdx++)
						rowFreezePixelOffset += PointToPx(sheet.RowHeight(Range.Cells[rIdx, 0]));
				}
				// The heading space is added after the row and column sums, so it is counted once.
				colFreezePixelOffset += PointToPx(widthAdjustForHeading);
				rowFreezePixelOffset += PointToPx(heightAdjustForHeading);


				// Ensure the Pane isn't truly empty (i.e. no heading row or heading column to display)
				if (colFreezePixelOffset == 0)
					hasColFreeze = false;

				if (rowFreezePixelOffset == 0)
					hasRowFreeze = false;
			}


			// Do we need to adjust for headings/freeze panes or not?
			bool adjust = hasColFreeze || hasRowFreeze;

			// Throw the floating chart in a super div if we need to (for the positioning of panes and grouping)
			HtmlGenericControl contentDiv = m_Div;

			// Only the floating chart type has this container
			if (IsCameraObject)
				contentDiv = SetupContainerDiv(contentDiv, adjust);

			if (adjust)
			{
				// Set-up the div to contain sheets and apply the viewport size info
				if (m_Viewport != null && m_Viewport.Type != Model.Viewport.Types.Scrollable)
				{
					// Non-scrollable viewports are scaled and given the unscaled sheet size. The
					// transform then fits them to the viewport.
					ApplyStretch(m_Div);
					m_Div.Style["height"] = PointToPx(_scaledHeight) + "px";
					m_Div.Style["width"] = PointToPx(_scaledWidth) + "px";
				}

				// 3 panes possibilities : not-frozen | top-left | top-right | bottom-left | top | left | main
				// Work out what we need....
				int rowOffset = hasRowFreeze ? initalPane.ScrollRow - Range.Row : 0;
				int colOffset = hasColFreeze ? initalPane.ScrollColumn - Range.Column : 0;
				// Taking the maximum keeps the main pane's end at or past its start, even when the
				// frozen offset reaches the last row or column of the range.
				int maxRow = Math.Max(Range.RowCount - 1, rowOffset);
				int maxCol = Math.Max(Range.ColumnCount - 1, colOffset);

				// Top Left Quadrant
				if (hasRowFreeze && hasColFreeze)
				{
					// Top left has no scrolling. We must have a frozen row and column. We don't want scroll bars and we want to size by the pixel amount calculated
					var topLeft = new ViewportPaneSerialiser(Book, 100, m_ssvState, m_CssCellPadding, m_Viewport, m_ViewportSheetName, "topleft");
					// The top-left pane covers the frozen rows and columns only. The end indices
					// are the offsets minus one, so an offset of 2 covers cells 0 to 1.
					topLeft.Range = Range.Cells[0, 0, rowOffset - 1, colOffset - 1];
					topLeft.AddCustAttr("class", "xl3-freezepane xl3-freezepane-topleft");

					SetupViewport(topLeft);
					SetupViewportSize(topLeft, 0, 0, rowFreezePixelOffset, colFreezePixelOffset);
					topLeft.SupressContainerDiv = false;

					contentDiv.Controls.Add(topLeft);
				}

				// Top
				if (hasRowFreeze)
				{// Top has no scrolling. We must have a frozen row. We don't want scroll bars and we want to size by the pixel amount calculated for height and line up with the top left quad`
					var top = new ViewportPaneSerialiser(Book, 100, m_ssvState, m_CssCellPadding, m_Viewport, m_ViewportSheetName, "top");
					top.Range = Range.Cells[0, hasColFreeze ? colOffset : 0, rowOffset - 1, maxCol];
					top.AddCustAttr("class", "xl3-freezepane xl3-freezepane-top");

					SetupViewport(top);
					SetupViewportSize(top, 0, colFreezePixelOffset, rowFreezePixelOffset, null);
					top.SupressContainerDiv = false;

					contentDiv.Controls.Add(top);
				}

				// Left
				ViewportPaneSerialiser left = null;
				if (hasColFreeze)
				{// left has no scrolling. We must have a frozen col. We don't want scroll bars and we want to size by the pixel amount calculated for width and line up with the top left quad
					left = new ViewportPaneSerialiser(Book, 100, m_ssvState, m_CssCellPadding, m_Viewport, m_ViewportSheetName, "left");
					left.Range = Range.Cells[hasRowFreeze ? rowOffset : 0, 0, maxRow, colOffset - 1];
					left.AddCustAttr("class", "xl3-freezepane xl3-freezepane-left");

					SetupViewport(left);
					SetupViewportSize(left, rowFreezePixelOffset, 0, null, colFreezePixelOffset);
					left.SupressContainerDiv = false;

					contentDiv.Controls.Add(left);
				}

				// Main
				// The main pane adds to the bottom right area
				var main = new ViewportPaneSerialiser(Book, 100, m_ssvState, m_CssCellPadding, m_Viewport, m_ViewportSheetName, "main");
				main.Range = Range.Cells[rowOffset, colOffset, maxRow, maxCol];

				// Left is never null here, because it is always created when hasColFreeze is true.
				// Linking the two ranges lets the frozen and main panes refer to each other.
				if (hasColFreeze && Book.Permissions.IsAllowed[Model.BookPermissions.NewFreezePanes] == Model.PermissionAllowed.Allowed && main.GetSerialiserType() != "virtual") //no frozen pane editing for polymorphic dims
				{
					main.RangeForFrozenPane = left.Range;
					left.RangeForFrozenPane = main.Range;
				}

				main.AddCustAttr("class", "xl3-freezepane xl3-freezepane-main");

				SetupViewport(main);
				SetupViewportSize(main, rowFreezePixelOffset, colFreezePixelOffset, null, null);
				main.SupressContainerDiv = false;

				contentDiv.Controls.Add(main);
			}
			else
			{ // No adjustments needed for headings or row/col freeze panes
				var fill = new ViewportPaneSerialiser(Book, 100, m_ssvState, m_CssCellPadding, m_Viewport, m_ViewportSheetName, "fill");
				fill.Range = Range;

				if (g.ColumnGroupings != null || g.RowGroupings != null)
				{
					int rowOffset = 1;		// Relative in the new pane
					int colOffset = 1;

					if (g.ColumnGroupings != null)
					{		// range groups run horozontally
						// Each outline level adds a 16px box, plus one pixel. For example, 3
						// column levels give 1 + 3*16 + 1 = 50.
						colOffset += ((g.ColumnGroupings.GetUpperBound(1) + 1) * GroupingNumberBoxSize) + 1;	// column boxes stacked across top
						// Column groupings push the content down by a fixed 17px strip.
						rowOffset += 17;
						fill.ColumnGroupings = g.ColumnGroupings;
						fill.ColumnGroupingsRange = Tuple.Create(0, g.ColumnGroupings.GetUpperBound(0));
					}
					if (g.RowGroupings != null)
					{						// range groups run vertically
						// Row groupings push the content right by a fixed 17px strip.
						colOffset += 17;
						rowOffset += ((g.RowGroupings.GetUpperBound(1) + 1) * GroupingNumberBoxSize) + 1;	// column boxes stacked across top
						fill.RowGroupings = g.RowGroupings;
						fill.RowGroupingsRange = Tuple.Create(0, g.RowGroupings.GetUpperBound(0));
					}

					fill.GroupingOffset = new Point(rowOffset, colOffset);
				}

				// No pixel adjustment needed to start where the floating object is :)
				SetupViewport(fill);

				//Do not add the grid div for no frozen panes - when not ViewPort
				fill.SupressContainerDiv = true;

				contentDiv.Controls.Add(fill);
			}

			return contentDiv;
		}

		private HtmlGenericControl SetupContainerDiv(HtmlGenericControl sheetContentDiv, bool hasFreeze)
		{
			HtmlGenericControl theDiv = sheetContentDiv;

			// Don't insert get in the way of the freeze panes.
			if (!hasFreeze)
			{
				var gridContainerDiv = new HtmlGenericControl("div");
				if (m_Viewport.Type != Model.Viewport.Types.Scrollable)
					ApplyStretch(gridContainerDiv);

				gridContainerDiv.Attributes["class"] = "xl3-Viewport-ContentContainer-H-" + m_Viewport.HorizontalAlignment;
				gridContainerDiv.Attributes["class"] += " xl3-Viewport-ContentContainer-V-" + m_Viewport.VerticalAlignment;

				sheetContentDiv.Controls.Add(gridContainerDiv);

				var nestedDiv = new HtmlGenericControl("div");
				nestedDiv.Attributes["class"] = "xl3-Viewport-Content";
				gridContainerDiv.Controls.Add(nestedDiv);

				theDiv = nestedDiv;

				// Content inside the wrapper flows with the wrapper's alignment classes, so the
				// panes are not absolutely positioned.
				PositionAbsolute = false;
			}

			return theDiv;	// return the div to use that will display the wrapped content
		}

		/// <summary>
		/// Returns true if a border definition is specified with non-zero width, non-empty colour, and a style that's not xlNone.
		/// </summary>
		/// <returns>True if the border specification will produce some visible outline around the viewport.</returns>
		private bool HasBorder()
		{
			return HasBorder(m_Viewport.BorderColor, m_Viewport.BorderWidth, m_Viewport.BorderStyle);
		}

		/// <summary>
		/// Returns true if a border definition is specified with non-zero width, non-empty colour, and a style that's not xlNone.
		/// </summary>
		/// <param name="color">Color specification.</param>
		/// <param name="width">Width specification (Pixels).</param>
		/// <param name="style">Style specification.</param>
		/// <returns>True if the border specification will produce some visible outline.</returns>
		private static bool HasBorder(Color color, int width, Model.Borders.BorderStyles style)
		{
			// A border counts only when all three parts are present: a non-empty colour, a
			// positive width and a style other than None.
			return color != Color.Empty && width > 0 && style != Model.Borders.BorderStyles.None;
		}

		public static void SetBorder(HtmlControl ctrl, Color color, int width, int radius, Model.Borders.BorderStyles style)
		{
			if (HasBorder(color, width, style))
			{
				// The class is appended, so existing classes are kept.
				ctrl.Attributes["class"] += " borderbox";	// allows for different theme based styling using css
				ctrl.Style.Add("border", width.ToString(CultureInfo.InvariantCulture) + "px " + View.CssWriter.BorderStyleToCss(style) + " " + ColorTranslator.ToHtml(color));
				
				// A radius is written only when it is positive, so zero adds no rounding.
				if (radius > 0)
					ctrl.Style.Add("border-radius", radius.ToString(CultureInfo.InvariantCulture) + "px");
			}
		}

		#region Adjusted positions based on border settings of viewport

		/// <summary>
		/// Gets the border width adjustment in pixels - returns zero if no border is specified.
		/// </summary>
		private int BorderWidthAdjustment { get { return !HasBorder() ? 0 : m_Viewport.BorderWidth; } }

		/// <summary>
		/// Returns true if the viewport has a border and is of type Floating.
		/// </summary>
		private bool AdjustForBorder { get { return m_Viewport.Type == Model.Viewport.Types.Floating && HasBorder(); } }

		/// <summary>
		/// Left and top shift back by one border width so the content stays inside the border.
		/// </summary>
		public override int LeftAdjustment { get { return base.LeftAdjustment - (AdjustForBorder ? BorderWidthAdjustment : 0); } }
		public override int TopAdjustment { get { return base.TopAdjustment - (AdjustForBorder ? BorderWidthAdjustment : 0); } }
		/// <summary>
		/// A floating viewport with a border grows by the border on both sides plus 2. For example,
		/// a 2px border adds 6.
		/// </summary>
		public override int WidthAdjustment { get { return base.WidthAdjustment + (AdjustForBorder ? BorderWidthAdjustment * 2 + 2 : 0); } }
		public override int HeightAdjustment { get { return base.HeightAdjustment + (AdjustForBorder ? BorderWidthAdjustment * 2 + 2 : 0); } }

		#endregion Adjusted positions based on border settings of viewport

		protected override void AddPositionAttributes(AttributeCollection attrs, CssStyleCollection style)
		{
			// for cameo; synchronise width and height on viewport with scaled width/height values
			if (IsCameraObject)
			{
				// A zero value means ApplyStretch has not run, so the viewport's own size is used.
				if (_scaledWidth == 0)
					_scaledWidth = m_Viewport.Width;
				if (_scaledHeight == 0)
					_scaledHeight = m_Viewport.Height;

				float viewportWidth = m_Viewport.Width;
				float viewportHeight = m_Viewport.Height;
				// clean it all up with try-finally to restore updates viewport values
				try
				{
					m_Viewport.Width = _scaledWidth;
					m_Viewport.Height = _scaledHeight;
					base.AddPositionAttributes(attrs, style);
				}
				finally
				{
					m_Viewport.Width = viewportWidth;
					m_Viewport.Height = viewportHeight;
				}
			}
		}

		private void SetupViewportSize(ViewportPaneSerialiser viewser, float top, float left, float? height, float? width)
		{
			// Null height or width fills the container at 100%. The remaining panes are sized by
			// the frozen offsets.
			viewser.Style["top"] = FloatToPxString(top);
			viewser.Style["left"] = FloatToPxString(left);
			viewser.Style["height"] = (height == null) ? "100%" : FloatToPxString((float)height);
			viewser.Style["width"] = (width == null) ? "100%" : FloatToPxString((float)width);
		}

		private float PointToPx(float f)
		{
			// The result is rounded to whole pixels, so repeated sums stay integral.
			return (float)Math.Round(f * Book.WindowInfo.PointToPixelRatio);
		}

		private string FloatToPxString(float f)
		{
			// The "0" format rounds to a whole number of pixels before the unit is added.
			return f.ToString("0", CultureInfo.InvariantCulture) + "px";
		}

		private void SetupViewport(ViewportPaneSerialiser viewser)
		{
			CopySettings(this, viewser);

			if (ParentViewPorts != null)
				viewser.ParentViewPorts.AddRange(ParentViewPorts);
			
			// Styles set through the Style property are held on a detached div and copied into
			// each pane.
			foreach (string key in _dummyCtrl.Style.Keys)
			{
				viewser.Style.Add(key, _dummyCtrl.Style[key]);
			}

			viewser.PositionAbsolute = PositionAbsolute;
			viewser.ExpandRangeForMerge = ExpandRangeForMerge;
		}
		#endregion Rendering

		protected override WebModel.IFloatingWebObject FloatingObject { get { return m_Viewport; } }

		/// <summary>
		/// This exposes the detached div's styles so callers can style the viewport before it
		/// renders.
		/// </summary>
		public CssStyleCollection Style { get { return _dummyCtrl.Style; } } //required for "ToHtmlString" on Serialisers
	}
}
