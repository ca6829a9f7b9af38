/*
 * Builds small charts that live inside a cell, as text. Each generator turns numbers into a string
 * of glyph characters for a chart font, plus an InCellFormatterCollection of colour, font and size
 * runs over that string. The run positions are 1-based, because each run is added right after
 * AddChar has advanced the counter. The sorted generators (compare, lollipop, waterfall, box,
 * candle, dot plot) collect (BoxPlotPart, value) pairs, order them with SortValues and walk them
 * left to right through AddComparePart or AddBoxPart, which share three ref counters: characters
 * emitted, the unit where the current character cell starts, and the last unit drawn in it. Values
 * become font units through CalcUnitValues and CalcPlotValue, and cell breaks go through
 * AddPPTSafeChar, whose output depends on a flag read from the call context. Label widths and
 * paddings for a whole series are computed first by CalculateSharedState and read back by index
 * when each cell is drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Extensions;
using System.Runtime.Remoting.Messaging;

namespace TalmeVio.Model
{
	/// <summary>
	/// Holds no state apart from the _spaceWidths measurement cache; every generator builds a fresh
	/// StringBuilder and InCellFormatterCollection for each call.
	/// </summary>
	public static class InCellChartRenderer
	{
		#region Constants
		/// <summary>
		/// OLE colour used for bullet-bar inline axes, waterfall connectors and the inline axis of
		/// lollipop and waterfall charts when the axis type is not Plan.
		/// </summary>
		private const int _grey = 10066329; //Color.FromArgb(153,153,153)

		/// <summary>
		/// Prefix of the variable-weight font family that is handled apart: AddLabel swaps a bold
		/// label in such a font to TheSansBoldFont, and GetSharedState measures these labels
		/// without bold.
		/// </summary>
		public const string TheSansFontStart = "TheSans B";
		const string TheSansBoldFont = "TheSans B7";
		/// <summary>
		/// Code points handed to AddPPTSafeChar. When IsForPowerpoint is true the code point itself
		/// is appended with a transparent colour and a spacer font; otherwise LinePPTExclaim
		/// becomes "!" and any other value becomes a plain space.
		/// </summary>
		const int AxisPPTSpace = 10240;
		const int ColumnPPTSpace = 32;
		const int LinePPTSpace = 32;
		const int LinePPTExclaim = 33;
		/// <summary>
		/// Name of the call-context slot that IsForPowerpoint reads; a boolean true stored under it
		/// switches AddPPTSafeChar to its spacer-font output.
		/// </summary>
		public const string IsPowerpointContext = "IsPowerpoint";
		const char ThinSpace = '\u2009';
		#endregion

		/// <summary>
		/// Widens each element into a new nullable array of the same length; a null input gives
		/// null back rather than an empty array.
		/// </summary>
		public static double?[] NonNullableToNullable(double[] Vals)
		{
			if (Vals == null)
			{
				return null;
			}
			else
			{
				double?[] nVals = new double?[Vals.Length];
				int i = 0;
				foreach (double val in Vals)
				{
					nVals[i++] = val;
				}
				return nVals;
			}
		}

		/// <summary>
		/// Shares a 72-unit circle among the absolute values. Each non-zero slice becomes one glyph
		/// that covers units start to start + n - 1, coloured from colours in turn. Example: 1, 1
		/// and 2 give 18, 18 and 36 units, so the glyphs cover 0-17, 18-35 and 36-71. Nulls are
		/// skipped, and a zero total makes CalcPlotValue return null, so no slice is drawn.
		/// </summary>
		public static InCellFormatterCollection GeneratePie(double?[] vals,  int[] colours)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();
			
			StringBuilder oSB = new StringBuilder(vals.Length + 1);
			int nCharPos = 0;
			int nPieStartPos = 0;
			
			// Absolute values are summed, so a negative slice counts by its size; nulls add
			// nothing.
			double nTotal = vals.Sum(val => val.HasValue ? Math.Abs(val.Value) : 0);
			int nCurColorPos = 0;
			foreach (double? val in vals)
			{
				if (val.HasValue)
				{
					// With Min 0, CalcPlotValue takes its non-negative branch and returns
					// round(|val| / total * 72). Each slice is rounded on its own, so the sum can
					// miss 72: seven equal values give 10 units each, 70 in all.
					int? nUnits = CalcPlotValue(Math.Abs(val.Value), nTotal, 0, 72, 0);

					if (nUnits != null && nUnits > 0)
					{
						// nPieStartPos carries the running unit offset, so each glyph begins where
						// the previous slice ended.
						AddChar(InCellChartHelper.GetPieUnicodeValue(nPieStartPos, nPieStartPos + nUnits.Value - 1), oSB, ref nCharPos);
						if (nCurColorPos < colours.Length)
						{
							// AddChar has already advanced nCharPos, so it is the 1-based index of
							// the glyph just appended.
							oResult.AddFormat(nCharPos, 1, colours[nCurColorPos]);
						}
						nPieStartPos += nUnits.Value;
						nCurColorPos++;
						// Colours wrap: after the last entry the next slice takes colours[0]; with
						// an empty array no slice is given a colour run.
						if (nCurColorPos >= colours.Length)
						{
							nCurColorPos = 0;
						}
					}
				}
			}
			//Add a charecter in case the last section of the pie is completely filled
			AddChar(" ", oSB, ref nCharPos);
			oResult.FontName = InCellChartHelper.PieFontName;

			oResult.Value = oSB.ToString();

			return oResult;
		}

        /// <summary>
        /// Reduces each value to its sign and draws one-wide columns on a fixed -1..1 scale. In
        /// GenerateColumns a +1 equals nAbsMax and takes ColourHigh (ColourWin). A -1 fails the low
        /// test because ColourLow is -1 and falls to ColourNegative (ColourLose). A 0 keeps Colour
        /// (ColourDraw). A ColourWin of -1 leaves wins in ColourDraw.
        /// </summary>
        public static InCellFormatterCollection GenerateWinLose(double[] vals, int ColourWin, int ColourLose, int ColourDraw)
        {
            return GenerateColumns(vals.Select<double, double?>(val => Math.Sign(val)).ToArray(), ColourDraw, ColourLose, -1, -1, ColourWin, -1, -1, -1, -1, 0, 1, -1, InCellRefLineType.None, null, 1, true);
        }

        /// <summary>
        /// Public entry that always draws a normal column chart; the fixed -1..1 extremes are used
        /// only by GenerateWinLose.
        /// </summary>
        public static InCellFormatterCollection GenerateColumns(double?[] Vals, int Colour, int ColourNegative, int ColourOpen, int ColourClose, int ColourHigh, int ColourLow, int ColourRef, int ColourPeriod, int ColourNegativePeriod, int PeriodLength, double? argMax, double? argMin, InCellRefLineType RefLineType, double?[]RefVals, int ColumnWidth)
		{
			return GenerateColumns(Vals, Colour, ColourNegative, ColourOpen, ColourClose, ColourHigh, ColourLow, ColourRef, ColourPeriod, ColourNegativePeriod, PeriodLength, argMax, argMin, RefLineType, RefVals, ColumnWidth, false);
		}

		/// <summary>
		/// Each data point becomes ColumnWidth repeats of a filled column glyph, an optional
		/// reference glyph and a separator, and then one more separator between points. nCharPos
		/// counts data points and feeds the open/close tests, period banding and the RefVals index.
		/// nColumnPos counts emitted characters and places the colour runs.
		/// </summary>
		static InCellFormatterCollection GenerateColumns(double?[] Vals, int Colour, int ColourNegative, int ColourOpen, int ColourClose, int ColourHigh, int ColourLow, int ColourRef, int ColourPeriod, int ColourNegativePeriod, int PeriodLength, double? argMax, double? argMin, InCellRefLineType RefLineType, double?[] RefVals, int ColumnWidth, bool blnFromWinLose)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();
			// Width is clamped to 1..10 repeats per point: 0 or a negative width becomes 1, and 25
			// becomes 10.
			if (ColumnWidth <= 0)
				ColumnWidth = 1;
			if (ColumnWidth > 10)
				ColumnWidth = 10;

			StringBuilder oSB = new StringBuilder(Vals.Length * 2);
			int nCharPos = 0;
			int nColumnPos = 0;

			double nAve = InCellChartHelper.Average(Vals);
			// Explicit bounds set the scale, but nAbsMax and nAbsMin always come from the data, so
			// the high and low colours mark the real extremes even when the scale is wider.
			double nMax = (argMax != null ? argMax.Value : InCellChartHelper.Max(Vals));
			double nMin = (argMin != null ? argMin.Value : InCellChartHelper.Min(Vals));
			double nAbsMax = InCellChartHelper.Max(Vals);
			double nAbsMin = InCellChartHelper.Min(Vals);

			// Win/lose values are only -1, 0 or 1, so the extremes are fixed; +1 and -1 then
			// always reach the high and low tests, whichever signs actually occur.
			if (blnFromWinLose)
			{
				nAbsMin = -1;
				nAbsMax = 1;
			}

			// An all-negative scale is stretched up to zero so columns hang from a zero baseline;
			// min -8 and max -2 become -8..0.
			if (nMax < 0 && nMin < 0)
			{
				nMax = 0;
			}

			double? nRefVal = null;

			foreach (double? val in Vals)
			{
				if (RefLineType != InCellRefLineType.None)
				{
					// Custom reference values are read one per data point; when RefVals is shorter
					// than the data, the last value read stays in nRefVal. Any other non-None type
					// uses the series average.
					if (RefLineType == InCellRefLineType.Custom && RefVals != null)
					{
						if (nCharPos < RefVals.Length)
						{
							nRefVal = RefVals[nCharPos];
						}
					}
					else
					{
						nRefVal = nAve;
					}
				}

				for (int n = 0; n < ColumnWidth; n++)
				{
					if (val != null)
					{
						int nCurColour = Colour;
						// Colour precedence: high, then low (both only when the data is not flat),
						// then negative with optional period alternation, then open (first point),
						// close (last point) and period. With PeriodLength 3, points 0-2 and 6-8
						// satisfy (index / 3) % 2 == 0 and take the period colour, while 3-5 do
						// not.
						if (val == nAbsMax && nAbsMax != nAbsMin && ColourHigh != -1)
						{
							nCurColour = ColourHigh;
						}
						else if (val == nAbsMin && nAbsMax != nAbsMin && ColourLow != -1)
						{
							nCurColour = ColourLow;
						}
						else
						{
							if (val < 0 && (ColourNegative != -1 || ColourNegativePeriod != -1))
							{
								if (PeriodLength > 0 && ColourNegativePeriod != -1 && (nCharPos / PeriodLength) % 2 == 0)
									nCurColour = ColourNegativePeriod;
								else
									nCurColour = ColourNegative;
							}
							else if (nCharPos == 0 && ColourOpen != -1)
							{
								nCurColour = ColourOpen;
							}
							else if (nCharPos == Vals.Length - 1 && ColourClose != -1)
							{
								nCurColour = ColourClose;
							}
							else if (ColourPeriod != -1 && PeriodLength > 0 && (nCharPos / PeriodLength) % 2 == 0)
							{
								nCurColour = ColourPeriod;
							}
						}
						// A null value skips the column glyph, but the reference glyph and
						// separators still follow, so later points keep their horizontal place.
						AddChar(GetColumnChar(val.Value, nMax, nMin, 1, true), oSB, ref nColumnPos);
						oResult.AddFormat(nColumnPos, 1, nCurColour);
					}

					if (nRefVal != null && ColourRef != -1)
					{
						// Unfilled mode gives a thin marker at the top of the value's column
						// height; on a flat scale it is null and no reference character is added.
						string strChar = GetColumnChar(nRefVal.Value, nMax, nMin, 1, false);

						if (!string.IsNullOrEmpty(strChar))
						{
							AddChar(strChar, oSB, ref nColumnPos);
							oResult.AddFormat(nColumnPos, 1, ColourRef);
						}
					}
					// One separator per repeat and one more per point; when IsForPowerpoint is
					// true these are code 32 in the second spacer font.
					nColumnPos = AddPPTSafeChar(oResult, oSB, nColumnPos, ColumnPPTSpace, true);
				}
				nColumnPos = AddPPTSafeChar(oResult, oSB, nColumnPos, ColumnPPTSpace, true);
				nCharPos++;
			}

			oResult.Value = oSB.ToString();
			oResult.FontName = InCellChartHelper.ColumnFontName;

			return oResult;
		}

		/// <summary>
		/// Draws a horizontal value bar with an optional comparison marker (arrow or difference
		/// bar) and an optional splice that shortens a long bar. The parts are gathered as
		/// (BoxPlotPart, value) pairs, sorted by value and walked left to right. compareValueStart
		/// and inDiffBar tell AddComparePart whether the span up to the next part lies inside the
		/// value bar or inside the difference bar.
		/// </summary>
		public static InCellFormatterCollection GenerateCompareChart(double val, int ColourVal1, int ColourVal2, int ColourNegVal1, int ColourNegVal2, int length, double min, double max, double? compareval, double? spliceAt, double? spliceLength, CompareChartType type, int backColour)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();
			oResult.FontName = InCellChartHelper.CompareChartFontName;

			StringBuilder oSB = new StringBuilder(length * 2);

			bool blnSplice = false;
			List<KeyValuePair<BoxPlotPart, double>> oVals = new List<KeyValuePair<BoxPlotPart, double>>();

			//Add splice vals
			if (spliceAt != null && spliceLength != null && val > spliceAt + spliceLength)
			{
				// Splice: a value beyond spliceAt + spliceLength gets a CompareSplit part at
				// spliceAt and is shortened by spliceLength. Example: spliceAt 50, spliceLength
				// 100 and val 180 give a split at 50 and a bar end at 80.
				blnSplice = true;
				oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CompareSplit, spliceAt.Value));
				val -= spliceLength.Value;
			}

            // The value bar always runs from the lower to the higher of val and the zero-or-min
            // baseline, so CompareStart sorts before CompareEnd for either sign.
            if(val < 0)
            {
                oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CompareStart, val));
                oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CompareEnd, Math.Max(0, min)));
            }
            else
            {
                oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CompareStart, Math.Max(0, min)));
                oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CompareEnd, val));
            }

			
            int nColourPos = 0;
            if (compareval != null)
            {
                double nCompVal = compareval.Value;

				// The compare value follows the same splice only when the bar was spliced. Past
				// the cut it moves left by spliceLength (200 becomes 100 in the example above);
				// inside the cut it is pinned to spliceAt (120 becomes 50).
				if (spliceAt != null && spliceLength != null && compareval > spliceAt && blnSplice)
				{
					double nCompValVal = compareval.Value;
					if (nCompValVal > spliceAt + spliceLength)
					{ 
						nCompVal -= spliceLength.Value;
					}
					else
					{
						nCompVal = spliceAt.Value;
                    }
                }
				// Only the two arrow types and the two bar types add a compare part; any other
				// CompareChartType leaves just the value bar, with nColourPos still 0.
				switch (type)
				{
					case CompareChartType.CompareArrow:
					case CompareChartType.CompareHollowArrow:
						//Add compare part (arrow)
						double offsetmidpoint = 0.25;
						// The triangle is placed a quarter of one character's value width past the
						// compare value. Example: min 0, max 100 and length 10 give 10 per
						// character, so a compare value of 40 is drawn at 42.5.
						oVals.Add(new KeyValuePair<BoxPlotPart, double>(type == CompareChartType.CompareArrow ? BoxPlotPart.CompareTriangle : BoxPlotPart.CompareHollowTriangle, (nCompVal + ((max - min) / length) * offsetmidpoint)));
						// The marker colour says which side is ahead: ColourVal2 when the value
						// exceeds the comparison, ColourNegVal2 when it is equal or below.
						if (nCompVal < val)
						{
							nColourPos = ColourVal2;
						}
						else
						{
							nColourPos = ColourNegVal2;
						}
						break;

					case CompareChartType.CompareBar:
					case CompareChartType.CompareBarWithMarkers:
						// Value width of one character, used below to nudge the start of a
						// downward difference bar.
						double diffmidvalstep = (max - min) / length;

						// Value above the comparison: the difference bar runs from the compare
						// value to the value and ends in an up marker for the marker type, or a
						// plain end otherwise.
						if (nCompVal < val)
						{
							oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CompareDiffStart, nCompVal));
							if (type == CompareChartType.CompareBarWithMarkers)
							{
								oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CompareDiffUp, val));
							}
							else
							{
								oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CompareDiffEnd, val));
							}
							nColourPos = ColourVal2;
						}
						else if (nCompVal > val)
						{
							// Value below the comparison: the difference bar runs from the value
							// to the compare value, with a down marker at the value for the marker
							// type. For that type on a non-negative value the start moves right by
							// 65% of a character: step 10 and val 30 start the bar at 36.5. Equal
							// values add no difference part.
							double midpoint = type == CompareChartType.CompareBar ? 0 : 0.65;
							if (val < 0) midpoint = 0;

							oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CompareDiffStart, (val + diffmidvalstep * midpoint)));
							oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CompareDiffEnd, nCompVal));
							if (type == CompareChartType.CompareBarWithMarkers)
							{
								oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CompareDiffDown, val));
							}
							nColourPos = ColourNegVal2;
						}
						break;
                }
				
            }

            int nStartPos = 0;
            int nCharPos = 0;
            int nLastPos = 0;
			bool inDiffBar = false;
			bool compareValueStart = false;
			// Sorting by value, then by BoxPlotPart order, puts the parts in drawing order; the
			// renderer only moves right.
			SortValues(oVals);

			//Change the bar colour if its negative
			int ColourBar = val < 0 ? ColourNegVal1 : ColourVal1;

            foreach (KeyValuePair<BoxPlotPart, double> oKV in oVals)
            {
				// Markers take the comparison colour from nColourPos and the split takes the value
				// colour; bar boundaries get -1 and rely on PreColour and BorderColour instead.
				var partcolour = -1;
				switch (oKV.Key)
				{
					case BoxPlotPart.CompareTriangle:
					case BoxPlotPart.CompareHollowTriangle:
					case BoxPlotPart.CompareDiffUp:
					case BoxPlotPart.CompareDiffDown:
						partcolour = nColourPos;
						break;
					case BoxPlotPart.CompareSplit:
						partcolour = ColourVal1;
						break;
                }
				var blnCompareValueAsThick = type == CompareChartType.CompareBar || type == CompareChartType.CompareBarWithMarkers;
				// nColourPos goes in as BorderColour, so the difference-bar fill between
				// CompareDiffStart and its end is drawn in the same colour as the marker.
				AddComparePart(ref nStartPos, ref nCharPos, ref nLastPos, oKV.Value, max, min, oSB, ColourBar, partcolour, nColourPos, length, oResult, oKV.Key, compareValueStart, blnCompareValueAsThick, inDiffBar, backColour);

				// The flags are updated after the part is drawn because they describe the span
				// that leads to the next part. After CompareStart the value bar stays open until
				// CompareEnd; after CompareDiffStart the difference bar stays open until
				// CompareDiffUp or CompareDiffEnd.
				switch (oKV.Key)
				{
					case BoxPlotPart.CompareStart:
					case BoxPlotPart.CompareEnd:
						compareValueStart = oKV.Key == BoxPlotPart.CompareStart;
						break;
					case BoxPlotPart.CompareDiffUp:
					case BoxPlotPart.CompareDiffStart:
					case BoxPlotPart.CompareDiffEnd:
						inDiffBar = oKV.Key == BoxPlotPart.CompareDiffStart;
						break;
                }
			}
            // AddChar advances nCharPos by one for this two-character string; nothing is given a
            // run after it, so the count is not read again.
            AddChar(" !", oSB, ref nCharPos);
            //Fix for Excel and TextBox alignment
            oResult.Value = "'" + oSB.ToString();
            return oResult;
        }

		/// <summary>
		/// Draws a lollipop: a stick from the zero-or-min baseline to the value, then a dot or
		/// square head. A value outside min..max gets an overflow marker instead of a head. An
		/// optional reference tick and a data label on the left, on the right or outside are added.
		/// The parts are sorted and drawn through AddBoxPart with blnInBar passed as its
		/// outside-box flag, so stick fill crosses cell boundaries only between LolliBarStart and
		/// the bar end.
		/// </summary>
		public static InCellFormatterCollection GenerateLolliPlot(double? value, int ColourBar, int ColourPop, int ColourNegBar, int ColourNegPop, int length, double min, double max, double? refval, int RefColour, bool blnSquare, InCellBarLabelType dataLabelAlignment, int datalabelcolor, string formatstring, string dataLabelFontName, float fontsize, CultureInfo currentCulture, int index = 0, SharedStateResults state= null, bool reverseFormatting = false, InCellInLineAxisType inlineaxistype = InCellInLineAxisType.None, bool forWeb = false)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();
			oResult.FontName = InCellChartHelper.LolliPlotFontName;

			StringBuilder sb = new StringBuilder(length * 2);

			double numVal = value == null ? 0 : value.Value;
			List<KeyValuePair<BoxPlotPart, double>> oVals = new List<KeyValuePair<BoxPlotPart, double>>();

			//Add bar part
			if (value != null)
			{
				if (numVal < 0)
				{
					// A round head on a negative stick needs room, so the stick start moves right
					// by 66% of one character's value width. Example: min -100, max 100 and length
					// 20 give 10 per character and a pad of 6.6, so a value of -50 starts its
					// stick at -43.4. Square heads use no pad.
					double pad = ((max - min) / length) * 0.66;
					if (blnSquare) pad = 0;

					oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.LolliBarStart, numVal + pad));
					oVals.Add(new KeyValuePair<BoxPlotPart, double>(blnSquare ? BoxPlotPart.LolliBarSquareEnd : BoxPlotPart.LolliBarEnd, Math.Max(0, min)));
				}
				else
				{
					oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.LolliBarStart, Math.Max(0, min)));
					oVals.Add(new KeyValuePair<BoxPlotPart, double>(blnSquare ? BoxPlotPart.LolliBarSquareEnd : BoxPlotPart.LolliBarEnd, numVal));
				}
				//Add pop part;
				if (numVal < min || numVal > max)
				{
					// Out-of-range values get an overflow marker at the value; CalcUnitValues
					// later clamps it to the edge of the scale.
					oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.LolliOverflow, numVal));
				}
				else
				{
					var popvalue = blnSquare ? BoxPlotPart.LolliSquare : BoxPlotPart.LolliDot;
					oVals.Add(new KeyValuePair<BoxPlotPart, double>(popvalue, numVal));
				}
			}
			else
			{
				// A null value adds only the baseline start, which still lets AddBoxPart draw the
				// inline axis.
				oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.LolliBarStart, Math.Max(0, min)));
			}

			//Add compare part;
			if (refval != null)
				oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.LolliRef, refval.Value));

			int nCharPos = 0;
			int nStartPos = 0;
			int nLastPos = 0;
			if (value == null)
			{
				formatstring = "";
			}
			//sort values
			SortValues(oVals);
			//Add data label at the left if needed 

			bool dataLabelBold = false;
			// For forWeb output a negative outside label goes at the start of the line, padded so
			// it ends where the chart begins. The padding is the pixel width from GetSpaceLength
			// plus LeftPadding, and both the padding and the label are marked ZeroWidth. state is
			// dereferenced here, so this path needs shared state.
			if (forWeb && dataLabelAlignment == InCellBarLabelType.Outside && numVal < 0)
			{
				dataLabelBold = state?.DataLabelBold != null && state.DataLabelBold[index];
				var spacelength = GetSpaceLength(length, min, max, state, oResult, oVals) + ((state?.LeftPadding).GetValueOrDefault());
				nCharPos = AddOutsideLabelForWeb(datalabelcolor, formatstring, dataLabelFontName, fontsize, currentCulture, index, state, oResult, sb, nCharPos, value, dataLabelBold, spacelength);

				AddPadding(Math.Max(0, state.LeftPadding), sb, oResult, dataLabelFontName, 11, currentCulture, ref nCharPos, state.CellFontSize);
			}
			else
			{
				// Otherwise the per-cell left padding and any Left label go first; the returned
				// flag carries this cell's bold setting to the later label calls.
				dataLabelBold = HandleLeftDataLabels(dataLabelAlignment, datalabelcolor, formatstring, dataLabelFontName, fontsize, currentCulture, index, state, oResult, numVal, sb, ref nCharPos, true);
			}
			

			//Add bar part
			bool blnInBar = false;
			// Plan inline axes use colour 0; every other axis type uses _grey.
			int nInLineColour = inlineaxistype == InCellInLineAxisType.Plan ? 0 : _grey;
			// reverseFormatting only swaps which colours a sign gets, not where anything is drawn.
			var dataValue = reverseFormatting ? -numVal : numVal;
			int overflowcolour = dataValue < 0 ? ColourNegBar : ColourBar;
			foreach (KeyValuePair<BoxPlotPart, double> oKV in oVals)
			{
				int nColour = -1;
				switch (oKV.Key)
				{
					case BoxPlotPart.LolliSquare:
					case BoxPlotPart.LolliDot:
						nColour = dataValue < 0 ? ColourNegPop : ColourPop;
						break;
					case BoxPlotPart.LolliOverflow:
						nColour = overflowcolour;
						break;
					case BoxPlotPart.LolliRef:
						nColour = RefColour;
						break;
					default:
						break;

				}

				Action<int> beforeItemAction = null;
				// A non-web negative outside label must sit just left of the leftmost drawn part.
				// For square heads that part is the bar start, which ties with the square and
				// sorts first. For round heads it is the dot, which sorts before the padded stick
				// start. The action runs inside AddBoxPart after any full cells are emitted and
				// before the part's glyph.
				if (numVal < 0 && dataLabelAlignment == InCellBarLabelType.Outside && !forWeb)
				{
					if ((blnSquare && oKV.Key == BoxPlotPart.LolliBarStart) || (!blnSquare && oKV.Key == BoxPlotPart.LolliDot))
					{
						beforeItemAction = (pos) =>
						{
							//add spaces before negative label
							var lastFormatter = oResult.LastOrDefault();
							// Characters emitted without a run since the last one, such as cell
							// separators, get colour 0 before the label. The run covers from the
							// end of the last run to the end of the builder, or from position 1
							// when there are no runs yet.
							if (oResult.Count==0 && sb.Length > 0 || lastFormatter != null && sb.Length > lastFormatter.From + lastFormatter.Length)								
                            {
                                //oResult can be empty and string builder, lastformatter can be zero but string builder contains characters. in this case use the string builder. 
                                if (oResult.Count == 0)
                                {
                                    oResult.AddFormat(1, sb.Length, 0);
                                }
                                else
                                {
                                    oResult.AddFormat(lastFormatter.From + lastFormatter.Length, sb.Length - (lastFormatter.From + lastFormatter.Length) + 1, 0);
                                }
                            }
							
							//add negative label
							AddLabel(sb, oResult, value, (int)datalabelcolor, formatstring, dataLabelFontName, fontsize, dataLabelBold, currentCulture, ref nCharPos, false, true);
						};
					}
				}
				// overflowcolour is the stick and overflow colour. nColour is the head, overflow
				// or reference colour, and -1 for the stick ends, so no marker glyph is drawn for
				// them.
				AddBoxPart(ref nStartPos, ref nCharPos, ref nLastPos, oKV.Value, max, min, sb, overflowcolour, nColour, nInLineColour, length, oResult, oKV.Key, null, blnInBar, false, false, false, -1, beforeItemAction, inlineaxistype, true);

				// blnInBar turns on after LolliBarStart is drawn, so the parts after it fill the
				// stick up to themselves.
				if (oKV.Key == BoxPlotPart.LolliBarStart)
				{
					blnInBar = true;
				}
				else if (oKV.Key == BoxPlotPart.LolliBarEnd || oKV.Key == BoxPlotPart.LolliBarSquareEnd)
				{
					blnInBar = false;
				}
			}

			//Power Point Hack
			nCharPos = AddPPTSafeChar(oResult, sb, nCharPos, AxisPPTSpace);

			// Right labels and non-negative outside labels follow the chart with three leading
			// spaces.
			if (dataLabelAlignment == InCellBarLabelType.Right || (dataLabelAlignment == InCellBarLabelType.Outside && numVal >= 0))
			{
				if (value != null)
				{
					AddLabel(sb, oResult, value, (int)datalabelcolor, formatstring, dataLabelFontName, fontsize, dataLabelBold, currentCulture, ref nCharPos, true, true);
				}
			}

			// Outside the IsForPowerpoint mode LinePPTExclaim ends the string with "!".
			nCharPos = AddPPTSafeChar(oResult, sb, nCharPos, LinePPTExclaim);

			oResult.Value = "'" + sb.ToString();

			return oResult;
		}

        /// <summary>
        /// Measures the pixel width of the blank cells before the first sorted part. That part
        /// alone is drawn into a scratch builder, its spaces are counted, and that many ordinary
        /// spaces are measured at the cell font size. Example: a first part three full cells in
        /// gives three spaces. The part list must be non-empty and state non-null.
        /// </summary>
        private static float GetSpaceLength(int length, double min, double max, SharedStateResults state, InCellFormatterCollection oResult, List<KeyValuePair<BoxPlotPart, double>> oVals)
        {
			var oIP = oVals.First();
			var spacestr = new StringBuilder();
			int nStartPos = 0;
			int nCharPos = 0;
			int nLastPos = 0;
			var blankresult = new InCellFormatterCollection();
            // PreColour and Colour 1 with no inline axis and plain spaces between cells keep the
            // scratch render to the cell steps; blankresult is thrown away.
            AddBoxPart(ref nStartPos, ref nCharPos, ref nLastPos, oIP.Value, max, min, spacestr, 1, 1, -1, length, blankresult, oIP.Key, null, false, false, false, false, -1, null, InCellInLineAxisType.None, false);
			var spaces = spacestr.ToString().ToCharArray().Count((c) => { return c == ' '; });
			var labelval = InCellChartImageRenderer.MeasureStringPrecise(new string(' ', spaces), oResult.FontName, state.CellFontSize, 96, false, false);
			return labelval.Width;
        }

        /// <summary>
        /// Pads so the label ends where the chart begins: the padding is spacelength minus this
        /// label's measured width, never negative, followed by the label with one trailing space.
        /// Example: a 120 px offset and a 45 px label give 75 px of padding. Both runs are marked
        /// ZeroWidth.
        /// </summary>
        private static int AddOutsideLabelForWeb(int datalabelcolor, string formatstring, string dataLabelFontName, float fontsize, CultureInfo currentCulture, int index,
            SharedStateResults state, InCellFormatterCollection oResult, StringBuilder sb, int nCharPos, double? value, bool dataLabelBold, float spacelength)
        {
            var spaceFormatter = AddPadding(Math.Max(0, spacelength - state.LabelWidth[index]), sb, oResult, dataLabelFontName, 11, currentCulture, ref nCharPos, state.CellFontSize);
            if (spaceFormatter!=null) spaceFormatter.ZeroWidth = true;

            var valueFormatter = AddLabel(sb, oResult, value, (int)datalabelcolor, formatstring, dataLabelFontName, fontsize, dataLabelBold, currentCulture, ref nCharPos, false, false);
			if (valueFormatter!=null) valueFormatter.ZeroWidth = true;

			return nCharPos;
        }

        /// <summary>
        /// Reserves room for a label with a run of one repeated character in the negative-space
        /// font. The measured width is widened by 6% for bold or 2% otherwise, then divided by 38 *
        /// 0.053334353 (about 2.027) to get the count. Example: a 40 px regular label becomes 40.8
        /// and gives 20 characters.
        /// </summary>
        private static void AddNegativeSpaces(StringBuilder sb, InCellFormatterCollection oResult, float labelWidth, float fontSize, CultureInfo currentCulture, ref int nCharPos, bool isBold)
        {
			if (isBold)
			{
				labelWidth = (float)(labelWidth*1.06);
			}
			else
			{
				labelWidth = (float)(labelWidth*1.02);
			}

            int baseSpaceSize = 38;
            double widthPerUnit = baseSpaceSize * 0.053334353;
            string spaces = new string((char)baseSpaceSize, (int)(labelWidth / widthPerUnit));
            AddLabel(sb, oResult, spaces, -1, InCellChartHelper.NegativeSpaceFontName,10 , false, currentCulture, ref nCharPos);
		}

		/// <summary>
		/// Emits this cell's left padding from shared state when any label alignment is set and the
		/// series has left padding, then the label for Left alignment. A total of exactly zero gets
		/// no left label. Returns the cell's bold flag so callers reuse it for later labels.
		/// </summary>
		private static bool HandleLeftDataLabels(InCellBarLabelType dataLabelAlignment, int colourDataLabel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, CultureInfo currentCulture, int index, SharedStateResults state, InCellFormatterCollection oResult, double Sum, StringBuilder sb, ref int nCharPos, bool forLollipop)
		{
			var isBold = state?.DataLabelBold != null && state.DataLabelBold[index];
            if (dataLabelAlignment != InCellBarLabelType.None && state?.HasLeftPadding == true)
            {
                if (state.LabelLeftPadding[index] > 0)
                {
                    AddPadding(state.LabelLeftPadding[index], sb, oResult, dataLabelFontName, 11, currentCulture, ref nCharPos, state.CellFontSize);
                }
            }
            if (dataLabelAlignment == InCellBarLabelType.Left && Sum != 0)
			{
					AddLabel(sb, oResult, Sum, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, isBold, currentCulture, ref nCharPos, false, forLollipop);
			}
			return isBold;
		}

		//convert padding to spaces
		private static InCellFormatter AddPadding(float labelLeftPadding, StringBuilder sb, InCellFormatterCollection oResult, string dataLabelFontName, float dataLabelFontSize, CultureInfo currentCulture, ref int nCharPos, float cellFontSize)
		{
			// Turns a pixel padding into variable-width spaces: as many size-550 spaces as fit,
			// then up to five rounds that measure the run and append the largest single space
			// (size 1..550) that still fits the gap. Example: 100 px with a 30 px size-550 space
			// gives three of them, then one space sized for about 10 px. Returns the run's
			// formatter, or null when nothing was added.
			InCellFormatter formatter = null;
            float perunitsize = GetSpaceWidth(550, dataLabelFontSize);
            // A zero space width would make the division below meaningless, so no padding is
            // added.
            if (perunitsize == 0) return null;

			//for size 550 we get the spaces quickly, for the remaining space we need to do some adjustment
			int spaceCount = (int)Math.Floor(labelLeftPadding / perunitsize);
			string spaces = new string((char)InCellChartHelper.GetVariableSpaceUnicodeValue(550),spaceCount);
			//some times the remaining space is large and can get change by adding another 550 space size , so we loop 5 times and caculate the best space 
			for (int i = 0; i < 5; i++)
			{
                var remainingbreadth = labelLeftPadding - InCellChartImageRenderer.MeasureStringPrecise(spaces, InCellChartHelper.AxisFontName, dataLabelFontSize, 96, false, false).Width;
               

                //get the best size
                var size = 0;
				// Linear scan for the largest space size whose width fits; GetSpaceWidth caches
				// the widths, so repeated scans measure each size only once per font size.
				for (int j=1; j<= 550; j++)
				{
                    if (GetSpaceWidth(j, dataLabelFontSize) > remainingbreadth)
                    {
                        break;
                    }
					else
					{
						size = j;
					}
				}

				// No size fits because the gap is narrower than the smallest space, so refining
				// stops.
				if (size <= 0) break;
				spaces += ((char)InCellChartHelper.GetVariableSpaceUnicodeValue(size)).ToString();
			}

			if (!string.IsNullOrEmpty(spaces))
			{
                // On an empty builder a size-1 space at the cell font size is written first, so
                // the padding run never starts the string.
                if (sb.Length == 0)
                {
                    AddLabel(sb, oResult, new string((char)InCellChartHelper.GetVariableSpaceUnicodeValue(1), 1), -1, InCellChartHelper.AxisFontName, cellFontSize, false, currentCulture, ref nCharPos);
                }

                formatter = AddLabel(sb, oResult, spaces, -1, InCellChartHelper.AxisFontName, dataLabelFontSize, false, currentCulture, ref nCharPos);
            }

			return formatter;
        }

		/// <summary>
		/// Formats a label or tick value. With no format, the magnitude picks a compact style:
		/// 2,500,000 with "0,,m" is scaled by a million and shows "3m"; 12,345 with "0,k" shows
		/// "12k"; 1234.56 with "0.0" shows 1234.6 with the culture's decimal sign. A given format
		/// is passed through NumberFormatConvertor first. Null, or a format that throws, gives an
		/// empty string.
		/// </summary>
		public static string FormatNumber(double? num, string strFormat, CultureInfo currentCulture)
		{
			if (num == null)
			{
				return "";
			}
			double numVal = num.Value;
			if (string.IsNullOrEmpty(strFormat))
			{
				if (numVal >= 1000000 || numVal <= -1000000)
				{
					strFormat = "0,,m";
				}
				else if (numVal >= 10000 || numVal <= -10000)
				{
					strFormat = "0,k";
				}
				else
				{
					strFormat = "0.0";
				}
			}
			else
			{
				strFormat = NumberFormatConvertor.ConvertExcelFormatStringToDotNet(strFormat, currentCulture);
			}
			try
			{
				return numVal.ToString(strFormat, currentCulture);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Label overload that never bolds.
		/// </summary>
		private static void AddLabel(StringBuilder sb, InCellFormatterCollection oResult, double? Sum, int colour, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, CultureInfo currentCulture, ref int nCharPos, bool spaceAtFront, bool forLollipop)
		{
			AddLabel(sb, oResult, Sum, colour, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, false, currentCulture, ref nCharPos, spaceAtFront, forLollipop);
		}

		/// <summary>
		/// Formats the number and pads it with one space, or three for lollipops, on the side that
		/// faces the chart: at the front for labels after the chart, at the end for labels before
		/// it.
		/// </summary>
		private static InCellFormatter AddLabel(StringBuilder sb, InCellFormatterCollection oResult, double? Sum, int colour, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool bold, CultureInfo currentCulture, ref int nCharPos, bool spaceAtFront, bool forLollipop)
		{
			string strLabel = FormatNumber(Sum, dataLabelNumberFormat, currentCulture);
			string strSpace = new string(' ', forLollipop ? 3 : 1);
			if (spaceAtFront)
			{
				strLabel = strSpace + strLabel;
			}
			else
			{
				strLabel += strSpace;
			}
			return AddLabel(sb, oResult, strLabel, colour, dataLabelFontName, dataLabelFontSize, bold, currentCulture, ref nCharPos);
		}

		/// <summary>
		/// Appends text and a run starting at nCharPos + 1, the 1-based index of its first
		/// character; empty text adds nothing and returns null. A bold label at the very start of
		/// the builder is preceded by a size-1 variable space in the axis font. A bold label in a
		/// TheSansFontStart font switches to TheSansBoldFont.
		/// </summary>
		private static InCellFormatter AddLabel(StringBuilder sb, InCellFormatterCollection oResult, string strVal, int colour, string dataLabelFontName, float dataLabelFontSize, bool bold, CultureInfo currentCulture, ref int nCharPos)
		{
			InCellFormatter formatter = null;
			if (!string.IsNullOrEmpty(strVal))
			{
				if (bold && sb.Length == 0)
				{
					sb.Append(new string((char)InCellChartHelper.GetVariableSpaceUnicodeValue(1), 1));
					nCharPos++;
					oResult.AddFormat(nCharPos, 1, -1, InCellChartHelper.AxisFontName);
				}
				sb.Append(strVal);
				if (dataLabelFontName.StartsWith(TheSansFontStart, StringComparison.InvariantCultureIgnoreCase) && bold)
				{
					HandleVariableBoldFonts(dataLabelFontName, out dataLabelFontName, out bold);
				}
				formatter = oResult.AddFormat(nCharPos + 1, strVal.Length, colour, dataLabelFontName, dataLabelFontSize, bold);
				nCharPos += strVal.Length;
			}
			return formatter;
		}

		/// <summary>
		/// Every bold member of the TheSansFontStart family becomes TheSansBoldFont; the bold
		/// attribute is kept only when the input already was that font, so any other weight is
		/// switched with bold turned off.
		/// </summary>
		private static void HandleVariableBoldFonts(string dataLabelFontName, out string finalFont, out bool bold)
		{
			finalFont = TheSansBoldFont;
			bold = finalFont == dataLabelFontName;
		}

		/// <summary>
		/// Appends one character given as a code point.
		/// </summary>
		private static void AddChar(int strChr, StringBuilder sb, ref int nCharPos)
		{
			AddChar(new string((char)strChr, 1), sb, ref nCharPos);
		}

		/// <summary>
		/// Appends the whole string but advances nCharPos by one, so positions stay in step only
		/// for one-character strings; the two-character " !" endings are appended where nothing is
		/// given a run afterwards.
		/// </summary>
		private static void AddChar(string strChr, StringBuilder sb, ref int nCharPos)
		{
			if (!string.IsNullOrEmpty(strChr))
			{
				sb.Append(strChr);
				nCharPos++;
			}
		}

		/// <summary>
		/// Variant that advances nCharPos by the full string length.
		/// </summary>
		private static void AddString(string str, StringBuilder sb, ref int nCharPos)
		{
			if (!string.IsNullOrEmpty(str))
			{
				sb.Append(str);
				nCharPos += str.Length;
			}
		}

		/// <summary>
		/// Moves the compare chart to the unit position of one part. It turns the value into a unit
		/// offset inside the current cell (nStartPos is the absolute unit where the cell starts,
		/// nLastPos the last unit drawn in it). It then fills every full cell it crosses, fills the
		/// partial span up to the part, and draws the part's own marker. Value-bar fill uses
		/// PreColour when blnDrawStick is set; difference-bar fill uses BorderColour when inDiffBar
		/// is set.
		/// </summary>
		private static void AddComparePart(ref int nStartPos, ref int nCharPos, ref int nLastPos, double dblVal, double dblMax, double dblMin, StringBuilder sb, int PreColour, int Colour, int BorderColour, int length, InCellFormatterCollection oResult, BoxPlotPart oPart, bool blnDrawStick, bool compareValueAsThick, bool inDiffBar,int backColor)
		{
			int nMaxVal = InCellChartHelper.MaxBarValue;
			// Each character cell covers MaxBarValue units, so the whole chart spans MaxBarValue *
			// length.
			int nMaxUnits = nMaxVal * length;
			
			int? nPos;
			int? nUnits;
			CalcUnitValues(dblVal, dblMax, dblMin, 0, nMaxUnits, out nPos, out nUnits);

			int nUnitPos;
			// With a negative minimum the zero point lies inside the scale: a positive value ends
			// at the zero point plus its units, and a non-positive value sits at the zero point
			// minus its units. With min 0 the unit count is the position. Example: min -10, max 10
			// and 100 units: value 5 gives pos 50 and 25 units, so 75; value -5 gives 25.
			if (dblMin < 0)
			{
				if (dblVal > 0)
				{
					nUnitPos = (nPos != null ? nPos.Value + nUnits.Value : 0) - nStartPos;
				}
				else
				{
					nUnitPos = (nPos != null ? nPos.Value : 0) - nStartPos;
				}
			} 
			else
			{
				nUnitPos = (nUnits != null ? nUnits.Value : 0) - nStartPos;
			}
            int offsetFactor = 0;
            // A CompareDiffUp in the first cell that ends short of the cell's last unit, after
            // something was already drawn, and lies less than a cell past nLastPos, has its glyphs
            // offset by nLastPos.
            if (oPart == BoxPlotPart.CompareDiffUp && nStartPos == 0 && nUnitPos < nMaxVal - 1 && nLastPos > 0)
            {
                if ((nUnitPos - nLastPos) < nMaxVal)
                {
					offsetFactor = nLastPos;
                }
            }

			// Reaching the last unit of a cell counts as filling it. The rest of the fill is drawn
			// to MaxBarValue, a space moves on to the next cell, and nUnitPos and nStartPos shift
			// by one cell. With M units per cell, a part 2.5M from the cell start crosses two full
			// cells and is drawn 0.5M into the third.
			while (nUnitPos >= nMaxVal - 1)
			{
				if (blnDrawStick)
				{
					AddChar(InCellChartHelper.GetCompareBarUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue, compareValueAsThick), sb, ref nCharPos);
					oResult.AddFormat(nCharPos, 1, PreColour);
				}
				if (inDiffBar)
				{
					AddChar(InCellChartHelper.GetCompareBarUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue, false), sb, ref nCharPos);
					oResult.AddFormat(nCharPos, 1, BorderColour);
				}

				nLastPos = 0;
				AddChar(" ", sb, ref nCharPos);
				nUnitPos -= nMaxVal;
				// The offset cannot go below zero after a cell is subtracted.
				if (nUnitPos <= 0)
				{
					nUnitPos = 0;
				}
				nStartPos = nStartPos + nMaxVal;
			}

			// Partial fill covers only forward movement; a part at or before nLastPos adds no
			// fill.
			if (nUnitPos > 0 && nUnitPos > nLastPos)
			{
				if (blnDrawStick)
				{
					AddChar(InCellChartHelper.GetCompareBarUnicodeValue(nLastPos, nUnitPos, compareValueAsThick), sb, ref nCharPos);
					oResult.AddFormat(nCharPos, 1, PreColour);
				}
				if (inDiffBar)
				{
					AddChar(InCellChartHelper.GetCompareBarUnicodeValue(nLastPos, nUnitPos, false), sb, ref nCharPos);
					oResult.AddFormat(nCharPos, 1, BorderColour);
				}
			}

			if (nUnitPos < 0)
			{
				nUnitPos = 0;
			}
			nLastPos = nUnitPos;
			//Add extra manipulation for Arrow
			switch(oPart)
            {
				// Only markers add glyphs at this point. CompareStart, CompareEnd,
				// CompareDiffStart, CompareDiffEnd and CompareSplit just move the drawing
				// position, with the fill before them drawn above.
				case BoxPlotPart.CompareTriangle:
				case BoxPlotPart.CompareHollowTriangle:
					//add space character filled with background color to place on top of compare bar if compare bar exists
					AddChar(InCellChartHelper.GetCompareInsertUnicodeValue(nUnitPos, InCellChartHelper.CompareInsertType.BackgroundTriangle), sb, ref nCharPos);
                    oResult.AddFormat(nCharPos, 1, backColor);
					//add triangle with offset autocorrected by the character below;
					AddChar(InCellChartHelper.GetCompareInsertUnicodeValue(nUnitPos, oPart == BoxPlotPart.CompareTriangle ? InCellChartHelper.CompareInsertType.SolidTriangle : InCellChartHelper.CompareInsertType.HollowTriangle), sb, ref nCharPos);
                    oResult.AddFormat(nCharPos, 1, Colour);
					nLastPos = nUnitPos;
					break;
				
				case BoxPlotPart.CompareDiffUp:
                case BoxPlotPart.CompareDiffDown:
					if(oPart == BoxPlotPart.CompareDiffUp)
                    {
						//Add/Insert add extra charecters for aligning the DiffUp bar.
						AddChar(InCellChartHelper.GetCompareInsertUnicodeValue(nUnitPos + offsetFactor, InCellChartHelper.CompareInsertType.BackgroundBarUp), sb, ref nCharPos);
						// The background glyph under an up bar takes the value-bar colour for a
						// non-negative value and the chart background for a negative one.
						oResult.AddFormat(nCharPos, 1, dblVal < 0 ? backColor : PreColour);
					}
					if(oPart == BoxPlotPart.CompareDiffDown && dblVal <0)
                    {
						//Add/Insert add extra charecters for aligning Negative Up bar;
						AddChar(InCellChartHelper.GetCompareInsertUnicodeValue(nUnitPos, InCellChartHelper.CompareInsertType.BackgroundBarDown), sb, ref nCharPos);
						oResult.AddFormat(nCharPos, 1, PreColour);
						// The down-bar background on a negative value adds 23 units to nLastPos. A
						// later part must then lie further right to get fill, and the cell may
						// close below.
						nLastPos = nLastPos + 23;
					}
					//add the compare bar;
					AddChar(InCellChartHelper.GetCompareInsertUnicodeValue(nUnitPos + offsetFactor, oPart == BoxPlotPart.CompareDiffDown ? InCellChartHelper.CompareInsertType.BarDown : InCellChartHelper.CompareInsertType.BarUp), sb, ref nCharPos);
					oResult.AddFormat(nCharPos, 1, Colour);
					break;
			}

			// A marker that reaches the end of a cell closes it, so the next part starts in a
			// fresh cell.
			if(nLastPos >= InCellChartHelper.MaxBarValue - 1)
            {
				//Start new Line, 
				AddChar(" ", sb, ref nCharPos);
				nLastPos = 0;
				nStartPos += InCellChartHelper.MaxBarValue;
            }
		}

		/// <summary>
		/// Shared renderer for box, lollipop, waterfall, candle and dot-plot parts. Like
		/// AddComparePart it maps the value to a unit offset inside the current cell, emits fill
		/// for each full cell it crosses, runs beforeItemAction, and draws the partial fill from
		/// nLastPos, whose glyph depends on the part kind. It then draws the part's marker when
		/// Colour is set. blnMeanOutsideBox carries each caller's own flag: mean outside the box
		/// for box plots, and inside the bar for lollipop and waterfall.
		/// </summary>
		private static void AddBoxPart(ref int nStartPos, ref int nCharPos, ref int nLastPos, double dblVal, double dblMax, double dblMin, StringBuilder sb, int PreColour, int Colour, int BorderColour, int length, InCellFormatterCollection oResult, BoxPlotPart oPart, int? nDotYPos, bool blnMeanOutsideBox, bool blnDotAsWhisker, bool compareValueAsThick = false, bool inDiffBar = false, int backColor = -1, Action<int> beforeItemAction = null, InCellInLineAxisType axisType = InCellInLineAxisType.None, bool usePPTSpacing = false)
		{
			// Dot and circle plots use 34 units per cell and other parts MaxBarValue; the
			// end-of-cell test at the bottom always uses MaxBarValue.
			int nRange = (oPart == BoxPlotPart.CirclePlot || oPart == BoxPlotPart.DotPlot) ? 34 : InCellChartHelper.MaxBarValue;
			int nMaxUnits = nRange * length;
			// Compare parts always draw their partial fill, whatever the gap size, and take the
			// compare-bar glyph branch below.
			BoxPlotPart[] compareParts = new BoxPlotPart[] { BoxPlotPart.CompareSplit, BoxPlotPart.CompareTriangle, BoxPlotPart.CompareHollowTriangle, BoxPlotPart.CompareEnd, BoxPlotPart.CompareDiffUp, BoxPlotPart.CompareDiffDown, BoxPlotPart.CompareDiffEnd, BoxPlotPart.CompareDiffStart };

			int? nPos;
			int? nUnits;
			int? nMidPos;
			CalcUnitValues(dblVal, dblMax, dblMin, 0, nMaxUnits, out nPos, out nUnits, out nMidPos);

			int nUnitPos;
			if (dblMin < 0)
			{
				if (dblVal > 0)
				{
					nUnitPos = (nPos != null ? nPos.Value + nUnits.Value : 0) - nStartPos;
				}
				else
				{
					nUnitPos = (nPos != null ? nPos.Value : 0) - nStartPos;
				}
			}
			else
			{
				nUnitPos = (nUnits != null ? nUnits.Value : 0) - nStartPos;
			}

			//End of line
			while (nUnitPos >= nRange - 1)
			{
				// For each full cell crossed: a fill glyph chosen by part kind in PreColour, an
				// optional difference-bar glyph and box border, then a separator.
				bool blnInBox = false;
				string strBoxChar = "";
				switch (oPart)
				{
					// The lower quartile and the high end use the thin value glyph; parts inside
					// the box use the filled bar plus a border.
					case BoxPlotPart.Percentile25:
					case BoxPlotPart.High:
						strBoxChar = new string((char)InCellChartHelper.GetBarValueUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue), 1);
						break;
					case BoxPlotPart.Dot:
						if(blnMeanOutsideBox)
                        {
							strBoxChar = new string((char)InCellChartHelper.GetBarValueUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue), 1);
						}
						else
                        {
							strBoxChar = new string((char)InCellChartHelper.GetBarUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue), 1);
							blnInBox = true;
						}
						break;
					case BoxPlotPart.Whisker:
					case BoxPlotPart.Percentile75:
						strBoxChar = new string((char)InCellChartHelper.GetBarUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue), 1);
						blnInBox = true;
						break;

					case BoxPlotPart.LolliDot:
					case BoxPlotPart.LolliSquare:
					case BoxPlotPart.LolliOverflow:
					case BoxPlotPart.LolliRef:
					case BoxPlotPart.LolliBarEnd:
					case BoxPlotPart.LolliBarSquareEnd:
						//Hack to ensure inline axis is grey;
						if(blnMeanOutsideBox)
                        {
							strBoxChar = new string((char)InCellChartHelper.GetLolliplotBarUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue, false, oPart == BoxPlotPart.LolliBarSquareEnd || oPart == BoxPlotPart.LolliSquare || oPart == BoxPlotPart.LolliOverflow), 1);
						}
						break;
					case BoxPlotPart.WaterfallEnd:
						strBoxChar = new string((char)InCellChartHelper.GetWaterfallUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue), 1);
						break;
					case BoxPlotPart.Axis:
						if(blnMeanOutsideBox)
						strBoxChar = new string((char)InCellChartHelper.GetWaterfallUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue), 1);
						break;

					case BoxPlotPart.CompareTriangle:
					case BoxPlotPart.CompareHollowTriangle:
					case BoxPlotPart.CompareSplit:
					case BoxPlotPart.CompareDiffUp:
					case BoxPlotPart.CompareDiffStart:
					case BoxPlotPart.CompareDiffEnd:
					case BoxPlotPart.CompareDiffDown:
					case BoxPlotPart.CompareEnd:
						if (blnMeanOutsideBox)
						strBoxChar = new string((char)InCellChartHelper.GetCompareBarUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue, compareValueAsThick), 1);
						break;
					case BoxPlotPart.CandleOpen:
					case BoxPlotPart.CandleHigh:
						strBoxChar = new string((char)InCellChartHelper.GetBarValueUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue), 1);
						break;
					case BoxPlotPart.CandleClose:
						strBoxChar = new string((char)InCellChartHelper.GetBarUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue), 1);
						break;
					default:
						break;

				}

				// A PreColour of -1 suppresses the fill, but the separator still advances to the
				// next cell.
				if (strBoxChar != "" && PreColour != -1)
				{
                    AddChar(strBoxChar, sb, ref nCharPos);
                    oResult.AddFormat(nCharPos, 1, PreColour);
                }
				if(inDiffBar)
				{
					AddChar(InCellChartHelper.GetCompareBarUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue, false), sb, ref nCharPos);
					oResult.AddFormat(nCharPos, 1, BorderColour);
				}

				if (blnInBox)
				{
					AddChar(InCellChartHelper.GetBoxBorderUnicodeValue(nLastPos, InCellChartHelper.MaxBarValue), sb, ref nCharPos);
					oResult.AddFormat(nCharPos, 1, BorderColour);
				}
				
				nLastPos = 0;
				// Separator between cells: AddPPTSafeChar when the caller asks for it, otherwise a
				// plain space.
				if (usePPTSpacing)
				{
					nCharPos = AddPPTSafeChar(oResult, sb, nCharPos, AxisPPTSpace);// Power Point Special Character
				}
				else
                {
					AddChar(" ", sb, ref nCharPos);
				}
				nUnitPos -= nRange;
				if (nUnitPos <= 0)
				{
					nUnitPos = 0;
				}
				nStartPos = nStartPos + nRange;
			}

			// Hook for callers to insert text such as labels or connectors at the point reached
			// after the full cells and before this part's partial fill; it receives the unit
			// offset inside the current cell.
			if(beforeItemAction!= null)
            {
				beforeItemAction(nUnitPos);
            }

			if (nUnitPos > 0)
			{
				// Box parts need more than four units of gap to fit a fill glyph: nLastPos 10 and
				// nUnitPos 14 give 14 - 10 - 4 = 0, so nothing is drawn. Lollipop, waterfall and
				// compare parts always draw.
				if (nUnitPos - nLastPos - 4 > 0 || (oPart == BoxPlotPart.LolliDot || oPart == BoxPlotPart.LolliSquare || oPart == BoxPlotPart.WaterfallEnd || oPart == BoxPlotPart.LolliOverflow || oPart == BoxPlotPart.LolliRef || compareParts.Contains(oPart)))
                {
					//Current Position is greater than the last position + size of the character, therefore we can draw it;
					if (oPart == BoxPlotPart.High || oPart == BoxPlotPart.Percentile25 || (oPart == BoxPlotPart.Dot && blnMeanOutsideBox))
					{
						if (PreColour != -1)
						{
							AddChar(InCellChartHelper.GetBarValueUnicodeValue(nLastPos, nUnitPos), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, PreColour);
						}
					}
					else if (oPart == BoxPlotPart.Whisker || oPart == BoxPlotPart.Percentile75 || (oPart == BoxPlotPart.Dot && !blnMeanOutsideBox))
					{
						if (PreColour != -1)
						{
							AddChar(InCellChartHelper.GetBarUnicodeValue(nLastPos, nUnitPos), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, PreColour);
						}
						int nPosToPlotTo = nUnitPos;
						// The border is shortened when the last and current positions together
						// pass the cell width: with nLastPos 20 it runs at most MaxBarValue - 24
						// units, never below 0.
						if (nLastPos + nUnitPos > InCellChartHelper.MaxBarValue)
						{
							nPosToPlotTo = InCellChartHelper.MaxBarValue - nLastPos - 4;
							nPosToPlotTo = Math.Max(0, nPosToPlotTo);
						}
						AddChar(InCellChartHelper.GetBoxBorderUnicodeValue(nLastPos, nPosToPlotTo), sb, ref nCharPos);
						oResult.AddFormat(nCharPos, 1, BorderColour);
					}
					else if (compareParts.Contains(oPart) || oPart == BoxPlotPart.CompareStart)
					{
						//outside bar

						if (PreColour != -1 && blnMeanOutsideBox)
                        {
							AddChar(InCellChartHelper.GetCompareBarUnicodeValue(nLastPos, nUnitPos, compareValueAsThick), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, PreColour);
						}
						//inside bar;
						if (inDiffBar && oPart != BoxPlotPart.CompareDiffEnd && oPart != BoxPlotPart.CompareDiffDown)
						{
							// Difference-bar fill inside a compare span is drawn from the cell
							// start and is at least one unit wide.
							AddChar(InCellChartHelper.GetCompareBarUnicodeValue(0, Math.Max(oPart== BoxPlotPart.CompareStart ? nUnitPos : nLastPos, 1), false), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, BorderColour);
						}
						
					}
					else if (oPart == BoxPlotPart.LolliDot || oPart == BoxPlotPart.LolliSquare || oPart == BoxPlotPart.LolliOverflow || oPart == BoxPlotPart.LolliRef || oPart == BoxPlotPart.LolliBarEnd || oPart == BoxPlotPart.LolliBarSquareEnd)
					{
						if (PreColour != -1 && blnMeanOutsideBox)
						{
							AddChar(InCellChartHelper.GetLolliplotBarUnicodeValue(nLastPos, nUnitPos, false, (oPart == BoxPlotPart.LolliBarSquareEnd || oPart == BoxPlotPart.LolliSquare || oPart == BoxPlotPart.LolliOverflow)), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, PreColour);
						}
					}
					else if (oPart == BoxPlotPart.WaterfallEnd || (oPart == BoxPlotPart.Axis && blnMeanOutsideBox))
					{
						// Waterfall fill starts at nLastPos and is at least one unit long.
						AddChar(InCellChartHelper.GetWaterfallUnicodeValue(nLastPos, Math.Max(1, nUnitPos - nLastPos)), sb, ref nCharPos);
						oResult.AddFormat(nCharPos, 1, PreColour);
					}
					else if (oPart == BoxPlotPart.CandleOpen || oPart == BoxPlotPart.CandleHigh)
					{
						if (PreColour != -1)
						{
							AddChar(InCellChartHelper.GetBarValueUnicodeValue(nLastPos, nUnitPos), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, PreColour);
						}
					}
					else if (oPart == BoxPlotPart.CandleClose)
					{
						if (PreColour != -1)
						{
							AddChar(InCellChartHelper.GetBarUnicodeValue(nLastPos, nUnitPos), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, PreColour);
						}
					}
				}
			}
			// With Colour -1, every part except LolliBarStart, LolliBarEnd, LolliBarSquareEnd,
			// CompareStart, WaterfallEnd and Axis only moves nLastPos one unit past itself. All
			// other cases draw their marker glyph in the switch below.
			if (Colour == -1 && (oPart != BoxPlotPart.LolliBarStart && oPart != BoxPlotPart.CompareStart && oPart != BoxPlotPart.WaterfallEnd && oPart!= BoxPlotPart.Axis && oPart != BoxPlotPart.LolliBarStart && oPart != BoxPlotPart.LolliBarEnd && oPart != BoxPlotPart.LolliBarSquareEnd))
			{
				nLastPos = nUnitPos + 1;
			}
			else
			{
				if (nUnitPos < 0)
				{
					nUnitPos = 0;
				}
				switch (oPart)
				{
					case BoxPlotPart.Dot:
						if (blnDotAsWhisker)
							AddChar(InCellChartHelper.GetBarUnicodeValue(nUnitPos, 1), sb, ref nCharPos);
						else
							AddChar(InCellChartHelper.GetBoxValueUnicodeValue(nUnitPos), sb, ref nCharPos);
						break;
					case BoxPlotPart.DotPlot:
					case BoxPlotPart.CirclePlot:
						// Circle markers within 14 units of either end of the whole chart use
						// clipped start or end glyphs; nDotYPos is the vertical position, 12 by
						// default. An end marker exactly at the last unit replaces the previous
						// character instead of being appended, leaving nCharPos unchanged.
						if (oPart == BoxPlotPart.CirclePlot && nStartPos == 0 && nUnitPos <= 14)
						{
							AddChar(InCellChartHelper.GetDotStartEndUnicodeValue(nUnitPos, nDotYPos != null ? nDotYPos.Value : 12, true), sb, ref nCharPos);
						}
						else if (oPart == BoxPlotPart.CirclePlot && nStartPos + nUnitPos >= nMaxUnits - 14)
						{
							var pos = (nMaxUnits - nStartPos) - nUnitPos;
							if (pos == 0 && sb.Length > 0)
							{
								sb[sb.Length - 1] = (char)InCellChartHelper.GetDotStartEndUnicodeValue(pos, nDotYPos != null ? nDotYPos.Value : 12, false);
							}
							else
							{
								AddChar(InCellChartHelper.GetDotStartEndUnicodeValue(pos, nDotYPos != null ? nDotYPos.Value : 12, false), sb, ref nCharPos);
							}
						}
						else
						{
							AddChar(InCellChartHelper.GetDotUnicodeValue(nUnitPos, nDotYPos != null ? nDotYPos.Value : 12, oPart == BoxPlotPart.CirclePlot), sb, ref nCharPos);
						}
						nLastPos = nUnitPos;
						break;
					case BoxPlotPart.CompareSplit:
						AddChar(InCellChartHelper.GetCompareInsertUnicodeValue(nUnitPos, InCellChartHelper.CompareInsertType.ValueSpliter), sb, ref nCharPos);
						// Adding a full cell to nLastPos makes the end-of-cell test below start a
						// new cell right after the splitter.
						nLastPos = nUnitPos + InCellChartHelper.MaxBarValue;
						break;
					case BoxPlotPart.CompareDiffUp:
					case BoxPlotPart.CompareDiffDown:
						if(oPart == BoxPlotPart.CompareDiffUp)
						{
							//Add/Insert add extra charecters for aligning the DiffUp bar.
							AddChar(InCellChartHelper.GetCompareInsertUnicodeValue(nUnitPos, InCellChartHelper.CompareInsertType.BackgroundBarUp), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, PreColour);
						}
						nLastPos = nUnitPos;

						if(oPart == BoxPlotPart.CompareDiffDown && dblVal < 0)
						{
							//Add/Insert add extra charecters for aligning Negative Up bar;
							AddChar(InCellChartHelper.GetCompareInsertUnicodeValue(nUnitPos, InCellChartHelper.CompareInsertType.BackgroundBarDown), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, PreColour);
							nLastPos = nLastPos + 23;
						}
						AddChar(InCellChartHelper.GetCompareInsertUnicodeValue(nUnitPos, oPart == BoxPlotPart.CompareDiffDown ? InCellChartHelper.CompareInsertType.BarDown : InCellChartHelper.CompareInsertType.BarUp), sb, ref nCharPos);
						
						
						// An up or down bar that runs past the cell end closes the cell here and
						// carries the overhang in nLastPos into the next cell.
						if (nLastPos >= InCellChartHelper.MaxBarValue - 1)
						{
							//The bar was ended exactly before, so for the next line insert
							oResult.AddFormat(nCharPos, 1, Colour);
							//End Line AND Start new Line, 
							if(usePPTSpacing)
								nCharPos = AddPPTSafeChar(oResult, sb, nCharPos, AxisPPTSpace);
							else
								AddChar(" ", sb, ref nCharPos);
							nLastPos -= InCellChartHelper.MaxBarValue - 1;
							nStartPos += InCellChartHelper.MaxBarValue;
						}
						break;

					case BoxPlotPart.CompareTriangle:
					case BoxPlotPart.CompareHollowTriangle:
						//add space character filled with background color to place on top of compare bar if compare bar exists
						AddChar(InCellChartHelper.GetCompareInsertUnicodeValue(nUnitPos, InCellChartHelper.CompareInsertType.BackgroundTriangle), sb, ref nCharPos);
						oResult.AddFormat(nCharPos, 1, backColor);
						//add triangle with offset autocorrected by the character below;
						AddChar(InCellChartHelper.GetCompareInsertUnicodeValue(nUnitPos, oPart == BoxPlotPart.CompareTriangle? InCellChartHelper.CompareInsertType.SolidTriangle : InCellChartHelper.CompareInsertType.HollowTriangle), sb, ref nCharPos);
						nLastPos = nUnitPos; 
						break;

					case BoxPlotPart.LolliOverflow:
						AddChar(InCellChartHelper.GetLolliOverflowUnicodeValue(nUnitPos, (dblVal < 0)), sb, ref nCharPos);
						nLastPos = nUnitPos;
						break;
					case BoxPlotPart.LolliDot:
					case BoxPlotPart.LolliSquare:
						// A square head on a short positive stick (under 25 units) gets a filler
						// glyph of 25 - nUnits units first; 10 units gives a 15-unit filler.
						if (oPart == BoxPlotPart.LolliSquare && dblVal > 0 && nUnits != null && nUnits < 25)
						{
							AddChar(InCellChartHelper.GetLolliplotBarUnicodeValue(nUnitPos, 25 - nUnits.Value, true, true), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, Colour);
						}
						// A head at unit 0 of an empty string uses a start variant and reserves
						// four extra units.
						bool blnFirstPos = (nUnitPos == 0 && nStartPos == 0 && nCharPos == 0);
						AddChar(InCellChartHelper.GetLolliUnicodeValue(nUnitPos, blnFirstPos, oPart == BoxPlotPart.LolliSquare, (dblVal < 0), dblVal == 0), sb, ref nCharPos);
						if (blnFirstPos)
							nUnitPos += 4;
						nLastPos = nUnitPos;
						break;
					case BoxPlotPart.ConnectorUp:
					case BoxPlotPart.ConnectorDown:
						{
							bool down = oPart == BoxPlotPart.ConnectorDown;
							AddChar(InCellChartHelper.GetConnectorUnicodeValue(0, Math.Max(1,nUnitPos), false, down), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, Colour, down? InCellChartHelper.ConnectorDownFontName: InCellChartHelper.ConnectorUpFontName);
							// The run with the connector font is added here, so Colour is cleared
							// to skip the generic run below.
							Colour = -1;
							break;
						}
					case BoxPlotPart.LolliRef:
						// The reference tick is four units wide, so nLastPos moves past it.
						AddChar(InCellChartHelper.GetLolliplotBarUnicodeValue(nUnitPos, 4, true, false), sb, ref nCharPos);
						nLastPos = nUnitPos + 4;
						break;
					case BoxPlotPart.CompareStart:
					case BoxPlotPart.CompareDiffStart:
					case BoxPlotPart.CompareDiffEnd:
					case BoxPlotPart.CompareEnd:
					case BoxPlotPart.WaterfallStart:
					case BoxPlotPart.WaterfallEnd:
						nLastPos = nUnitPos;
						break;
					case BoxPlotPart.LolliBarStart:
					case BoxPlotPart.LolliBarEnd:
					case BoxPlotPart.LolliBarSquareEnd:
					case BoxPlotPart.Axis:
						//only applies to inline axis
						if (BorderColour != -1 && axisType != InCellInLineAxisType.None)
						{
							// The inline axis is drawn once, on the zero side of the bar: at the
							// start part for non-negative values and at the end part for
							// non-positive ones. For a bar end, the last visible character and its
							// run colour are saved and written again after the axis, so that
							// character follows the axis glyphs.
							if (oPart != BoxPlotPart.Axis)
							{
								if ((dblVal >= 0
									&& (oPart == BoxPlotPart.LolliBarStart
										|| oPart == BoxPlotPart.WaterfallStart))
									|| (dblVal <= 0
									&& (oPart == BoxPlotPart.LolliBarSquareEnd
										|| oPart == BoxPlotPart.LolliBarEnd
										|| oPart == BoxPlotPart.WaterfallEnd)))
								{
									char? last = null;
									var c = PreColour;
									if(oPart == BoxPlotPart.LolliBarSquareEnd || oPart == BoxPlotPart.LolliBarEnd) 
									{
										if (sb.Length > 0)
										{
											var txt = sb.ToString().Last();
											if (txt != ' ') // do not try to extend spaces
											{
												last = txt;
												if (oResult.Any())
												{
													c = oResult.Last().Colour;

												}
											}
										}
									}
									// Bar ends pass adjustforNeg, which shortens the axis by one
									// unit.
									nCharPos = AddAxis(nCharPos, sb, BorderColour, oResult, axisType, 0, nUnitPos, (oPart == BoxPlotPart.LolliBarSquareEnd || oPart == BoxPlotPart.LolliBarEnd));
									if (last != null)
									{
										AddChar((int)last, sb, ref nCharPos);
										oResult.AddFormat(nCharPos, 1, c);
									}
								}
									
							}
							else
							{
								nCharPos = AddAxis(nCharPos, sb, BorderColour, oResult, axisType, 0, nUnitPos, false);
							}
						}
						nLastPos = nUnitPos;
						break;

					case BoxPlotPart.CandleLow:
					case BoxPlotPart.CandleHigh:
						AddChar(InCellChartHelper.GetBarValueUnicodeValue(nUnitPos, 1), sb, ref nCharPos);
						// Candle wicks and default markers are one unit wide and reserve two
						// units.
						nLastPos = nUnitPos + 2;
						break;
					default:
						AddChar(InCellChartHelper.GetBarUnicodeValue(nUnitPos, 1), sb, ref nCharPos);
						nLastPos = nUnitPos + 2;
						break;
				}
				if (Colour != -1)
				{
					oResult.AddFormat(nCharPos, 1, Colour);
				}
			}
			// A cell filled to its last unit is closed so the next part starts in a new cell.
			if (nLastPos >= InCellChartHelper.MaxBarValue - 1)
			{
				//End Line AND Start new Line, 
				if(usePPTSpacing)
					nCharPos = AddPPTSafeChar(oResult, sb, nCharPos, AxisPPTSpace);
				else
					AddChar(" ", sb, ref nCharPos);
				nLastPos = 0;
				nStartPos += InCellChartHelper.MaxBarValue;
			}
		}

		/// <summary>
		/// Draws an inline axis from start to end units as a pair of connector glyphs, one in each
		/// connector font, in axisColour; Plan axes add a second pair in white (0xffffff) with the
		/// other style flag. adjustforNeg shortens the end by one unit with a minimum of 1: 10
		/// becomes 9, and 1 stays 1. Returns the advanced character count.
		/// </summary>
		private static int AddAxis(int nCharPos, StringBuilder sb , int axisColour, InCellFormatterCollection oResult, InCellInLineAxisType axisType, int start, int end, bool adjustforNeg = false)
        {
			if(adjustforNeg)
            {
				end = Math.Max(1, end - 1);
            }
			AddChar(InCellChartHelper.GetConnectorUnicodeValue(start, end, true, true), sb, ref nCharPos);
			oResult.AddFormat(nCharPos, 1, axisColour, InCellChartHelper.ConnectorDownFontName);
			AddChar(InCellChartHelper.GetConnectorUnicodeValue(start, end, true, false), sb, ref nCharPos);
			oResult.AddFormat(nCharPos, 1, axisColour, InCellChartHelper.ConnectorUpFontName);

			if(axisType == InCellInLineAxisType.Plan)
            {
				AddChar(InCellChartHelper.GetConnectorUnicodeValue(start, end, false, true), sb, ref nCharPos);
				oResult.AddFormat(nCharPos, 1, 0xffffff, InCellChartHelper.ConnectorDownFontName);
				AddChar(InCellChartHelper.GetConnectorUnicodeValue(start, end, false, false), sb, ref nCharPos);
				oResult.AddFormat(nCharPos, 1, 0xffffff, InCellChartHelper.ConnectorUpFontName);
			}

			return nCharPos;
		}

		/// <summary>
		/// Maps position 0 to 3 and position 1 to 2; any other position passes through unchanged.
		/// </summary>
		private static int GetCircleCutOff(int nCurPos)
		{
			int retVal = 0;
			switch (nCurPos)
			{
				case 0:
					retVal = 3;
					break;
				case 1:
					retVal = 2;
					break;
				default:
					retVal = nCurPos;
					break;
			}
			return retVal;
		}

		/// <summary>
		/// Shared engine for bars and bullet graphs. Negative segments are moved first so they draw
		/// left of zero, and the scale comes from local bounds or the total. Each segment is drawn
		/// as bar glyphs in chunks of at most one cell, with the bullet value, projection and
		/// reference markers laid over each chunk. Labels go on the left through shared state,
		/// before a negative bar, or after the bar.
		/// </summary>
		private static InCellFormatterCollection GenerateBulletBar(double?[] argvals, bool IsStacked, int length, int[] colors, InCellBarLabelType dataLabelAlignment, int colourDataLabel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool showZeroBars, double? localMinValue, double? localMaxValue, double? valueToPlot, int colourValue, double? projectionToPlot, int colourProjection, double? refValue1, int colourRef1, double? refValue2, int colourRef2, InCellBulletType valuePlotType, CultureInfo currentCulture, int index = 0, SharedStateResults state = null, InCellInLineAxisType inlineAxisType = InCellInLineAxisType.None)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();
			List<double?> valuesBelowZero = new List<double?>();
			List<double?> values = new List<double?>();
			// Stable split: negatives keep their order and come first, everything else including
			// nulls follows. Example: 3, -2, null, -1 becomes -2, -1, 3, null.
			foreach(var v in argvals)
			{
				if(v.HasValue && v< 0)
				{
					valuesBelowZero.Add(v);
				}
				else
				{
					values.Add(v);
				}
			}
			valuesBelowZero.AddRange(values);
			double?[] vals = valuesBelowZero.ToArray();

			double nTotal = InCellChartHelper.Sum(vals);
			// Stacked bars always scale to their own total, whatever localMaxValue says.
			double nMax = (localMaxValue != null ? localMaxValue.Value : nTotal);
			double nMin = (localMinValue != null ? localMinValue.Value : 0);
			if(IsStacked)
            {
				nMax = nTotal;
            }

			StringBuilder oBarSB = new StringBuilder(length * 2);
			int nCharPos = 0;
			int nStartPos = 0;

			int? nUnits;
			int? nPos;
			// pos is the unit where the total's bar begins. On a scale with a negative minimum
			// that is the zero point for a positive total and the zero point minus the bar length
			// for a negative one; otherwise it is 0.
			CalcUnitValues(nTotal, nMax, nMin, 0, InCellChartHelper.MaxBarValue * length, out nPos, out nUnits);

			int nRemainBarLength = (nPos != null ? nPos.Value : 0);
			int nColourPos = 0;
			bool seenMinus = false;
			// A negative first segment switches colours to index 4 onwards for the negative run.
			// With further segments and a positive total, the bar starts at unit 0 instead of the
			// computed offset.
			if (vals.Length > 0 && vals[0] != null && vals[0] < 0)
			{
				if(vals.Length>1 && nTotal > 0)
                {
					nRemainBarLength = 0;
                }
				nColourPos = 4;
				seenMinus = true;
			}

            bool dataLabelBold = HandleLeftDataLabels(dataLabelAlignment, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, currentCulture, index, state, oResult, nTotal, oBarSB, ref nCharPos, false);


			// Whole cells before the bar start become plain spaces, given one run with colour -1.
			while (nRemainBarLength >= InCellChartHelper.MaxBarValue)
			{
				AddChar(" ", oBarSB, ref nCharPos);
				nRemainBarLength -= InCellChartHelper.MaxBarValue;
			}

			if (oBarSB.Length > 0)
			{
				oResult.AddFormat(1, oBarSB.Length, -1);
			}
			// for bullets add axis (so can do bullets even when single number is 0 or passed in as 0;
			if ((inlineAxisType != InCellInLineAxisType.None) && ((nTotal > 0) || (vals.Length > 0 && vals[0] == null)))
            {
				// The inline axis runs up to the bar start when the total is positive or the first
				// value is null, so a missing bar still shows an axis.
				nCharPos = AddAxis(nCharPos, oBarSB, _grey, oResult, inlineAxisType, 0, nRemainBarLength);
            }

			int? nValPos = null;
			int? nValUnits = null;
			if (valueToPlot != null)
			{
				// Overlay positions for the bullet markers. The unit count is received into
				// nValPos (and likewise nProjPos and the reference positions), so each holds the
				// distance in units from the scale minimum.
				CalcUnitValues(valueToPlot.Value, nMax, nMin, 0, InCellChartHelper.MaxBarValue * length, out nValUnits, out nValPos);
			}
			int? nProjPos = null;
			int? nProjUnits = null;
			// The projection and the references are skipped when they are unset, coloured -1 or
			// exactly at the minimum.
			if (projectionToPlot != null && colourProjection != -1 && projectionToPlot != nMin)
			{
				CalcUnitValues(projectionToPlot.Value, nMax, nMin, 0, InCellChartHelper.MaxBarValue * length, out nProjUnits, out nProjPos);
			}

			int? nRef1Pos = null;
			int? nRef1Units = null;
			if (refValue1 != null && colourRef1 != -1 && refValue1 != nMin) 
			{
				CalcUnitValues(refValue1.Value, nMax, nMin, 0, InCellChartHelper.MaxBarValue * length, out nRef1Units, out nRef1Pos);
			}
			int? nRef2Pos = null;
			int? nRef2Units = null;
			if (refValue2 != null && colourRef2 != -1 && refValue2 != nMin) 
			{
				CalcUnitValues(refValue2.Value, nMax, nMin, 0, InCellChartHelper.MaxBarValue * length, out nRef2Units, out nRef2Pos);
			}

			int nRemainBarSpace = 0;
			//Change colourValue to a valid colour for digits;
			int nCurColourValue = colourValue;
			// Move wait to bar level
			if (nMin > 0 && vals.Length > 1)
            {
				// With a positive minimum, segments are rebased so the part of the stack above
				// nMin shows. The running total is kept until it first passes nMin; that segment
				// becomes the running total and each later one gets nMin added, so CalcUnitValues,
				// which clamps to nMin, yields its own length. Example: min 5 and segments 3, 4, 2
				// become 3, 7, 7, giving lengths 0, 2 and 2.
				int nCount = 0;
				double nTot = 0;
				bool done = false;
				foreach (var item in vals)
				{
					if(item != null)
					{
						//this enables labels do calc correctly (take cumu up to last positive segment)
						if(!done)
							nTot += item.Value;
						if (nTot > nMin)
						{
							if (done)
							{
                                vals[nCount] = vals[nCount] + nMin;
                            }
							else
							{
								vals[nCount] = nTot;
								done = true;
							}
							
						}
					}
					nCount++;
				}
            }
			for (int i = 0; i < vals.Length; i++)
			{
				if (vals[i] != null)
				{
					int? nThisBarUnits;
					int? nBarPos;

					int nUseColors = -1;
					// The colour index wraps to 0 when past the palette and also when the negative
					// run ends, so positives start again at colors[0].
					if (nColourPos >= colors.Length || (seenMinus && vals[i].Value >= 0))
					{
						nColourPos = 0;
						seenMinus = false;
					}
					if (nColourPos < colors.Length)
					{
						nUseColors = colors[nColourPos++];
					}


					CalcUnitValues(vals[i].Value, nMax, nMin, 0, InCellChartHelper.MaxBarValue * length, out nBarPos, out nThisBarUnits);
					//Always show a bar if the total is negative and the labels are outside;
					showZeroBars =  nTotal < 0  && dataLabelAlignment == InCellBarLabelType.Outside;

					// showZeroBars has just been recomputed from the total and the label
					// alignment, so a zero segment gets a one-unit bar only for a negative total
					// with outside labels.
					if(showZeroBars)
                    {
						if(nThisBarUnits== null || nThisBarUnits == 0)
                        {
							nThisBarUnits = 1; // Min size bar is 1
						}
                    }

					bool blnLeftDataLabelDone = false;
					// Each pass draws at most one cell's worth of this segment.
					while (nThisBarUnits > 0)
					{
						int nThisBarToPlot = Math.Min(InCellChartHelper.MaxBarValue, nThisBarUnits.Value);
						nRemainBarSpace = nThisBarToPlot;
						int nAddedSpace = 0;
						int nStartCharPos = nCharPos;

						while (nRemainBarLength >= InCellChartHelper.MaxBarValue)
						{
							AddChar(" ", oBarSB, ref nCharPos);
							nRemainBarLength -= InCellChartHelper.MaxBarValue;
							nAddedSpace++;
						}

						// A negative total with outside labels puts the label before the first
						// segment's first chunk, after giving any spaces just emitted a run with
						// colour -1.
						if(nTotal < 0)
						{
							if(dataLabelAlignment == InCellBarLabelType.Outside && i == 0 && !blnLeftDataLabelDone)
                            {
								if (nAddedSpace > 0)
								{
									oResult.AddFormat(nStartCharPos + 1, nAddedSpace, -1);
								}
								AddLabel(oBarSB, oResult, nTotal, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, dataLabelBold, currentCulture, ref nCharPos, false, false);
								blnLeftDataLabelDone = true;
							}
						}
						// The chunk is clipped to the free units of the current cell: with 30
						// units used, at most MaxBarValue - 30 units are drawn now.
						if (nRemainBarLength + nThisBarToPlot > InCellChartHelper.MaxBarValue)
						{
							nThisBarToPlot = InCellChartHelper.MaxBarValue - nRemainBarLength;	
						}
						// For a negative total the inline axis is drawn with the last chunk of a
						// segment, one unit shorter when a label sits to the left.
						if(nTotal < 0 && inlineAxisType!= InCellInLineAxisType.None)
                        {
							if (nThisBarUnits <= nThisBarToPlot)
							{
								
								nCharPos = AddAxis(nCharPos, oBarSB, _grey, oResult, inlineAxisType, nRemainBarLength, nThisBarToPlot, dataLabelAlignment == InCellBarLabelType.Outside || dataLabelAlignment == InCellBarLabelType.Left);
							}
                        }
						AddChar(InCellChartHelper.GetBarUnicodeValue(nRemainBarLength, nThisBarToPlot), oBarSB, ref nCharPos);
						oResult.AddFormat(nCharPos, 1, nUseColors);
						nThisBarUnits = nThisBarUnits.Value - nThisBarToPlot;

						//Show Plan value;
						if (nValPos != null && nValPos > 0 && valuePlotType == InCellBulletType.Bar)
						{
							// Bar-style value marker over the chunk it overlaps. When the value
							// passes nMax on the last segment, a four-glyph overflow marker
							// replaces it and is given one four-character run.
							int nValCharPos = nRemainBarLength;
							bool blnGetAnotherCharacter = true;
							while (blnGetAnotherCharacter)
							{
								blnGetAnotherCharacter = false;
								int nValToPlot = Math.Min(InCellChartHelper.MaxBarValue, nValPos.Value);
								if (nValCharPos + nValToPlot > InCellChartHelper.MaxBarValue)
								{
									nValToPlot = InCellChartHelper.MaxBarValue - nValCharPos;
								}
								nValToPlot = Math.Min(nThisBarToPlot, nValToPlot);

								if (nThisBarUnits <= 1 && i == vals.Length - 1 && nValPos.Value >= nValToPlot && valueToPlot.Value > nMax)
								{
									AddChar(InCellChartHelper.GetBarValueUnicodeValue(0, 3), oBarSB, ref nCharPos);
									AddChar(InCellChartHelper.GetBarValueUnicodeValue(8, 3), oBarSB, ref nCharPos);
									AddChar(InCellChartHelper.GetBarValueUnicodeValue(16, 3), oBarSB, ref nCharPos);
									AddChar(InCellChartHelper.GetBarValueUnicodeValue(28, 3), oBarSB, ref nCharPos);
									oResult.AddFormat(nCharPos - 3, 4, nCurColourValue);
								}
								else
								{
									AddChar(InCellChartHelper.GetBarValueUnicodeValue(nValCharPos, nValToPlot), oBarSB, ref nCharPos);
									oResult.AddFormat(nCharPos, 1, nCurColourValue);
								}
								if (nValPos != null)
								{
									nValPos = nValPos.Value - nValToPlot;
								}
								if (nProjPos != null)
								{
									nProjPos = nProjPos.Value - nValToPlot;
								}

								// When the value marker ends and a larger projection remains, the
								// loop continues in the projection colour from where the value
								// stopped, in the same cell unless that cell is already full.
								if (nValPos != null && nValPos == 0 && valueToPlot < projectionToPlot && projectionToPlot != null)
								{
									if (nProjPos != null && nProjPos > 0)
									{
										nCurColourValue = colourProjection;
										nValPos = nProjPos;
										valueToPlot = projectionToPlot;
										if (nValToPlot != InCellChartHelper.MaxBarValue)
										{
											blnGetAnotherCharacter = true;
											nValCharPos += nValToPlot;
										}
									}
								}
							}
						}
						// Dot-style markers are 20 units wide and centred on their position; a
						// value at or beyond the scale maximum also gets an end cap on the last
						// segment.
						if (valuePlotType == InCellBulletType.Dot)
						{
							PlotBulletValue(oBarSB, oResult, nProjPos, 20, colourProjection, nStartPos, nThisBarToPlot, ref nCharPos, false, nRemainBarLength);
							PlotBulletValue(oBarSB, oResult, nValPos, 20, colourValue, nStartPos, nThisBarToPlot, ref nCharPos, false, nRemainBarLength);
							if (i == vals.Length - 1)
							{
								if (valueToPlot >= nMax && nThisBarUnits <= 0)
								{
									AddChar(InCellChartHelper.GetBarValueUnicodeValue(InCellChartHelper.MaxBarValue - 16, 16), oBarSB, ref nCharPos);
									oResult.AddFormat(nCharPos, 1, nCurColourValue);
								}
							}
						}
						// Reference markers are 4-unit bar glyphs centred on their positions.
						PlotBulletValue(oBarSB, oResult, nRef1Pos, 4, colourRef1, nStartPos, nThisBarToPlot, ref nCharPos, true, nRemainBarLength);
						PlotBulletValue(oBarSB, oResult, nRef2Pos, 4, colourRef2, nStartPos, nThisBarToPlot, ref nCharPos, true, nRemainBarLength);
						nRemainBarLength += nThisBarToPlot;
						nStartPos = nStartPos + nThisBarToPlot;
						// More of the segment remains, so the cell is closed and drawing restarts
						// at unit 0.
						if (nThisBarUnits > 0)
						{
							AddChar(" ", oBarSB, ref nCharPos);
							nRemainBarLength = 0;
						}
					}
				}
			}

			// nRemainBarSpace holds the size of the last chunk drawn; an end glyph sized from it
			// finishes the bar in the value colour.
			if (nRemainBarSpace != 0)
			{
				AddChar(InCellChartHelper.GetBarEndUnicodeValue(nRemainBarSpace), oBarSB, ref nCharPos);
				oResult.AddFormat(nCharPos, 1, nCurColourValue);
			}

			if (dataLabelAlignment == InCellBarLabelType.Right || (dataLabelAlignment == InCellBarLabelType.Outside && nTotal >= 0))
			{
				AddLabel(oBarSB, oResult, nTotal, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, dataLabelBold, currentCulture, ref nCharPos, true, false);
			}

			AddChar(" !", oBarSB, ref nCharPos);
			//Fix for Excel and TextBox alignment
			oResult.Value = "'" + oBarSB.ToString();

			oResult.FontName = InCellChartHelper.BarFontName;

			return oResult;
		}

		/// <summary>
		/// Draws a marker of the given width centred on nUnits, but only the part inside the
		/// current chunk, which starts at nTotalPos in bar units and at nCurPos within the cell.
		/// Example: nUnits 50, width 20 and a chunk of 45..55 at cell offset 5 give start 40, end
		/// 60, plot position 5 and width min(20, 15) = 15.
		/// </summary>
		private static void PlotBulletValue(StringBuilder sb, InCellFormatterCollection oResult, int? nUnits, int width, int Colour, int nTotalPos, int nThisUnits, ref int nCharPos, bool blnIsRef, int nCurPos)
		{
			if (nUnits != null)
			{
				int nStart = nUnits.Value - width / 2;
				int nEnd = nUnits.Value + width / 2;
				if (nEnd >= nTotalPos && nStart <= nTotalPos + nThisUnits)
				{
					int nPlotPos = Math.Max(0, nStart - nTotalPos) + nCurPos;
					int nPlotWidth = Math.Min(width, nEnd - nTotalPos);
					if (nPlotPos < InCellChartHelper.MaxBarValue && nPlotWidth > 0)
					{
						if (blnIsRef)
						{
							AddChar(InCellChartHelper.GetBarUnicodeValue(nPlotPos, nPlotWidth), sb, ref nCharPos);
						}
						else
						{
							AddChar(InCellChartHelper.GetBarValueUnicodeValue(nPlotPos, nPlotWidth), sb, ref nCharPos);
						}
						oResult.AddFormat(nCharPos, 1, Colour);
					}
				}
			}
		}

		/// <summary>
		/// Draws one waterfall step: a bar from values[0] to values[0] + values[1], an inline axis
		/// part at zero, and grey connectors from the neighbouring step. Steps inside a subtotal
		/// run also get connectors at the subtotal start stored in shared state. Expense points
		/// negate the label and swap colours, and Total points use the total colours. The outside
		/// label of a falling step goes left of the bar, or moves right when the space before the
		/// bar is narrower than the label.
		/// </summary>
		public static InCellFormatterCollection GenerateWaterfall(double?[] values, BusinessChart.PointTypes pointType, int length, int colourPos, int colourNeg, int colourPosTotal, int colourNegTotal, InCellBarLabelType dataLabelAlign, int colourDataLabel, string formatString, string fontName, float fontSize, double min, double max, CultureInfo currentCulture, int index, SharedWaterfallStateResults state, InCellInLineAxisType inlineAxisType, bool forWeb = false)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();
			oResult.FontName = InCellChartHelper.WaterfallFontName;

			StringBuilder sb = new StringBuilder(length * 2);
			int nCharPos = 0;


			// The last step has no following cell, so it gets no outgoing connector.
			bool lastChart = index == state.LabelWidth.Length - 1;
			double nVal = values[1].GetValueOrDefault();
			double? nLabelVal = values[1];
			if (pointType.HasFlag(BusinessChart.PointTypes.Expense))
				nLabelVal = -nLabelVal;
			bool dataLabelBold = state.DataLabelBold != null && state.DataLabelBold[index];
			// A missing start returns an empty collection with no text.
			if (values[0] == null)
			{
				return oResult;
			}


			List<KeyValuePair<BoxPlotPart, double>> oVals = new List<KeyValuePair<BoxPlotPart, double>>();

			double nStartPos = values[0].Value;
			double nEndPos = nStartPos + nVal;

			// Start and end are ordered so the bar always runs left to right; whether the step
			// falls is read from nStartPos > nEndPos.
			oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.WaterfallStart, Math.Min(nStartPos, nEndPos)));
			oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.WaterfallEnd, Math.Max(nStartPos, nEndPos)));

			if (state.SubTotalDeltas.ContainsKey(index))
			{
				oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.ConnectorUp, state.SubTotalDeltas[index]));
				oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.ConnectorDown, state.SubTotalDeltas[index]));
			}
			int nCharStartPos = 0;
			int nLastPos = 0;
			bool blnInBar = false;

			//Add Axis and sort
			oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.Axis, 0));
			SortValues(oVals);
			
			int posColour = pointType.HasFlag(BusinessChart.PointTypes.Total) ? colourPosTotal : colourPos;
            int firstColour = pointType.HasFlag(BusinessChart.PointTypes.Total) ? colourNegTotal : colourNeg;
			// A negative label value takes the negative colour, with the mapping swapped for
			// expenses. nColour == firstColour is what the label logic below treats as a falling
			// step.
			int nColour = nLabelVal < 0 ? firstColour : posColour;
			if (pointType.HasFlag(BusinessChart.PointTypes.Expense))
			{
				nColour = nLabelVal < 0 ? posColour : firstColour;
			}
			if(dataLabelAlign == InCellBarLabelType.Outside && state.HasLeftPadding)
            {
				//For web, negative values are aligned with their labels instead
				if(!forWeb || nColour != firstColour)
					AddPadding(Math.Max(0, state.LeftPadding), sb, oResult, fontName, 11, currentCulture, ref nCharPos, state.CellFontSize);
			}
			if (dataLabelAlign == InCellBarLabelType.Outside && nColour == firstColour)
			{
				var spacelength = GetSpaceLength(length, min, max, state, oResult, oVals) + ((state?.LeftPadding).GetValueOrDefault());
				// There is too little room before the bar, so the label moves to the right side.
				if (spacelength < state.LabelWidth[index])
				{
					dataLabelAlign = InCellBarLabelType.Right;
				}
				else if(forWeb)
				{
					nCharPos = AddOutsideLabelForWeb(colourDataLabel, formatString, fontName, fontSize, currentCulture, index, state, oResult, sb, nCharPos, nLabelVal, dataLabelBold, spacelength);

					AddPadding(Math.Max(0, state.LeftPadding), sb, oResult, fontName, 11, currentCulture, ref nCharPos, state.CellFontSize);
				}
			}
			int nInlinecolor = inlineAxisType == InCellInLineAxisType.Plan ? 0 : _grey;
			foreach (KeyValuePair<BoxPlotPart, double> oKV in oVals)
			{
				int nCurColour = -1;
				if (oKV.Key == BoxPlotPart.ConnectorDown || oKV.Key == BoxPlotPart.ConnectorUp)
				{
					nCurColour = _grey;
				}
				Action<int> beforeItemAction = null;
				if(oKV.Key == BoxPlotPart.WaterfallEnd || oKV.Key == BoxPlotPart.WaterfallStart)
                {
					// Connectors are drawn just before the bar start and end. blnDiffAreaStatus is
					// true at the start of a falling step and at the end of a rising one, and
					// picks the down connector font. A connector runs from nLastPos to the current
					// position; near the very start (nLastPos 0, position 4 or less) it is one
					// unit long from 0. A non-web negative outside label is placed before the bar
					// start here.
					beforeItemAction = (pos) =>
					{
						bool blnDiffAreaStatus = oKV.Key == BoxPlotPart.WaterfallStart ? nStartPos > nEndPos : nStartPos < nEndPos;
						int nFromPos = nLastPos;
						int nLen = pos-nLastPos;
						if (nLastPos == 0 && pos <= 4)
						{
							nFromPos = 0;
							nLen = 1;
						}
						if (pointType.HasFlag(BusinessChart.PointTypes.Total) && blnDiffAreaStatus == true)
						{
                            AddChar(InCellChartHelper.GetConnectorUnicodeValue(nFromPos, Math.Max(1, nLen), false, false), sb, ref nCharPos);
                            oResult.AddFormat(nCharPos, 1, _grey, InCellChartHelper.ConnectorUpFontName);
						}
						//Last Chart wont have space, but useful inline.
						if(!lastChart)
						{
							AddChar(InCellChartHelper.GetConnectorUnicodeValue(nFromPos, Math.Max(1,nLen), false, blnDiffAreaStatus), sb, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, _grey, blnDiffAreaStatus ? InCellChartHelper.ConnectorDownFontName : InCellChartHelper.ConnectorUpFontName);
						}
						//draw label for outside negative before the negative bar
						if (nVal < 0 && dataLabelAlign == InCellBarLabelType.Outside && oKV.Key == BoxPlotPart.WaterfallStart && !forWeb)
						{
                            AddNegativeSpaces(sb, oResult, state.LabelWidth[index],fontSize, currentCulture, ref nCharPos, dataLabelBold);
							AddLabel(sb, oResult, nLabelVal, (int)colourDataLabel, formatString, fontName, fontSize, dataLabelBold, currentCulture, ref nCharPos, false, false);
						}
					};
				}
				// PreColour is the bar colour, Colour is grey for subtotal connectors and -1 for
				// the rest, and BorderColour is the inline axis colour.
				AddBoxPart(ref nCharStartPos, ref nCharPos, ref nLastPos, oKV.Value, max, min, sb, nColour, nCurColour, nInlinecolor, length, oResult, oKV.Key, null, blnInBar, false, false, false, -1, beforeItemAction, inlineAxisType);

				if (oKV.Key == BoxPlotPart.WaterfallStart)
				{
					blnInBar = true;
				}
				else if (oKV.Key == BoxPlotPart.WaterfallEnd)
				{
					blnInBar = false;
				}
			}
			// Separator before the right label and the closing "!".
			AddChar(" ", sb, ref nCharPos);

			if (dataLabelAlign == InCellBarLabelType.Right || (dataLabelAlign == InCellBarLabelType.Outside && nVal >= 0))
			{
				AddLabel(sb, oResult, nLabelVal, colourDataLabel, formatString, fontName, fontSize, dataLabelBold, currentCulture, ref nCharPos, true, true);
			}
			AddChar("!", sb, ref nCharPos);

			//Fix for Excel and TextBox alignment
			oResult.Value = "'" + sb.ToString();

			return oResult;
		}

		/// <summary>
		/// Measurement cache keyed by font, size and space size; filled on demand and never
		/// cleared.
		/// </summary>
		private static Dictionary<string, float> _spaceWidths = new Dictionary<string, float>();

		/// <summary>
		/// Width in pixels at 96 dpi of one variable-width space of the given size in the axis
		/// font, measured once per key.
		/// </summary>
		private static float GetSpaceWidth(int spacesize, float size)
        {
			string font = InCellChartHelper.AxisFontName;
			var key = font + " => " + size.ToString() + ";" + spacesize.ToString();
			if (!_spaceWidths.TryGetValue(key, out var val))
            {
				val = InCellChartImageRenderer.MeasureStringPrecise(new string((char)InCellChartHelper.GetVariableSpaceUnicodeValue(spacesize), 1), font, size, 96, false, false).Width;
				_spaceWidths.Add(key, val);
            }
			return val;
        }

		/// <summary>
		/// Part kinds for the sorted renderers. Declaration order breaks ties in SortValues, so
		/// parts at the same value draw in this order: for example LolliBarStart before
		/// LolliSquare, and Low through High in box order.
		/// </summary>
		enum BoxPlotPart
		{
			Low,
			Percentile25,
			Whisker,
			Dot,
			Percentile75,
			High,

			DotPlot,
			CirclePlot,

			LolliBarStart,
			LolliSquare,
			LolliOverflow,
			LolliBarEnd,
			LolliBarSquareEnd,
			LolliDot,
			LolliRef,
			AltVal1,
			AltVal2,

			CandleLow,
			CandleOpen,
			CandleClose,
			CandleHigh,

			//in line chart parts
			CompareTriangle,
			CompareSplit,
			CompareHollowTriangle,
			CompareDiffUp,
			CompareStart,
			CompareDiffStart,
			CompareDiffEnd,
			CompareDiffDown,
			CompareEnd,

			WaterfallStart,
			WaterfallEnd,
			ConnectorUp,
			ConnectorDown,
			Axis
		}

		/// <summary>
		/// In GenerateCompareChart only the first four types add a compare marker; the others draw
		/// the value bar alone.
		/// </summary>
		public enum CompareChartType
		{
			CompareArrow,
			CompareHollowArrow,
			CompareBar,
			CompareBarWithMarkers,
			CompareOffset,
			IGNORE,
			INCLUDE,
			RESET_MIN,
			RESET_MAX
		}

		/// <summary>
		/// Shape of the scale: both signs, all non-positive, or all non-negative.
		/// </summary>
		enum DataDriection
		{
			Positive,
			Negative,
			Both
		}

		public enum NullValueTransformation
		{
			Zero
		}

		/// <summary>
		/// Draws a horizontal box plot from the five quartile values, the mean and optional marker
		/// series, through AddBoxPart with AddPPTSafeChar separators. Colours come from fixed
		/// indexes. Index 0 is the border of the ends and 1 the fill up to the lower quartile.
		/// Index 2 is the inner fill, 3 the middle border, 4 the box border, 5 the mean border, and
		/// 6 an optional colour for parts after the middle value. colours therefore needs at least
		/// seven entries.
		/// </summary>
		public static InCellFormatterCollection GenerateBoxPlot(double?[] vals, int length, int[] colours, double[] PercentileRanges, double? min, double? max, InCellBoxValType whiskerType, InCellBoxValType dotType, double?[] vals1, int colorvals1, double?[] vals2, int colorvals2, InCellBoxMarkerType oVal1Type, InCellBoxMarkerType oVal2Type)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();
			oResult.FontName = InCellChartHelper.BoxFontName;

			StringBuilder oSB = new StringBuilder(length * 2);

			double[] oQuartiles;
			double nMean;
			List<KeyValuePair<BoxPlotPart, double>> oVals = GetQuartilesByPart(vals, PercentileRanges, out oQuartiles, out nMean);

			if (vals1 != null && colorvals1 != -1)
			{
				foreach (double? val in vals1)
				{
					if (val != null)
						oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.AltVal1, val.Value));
				}
			}

			if (vals2 != null && colorvals2 != -1)
			{
				foreach (double? val in vals2)
				{
					if (val != null)
					{
						oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.AltVal2, val.Value));
					}
				}
			}
			SortValues(oVals);

			// A flat distribution, with all five quartile values equal, renders as an empty
			// string.
			if (oQuartiles[0] == oQuartiles[1] && oQuartiles[0] == oQuartiles[2] && oQuartiles[0] == oQuartiles[3] && oQuartiles[0] == oQuartiles[4])
			{
				oResult.Value = "";
				return oResult;
			}

			double nMin = (min != null ? min.Value : InCellChartHelper.Min(vals));
			double nMax = (max != null ? max.Value : InCellChartHelper.Max(vals));

			int nCharStartPos = 0;
			int nCharPos = 0;
			int nLastPos = 0;

			// A mean outside the interquartile range is drawn as an outside marker, and the same
			// flag is passed as the outside setting for every other part.
			bool yaxisdot = (nMean < oQuartiles[1] || nMean > oQuartiles[3]);
			int nDotColour = colours[2];
			int nBoxBorderColour = colours[4];



			double nLastVal = Double.MinValue;

			if (vals.Length > 0 && vals.Any(val => val != null))
			{
				foreach (KeyValuePair<BoxPlotPart, double> oKV in oVals)
				{
					int nCurColour = -1;
					int nBorderColour = -1;
					BoxPlotPart oPart = oKV.Key;
					bool blnOutsideBox = yaxisdot;
					bool blnUseLineOnWhiskers = false;
					switch (oKV.Key)
					{

						case BoxPlotPart.Low:
						case BoxPlotPart.High:
							nBorderColour = colours[0];
							nCurColour = colours[1];
							break;
						case BoxPlotPart.Percentile25:
						case BoxPlotPart.Percentile75:
							nBorderColour = nBoxBorderColour;
							if (oKV.Key == BoxPlotPart.Percentile25)
							{
								nCurColour = colours[1];
							}
							else
							{
								nCurColour = nDotColour;
							}
							break;
						case BoxPlotPart.Dot:
							if (yaxisdot)
								nCurColour = colours[1];
							else
								nCurColour = nDotColour;

							nBorderColour = colours[5];
							break;
						case BoxPlotPart.Whisker:
							nCurColour = nDotColour;
							nBorderColour = colours[3];
							// From the middle value on, a set colours[6] replaces the inner
							// colour, so the upper box half and later markers use it.
							if (colours[6] != -1)
								nDotColour = colours[6];
							break;
						case BoxPlotPart.AltVal1:
						case BoxPlotPart.AltVal2:
							//alt axis
							blnOutsideBox = (oKV.Value < oQuartiles[1] || oKV.Value > oQuartiles[3]);
							// Marker series are drawn as Dot parts with their own outside flag and
							// colour; a marker inside the whiskers but outside the box takes
							// colours[1].
							if (oKV.Key == BoxPlotPart.AltVal1)
							{
								nBorderColour = colorvals1;
								blnUseLineOnWhiskers = oVal1Type == InCellBoxMarkerType.Line;
							}
							else
							{
								nBorderColour = colorvals2;
								blnUseLineOnWhiskers = oVal2Type == InCellBoxMarkerType.Line;
							}


							oPart = BoxPlotPart.Dot;
							if (blnOutsideBox && oKV.Value < oQuartiles[4] && oKV.Value > oQuartiles[0])
							{
								nCurColour = colours[1];
							}
							else
							{
								nCurColour = nDotColour;
							}
							break;
					}

					if (nBorderColour != -1)
					{
						// A part at the same value as the one before it is skipped unless it is
						// drawn as a dot.
						if (nLastVal != oKV.Value || oPart == BoxPlotPart.AltVal1 || oPart == BoxPlotPart.AltVal2 || oPart == BoxPlotPart.Dot)
						{
							// An upper quartile within the first 14 units of a cell resets
							// nLastPos, so its fill starts from the cell start.
							if (oPart == BoxPlotPart.Percentile75 && nLastPos < 14)
							{
								nLastPos = 0;
							}
							AddBoxPart(ref nCharStartPos, ref nCharPos, ref nLastPos, oKV.Value, nMax, nMin, oSB, nCurColour, nBorderColour, nBoxBorderColour, length, oResult, oPart, null, blnOutsideBox, blnUseLineOnWhiskers, false, false, -1, null, InCellInLineAxisType.None, true);
						}
					}
					nLastVal = oKV.Value;
				}
				nCharPos = AddPPTSafeChar(oResult, oSB, nCharPos, AxisPPTSpace);
			}

			oResult.Value = "'" + oSB.ToString();

			return oResult;
		}



		/// <summary>
		/// Pairs the five quartile values with Low, Percentile25, Whisker (the middle value),
		/// Percentile75 and High, adds the mean as Dot, and returns them sorted.
		/// </summary>
		private static List<KeyValuePair<BoxPlotPart, double>> GetQuartilesByPart(double?[] vals, double[] PercentileRanges, out double[] quart, out double nMean)
		{
			quart = InCellChartHelper.GetQuartiles(vals, PercentileRanges);
			List<KeyValuePair<BoxPlotPart, double>> oVals = new List<KeyValuePair<BoxPlotPart, double>>()
			{
				new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.Low, quart[0]),
				new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.Percentile25, quart[1]),
				new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.Whisker, quart[2]),
				new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.Percentile75, quart[3]),
				new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.High, quart[4]),
			};

			nMean = InCellChartHelper.Average(vals);
			oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.Dot, nMean));

			SortValues(oVals);

			return oVals;
		}

		/// <summary>
		/// Line, dot and area charts share their engine with horizons; here the horizon band count,
		/// colours and flip are switched off.
		/// </summary>
		public static InCellFormatterCollection GenerateLine(double?[] ArgVals, int colourLine, int colourPoint, int colourPeriod, int periodLength, InCellLineType lineType, int scaleFactor, int colourOpen, int colourClose, int colourLow, int colourHigh, int colourNormalBand, InCellNormalBandType lowerBandType, InCellNormalBandType upperBandType, double[] lower, double[] upper, double standardDeviationFactor, int colourReference, InCellRefLineType referenceLineType, double?[] refval, double? localMinValue, double? localMaxValue, int colourArea, InCellMissingValueType missingValueHandling, int colourNegPoint, InCellBandType bandType, double?[] bandValues, int[] bandColours,double[] percentiles)
		{
			return GenerateLineAreaHorizon(ArgVals, colourLine, colourPoint, colourPeriod, periodLength, lineType, scaleFactor, colourOpen, colourClose, colourLow, colourHigh, colourNormalBand, lowerBandType, upperBandType, lower, upper, standardDeviationFactor, colourReference, referenceLineType, refval, localMinValue, localMaxValue, colourArea, missingValueHandling, -1, null, null, colourNegPoint, false, bandType, bandValues, bandColours, percentiles);
		}

		/// <summary>
		/// Fills missing or -1 colours with three default positive and three default negative
		/// shades, then runs the shared engine in horizon mode with three bands.
		/// </summary>
		public static InCellFormatterCollection GenerateHorizon(double?[] ArgVals, int[] Colours, int[] ColourNegs, int ScaleFactor, double? MinVal, double? MaxVal, InCellMissingValueType missingValueHandling, bool blnFlipped)
		{

			if (null == Colours)
			{
				Colours = new int[3];
			}
			if (null == ColourNegs)
			{
				ColourNegs = new int[3];
			}



			int[] cols = new int[3];
			int[] negCols = new int[3];
			negCols[0] = ColourNegs.Length == 0 || ColourNegs[0] == -1 ? ColorTranslator.ToOle(Color.Salmon) : ColourNegs[0];
			negCols[1] = ColourNegs.Length <= 1 || ColourNegs[1] == -1 ? ColorTranslator.ToOle(Color.Red) : ColourNegs[1];
			negCols[2] = ColourNegs.Length <= 2 || ColourNegs[2] == -1 ? ColorTranslator.ToOle(Color.FromArgb(210, 0, 0)) : ColourNegs[2];
			cols[0] = Colours.Length == 0 || Colours[0] == -1 ? ColorTranslator.ToOle(Color.PowderBlue) : Colours[0];
			cols[1] = Colours.Length <= 1 || Colours[1] == -1 ? ColorTranslator.ToOle(Color.CornflowerBlue) : Colours[1];
			cols[2] = Colours.Length <= 2 || Colours[2] == -1 ? ColorTranslator.ToOle(Color.Blue) : Colours[2];

			return GenerateLineAreaHorizon(ArgVals, -1, -1, -1, -1, InCellLineType.Horizon, ScaleFactor, -1, -1, -1, -1, -1, InCellNormalBandType.None, InCellNormalBandType.None, null, null, 0, -1, InCellRefLineType.None, null, MinVal, MaxVal, -1, missingValueHandling, 3, cols, negCols, -1, blnFlipped, InCellBandType.None, null, null, null);
		}
		/// <summary>
		/// Each data point produces one character cell whose glyphs are stacked in order: period
		/// background, normal band, quartile bands, the segment from the previous point (horizon
		/// bands, area, line), the previous point's marker, the reference segment and a separator.
		/// The first point therefore draws only backgrounds, and the last point adds its own
		/// marker.
		/// </summary>
		private static InCellFormatterCollection GenerateLineAreaHorizon(double?[] ArgVals, int colourLine, int colourPoint, int colourPeriod, int periodLength, InCellLineType lineType, int scaleFactor, int colourOpen, int colourClose, int colourLow, int colourHigh, int colourNormalBand, InCellNormalBandType lowerBandType, InCellNormalBandType upperBandType, double[] lower, double[] upper, double standardDeviationFactor, int colourReference, InCellRefLineType referenceLineType, double?[] refval, double? localMinValue, double? localMaxValue, int colourArea, InCellMissingValueType missingValueHandling, int HorizonBandCount, int[] colourHorizon, int[] colourNegHorizon, int colourNegPoint, bool blnHorizonFlipped, InCellBandType bandType, double?[] bandVals, int[] argBandColours, double[] PercentileRanges)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();
			// Plain lines drop the default marker colour, but high, low, open, close and negative
			// markers can still appear.
			if (lineType == InCellLineType.Lines)
			{
				colourPoint = -1;
			}

			//Apply the missing value proccess
			double?[] ntmp = new double?[ArgVals.Length];
			// Missing-value handling writes into the array, so it runs on a copy of the input.
			ArgVals.CopyTo(ntmp, 0);
			double?[] refntmp = null;


			ApplyMissingValues(ntmp, missingValueHandling);

			//Apply scale, 
			if (refval != null)
			{
				refntmp = new double?[refval.Length];
				refval.CopyTo(refntmp, 0);
				ApplyMissingValues(refntmp, missingValueHandling);
			}
			// Scaling inserts interpolated entries between each pair of points; markers are later
			// drawn only on the original points.
			if (scaleFactor > 1)
			{
				ntmp = ApplyScale(ntmp, scaleFactor);
				if (refntmp != null && refntmp.Length > 1)
				{
					refntmp = ApplyScale(refntmp, scaleFactor);
				}
			}
			else if (refval != null)
			{
				refntmp = refval;
			}

			StringBuilder oSB = new StringBuilder(ntmp.Length * 2);
			int nCharPos = 0;
			int nDataPos = 0;

			double nAve = InCellChartHelper.Average(ntmp);
			double nSD = InCellChartHelper.StdDev(ntmp);
			double nMax = (localMaxValue != null ? localMaxValue.Value : InCellChartHelper.Max(ntmp));
			double nMin = (localMinValue != null ? localMinValue.Value : InCellChartHelper.Min(ntmp));
			double nAbsMax = InCellChartHelper.Max(ntmp);
			double nAbsMin = InCellChartHelper.Min(ntmp);
			// Horizon mode folds negatives onto the positive side and splits the range into bands.
			// Example: min 0, a largest absolute value of 90 and three bands give a band height of
			// 30, so nMax becomes 30.
			if (lineType == InCellLineType.Horizon)
			{
				//for horizon, adjust -ve values to be just above zero;
				nMin = Math.Max(0, nMin);
				if (localMaxValue == null)
				{
					nMax = InCellChartHelper.Max(ntmp.Select(val => val != null ? Math.Abs(val.Value) : val).ToArray());
				}
				nMax = nMin + ((nMax - nMin) / HorizonBandCount);
			}
			// A flat series gets a one-unit range so the plot helpers do not return null for every
			// point.
			if (nMax == nMin)
			{
				nMax = nMin + 1;
			}

			double? nLastVal = null;
			double? nLastRefVal = null;
			double? nVal = null;
            double? nRefVal = null;
			bool blnNegative = false;
			bool blnLastN = false;
			double? nUBVal = null;
			double? nLBVal = null;

			int nLBPos = 0;
			int nUBPos = 0;


			//Create banding values
			List<KeyValuePair<BoxPlotPart, double>> oQuartilesPos = null;
            Int32[] oColourBands = new int[]{-1, -1, -1, -1, -1, -1};
            double? nMeanPos = null;
			if (bandType != InCellBandType.None && bandVals != null)
			{
				double[] oQuartiles;
				double nMean;
				// Quartile bands come from bandVals; except for Inline bands, the scale widens to
				// include them.
				oQuartilesPos = GetQuartilesByPart(bandVals, PercentileRanges, out oQuartiles, out nMean);

				//Adjust buttom and top graph Max to always a view all values (whiskers, dots, markers);
				nMin = (bandType == InCellBandType.Inline ? nMin : Math.Min(nMin, InCellChartHelper.Min(bandVals)));
				nMax = (bandType == InCellBandType.Inline ? nMax : Math.Max(nMax, InCellChartHelper.Max(bandVals)));

				// Up to five band colours are copied; unset slots stay -1 and their bands are
				// skipped.
				for (int i = 0; i < argBandColours.Length && i <= 4; i++)
				{
					oColourBands[i] = argBandColours[i];
				}

				if (oColourBands[2] != -1)
				{
					// The thin band drawn with colour index 2 sits at the Whisker part's value,
					// the middle quartile.
					nMeanPos = oQuartilesPos.FirstOrDefault(val => val.Key == BoxPlotPart.Whisker).Value;
				}
			}

            foreach (double? nIdx in ntmp)
			{
				nVal = nIdx;

                // Periods alternate in blocks of periodLength original points; with scaling each
                // block spans periodLength * scaleFactor entries.
                bool blnInPeriod = colourPeriod != -1 && periodLength > 0 && (nDataPos / (periodLength * scaleFactor)) % 2 == 0;
				if (blnInPeriod)
				{
					AddChar(GetLineBackgroundChar(nMin, nMax, nMax, nMin, 1, true), oSB, ref nCharPos);
					oResult.AddFormat(nCharPos, 1, colourPeriod);
				}
				//Check to see if we need to now calculate Bounderies
				if (colourNormalBand != -1)
				{
					// Band edges are read one per point, either as custom values or as mean plus
					// SD times the factor; once an array runs out, the last edge is kept. Example:
					// mean 50, SD 10 and factor -1.5 give 35.
					if (lower != null && nLBPos < lower.Length)
					{
						if (lowerBandType == InCellNormalBandType.Custom)
						{
							nLBVal = lower[nLBPos++];
						}
						else
						{
							nLBVal = nAve + nSD * lower[nLBPos++];
						}
					}
					if (upper != null && nUBPos < upper.Length)
					{
						if (upperBandType == InCellNormalBandType.Custom)
						{
							nUBVal = upper[nUBPos++];
						}
						else
						{
							nUBVal = nAve + nSD * upper[nUBPos++];
						}
					}
					if (nLBVal != null && nUBVal != null)
					{
						AddChar(GetLineBackgroundChar(nLBVal.Value, nUBVal.Value, nMax, nMin, 1, true), oSB, ref nCharPos);
						oResult.AddFormat(nCharPos, 1, colourNormalBand);
					}
				}

				if (bandType != InCellBandType.None && bandVals != null)
				{
					double pos = nMin;
					// Quartile bands are stacked from the scale minimum. Low..Percentile25 uses
					// band colour 0, Percentile25..Percentile75 uses colour 1 for both halves, and
					// Percentile75..High uses colour 3. Nothing is drawn below Low, and the Dot
					// entry is passed over.
					foreach (KeyValuePair<BoxPlotPart, double> item in oQuartilesPos)
					{
						if (item.Key != BoxPlotPart.Dot)
						{
							var clrIdx = oColourBands[0];
							switch (item.Key)
							{
								case BoxPlotPart.Low:
									clrIdx = -1;
									break;
								case BoxPlotPart.Percentile25:
									clrIdx = oColourBands[0];
									break;
								case BoxPlotPart.Whisker:
									clrIdx = oColourBands[1];
									break;
								case BoxPlotPart.Percentile75:
									clrIdx = oColourBands[1];
									break;
								case BoxPlotPart.High:
									clrIdx = oColourBands[3];
									break;
							}
							if (clrIdx != -1)
							{
								AddChar(GetLineBackgroundChar(pos, item.Value, nMax, nMin, 1, true), oSB, ref nCharPos);
								oResult.AddFormat(nCharPos, 1, clrIdx);
							}
							pos = item.Value;
						}
					}

					if (nMeanPos != null)
					{

						// One line unit tall: (nMax - nMin) / MaxLineValue.
						AddChar(GetLineBackgroundChar(nMeanPos.Value, nMeanPos.Value + ((double)(nMax - nMin) / (double)InCellChartHelper.MaxLineValue), nMax, nMin, 1, true), oSB, ref nCharPos);
						oResult.AddFormat(nCharPos, 1, oColourBands[2]);
					}
				}


				int nRefLineType = -1;
				//Check to see if we need to set Default bound;

				if (referenceLineType == InCellRefLineType.Mean)
				{
					nRefVal = nAve;
				}
				else if (referenceLineType == InCellRefLineType.Custom && refntmp != null && nDataPos < refntmp.Length)
				{
					nRefVal = refntmp[nDataPos];
				}



				// A segment needs both this value and the previous one; a null on either side
				// leaves a gap.
				if (nVal != null && nLastVal != null)
				{
					if (lineType == InCellLineType.Horizon)
					{
						blnLastN = blnNegative;

						blnNegative = false;
						if (nVal < 0)
						{
							blnNegative = true;
							nVal = Math.Abs((double)nVal);
						}

						//draw Horizons
						double nStartVal = (double)nVal;
						double nEndVal = (double)nLastVal;
						// Each band draws the part of the segment inside it, then both ends drop
						// by one band height, floored at 0, for the next band. With band height 30
						// and min 0, a value of 70 fills bands 0 and 1 and reaches 10 in band 2.
						for (int i = 0; i < HorizonBandCount; i++)
						{
							if (nStartVal >= nMin || nEndVal >= nMin)
							{
								if (nStartVal + nEndVal > nMin)
								{
									if (!(nStartVal - nMax >= nMax && nEndVal - nMax >= nMax))
									{
										// A sign change between points draws two half-segments
										// that meet at the axis, the first coloured for the
										// previous sign and the second for the current one.
										if (blnNegative != blnLastN)
										{
											if (blnHorizonFlipped)
											{
												AddChar(GetHorizonChar(nEndVal, 0, nMax, nMin, 1, blnLastN), oSB, ref nCharPos);
												oResult.AddFormat(nCharPos, 1, blnLastN ? colourNegHorizon[i] : colourHorizon[i]);
												AddChar(GetHorizonChar(0, nStartVal, nMax, nMin, 1, blnNegative), oSB, ref nCharPos);
												oResult.AddFormat(nCharPos, 1, blnLastN ? colourHorizon[i] : colourNegHorizon[i]);
											}
											else
											{
												AddChar(GetHorizonMidPointChar(nEndVal, nMax, nMin, 1, true, blnHorizonFlipped && blnLastN), oSB, ref nCharPos);
												oResult.AddFormat(nCharPos, 1, blnLastN ? colourNegHorizon[i] : colourHorizon[i]);

												AddChar(GetHorizonMidPointChar(nStartVal, nMax, nMin, 1, false, blnHorizonFlipped && blnNegative), oSB, ref nCharPos);
												oResult.AddFormat(nCharPos, 1, blnLastN ? colourHorizon[i] : colourNegHorizon[i]);
											}
										}
										else
										{
											AddChar(GetHorizonChar(nEndVal, nStartVal, nMax, nMin, 1, blnHorizonFlipped && blnNegative), oSB, ref nCharPos);
											int nHorizonColour = (blnNegative) ? colourNegHorizon[i] : colourHorizon[i];
											oResult.AddFormat(nCharPos, 1, nHorizonColour);
										}
									}
									nStartVal = nStartVal - nMax + nMin;
									nEndVal = (double)nEndVal - nMax + nMin;
									if (nEndVal < 0)
									{
										nEndVal = 0;
									}
									if (nStartVal < 0)
									{
										nStartVal = 0;
									}
								}
							}
						}
					}
					else if (colourArea != -1)
					{
						AddChar(GetLineChar(nLastVal.Value, nVal.Value, nMax, nMin, 1, true), oSB, ref nCharPos);
						oResult.AddFormat(nCharPos, 1, colourArea);
					}
					if (lineType != InCellLineType.Dots && lineType != InCellLineType.Horizon)
					{
						AddChar(GetLineChar(nLastVal.Value, nVal.Value, nMax, nMin, 1, false), oSB, ref nCharPos);
						oResult.AddFormat(nCharPos, 1, colourLine);
					}


					// The marker belongs to the previous point (nDataPos - 1) and is drawn after
					// that point's outgoing segment.
					nRefLineType = GetLineMarkerColour(ntmp, colourPoint, colourNegPoint, colourOpen, colourClose, colourHigh, colourLow, nDataPos - 1, nAbsMax, nAbsMin, nLastVal);

					if (nRefLineType != -1 || lineType == InCellLineType.DotsAndLines || lineType == InCellLineType.Dots)
					{
						// Only original points get markers: with scaleFactor 4, entries 0, 4 and 8
						// are real points.
						if ((nDataPos - 1) % scaleFactor == 0)
						{
							AddChar(GetLineMarkerChar(nLastVal.Value, nMax, nMin, 1), oSB, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, nRefLineType);
						}
					}
				}
				nLastVal = nVal;


				if (nRefVal != null && colourReference != -1 && nLastRefVal != null)
				{
					// The reference line is drawn as segments between consecutive reference
					// values; nLastRefVal is updated for every point.
					string strChr = GetLineChar(nLastRefVal.Value, nRefVal.Value, nMax, nMin, 1, false);
					if (!string.IsNullOrEmpty(strChr))
					{
						AddChar(strChr, oSB, ref nCharPos);
						oResult.AddFormat(nCharPos, 1, colourReference);
					}

					nLastRefVal = nRefVal;
				}
				nLastRefVal = nRefVal;
				// Per-point separator; code 32 gives a space in both AddPPTSafeChar modes.
				nCharPos = AddPPTSafeChar(oResult, oSB, nCharPos, 32);

				// Closing marker for the last point, which has no following segment to carry it.
				if (nDataPos == ntmp.Length - 1 && nLastVal != null)
				{
					int nColour = GetLineMarkerColour(ntmp, colourPoint, colourNegPoint, colourOpen, colourClose, colourHigh, colourLow, nDataPos, nAbsMax, nAbsMin, nVal);
					if (nColour != -1 || lineType == InCellLineType.DotsAndLines || lineType == InCellLineType.Dots)
					{
						string strChar = GetLineMarkerChar(nVal.Value, nMax, nMin, 1);
						if (!string.IsNullOrEmpty(strChar))
						{
							AddChar(strChar, oSB, ref nCharPos);
							oResult.AddFormat(nCharPos, 1, nColour);
						}
					}
				}

				nDataPos++;
			}
			nCharPos = AddPPTSafeChar(oResult, oSB, nCharPos, LinePPTExclaim);

			oResult.Value = oSB.ToString();

			oResult.FontName = lineType == InCellLineType.Horizon ? InCellChartHelper.HorizonFontName : InCellChartHelper.LineFontName;

			return oResult;
		}

		

		/// <summary>
		/// True only when the call-context slot named by IsPowerpointContext holds a boolean true;
		/// missing or non-boolean data gives false.
		/// </summary>
		private static bool IsForPowerpoint()
		{
			var retval = false;
			var data = CallContext.GetData(IsPowerpointContext);
			if(data is bool)
            {
				var logIsPowerpoint = (bool)data;
				retval = logIsPowerpoint;
            }
			return retval;
		}

		/// <summary>
		/// In the IsForPowerpoint mode this appends the given code point with a transparent run in
		/// a spacer font, the second one when useFont2 is set. Otherwise it appends "!" for
		/// LinePPTExclaim and a space for anything else. Returns the advanced count, which callers
		/// must assign back.
		/// </summary>
		private static int AddPPTSafeChar(InCellFormatterCollection oResult, StringBuilder sb, int nCharPos, int unicodechr, bool useFont2 = false)
        {
			if (IsForPowerpoint())
			{
				AddChar(unicodechr, sb, ref nCharPos);
				oResult.AddFormat(nCharPos, 1, ColorTranslator.ToOle(Color.Transparent), useFont2 ? InCellChartHelper.PPTSpace2FontName : InCellChartHelper.PPTSpaceFontName);
			}
			else
			{
				sb.Append(unicodechr == LinePPTExclaim ? "!" : " ");
				nCharPos++;
			}
			return nCharPos;
        }

		/// <summary>
		/// Marker colour precedence: high, low, negative, open (first index), close (last index),
		/// then the default; colours of -1 are passed over.
		/// </summary>
		private static int GetLineMarkerColour(double?[] Vals, int ColourMarker, int ColourNegative, int ColourOpen, int ColourClose, int ColourHigh, int ColourLow, int nDataPos, double Max, double Min, double? val)
		{
			int nColour = ColourMarker;
			if (val == Max && ColourHigh != -1)
			{
				nColour = ColourHigh;
			}
			else if (val == Min && ColourLow != -1)
			{
				nColour = ColourLow;
			}
			else if (val < 0 && ColourNegative != -1)
			{
				nColour = ColourNegative;
			}
			else if (nDataPos == 0 && ColourOpen != -1)
			{
				nColour = ColourOpen;
			}
			else if (nDataPos == Vals.Length - 1 && ColourClose != -1)
			{
				nColour = ColourClose;
			}
			return nColour;
		}

		/// <summary>
		/// Filled band between two values, with both its start and its height clipped to
		/// MaxLineValue; null when either value cannot be plotted.
		/// </summary>
		private static string GetLineBackgroundChar(double LowerVal, double UpperVal, double Max, double Min, int AxisPosition, bool blnFilled)
		{
			int? nLower = CalcPlotValue(LowerVal, Max, Min, InCellChartHelper.MaxLineValue, AxisPosition);
			int? nUpper = CalcPlotValue(UpperVal, Max, Min, InCellChartHelper.MaxLineValue, AxisPosition);

			if (nLower == null || nUpper == null)
			{
				return null;
			}

			int nMin = Math.Min(nLower.Value, nUpper.Value);
			int nHeight = Math.Max(nLower.Value, nUpper.Value) - nMin;

			return new string((char)InCellChartHelper.GetLineBackgroundUnicodeValue(Math.Min(nMin, InCellChartHelper.MaxLineValue), Math.Min(nHeight, InCellChartHelper.MaxLineValue)), 1);
		}
		/// <summary>
		/// Half-segment glyph at one value for a horizon sign change; blnLHS picks the left or the
		/// right half.
		/// </summary>
		private static string GetHorizonMidPointChar(double Value, double Max, double Min, int AxisPosition, bool blnLHS, bool blnFlipped)
		{
			int? nPos = CalcPlotValue(Value, Max, Min, InCellChartHelper.MaxLineValue, AxisPosition);
			if (nPos == null)
			{
				return null;
			}
			return new string((char)InCellChartHelper.GetHorizonMidPointUnicodeValue(Math.Min(nPos.Value, InCellChartHelper.MaxLineValue), blnLHS, blnFlipped), 1);
		}


		/// <summary>
		/// Horizon segment from the previous to the current value, both clipped to MaxLineValue;
		/// null on a flat scale.
		/// </summary>
		private static string GetHorizonChar(double PrevValue, double Value, double Max, double Min, int AxisPosition, bool blnFlipped)
		{
			int? nPos = CalcPlotValue(PrevValue, Max, Min, InCellChartHelper.MaxLineValue, AxisPosition);
			int? nValue = CalcPlotValue(Value, Max, Min, InCellChartHelper.MaxLineValue, AxisPosition);

			if (nPos == null || nValue == null)
			{
				return null;
			}
			return new string((char)InCellChartHelper.GetHorizonUnicodeValue(Math.Min(nPos.Value, InCellChartHelper.MaxLineValue), Math.Min(nValue.Value, InCellChartHelper.MaxLineValue), blnFlipped), 1);
		}
		/// <summary>
		/// Line or area glyph from the previous to the current value; the two positions are clipped
		/// to MaxLineValue.
		/// </summary>
		private static string GetLineChar(double PrevValue, double Value, double Max, double Min, int AxisPosition, bool blnFilled)
		{
			int? nPos = CalcPlotValue(PrevValue, Max, Min, InCellChartHelper.MaxLineValue, AxisPosition);
			int? nValue = CalcPlotValue(Value, Max, Min, InCellChartHelper.MaxLineValue, AxisPosition);

			if (nPos == null || nValue == null)
			{
				return null;
			}

			return new string((char)InCellChartHelper.GetLineUnicodeValue(Math.Min(nPos.Value, InCellChartHelper.MaxLineValue), Math.Min(nValue.Value, InCellChartHelper.MaxLineValue), blnFilled), 1);
		}

		/// <summary>
		/// Point marker glyph at one clipped height.
		/// </summary>
		private static string GetLineMarkerChar(double Value, double Max, double Min, int AxisPosition)
		{
			int? nPos = CalcPlotValue(Value, Max, Min, InCellChartHelper.MaxLineValue, AxisPosition);
			if (nPos == null)
			{
				return null;
			}
			return new string((char)InCellChartHelper.GetLineMarkerUnicodeValue(Math.Min(nPos.Value, InCellChartHelper.MaxLineValue)), 1);
		}

		/// <summary>
		/// Maps a value to one position on 0..MaxPlotVal after clamping it to Min..Max. With a
		/// negative minimum the zero point is round(|Min| / range * MaxPlotVal) and the value lands
		/// above or below it; otherwise it is measured up from Min. Example: Min -10, Max 10 and
		/// MaxPlotVal 40: 5 gives 20 + 10 = 30, and -5 gives 20 - 10 = 10. A flat range returns
		/// null.
		/// </summary>
		private static int? CalcPlotValue(double Value,  double Max, double Min, int MaxPlotVal, int AxisPosition)
		{
			if (Min == Max)
			{
				return null;
			}
			// AxisPosition 2 plots magnitude only, so -3 is drawn as 3.
			if (AxisPosition == 2)
			{
				//the value is on the alternative axis so needs to be changed from -ve to +ve
				Value = Math.Abs(Value);
			}
			if (Value < Min)
			{
				Value = Min;
			}
			else if (Value > Max)
			{
				Value = Max;
			}
			DataDriection nDataPos;
			if (Min < 0)
			{
				if (Max > 0)
				{
					nDataPos = DataDriection.Both;
				}
				else
				{
					//no Positive vals
					nDataPos = DataDriection.Both;
				}
			}
			else
			{
				nDataPos = DataDriection.Positive;
			}

			int nUnits, nStart;
			int nRange = MaxPlotVal;
			if (nDataPos == DataDriection.Both)
			{
				//Since Max and MIn cannot both be zero
				nUnits = (int)Math.Round((Math.Abs(Value)) / (Max - Min) * nRange);
				int nZeroPoint = (int)Math.Round(Math.Abs(Min) / (Max - Min) * nRange);
				if (Value < 0)
				{
					//-ve so start at zero and go backwards ie Zero Point - Unit
					nStart = nZeroPoint - nUnits;
					nUnits = 0;
				}
				else
				{
					nStart = nZeroPoint;
				}
			}
			else if (nDataPos == DataDriection.Negative)
			{
				nUnits = (int)Math.Round((Math.Abs(Value + Max)) / (Max - Min) * nRange);
				nStart = nRange - nUnits;
				nUnits = 0;
			}
			else
			{
				nUnits = (int)Math.Round((Math.Abs(Value - Min)) / (Max - Min) * nRange);
				nStart = 0;
			}
			if (nUnits < 0)
			{
				return null;
			}

			return nStart + nUnits;
		}
		/// <summary>
		/// Overload that drops the zero-point output.
		/// </summary>
		private static void CalcUnitValues(double Value, double Max, double Min, int AxisPosition, int maxPos, out int? pos, out int? units)
		{
			CalcUnitValues(Value, Max, Min, AxisPosition, maxPos, out pos, out units, out _);
		}

		/// <summary>
		/// Gives a bar's start (pos) and length (units) on 0..maxPos, plus the zero point (midpos).
		/// For both signs, units is |Value| scaled and pos is the zero point, or the zero point
		/// minus units for negatives. Non-negative scales give pos and midpos 0 and units measured
		/// from Min. Example: Min -2, Max 8 and maxPos 100 give zero point 20, and value 5 gives
		/// pos 20 and units 50. A flat range leaves all three null.
		/// </summary>
		private static void CalcUnitValues(double Value, double Max, double Min, int AxisPosition, int maxPos, out int? pos, out int? units, out int? midpos)
		{
			pos = null;
			units = null;
			midpos = null;
			if (Min == Max)
			{
				return;
			}
			if (AxisPosition == 2)
			{
				//the value is on the alternative axis so needs to be changed from -ve to +ve
				Value = Math.Abs(Value);
			}
			if (Value < Min)
			{
				Value = Min;
			}
			else if (Value > Max)
			{
				Value = Max;
			}
			DataDriection nDataPos;
			if (Min < 0)
			{
				if (Max > 0)
				{
					nDataPos = DataDriection.Both;
				}
				else
				{
					nDataPos = DataDriection.Negative;
				}
			}
			else
			{
				nDataPos = DataDriection.Positive;
			}

			int nRange = maxPos;
			if (nDataPos == DataDriection.Both)
			{
				//Since Max and MIn cannot both be zero
				units = (int)Math.Round((Math.Abs(Value)) / (Max - Min) * nRange);
				int nZeroPoint = (int)Math.Round(Math.Abs(Min) / (Max - Min) * nRange);
				if (Value < 0)
				{
					//-ve so start at zero and go backwards ie Zero Point - Unit
					pos = nZeroPoint - units;
				}
				else
				{
					pos = nZeroPoint;
				}
				midpos = nZeroPoint;
			}
			else if (nDataPos == DataDriection.Negative)
			{
				// All non-positive scale: units = |Value + Max| scaled and pos = maxPos - units,
				// with midpos left null. Example: Min -10, Max -2, maxPos 80 and value -6 give
				// |-8| over a range of 8, so units 80 and pos 0.
				units = (int)Math.Round((Math.Abs(Value+Max)) / (Max - Min) * nRange);
				pos = nRange - units;
			}
			else
			{

				units = (int)Math.Round(Math.Abs(Value - Min) / (Max - Min) * nRange);
				pos = 0;
				midpos = 0;
			}
		}

		/// <summary>
		/// Filled mode gives a column glyph from pos, units high and at least 1. Unfilled mode
		/// gives a one-line reference marker at the top of a non-negative value's column, moved
		/// down two units if it would sit exactly at MaxColumnValue. Returns null on a flat scale.
		/// </summary>
		public static string GetColumnChar(double Value, double Max, double Min, int AxisPosition, bool blnFilled)
		{
			int? nPos = null;
			int? nUnits = null;
			CalcUnitValues(Value, Max, Min, AxisPosition, InCellChartHelper.MaxColumnValue, out nPos, out nUnits);

			if (nPos == null || nUnits == null)
			{
				return null;
			}

			if (!blnFilled && Value >= 0)
			{
				nPos += nUnits;
				if (nPos == InCellChartHelper.MaxColumnValue)
				{
					nPos -= (2);
				}
			}
			if (nPos <= 0)
			{
				nPos = 0;
			}
			if (nUnits <= 0)
			{
				nUnits = 1;
			}
			return new string((char)(blnFilled ? InCellChartHelper.GetColumnUnicodeValue(nPos.Value, nUnits.Value) : InCellChartHelper.GetColumnRefUnicodeValue(nPos.Value)), 1);
		}

		/// <summary>
		/// Zero replaces nulls with 0 in a new array; any other setting returns the same array
		/// instance.
		/// </summary>
		public static double?[] TransformNullValues(double?[] ntmp, InCellChartRenderer.NullValueTransformation nullValueTransformation)
		{
			if (nullValueTransformation == NullValueTransformation.Zero)
			{
				return ntmp.Select(val => val != null ? val : new double?(0)).ToArray();
			}
			else
			{
				return ntmp;
			}
		}

		/// <summary>
		/// Nulls become 0 in a new array.
		/// </summary>
		public static double[] NullableDoubleArrayToDouble(double?[] ntmp)
		{
			return ntmp.Select(val => val != null ? val.Value : 0).ToArray();
		}

		/// <summary>
		/// Draws one marker per non-null value along the scale; markers at the same value are
		/// stacked by vertical position (stackType 1) or by colour (stackType 2). stackValueType
		/// picks the offset: 0 steps by 6 per repeat up to 16, 1 scales the next stackvalues entry,
		/// and 2 cycles the fixed table. The string is then padded with separators to its full
		/// length.
		/// </summary>
		public static InCellFormatterCollection GenerateDotPlot(double?[] values, int plotType, int stackType, int stackValueType, double?[] stackvalues, int length, int[] colours, double? min, double? max, double? ymin, double? ymax)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();

			StringBuilder oSB = new StringBuilder(length * 2);


			//Simulate a random behaviour
			int[] posvals = new int[]
			{	0,22,12,3,10,16,23,6,12,18,3,23,1,8,16,22,2,11,22,3,13,4,12,7,17,20,2,20,4,7,
				0,10,1,18,4,8,24,14,19,12,5,11,20,0,6,12,6,20,2,16,1,22,2,13,2,10,1,14,19,2,6,13,1,17,11,16,5,
				0,10,0,10,4,9,19,6,11,17,12,8,2,15,1,12,5,15,6,20
			};

			// Eight lookup colours: the given ones, else greys from 128 down by 16, so index 3 is
			// RGB 80, 80, 80.
			int[] clrlookup = new int[8];
			// The default starts as black in ARGB form and becomes colours[0] when that entry is
			// set.
			var defaultcolor = Color.Black.ToArgb();
			for (int i = 0; i < clrlookup.Length; i++)
			{
				if (colours != null && i < colours.Length && colours[i] != -1)
				{
					clrlookup[i] = colours[i];
					if (i == 0) defaultcolor = colours[i];
				}
				else
				{
					var c = 128 - (i * 16);
					clrlookup[i] = ColorTranslator.ToOle(Color.FromArgb(c, c, c));
				}
			}

			List<KeyValuePair<BoxPlotPart, double>> oVals = new List<KeyValuePair<BoxPlotPart, double>>() { };
			foreach (double? val in values)
			{
				if (val != null)
					oVals.Add(new KeyValuePair<BoxPlotPart, double>(plotType == 1 ? BoxPlotPart.CirclePlot : BoxPlotPart.DotPlot, val.Value));
			}

			// The scale defaults to 0..max of the data; the stack height defaults to 0..max of
			// stackvalues, or 0..1 without them.
			var scalemin = min.HasValue ? min.Value : 0;
			var scalemax = max.HasValue ? max.Value : InCellChartHelper.Max(values);

			var stackymin = ymin.HasValue ? ymin.Value : 0;
			var stackymax = ymax.HasValue ? ymax.Value : ((stackvalues != null) ? InCellChartHelper.Max(stackvalues) : 1);


			int nCharStartPos = 0;
			int nCharPos = 0;
			int nLastPos = 0;

			SortValues(oVals);

            int nextyolval = 0;
            if (values.Length > 0 && values.Any(val => val != null))
			{
				int nPosValIndex = 0;
				int nCycCol = 0;
				double nLastVal = Double.MinValue;
				foreach (KeyValuePair<BoxPlotPart, double> oKV in oVals)
				{
					var partcolor = defaultcolor;
					// Repeats of the same value are drawn only when stacking; nCycCol counts
					// repeats so far and is 0 for a new value.
					if (oKV.Value != nLastVal || stackType != 0)
					{
						// Default vertical position: 15 for plotType 0, 12 otherwise.
						int dotcol = (plotType == 0 ? 15 : 12);
						nCycCol = oKV.Value == nLastVal ? nCycCol + 1 : 0;
						int stackvalue = 0;
						switch (stackValueType)
						{
							case 0:
								// Offsets 0, 6 and 12, then 16 for every later repeat.
								stackvalue = Math.Min(16, nCycCol * 6);
								break;
							case 1:
								// stackvalues are used one per drawn dot in sorted order, scaled
								// to 0..7 units for colour stacking or 0..17 otherwise.
								if (stackvalues != null && nextyolval < stackvalues.Length)
								{
									if (stackvalues[nextyolval] != null)
									{
										CalcUnitValues(stackvalues[nextyolval].Value, stackymax, stackymin, 0, stackType == 2 ? clrlookup.Length - 1 : 17, out _, out var stv);
										if (stv != null)
                                        {
											stackvalue = stv.Value;
											nCycCol = stackvalue;
										}
									}
									nextyolval++;
								}
								break;
							case 2:
								stackvalue = posvals[nPosValIndex];
								nPosValIndex++;
								if (nPosValIndex >= posvals.Length)
								{
									nPosValIndex = 0;
								}
								break;

						}
						switch (stackType)
						{
							case 1:
								// Vertical position clamped to 1..16.
								dotcol = Math.Min(16, stackvalue);
								dotcol = Math.Max(1, dotcol);
								break;
							case 2:
								partcolor = clrlookup[nCycCol % clrlookup.Length];
								break;
						}

						AddBoxPart(ref nCharStartPos, ref nCharPos, ref nLastPos, oKV.Value, scalemax, scalemin, oSB, partcolor, partcolor, partcolor, length, oResult, oKV.Key, dotcol, false, false, false, false, -1, null, InCellInLineAxisType.None, true);
						nLastVal = oKV.Value;
					}
				}
			}
			// Pads with separators until the full length in cells is covered.
			while (nCharStartPos < (length * InCellChartHelper.MaxBarValue))
			{
				nCharPos = AddPPTSafeChar(oResult, oSB, nCharPos, AxisPPTSpace);
				nCharStartPos += InCellChartHelper.MaxBarValue;
			}

			nCharPos = AddPPTSafeChar(oResult, oSB, nCharPos, LinePPTExclaim);

			//Fix for Excel and TextBox alignment
			oResult.Value = "'" + oSB.ToString();

			oResult.FontName = InCellChartHelper.DotPlotFontName;

			return oResult;
		}

		/// <summary>
		/// Sorts in place by value and breaks ties by BoxPlotPart declaration order, so equal
		/// values always come in the same part order.
		/// </summary>
		private static void SortValues(List<KeyValuePair<BoxPlotPart, double>> oVals)
		{
			oVals.Sort(delegate (KeyValuePair<BoxPlotPart, double> v1, KeyValuePair<BoxPlotPart, double> v2)
			{
				if (v1.Value == v2.Value)
				{
					return v1.Key.CompareTo(v2.Key);
				}
				else
				{
					return v1.Value.CompareTo(v2.Value);
				}
			});
		}

		/// <summary>
		/// Reduces the values to low, open (first non-null), close (last non-null) and high,
		/// swapping open and close for a falling series so the body always runs from lower to
		/// higher. The parts are drawn through AddBoxPart in colour 0 with no inner box colour. An
		/// all-null input gives only the closing " !".
		/// </summary>
		public static InCellFormatterCollection GenerateCandle(double?[] vals, int length, int[] colours, double? min, double? max, double? prevCloseValue)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();

			StringBuilder oSB = new StringBuilder();
			int nCharPos = 0;

			if (vals.Any(val => val != null))
			{
				// LINQ Min and Max over nullable doubles ignore nulls.
				double? nLow = vals.Min();
				double? nOpen = vals.Where(val => val != null).First();
				double? nClose = vals.Where(val => val != null).Last();
				double? nHigh = vals.Max();

				if (nOpen > nClose)
				{
					//Inverted candle swap nOpen and nClose
					var nSwap = nClose;
					nClose = nOpen;
					nOpen = nSwap;
				}

				List<KeyValuePair<BoxPlotPart, double>> oVals = new List<KeyValuePair<BoxPlotPart, double>>() { };
				if (nLow != null)
					oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CandleLow, nLow.Value));
				if (nOpen != null)
					oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CandleOpen, nOpen.Value));
				if (nClose != null)
					oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CandleClose, nClose.Value));
				if (nHigh != null)
					oVals.Add(new KeyValuePair<BoxPlotPart, double>(BoxPlotPart.CandleHigh, nHigh.Value));

				SortValues(oVals);

				double nMin = (min != null ? min.Value : InCellChartHelper.Min(vals));
				double nMax = (max != null ? max.Value : InCellChartHelper.Max(vals));

				int nCharStartPos = 0;
				int nLastPos = 0;
				if (oVals.Count > 0)
				{
					int nCandleClr = 0;
					int nBorderClr = 0;
					int nInnerBoxColr = -1;
					foreach (KeyValuePair<BoxPlotPart, double> oKV in oVals)
					{
						AddBoxPart(ref nCharStartPos, ref nCharPos, ref nLastPos, oKV.Value, nMax, nMin, oSB, nCandleClr, nBorderClr, nInnerBoxColr, length, oResult, oKV.Key, null, false, false);
					}

					AddChar(" ", oSB, ref nCharPos);
				}
			}
			AddChar(" !", oSB, ref nCharPos);
			//Fix for Excel and TextBox alignment
			oResult.Value = "'" + oSB.ToString();
			oResult.FontName = InCellChartHelper.BarFontName;
			return oResult;
		}
		/// <summary>
		/// Colours a single icon glyph by value. The value is clamped to min..max, and a palette of
		/// stepCount + 1 colours is interpolated from the end colour to the start colour, through
		/// the mid colour at index stepCount / 2 when one is given. The value then picks one
		/// palette entry. A null value returns an empty collection.
		/// </summary>
		public static InCellFormatterCollection GenerateHeatMap(double? val, string icon, double? startColVal, double? endColVal, double? midColVal, double? stepCount, double? min, double? max)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();

			StringBuilder oSB = new StringBuilder();

			if (val.HasValue)
			{
				var numval = val.Value;
				if (min != null && numval < min)
					numval = min.Value;
				if (max != null && numval > max)
					numval = max.Value;

				var startcolor = Color.White;
				var endcolor = Color.Black;
				var midcolor = Color.Transparent;
				if (startColVal != null)
					startcolor = ColorTranslator.FromOle((int)startColVal);
				if (endColVal != null)
					endcolor = ColorTranslator.FromOle((int)endColVal);

				// A mid colour of -1 means none.
				if (midColVal != null && midColVal != -1)
					midcolor = ColorTranslator.FromOle((int)midColVal);


				oSB.Append(GetIconCharacter(icon));
				var stepnum = 16;
				if (stepCount != null)
					stepnum = (int)stepCount;

				List<Color> colors = new List<Color>();
				var startclr = endcolor;
				var toclr = midcolor != Color.Transparent ? midcolor : startcolor;
				var midstep = stepnum / 2;
				//create the colors for use with -ve, 0 and +ve values.
				for (int _i = 0; _i <= stepnum; _i++)
				{
					if (midcolor != Color.Transparent && _i == midstep)
                    {
						startclr = midcolor;
						toclr = startcolor;
                    }
					// With a mid colour, the first half interpolates from end to mid over midstep
					// entries and the second from mid to start over the remaining ones; 16 steps
					// give 8 entries for each half.
					float t = midcolor == Color.Transparent ? _i / (float)stepnum : (_i < midstep ? _i / (float)midstep : (_i - midstep) / (float)(stepnum - midstep));
					var c = ColorPalette.Lerp(startclr, toclr, t);
					colors.Add(c);

				}

				//for the conditional to color the start, middle and end colors properly!!!!
				if (colors.Count > 0)
				{
					// Endpoints and midpoint are set exactly, so the lowest value gets the end
					// colour and the highest the start colour.
					colors[0] = endcolor;
					if (midcolor != Color.Transparent)
						colors[midstep] = midcolor;
					colors[colors.Count - 1] = startcolor;
				}

				//for the conditional color to color properly

				var maxval = 10.0;
				// The range defaults to 0..10 when min or max is unset.
				var minval = 0.0;


				if(min!=null)
					minval = (double)min;
				if(max!=null)
					maxval = (double)max;

				// Index is stepCount * (value - min) / (max - min), truncated and clamped to the
				// palette: range 0..10, 16 steps and value 2.5 pick index 4.
				var posn = (int)(stepnum * ((numval - minval) / (maxval - minval)));
				var posc = Color.White;
                if (posn < 0)
                    posn = 0;
                if (posn >= colors.Count)
                    posn = colors.Count - 1;

                posc = colors[posn];


				oResult.AddFormat(1, oSB.Length, ColorTranslator.ToOle(posc));
				oResult.Value = oSB.ToString();
				oResult.FontName = InCellChartHelper.IconFontName;
			}

			return oResult;
		}

		#region Axis
		/// <summary>
		/// Finds a tick step from the 1-2-5 sequence so that range / step is at most factor. It
		/// starts at the power of ten below range / factor and tries twice, then five times, the
		/// current base, each try becoming the new base. Example: range 100 and factor 3 give base
		/// 10, then 20 (5 ticks, too many), then 50 (2 ticks), so the result is 50.
		/// </summary>
		private static double CalculateMajorUnit(double scaleMin, double scaleMax, double factor)
		{
			double nRange = scaleMax - scaleMin;
			double nPower = Math.Floor(Math.Log10(nRange / factor));
			double nBase = Math.Pow(10, nPower);
			double nUnit = nBase;
			while (nRange / nUnit > factor)
			{
				nUnit = nBase * 2;
				if (nRange / nUnit > factor)
				{
					nUnit = nBase * 5;
				}
				nBase = nUnit;
			}
			return nUnit;
		}

		/// <summary>
		/// Draws a horizontal axis line with tick marks and optional tick labels. Ticks come from a
		/// fixed or automatic major unit, optionally with minor ticks between them. With
		/// autoRoundMinMax the caller's min and max are widened to whole units and written back
		/// through the ref parameters. Each step between ticks is scaled to bar units and drawn
		/// cell by cell, then a tick glyph and, on major ticks, a label.
		/// </summary>
		public static InCellFormatterCollection GenerateAxis(int Colour, ref double min, ref double max, double units, int length, InCellAxisLabelStyle tickmarkLabelStyle, bool autoRoundMinMax, bool autoUnits, int numberTickmarks, string numberFormatTickmarkLabel, CultureInfo currentCulture, SharedStateResults state = null, float cellFontSize = 10)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();
			StringBuilder oSB = new StringBuilder();

			if (min == max)
			{
				return oResult;
			}

			int nTickCount = 0;
			if (units <= 0)
			{
				units = 1;
			}
			double nScaleMin = 0;
			double nRange = max - min;
			double nCurVal = min;

			if (autoUnits)
			{
				double nTickSpacing = 7.5;
				// About one tick per 7.5 characters: length 30 gives a factor of 5.
				double nMajorUnit = CalculateMajorUnit(nScaleMin, nRange, length / nTickSpacing + 1);
				nTickCount = (int)Math.Round(nRange / nMajorUnit + 1);
				units = nMajorUnit;
			}
			else
			{
				nTickCount = (int)Math.Round(nRange / units + 1);
			}

			if (autoRoundMinMax)
			{
				// Example: min 3, max 97 and unit 20 become 0..100 with six ticks.
				min = Math.Floor(min / units) * units;
				max = Math.Ceiling(max / units) * units;
				nTickCount = (int)Math.Round((max - min) / units + 1);
				nRange = max - min;
			}

			if (numberTickmarks > 0)
			{
				// Minor ticks: six major ticks with one minor tick between each give 11 ticks at
				// half the unit.
				nTickCount += (nTickCount - 1) * numberTickmarks;
				units /= numberTickmarks + 1;
			}

			bool blnTop = tickmarkLabelStyle == InCellAxisLabelStyle.Top || tickmarkLabelStyle == InCellAxisLabelStyle.TopWithLabels;
			bool blnShowLabels = tickmarkLabelStyle == InCellAxisLabelStyle.BottomWithLabels || tickmarkLabelStyle == InCellAxisLabelStyle.TopWithLabels;

			double?[] oSteps = new double?[nTickCount];
			double[] oTickValues = new double[nTickCount];
			oSteps[0] = 0;
			oTickValues[0] = min;
			nCurVal = min;
			// Each step is one unit, with the last cut so tick values never pass max; the first
			// step is 0, so the first tick sits at the start.
			for (int i = 1; i < nTickCount; i++)
			{
				double nStep = units;
				nCurVal += nStep;
				if (nCurVal > max)
				{
					nStep -= nCurVal - max;
					nCurVal = max;
				}
				oSteps[i] = nStep;
				oTickValues[i] = nCurVal;
			}

			int nRemainBarLength = 0;
			int nCharPos = 0;
			int nTickNo = 0;

			//Make sure the steps reach the maximum
			double? nTotal = oSteps.Sum() + min;
			// If the ticks stop short of max, a final step is appended; it has no tick value of
			// its own.
			if (nTotal < max)
			{
				List<double?> oStepList = oSteps.ToList();
				oStepList.Add(max - nTotal);
				oSteps = oStepList.ToArray();
			}

			if (state?.HasLeftPadding == true)
			{
				AddPadding(state.LeftPadding, oSB, oResult, InCellChartHelper.AxisFontName, 11, currentCulture, ref nCharPos, cellFontSize);
				nCharPos = AddPPTSafeChar(oResult, oSB, nCharPos, AxisPPTSpace);
			}

			for (int n = 0; n < oSteps.Length; n++)
			{
				if (oSteps[n] != null)
				{
					int? nUnits;
					int? nPos;
					// Steps are scaled against the range measured from 0, so a step of 20 on a
					// range of 100 takes a fifth of the MaxBarValue * length units.
					CalcUnitValues(oSteps[n].Value, nRange, nScaleMin, 0, InCellChartHelper.MaxBarValue * length, out nPos, out nUnits);

					while (nUnits > 0)
					{
						int nToPlot = Math.Min(InCellChartHelper.MaxBarValue, nUnits.Value);
						while (nRemainBarLength >= InCellChartHelper.MaxBarValue)
						{
							nCharPos = AddPPTSafeChar(oResult, oSB, nCharPos, AxisPPTSpace);
							nRemainBarLength -= InCellChartHelper.MaxBarValue;
						}
						if (nRemainBarLength + nToPlot > InCellChartHelper.MaxBarValue)
						{
							nToPlot = InCellChartHelper.MaxBarValue - nRemainBarLength;
						}
						AddChar(InCellChartHelper.GetAxisLineUnicodeValue(nRemainBarLength, nToPlot, blnTop), oSB, ref nCharPos);
						oResult.AddFormat(nCharPos, 1, Colour);
						nUnits = nUnits.Value - nToPlot;
						nRemainBarLength += nToPlot;
						if (nUnits > 0)
						{
							nCharPos = AddPPTSafeChar(oResult, oSB, nCharPos, AxisPPTSpace);
							nRemainBarLength = 0;
						}
					}

					AddChar(InCellChartHelper.GetAxisTickUnicodeValue(nRemainBarLength, blnTop), oSB, ref nCharPos);
					oResult.AddFormat(nCharPos, 1, Colour);
					nTickNo++;

					if (blnShowLabels && n < oTickValues.Length)
					{
						// Labels go on major ticks only: with one minor tick, ticks 1, 3 and 5 are
						// labelled.
						if (nTickNo % (numberTickmarks + 1) == 1 || numberTickmarks == 0)
						{
							// Label placement is 0 for the first tick, 2 for the last step and 1
							// for the rest.
							AddAxisLabel(FormatNumber(oTickValues[n], numberFormatTickmarkLabel, currentCulture), blnTop, Colour, oSB, oResult, ref nCharPos, n == 0 ? 0 : (n == oSteps.Length - 1 ? 2 : 1), nRemainBarLength);
						}
					}
				}
			}

			nCharPos = AddPPTSafeChar(oResult, oSB, nCharPos, AxisPPTSpace);

			oResult.Value = oSB.ToString();
			oResult.FontName = InCellChartHelper.AxisFontName;

			return oResult;
		}

		/// <summary>
		/// Writes a label as positioned digit glyphs under or over the tick, counting 1 unit for
		/// '.' and ',' and 2 for other characters within a 20-unit slot. First labels start at 8,
		/// and middle labels are centred: "100" is 6 wide and starts at 7. Last labels are
		/// right-aligned in a slot that shrinks with nLastPos, one unit further left when they end
		/// in % or m. A last label that runs past its slot has its last written character replaced
		/// with ':' and stops.
		/// </summary>
		private static void AddAxisLabel(string strVal, bool blnTop, int Colour, StringBuilder sb, InCellFormatterCollection oResult, ref int nCharPos, int nPos, int nLastPos)
		{
			int nStart = 0;
			int nMaxWidth = 20;
			int nLabelWidth = strVal.Sum(cChr => cChr == '.' || cChr == ',' ? 1 : 2);
			switch (nPos)
			{
				case 0:
					nStart = 8;
					break;
				case 1:
					nStart = nMaxWidth / 2 - nLabelWidth / 2;
					break;
				case 2:
					nMaxWidth = 20 - (12 - nLastPos / 7);
					nStart = nMaxWidth - nLabelWidth;
					nStart += strVal.EndsWith("%") || strVal.EndsWith("m") ? -1 : 0;
					break;
			}
			nStart = Math.Max(0, nStart);

			foreach (char cChr in strVal)
			{
				if (nStart < nMaxWidth)
				{
					AddChar(InCellChartHelper.GetAxisNumberUnicodeValue(cChr, nStart, blnTop), sb, ref nCharPos);
					nStart += cChr == '.' || cChr == ',' ? 1 : 2;
					oResult.AddFormat(nCharPos, 1, Colour);
				}
				else if (nPos == 2 && nCharPos > 0)
				{
					sb[nCharPos - 1] = ':';
					return;
				}
			}
		}
		#endregion

		#region Icons
		/// <summary>
		/// Picks one icon by testing ranges in order. Range n compares the value with boundries[n]
		/// using operators[n]; a missing operator counts as "=", and the last boundary is reused
		/// when boundaries run out. The first match wins, and no match takes the last icon. The
		/// colour index follows the icon index unless separate colour ranges are given, which are
		/// matched the same way on colourValue.
		/// </summary>
		public static InCellFormatterCollection GenerateIcons(double? value, string shapes, string operatorSet, int rangeCount, double[] boundries, int[] colours, int order, double? colourValue, int colourCount, string colourOperatorSet, double[] colourBoundries, int colourOrder)
		{
			InCellFormatterCollection oResult = new InCellFormatterCollection();

			StringBuilder oSB = new StringBuilder();

			// Without colour operators a missing colour value counts as 0, so only a missing main
			// value prevents an icon.
			if (StringExtensions.IsNullOrEmpty(colourOperatorSet))
			{
				colourValue = colourValue == null ? 0 : colourValue.Value;
			}

			if (value != null && colourValue != null)
			{
				List<string> iconlist = new List<string>();
				foreach (string iconitem in shapes.Split('|'))
				{
					iconlist.Add(GetIconCharacter(iconitem));
				}

				string[] operators = operatorSet.Split('|');

				int nCharPos = 0;
				double nRangeValue = 0;
				bool blnMatchFound = false;

				for (int nCount = 0; nCount <= rangeCount - 1; nCount++)
				{
					string strOperator = "=";
					if (nCount < boundries.Length)
					{
						nRangeValue = boundries[nCount];
					}
					if (nCount < operators.Length)
					{
						strOperator = operators[nCount];
					}
					ApplyIconOperator(value.Value, ref nCharPos, nRangeValue, ref blnMatchFound, nCount, strOperator);
					if (blnMatchFound == true)
					{
						break;
					}
				}
				if (blnMatchFound == false)
				{
					nCharPos = iconlist.Count - 1;
				}


				int nIndex = nCharPos;

				bool seperatecolours = false;
				if (colourCount > 0 && colourBoundries != null && colourBoundries.Length != 0)
				{
					seperatecolours = true;
					string[] colourOperators = colourOperatorSet.Split('|');

					nIndex = 0;
					double nTempRangeValue = 0;
					bool blnTempMatchFound = false;

					for (int nCount = 0; nCount <= colourCount - 1; nCount++)
					{
						string strOperator = "=";
						if (nCount < colourBoundries.Length)
						{
							nTempRangeValue = colourBoundries[nCount];
						}
						if (nCount < colourOperators.Length)
						{
							strOperator = colourOperators[nCount];
						}
						ApplyIconOperator(colourValue.Value, ref nIndex, nTempRangeValue, ref blnTempMatchFound, nCount, strOperator);
						if (blnTempMatchFound == true)
						{
							break;
						}
					}
					if (blnTempMatchFound == false)
					{
						nIndex = colourCount - 1;
					}

				}


				// order -1 reverses the icon list, so the matched index now picks from the other
				// end.
				if (order == -1)
				{
					iconlist.Reverse();
				}

				int nCurColor = 0;
				// Indexes greater than the palette length are pulled back to the last entry.
				if (nIndex > colours.Length)
				{
					nIndex = colours.Length - 1;
				}


				if ((order == -1 && !seperatecolours) || (colourOrder == -1 & seperatecolours))
				{
					// The colour index is mirrored from the end of the icon list: with 5 icons,
					// index 1 becomes 3, and the result never goes below 0.
					nIndex = (iconlist.Count - 1) - (nIndex);
					nIndex = Math.Max(0, nIndex);
				}

				if (nCharPos < iconlist.Count)
				{
					AddChar(iconlist[nCharPos], oSB, ref nCurColor);
					if (nIndex < colours.Length)
					{
						oResult.AddFormat(1, oSB.Length, colours[nIndex]);
					}
				}
			}
			oResult.Value = oSB.ToString();
			oResult.FontName = InCellChartHelper.IconFontName;

			return oResult;
		}

		/// <summary>
		/// Maps icon names, ignoring case, to single letters of the icon font; "none" gives a
		/// space, and any other name is returned lower-cased as its own text.
		/// </summary>
		private static string GetIconCharacter(string strVal)
		{
			switch (strVal.ToLower())
			{
				case "triangle":
					return "A";
				case "rhomb":
					return "B";
				case "circle":
					return "C";
				case "circle20":
					return "D";
				case "circle40":
					return "E";
				case "circle60":
					return "F";
				case "circle80":
					return "G";
				case "circle100":
					return "H";
				case "arrowup":
					return "I";
				case "arrowdown":
					return "J";
				case "square20":
					return "K";
				case "square40":
					return "L";
				case "square60":
					return "M";
				case "square80":
					return "N";
				case "square":
				case "square100":
					return "O";
				case "checkmark":
					return "P";
				case "x":
					return "Q";
				case "asterisks":
					return "R";
				case "none":
					return " ";
				default:
					return strVal.ToLower();
			}
		}

		/// <summary>
		/// Applies the Operator to the correct value, this will be used for Icon Counting
		/// </summary>
		/// <param name="nValue">Current value that is being tested against the operator</param>
		/// <param name="nIndex">Character position of the match to find</param>
		/// <param name="nRHS">Value to count upto using the operator</param>
		/// <param name="blnMatch">Either true or false depending on wheather the match was found</param>
		/// <param name="nCount">Current character position in the </param>
		/// <param name="strOperator">Operator to match against</param>
		private static void ApplyIconOperator(double value, ref int nIndex, double nRHS, ref bool blnMatch, int nCount, string strOperator)
		{
			// An operator not listed here never matches; on no match nIndex and blnMatch keep
			// their previous values.
			switch (strOperator)
			{
				case "<=":
					if (value <= nRHS)
					{
						nIndex = nCount;
						blnMatch = true;
					}
					break;
				case "<>":
					if (value != nRHS)
					{
						nIndex = nCount;
						blnMatch = true;
					}
					break;
				case "<":
					if (value < nRHS)
					{
						nIndex = nCount;
						blnMatch = true;
					}
					break;
				case ">":
					if (value > nRHS)
					{
						nIndex = nCount;
						blnMatch = true;
					}
					break;
				case ">=":
					if (value >= nRHS)
					{
						nIndex = nCount;
						blnMatch = true;
					}
					break;
				case "=":
					if (value == nRHS)
					{
						nIndex = nCount;
						blnMatch = true;
					}
					break;
			}
		}
		#endregion

		#region Line Methods
		/// <summary>
		/// Takes a value and returns an array with a heigh of nLength in which each section
		/// has been given a percentage of the required height to complete a step.
		/// </summary>
		/// <param name="vals">Array of values</param>
		/// <returns></returns>
		private static double?[] ApplyScale(double?[] vals, int nScale)
		{
			if (vals == null) return null;

			// Output length is n + (n - 1)(s - 1), with s - 1 interpolated entries after each
			// original: 0 and 10 at scale 5 become 0, 2, 4, 6, 8, 10. A null start gives a run of
			// nulls, and a null next value repeats the start. Expects at least one value.
			double?[] rettmp = new double?[vals.Length + ((vals.Length - 1) * (nScale - 1))];

			int nIndex = 0;
			for (int i = 0; i < vals.Length - 1; i++)
			{
				double? val = vals[i];
				double? nextval = null;
				double stepval = 0;
				int step = nScale;
				if (i + 1 < vals.Length)
				{
					nextval = vals[i + 1];
				}

				if (val != null && nextval != null)
				{
					stepval = (nextval.Value - val.Value) / step;
				}
				for (int j = 0; j < step; j++)
				{
					if (val != null)
						rettmp[nIndex++] = val + (stepval * j);
					else
						rettmp[nIndex++] = null;
				}
			}
			//Add Last value.
			rettmp[rettmp.Length - 1] = vals[vals.Length - 1];

			return rettmp;
		}

		/// <summary>
		/// Retrieve the Next available value in the collection for Interpolation
		/// </summary>
		/// <param name="vals">Value collection to iterate overe</param>
		/// <param name="nPos">Starting position at which to start checking for the closest available value</param>
		/// <param name="nSteps">Closest number of indexs to the next available value</param>
		/// <returns>Returns the Next available value</returns>
		private static double? GetNextAvailableValue(double?[] vals, int nPos, out int nSteps)
		{
			// nSteps is the distance from the last known value, which sits just before nPos: a
			// value found at nPos gives 1, and each null passed adds 1.
			nSteps = 1;
			while (nPos < vals.Length)
			{
				if (vals[nPos] != null)
				{
					return vals[nPos];
				}
				nPos++;
				nSteps++;
			}
			return null;
		}

		/// <summary>
		/// Check null values and apply configurable proccessing
		/// </summary>
		/// <param name="vals">Values set to process</param>
		/// <param name="missingValueHandling">Method to find missing values</param>
		/// <returns></returns>
		private static double?[] ApplyMissingValues(double?[] vals, InCellMissingValueType missingValueHandling)
		{
			double? nLastVal = null;
			// Interpolation fills one gap entry at a time from the latest value: 4, null, null, 10
			// gives 4 + 6/3 = 6, then 6 + 4/2 = 8. Leading and trailing nulls stay null. The array
			// is changed in place and returned.
			for (int i = 0; i < vals.Length; i++)
			{
				if (vals[i] == null)
				{
					switch (missingValueHandling)
					{
						case InCellMissingValueType.NoPlot:
							break;
						case InCellMissingValueType.ReplaceZero:
							vals[i] = 0;
							break;
						case InCellMissingValueType.Interpolate:
							if (nLastVal != null)
							{
								int nSteps;
								double? nVal = GetNextAvailableValue(vals, i, out nSteps);
								if (nVal != null)
								{
									vals[i] = nLastVal + (nVal - nLastVal) / nSteps;
									nLastVal = vals[i];
								}
							}
							break;
					}
				}
				else
				{
					nLastVal = vals[i].Value;
				}
			}

			return vals;
		}

		#endregion

		/// <summary>
		/// Bar labels are measured from the sum of each argument's values.
		/// </summary>
		public static void CalculateSharedState(MicroBarArguments args, InCellBarLabelType DataLabelAlign, bool isExcel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool[] dataLabelsBold, CultureInfo currentCulture)
		{

			args.SharedState = GetSharedState<MicroBarArgument>(
				args,
				DataLabelAlign,
				isExcel,
				dataLabelNumberFormat,
				dataLabelFontName,
				dataLabelFontSize,
				dataLabelsBold,
				currentCulture,
				getTotalValue: (arg) => InCellChartHelper.Sum(arg.Values));
		}

		/// <summary>
		/// Lollipop labels are measured from the single value with two extra spaces; with the
		/// separating space that makes three, the same padding AddLabel gives lollipop labels.
		/// </summary>
		public static void CalculateSharedState(MicroLolliplotArguments args, InCellBarLabelType DataLabelAlign, bool isExcel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool[] dataLabelsBold, CultureInfo currentCulture)
		{

			args.SharedState = GetSharedState<MicroLolliplotArgument>(
				args,
				DataLabelAlign,
				isExcel,
				dataLabelNumberFormat,
				dataLabelFontName,
				dataLabelFontSize,
				dataLabelsBold,
				currentCulture,
				getTotalValue: (arg) => arg.Value,
				additionalSpace: "  ");
		}

		/// <summary>
		/// The waterfall state is created as SharedWaterfallStateResults first, so GetSharedState
		/// fills that same instance; labels are measured from values[1], negated for expenses. A
		/// backward scan then stores, for the steps that sit inside a subtotal run, that subtotal's
		/// start value. GenerateWaterfall draws grey connectors at that value for those indices.
		/// </summary>
		public static void CalculateSharedState(MicroWaterfallArguments args, InCellBarLabelType DataLabelAlign, bool isExcel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool[] dataLabelsBold, CultureInfo currentCulture)
		{
			SharedWaterfallStateResults existingState = new SharedWaterfallStateResults();
			args.SharedState = existingState;

			GetSharedState<MicroWaterfallArgument>(
				args,
				DataLabelAlign,
				isExcel,
				dataLabelNumberFormat,
				dataLabelFontName,
				dataLabelFontSize,
				dataLabelsBold,
				currentCulture,
				getTotalValue: (arg) => arg.Values[1],
				convertTotalToDisplayValue: (arg, val) => arg.PointType.HasFlag(BusinessChart.PointTypes.Expense) ? -val : val,
				existingState: existingState);

			existingState.SubTotalDeltas = new Dictionary<int, double>();

			bool inSubtotal = false;
			double? reverseDelta = null;
			List<int> indicesToFix = new List<int>();

			// Walking backwards: a Subtotal opens a run and keeps its start value. Earlier
			// non-Total steps whose start differs are collected. The run closes at a Total or at a
			// step starting at that value, and the collected indices get the delta only if the
			// closing step has at least two values.
			for (int i = args.Count - 1; i >= 0; i--)
			{
				MicroWaterfallArgument item = args[i];

				if (inSubtotal)
				{
					if ((!item.PointType.HasFlag(BusinessChart.PointTypes.Total) && item.Values[0] != reverseDelta))
					{
						indicesToFix.Add(i);
					}
					else
					{
						inSubtotal = false;
						if (item.Values.Length > 1 && reverseDelta != null)
						{
							foreach (int index in indicesToFix)
							{
								existingState.SubTotalDeltas.Add(index, reverseDelta.Value);
							}
						}
						indicesToFix.Clear();
					}

				}
				else if (item.PointType.HasFlag(BusinessChart.PointTypes.Subtotal))
				{
					inSubtotal = true;
					reverseDelta = item.Values[0];
				}
			}
		}

		/// <summary>
		/// Generic form that measures the sum of each row.
		/// </summary>
		public static SharedStateResults CalculateSharedState(double?[][] values, InCellBarLabelType DataLabelAlign, bool isExcel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool[] dataLabelsBold, CultureInfo currentCulture)
		{
			return GetSharedState<double?[]>(
				values,
				DataLabelAlign,
				isExcel,
				dataLabelNumberFormat,
				dataLabelFontName,
				dataLabelFontSize,
				dataLabelsBold,
				currentCulture,
				getTotalValue: (vals) => InCellChartHelper.Sum(vals));
		}

		/// <summary>
		/// Generic form that measures single values, with optional extra spacing added to each
		/// measured label.
		/// </summary>
		public static SharedStateResults CalculateSharedState(double?[] values, InCellBarLabelType DataLabelAlign, bool isExcel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool[] dataLabelsBold, CultureInfo currentCulture, string additionalSpace = "")
		{
			return GetSharedState<double?>(
				values,
				DataLabelAlign,
				isExcel,
				dataLabelNumberFormat,
				dataLabelFontName,
				dataLabelFontSize,
				dataLabelsBold,
				currentCulture,
				getTotalValue: (val) => val,
				additionalSpace: additionalSpace);
		}

		/// <summary>
		/// Measures every label once and works out the padding that lines up left-side labels
		/// across the series. Returns null for an empty list, and a font size of 0 or less becomes
		/// 10. Widths are measured at 96 dpi for the formatted total plus one space and
		/// additionalSpace. Bold is ignored when isExcel is set and for TheSansFontStart fonts.
		/// </summary>
		private static SharedStateResults GetSharedState<T>(IList<T> args, InCellBarLabelType DataLabelAlign, bool isExcel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool[] dataLabelsBold, CultureInfo currentCulture, Func<T, double?> getTotalValue, Func<T, double?, double?> convertTotalToDisplayValue = null, string additionalSpace = "", SharedStateResults existingState = null)
		{
			if (args.Count == 0)
				return null;

			if (dataLabelFontSize <= 0)
				dataLabelFontSize = 10;

			var state = existingState == null ? new SharedStateResults() : existingState;
			state.LabelWidth = new float[args.Count];

			if (dataLabelsBold != null && dataLabelsBold.Length > 0)
			{
				state.DataLabelBold = new bool[args.Count];
			}

				for (int i = 0; i < args.Count; i++)
				{
					var arg = args[i];

					if (dataLabelsBold != null && dataLabelsBold.Length > 0)
						state.DataLabelBold[i] = dataLabelsBold.GetArrayArgumentAtIndex(i);

					var val = getTotalValue(arg);
					if (val != null)
					{
						if (convertTotalToDisplayValue != null)
						{
							val = convertTotalToDisplayValue(arg, val);
						}

						string strNumberOutput = FormatNumber(val, dataLabelNumberFormat, currentCulture);
						float nDataLabelLength = 0;

						bool isBold = state.DataLabelBold != null && state.DataLabelBold[i];
						if (isExcel || dataLabelFontName.StartsWith(TheSansFontStart, StringComparison.InvariantCultureIgnoreCase))
							isBold = false;

						nDataLabelLength = InCellChartImageRenderer.MeasureStringPrecise(strNumberOutput + " " + additionalSpace, dataLabelFontName, dataLabelFontSize, 96, isBold, false).Width;

						state.LabelWidth[i] = nDataLabelLength;
					}
					else
					{
						state.LabelWidth[i] = 0;
					}
				}

			// LeftPadding becomes the widest label that sits on the left: every label for Left,
			// but only negative totals for Outside. Each cell's LabelLeftPadding is LeftPadding
			// minus its own left label width. Example: Left widths 30, 50 and 20 give LeftPadding
			// 50 and paddings 20, 0 and 30.
			if (DataLabelAlign == InCellBarLabelType.Left || DataLabelAlign == InCellBarLabelType.Outside)
			{
				var leftPaddings = args.Select((arg, idx) =>
				{
					var val = getTotalValue(arg);

					float LabelWidth = state.LabelWidth[idx];
					if (DataLabelAlign == InCellBarLabelType.Left || (val != null && val < 0))
					{
						state.LeftPadding = Math.Max(state.LeftPadding, LabelWidth);
					}
					else
					{
						LabelWidth = 0;
					}

					return (val, LabelWidth);
				}).ToArray();

				// The Select lambda raises LeftPadding as a side effect, so LeftPadding is final
				// here only because ToArray has already run it for every argument.
				if (DataLabelAlign != InCellBarLabelType.Outside || state.HasLeftPadding)
				{
					state.LabelLeftPadding = new float[args.Count];

					for (int i = 0; i < args.Count; i++)
					{

						var nLCount = 0F;

						if (DataLabelAlign == InCellBarLabelType.Left)
						{
							nLCount = state.LeftPadding - leftPaddings[i].LabelWidth;
						}
						else if (DataLabelAlign == InCellBarLabelType.Outside)
						{
							nLCount = state.LeftPadding - ((leftPaddings[i].val ?? 0) < 0 ? leftPaddings[i].LabelWidth : 0);
						}
						if (nLCount > 0)
						{
							state.LabelLeftPadding[i] = nLCount;
						}
					}
				}
			}

			return state;
		}

		/// <summary>
		/// Turns qualitative boundaries into stacked band widths and shifts every marker by the
		/// first boundary. Example: 0, 50, 75, 100 gives bands of 50, 25 and 25 from 0. A negative
		/// revrng reverses the colours across the bands. A null value returns an empty collection.
		/// </summary>
		public static InCellFormatterCollection GenerateBullet(double? val, int colourPerformance, double[] qualRange, int[] colours, InCellBulletType bulletGraphType, int width, int colourReference, double refVal, int colourProjection, double projVal, int colourReference2, double ref2, double revrng, CultureInfo currentCulture)
		{
			if (qualRange == null)
			{
				qualRange = new double[1];
			}

			double nRangeMin = qualRange[0];

			double?[] vals = new double?[qualRange.Length - 1];
			int nPos = 0;
			int nCountPos = 0;
			double nCurPos = nRangeMin;

			foreach (double num in qualRange)
			{
				if (nCountPos > 0)
				{
					vals[nPos++] = num - nCurPos;
					nCurPos = num;
				}
				nCountPos++;
			}

			if (revrng < 0)
			{
				int[] newColours = new int[qualRange.Length - 1];
				for (int i = 0; i < newColours.Length; i++)
				{
					int nColPos = newColours.Length - i - 1;
					if (nColPos < colours.Length)
						newColours[i] = colours[nColPos];
				}
				colours = newColours;
			}

			if (val == null)
				return new InCellFormatterCollection();
			// Bands are stacked with no labels; the value, projection and references are passed
			// relative to the first boundary.
			return GenerateBulletBar(vals, true, width, colours, InCellBarLabelType.None, -1, "", "", 0, false, null, null, val - nRangeMin, colourPerformance, projVal - nRangeMin, colourProjection, refVal - nRangeMin, colourReference, ref2 - nRangeMin, colourReference2, bulletGraphType, currentCulture);
		}

		/// <summary>
		/// Plain bar: the shared engine with no bullet markers.
		/// </summary>
		public static InCellFormatterCollection GenerateBar(double?[] argvals, bool IsStacked, int length, int[] colors, InCellBarLabelType dataLabelAlignment, int colourDataLabel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool showZeroBars, double? localMinValue, double? localMaxValue, CultureInfo currentCulture, int index = 0, SharedStateResults state = null, InCellInLineAxisType inlineAxisType = InCellInLineAxisType.None)
		{
			return GenerateBulletBar(argvals, IsStacked, length, colors, dataLabelAlignment, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, showZeroBars, localMinValue, localMaxValue, null, -1, null, -1, null, -1, null, -1, InCellBulletType.Bar, currentCulture, index, state, inlineAxisType);
		}
	}
}
