/*
 * Serializes the embedded charts of an Excel workbook, read through Office interop, into XML.
 * addChartsNode walks each worksheet's chart objects and writes one Chart element per object with
 * its name, position, visibility and plot settings. Before any chart is read,
 * RemoveCustomChartTypes saves histogram and Pareto bin settings and waterfall fills, and changes
 * waterfall charts to stacked column charts in the live workbook. Both results are keyed by the
 * chart object's 1-based position and attached afterwards. AddChartCommonElements writes the
 * shared settings, data labels and patterns; the last two share one seriescollection element that
 * is built on first use.
 */
namespace TalmeVio.Excel.Publication
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using TalmeVio.Excel.Model;
	using Microsoft.Office.Core;
	using Microsoft.Office.Interop.Excel;
	using Border = Microsoft.Office.Interop.Excel.Border;

	public partial class Charting
	{
		/// <summary>
		/// Chart type codes, compared with XlChartType by casting; the histogram, waterfall and
		/// Pareto codes are used by RemoveCustomChartTypes and GetHistogramSettings.
		/// </summary>
		internal const int xl_ChartType_Treemap = 117;
		internal const int xl_ChartType_Histogram = 118;
		internal const int xl_ChartType_Waterfall = 119;
		internal const int xl_ChartType_Pareto = 122;
		/// <summary>
		/// _app resolves a series range address in IsChartOnRows, _xl3wb is searched for grid
		/// charts by name, and _wb supplies the worksheets and the colour palette.
		/// </summary>
		private Application _app = null;
		private TalmeVio.Excel.Model.Workbook _xl3wb;
		private Microsoft.Office.Interop.Excel.Workbook _wb;

		/// <summary>
		/// Gives the tri-state value's name without the mso prefix; any value outside the five
		/// cases yields null.
		/// </summary>
		private string formatTriState(Microsoft.Office.Core.MsoTriState state)
		{
			switch (state)
			{
				case MsoTriState.msoCTrue:
					return "CTrue";
				case MsoTriState.msoFalse:
					return "False";
				case MsoTriState.msoTriStateMixed:
					return "Mixed";
				case MsoTriState.msoTriStateToggle:
					return "Toggle";
				case MsoTriState.msoTrue:
					return "True";
			}
			return null;
		}

		/// <summary>
		/// LineStyle comes back as an object, so each test uses the Visual Basic late-bound
		/// equality rather than a switch. An automatic style is written as Continuous, and any
		/// style not listed sets no attribute at all.
		/// </summary>
		private void addBorderAttributeLineStyle(Border border, XmlElement parentElement)
		{
			var lineStyle = border.LineStyle;
			if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(lineStyle, XlLineStyle.xlContinuous, false))
			{
				XmlCommon.SetAttribute(parentElement, "LineStyle", "Continuous");
			}
			else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(lineStyle, XlLineStyle.xlDash, false))
			{
				XmlCommon.SetAttribute(parentElement, "LineStyle", "Dash");
			}
			else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(lineStyle, XlLineStyle.xlDashDot, false))
			{
				XmlCommon.SetAttribute(parentElement, "LineStyle", "DashDot");
			}
			else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(lineStyle, XlLineStyle.xlDashDotDot, false))
			{
				XmlCommon.SetAttribute(parentElement, "LineStyle", "DashDotDot");
			}
			else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(lineStyle, XlLineStyle.xlDot, false))
			{
				XmlCommon.SetAttribute(parentElement, "LineStyle", "Dot");
			}
			else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(lineStyle, XlLineStyle.xlDouble, false))
			{
				XmlCommon.SetAttribute(parentElement, "LineStyle", "Double");
			}
			else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(lineStyle, XlLineStyle.xlLineStyleNone, false))
			{
				XmlCommon.SetAttribute(parentElement, "LineStyle", "LineStyleNone");
			}
			else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(lineStyle, XlLineStyle.xlSlantDashDot, false))
			{
				XmlCommon.SetAttribute(parentElement, "LineStyle", "SlantDashDot");
			}
			else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(lineStyle, Microsoft.Office.Interop.Excel.Constants.xlAutomatic, false))
			{
				XmlCommon.SetAttribute(parentElement, "LineStyle", "Continuous");
			}
		}

		//the border's line style and weight attributes
		private void addBorderAttributes(Border border, XmlElement parentElement)
		{
			// Each helper sets its attribute only for a recognized value, so the element may end
			// up with one, both or neither.
			addBorderAttributeLineStyle(border, parentElement);
			addBorderAttributeWeight(border, parentElement);
		}

		//whether any series of the chart, or any of its points, shows a data label
		private bool hasDataLabel(Chart chart)
		{
			// Returns at the first series-level or point-level label it finds, so it walks every
			// point only when there are no labels.
			foreach (Series s in (System.Collections.IEnumerable) ((_Chart) chart).SeriesCollection(System.Type.Missing))
			{
				if (s.HasDataLabels)
					return true;
				foreach (Point p in (System.Collections.IEnumerable) s.Points(System.Reflection.Missing.Value))
				{
					if (p.HasDataLabel)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Weight is also compared late-bound; values other than the four named weights leave
		/// BorderWidth unset.
		/// </summary>
		private void addBorderAttributeWeight(Border border, XmlElement parentElement)
		{
			var weight = border.Weight;
			if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(weight, XlBorderWeight.xlHairline, false))
			{
				XmlCommon.SetAttribute(parentElement, "BorderWidth", "Hairline");
			}
			else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(weight, XlBorderWeight.xlThin, false))
			{
				XmlCommon.SetAttribute(parentElement, "BorderWidth", "Thin");
			}
			else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(weight, XlBorderWeight.xlMedium, false))
			{
				XmlCommon.SetAttribute(parentElement, "BorderWidth", "Medium");
			}
			else if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(weight, XlBorderWeight.xlThick, false))
			{
				XmlCommon.SetAttribute(parentElement, "BorderWidth", "Thick");
			}
		}

		/// <summary>
		/// Builds a System.Drawing font that matches the Excel font and measures the text with it.
		/// Properties that XmlCommon.IsNull flags keep their defaults: Arial for the name, 0 for
		/// the size, and no style flag.
		/// </summary>
		private System.Drawing.SizeF MeasureText(string text, Font font)
		{
			var fontStyle = System.Drawing.FontStyle.Regular;
			var name = "Arial";
			if (!XmlCommon.IsNull(font.Name))
			{
				name = System.Convert.ToString(font.Name);
			}
			var size = default(float);
			if (!XmlCommon.IsNull(font.Size))
			{
				size = System.Convert.ToSingle(font.Size);
			}
			// Each style flag is added only when the property is non-null and set.
			if (!XmlCommon.IsNull(font.Bold) && System.Convert.ToBoolean(font.Bold))
			{
				fontStyle |= System.Drawing.FontStyle.Bold;
			}
			if (!XmlCommon.IsNull(font.Italic) && System.Convert.ToBoolean(font.Italic))
			{
				fontStyle |= System.Drawing.FontStyle.Italic;
			}
			if (!XmlCommon.IsNull(font.Strikethrough) && System.Convert.ToBoolean(font.Strikethrough))
			{
				fontStyle |= System.Drawing.FontStyle.Strikeout;
			}
			// Underline is an enum, so any underline style other than none, single or double
			// alike, adds the Underline flag.
			if (!XmlCommon.IsNull(font.Underline) && !Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(font.Underline, XlUnderlineStyle.xlUnderlineStyleNone, false))
			{
				fontStyle |= System.Drawing.FontStyle.Underline;
			}
			// The font is disposed as soon as the measurement returns.
			using (var fnt = new System.Drawing.Font(name, size, fontStyle))
			{
				return ScreenMeasuring.MeasureText(text, fnt);
			}
		}

		/// <summary>
		/// Matches on the translated chart type name, so exploded pies and doughnuts count as well.
		/// </summary>
		internal static bool isPieOrDoughnut(Chart chart)
		{
			return isPie(chart) || isDoughnut(chart);
		}

		private static bool isPie(Chart chart)
		{
			var t = ChartingCommon.TranslateChartType(chart.ChartType);
			// The comparison is case-sensitive, so the translation must return exactly these
			// spellings.
			return string.Compare(t, "Pie", false) == 0 || string.Compare(t, "PieExploded", false) == 0;
		}

		private static bool isDoughnut(Chart chart)
		{
			var t = ChartingCommon.TranslateChartType(chart.ChartType);
			return string.Compare(t, "Doughnut", false) == 0 || string.Compare(t, "DoughnutExploded", false) == 0;
		}

		/// <summary>
		/// Reads the workbook palette through get_Colors; an index above the palette's upper bound
		/// gives black instead of a lookup.
		/// </summary>
		private System.String convertIndexToRGB(Microsoft.Office.Interop.Excel.XlColorIndex colourIndex)
		{
			System.String rgb;
			if ((int)colourIndex > Microsoft.VisualBasic.Information.UBound((System.Array)((Microsoft.Office.Interop.Excel.Workbook) this._wb).get_Colors(System.Reflection.Missing.Value), 1))
			{
				rgb = "#000000";
			}
			else
			{
				rgb = XmlCommon.toRGB(Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(((Microsoft.Office.Interop.Excel.Workbook) this._wb).get_Colors(colourIndex)));
			}
			return rgb;
		}

		//this procedure adds all the logic to add the series data labels to XML
		private void AddSeriesDataLabels(XmlDocument doc, Chart chart, XmlElement parentElement)
		{
			// Makes sure one series element exists for each chart series before labels are
			// written, so GetSeries below can find each one by its position.
			XmlElement scEle = this.GetSeriesCollection(doc, chart, parentElement);

			int sidx = 0;
			int idx;
			foreach (Series s in (System.Collections.IEnumerable) ((_Chart) chart).SeriesCollection(System.Type.Missing))
			{
				// sidx follows the enumeration order of SeriesCollection, the same order
				// GetSeriesCollection used to number the series elements.
				XmlElement sEle = this.GetSeries(scEle, sidx);
				this.AddDataLabel(s, sEle);
				// Point indexes restart at 0 for each series and are matched to point elements by
				// GetPoint.
				idx = 0;
				foreach (Point p in (System.Collections.IEnumerable) s.Points(System.Reflection.Missing.Value))
				{
					this.AddDataLabel(p, sEle, idx);
					idx = idx + 1;
				}
				sidx = (sidx + 1);
			}
		}

		//adds the series label information to the xml node
		private void AddDataLabel(Series s, XmlElement seriesElement)
		{
			//add the dataLabel information
			if (s.HasDataLabels)
			{
				// DataLabels is read only when the series has labels, and an element is written
				// only when those labels show the series name.
				var dl = (DataLabels) s.DataLabels(System.Type.Missing);
				if (WriteDataLabel(dl))
				{
					this.AddDataLabel(dl, seriesElement);
				}
			}
		}

		//adds the point label information to the xml node
		private void AddDataLabel(Point p, XmlElement seriesElement, int idx)
		{
			//add the label information
			if (p.HasDataLabel)
			{
				var dl = p.DataLabel;
				if (WriteDataLabel(dl))
				{
					// GetPoint creates the point element only at this step, so a point without a
					// written label gets no element from this method.
					this.AddDataLabel(dl, this.GetPoint(seriesElement, idx));
				}
			}
		}

		//when we're outputting data labels, we're actually mainly interested in the series name labels
		private bool WriteDataLabel(DataLabels dls)
		{
			return dls.ShowSeriesName;
		}

		private bool WriteDataLabel(DataLabel dl)
		{
			return dl.ShowSeriesName;
		}

		/// <summary>
		/// Position is written as the integer value of its enum, not its name; point labels use the
		/// same layout below.
		/// </summary>
		private void AddDataLabel(DataLabels dls, XmlElement parentElement)
		{
			var node = parentElement.OwnerDocument.CreateElement("datalabel");
			XmlCommon.SetAttribute((XmlElement) node, "position", ((int) dls.Position).ToString());
			XmlCommon.SetAttribute((XmlElement) node, "seriesname", XmlCommon.BooleanToString(dls.ShowSeriesName));
			parentElement.AppendChild(node);
		}

		private void AddDataLabel(DataLabel dl, XmlElement parentElement)
		{
			var node = parentElement.OwnerDocument.CreateElement("datalabel");
			XmlCommon.SetAttribute((XmlElement) node, "position", ((int) dl.Position).ToString());
			XmlCommon.SetAttribute((XmlElement) node, "seriesname", XmlCommon.BooleanToString(dl.ShowSeriesName));
			parentElement.AppendChild(node);
		}

		/// <summary>
		/// For each series, records the fill pattern when the series is patterned and its
		/// leader-line settings. For each point, records a pattern only when the point is patterned
		/// and differs from its series, so uniform series produce no point elements. Reuses the
		/// seriescollection element if data labels already created it.
		/// </summary>
		private void addPatternSeriesXML(XmlDocument doc, Chart chart, XmlElement parentElement)
		{
			int sidx = 0;
			int idx;
			XmlElement scEle = this.GetSeriesCollection(doc, chart, parentElement);

			foreach (Series s in (System.Collections.IEnumerable) ((_Chart) chart).SeriesCollection(System.Type.Missing))
			{
				XmlElement sEle = this.GetSeries(scEle, sidx);
				if (s.Fill.Type == MsoFillType.msoFillPatterned)
				{
					XmlCommon.SetAttribute(sEle, "pattern", s.Fill.Pattern.ToString());
				}
				// hasleaderlines is written for every series; the colour, width, dash and
				// arrowhead attributes follow only when it is true.
				XmlCommon.SetAttribute(sEle, "hasleaderlines", XmlCommon.BooleanToString(s.HasLeaderLines));
				if (s.HasLeaderLines)
				{
					// The line colour is an OLE integer, turned into a colour string by
					// XmlCommon.toRGB.
					XmlCommon.SetAttribute(sEle, "leaderlinecolor", XmlCommon.toRGB(s.LeaderLines.Format.Line.ForeColor.RGB));
					XmlCommon.SetAttribute(sEle, "leaderlinewidth", XmlCommon.SingleToString(s.LeaderLines.Format.Line.Weight));
					XmlCommon.SetAttribute(sEle, "leaderlinedash", s.LeaderLines.Format.Line.DashStyle.ToString());
					XmlCommon.SetAttribute(sEle, "leaderstarttype", s.LeaderLines.Format.Line.BeginArrowheadStyle.ToString());
					XmlCommon.SetAttribute(sEle, "leaderstartwidth", s.LeaderLines.Format.Line.BeginArrowheadWidth.ToString());
					XmlCommon.SetAttribute(sEle, "leaderendtype", s.LeaderLines.Format.Line.EndArrowheadStyle.ToString());
					XmlCommon.SetAttribute(sEle, "leaderendwidth", s.LeaderLines.Format.Line.EndArrowheadWidth.ToString());
				}
				idx = 0;
				foreach (Point p in (System.Collections.IEnumerable) s.Points(System.Reflection.Missing.Value))
				{
					if ((p.Fill.Type == MsoFillType.msoFillPatterned) & (p.Fill.Pattern != s.Fill.Pattern))
					{
						XmlCommon.SetAttribute(this.GetPoint(sEle, idx), "pattern", p.Fill.Pattern.ToString());
					}

					idx = (idx + 1);
				}
				sidx = (sidx + 1);
			}
		}

		/// <summary>
		/// Finds or creates the seriescollection child. On creation it adds one series element per
		/// chart series, numbered 0, 1, 2 in enumeration order, so later calls only look them up.
		/// </summary>
		private XmlElement GetSeriesCollection(XmlDocument doc, Chart chart, XmlElement parentElement)
		{
			var scEle = (XmlElement) parentElement.SelectSingleNode("seriescollection");
			if (scEle == null)
			{
				scEle = doc.CreateElement("seriescollection");
				parentElement.AppendChild(scEle);
				var sidx = 0;
				foreach (Series s in (System.Collections.IEnumerable) ((_Chart) chart).SeriesCollection(System.Type.Missing))
				{
					var sEle = doc.CreateElement("series");
					XmlCommon.SetAttribute(sEle, "idx", sidx.ToString());
					scEle.AppendChild(sEle);
					sidx = (sidx + 1);
				}
			}
			return scEle;
		}

		private XmlElement GetSeries(XmlElement sercolElement, int idx)
		{
			// The XPath selects by the idx attribute text, so idx 2 matches series[@idx='2']; no
			// match yields null.
			return (XmlElement) (sercolElement.SelectSingleNode("series[@idx='" + idx + "']"));
		}

		private XmlElement GetPoint(XmlElement serElement, int idx)
		{
			// Looks for an existing point first, so repeated calls for the same index reuse one
			// element; the points container is also created on first need.
			var pElement = serElement.SelectSingleNode("points/point[@idx='" + idx + "']");
			if (pElement == null)
			{
				var pcElement = serElement.SelectSingleNode("points");
				if (pcElement == null)
				{
					pcElement = serElement.OwnerDocument.CreateElement("points");
					serElement.AppendChild(pcElement);
				}
				pElement = serElement.OwnerDocument.CreateElement("point");
				XmlCommon.SetAttribute((XmlElement) pElement, "idx", idx.ToString());
				pcElement.AppendChild(pElement);
			}
			return (XmlElement) pElement;
		}

		/// <summary>
		/// Joins with a single space; for example, sheet "Sales" and chart "Chart 1" give "Sales
		/// Chart 1".
		/// </summary>
		private System.String GetFormattedChartNameInternal(System.String sheetName, System.String chartName)
		{
			System.String formattedChartName = sheetName + " " + chartName;
			return formattedChartName;
		}

		/// <summary>
		/// Grid charts known to the model workbook keep their bare name, others get the sheet name
		/// in front, and a null chart object yields an empty string.
		/// </summary>
		private System.String GetNameFromChartObjectInternal(ChartObject chart)
		{
			System.String name;
			if (chart != null)
			{
				System.String sheetName;
				try
				{
					// The parent's name is read late-bound; if that throws, a new GUID without
					// dashes is used as the prefix instead.
					sheetName = System.Convert.ToString(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(chart.Parent, null, "name", new System.Object[]{}, null, null, null));
				}
				catch (System.Exception)
				{
					sheetName = System.Guid.NewGuid().ToString().Replace("-", "");
				}
				if (IsGridChart(chart.Name))
				{
					name = chart.Name;
				}
				else
				{
					name = GetFormattedChartNameInternal(sheetName, chart.Name);
				}
			}
			else
			{
				name = "";
			}
			return name;
		}

		/// <summary>
		/// Chooses by the COM type name of the chart's parent. A chart sheet, whose parent is the
		/// workbook, keeps its own name, and an embedded chart is named through its ChartObject.
		/// Any other parent also keeps the chart's name.
		/// </summary>
		private System.String GetNameFromChartInternal(Chart chart)
		{
			System.String name;
			if (string.Compare(Microsoft.VisualBasic.Information.TypeName(((Microsoft.Office.Interop.Excel.Chart) chart).Parent), "Workbook", false) == 0)
			{
				name = ((Microsoft.Office.Interop.Excel.Chart) chart).Name;
			}
			else if (string.Compare(Microsoft.VisualBasic.Information.TypeName(((Microsoft.Office.Interop.Excel.Chart) chart).Parent), "ChartObject", false) == 0)
			{
				name = GetNameFromChartObjectInternal((ChartObject)((Microsoft.Office.Interop.Excel.Chart) chart).Parent);
			}
			else
			{
				name = ((Microsoft.Office.Interop.Excel.Chart) chart).Name;
			}
			return name;
		}

		/// <summary>
		/// True only when the model workbook's TryFindGridChart finds a grid chart with this name;
		/// the out values it fills are discarded, and empty or null names are never looked up.
		/// </summary>
		private Boolean IsGridChart(System.String chartName)
		{
			Boolean foundGridChart;
			if (string.IsNullOrEmpty(chartName))
			{
				foundGridChart = false;
			}
			else
			{
				var ws_talmevio = (TalmeVio.Model.Worksheet) null;
				var grid = (TalmeVio.Model.Grid) null;
				var gridChart = (TalmeVio.Model.GridChart) null;
				foundGridChart = ((TalmeVio.Model.Workbook) this._xl3wb).TryFindGridChart(chartName, out ws_talmevio, out grid, out gridChart);
			}
			return foundGridChart;
		}

		/// <summary>
		/// Writes the settings shared by all chart kinds onto the Chart element. Data labels follow
		/// when any exist, and fill patterns and leader lines are written for every series last.
		/// </summary>
		private void AddChartCommonElements(XmlDocument doc, Chart objChart, XmlElement chartElement)
		{
			System.String plotBy;
			System.String displayBlanksAs = null;
			// Only three values are mapped; any other leaves displayBlanksAs null when it is
			// passed on.
			switch (((Microsoft.Office.Interop.Excel.Chart) objChart).DisplayBlanksAs)
			{
				case XlDisplayBlanksAs.xlZero:
					displayBlanksAs = "Zero";
					break;
				case XlDisplayBlanksAs.xlNotPlotted:
					displayBlanksAs = "NotPlotted";
					break;
				case XlDisplayBlanksAs.xlInterpolated:
					displayBlanksAs = "Interpolated";
					break;
			}
			XmlCommon.SetAttribute(chartElement, "DisplayBlanksAs", displayBlanksAs);
			if (((Microsoft.Office.Interop.Excel.Chart) objChart).PlotVisibleOnly)
			{
				XmlCommon.SetAttribute(chartElement, "PlotVisibleOnly", XmlCommon.BooleanToString(true));
			}
			else
			{
				XmlCommon.SetAttribute(chartElement, "PlotVisibleOnly", XmlCommon.BooleanToString(false));
			}
			this.addBorderAttributes(((Microsoft.Office.Interop.Excel.Chart) objChart).ChartArea.Border, chartElement);
			// IsChartOnRows returns false on any error, so a chart whose orientation cannot be
			// worked out is written as Columns.
			plotBy = System.Convert.ToString(Microsoft.VisualBasic.Interaction.IIf((this.IsChartOnRows(objChart)), "Rows", "Columns"));
			XmlCommon.SetAttribute(chartElement, "PlotBy", plotBy);
			// ChartGroups is read late-bound, and the Count check keeps ChartGroups(1) from being
			// requested on a chart with no groups. All group settings below come from the first
			// group only.
			if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectGreater(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(((Microsoft.Office.Interop.Excel.Chart) objChart).ChartGroups(System.Reflection.Missing.Value), null, "Count", new System.Object[]{}, null, null, null), 0, false))
			{
				XmlCommon.SetAttribute(chartElement, "GapWidth", XmlCommon.LongToString(System.Convert.ToInt64(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(((Microsoft.Office.Interop.Excel.Chart) objChart).ChartGroups(1), null, "GapWidth", new System.Object[]{}, null, null, null))));
				XmlCommon.SetAttribute(chartElement, "Overlap", XmlCommon.LongToString(System.Convert.ToInt64(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(((Microsoft.Office.Interop.Excel.Chart) objChart).ChartGroups(1), null, "Overlap", new System.Object[]{}, null, null, null))));
				// The slice angle is written for pies and doughnuts, and the hole size only for
				// doughnuts.
				if (isPieOrDoughnut(objChart))
				{
					XmlCommon.SetAttribute(chartElement, "FirstSliceAngle", XmlCommon.LongToString(System.Convert.ToInt64(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(((Microsoft.Office.Interop.Excel.Chart) objChart).ChartGroups(1), null, "FirstSliceAngle", new System.Object[]{}, null, null, null))));
				}
				if (isDoughnut(objChart))
				{
					XmlCommon.SetAttribute(chartElement, "DoughnutHoleSize", XmlCommon.LongToString(System.Convert.ToInt64(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(((Microsoft.Office.Interop.Excel.Chart) objChart).ChartGroups(1), null, "DoughnutHoleSize", new System.Object[]{}, null, null, null))));
				}
				// Bubble settings are read only for the two chart type values tested here; any
				// size mode other than area is written as Width.
				if ((((Microsoft.Office.Interop.Excel.Chart) objChart).ChartType == XlChartType.xlBubble) | ((int)((Microsoft.Office.Interop.Excel.Chart) objChart).ChartType == -4111))
				{
					if (Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(((Microsoft.Office.Interop.Excel.Chart) objChart).ChartGroups(1), null, "SizeRepresents", new System.Object[]{}, null, null, null), (object)(XlSizeRepresents.xlSizeIsArea), false))
					{
						XmlCommon.SetAttribute(chartElement, "BubbleSizeRepresents", "Area");
					}
					else
					{
						XmlCommon.SetAttribute(chartElement, "BubbleSizeRepresents", "Width");
					}
					XmlCommon.SetAttribute(chartElement, "BubbleScale", XmlCommon.LongToString(System.Convert.ToInt64(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(((Microsoft.Office.Interop.Excel.Chart) objChart).ChartGroups(1), null, "BubbleScale", new System.Object[]{}, null, null, null))));
					XmlCommon.SetAttribute(chartElement, "ShowNegativeBubbles", System.Convert.ToString(XmlCommon.BooleanToString(System.Convert.ToBoolean(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(((Microsoft.Office.Interop.Excel.Chart) objChart).ChartGroups(1), null, "ShowNegativeBubbles", new System.Object[]{}, null, null, null)))));
					XmlCommon.SetAttribute(chartElement, "VaryByCategories", System.Convert.ToString(XmlCommon.BooleanToString(System.Convert.ToBoolean(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(((Microsoft.Office.Interop.Excel.Chart) objChart).ChartGroups(1), null, "VaryByCategories", new System.Object[]{}, null, null, null)))));
				}
			}
			// labelvalue is set only when some label exists, and no attribute is written
			// otherwise.
			if (hasDataLabel(objChart))
			{
				XmlCommon.SetAttribute(chartElement, "labelvalue", XmlCommon.BooleanToString(true));
				this.AddSeriesDataLabels(doc, objChart, chartElement);
			}
			this.addPatternSeriesXML(doc, objChart, chartElement);
		}

		/// <summary>
		/// Uses PlotBy when it is explicitly rows or columns. Otherwise it inspects the cells of a
		/// range taken from the working series formula and reports rows when every cell shares one
		/// row. For example, B2:E2 all lies in row 2, giving true, while B2:B5 gives false.
		/// </summary>
		private bool IsChartOnRows(Chart objChart)
		{
			// Resets the Visual Basic error state before the work starts.
			Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
			try
			{
				bool oneRow = false;
				long row = -1;
				string formula = ChartingCommon.GetFormulaArgument(ChartingCommon.GetWorkingSeries((SeriesCollection)((Microsoft.Office.Interop.Excel.Chart) objChart).SeriesCollection(System.Reflection.Missing.Value)).Formula, 3);
				switch (objChart.PlotBy)
				{
					case XlRowCol.xlRows:
						return true;
					case XlRowCol.xlColumns:
						return false;
					default:
						// Stops at the first cell whose row differs from the first cell's row.
						foreach (Microsoft.Office.Interop.Excel.Range r in ((Microsoft.Office.Interop.Excel.Application) this._app).get_Range(formula, System.Reflection.Missing.Value))
						{
							if (row == -1)
							{
								row = r.Row;
							}
							else if (row != r.Row)
							{
								oneRow = true;
								break;
							}
						}
						return !oneRow;
				}
			}
			catch (Exception)
			{
				// Any failure in reading the series, its formula or the range counts as not on
				// rows.
				return false;
			}
		}

		/// <summary>
		/// Adds row heights from the top until the running total passes the chart's Top, then
		/// returns the 1-based count of rows walked. For example, with 15-point rows and a Top of
		/// 40, the totals run 15, 30, 45, giving "3".
		/// </summary>
		private string getRow(ChartObject chart, Microsoft.Office.Interop.Excel.Worksheet sheet)
		{
			double offset = chart.Top;
			double rows = 0;
			long i = 0;
			foreach (Microsoft.Office.Interop.Excel.Range r in sheet.Rows)
			{
				i = i + 1;
				rows = rows + Convert.ToDouble(r.Height);
				if (rows > offset)
				{
					break;
				}
			}
			return XmlCommon.LongToString(i);
		}

		/// <summary>
		/// The same walk over column widths, compared against Left; with 48-point columns and a
		/// Left of 100, the totals run 48, 96, 144, giving "3".
		/// </summary>
		private string getColumn(ChartObject chart, Microsoft.Office.Interop.Excel.Worksheet sheet)
		{
			double offset = 0;
			long columns = 0;
			foreach (Microsoft.Office.Interop.Excel.Range r in sheet.Columns)
			{
				columns = columns + 1;
				offset = offset + Convert.ToDouble(r.Width);
				if (offset > chart.Left)
				{
					break;
				}
			}
			return XmlCommon.LongToString(columns);
		}

		//the bin settings of a histogram or Pareto chart, read late-bound from its chart group (Excel's bin types:
		//0 automatic, 1 by category, 2 manual, 3 by bin width, 4 by bin count), and its category axis number format
		private TalmeVio.Model.Charting.HistogramSettings GetHistogramSettings(Shape s)
		{
			// chart and group are dynamic, so every property below is resolved at run time and
			// throws if it is missing.
			dynamic chart = s.Chart;
			dynamic group = chart.ChartGroups(1);
			var settings = new TalmeVio.Model.Charting.HistogramSettings();
			settings.IsPareto = (int)chart.ChartType == xl_ChartType_Pareto;
			// Codes 2 and 3 both become Manual with a bin width, 4 keeps the bin count, and
			// anything else, 0 included, becomes Automatic.
			switch ((int)group.BinsType)
			{
				case 1:
					settings.BinsType = TalmeVio.Model.Charting.HistogramSettings.BinsTypes.Category;
					break;
				case 2:
				case 3:
					settings.BinsType = TalmeVio.Model.Charting.HistogramSettings.BinsTypes.Manual;
					settings.BinWidthValue = (double)group.BinWidthValue;
					break;
				case 4:
					settings.BinsType = TalmeVio.Model.Charting.HistogramSettings.BinsTypes.Number;
					settings.BinsCountValue = (int)group.BinsCountValue;
					break;
				default:
					settings.BinsType = TalmeVio.Model.Charting.HistogramSettings.BinsTypes.Automatic;
					break;
			}
			// Overflow and underflow values are read only when their flag is on, so disabled
			// limits keep the settings' defaults.
			settings.BinsOverflowEnabled = (bool)group.BinsOverflowEnabled;
			if (settings.BinsOverflowEnabled)
				settings.BinsOverflowValue = (double)group.BinsOverflowValue;
			settings.BinsUnderflowEnabled = (bool)group.BinsUnderflowEnabled;
			if (settings.BinsUnderflowEnabled)
				settings.BinsUnderflowValue = (double)group.BinsUnderflowValue;
			// Keeps the number format of the primary category axis tick labels, and whether it is
			// linked to the source, with the bins.
			dynamic tickLabels = chart.Axes(XlAxisType.xlCategory, XlAxisGroup.xlPrimary).TickLabels;
			settings.XAxisNumberFormat = (string)tickLabels.NumberFormat;
			settings.XAxisNumberFormatLinked = (bool)tickLabels.NumberFormatLinked;
			return settings;
		}

		/// <summary>
		/// Walks every shape on the sheet and, for each chart, finds its ChartObject by name, Top
		/// and Left to get its 1-based position, the key of both returned dictionaries. A chart
		/// with no matching ChartObject is stored under -1. Histogram and Pareto charts keep their
		/// type and only have their settings saved. Waterfall charts are first read into a
		/// waterfall element, then changed in the workbook to stacked columns.
		/// </summary>
		private Tuple<Dictionary<Int32, TalmeVio.Model.Charting.HistogramSettings>, Dictionary<Int32, XmlElement>> RemoveCustomChartTypes(XmlDocument doc, Microsoft.Office.Interop.Excel.Worksheet ws)
		{
			var histInfo = new Dictionary<Int32, TalmeVio.Model.Charting.HistogramSettings>();
			var waterfallInfo = new Dictionary<Int32, XmlElement>();

			int n = ws.Shapes.Count;
			int i;
			var loopTo = n;
			for (i = 1; i <= loopTo; i++)
			{
				var s = ws.Shapes.Item(i);
				if (s.Type == MsoShapeType.msoChart)
				{
					int idxFound = -1;
					int chartCount = ((ChartObjects) ws.ChartObjects(System.Reflection.Missing.Value)).Count;
					for (int curPos = 1; curPos <= chartCount; curPos++)
					{
						var chart = (ChartObject) ws.ChartObjects(curPos);
						if (string.Compare(chart.Name, s.Name, false) == 0 && chart.Top == s.Top && chart.Left == s.Left)
						{
							idxFound = curPos;
							break;
						}
					}
					var bPerformRefresh = false;
					if (s.Chart.ChartType == (XlChartType) xl_ChartType_Histogram | s.Chart.ChartType == (XlChartType) xl_ChartType_Pareto)
					{
						var hSettings = GetHistogramSettings(s);
						histInfo[idxFound] = hSettings;
						bPerformRefresh = true;
					}
					else if (s.Chart.ChartType == (XlChartType) xl_ChartType_Waterfall)
					{
						var waterfallNode = GetWaterfallNode(doc, s.Chart);
						waterfallInfo[idxFound] = waterfallNode;

						// GetWaterfallNode runs before this, so it reads the waterfall's own
						// totals and fills. The type change runs inside a ChartStylePreserver
						// scope that is disposed right after it.
						using (new ChartStylePreserver(s))
						{
							s.Chart.ChartType = XlChartType.xlColumnStacked;
						}

						bPerformRefresh = true;
					}
					if (bPerformRefresh)
					{
						// The refresh runs after any type change, once for each chart that was
						// recorded.
						s.Chart.Refresh();
					}
				}
			}

			return Tuple.Create(histInfo, waterfallInfo);
		}

		public Charting(Application app, TalmeVio.Excel.Model.Workbook xl3wb, Microsoft.Office.Interop.Excel.Workbook wb)
		{
			this._app = app;
			this._xl3wb = xl3wb;
			this._wb = wb;
		}
	

		/// <summary>
		/// Writes each sheet's charts (the "charts" list of Chart elements): name, placing, plot settings and series,
		/// with the waterfall and histogram settings of the chart types the web charts draw another way.
		/// </summary>
		public void addChartsNode(XmlDocument doc, Dictionary<string, XmlElement> dictSheetNameToElement)
		{
			// Sheets with no element in the dictionary, or with no chart objects, get no charts
			// element.
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in _wb.Worksheets)
			{
				if (!dictSheetNameToElement.TryGetValue(ws.Name, out XmlElement sheetNode))
					continue;
				int count = ((ChartObjects)ws.ChartObjects(System.Reflection.Missing.Value)).Count;
				if (count == 0)
					continue;
				// Runs before any chart is read, so waterfall charts are already stacked column
				// charts when AddChartCommonElements reads them. Its keys are the same positions
				// as i below.
				var custom = RemoveCustomChartTypes(doc, ws);
				XmlElement charts = doc.CreateElement("charts");
				for (int i = 1; i <= count; i++)
				{
					var chartObject = (ChartObject)ws.ChartObjects(i);
					XmlElement el = doc.CreateElement("Chart");
					// name is the sheet-qualified or grid name; originalname keeps the
					// ChartObject's own name.
					el.SetAttribute("name", GetNameFromChartObjectInternal(chartObject));
					el.SetAttribute("originalname", Convert.ToString(chartObject.Name));
					el.SetAttribute("Left", XmlCommon.DoubleToString(Convert.ToDouble(chartObject.Left)));
					el.SetAttribute("Top", XmlCommon.DoubleToString(Convert.ToDouble(chartObject.Top)));
					el.SetAttribute("Width", XmlCommon.DoubleToString(Convert.ToDouble(chartObject.Width)));
					el.SetAttribute("Height", XmlCommon.DoubleToString(Convert.ToDouble(chartObject.Height)));
					el.SetAttribute("visible", XmlCommon.BooleanToString(Convert.ToBoolean(chartObject.Visible)));
					// ZOrder, Placement and PrintObject are read through dynamic, and placement is
					// written as its integer value.
					el.SetAttribute("zindex", Convert.ToString(((dynamic)chartObject).ZOrder));
					el.SetAttribute("placement", Convert.ToInt32(((dynamic)chartObject).Placement).ToString());
					el.SetAttribute("print", XmlCommon.BooleanToString(Convert.ToBoolean(((dynamic)chartObject).PrintObject)));
					// iswaterfall comes from the saved waterfall data, because the chart's own
					// type has already been changed.
					el.SetAttribute("iswaterfall", XmlCommon.BooleanToString(custom.Item2.ContainsKey(i)));
					XmlCommon.AddShapeCommonAttributes(doc, el, chartObject.TopLeftCell, chartObject.BottomRightCell);
					AddChartCommonElements(doc, (Chart)chartObject.Chart, el);
					if (custom.Item2.TryGetValue(i, out XmlElement waterfall))
						el.AppendChild(waterfall);
					if (custom.Item1.TryGetValue(i, out var histogram))
					{
						// The settings arrive as an XML string, so they are parsed in a separate
						// document and imported deeply, which makes the nodes belong to doc before
						// they are appended.
						var histogramXml = new XmlDocument();
						histogramXml.LoadXml(histogram.Xml);
						el.AppendChild(doc.ImportNode(histogramXml.DocumentElement, true));
					}
					charts.AppendChild(el);
				}
				sheetNode.AppendChild(charts);
			}
		}

		/// <summary>
		/// The waterfall settings of an Excel waterfall chart: the fills of its rising, falling and total points and
		/// which points (from 0) are totals.
		/// </summary>
		private XmlElement GetWaterfallNode(XmlDocument doc, dynamic chart)
		{
			// Only the first full series is read; when its values are not an array, the element
			// carries just an empty totals list.
			XmlElement waterfall = doc.CreateElement("waterfall");
			dynamic series = chart.FullSeriesCollection(1);
			object values = series.Values;
			var totals = new List<string>();
			string posfill = null, negfill = null, totalfill = null;
			if (values is Array array)
			{
				int idx = 0;
				foreach (object v in array)
				{
					// Points are 1-based while idx is 0-based, hence idx + 1.
					dynamic point = series.Points(idx + 1);
					// The fill's OLE colour is turned into a Color and then into an HTML colour
					// string.
					string fill = System.Drawing.ColorTranslator.ToHtml(TalmeVio.Model.CellFormat.FromOle(Convert.ToInt32(point.Format.Fill.ForeColor.RGB)));
					if ((bool)point.IsTotal)
					{
						totals.Add(idx.ToString(System.Globalization.CultureInfo.InvariantCulture));
						// The first point of each kind sets its fill, and later points of that
						// kind are ignored. Totals are tested before the sign, so a negative total
						// counts as a total. For example, values 10, -4, 6 with the last marked as
						// a total give posfill from point 0, negfill from point 1, totalfill from
						// point 2 and totals "2".
						totalfill = totalfill ?? fill;
					}
					else if (Convert.ToDouble(v) < 0)
						negfill = negfill ?? fill;
					else
						posfill = posfill ?? fill;
					idx++;
				}
			}
			if (posfill != null) waterfall.SetAttribute("posfill", posfill);
			if (negfill != null) waterfall.SetAttribute("negfill", negfill);
			if (totalfill != null) waterfall.SetAttribute("totalfill", totalfill);
			// Written even when empty, with indexes joined by semicolons, such as "0;3".
			waterfall.SetAttribute("totals", string.Join(";", totals));
			return waterfall;
		}
	}
}
