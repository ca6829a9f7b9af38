/*
 * Builds preview bitmaps of in-cell micro charts from made-up sample data, so that a chart type
 * and its parameter list can be shown without real cell values. GeneratePreview is the only public
 * entry point. It picks a sample size and value range for the chart type, fills an array with
 * random numbers, and hands off to one private helper per chart type. Each helper reads its
 * settings by position from the string parameter list through MicroChartBase's TryGetArgument
 * methods, each with a fallback default. It then passes them, with the shared ExcelColours palette
 * and backColour, to the matching InCellChartImageRenderer method. The class keeps no fields, so
 * nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalmeVio.Model
{
	/// <summary>
	/// These functions exist to produce Previews of the micro charts.
	/// </summary>
	public class InCellChartPreview
	{
		/// <summary>
		/// Generate a Pie chart preview bitmap
		/// </summary>
		private static Bitmap GeneratePiePreviewBitmap(Worksheet oSheet, double[] vals, float nFontSize, List<string> parameters, int[] ExcelColours, int backColour)
		{
			// Eight slice colours are read from parameter positions 0 to 7, each falling back to 1
			// when absent. Position i fills slot i of the colour array passed below.
			int nColour1, nColour2, nColour3, nColour4, nColour5, nColour6, nColour7, nColour8;
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 0, 1, out nColour1);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 1, 1, out nColour2);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 2, 1, out nColour3);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 3, 1, out nColour4);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 4, 1, out nColour5);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 5, 1, out nColour6);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 6, 1, out nColour7);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 7, 1, out nColour8);

			// The sample values go through InCellChartRenderer.NonNullableToNullable before
			// rendering, as in most helpers here; the out result of the renderer is discarded
			// because a preview only needs the bitmap.
			return InCellChartImageRenderer.GeneratePieBitmap(InCellChartRenderer.NonNullableToNullable(vals), nFontSize, new int[] { nColour1, nColour2, nColour3, nColour4, nColour5, nColour6, nColour7, nColour8 }, ExcelColours, backColour, false, out _);
		}

		/// <summary>
		/// Parameter positions are not read in declaration order. Labels come from 0 and 1, icon
		/// type from 2 (default 5), thresholds from 3 to 6, colours from 7 to 11 and backdrop style
		/// from 12.
		/// </summary>
		private static Bitmap GenerateIconPreviewBitmap(Worksheet oSheet, double val, float nFontSize, List<string> parameters, int[] ExcelColours, int backColour)
		{
			MicroChartBase.TryGetArgumentString(oSheet, parameters, 0, "", out string strLabel);
			MicroChartBase.TryGetArgumentString(oSheet, parameters, 1, "", out string strBenchmarkRefLabel);
			MicroChartBase.TryGetArgumentInt(oSheet, parameters, 2, 5, out int nIconType);
			string strThresholds;
			MicroChartBase.TryGetArgumentString(oSheet, parameters, 13, "", out strThresholds);

			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 7, 1, out int nRedColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 8, 1, out int nAmberColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 9, 1, out int nGreenColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 10, 1, out int nDividerColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 11, 1, out int nBenchmarkRefLineColour);
			MicroChartBase.TryGetArgumentDouble(oSheet, parameters, 3, 0, out double nAmberStart);
			MicroChartBase.TryGetArgumentDouble(oSheet, parameters, 4, 0, out double nGreenStart);
			MicroChartBase.TryGetArgumentDouble(oSheet, parameters, 5, 0, out double nAmberEnd);
			MicroChartBase.TryGetArgumentDouble(oSheet, parameters, 6, 0, out double nGreenEnd);
			MicroChartBase.TryGetArgumentInt(oSheet, parameters, 12, 1, out int nBackdropStyle);

			// The four thresholds are packed as amber start, green start, amber end, green end.
			// The five colours are packed as red, amber, green, divider, benchmark line, so the
			// renderer depends on this order. The trailing zeros, empty string and empty array are
			// fixed preview inputs rather than parameters.
			return InCellChartImageRenderer.GenerateIconBitmap(val, nFontSize, strLabel, strBenchmarkRefLabel, nIconType,
				new[] { nAmberStart, nGreenStart, nAmberEnd, nGreenEnd }, new[] { nRedColour, nAmberColour, nGreenColour, nDividerColour, nBenchmarkRefLineColour }, nBackdropStyle,
				ExcelColours, backColour, 0, 0, "", Array.Empty<double>(), 0, false, out _);
		}

		private static Bitmap GenerateBarPreviewBitmap(Worksheet oSheet, double[] vals, float nFontSize, List<string> oParms, int[] ExcelColours, int backColour)
		{
			// Get the bar direction
			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 0, -1, out int nBarDir);
			// Horizontal only when parameter 0 is exactly 1. The default of -1, or any other
			// value, gives false.
			bool bBarDirHori = nBarDir == 1;

			// The limit is read as a long and narrowed to int at the render call.
			MicroChartBase.TryGetArgumentLong(oSheet, oParms, 1, 10, out long nLimit);
			// Colour parameters 2 to 9 fall back to the defaults 17 to 24 in turn, and are packed
			// into the colour array in the same order.
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 2, 17, out int nBarColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 3, 18, out int nNegBarColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 4, 19, out int nBarColour2);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 5, 20, out int nBenchmarkLineColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 6, 21, out int nFillColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 7, 22, out int nOutlineColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 8, 23, out int nExtraColour1);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 9, 24, out int nExtraColour2);

			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 10, 1, out int nLabelType);
			// The integer label type is cast straight to InCellBarLabelType; a C# enum cast
			// accepts any int, defined member or not.
			InCellBarLabelType eType = (InCellBarLabelType)nLabelType;

			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 11, 1, out int nFontColor);
			MicroChartBase.TryGetArgumentString(oSheet, oParms, 12, "0.00", out string strFormatNumbers);
			MicroChartBase.TryGetArgumentString(oSheet, oParms, 13, "Arial", out string strFont);
			// fFontSize is the label font size taken from parameter 14, separate from nFontSize,
			// which the caller passes for the whole preview.
			MicroChartBase.TryGetArgumentFloat(oSheet, oParms, 14, 10, out float fFontSize);

			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 15, -1, out int nEvenlyDistribute);
			// As with bar direction, only an explicit 1 turns on even distribution.
			bool bEvenlyDistribute = nEvenlyDistribute == 1;

			// Number formatting uses the workbook's CurrentCulture, so the preview formats labels
			// the way that workbook does.
			return InCellChartImageRenderer.GenerateBarBitmap(InCellChartRenderer.NonNullableToNullable(vals), nFontSize, bBarDirHori, (int)nLimit, new[] { nBarColour, nNegBarColour, nBarColour2, nBenchmarkLineColour, nFillColour, nOutlineColour, nExtraColour1, nExtraColour2 },
				eType, nFontColor, strFormatNumbers, strFont, fFontSize, bEvenlyDistribute, null, null, ExcelColours, backColour, oSheet.Workbook.CurrentCulture, 0, null, false, out _, InCellInLineAxisType.None);
		}

		private static Bitmap GenerateColumnsPreviewBitmap(Worksheet oSheet, double[] vals, float nFontSize, List<string> oParms, int[] ExcelColours, int backColour)
		{
			// All colour and numeric settings here default to -1 when their parameter is absent.
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 0, -1, out int nPosColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 1, -1, out int nNegColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 2, -1, out int nAltColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 3, -1, out int nReferenceLineColour);

			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 4, -1, out int nLimit);

			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 5, -1, out int nAxisColour);

			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 6, -1, out int nLowerBandsColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 7, -1, out int nUpperBandsColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 8, -1, out int nTargetBandsColour);
			// The return value records whether parameter 9 was actually supplied. It decides below
			// between InCellRefLineType.Normal and None, so the zero-marker line is drawn only
			// when a colour was given.
			bool bZeroMarkersSpecified = MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 9, -1, out int nZeroMarkersColour);
			MicroChartBase.TryGetArgumentDouble(oSheet, oParms, 11, -1, out double nZeroBandPerc);
			MicroChartBase.TryGetArgumentDouble(oSheet, oParms, 12, -1, out double dTolerancePerc);
			MicroChartBase.TryGetArgumentString(oSheet, oParms, 13, "", out string strBandFormat);
			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 14, 0, out int nShowAxes);
			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 15, 1, out int iMissingValueType);

			return InCellChartImageRenderer.GenerateColumnsBitmap(InCellChartRenderer.NonNullableToNullable(vals), nFontSize, nPosColour, nNegColour, nAxisColour, nLowerBandsColour, nTargetBandsColour, nUpperBandsColour,
				nZeroMarkersColour, nAltColour, nReferenceLineColour, nLimit, null, null, bZeroMarkersSpecified ? InCellRefLineType.Normal : InCellRefLineType.None, null, ExcelColours, backColour, iMissingValueType, false, out _);
		}

		private static Bitmap GenerateWinLosePreviewBitmap(Worksheet oSheet, double[] vals, float nFontSize, List<string> parameters, int[] ExcelColours, int backColour)
		{
			// Win/lose takes three colours from positions 0 to 2, and below it receives the raw
			// double array without nullable conversion.
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 0, -1, out int nColour1);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 1, -1, out int nColour2);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 2, -1, out int nBarColour);

			return InCellChartImageRenderer.GenerateWinLoseBitmap(vals, nFontSize, nColour1, nColour2, nBarColour, ExcelColours, backColour, false, out _);
		}



		private static Bitmap GenerateDotPreviewBitmap(Worksheet oSheet, double[] vals, float nFontSize, List<string> oParms, int[] ExcelColours, int backColour)
		{
			// Marker type defaults to 15 and point sizes to 0. Colour settings start at position 5
			// and run to 11.
			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 0, 15, out int nMarkerType);

			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 1, 0, out int nMinPointSize);
			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 2, 0, out int nMaxPointSize);

			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 5, -1, out int nMarkerOutlineColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 6, -1, out int nNegColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 7, -1, out int nPosColour);

			MicroChartBase.TryGetArgumentColorInt(oSheet,oParms, 8, -1, out int nReferenceLineColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 9, -1, out int nAxisColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 10, -1, out int nLowerBandsColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 11, -1, out int nUpperBandsColour);

			// The colour array order is outline, negative, positive, reference line, axis, lower
			// bands, upper bands, matching parameters 5 to 11.
			return InCellChartImageRenderer.GenerateDotBitmap(InCellChartRenderer.NonNullableToNullable(vals), nFontSize, nMinPointSize, nMaxPointSize, 2, null, nMarkerType,
				new[] { nMarkerOutlineColour, nNegColour, nPosColour, nReferenceLineColour, nAxisColour, nLowerBandsColour, nUpperBandsColour },
				null, null, null, null, ExcelColours, backColour, false, out _);
		}

		private static Bitmap GenerateBoxPreviewBitmap(Worksheet oSheet, double[] vals, float nFontSize, List<string> oParms, int[] ExcelColours, int backColour)
		{
			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 0, 15, out int nMarkerType);

			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 1, -1, out int nPosColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 2, -1, out int nSpreadColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 3, -1, out int nOutlierColour);

			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 4, -1, out int nMarkerOutlineColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 5, -1, out int nAxisColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 6, -1, out int nLowerBandsColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 7, -1, out int nUpperBandsColour);

			// The seven colours keep the order of parameters 1 to 7. The box uses Median and Mean
			// value types and Dot markers as fixed preview settings.
			return InCellChartImageRenderer.GenerateBoxBitmap(InCellChartRenderer.NonNullableToNullable(vals), nFontSize, nMarkerType,
				new[] { nPosColour, nSpreadColour, nOutlierColour, nMarkerOutlineColour, nAxisColour, nLowerBandsColour, nUpperBandsColour },
				null, null, null, ExcelColours, backColour, InCellBoxValType.Median, InCellBoxValType.Mean, null, -1, null, -1, InCellBoxMarkerType.Dot, InCellBoxMarkerType.Dot, false, out _);
		}

		private static Bitmap GenerateLinePreviewBitmap(Worksheet oSheet, double[] vals, double[] refvals, float nFontSize, List<string> parameters, int[] ExcelColours, int backColour)
		{
			// The four tolerance colours stay -1 unless the band-fit branch below replaces them.
			int nSmallTolerance = -1, nMedTolerance = -1, nLargeTolerance = -1, nNoTolerance = -1;
			double?[] fitRefVals = null;
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 0, -1, out int nLineColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 1, -1, out int nFillColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 2, -1, out int nFillNegColour);
			MicroChartBase.TryGetArgumentInt(oSheet, parameters, 4, 1, out int edgeLineType);
			MicroChartBase.TryGetArgumentInt(oSheet, parameters, 3, -1, out int nLineWidth);
			MicroChartBase.TryGetArgumentInt(oSheet, parameters, 5, 1, out int nZeroLineColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 6, -1, out int nMarkerColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 7, -1, out int nLowerBandColour);

			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 8, -1, out int nTargetBandColour);

			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 9, -1, out int nTargetMarkerColour);

			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 17, -1, out int nClampColour);
			// Whether parameter 10 was supplied decides whether the normal band definitions at
			// positions 11 and 12 are read at all.
			bool bUpperBandSpecified = MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 10, -1, out int nUpperBandColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 13, -1, out int nRefLineColour);
			MicroChartBase.TryGetArgumentDouble(oSheet, parameters, 15, -1, out double dZeroBandPerc);
			MicroChartBase.TryGetArgumentDouble(oSheet, parameters, 16, -1, out double dTolerancePerc);
			MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 21, -1, out int nToleranceBandColour);
			MicroChartBase.TryGetArgumentInt(oSheet, parameters, 18, 1, out int iMissingVal);
			MicroChartBase.TryGetArgumentString(oSheet, parameters, 19, "", out string strFit);
			MicroChartBase.TryGetArgumentInt(oSheet, parameters, 20, 0, out int bEnableFilters);
			double[][] ubandV = null;
			double[][] lbandV = null;
			bool upperbvis = false, lowerbvis = false;
			InCellBandType iInCellBandType = InCellBandType.None;
			if (bUpperBandSpecified)
			{
				MicroChartBase.TryGetArgumentNormalBand(oSheet, parameters, 11, out upperbvis, out ubandV);
				MicroChartBase.TryGetArgumentNormalBand(oSheet, parameters, 12, out lowerbvis, out lbandV);
			}
			// Parameter 11 is also checked as a string. If it begins with "band" in any letter
			// case, the chart switches to FitToBands. For example, "Bands" lowercases to "bands",
			// which matches.
			if (MicroChartBase.TryGetArgumentString(oSheet, parameters, 11, "", out string sVal) && sVal.ToLower().StartsWith("band"))
			{
				iInCellBandType = InCellBandType.FitToBands;
				// Band-fit tolerance colours come from parameters 23 to 26.
				MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 23, -1, out nSmallTolerance);
				MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 24, -1, out nMedTolerance);
				MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 25, -1, out nLargeTolerance);
				MicroChartBase.TryGetArgumentColorInt(oSheet, parameters, 26, -1, out nNoTolerance);
				// The reference values for fitting are a copy of the sample values themselves, so
				// the preview fits the line against its own data.
				fitRefVals = new double?[vals.Length];
				for (int j = 0; j < vals.Length; j++)
				{
					fitRefVals[j] = vals[j];
				}
			}

			// The tolerance colours are passed in the order small, medium, none, large, which is
			// parameters 23, 24, 26, 25 in that sequence. The normal band types are fixed at None
			// for the preview.
			return InCellChartImageRenderer.GenerateLineBitmap(InCellChartRenderer.NonNullableToNullable(vals), nFontSize, nLineColour, nFillColour, nFillNegColour, nLineWidth, (InCellLineType)edgeLineType, nZeroLineColour, nMarkerColour, nLowerBandColour, nTargetBandColour, nTargetMarkerColour, nUpperBandColour,
																InCellNormalBandType.None, InCellNormalBandType.None, // normal band settings
																null, null,
																0,
																nRefLineColour,
																InCellRefLineType.None,
																null,
																null, null,
																nClampColour,
																(InCellMissingValueType)iMissingVal,
																ExcelColours, backColour, nToleranceBandColour, iInCellBandType, fitRefVals, new[] { nSmallTolerance, nMedTolerance, nNoTolerance, nLargeTolerance },
																null, false, out _);
		}

		/// <summary>
		/// Generate a preview of a given chart type using chart parameters (oParms),
		/// Excel Colours array ExcelColours and a backColour.
		/// </summary>
		public static Bitmap GeneratePreview(MicroChartTypes chartType, List<string> oParms, float nFontSize, int[] ExcelColours, int backColour, Worksheet oSheet)
		{
			// bNegative centres the random values on zero, and bPositive switches to fractions
			// between 0 and 1. When both are false, the values are whole numbers from 0 upward.
			bool bNegative = false;
			bool bPositive = false;
			// Number of values
			int n = 1;

			// n is the number of sample values. Chart types not listed here, such as Lolliplot and
			// Heatmap, keep the default of 1, which is enough because their helpers only read
			// vals[0].
			switch (chartType)
			{
				case MicroChartTypes.SparkHorizon:
					n = 24;
					bNegative = true;
					break;
				case MicroChartTypes.SparkDotPlot:
					n = 10;
					break;
				case MicroChartTypes.SparkColumns:
				case MicroChartTypes.SparkLine:
				case MicroChartTypes.SparkArea:
				case MicroChartTypes.SparkBoxPlot:
				case MicroChartTypes.BandLine:
					n = 24;
					break;
				case MicroChartTypes.SparkWinLose:
					bNegative = true;
					n = 24;
					break;
				case MicroChartTypes.SparkPie:
					n = 3;
					break;
				case MicroChartTypes.SparkBar:
					n = 6;
					break;
				case MicroChartTypes.Bullet:
				case MicroChartTypes.SparkIcon:
					n = 4;
					bPositive = true;
					break;
				case MicroChartTypes.Compare:
					n = 2;
					break;
			}

			double[] vals = new double[n];
			// A new Random is created on each call, and every value is drawn from it in the loop
			// below.
			Random rand = new Random();
			for (int num = 0; num < n; num++)
			{
				if (bPositive)
				{
					// rand.Next(100) yields 0 to 99, so each value lies between 0.00 and 0.99; a
					// draw of 42, for example, gives 0.42.
					vals[num] = rand.Next(100) / 100.0;
				}
				else
				{
					// rand.Next(500) yields 0 to 499. With bNegative, subtracting 250 gives -250
					// to 249; a draw of 100, for example, gives -150. Without it, values stay 0 to
					// 499.
					vals[num] = rand.Next(500) - (bNegative ? 250 : 0);
				}
			}

			// The chart type is checked a second time, now to pick the helper. This relies on the
			// first switch having made vals long enough for every index used below.
			switch (chartType)
			{
				case MicroChartTypes.SparkDotPlot:
					return GenerateDotPreviewBitmap(oSheet, vals, nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.SparkBoxPlot:
					return GenerateBoxPreviewBitmap(oSheet, vals, nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.SparkHorizon:
					return GenerateHorizonPreviewBitmap(oSheet, vals, nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.SparkLine:
				case MicroChartTypes.SparkArea:
				case MicroChartTypes.BandLine:
					return GenerateLinePreviewBitmap(oSheet, vals, null, nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.SparkBar:
					return GenerateBarPreviewBitmap(oSheet, vals, nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.SparkColumns:
					return GenerateColumnsPreviewBitmap(oSheet, vals, nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.SparkIcon:
					return GenerateIconPreviewBitmap(oSheet, vals[0], nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.SparkWinLose:
					return GenerateWinLosePreviewBitmap(oSheet, vals, nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.Bullet:
					// Bullet reads vals[0] to vals[3] as value, two references and a projection,
					// which exist because the first switch set n to 4 for Bullet.
					return GenerateBulletPreviewBitmap(oSheet, vals[0], vals[1], vals[2], vals[3], nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.SparkPie:
					// Pie ignores the random values and uses three fixed fractions, so its slices
					// keep the same proportions on every call.
					return GeneratePiePreviewBitmap(oSheet, new double[] { 0.33, 0.22, 0.19 }, nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.Lolliplot:
					return GenerateLolliplotPreviewBitmap(oSheet, vals[0], nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.Compare:
					// Compare uses the literals 10 and 5 instead of the random pair.
					return GenerateComparePreviewBitmap(oSheet, 10, 5, nFontSize, oParms, ExcelColours, backColour);
				case MicroChartTypes.Heatmap:
					return GenerateHeatMapPreviewBitmap(oSheet, vals[0], nFontSize, oParms, ExcelColours, backColour);
				default:
					// Chart types with no case get a blank 10 by 10 bitmap rather than an
					// exception.
					return new Bitmap(10, 10);
			}
		}

		private static Bitmap GenerateHeatMapPreviewBitmap(Worksheet oSheet, double val, float nFontSize, List<string> oParms, int[] ExcelColours, int backColour)
		{
			// The shape name defaults to "Square" and the maximum grid size to 20.
			MicroChartBase.TryGetArgumentString(oSheet, oParms, 0, "Square", out string strType);
			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 3, 20, out int nMaxGridSize);
			// Each band value is passed as null when its parameter is absent, not as the 0
			// default. That lets the renderer tell "not given" apart from an explicit zero.
			return InCellChartImageRenderer.GenerateHeatmapBitmap(val, nFontSize, strType, MicroChartBase.TryGetArgumentDouble(oSheet, oParms, 1, 0, out double nLowerBandVal) ? nLowerBandVal : (double?)null,
							MicroChartBase.TryGetArgumentDouble(oSheet, oParms, 2, 0, out double nUpperBandVal) ? nUpperBandVal : (double?)null,
							MicroChartBase.TryGetArgumentDouble(oSheet, oParms, 4, 0, out double nMaxBandVal) ? nMaxBandVal : (double?)null, nMaxGridSize, null, null, ExcelColours, backColour,
							false, out _);
		}

		private static Bitmap GenerateLolliplotPreviewBitmap(Worksheet oSheet,double p, float nFontSize, List<string> oParms, int[] ExcelColours, int backColour)
		{
			// Only the two colours at positions 1 and 2 come from parameters; every plotted value
			// in the call below is a literal.
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 1, 1, out int nPosColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 2, 1, out int nNegColour);
			return InCellChartImageRenderer.GenerateLolliplotBitmap(10, nFontSize, nPosColour, nNegColour, 
				3,3,10, 0,10,null,-1,
				 ExcelColours, backColour, false, false, out _, InCellBarLabelType.None, 0, "", "", 0, oSheet.Workbook.CurrentCulture, 0, null, false, InCellInLineAxisType.None, false);
		}

		private static Bitmap GenerateComparePreviewBitmap(Worksheet oSheet, double val1, double val2, float nFontSize, List<string> oParms, int[] ExcelColours, int backColour)
		{
			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 0, 0, out int nTypeIndex);
			InCellChartRenderer.CompareChartType type = InCellChartRenderer.CompareChartType.CompareArrow;
			// Indexes 0 to 3 choose arrow, hollow arrow, bar or bar with markers. Any other value
			// keeps CompareArrow, set as the default just above.
			switch (nTypeIndex)
			{
				case 0:
					type = InCellChartRenderer.CompareChartType.CompareArrow;
					break;
				case 1:
					type = InCellChartRenderer.CompareChartType.CompareHollowArrow;
					break;
				case 2:
					type = InCellChartRenderer.CompareChartType.CompareBar;
					break;
				case 3:
					type = InCellChartRenderer.CompareChartType.CompareBarWithMarkers;
					break;
			}

			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 3, 1, out int nGoodColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 4, 1, out int nBadColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 6, 1, out int nBarColour);
			// nGoodColour is passed twice, once in the good slot and again in the slot after the
			// bad colour. val2 supplies the compared value.
			return InCellChartImageRenderer.GenerateCompareBitmap(10, nFontSize, nGoodColour, nBadColour, nGoodColour,
					nBarColour, 10, 0, 10, val2, null, null, type, ExcelColours, backColour, false, out _);
		}


		private static Bitmap GenerateHorizonPreviewBitmap(Worksheet oSheet, double[] vals, float nFontSize, List<string> parameters, int[] ExcelColours, int backColour)
		{
			bool bDrawNegativeData = false;
			// Horizon reads no parameters. Its two three-colour arrays are all -1, missing values
			// are replaced by zero, and negative data is not drawn in the preview.
			return InCellChartImageRenderer.GenerateHorizonBitmap(InCellChartRenderer.NonNullableToNullable(vals), nFontSize, new[] { -1, -1, -1 }, new[] { -1, -1, -1 },
				1, null, null, InCellMissingValueType.ReplaceZero, ExcelColours, backColour, bDrawNegativeData, false, out _);
		}

		/// <summary>
		/// Generate a preview for the Bullet Graphs in a sheet
		/// </summary>
		private static Bitmap GenerateBulletPreviewBitmap(Worksheet oSheet, double val, double ref1, double ref2, double proj, float nFontSize, List<string> oParms, int[] ExcelColours, int backColour)
		{
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 0, -1, out int nCol1);
			// The qualitative range dividers at position 1 default to null when absent.
			MicroChartBase.TryGetQualititiveRanges(oSheet, oParms, 1, null, out double[] nDividers);
			// The light, medium, dark, performance and value colours fall back to 16, 48, 15, 20
			// and 21 and are packed in that order.
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 2, 16, out int nLightColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 3, 48, out int nMediumColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 4, 15, out int nDarkColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 5, 20, out int nPerfColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 6, 21, out int nValColour);

			MicroChartBase.TryGetArgumentInt(oSheet, oParms, 7, 0, out int nBulletType);

			// The pixel size is read as a float and truncated to int at the render call, so 10.7,
			// for example, becomes 10.
			MicroChartBase.TryGetArgumentFloat(oSheet, oParms, 8, 10, out float fPixelSize);

			// The colour parameters here are read from 12, 11 and 13, for outline, bar and font in
			// that order; positions 9 and 10 are not read.
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 12, -1, out int nOutlineColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 11, -1, out int nBarColour);
			MicroChartBase.TryGetArgumentColorInt(oSheet, oParms, 13, -1, out int FontColour);

			return InCellChartImageRenderer.GenerateBulletBitmap(val, nFontSize, nCol1, nDividers, new[] { nLightColour, nMediumColour, nDarkColour, nPerfColour, nValColour },
				(InCellBulletType)nBulletType, (int)fPixelSize, nOutlineColour, ref1, nBarColour, proj, FontColour, ref2, 0, ExcelColours, backColour, oSheet.Workbook.CurrentCulture, false, out _);
		}
	}
}
