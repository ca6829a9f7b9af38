/*
 * Excel worksheet functions that draw small charts inside cells: bullet graphs, pies and icons,
 * plus the waterfall entry point. Each function reads and normalises its arguments straight away.
 * It then stores a closure in the workbook's InCellChartFormulae.PendingInsertions, keyed by sheet
 * and cell through GetIncellChartKey, and returns a label string to the cell. Drawing happens
 * later, when that closure runs: it lays out one argument per series or per cell from a start
 * point, then calls the sheet's Add…Chart method. The closures capture the arrays built during
 * argument parsing, so all parsing must finish before the closure is registered.
 */
using System;
using ExcelDna.Integration;
using System.Drawing;
using System.Runtime.InteropServices;
using TalmeVio.Controller;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Extensions;
using TalmeVio.Excel.Addin;
using TalmeVio.View;
using TalmeVio.Resources;
using TalmeVio.Excel.Extensions;
using ExcelBook = TalmeVio.Excel.Model.Workbook;


namespace TalmeVio.Excel.Addin
{
	public static partial class Functions
	{
		/// <summary>
		/// Builds a bullet graph from a workbook, caller point, output sheet and output point that
		/// the caller has already resolved, so it does no caller lookup and has no try/catch of its
		/// own. The cell text it returns is either the result of CreateAxis, when an axis is
		/// requested, or the label.
		/// </summary>
		public static string XL3SparkBulletImpl(ExcelBook book, string worksheetname,
			Point pt, TalmeVio.Model.Worksheet outputsheet, Point outputpt, object oData, int InRows,
			object oPerformanceColor, object oQualitativeRanges, object oColor1, object oColor2, object oColor3, object oColor4, object oColor5,
			object oBulletType, object oWidth, object oReferenceColor, object oReferenceValues,
			object oProjectionColor, object oProjectionValues, object oReferenceColor2, object oReferenceValues2,
			object oRangeOrders, object oAxisType, object oUnits, object oTickMarks, object oTickMarkLabel, object oLabel)
		{
			// Normalised range orders: one inner array per series, with every blank entry replaced
			// by 1.0, or the single value [[1.0]] when none are supplied.
			double[][] RangeOrders;

			// A data argument that cannot be read as an array ends the call with "#Err!" before
			// anything is queued for drawing.
			if (!TryGetDataArray(oData, out object[,] miniData, false, false))
				return "#Err!";
			// Each colour argument falls back to its own default number before GetColorInt
			// converts it, so every colour is an int by the time the closure captures it.
			int performancecolor = GetColorInt(GetOptionalIntParameter(oPerformanceColor, -1));
			int color1 = GetColorInt(GetOptionalIntParameter(oColor1, 16));
			int color2 = GetColorInt(GetOptionalIntParameter(oColor2, 48));
			int color3 = GetColorInt(GetOptionalIntParameter(oColor3, 15));
			int color4 = GetColorInt(GetOptionalIntParameter(oColor4, 20));
			int color5 = GetColorInt(GetOptionalIntParameter(oColor5, 21));
			int bullettype = GetOptionalIntParameter(oBulletType, 0);
			double width = GetOptionalDoubleParameter(oWidth, 10.0);
			int referencecolor = GetColorInt(GetOptionalIntParameter(oReferenceColor, -1));
			// Reference, projection and second reference values are read with orientation 1, and
			// the closure only ever takes element [j][0], so each series gets at most one value of
			// each kind.
			double[][] referencevalues = GetDoubles(1, oReferenceValues);
			int projectioncolor = GetColorInt(GetOptionalIntParameter(oProjectionColor, -1));
			double[][] projectionvalues = GetDoubles(1, oProjectionValues);
			int referencecolor2 = GetColorInt(GetOptionalIntParameter(oReferenceColor2, -1));
			double[][] referencevalues2 = GetDoubles(1, oReferenceValues2);
			Nullable<double>[][] rangeorders = GetNullableDoubles(1, oRangeOrders);
			// Qualitative ranges follow the data orientation, and GetDefaultQualititiveRanges is
			// passed as the third argument to GetQualititiveRanges. The first inner array also
			// feeds the axis min and max further down.
			double[][] qualranges = GetQualititiveRanges(InRows, oQualitativeRanges, GetDefaultQualititiveRanges());
			int axistype = GetOptionalIntParameter(oAxisType, 0);
			int ticks = GetOptionalIntParameter(oTickMarks, 0);
			string ticklabels = GetOptionalStringParameter(oTickMarkLabel, "0.0");
			string label = GetOptionalStringParameter(oLabel, null);

            // On a jagged array GetLength(0) equals Length, so the loops visit every series row of
            // the parsed range orders.
            if (rangeorders != null && rangeorders.Length > 0)
            {
                RangeOrders = new double[rangeorders.GetLength(0)][];
                for (var i = 0; i < rangeorders.GetLength(0); i++)
                {
                    RangeOrders[i] = new double[rangeorders[i].Length];
                    for (var j = 0; j < rangeorders[i].Length; j++)
                    {
                        // 1.0 is written first and overwritten only when the cell has a value, so
                        // [[2, null]] becomes [[2.0, 1.0]].
                        RangeOrders[i][j] = 1.0;
                        if (rangeorders[i][j].HasValue)
                            RangeOrders[i][j] = rangeorders[i][j].Value;
                    }
                }
            }
            else
            {
                RangeOrders = new double[1][];
                RangeOrders[0] = new double[1];
                RangeOrders[0][0] = 1.0;
            }

            // One inner array per series, laid out according to InRows; the bullet chart reads
            // only the first value of each, values[j][0].
            Nullable<double>[][] values = GetNullableDoubles(InRows, miniData);

			// The chart is not drawn during calculation. The closure is stored under the key for
			// this sheet and point, so a recalculation of the same cell writes to the same entry.
			book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, pt, true)] = () =>
			{
				MicroBulletArguments arguments = new MicroBulletArguments();
				// InRows 0 steps one column to the right per series, and any other value steps one
				// row down. For example, with a start of (3,5), three series and InRows 0, the
				// charts go to (3,5), (4,5) and (5,5).
				int colAdjust = InRows == 0 ? 1 : 0;
				int rowAdjust = InRows == 0 ? 0 : 1;

				for (int j = 0; j < values.Length; j++)
				{
					// Every optional per-series value becomes null when its array is missing or
					// shorter than the series count. For example, with three series and two
					// reference values, the third series gets refVal null.
					Nullable<double>[] seriesRanges = (qualranges == null || qualranges.Length <= j) ? null : MakeNullable(qualranges[j]);
					Nullable<double> rangeOrder = (RangeOrders != null && RangeOrders.Length > j) ? new Nullable<double>(RangeOrders[j][0]) : new Nullable<double>();
					Nullable<double> refVal = (referencevalues != null && referencevalues.Length > j) ? new Nullable<double>(referencevalues[j][0]) : new Nullable<double>();
					Nullable<double> refVal2 = (referencevalues2 != null && referencevalues2.Length > j) ? new Nullable<double>(referencevalues2[j][0]) : new Nullable<double>();
					Nullable<double> projVal = (projectionvalues != null && projectionvalues.Length > j) ? new Nullable<double>(projectionvalues[j][0]) : new Nullable<double>();
					arguments.Add(new MicroBulletArgument(outputpt, values[j][0], seriesRanges, rangeOrder, refVal, refVal2, projVal));

					// outputpt is the method parameter captured by the closure, so this stepping
					// changes that captured variable itself.
					outputpt = new Point(outputpt.X + colAdjust, outputpt.Y + rowAdjust);
				}

				// Chart-wide settings come from the first series' entries; absent reference or
				// projection values become 0, and absent range orders or ranges become null.
				double[] rangeorder = (RangeOrders == null || RangeOrders.Length == 0) ? null : RangeOrders[0];
				double refval = (referencevalues == null || referencevalues.Length == 0 || referencevalues[0].Length == 0) ? 0 : referencevalues[0][0];
				double projval = (projectionvalues == null || projectionvalues.Length == 0 || projectionvalues[0].Length == 0) ? 0 : projectionvalues[0][0];
				double refval2 = (referencevalues2 == null || referencevalues2.Length == 0 || referencevalues2[0].Length == 0) ? 0 : referencevalues2[0][0];
				double[] qualtitativeranges = (qualranges == null || qualranges.Length == 0) ? null : qualranges[0];

				// The per-series arguments and the chart-wide defaults are handed over together;
				// width is narrowed to float here.
				outputsheet.AddBulletGraphChart(null, arguments, performancecolor, color1, color2,
					color3, color4, color5, bullettype, (float)width, referencecolor, refval, projectioncolor, projval,
					referencecolor2, refval2, rangeorder, qualtitativeranges);
			};

			// When an axis is requested, min and max are taken from the qualitative ranges. They
			// are passed by ref to CreateAxis, and the cell shows CreateAxis's string instead of
			// the label.
			if (axistype != 0)
			{
				double min, max;
				GetMinMax(qualranges, out min, out max);

				return CreateAxis(book, worksheetname, pt, axistype, width, ref min, ref max, oUnits, false, ticks, ticklabels, null);
			}
			else
			{
				// With no axis, the cell shows the user label, or "InCell Chart" when none is
				// given.
				if (label != null)
					return label;
				else
					return "InCell Chart";
			}
		} // XL3SparkBulletImpl

		/// <summary>
		/// Pie entry point: it forwards every argument and adds its own uppercase name, which the
		/// core uses to find the Output argument in the caller's formula text.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts pie charts in cells.")]
		public static object XL3SparkPie(
			[ExcelArgument(Name = "Data", Description = "Data to chart")] object oData,
			[ExcelArgument(Name = "Output", Description = "Chart Location")] object oOutput,
			[ExcelArgument(Name = "InRows", Description = "Data Orientation")] int InRows,
			[Optional, ExcelArgument(Name = "Color1", Description = "Color 1")] object oColor1,
			[Optional, ExcelArgument(Name = "Color2", Description = "Color 2")] object oColor2,
			[Optional, ExcelArgument(Name = "Color3", Description = "Color 3")] object oColor3,
			[Optional, ExcelArgument(Name = "Color4", Description = "Color 4")] object oColor4,
			[Optional, ExcelArgument(Name = "Color5", Description = "Color 5")] object oColor5,
			[Optional, ExcelArgument(Name = "Color6", Description = "Color 6")] object oColor6,
			[Optional, ExcelArgument(Name = "Color7", Description = "Color 7")] object oColor7,
			[Optional, ExcelArgument(Name = "Color8", Description = "Color 8")] object oColor8,
			[Optional, ExcelArgument(Name = "Label", Description = "oLabel")] object oLabel)
		{
			return XL3SparkPie_Core("XL3SPARKPIE", oData, oOutput, InRows, oColor1, oColor2, oColor3, oColor4, oColor5, oColor6, oColor7, oColor8, oLabel);
		}

		/// <summary>
		/// Resolves the calling cell and workbook, validates the data, captures eight slice colours
		/// and the series values, then queues a closure that places one pie per series from the
		/// output address.
		/// </summary>
		private static object XL3SparkPie_Core(string functionName, object oData, object oOutput, int InRows,
			object oColor1, object oColor2, object oColor3, object oColor4, object oColor5,
			object oColor6, object oColor7, object oColor8, object oLabel)
		{
			ExcelBook book;
			string worksheetname, output;
			ExcelReference caller;
			Nullable<double>[][] values;
			int col1, col2, col3, col4, col5, col6, col7, col8;
			string label;
			try
			{
				// Supplies the calling cell reference, workbook name, sheet name and the caller's
				// formula text; the formula text is needed later to recover the output address.
				GetCallerInfo(out caller, out string bookname, out worksheetname, out string formula);

				book = GetWorkbook(bookname);
				// If the workbook is not registered, the result comes from HandleBookIsUnknown,
				// using the caller's first column and row.
				if (book == null)
					return HandleBookIsUnknown(bookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

				// While pending insertions are running, or while a calculation they caused is
				// under way, the cell keeps its current value and nothing new is queued. This
				// stops recalculation driven by the insertions from registering them again.
				if (book.InCellChartFormulae.InsertionsExecuting || book.InCellChartFormulae.CalculateCausedByInsertions)
				{
					return caller.GetValue();
				}

				if (!TryGetDataArray(oData, out object[,] miniData, false, false))
					return "#Err!";
				// Eight slice colours, each with its own default, converted by GetColorInt.
				col1 = GetColorInt(GetOptionalIntParameter(oColor1, 17));
				col2 = GetColorInt(GetOptionalIntParameter(oColor2, 18));
				col3 = GetColorInt(GetOptionalIntParameter(oColor3, 19));
				col4 = GetColorInt(GetOptionalIntParameter(oColor4, 20));
				col5 = GetColorInt(GetOptionalIntParameter(oColor5, 21));
				col6 = GetColorInt(GetOptionalIntParameter(oColor6, 22));
				col7 = GetColorInt(GetOptionalIntParameter(oColor7, 23));
				col8 = GetColorInt(GetOptionalIntParameter(oColor8, 24));
				label = GetOptionalStringParameter(oLabel, null);

				// Each inner array holds all the slice values for one pie; the whole array goes to
				// a single MicroPieArgument.
				values = GetNullableDoubles(InRows, miniData);

				// The output location is read as text from the caller's formula, as argument 1 of
				// functionName. An empty result, for example when that argument cannot be found,
				// returns "#Err!".
				output = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, functionName, 1);
				if (string.IsNullOrEmpty(output))
					return "#Err!";

				// The closure resolves the output address only when it runs. If GetAddressInfo
				// fails, for example because the sheet cannot be resolved, it returns without
				// drawing anything.
				book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, caller, true)] = () =>
				{
					Point pt;
					Worksheet sheet;

					if (!GetAddressInfo(book, output, worksheetname, out sheet, out pt))
						return;

					MicroPieArguments arguments = new MicroPieArguments();

					// Same stepping as the bullet chart: InRows 0 places successive pies one
					// column apart, and any other value places them one row apart.
					int colAdjust = InRows == 0 ? 1 : 0;
					int rowAdjust = InRows == 0 ? 0 : 1;

					for (int j = 0; j < values.Length; j++)
					{
						arguments.Add(new MicroPieArgument(pt, values[j]));

						pt = new Point(pt.X + colAdjust, pt.Y + rowAdjust);
					}

					sheet.AddMicroPieChart(null, arguments, col1, col2, col3, col4, col5, col6, col7, col8, label);
				};

				// The cell shows the label, or "InCell Chart" when none is given; the pies
				// themselves appear later, when the pending insertions run.
				return (label == null) ? "InCell Chart" : label;
			}
			catch (Exception ex)
			{
				// The exception is reported through OnFunctionException, and
				// FormulaExceptionThrown turns it into the cell's result. This matches
				// IsExceptionSafe = true, which tells Excel-DNA the function handles its own
				// exceptions.
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Icon entry point: it forwards the main threshold set, the alternative colouring set and
		/// the label to the core, together with its own name for parsing the formula.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts icons in cells.")]
		public static object XL3SparkIcon(
			[ExcelArgument(Name = "Data", Description = "Data to chart")] object oData,
			[ExcelArgument(Name = "Output", Description = "Chart Location")] object oOutput,
			[ExcelArgument(Name = "InRows", Description = "Data Orientation")] int InRows,
			[Optional, ExcelArgument(Name = "IconSet", Description = "Icon Set")] object oIconSet,
			[Optional, ExcelArgument(Name = "Operators", Description = "Operators")] object oOperatorSet,
			[Optional, ExcelArgument(Name = "RangeCount", Description = "Range Count")] object oRangeCount,
			[Optional, ExcelArgument(Name = "Border1", Description = "Border 1")] object oBorder1,
			[Optional, ExcelArgument(Name = "Border2", Description = "Border 2")] object oBorder2,
			[Optional, ExcelArgument(Name = "Border3", Description = "Border 3")] object oBorder3,
			[Optional, ExcelArgument(Name = "Border4", Description = "Border 4")] object oBorder4,
			[Optional, ExcelArgument(Name = "Color1", Description = "Color 1")] object oColor1,
			[Optional, ExcelArgument(Name = "Color2", Description = "Color 2")] object oColor2,
			[Optional, ExcelArgument(Name = "Color3", Description = "Color 3")] object oColor3,
			[Optional, ExcelArgument(Name = "Color4", Description = "Color 4")] object oColor4,
			[Optional, ExcelArgument(Name = "Color5", Description = "Color 5")] object oColor5,
			[Optional, ExcelArgument(Name = "RangeOrders", Description = "Range Orders")] object oRangeOrders,
			[Optional, ExcelArgument(Name = "Alt Data", Description = "Alt Data")] object oAltData,
			[Optional, ExcelArgument(Name = "Alt Operators", Description = "Alt Operators")] object oAltOperatorSet,
			[Optional, ExcelArgument(Name = "Alt RangeCount", Description = "Alt Range Count")] object oAltRangeCount,
			[Optional, ExcelArgument(Name = "Alt Border1", Description = "Alt Border 1")] object oAltBorder1,
			[Optional, ExcelArgument(Name = "Alt Border2", Description = "Alt Border 2")] object oAltBorder2,
			[Optional, ExcelArgument(Name = "Alt Border3", Description = "Alt Border 3")] object oAltBorder3,
			[Optional, ExcelArgument(Name = "Alt Border4", Description = "Alt Border 4")] object oAltBorder4,
			[Optional, ExcelArgument(Name = "Alt RangeOrders", Description = "Alt Range Orders")] object oAltRangeOrders,
			[Optional, ExcelArgument(Name = "Label", Description = "oLabel")] object oLabel)
		{
			return XL3SparkIcon_Core("XL3SPARKICON", oData, oOutput, InRows, oIconSet, oOperatorSet, oRangeCount, oBorder1, oBorder2, oBorder3, oBorder4, oColor1, oColor2, oColor3, oColor4, oColor5,
				oRangeOrders, oAltData, oAltOperatorSet, oAltRangeCount, oAltBorder1, oAltBorder2, oAltBorder3, oAltBorder4, oAltRangeOrders, oLabel);
		}

		/// <summary>
		/// Places one icon per data cell rather than per series. The main icon is chosen from the
		/// icon set, operators, range count and four borders; a parallel alternative set (Alt data,
		/// operators, range count, borders and order) is passed along for colouring.
		/// </summary>
		private static object XL3SparkIcon_Core(string functionName, object oData, object oOutput, int InRows,
			object oIconSet, object oOperatorSet, object oRangeCount, object oBorder1, object oBorder2, object oBorder3, object oBorder4,
			object oColor1, object oColor2, object oColor3, object oColor4, object oColor5, object oRangeOrders,
			object oAltData, object oAltOperatorSet, object oAltRangeCount, object oAltBorder1, object oAltBorder2, object oAltBorder3, object oAltBorder4, object oAltRangeOrders, object oLabel)
		{
			ExcelBook book;
			string worksheetname, output;
			ExcelReference caller;
			Nullable<double>[][] values, altvalues;
			double[][] RangeOrders;
			double[][] borders1, borders2, borders3, borders4;
			double[][] colborders1, colborders2, colborders3, colborders4;
			string iconset, operatorset;
			int rangecount;
			int color1, color2, color3, color4, color5;
			string label;
			int colourrangecount;
			string colouroperatorset;
			int colourorder;
			try
			{
				GetCallerInfo(out caller, out string bookname, out worksheetname, out string formula);

				book = GetWorkbook(bookname);
				if (book == null)
					return HandleBookIsUnknown(bookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

				if (book.InCellChartFormulae.InsertionsExecuting || book.InCellChartFormulae.CalculateCausedByInsertions)
				{
					return caller.GetValue();
				}

				// The main data is read with a first flag of true, whereas the alternative data
				// uses false, false.
				if (!TryGetDataArray(oData, out object[,] miniData, true, false))
					return "#Err!";

				// Missing or unreadable alternative data becomes a single 0.0 cell, so altvalues
				// always holds at least one series with one value.
				if (!TryGetDataArray(oAltData, out object[,] minialtData, false, false))
					minialtData = new object[1, 1] { { 0.0 } };

				// Icon set and operator set default to empty strings, and the range count defaults
				// to 5.
				iconset = GetOptionalStringParameter(oIconSet, "");
				operatorset = GetOptionalStringParameter(oOperatorSet, "");
				rangecount = GetOptionalIntParameter(oRangeCount, 5);
				color1 = GetColorInt(GetOptionalIntParameter(oColor1, 16));
				color2 = GetColorInt(GetOptionalIntParameter(oColor2, 48));
				color3 = GetColorInt(GetOptionalIntParameter(oColor3, 15));
				color4 = GetColorInt(GetOptionalIntParameter(oColor4, 20));
				color5 = GetColorInt(GetOptionalIntParameter(oColor5, 21));
				// Each border is read with the data orientation first; if GetDoubles returns null,
				// CreateDoubleArray builds the array from the same argument. Only element [0][0]
				// of each is used when drawing.
				borders1 = GetDoubles(InRows, oBorder1);
				if (borders1 == null)
					borders1 = CreateDoubleArray(oBorder1);
				borders2 = GetDoubles(InRows, oBorder2);
				if (borders2 == null)
					borders2 = CreateDoubleArray(oBorder2);
				borders3 = GetDoubles(InRows, oBorder3);
				if (borders3 == null)
					borders3 = CreateDoubleArray(oBorder3);
				borders4 = GetDoubles(InRows, oBorder4);
				if (borders4 == null)
					borders4 = CreateDoubleArray(oBorder4);
				// Per-cell range orders are read with orientation 1 and later indexed as
				// [series][cell].
				Nullable<double>[][] rangeorders = GetNullableDoubles(1, oRangeOrders);
				GetNullableDoubles(1, oAltRangeOrders);
				label = GetOptionalStringParameter(oLabel, null);

				// alternative colouring
				colouroperatorset=GetOptionalStringParameter(oAltOperatorSet, "");
				// The alternative range count defaults to 0, and its borders go through the same
				// GetDoubles-then-CreateDoubleArray fallback as the main borders.
				colourrangecount = GetOptionalIntParameter(oAltRangeCount, 0);
				colborders1 = GetDoubles(InRows, oAltBorder1);
				if (colborders1 == null)
					colborders1 = CreateDoubleArray(oAltBorder1);
				colborders2 = GetDoubles(InRows, oAltBorder2);
				if (colborders2 == null)
					colborders2 = CreateDoubleArray(oAltBorder2);
				colborders3 = GetDoubles(InRows, oAltBorder3);
				if (colborders3 == null)
					colborders3 = CreateDoubleArray(oAltBorder3);
				colborders4 = GetDoubles(InRows, oAltBorder4);
				if (colborders4 == null)
					colborders4 = CreateDoubleArray(oAltBorder4);

				// The alternative order is read as a single int from oAltRangeOrders, defaulting
				// to 0.
				colourorder = GetOptionalIntParameter(oAltRangeOrders, 0);

				// Same normalisation as in the bullet chart: blank entries become 1.0, and a
				// missing argument becomes [[1.0]].
				if (rangeorders != null && rangeorders.Length > 0)
				{
					RangeOrders = new double[rangeorders.GetLength(0)][];
					for (int i = 0; i < rangeorders.GetLength(0); i++)
					{
						RangeOrders[i] = new double[rangeorders[i].Length];
						for (int j = 0; j < rangeorders[i].Length; j++)
						{
							RangeOrders[i][j] = 1.0;
							if (rangeorders[i][j].HasValue)
								RangeOrders[i][j] = rangeorders[i][j].Value;
						}
					}
				}
				else
				{
					RangeOrders = new double[1][];
					RangeOrders[0] = new double[1];
					RangeOrders[0][0] = 1.0;
				}

				// Main and alternative values are split with the same InRows orientation, so
				// series col of one lines up with series col of the other.
				values = GetNullableDoubles(InRows, miniData);
				altvalues = GetNullableDoubles(InRows, minialtData);

				output = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, functionName, 1);
				if (string.IsNullOrEmpty(output))
					return "#Err!";

				book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, caller, true)] = () =>
				{
					Point pt;
					Worksheet sheet;

					if (!GetAddressInfo(book, output, worksheetname, out sheet, out pt))
						return;

					int rowAdjust;
					MicroIconArguments arguments;
					arguments = new MicroIconArguments();
					int colAdjust = InRows == 0 ? 1 : 0;
					rowAdjust = InRows == 0 ? 0 : 1;

					// Each series is walked cell by cell. With InRows 0 a series runs down a
					// column, and the next series goes one column to the right; otherwise a series
					// runs along a row. For example, from pt (2,4), col 1 and row 2 lands at (3,6)
					// when InRows is 0, and at (4,5) otherwise.
					for (int col = 0; col < values.Length; col++)
					{
						Nullable<double>[] column = values[col];
						// If the alternative data has fewer series than the main data, the series
						// without a match get an empty array, and therefore a null alternative
						// value for every cell.
						Nullable<double>[] altcolumn = new Nullable<double>[0];
						if (col < altvalues.Length)
							altcolumn = altvalues[col];

						for (int row = 0; row < column.Length; row++)
						{
							// A range order is used only when both the series and the cell exist
							// in RangeOrders; otherwise the argument gets null.
							Nullable<double> rangeOrder = (RangeOrders != null && RangeOrders.Length > col && RangeOrders[col].Length > row) ?
													new Nullable<double>(RangeOrders[col][row]) : new Nullable<double>();

							Point origin = new Point(pt.X + colAdjust * col + rowAdjust * row, pt.Y + colAdjust * row + rowAdjust * col);
							Nullable<double> val1 = column[row];
							// Beyond the length of the alternative series the value is null, so a
							// default single 0.0 cell gives an alternative value only to the first
							// cell of the first series.
							Nullable<double> altval = (row >= altcolumn.Length) ? (Nullable<double>)null : altcolumn[row];
							// The third, fifth and sixth slots are passed as null for icons; only
							// value, range order and alternative value vary per cell.
							arguments.Add(new MicroIconArgument(origin, val1, null, rangeOrder, null, null, altval));
						}
					}
					// Chart-wide borders come from the first element of each border array, and an
					// absent array gives 0.
					double borderval1 = (borders1 == null || borders1.Length == 0 || borders1[0].Length == 0) ? 0 : borders1[0][0];
					double borderval2 = (borders2 == null || borders2.Length == 0 || borders2[0].Length == 0) ? 0 : borders2[0][0];
					double borderval3 = (borders3 == null || borders3.Length == 0 || borders3[0].Length == 0) ? 0 : borders3[0][0];
					double borderval4 = (borders4 == null || borders4.Length == 0 || borders4[0].Length == 0) ? 0 : borders4[0][0];
					// The first range order becomes the chart-wide value. The (int) cast at the
					// call truncates it, so the default 1.0 gives 1 and 2.7 gives 2.
					double rangeval = (RangeOrders == null || RangeOrders.Length == 0 || RangeOrders[0].Length == 0) ? 0 : RangeOrders[0][0];

					// The alternative colouring borders are reduced the same way, to element
					// [0][0] or 0.
					double colborderval1 = (colborders1 == null || colborders1.Length == 0 || colborders1[0].Length == 0) ? 0 : colborders1[0][0];
					double colborderval2 = (colborders2 == null || colborders2.Length == 0 || colborders2[0].Length == 0) ? 0 : colborders2[0][0];
					double colborderval3 = (colborders3 == null || colborders3.Length == 0 || colborders3[0].Length == 0) ? 0 : colborders3[0][0];
					double colborderval4 = (colborders4 == null || colborders4.Length == 0 || colborders4[0].Length == 0) ? 0 : colborders4[0][0];

					// The main threshold settings and colours come first, then the label, then the
					// alternative colouring settings in the same order in which they were parsed.
					sheet.AddMicroIconChart(null, arguments, iconset, operatorset, rangecount, borderval1,
						borderval2, borderval3, borderval4, color1, color2, color3, color4, color5, (int)rangeval, label,
						colourrangecount, colouroperatorset, colborderval1, colborderval2, colborderval3, colborderval4, colourorder);
				};

				// The cell shows the label, or "InCell Chart" when none is given; the icons are
				// drawn later from the pending insertion.
				return (label == null) ? "InCell Chart" : label;
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Renders a waterfall graph in a single cell.
		/// </summary>
		/// <param name="oData">The data.</param>
		/// <param name="oOutput">The output location.</param>
		/// <param name="InRows">if set to <c>0</c> [in columns] - ignored for this chart type.</param>
		/// <param name="oCategoryType">Type of the category - ignored for this chart type.</param>
		/// <param name="oLongestBarLength">Length of the longest bar.</param>
		/// <param name="oColorPos">Fill color for positive values.</param>
		/// <param name="oColorNeg">Fill color for negative values.</param>
		/// <param name="oColorPosTotal">Fill color for total values &gt; 0.</param>
		/// <param name="oColorNegTotal">Fill color for total values &lt; 0.</param>
		/// <param name="oMin">Optional minimum for axis.</param>
		/// <param name="oMax">Optional maximum for axis.</param>
		/// <param name="oDataLabelAlign">1 left aligned, 2 centred or 3 right aligned.</param>
		/// <param name="oFontName">Name of the font.</param>
		/// <param name="oFontSize">Size of the font.</param>
		/// <param name="oFormatString">Format to use for the label.</param>
		/// <param name="oFontStyle">Font style: 0=regular, 1=bold, 2=italic, 3=bold+italic, 4=strikout</param>
		/// <param name="oDataLabelColor">Color for the data label.</param>
		/// <param name="oAxisType">0:No axis, 1:top, 2:Bottom, 3:Shared.</param>
		/// <param name="oUnits">Unit multiplier</param>
		/// <param name="oTickMarks">1:show, 0:don't show</param>
		/// <param name="oTickMarkLabel">Text to show as the mouse ticks</param>
		/// <param name="oLabel">not used for this chart type.</param>
		/// <param name="dataLabelBold">false for normal label, true for bold.</param>
		/// <param name="inLineAxisType">0=no inline axis shown</param>
		/// <param name="expectedExpenseSign">DataLabel sign for -ve spend numbers</param>
		/// <param name="expectedRevenueSign">DataLabel sign for -ve revenue numbers</param>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts colored bars in cells.")]
		public static object XL3SparkWaterfall(
			[ExcelArgument(Name = "Data", Description = "Data to chart")] object oData,
			[ExcelArgument(Name = "Output", Description = "Chart Location")] object oOutput,
			[ExcelArgument(Name = "InRows", Description = "Data Orientation")] int InRows,
			[ExcelArgument(Name = "CategoryType", Description = "Category Type")] object oCategoryType,
			[Optional, ExcelArgument(Name = "LongestBarLength", Description = "Longest Bar Length")] object oLongestBarLength,
			[Optional, ExcelArgument(Name = "PositiveColor", Description = "Color 1")] object oColorPos,
			[Optional, ExcelArgument(Name = "NegativeColor", Description = "Color 2")] object oColorNeg,
			[Optional, ExcelArgument(Name = "PositiveTotalColor", Description = "Color 3")] object oColorPosTotal,
			[Optional, ExcelArgument(Name = "NegativeTotalColor", Description = "Color 4")] object oColorNegTotal,
			[Optional, ExcelArgument(Name = "Minimum", Description = "Minimum")] object oMin,
			[Optional, ExcelArgument(Name = "Maximum", Description = "Maximum")] object oMax,
			[Optional, ExcelArgument(Name = "DataLabelAlign", Description = "Data Label Align")] object oDataLabelAlign,
			[Optional, ExcelArgument(Name = "FontName", Description = "Font Name")] object oFontName,
			[Optional, ExcelArgument(Name = "FontSize", Description = "Font Size")] object oFontSize,
			[Optional, ExcelArgument(Name = "FormatString", Description = "Format String")] object oFormatString,
			[Optional, ExcelArgument(Name = "FontStyle", Description = "Font Style")] object oFontStyle,
			[Optional, ExcelArgument(Name = "DataLabelColor", Description = "Data Label Color")] object oDataLabelColor,
			[Optional, ExcelArgument(Name = "AxisType", Description = "Axis Type")] object oAxisType,
			[Optional, ExcelArgument(Name = "Units", Description = "Units")] object oUnits,
			[Optional, ExcelArgument(Name = "TickMarks", Description = "Tick Marks")] object oTickMarks,
			[Optional, ExcelArgument(Name = "TickMarkLabel", Description = "Tick Mark Label")] object oTickMarkLabel,
			[Optional, ExcelArgument(Name = "Label", Description = "Label")] object oLabel,
			[Optional, ExcelArgument(Name = "DataLabelBold", Description = "Data Label Bold")] object dataLabelBold,
			[Optional, ExcelArgument(Name = "InlineAxisType", Description = "Axis type shown in cell")] object inLineAxisType,
			[Optional, ExcelArgument(Name = "ExpectedExpenseSign", Description = "Expected Expense Sign")] object expectedExpenseSign,
			[Optional, ExcelArgument(Name = "ExpectedRevenueSign", Description = "Expected Revenue Sign")] object expectedRevenueSign)
		{
			// Passes every argument through unchanged, with the function's own name first,
			// following the same pattern as the pie and icon wrappers.
			return XL3SparkWaterfall_Core("XL3SPARKWATERFALL", oData, oOutput, InRows, oCategoryType, oLongestBarLength, oColorPos, oColorNeg, oColorPosTotal,
				oColorNegTotal, oMin, oMax, oDataLabelAlign, oFontName, oFontSize, oFormatString, oFontStyle, oDataLabelColor, oAxisType, oUnits, oTickMarks,
				oTickMarkLabel, oLabel, dataLabelBold, inLineAxisType, expectedExpenseSign, expectedRevenueSign);
		}
	}
}
