/*
 * Renders one small-multiple chart as a floating HTML object on a spreadsheet page. Render picks
 * one of two paths. The JSON path hands the work to SmallMultipleChartJsonRenderer. The image path
 * builds a positioned div that holds either validation messages or a grid of title panels around a
 * PNG chart control, plus an optional legend. The image path changes the chart's point-to-pixel
 * ratio and its ChartWidth/ChartHeight, and it parents the shared chart control into CenterPanel;
 * its finally block resets the ratio and detaches the control again. In the non-embedded mode,
 * image URLs are recorded in the shared SpreadsheetViewState.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.DataVisualization.Charting;
using System.Web.UI.HtmlControls;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.Analytics;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
	/// <summary>
	/// Serialises the small multiple at index m_SmallMultIndex on sheet m_SheetName, for either a
	/// web book or an analytics book.
	/// </summary>
	public class SmallMultipleSerialiser : FloatingObjectSerialiser
	{
		TalmeVio.Web.Mvc.Model.SmallMultipleChart m_Chart;
		string m_SheetName;
		int m_SmallMultIndex;
		/// <summary>
		/// Read once in the constructor; when true, LeftAdjustment and TopAdjustment return 0.
		/// </summary>
		bool _isDashboardSheet;
		SpreadsheetViewState m_ssViewState;
		TalmeVio.View.CssWriter m_fmtWriter;
		/// <summary>
		/// Null unless the analytics constructor was used; RenderV91 branches on this to choose the
		/// URL book kind, the CSS class and the GUID.
		/// </summary>
		private Book _analyticsbook;

		public SmallMultipleSerialiser(WebBook Book, int Zoom, TalmeVio.Web.Mvc.Model.SmallMultipleChart Chart, string SheetName, int SmallMultIndex, SpreadsheetViewState ssViewState)
			: base(Book, Zoom)
		{
			m_Chart = Chart;
			m_SheetName = SheetName;
			m_SmallMultIndex = SmallMultIndex;
			m_ssViewState = ssViewState;
			m_fmtWriter = new TalmeVio.View.CssWriter();
			// The indexer lookup needs SheetName to name an existing worksheet in Book.
			_isDashboardSheet = Book.Worksheets[m_SheetName].IsDashboard;
		}

		//Variant for Analytics
		public SmallMultipleSerialiser(Book Book, int Zoom, TalmeVio.Web.Mvc.Model.SmallMultipleChart Chart, string SheetName, int SmallMultIndex, SpreadsheetViewState ssViewState)
			: this(Book.WebBook, Zoom, Chart, SheetName, SmallMultIndex, ssViewState)
		{
			// Set after the chained constructor has run, so the base serialiser still works
			// against the analytics book's WebBook.
			_analyticsbook = Book;
		}
		protected override IFloatingWebObject FloatingObject
		{
			get
			{
				return m_Chart;
			}
		}

		public string BaseUrl
		{
			get;
			set;
		}

		public bool WriteImage
		{
			get;
			set;
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// Set before either path so both render with the book's culture.
			m_Chart.WebChart.CurrentCulture = Book.CurrentCulture;
			// WriteImage forces the image path even when the chart is flagged for the JSON path.
			if (WriteImage)
				RenderV91(writer);
			else if (m_Chart.UseNewSmallMultiples)
				RenderV92(writer);
			else
				RenderV91(writer);
		}

		private void RenderV92(HtmlTextWriter writer)
		{
			var viewer = SmallMultipleChartJsonRenderer.Create(DataEngine, Book, m_Chart);
			var control = viewer.GetControl(m_SmallMultIndex);

			// The JSON control gets the same position attributes that the image path puts on its
			// outer div.
			AddPositionAttributes(control);
			Controls.Add(control);

			base.Render(writer);
		}

		private void RenderV91(HtmlTextWriter writer)
		{
			//make base element
			var GraphDiv = new HtmlGenericControl("div");

			//add control state
			if (!InteractionControlsVisible)
			{
				GraphDiv.Attributes["xl3-ctrls"] = "false";
			}
			// When BaseUrl is empty the prefix is null, so the image URL starts at the renderer
			// page name, relative to the current page.
			string url = string.IsNullOrEmpty(BaseUrl) ? null : BaseUrl + "/Webform/";

			GraphDiv.EnableViewState = false;
			// The ID carries the small-multiple index, for example "SM_3" for index 3.
			GraphDiv.ID = "SM_" + m_SmallMultIndex.ToString();

			//book and sheet info
			string urlBookKind;
			string baseClassName;
			Guid bookGuid;
			if (_analyticsbook == null)
			{
				urlBookKind = "w";
				baseClassName = "xl3-smc";
				bookGuid = Book.Guid;
				//add the border
				GraphDiv.Style["border"] = "1px solid " + (m_Chart.Template.BorderColor == Color.Empty ? "transparent" : ColorTranslator.ToHtml(m_Chart.Template.BorderColor));
			}
			else
			{
				urlBookKind = "a";
				baseClassName = "xl3-smc xl3-ab-smc";
				bookGuid = _analyticsbook.Guid;
			}

			GraphDiv.Attributes["class"] = baseClassName;

			//add background
			var clr = m_Chart.Template.BackColor;
			if (clr != Color.Empty)
			{
				GraphDiv.Style["background-color"] = ColorTranslator.ToHtml(m_Chart.Template.BackColor);
			}

			// The chart GUID and the numeric data source type are emitted as attributes on the
			// outer div.
			GraphDiv.Attributes["guid"] = m_Chart.Guid.ToString();
			GraphDiv.Attributes["dst"] = ((int)m_Chart.DataSourceType).ToString();
			AddPositionAttributes(GraphDiv);
			Controls.Add(GraphDiv);

			var validationResults = m_Chart.Validate();

			// Zero means no validation flag is set; any other value replaces the chart with a text
			// explanation.
			if (validationResults == 0)
			{
				CreateChartAndPanels(writer, GraphDiv, url, urlBookKind, bookGuid);
			}
			else
			{
				var lblDiv = new HtmlGenericControl("div");
				lblDiv.Attributes["class"] = "xl3-smc-validation label";
				lblDiv.InnerText = GetValidationMessage(validationResults);
				GraphDiv.Controls.Add(lblDiv);
				// Both branches end in a single base.Render call: CreateChartAndPanels makes its
				// own call, and this branch makes this one.
				base.Render(writer);
			}
		}

		/// <summary>
		/// Joins the message for each set flag, in a fixed order, with newlines between them. For
		/// example, NoMeasures|NoBusinessChartSeries yields two lines and no trailing newline.
		/// </summary>
		string GetValidationMessage(TalmeVio.Model.SmallMultipleChart.ValidationResults res)
		{
			string ret = "";
			string sep = "";

			GetValidationFlagMessage(res, TalmeVio.Model.SmallMultipleChart.ValidationResults.NoMeasures, ref ret, ref sep);
			GetValidationFlagMessage(res, TalmeVio.Model.SmallMultipleChart.ValidationResults.NoBusinessChartLevel, ref ret, ref sep);
			GetValidationFlagMessage(res, TalmeVio.Model.SmallMultipleChart.ValidationResults.NoBusinessChartSeries, ref ret, ref sep);

			return ret;
		}

		/// <summary>
		/// Appends the resource text for flag when every bit of flag is set in res. sep is empty
		/// until the first append, which keeps a leading newline out of the result.
		/// </summary>
		static void GetValidationFlagMessage(TalmeVio.Model.SmallMultipleChart.ValidationResults res, TalmeVio.Model.SmallMultipleChart.ValidationResults flag, ref string ret, ref string sep)
		{
			if ((res & flag) == flag)
			{
				ret += sep + TextResources.GetString("SmallMultipleChart.ValidationResults." + flag.ToString());
				sep = "\n";
			}
		}
		private void CreateChartAndPanels(HtmlTextWriter writer, HtmlGenericControl GraphDiv, string UrlPrefix, string bookType, Guid bookGuid)
		{
			try
			{
				m_Chart.WebChart.ChartControl.EnableViewState = false;
				m_Chart.WebChart.ChartControl.ImageType = ChartImageType.Png;
				// The chart uses image-map rendering, and the map is enabled only when the chart
				// can highlight.
				m_Chart.RenderType = RenderType.ImageMap;
				m_Chart.WebChart.ChartControl.IsMapEnabled = m_Chart.CanHighlight;
				m_Chart.WebChart.ChartControl.ImageStorageMode = ImageStorageMode.UseImageLocation;

				var mainPanel = new HtmlGenericControl("div");
				mainPanel.Attributes["class"] = "chartpanel";
				var renderer = new SmallMultipleChartRenderer(DataEngine, Book, m_Chart);

				// The legend is built before the panels, but it is placed only after the main
				// panel has been added.
				HtmlGenericControl LegendHolderDiv = CreateLegend(renderer);

				var TopPanel = new HtmlGenericControl("div");
				var LeftPanel = new HtmlGenericControl("div");
				var CenterPanel = new HtmlGenericControl("div");
				var RightPanel = new HtmlGenericControl("div");
				var BottomPanel = new HtmlGenericControl("div");

				TopPanel.Attributes["class"] = "toppanel";
				LeftPanel.Attributes["class"] = "leftpanel";
				CenterPanel.Attributes["class"] = "centerpanel";
				RightPanel.Attributes["class"] = "rightpanel";
				BottomPanel.Attributes["class"] = "bottompanel";

				// Padding is in points and is converted to whole pixels. For example, a top
				// padding of 10pt at a ratio of 1.333 gives Math.Round(13.33) = 13px.
				int topPixels = (int)Math.Round(m_Chart.ChartPanelPadding.Top * Book.WindowInfo.PointToPixelRatio);
				int leftPixels = (int)Math.Round(m_Chart.ChartPanelPadding.Left * Book.WindowInfo.PointToPixelRatio);
				int rightPixels = (int)Math.Round(m_Chart.ChartPanelPadding.Right * Book.WindowInfo.PointToPixelRatio);
				int bottomPixels = (int)Math.Round(m_Chart.ChartPanelPadding.Bottom * Book.WindowInfo.PointToPixelRatio);

				TopPanel.Style["height"] = topPixels.ToString() + "px";
				LeftPanel.Style["width"] = leftPixels.ToString() + "px";
				RightPanel.Style["width"] = rightPixels.ToString() + "px";
				BottomPanel.Style["height"] = bottomPixels.ToString() + "px";

				// The shared chart control is parented here; the finally block removes it from
				// this parent after rendering.
				CenterPanel.Controls.Add(m_Chart.WebChart.ChartControl);

				bool topVisible, bottomVisible, leftVisible, rightVisible;

				// With HideUnusedPanels, the renderer decides which sides need title panels;
				// otherwise all four are shown.
				if (m_Chart.HideUnusedPanels)
					renderer.RequiredTitlePositions(m_Chart.YAxisTitle, m_Chart.XAxisTitle, m_Chart.Y2AxisTitle, out topVisible, out bottomVisible, out leftVisible, out rightVisible);
				else
				{
					topVisible = leftVisible = rightVisible = bottomVisible = true;
				}

				// The order in which panels are added sets their DOM order: top, left, center,
				// right, bottom.
				if (topVisible)
					mainPanel.Controls.Add(TopPanel);

				if (leftVisible)
					mainPanel.Controls.Add(LeftPanel);

				mainPanel.Controls.Add(CenterPanel);

				if (rightVisible)
					mainPanel.Controls.Add(RightPanel);

				if (bottomVisible)
					mainPanel.Controls.Add(BottomPanel);

				GraphDiv.Controls.Add(mainPanel);

				if (LegendHolderDiv != null)
				{
					// Left and Top legends go in at index 0 so they come before mainPanel in the
					// DOM; every other position goes after it.
					switch (m_Chart.Template.Legend.Position)
					{
						case Positions.Left:
						case Positions.Top:
							GraphDiv.Controls.AddAt(0, LegendHolderDiv);
							break;
						default:
							GraphDiv.Controls.Add(LegendHolderDiv);
							break;
					}
				}

				// The ratio has to be applied before the non-chart space is measured, because both
				// measurements take it as input.
				m_Chart.UpdatePointToPixelRatio(Book.WindowInfo.PointToPixelRatio);

				var width = m_Chart.GetHorizontalNonChartSpace(Book.WindowInfo.PointToPixelRatio, leftVisible, rightVisible);

				var height = m_Chart.GetVerticalNonChartSpace(Book.WindowInfo.PointToPixelRatio, topVisible, bottomVisible);

				// Side panels fill the chart height minus the vertical space taken by the visible
				// top and bottom panels.
				LeftPanel.Style["height"] = RightPanel.Style["height"] = (m_Chart.Height - height).ToString("0") + "px";

				// The plot area is shrunk by that space but never below 10. For example,
				// ChartWidth 300 with 320 of non-chart space gives 10, not -20.
				m_Chart.ChartWidth = Math.Max(m_Chart.ChartWidth - width, 10);
				m_Chart.ChartHeight = Math.Max(m_Chart.ChartHeight - height, 10);

				Color pageColour = m_Chart.PageTitles.Format.ForeColor;
				Color sectionColour = m_Chart.SectionTitles.Format.ForeColor;

				if (pageColour.IsEmpty)
					pageColour = Color.Black;

				if (sectionColour.IsEmpty)
					sectionColour = Color.Black;

				var pageFmt = m_Chart.PageTitles.Format;
				var sectionFmt = m_Chart.SectionTitles.Format;

				var chartSize = new Size((int)m_Chart.ChartWidth, (int)m_Chart.ChartHeight);
				var padding = new Padding(topPixels, rightPixels, bottomPixels, leftPixels);

				// Top and bottom titles use the page-title format. Left and right titles are
				// rotated and use the section-title format. The renderer supplies each label's
				// location, size and index.
				renderer.CreateTitles(chartSize, padding, m_Chart.YAxisTitle, m_Chart.XAxisTitle, m_Chart.Y2AxisTitle,
					(loc, size, index, text, ismeasure) => TopPanel.Controls.Add(CreateLabel(loc, size, index, text, pageFmt)),
					(loc, size, index, text, ismeasure) => BottomPanel.Controls.Add(CreateLabel(loc, size, index, text, pageFmt)),
					(loc, size, index, text, ismeasure) => LeftPanel.Controls.Add(CreateRotatedLabel(loc, size, index, text, sectionFmt)),
					(loc, size, index, text, ismeasure) => RightPanel.Controls.Add(CreateRotatedLabel(loc, size, index, text, sectionFmt))
				);

				// The image location is set only after the final chart size has been applied, so
				// an embedded PNG is saved at that size.
				SetImageUrl(UrlPrefix, bookType, bookGuid);

				base.Render(writer);
			}
			finally
			{
				// Runs even when rendering throws, so the chart's ratio is always reset and the
				// control always detached.
				m_Chart.ResetPointToPixelRatio();
				m_Chart.WebChart.ChartControl.Parent.Controls.Remove(m_Chart.WebChart.ChartControl);
			}
		}

		/// <summary>
		/// Builds a renderer URL from the book kind ("w" or "a"), the book GUID, the URL-encoded
		/// sheet name and the small-multiple index. The current tick count is appended so each
		/// render produces a different URL.
		/// </summary>
		private void SetImageUrl(string urlPrefix, string bookType, Guid bookGuid)
		{
			//note needs to match reporting server renderer code - SmallMultipleChartRenderer.aspx.cs
			var imageUrl = urlPrefix + "SmallMultipleChartRenderer.aspx?" +
				 "bt=" + bookType +
				 "&guid=" + bookGuid.ToString() +
				 "&s=" + HttpUtility.UrlEncode(m_SheetName) +
				 "&sm=" + m_SmallMultIndex.ToString() +
				 "&t=" + DateTime.Now.Ticks.ToString();

			// In embedded mode the PNG is saved at once and inlined as a data URI, and the built
			// URL is kept in the callbackImageUrl attribute. Otherwise the chart points at the
			// URL, and the URL is recorded in the view state's Images list.
			if (AppSettings.ChartImageEncodeSmallMultiple)
			{
				string base64;
				using (var ms = new System.IO.MemoryStream())
				{
					m_Chart.WebChart.ChartControl.SaveImage(ms, ChartImageFormat.Png);
					base64 = Convert.ToBase64String(ms.ToArray());
				}
				m_Chart.WebChart.ChartControl.ImageLocation = "data:image/png;base64," + base64 + "#NOGUIDPARAM";
				m_Chart.WebChart.ChartControl.Attributes["callbackImageUrl"] = imageUrl;
			}
			else
			{
				m_Chart.WebChart.ChartControl.ImageLocation = imageUrl + "#NOGUIDPARAM";
				m_ssViewState.Images.Add(imageUrl);
			}
		}

		/// <summary>
		/// Returns null when the legend is disabled; CreateChartAndPanels then skips legend
		/// placement.
		/// </summary>
		HtmlGenericControl CreateLegend(SmallMultipleChartRenderer renderer)
		{
			float LegendWidth = 0.0F;
			float LegendHeight = 0.0F;
			HtmlGenericControl LegendHolderDiv = null;

			if (m_Chart.Template.Legend.Enabled)
			{
				LegendHolderDiv = new HtmlGenericControl("div");
				switch (m_Chart.Template.Legend.Position)
				{
					// Left, Right and any other position fall into the vertical layout; only Top
					// and Bottom are laid out horizontally.
					case Positions.Left:
					case Positions.Right:
					default:
						LegendHolderDiv.Attributes["class"] = "legendpanel legend-vertical";
						// The legend's width or height in points is scaled to pixels and formatted
						// with no decimals, for example 120pt × 1.25 = "150px".
						LegendWidth = m_Chart.Template.Legend.Width * Book.WindowInfo.PointToPixelRatio;
						LegendHolderDiv.Style["width"] = LegendWidth.ToString("0") + "px";
						LegendHolderDiv.Style["height"] = "100%";
						break;
					case Positions.Top:
					case Positions.Bottom:
						LegendHolderDiv.Attributes["class"] = "legendpanel legend-horizontal";
						LegendHolderDiv.Style["clear"] = "left";
						LegendHeight = m_Chart.Template.Legend.Height * Book.WindowInfo.PointToPixelRatio;
						LegendHolderDiv.Style["padding-left"] = "32px";
						LegendHolderDiv.Style["height"] = LegendHeight.ToString("0") + "px";
						break;
				}

				// The legend's format CSS is written after the layout styles, so it can override
				// them.
				m_fmtWriter.WriteCss(m_Chart.Template.Legend.Format, LegendHolderDiv.Style);

				WriteLegendItems(renderer, LegendHolderDiv);
			}
			return LegendHolderDiv;
		}

		private void WriteLegendItems(SmallMultipleChartRenderer renderer, HtmlGenericControl LegendHolderDiv)
		{
			// -1 means nothing is selected, because the legend positions compared against it are
			// never negative.
			int selectedIndex = Book.LastActionInfo.SmallMultipleClickInfo == null ? -1 : Book.LastActionInfo.SmallMultipleClickInfo.LegendToHighlight;

			renderer.CreateLegend(
				(axis, pos, caption, color) =>
				{
					var item = WriteLegendItem(LegendHolderDiv, caption, color);

					// Axis 0 items are tagged with a category index; all other axes get a series
					// index.
					string attributeName = axis == 0 ? "catidx" : "seridx";

					item.Attributes[attributeName] = pos.ToString();

					if (pos == selectedIndex)
					{
						// Appended to the existing "legenditem" class, giving "legenditem
						// xl3-selected".
						item.Attributes["class"] += " xl3-selected";
					}
				}
			, tl =>
			{
				var item = WriteLegendItem(LegendHolderDiv, tl.Caption, tl.Color);
				item.Attributes["guid"] = tl.Guid.ToString();
			});
		}

		//MUST keep this in sync w/ ReportingService.DrawSmallMultipleLegend in Reporting Server
		private static HtmlGenericControl WriteLegendItem(HtmlGenericControl LegendHolderDiv, string text, Color color)
		{
			var itemHolderDiv = new HtmlGenericControl("div");
			var colorDiv = new HtmlGenericControl("div");
			var textDiv = new HtmlGenericControl("div");

			itemHolderDiv.Attributes["class"] = "legenditem";
			colorDiv.Attributes["class"] = "legendcolor";
			textDiv.Attributes["class"] = "legendtext";
			colorDiv.Style["background-color"] = ColorTranslator.ToHtml(color);
			textDiv.InnerText = text;

			itemHolderDiv.Controls.Add(colorDiv);
			itemHolderDiv.Controls.Add(textDiv);

			LegendHolderDiv.Controls.Add(itemHolderDiv);

			return itemHolderDiv;
		}

		/// <summary>
		/// Absolutely places a title div using the renderer's location and size, then applies the
		/// cell format CSS.
		/// </summary>
		private HtmlGenericControl CreateLabel(Point loc, Size size, int index, string text, TalmeVio.Model.CellFormat fmt)
		{
			var lblDiv = new HtmlGenericControl("div");
			lblDiv.Attributes["class"] = "title";
			lblDiv.Attributes["idx"] = index.ToString();
			lblDiv.InnerText = text;
			lblDiv.Style["left"] = loc.X.ToString() + "px";
			lblDiv.Style["top"] = loc.Y.ToString() + "px";
			lblDiv.Style["width"] = size.Width.ToString() + "px";
			lblDiv.Style["height"] = size.Height.ToString() + "px";
			m_fmtWriter.WriteCss(fmt, lblDiv.Style);
			return lblDiv;
		}

		/// <summary>
		/// Identical to CreateLabel except that width and height are swapped, so the box matches
		/// the rotated text. For example, a size of 200×20 becomes a div 20px wide and 200px high.
		/// </summary>
		private HtmlGenericControl CreateRotatedLabel(Point loc, Size size, int index, string text, TalmeVio.Model.CellFormat fmt)
		{
			var lblDiv = new HtmlGenericControl("div");
			lblDiv.Attributes["class"] = "title";
			lblDiv.Attributes["idx"] = index.ToString();
			lblDiv.InnerText = text;
			lblDiv.Style["left"] = loc.X.ToString() + "px";
			lblDiv.Style["top"] = loc.Y.ToString() + "px";
			lblDiv.Style["width"] = size.Height.ToString() + "px";
			lblDiv.Style["height"] = size.Width.ToString() + "px";
			m_fmtWriter.WriteCss(fmt, lblDiv.Style);
			return lblDiv;
		}

		/// <summary>
		/// Adds one pixel to the base width; HeightAdjustment does the same for height.
		/// </summary>
		public override int WidthAdjustment
		{
			get
			{
				return 1;
			}
		}

		public override int HeightAdjustment
		{
			get
			{
				return 1;
			}
		}
		/// <summary>
		/// On dashboard sheets no left or top offset is applied; other sheets use the base
		/// adjustment.
		/// </summary>
		public override int LeftAdjustment
		{
			get
			{
				return _isDashboardSheet ? 0 : base.LeftAdjustment;
			}
		}

		public override int TopAdjustment
		{
			get
			{
				return _isDashboardSheet ? 0 : base.TopAdjustment;
			}
		}

		#region Constants

		const int LabelTextHeight = 23;
		const int ColumnTitleTop = 2;
		const int RowTitleLeft = 0;

		#endregion
	}
}
