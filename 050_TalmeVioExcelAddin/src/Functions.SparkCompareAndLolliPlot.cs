/*
 * Excel worksheet functions, registered through Excel-DNA, that draw small charts inside cells:
 * comparison arrows or bars, lollipop charts and bullet charts. The public functions pass their
 * arguments, with their own upper-case function name, to a _Core method. That method finds the
 * calling cell and workbook, reads the output address from the formula text and hands off to an
 * Impl method. The Impl methods turn the optional arguments into colours, numbers and flags, work
 * out the axis minimum and maximum, and store a drawing closure in the workbook's
 * PendingInsertions under a key for the calling cell. The cell itself only receives a label or the
 * result of CreateAxis, and the chart is drawn later, when the stored closure runs.
 */
using ExcelDna.Integration;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Client;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Extensions;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Vue;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel;
using TalmeVio.WebServiceClient;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Model.Worksheet;
using Range = TalmeVio.Model.Range;

#nullable enable

namespace TalmeVio.Excel.Addin;

public static partial class Functions
{
	/// <summary>
	/// Resolves the calling cell and the output location for a comparison chart, then delegates to
	/// XL3SparkCompareImpl. The result is "#Err!" when the output address is missing or cannot be
	/// resolved, and any exception is reported through OnFunctionException and turned into a
	/// formula result by FormulaExceptionThrown.
	/// </summary>
	private static object XL3SparkCompare_Core(string functionName, object oData, object oOutput, int InRows,
		object oWidth, object oColorBar, object oColorPop, object oColorNegBar, object oColorNegPop,
		object oMin, object oMax, object oAxisType,
		object oUnits, object oTickMarks, object oTickMarkLabel, object oLabel, object oRefValue, object oSpliceValue, object oSpliceLength, int ChartType)
	{
		try
		{
			GetCallerInfo(out ExcelReference callerRef, out string? bookName, out string worksheetName, out string formulaR1C1);

			Workbook? book = GetWorkbook(bookName);

			if (book is null)
			{
				// An unknown workbook is passed to HandleBookIsUnknown together with the caller's
				// sheet, column and row, and nothing is queued.
				return HandleBookIsUnknown(bookName, worksheetName, callerRef.ColumnFirst, callerRef.RowFirst);
			}

			// While queued insertions are running, or while a recalculation they caused is under
			// way, the cell keeps its current value and returns before the Impl call. This stops
			// the recalculation that an insertion triggers from queuing yet another insertion.
			if (book.InCellChartFormulae.InsertionsExecuting || book.InCellChartFormulae.CalculateCausedByInsertions)
			{
				return callerRef.GetValue();
			}

			// The X of a Point holds the column and the Y holds the row, and the Impl methods
			// advance points on that basis.
			Point callerPoint = new Point(callerRef.ColumnFirst, callerRef.RowFirst);

			// The output address is read from the formula text as argument index 1, so the
			// reference as the user wrote it is used. The value of oOutput is not read in this
			// method.
			string addressInput = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formulaR1C1, functionName, 1);

			if (string.IsNullOrEmpty(addressInput))
			{
				return "#Err!";
			}

			// GetAddressInfo resolves the address text against the calling worksheet and produces
			// the target worksheet and its top-left point. A false result ends the call with
			// "#Err!".
			if (!GetAddressInfo(book, addressInput, worksheetName, out Worksheet? outputSheet, out Point outputPt))
			{
				return "#Err!";
			}

			return XL3SparkCompareImpl(book, worksheetName, callerPoint, outputSheet, outputPt, oData, InRows, oWidth, oColorBar, oColorPop, oColorNegBar, oColorNegPop, oMin, oMax, oAxisType,
				oUnits, oTickMarks, oTickMarkLabel, oLabel, oRefValue, oSpliceValue, oSpliceLength, ChartType);
		}
		catch (Exception exception)
		{
			OnFunctionException(exception);
			return FormulaExceptionThrown(exception);
		}
	}

	/// <summary>
	/// Parses the comparison chart arguments, fixes the value range and queues the drawing for the
	/// calling cell. The parameter names differ from those of the caller: the bar and pop colours
	/// become oVal1Color/oVal2Color, the negative bar and pop colours become
	/// oNegVal1Color/oNegVal2Color, and the reference values become oVal2Values.
	/// </summary>
	public static string XL3SparkCompareImpl(Workbook book, string worksheetname, Point pt, Worksheet outputsheet, Point outputpt,
		object oData,
		int InRows,
		object oWidth, object oVal1Color, object oVal2Color, object oNegVal1Color, object oNegVal2Color, object oMin, object oMax, object oAxisType,
		object oUnits, object oTickMarks, object oTickMarkLabel, object oLabel, object oVal2Values, object splicePoint, object spliceLength, int chartType)
	{
		InCellChartRenderer.CompareChartType incellChartType;
		// The data range is required, and a failed conversion returns "#Err!" before anything is
		// queued.
		if (!TryGetDataArray(oData, out object[,]? values))
		{
			return "#Err!";
		}

		object[,]? refvalues;
		// The reference values are optional and the return value of the conversion is ignored. The
		// null check below decides whether second values take part at all.
		TryGetDataArray(oVal2Values, out refvalues);

		int colorval1 = GetColorInt(GetOptionalIntParameter(oVal1Color, 1));
		int colorval2 = GetColorInt(GetOptionalIntParameter(oVal2Color, 1));
		int colornegval1 = GetColorInt(GetOptionalIntParameter(oNegVal1Color, 3));//Default red
		int colornegval2 = GetColorInt(GetOptionalIntParameter(oNegVal2Color, 3));//Default red

		double width = GetOptionalDoubleParameter(oWidth, 10);
		int axistype = GetOptionalIntParameter(oAxisType, 0);
		int tickmarks = GetOptionalIntParameter(oTickMarks, 0);
		string ticklabel = GetOptionalStringParameter(oTickMarkLabel, "0.0");
		string label = GetOptionalStringParameter(oLabel, null);
		// Splicing is only applied when both the splice point and the splice length are supplied,
		// because every later use tests both HasValue flags.
		double? spliceAt = GetOptionalDoubleParameter(splicePoint);
		double? spliceAtLength = GetOptionalDoubleParameter(spliceLength);

		// Only the first entry of each inner array ([i][0]) is read below. The InRows orientation
		// is handed to GetNullableDoubles when it shapes these arrays.
		double?[][] valuesArray = GetNullableDoubles(InRows, values);
		double?[][]? refvaluesArray = null;
		if (refvalues != null)
		{
			refvaluesArray = GetNullableDoubles(InRows, refvalues);
		}

		double min = GetOptionalDoubleParameter(oMin, 0);
		double max = GetOptionalDoubleParameter(oMax, 0);

		// When either bound is missing, both candidates are computed from the data. allmin and
		// allmax start at 0, so the automatic range always includes zero: values 5, 8 and 12 give
		// 0..12, and values -3 and 4 give -3..4.
		if (!WasArgumentPassed(oMin) || !WasArgumentPassed(oMax))
		{
			double allmin = 0;
			double allmax = 0;
			for (int ivalues = 0; ivalues < valuesArray.Length; ivalues++)
			{
				// Blank data points are skipped. A reference value only counts toward the range
				// when the data value at the same index has a value.
				if (valuesArray[ivalues][0].HasValue)
				{
					double value = valuesArray[ivalues][0].Value;

					double? refvalue = null;
					if (refvaluesArray != null)
					{
						// A reference range shorter than the data leaves refvalue null for the
						// later indices, so those indices add nothing from the references here.
						if (ivalues < refvaluesArray.Length)
						{
							refvalue = refvaluesArray[ivalues][0];
						}
					}

					// Values above the spliced gap are shifted down by its length before they are
					// compared with the range. With spliceAt 100 and length 900, a value of 1200
					// is above 1000 and counts as 300, while a value of 950 is left unchanged.
					if (spliceAt.HasValue && spliceAtLength.HasValue)
					{
						if (value > spliceAt + spliceAtLength)
						{
							value -= spliceAtLength.Value;
						}

						if (refvalue.HasValue && refvalue > spliceAt + spliceAtLength)
						{
							refvalue = refvalue.Value - spliceAtLength.Value;
						}
					}

					allmin = Math.Min(value, allmin);
					allmax = Math.Max(value, allmax);

					if (refvalue != null)
					{
						allmin = Math.Min(refvalue.Value, allmin);
						allmax = Math.Max(refvalue.Value, allmax);
					}
				}
			}
			// Only the bound the user left out is replaced, so a passed minimum or maximum stays
			// exactly as given.
			if (!WasArgumentPassed(oMin))
			{
				min = allmin;
			}
			if (!WasArgumentPassed(oMax))
			{
				max = allmax;
			}
		}

		// A zero-width range is widened to 0..1. This covers all-zero data with no bounds and the
		// case of equal bounds passed in by the user.
		if (min == max)
		{
			min = 0;
			max = 1;
		}

		// Chart types 0 to 3 select arrow, hollow arrow, bar and bar with markers. Any other
		// number returns "#Err!" before a drawing is queued.
		switch (chartType)
		{
			case 0:
				incellChartType = InCellChartRenderer.CompareChartType.CompareArrow;
				break;
			case 1:
				incellChartType = InCellChartRenderer.CompareChartType.CompareHollowArrow;
				break;
			case 2:
				incellChartType = InCellChartRenderer.CompareChartType.CompareBar;
				break;
			case 3:
				incellChartType = InCellChartRenderer.CompareChartType.CompareBarWithMarkers;
				break;
			default:
				return "#Err!";
		}

		// The key is built from the calling sheet and cell, so a recalculation of the same cell
		// stores its closure under the same entry.
		string incellChartKey = GetIncellChartKey(worksheetname, pt, true);

		// The closure captures the parsed locals as variables. min and max are later passed by ref
		// to CreateAxis, so if the closure runs after this method returns, it sees any value
		// CreateAxis wrote back.
		book.InCellChartFormulae.PendingInsertions[incellChartKey] = () =>
		{
			MicroCompareChartArguments arguments = new MicroCompareChartArguments();

			// Exactly one of the two increments is 1. InRows 0 steps across columns and any other
			// value steps down rows: output at (3,5) with three values and InRows 0 fills (3,5),
			// (4,5) and (5,5).
			int xincrement = InRows == 0 ? 1 : 0;
			int yincrement = InRows != 0 ? 1 : 0;

			for (int i = 0; i < valuesArray.Length; i++)
			{
				double? value2 = null;
				if (refvaluesArray != null)
				{
					// For a jagged array GetUpperBound(0) is Length-1, so indices past the end of
					// the reference values reuse the last one. With 3 references and 5 data
					// points, points 3 and 4 both take reference 2.
					value2 = i < refvaluesArray.GetUpperBound(0) ? refvaluesArray[i][0] : refvaluesArray[refvaluesArray.GetUpperBound(0)][0];
				}

				arguments.Add(new MicroCompareChartArgument(outputpt, valuesArray[i][0], value2));
				outputpt = new Point(outputpt.X + xincrement, outputpt.Y + yincrement);
			}

			arguments.SpliceAtValue = spliceAt;
			arguments.SpliceAtLength = spliceAtLength;
			arguments.ChartType = incellChartType;

			// The drawing receives the four resolved colours, the width converted to float and the
			// final range.
			outputsheet.AddCompareChart(default, arguments, colorval1,
				colorval2, colornegval1, colornegval2, (float)width, min, max);
		};

		// With axis type 0 the cell shows the label, or "InCell Chart" if no label was given.
		// Otherwise the cell shows whatever CreateAxis returns for this cell, range and tick
		// settings.
		return axistype == 0 ? label ?? "InCell Chart" : CreateAxis(book, worksheetname, pt, axistype, width, ref min, ref max, oUnits, true,
			tickmarks, ticklabel, null);
	}

	/// <summary>
	/// Inserts a simple lollipop chart into a cell. Used to treat a color scale as a quantitative axis and indicate how &amp;
	/// where individual quantities sit along that axis. </summary> <remarks>See also the <term>Fast LolliPlot Chart Control</term>. </remarks> <expertDefinition>Inserts simple
	/// lollipop charts.</expertDefinition>
	[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts Lolliplot charts.")]
	public static object XL3SparkLolliPlot(
		[ExcelArgument(Name = "Data", Description = "Data to chart")]
																		object oData,
		[ExcelArgument(Name = "Output", Description = "Chart Location")]
																		object oOutput,
		[ExcelArgument(Name = "InRows", Description = "Data Orientation")]
																		int InRows,
		[ExcelArgument(Name = "Width", Description = "Width")]
		[Optional]														object oWidth,
		[ExcelArgument(Name = "ColorBar", Description = "Color Bar")]
		[Optional]														object oColorBar,
		[ExcelArgument(Name = "ColorPop", Description = "Color Pop")]
		[Optional]														object oColorPop,
		[ExcelArgument(Name = "ColorNegBar", Description = "Color Negative Bar")]
		[Optional]														object oColorNegBar,
		[ExcelArgument(Name = "ColorNegPop", Description = "Color Negative Pop")]
		[Optional]														object oColorNegPop,
		[ExcelArgument(Name = "Minimum", Description = "Minimum")]
		[Optional]														object oMin,
		[ExcelArgument(Name = "Maximum", Description = "Maximum")]
		[Optional]														object oMax,
		[ExcelArgument(Name = "AxisType", Description = "Axis Type")]
		[Optional]														object oAxisType,
		[ExcelArgument(Name = "Units", Description = "Units")]
		[Optional]														object oUnits,
		[ExcelArgument(Name = "TickMarks", Description = "Tick Marks")]
		[Optional]														object oTickMarks,
		[ExcelArgument(Name = "TickMarkFormat", Description = "Tick Mark Number format")]
		[Optional]														object oTickMarkLabel,
		[ExcelArgument(Name = "Label", Description = "Label")]
		[Optional]														object oLabel,
		[ExcelArgument(Name = "Reference", Description = "Reference Values")]
		[Optional]														object oRefValue,
		[ExcelArgument(Name = "Reference Colour", Description = "Reference Colour")]
		[Optional]														object oRefColour,
		[ExcelArgument(Name = "SquarePop", Description = "Use Square pop")]
		[Optional]														object oSquarePop,
		[ExcelArgument(Name = "DataLabelAlign", Description = "Data Label Align")]
		[Optional]														object oDataLabelAlign,
		[ExcelArgument(Name = "FontName", Description = "Font Name")]
		[Optional]														object oFontName,
		[ExcelArgument(Name = "FontSize", Description = "Font Size")]
		[Optional]														object oFontSize,
		[ExcelArgument(Name = "FormatString", Description = "Format String")]
		[Optional]														object oFormatString,
		[ExcelArgument(Name = "DataLabelColor", Description = "Data Label Color")]
		[Optional]														object oDataLabelColor,
		[ExcelArgument(Name = "DataLabelBold", Description = "Data Label Bold")]
		[Optional]														object dataLabelBold,
		[ExcelArgument(Name = "ReverseFormatting", Description = "ReverseFormatting")]
		[Optional]														object reverseFormatting,
		[ExcelArgument(Name = "ExcludeOutliers", Description = "Exclude Outliers")]
		[Optional]														object excludeOutliers,
		[ExcelArgument(Name = "InlineAxisType", Description = "Axis type shown in cell")]
		[Optional]														object inLineAxisType)
	{
		// The upper-case name is the text that ParseFormulaLocalArgument looks for when it locates
		// the output argument in the cell's formula.
		return XL3SparkLolliPlot_Core("XL3SPARKLOLLIPLOT", oData, oOutput, InRows, oWidth,
			oColorBar, oColorPop, oColorNegBar, oColorNegPop,
			oMin, oMax, oAxisType,
			oUnits, oTickMarks, oTickMarkLabel, oLabel, oRefValue, oRefColour, oSquarePop, oDataLabelAlign, oFontName, oFontSize, oFormatString, oDataLabelColor, dataLabelBold, reverseFormatting, excludeOutliers,
			inLineAxisType);
	}

	/// <summary>
	/// Follows the same caller and output resolution steps as XL3SparkCompare_Core and returns the
	/// same results on failure, then hands the lollipop arguments to XL3SparkLolliPlotImpl.
	/// </summary>
	private static object XL3SparkLolliPlot_Core(string functionName, object oData, object oOutput, int InRows,
		object oWidth, object oColorBar, object oColorPop, object oColorNegBar, object oColorNegPop,
		object oMin, object oMax, object oAxisType,
		object oUnits, object oTickMarks, object oTickMarkLabel, object oLabel, object oRefValue, object oRefColour, object oSquarePop,
		object oDataLabelAlign, object oFontName, object oFontSize, object oFormatString, object oDataLabelColor, object dataLabelBold, object reverseFormatting, object excludeOutliers, object inLineAxisType)
	{
		try
		{
			GetCallerInfo(out ExcelReference callerRef, out string? bookName, out string worksheetName, out string formulaR1C1);

			Workbook? book = GetWorkbook(bookName);

			if (book is null)
			{
				return HandleBookIsUnknown(bookName, worksheetName, callerRef.ColumnFirst, callerRef.RowFirst);
			}

			// Returning the existing value while insertions run, or during the recalculation they
			// cause, keeps this formula from re-queuing its own drawing.
			if (book.InCellChartFormulae.InsertionsExecuting || book.InCellChartFormulae.CalculateCausedByInsertions)
			{
				return callerRef.GetValue();
			}

			Point callerPoint = new Point(callerRef.ColumnFirst, callerRef.RowFirst);

			string addressInput = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formulaR1C1, functionName, 1);

			if (string.IsNullOrEmpty(addressInput))
			{
				return "#Err!";
			}

			if (!GetAddressInfo(book, addressInput, worksheetName, out Worksheet? outputSheet, out Point outputPt))
			{
				return "#Err!";
			}

			return XL3SparkLolliPlotImpl(book, worksheetName, callerPoint, outputSheet, outputPt, oData, InRows, oWidth, oColorBar, oColorPop, oColorNegBar, oColorNegPop, oMin, oMax, oAxisType, oUnits, oTickMarks, oTickMarkLabel, oLabel, oRefValue, oRefColour,
				oSquarePop, oDataLabelAlign, oFontName, oFontSize, oFormatString, oDataLabelColor, dataLabelBold, reverseFormatting, excludeOutliers, inLineAxisType);
		}
		catch (Exception exception)
		{
			OnFunctionException(exception);
			return FormulaExceptionThrown(exception);
		}
	}

	#region XL3SparkLolliPlotImpl
	/// <summary>
	/// Parses the lollipop arguments, fixes the value range (optionally ignoring outliers),
	/// flattens the per-point flags and queues the drawing for the calling cell. The returned
	/// string is what the calling cell displays.
	/// </summary>
	public static string XL3SparkLolliPlotImpl(Workbook book, string worksheetname, Point pt, Worksheet outputsheet, Point outputpt, object oData, int InRows, object oWidth,
		object oBarColor, object oPopColor, object oNegBarColor, object oNegPopColor, object oMin, object oMax, object oAxisType, object oUnits, object oTickMarks, object oTickMarkLabel, object oLabel, object oRefValues, object oRefColour,
		object oSquarePop, object oDataLabelAlign, object oFontName, object oFontSize, object oFormatString, object oDataLabelColor, object dataLabelBold, object reverseFormatting, object excludeOutliers, object inLineAxisType)
	{
		if (!TryGetDataArray(oData, out object[,]? values))
		{
			return "#Err!";
		}
		object[,]? refvalues;
		// The reference values are optional and the conversion result is ignored. refvalues stays
		// the switch for second values inside the closure.
		TryGetDataArray(oRefValues, out refvalues);

		int colorbar = GetColorInt(GetOptionalIntParameter(oBarColor, 1));
		int colorpop = GetColorInt(GetOptionalIntParameter(oPopColor, 1));
		int colornegbar = GetColorInt(GetOptionalIntParameter(oNegBarColor, 3));//Default red
		int colornegpop = GetColorInt(GetOptionalIntParameter(oNegPopColor, 3));//Default red
		bool squarepop = GetOptionalBoolParameter(oSquarePop, false);
		double width = GetOptionalDoubleParameter(oWidth, 10);

		int axistype = GetOptionalIntParameter(oAxisType, 0);
		int tickmarks = GetOptionalIntParameter(oTickMarks, 0);
		string ticklabel = GetOptionalStringParameter(oTickMarkLabel, "0.0");
		string label = GetOptionalStringParameter(oLabel, null);
		int datalabelalign = GetOptionalIntParameter(oDataLabelAlign, 0);
		int datalabelcolor = GetColorInt(GetOptionalIntParameter(oDataLabelColor, 1));
		string formatstring = GetOptionalStringParameter(oFormatString, "0.00");
		string fontname = GetOptionalStringParameter(oFontName, "Arial");
		int fontsize = GetOptionalIntParameter(oFontSize, -1);
		// Both flag conversions ignore their success result, so the flag arrays may be missing
		// when they reach Convert2DArrayTo1D below.
		TryGetBoolArray(dataLabelBold, out bool[,]? dataLabelBold2D);
		TryGetBoolArray(reverseFormatting, out bool[,]? reverseFormatting2D);
		bool excludeoutliers = GetOptionalBoolParameter(excludeOutliers, false);
		int inlineaxistype = GetOptionalIntParameter(inLineAxisType, 0);

		// The reference colour defaults to index -1 where the other colours default to 1 or 3, and
		// the result goes straight to AddLolliPlot.
		int colorref = GetColorInt(GetOptionalIntParameter(oRefColour, -1));

		double?[][] valuesArray = GetNullableDoubles(InRows, values);

		double?[][]? refvaluesArray = null;
		if (refvalues != null)
		{
			refvaluesArray = GetNullableDoubles(InRows, refvalues);
		}

		double min = GetOptionalDoubleParameter(oMin, 0);
		double max = GetOptionalDoubleParameter(oMax, 0);

		// Unlike the comparison chart, only the data values decide the automatic range here, and
		// the reference values are never included.
		if (!WasArgumentPassed(oMin) || !WasArgumentPassed(oMax))
		{
			double allmin = 0;
			double allmax = 0;
			bool outlierbasedminmax = false;

			// When outliers are excluded and GetOutliers produces a result, its low and high
			// thresholds become the range as they are, without forcing zero into it.
			if (excludeoutliers)
			{
				OutlierMeasureResult? outlierresult = InCellChartBuilder.GetOutliers(valuesArray.Select(a => a[0]));

				if (outlierresult != null)
				{
					allmin = outlierresult.LowThreshold;
					allmax = outlierresult.HighThreshold;
					outlierbasedminmax = true;
				}
			}

			// The fallback scan starts from 0, so the range includes zero: values -2, 5 and 9 give
			// -2..9.
			if (!outlierbasedminmax)
			{
				for (int ivalues = 0; ivalues < valuesArray.Length; ivalues++)
				{
					if (valuesArray[ivalues][0].HasValue)
					{
						allmin = Math.Min(valuesArray[ivalues][0].Value, allmin);
						allmax = Math.Max(valuesArray[ivalues][0].Value, allmax);
					}
				}

				outlierbasedminmax = true;
			}

			if (!WasArgumentPassed(oMin))
			{
				min = allmin;
			}

			if (!WasArgumentPassed(oMax))
			{
				max = allmax;
			}
		}

		// Equal bounds, whether computed or passed in, are widened to 0..1.
		if (min == max)
		{
			min = 0;
			max = 1;
		}

		// The bold and reverse flags are flattened in the same orientation as the data, so that
		// flag index i lines up with data point i.
		bool[] dataLabelBoldArray = SpreadsheetCommon.Convert2DArrayTo1D(dataLabelBold2D, InRows != 0);
		bool[] reverseFormattingArray = SpreadsheetCommon.Convert2DArrayTo1D(reverseFormatting2D, InRows != 0);

		string incellChartKey = GetIncellChartKey(worksheetname, pt, true);

		book.InCellChartFormulae.PendingInsertions[incellChartKey] = () =>
		{
			MicroLolliplotArguments arguments = new MicroLolliplotArguments();

			int xIncrement = InRows == 0 ? 1 : 0;
			int yIncrement = InRows != 0 ? 1 : 0;

			for (int valueIdx = 0; valueIdx < valuesArray.Length; valueIdx++)
			{
				double? value2 = null;
				// refvaluesArray is assigned exactly when refvalues is non-null, so testing
				// refvalues also guards the access to refvaluesArray.
				if (refvalues != null)
				{
					// As in the comparison chart, points beyond the end of the reference values
					// take the last reference value.
					value2 = valueIdx < refvaluesArray.GetUpperBound(0) ? refvaluesArray[valueIdx][0] : refvaluesArray[refvaluesArray.GetUpperBound(0)][0];
				}

				// A point has reversed formatting only if a flag exists at its index, so a missing
				// or shorter flag array leaves the remaining points unreversed.
				bool isReversedFormatted = reverseFormattingArray is not null && valueIdx < reverseFormattingArray.Length ? reverseFormattingArray[valueIdx] : false;
				arguments.Add(new MicroLolliplotArgument(outputpt, valuesArray[valueIdx][0], value2, isReversedFormatted));
				outputpt = new Point(outputpt.X + xIncrement, outputpt.Y + yIncrement);
			}

			// The shared label state is calculated after every point has been added, so it sees
			// all arguments. It uses the label alignment (cast from the integer argument), the
			// number format, the font, the bold flags and the workbook culture.
			InCellChartRenderer.CalculateSharedState(arguments, (InCellBarLabelType)datalabelalign, true, formatstring, fontname, fontsize, dataLabelBoldArray, book.CurrentCulture);

			Range outputRange = book.Worksheets[worksheetname].Cells[outputpt];

			arguments.SharedState.CellFontSize = outputRange.FontSize;

			// The drawing receives the colours, width, range, reference colour, square-pop flag,
			// label settings and inline axis type. The two enum arguments are cast straight from
			// the integers parsed above.
			outputsheet.AddLolliPlot(default, arguments, colorbar, colorpop,
				colornegbar, colornegpop, (float)width, min, max, colorref, squarepop, (InCellBarLabelType)datalabelalign, datalabelcolor, formatstring, fontname, fontsize, (InCellInLineAxisType)inlineaxistype);
		};

		// The cell shows the label, or "InCell Chart", when the axis type is 0, and otherwise
		// shows the CreateAxis result.
		return axistype == 0 ? label ?? "InCell Chart" : CreateAxis(book, worksheetname, pt, axistype, width, ref min, ref max, oUnits, true, tickmarks, ticklabel, default);
	}
	#endregion

	[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts bullet charts in cells.")]
	public static object XL3SparkBullet(
		[ExcelArgument(Name = "Data", Description = "Data to chart")]
														object oData,
		[ExcelArgument(Name = "Output", Description = "Chart Location")]
														object oOutput,
		[ExcelArgument(Name = "InRows", Description = "Data Orientation")]
														int InRows,
		[ExcelArgument(Name = "BulletType", Description = "Bullet Type")]
		[Optional]										object oBulletType,
		[ExcelArgument(Name = "Width", Description = "Width")]
		[Optional]										object oWidth,
		[ExcelArgument(Name = "PerformanceColor", Description = "Performance Color")]
		[Optional]										object oPerformanceColor,
		[ExcelArgument(Name = "QualitativeRanges", Description = "Qualitative Ranges")]
		[Optional]										object oQualitativeRanges,
		[ExcelArgument(Name = "Color1", Description = "Color 1")]
		[Optional]										object oColor1,
		[ExcelArgument(Name = "Color2", Description = "Color 2")]
		[Optional]										object oColor2,
		[ExcelArgument(Name = "Color3", Description = "Color 3")]
		[Optional]										object oColor3,
		[ExcelArgument(Name = "Color4", Description = "Color 4")]
		[Optional]										object oColor4,
		[ExcelArgument(Name = "Color5", Description = "Color 5")]
		[Optional]										object oColor5,
		[ExcelArgument(Name = "RangeOrders", Description = "Range Orders")]
		[Optional]										object oRangeOrders,
		[ExcelArgument(Name = "ReferenceValues", Description = "Reference Values")]
		[Optional]										object oReferenceValues,
		[ExcelArgument(Name = "ReferenceColor", Description = "Reference Color")]
		[Optional]										object oReferenceColor,
		[ExcelArgument(Name = "ProjectionValues", Description = "Projection Values")]
		[Optional]										object oProjectionValues,
		[ExcelArgument(Name = "ProjectionColor", Description = "Projection Color")]
		[Optional]										object oProjectionColor,
		[ExcelArgument(Name = "ReferenceValues2", Description = "Reference Values 2")]
		[Optional]										object oReferenceValues2,
		[ExcelArgument(Name = "ReferenceColor2", Description = "Reference Color 2")]
		[Optional]										object oReferenceColor2,
		[ExcelArgument(Name = "AxisType", Description = "Axis Type")]
		[Optional]										object oAxisType,
		[ExcelArgument(Name = "Units", Description = "Units")]
		[Optional]										object oUnits,
		[ExcelArgument(Name = "TickMarks", Description = "Tick Marks")]
		[Optional]										object oTickMarks,
		[ExcelArgument(Name = "TickMarkFormat", Description = "Tick Mark Number format")]
		[Optional]										object oTickMarkLabel,
		[ExcelArgument(Name = "Label", Description = "oLabel")]
		[Optional]										object oLabel)
	{
		// The upper-case name lets the core method find the output address argument in the formula
		// text.
		return XL3SparkBullet_Core("XL3SPARKBULLET", oData, oOutput, InRows, oBulletType, oWidth, oPerformanceColor, oQualitativeRanges, oColor1, oColor2, oColor3, oColor4, oColor5, oRangeOrders, oReferenceValues,
			oReferenceColor, oProjectionValues, oProjectionColor, oReferenceValues2, oReferenceColor2, oAxisType, oUnits, oTickMarks, oTickMarkLabel, oLabel);
	}

	/// <summary>
	/// Resolves the caller and the output location the same way as the other _Core methods, then
	/// calls XL3SparkBulletImpl.
	/// </summary>
	private static object XL3SparkBullet_Core(string functionName, object oData, object oOutput, int InRows,
		object oBulletType, object oWidth, object oPerformanceColor, object oQualitativeRanges, object oColor1, object oColor2, object oColor3, object oColor4, object oColor5, object oRangeOrders, object oReferenceValues,
		object oReferenceColor, object oProjectionValues, object oProjectionColor, object oReferenceValues2, object oReferenceColor2, object oAxisType, object oUnits, object oTickMarks, object oTickMarkLabel, object oLabel)
	{
		try
		{
			GetCallerInfo(out ExcelReference callerRef, out string? bookName, out string worksheetName, out string formulaR1C1);

			Workbook? book = GetWorkbook(bookName);

			if (book is null)
			{
				return HandleBookIsUnknown(bookName, worksheetName, callerRef.ColumnFirst, callerRef.RowFirst);
			}

			if (book.InCellChartFormulae.InsertionsExecuting || book.InCellChartFormulae.CalculateCausedByInsertions)
			{
				return callerRef.GetValue();
			}

			Point callerPoint = new Point(callerRef.ColumnFirst, callerRef.RowFirst);

			string addressInput = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formulaR1C1, functionName, 1);

			if (string.IsNullOrEmpty(addressInput))
			{
				return "#Err!";
			}

			if (!GetAddressInfo(book, addressInput, worksheetName, out Worksheet? outputSheet, out Point outputPt))
			{
				return "#Err!";
			}

			// XL3SparkBulletImpl takes the arguments in a different order from this method: the
			// performance colour, ranges and five colours come before the bullet type and width,
			// and each reference or projection colour comes before its values. Any change to
			// either signature has to keep this mapping in step.
			return XL3SparkBulletImpl(book, worksheetName, callerPoint, outputSheet, outputPt, oData, InRows, oPerformanceColor, oQualitativeRanges, oColor1, oColor2, oColor3, oColor4,
				oColor5, oBulletType, oWidth, oReferenceColor, oReferenceValues, oProjectionColor, oProjectionValues, oReferenceColor2, oReferenceValues2, oRangeOrders, oAxisType, oUnits, oTickMarks, oTickMarkLabel, oLabel);
		}
		catch (Exception exception)
		{
			OnFunctionException(exception);
			return FormulaExceptionThrown(exception);
		}
	}
}
