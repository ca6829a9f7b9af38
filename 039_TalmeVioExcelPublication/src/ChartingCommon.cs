/*
 * Supports publishing Excel charts and microchart cells. It matches series to legend entries by
 * fill colour and marker, picks the first readable series, decides whether a chart type or a
 * stacked type is handled, maps chart types to family names, and finds the cell a microchart
 * formula draws into. SeriesEqualsLegendKey and SeriesIsWorking both turn any failure to read from
 * Excel into false. Microchart detection and output lookup both start from the top-left cell of a
 * merged area and read its formula text. Formula argument parsing goes to the workbook model
 * registered with ServiceProvider.Current.
 */
using System;
using MSExcel = Microsoft.Office.Interop.Excel;
using MSOffice = Microsoft.Office.Core;
using Microsoft.VisualBasic;

namespace TalmeVio.Excel.Publication
{
	static partial class ChartingCommon
	{
		/// <summary>
		/// Returns the 1-based index of the first legend entry whose key matches the series by fill
		/// colour and marker, or -1 when none does; two series drawn alike both get the lower
		/// index.
		/// </summary>
		public static long FindMatchingLegendEntry(MSExcel.Series oSeries, MSExcel.LegendEntries oLegendEntries)
		{
			//Find a legend entry that belongs to the series

			long theEntry;

			// LegendEntries is a 1-based COM collection, so the loop runs from 1 to Count
			// inclusive.
			for (theEntry = 1; theEntry <= oLegendEntries.Count; theEntry++)
			{
				if (SeriesEqualsLegendKey(oSeries, oLegendEntries.Item(theEntry).LegendKey))
				{
					return theEntry;
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns the first series, in collection order, for which SeriesIsWorking holds, or null
		/// when none does, which includes an empty collection.
		/// </summary>
		public static MSExcel.Series GetWorkingSeries(MSExcel.SeriesCollection oSeriesCollection)
		{
			//Gets the working series for the chart.

			foreach (MSExcel.Series series in oSeriesCollection)
			{
				if (SeriesIsWorking(series))
				{
					return series;
				}
			}
			return null;
		}

		/// <summary>
		/// Tests each series' own ChartType, not only the chart's; an empty collection gives true,
		/// and a single unsupported series gives false.
		/// </summary>
		public static bool AreAllSeriesSupportedChartTypes(MSExcel.SeriesCollection colSeries)
		{
			//Check to see if we support charts in this template

			foreach (MSExcel.Series series in colSeries)
			{
				if (!(IsSupportedChartType(series.ChartType)))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Accepts the flat 2D area, bar, column, line, pie, bubble and scatter types, their
		/// stacked forms, the four stock types and xlCombination; 3D, cone, cylinder, pyramid,
		/// doughnut, radar, surface, bar-of-pie and pie-of-pie types fall to default and give
		/// false.
		/// </summary>
		public static bool IsSupportedChartType(MSExcel.XlChartType chartType)
		{
			switch (chartType)
			{
				case MSExcel.XlChartType.xlArea:
				case MSExcel.XlChartType.xlBarClustered:
				case MSExcel.XlChartType.xlBubble:
				case MSExcel.XlChartType.xlColumnClustered:
				case MSExcel.XlChartType.xlLine:
				case MSExcel.XlChartType.xlPie:
				case MSExcel.XlChartType.xlPieExploded:
				case MSExcel.XlChartType.xlXYScatter:
				case MSExcel.XlChartType.xlXYScatterLines:
				case MSExcel.XlChartType.xlXYScatterLinesNoMarkers:
				case MSExcel.XlChartType.xlXYScatterSmooth:
				case MSExcel.XlChartType.xlXYScatterSmoothNoMarkers:
				case MSExcel.XlChartType.xlLineStacked:
				case MSExcel.XlChartType.xlLineStacked100:
				case MSExcel.XlChartType.xlLineMarkersStacked:
				case MSExcel.XlChartType.xlLineMarkersStacked100:
				case MSExcel.XlChartType.xlLineMarkers:
				case MSExcel.XlChartType.xlBarStacked:
				case MSExcel.XlChartType.xlBarStacked100:
				case MSExcel.XlChartType.xlColumnStacked:
				case MSExcel.XlChartType.xlColumnStacked100:
				case MSExcel.XlChartType.xlAreaStacked:
				case MSExcel.XlChartType.xlAreaStacked100:
				case MSExcel.XlChartType.xlStockHLC:
				case MSExcel.XlChartType.xlStockOHLC:
				case MSExcel.XlChartType.xlStockVHLC:
				case MSExcel.XlChartType.xlStockVOHLC:
				// xlCombination is a member of Constants rather than XlChartType, hence the cast.
				case (MSExcel.XlChartType)MSExcel.Constants.xlCombination:
					{
						return true;
					}
				default:
					{
						return false;
					}
			}
		}

		/// <summary>
		/// Accepts the ten stacked and 100% stacked line, line-with-marker, bar, column and area
		/// types, and IsSupportedChartType accepts each of them too; 3D stacked types give false.
		/// </summary>
		public static bool IsSupportedStackedChartType(MSExcel.XlChartType chartType)
		{
			switch (chartType)
			{
				case MSExcel.XlChartType.xlLineStacked:
				case MSExcel.XlChartType.xlBarStacked:
				case MSExcel.XlChartType.xlBarStacked100:
				case MSExcel.XlChartType.xlLineStacked100:
				case MSExcel.XlChartType.xlColumnStacked:
				case MSExcel.XlChartType.xlLineMarkersStacked:
				case MSExcel.XlChartType.xlAreaStacked:
				case MSExcel.XlChartType.xlAreaStacked100:
				case MSExcel.XlChartType.xlLineMarkersStacked100:
				case MSExcel.XlChartType.xlColumnStacked100:
					{
						return true;
					}
				default:
					{
						return false;
					}
			}
		}

		/// <summary>
		/// Each supported type other than xlCombination keeps its own name, as do bar-of-pie and
		/// pie-of-pie; 3D, cone, cylinder, pyramid, doughnut, radar and surface variants collapse
		/// to one family name each; xlCombination gives "Hidden", and any other type gives
		/// "Unknown".
		/// </summary>
		public static string TranslateChartType(MSExcel.XlChartType chartType)
		{
			switch (chartType)
			{
				case MSExcel.XlChartType.xl3DArea:
				case MSExcel.XlChartType.xl3DAreaStacked:
				case MSExcel.XlChartType.xl3DAreaStacked100:
				case MSExcel.XlChartType.xl3DColumn:
				case MSExcel.XlChartType.xl3DLine:
				case MSExcel.XlChartType.xl3DPie:
				case MSExcel.XlChartType.xl3DPieExploded:
				case MSExcel.XlChartType.xl3DColumnClustered:
				case MSExcel.XlChartType.xl3DColumnStacked:
				case MSExcel.XlChartType.xl3DColumnStacked100:
				case MSExcel.XlChartType.xl3DBarClustered:
				case MSExcel.XlChartType.xl3DBarStacked:
				case MSExcel.XlChartType.xl3DBarStacked100:
					{
						return "3D";
					}
				case MSExcel.XlChartType.xlArea:
					{
						return "Area";
					}
				case MSExcel.XlChartType.xlAreaStacked:
					{
						return "AreaStacked";
					}
				case MSExcel.XlChartType.xlAreaStacked100:
					{
						return "AreaStacked100";
					}
				case MSExcel.XlChartType.xlBarClustered:
					{
						return "BarClustered";
					}
				case MSExcel.XlChartType.xlBarOfPie:
					{
						return "BarOfPie";
					}
				case MSExcel.XlChartType.xlBarStacked:
					{
						return "BarStacked";
					}
				case MSExcel.XlChartType.xlBarStacked100:
					{
						return "BarStacked100";
					}
				case MSExcel.XlChartType.xlBubble:
					{
						return "Bubble";
					}
				// The bubble type with 3D effect is grouped with the 3D types, not with Bubble.
				case MSExcel.XlChartType.xlBubble3DEffect:
					{
						return "3D";
					}
				case MSExcel.XlChartType.xlColumnClustered:
					{
						return "ColumnClustered";
					}
				case MSExcel.XlChartType.xlColumnStacked:
					{
						return "ColumnStacked";
					}
				case MSExcel.XlChartType.xlColumnStacked100:
					{
						return "ColumnStacked100";
					}
				case MSExcel.XlChartType.xlConeBarClustered:
				case MSExcel.XlChartType.xlConeBarStacked:
				case MSExcel.XlChartType.xlConeBarStacked100:
				case MSExcel.XlChartType.xlConeCol:
				case MSExcel.XlChartType.xlConeColClustered:
				case MSExcel.XlChartType.xlConeColStacked:
				case MSExcel.XlChartType.xlConeColStacked100:
					{
						return "Cone";
					}
				case MSExcel.XlChartType.xlCylinderBarClustered:
				case MSExcel.XlChartType.xlCylinderBarStacked:
				case MSExcel.XlChartType.xlCylinderBarStacked100:
				case MSExcel.XlChartType.xlCylinderCol:
				case MSExcel.XlChartType.xlCylinderColClustered:
				case MSExcel.XlChartType.xlCylinderColStacked:
				case MSExcel.XlChartType.xlCylinderColStacked100:
					{
						return "Cylinder";
					}
				case MSExcel.XlChartType.xlDoughnut:
				case MSExcel.XlChartType.xlDoughnutExploded:
					{
						return "Doughnut";
					}
				case MSExcel.XlChartType.xlLine:
					{
						return "Line";
					}
				case MSExcel.XlChartType.xlLineMarkers:
					{
						return "LineMarkers";
					}
				case MSExcel.XlChartType.xlLineMarkersStacked:
					{
						return "LineMarkersStacked";
					}
				case MSExcel.XlChartType.xlLineMarkersStacked100:
					{
						return "LineMarkersStacked100";
					}
				case MSExcel.XlChartType.xlLineStacked:
					{
						return "LineStacked";
					}
				case MSExcel.XlChartType.xlLineStacked100:
					{
						return "LineStacked100";
					}
				case MSExcel.XlChartType.xlPie:
					{
						return "Pie";
					}
				case MSExcel.XlChartType.xlPieExploded:
					{
						return "PieExploded";
					}
				case MSExcel.XlChartType.xlPieOfPie:
					{
						return "PieOfPie";
					}
				case MSExcel.XlChartType.xlPyramidBarClustered:
				case MSExcel.XlChartType.xlPyramidBarStacked:
				case MSExcel.XlChartType.xlPyramidBarStacked100:
				case MSExcel.XlChartType.xlPyramidCol:
				case MSExcel.XlChartType.xlPyramidColClustered:
				case MSExcel.XlChartType.xlPyramidColStacked:
				case MSExcel.XlChartType.xlPyramidColStacked100:
					{
						return "Pyramid";
					}
				case MSExcel.XlChartType.xlRadar:
				case MSExcel.XlChartType.xlRadarFilled:
				case MSExcel.XlChartType.xlRadarMarkers:
					{
						return "Radar";
					}
				case MSExcel.XlChartType.xlStockHLC:
					{
						return "StockHLC";
					}
				case MSExcel.XlChartType.xlStockOHLC:
					{
						return "StockOHLC";
					}
				case MSExcel.XlChartType.xlStockVHLC:
					{
						return "StockVHLC";
					}
				case MSExcel.XlChartType.xlStockVOHLC:
					{
						return "StockVOHLC";
					}
				case MSExcel.XlChartType.xlSurface:
				case MSExcel.XlChartType.xlSurfaceTopView:
				case MSExcel.XlChartType.xlSurfaceTopViewWireframe:
				case MSExcel.XlChartType.xlSurfaceWireframe:
					{
						return "Surface";
					}
				case MSExcel.XlChartType.xlXYScatter:
					{
						return "XYScatter";
					}
				case MSExcel.XlChartType.xlXYScatterLines:
					{
						return "XYScatterLines";
					}
				case MSExcel.XlChartType.xlXYScatterLinesNoMarkers:
					{
						return "XYScatterLinesNoMarkers";
					}
				case MSExcel.XlChartType.xlXYScatterSmooth:
					{
						return "XYScatterSmooth";
					}
				case MSExcel.XlChartType.xlXYScatterSmoothNoMarkers:
					{
						return "XYScatterSmoothNoMarkers";
					}
				case (MSExcel.XlChartType)MSExcel.Constants.xlCombination:
					{
						return "Hidden";
					}
				default:
					{
						return "Unknown";
					}
			}
		}
		/// <summary>
		/// Asks SpreadsheetCommon for the formula's function first, then for the argument at the
		/// given position within that function; a Model.Workbook must be registered with
		/// ServiceProvider.Current before this is called.
		/// </summary>
		public static string GetFormulaArgument(string Formula, int Argument)
		{
            var spreadsheetCommon = ServiceProvider.Current.GetInstance<Model.Workbook>().QueryEngine.SpreadsheetCommon;
            return spreadsheetCommon.ParseFormulaArgument(Formula, spreadsheetCommon.ParseFormulaFunction(Formula), Argument);
		}

		public static bool StartsWith(string FindIn, string Find)
		{
			// InStr is 1-based and CompareMethod.Text ignores case, so the result is 1 only when
			// Find sits at the very start: "=cmicrobar(A1)" tested against "=CMicroBar(" gives 1
			// and true, while "=SUM(CMicroBar(A1))" gives a later position and false.
			return Strings.InStr(1, FindIn, Find, (Microsoft.VisualBasic.CompareMethod.Text)) == 1;
		}
		//Is this a microchart with output

		public static bool IsMicrochartWithOutput(MSExcel.Range Cell)
		{
			bool IsMicrochartWithOutput = default;

			IsMicrochartWithOutput = false;

			// In a merged area the formula sits in the top-left cell, so the test moves to Cell[1,
			// 1]; the reassignment changes only the local parameter.
			if (Convert.ToBoolean(Cell.MergeCells == true))
			{
				Cell = Cell[1, 1];
			}

			if (Convert.ToBoolean(Cell.HasFormula))
			{
				string strFormula;
				strFormula = Convert.ToString(Cell.Formula);
				// Each prefix includes the opening bracket, so a function whose name only begins
				// with one of these, such as "=CMicroBarX(", does not match; the | operator
				// evaluates all seven tests.
				if (StartsWith(strFormula, "=BulletGraph(")
					| StartsWith(strFormula, "=CMicroBar(")
					| StartsWith(strFormula, "=CMicroColumns(")
					| StartsWith(strFormula, "=CMicroIcon(")
					| StartsWith(strFormula, "=CMicroLine(")
					| StartsWith(strFormula, "=CMicroPie(")
					| StartsWith(strFormula, "=CMicroWinLose("))
				{
					//Its one of ours with output only!!
					IsMicrochartWithOutput = true;
				}
			}
			return IsMicrochartWithOutput;
		}
	

		/// <summary>
		/// A legend key belongs to a series when it is drawn the same way: the same fill colour and marker.
		/// </summary>
		public static bool SeriesEqualsLegendKey(MSExcel.Series oSeries, dynamic oLegendKey)
		{
			try
			{
				dynamic series = oSeries;
				// Colours are compared as whole RGB integers and marker styles as numbers; the
				// casts also send an unreadable property into the catch.
				return (int)series.Format.Fill.ForeColor.RGB == (int)oLegendKey.Format.Fill.ForeColor.RGB
					&& (int)series.MarkerStyle == (int)oLegendKey.MarkerStyle;
			}
			catch
			{
				// a series or key without a fill or marker (for example a 3D or surface key) matches nothing
				return false;
			}
		}

		/// <summary>
		/// A working series is one Excel can read: its formula and values can be read and it has values.
		/// </summary>
		public static bool SeriesIsWorking(MSExcel.Series oSeries)
		{
			try
			{
				// Formula and Values are read inside the try, so a series whose source can't be
				// read counts as not working instead of throwing.
				string formula = Convert.ToString(oSeries.Formula);
				object values = oSeries.Values;
				// Values must come back as an array with at least one element; any other result,
				// or an empty formula, gives false.
				return !string.IsNullOrEmpty(formula) && values is Array array && array.Length > 0;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The cell a microchart with output draws into: the range its third argument refers to (the arguments are
		/// the values, by-row and the output), or null when that argument is no reference.
		/// </summary>
		public static MSExcel.Range GetMicrochartOutput(MSExcel.Range Cell)
		{
			// In a merged area the formula sits in the top-left cell, so the lookup starts there.
			if (Convert.ToBoolean(Cell.MergeCells == true))
			{
				Cell = Cell[1, 1];
			}
			string formula = Convert.ToString(Cell.Formula);
			// Arguments begin after the first bracket in the formula; a formula with no bracket
			// has no call and so no output.
			int open = formula.IndexOf('(');
			if (open < 0)
				return null;
			// top-level arguments: commas inside brackets or quotes do not split
			var args = new System.Collections.Generic.List<string>();
			// depth counts brackets opened inside the argument list; start marks where the current
			// argument began.
			int depth = 0, start = open + 1;
			bool quoted = false;
			// Trace for "=CMicroLine(SUM(A1,B1),FALSE,D2)": the comma inside SUM is at depth 1 and
			// does not split; the top-level commas yield "SUM(A1,B1)" and "FALSE"; the final
			// bracket, seen at depth 0, yields "D2" and ends the scan. Without that closing
			// bracket the last argument is never added.
			for (int i = start; i < formula.Length; i++)
			{
				char c = formula[i];
				// A quote toggles quoted mode, so brackets and commas inside string literals are
				// ignored; a doubled quote toggles twice and leaves the mode unchanged.
				if (c == '"') quoted = !quoted;
				else if (quoted) continue;
				else if (c == '(') depth++;
				else if (c == ')' && depth-- == 0) { args.Add(formula.Substring(start, i - start)); break; }
				else if (c == ',' && depth == 0) { args.Add(formula.Substring(start, i - start)); start = i + 1; }
			}
			// Fewer than three arguments, or a blank third one, means there is no output
			// reference.
			if (args.Count < 3 || args[2].Trim().Length == 0)
				return null;
			try
			{
				// Evaluate resolves the text on the cell's own sheet; a result that is not a
				// Range, such as a number, becomes null through the as cast, and an evaluation
				// that throws also gives null.
				return ((MSExcel.Worksheet)Cell.Worksheet).Evaluate(args[2].Trim()) as MSExcel.Range;
			}
			catch
			{
				return null;
			}
		}
	}
}
