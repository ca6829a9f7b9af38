/*
 * Adapts the shared repeater serialiser to web workbooks by supplying the pixel ratio, the cell
 * copy routine and the handling of floating objects for repeated items. Cell copies also carry
 * over the web-specific formatted character runs. Clearing removes every image, chart and
 * SpreadsheetGear shape from the target sheet. Copying clones web images and charts through their
 * XML and places them at the location the base class supplies, and other shape kinds are ignored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Shapes;
using TalmeVio.View;
using TalmeVio.Web.Mvc.Model;
using Range = TalmeVio.Model.Range;
using ConditionalFormat = TalmeVio.Model.ConditionalFormat;

namespace TalmeVio.Web.Mvc.View
{
	public class RepeaterSerialiser : TalmeVio.View.RepeaterSerialiser
	{
		public RepeaterSerialiser(DataEngine de, Workbook book, Repeater repeater) : base(de, book, repeater) {}

		/// <summary>
		/// Both axes use the same ratio from the web book's window info.
		/// </summary>
		public override float PtToPxX
		{
			get { return ((WebBook)Workbook).WindowInfo.PointToPixelRatio; }
		}

		public override float PtToPxY
		{
			get { return ((WebBook)Workbook).WindowInfo.PointToPixelRatio; }
		}

		static CellInfo CopyCellInfoWithFormattedChars(CellInfo info)
		{
			var copy = info.GetCopy();
			CopyFormattedChars(info, copy);
			return copy;
		}

		/// <summary>
		/// Runs are copied only when both sides are WebCellInfo; otherwise the copy keeps whatever
		/// GetCopy produced.
		/// </summary>
		static void CopyFormattedChars(CellInfo source, CellInfo destination)
		{
			var webSource = source as WebCellInfo;
			var webDestination = destination as WebCellInfo;

			if (webSource != null && webDestination != null)
				webDestination.FormattedCharacters = webSource.FormattedCharacters;
		}

		protected override Func<CellInfo, CellInfo> CellInfoCopyFunc
		{
			get { return CopyCellInfoWithFormattedChars; }
		}

		protected override void ClearFloatingObjects()
		{
			Worksheet ws = GetWorksheet(false);
			if (ws == null)
				return;

			var wsWeb = (WebSheet)ws;
			wsWeb.Images.Clear();
			wsWeb.Charts.Clear();
			// Always deleting index 0 empties the collection however deletion reorders the
			// remaining shapes.
			while (wsWeb.Worksheet.Shapes.Count > 0)
				wsWeb.Worksheet.Shapes[0].Delete();
		}

		/// <summary>
		/// Copies the shape.
		/// </summary>
		/// <param name="shape">The shape.</param>
		/// <param name="sheet">The sheet.</param>
		/// <param name="totalOffset">The total offset.</param>
		/// <param name="location">The location.</param>
		/// <param name="index">The index.</param>
		/// <param name="shapeIndex">Index of the shape.</param>
		protected override void CopyShape(IShape shape, Worksheet sheet, Point totalOffset, PointF location, int index, int shapeIndex)
		{
			if (shape is WebImage)
			{
				CopyImage(sheet, location, index, (WebImage)shape);
			}
			else if (shape is WebChart)
			{
				CopyChart(sheet, totalOffset, location, index, (WebChart)shape);
			}
		}

		private void CopyChart(Worksheet sheet, Point totalOffset, PointF location, int index, WebChart chart)
		{
			var wsWeb = (WebSheet)sheet;
			var cht = new WebChart();

			// The copy is made by assigning the source XML to a new WebChart while an
			// UnknownElementReader built from Workbook.ReadCustomXml is in scope.
			using (new TalmeVio.Xml.Serialization.UnknownElementReader(Workbook.ReadCustomXml))
			{
				cht.Xml = chart.Xml;
			}

			cht.Left = location.X;
			cht.Top = location.Y;
			cht.UpdateBoundingRectangle();
			// RepeaterInfo links the copy to its repeater and cumulative offset, and to the source
			// chart's index in the repeat range sheet's chart list, which is -1 if the source is
			// not in that list.
			cht.RepeaterInfo = new WebChart.RepeaterInformation { Guid = Repeater.Guid, Offset = totalOffset, ChartIndex = ((WebSheet)Repeater.RepeatRange.Worksheet).Charts.IndexOf(chart) };


			wsWeb.Charts.Add(cht);
		}

		private void CopyImage(Worksheet sheet, PointF location, int index, WebImage img)
		{
			var wsWeb = (WebSheet)sheet;
			var image = new WebImage();
			using (new TalmeVio.Xml.Serialization.UnknownElementReader(Workbook.ReadCustomXml))
			{
				image.Xml = img.Xml;
			}
			image.Left = location.X;
			image.Top = location.Y;
			image.UpdateBoundingRectangle();
			// The index-based suffix gives each repeated image its own alternative text.
			image.AlternativeText = img.AlternativeText + GetItemSuffix(index);
			wsWeb.Images.Add(image);
		}

		/// <summary>
		/// Updates the series values and x-values for a chart in a collapsed track.
		/// </summary>
		/// <param name="chart">The chart.</param>
		/// <param name="offset">The offset.</param>
		public void UpdateSeries(SpreadsheetGear.Charts.IChart chart, Point offset)
		{
			// Only string values that start with '=' are shifted: the '=' is removed, the
			// reference is moved by offset through UpdateRange, and '=' is put back. Literal and
			// non-string values stay untouched.
			for (int i = 0; i < chart.SeriesCollection.Count; i++)
			{
				SpreadsheetGear.Charts.ISeries series = chart.SeriesCollection[i];
				if (series.Values is string)
					if (((string)series.Values).StartsWith("="))
					{
						string valuesRef = (string)series.Values;
						valuesRef = valuesRef.Substring(1);
						var sr = UpdateRange(valuesRef, offset);
						series.Values = "=" + sr;
					}

				if (series.XValues is string)
					if (((string)series.XValues).StartsWith("="))
					{
						string xValuesRef = (string)series.XValues;
						xValuesRef = xValuesRef.Substring(1);
						var sr = UpdateRange(xValuesRef, offset);
						series.XValues = "=" + sr;
					}
			}
		}

		protected override List<Tuple<Range, List<List<Range>>>> FindFormatConditionReferences()
		{
			return Repeater.FormatConditionReferences;
		}

		/// <summary>
		/// The format list is reloaded from the new range and the index is advanced by one.
		/// </summary>
		protected override void OnConditionalFormatsModified(Range newAppliesTo, ref int modifyAtIndex, ref IList<ConditionalFormat> formats)
		{
			formats = newAppliesTo.GetConditionalFormats();
			modifyAtIndex++;
		}
	}
}
