/*
 * Maps chart positions to character codes, and builds the matching glyph outlines as text glyph
 * records (StartChar … EndChar), so that a chart can be drawn by putting characters of a special
 * font into a cell. Each chart kind has up to three parts. A Get…UnicodeValue method clamps its
 * inputs and packs position, width and flags into a base offset plus strides. A private
 * Get…Splines method builds rectangles, polygons or pie arcs in font units. A public Get…Glyph
 * method asks the splines method for both the outline and the code, and wraps them in a record.
 * The class is static and holds only constants. Statistics helpers at the end work on nullable
 * arrays and skip nulls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
namespace TalmeVio.Model
{
    /// <summary>
    /// Helper class for converting some data groups into text values that are formatted for in InCell charts.
    /// </summary>
    public static class InCellChartHelper
    {
        #region Columns

        /// <summary>
        /// Base for column codes. GetColumnUnicodeValue adds Value*100 + Units, and because the
        /// clamping keeps Value + Units ≤ 38 the highest code it can return is 63701 (Value 37,
        /// Units 1).
        /// </summary>
        private const int UnicodeOffsetColumn = 60000;
        /// <summary>
        /// Base for column reference-line codes. GetColumnRefUnicodeValue adds a Value clamped to
        /// 0..38, giving 59000..59038.
        /// </summary>
        private const int UnicodeOffsetColumnRef = 59000;

        /// <summary>
        /// For formatting columns.
        /// Returns the font name that can be used for formatting the text as Column charts (using a font file).
        /// </summary>
        public static string PPTSpaceFontName { get { return "TalmeVio InCell PPTSpace"; } }

        ///<summary>
        ///For formatting columns.
        ///Returns the font name for PPT spaces that are greater than 127.
        ///</summary>
        public static string PPTSpace2FontName { get { return "TalmeVio InCell PPTSpace2"; } }

        /// <summary>
        /// For formatting Icons.
        /// Returns the font name that can be used for formatting the text as Icon charts (using a font file).
        /// </summary>
        public static string IconFontName { get { return "TalmeVio InCell Icons"; } }

        /// <summary>
        /// For formatting columns.
        /// Returns the font name that can be used for formatting the text as Columns (using a font file).
        /// </summary>
        public static string ColumnFontName { get { return "TalmeVio InCell Columns"; } }

        /// <summary>
        /// For formatting columns.
        /// The maximum column size in for a single column. If the input is more than this, it should be set to this size.
        /// </summary>
        public static int MaxColumnValue { get { return 38; } }

        /// <summary>
        /// For formatting columns.
        /// The minimum column size in for a single column. If the input is less than this, it should be set to this size.
        /// </summary>
        public static int MinColumnValue { get { return 0; } }

        /// <summary>
        /// Vertical step in font units for one value unit. Column, line, horizon, line-background
        /// and line-marker geometry all multiply by it, so 32 steps span 2048 units.
        /// </summary>
        private const int ColumnHeight = 64;
        /// <summary>
        /// Width in font units of the column rectangle body. GetColumnSplines adds 10 units of
        /// padding to it.
        /// </summary>
        public const int ColumnWidth = 320;
        /// <summary>
        /// Width of the reference-line rectangle behind columns, wider than a column body.
        /// GetColumnRefSplines pads it by 10 as well.
        /// </summary>
        private const int ColumnRefWidth = 550;
        /// <summary>
        /// Base for connector codes. GetConnectorUnicodeValue adds 1300 to it for axis connectors.
        /// </summary>
        private const int UnicodeOffsetConnector = 48790;
        /// <summary>
        /// For formatting columns.
        /// Returns the character code that can be added to the cell value to show a single piece of column.
        /// </summary>
        /// <param name="Value">The value of the column to show, between 1 and 38. If this is set to 0, no column will be shown.</param>
        /// <param name="Units">Extend the column to a width of this many units (up to 38 wide). Use 0 for the default size.</param>
        /// <returns>The unicode value to append to the column size.</returns>
        public static int GetColumnUnicodeValue(int Value, int Units)
        {
            // Validate the input
            Value = Math.Min(Value, MaxColumnValue);
            // Negative input becomes 0, so Value ends up in 0..38 before Units is checked.
            Value = Math.Max(Value, 0);
            // Trims the width so the column never passes the top. For example, Value 36 with Units
            // 5 leaves Units 2. Negative Units are not raised.
            if (Value + Units > MaxColumnValue)
                Units = MaxColumnValue - Value;

            // A full-height column with no width would get code 63800. Instead it is re-expressed
            // as a base of 37 plus one unit, so both forms land on 63701.
            if (Units <= 0 && Value == MaxColumnValue)
            {
                Value = MaxColumnValue - 1;
                Units = 1;
            }
            // Units below 100 keeps each Value's slot separate. For example, Value 5 and Units 3
            // give 60000 + 500 + 3 = 60503.
            return UnicodeOffsetColumn + (Value * 100) + Units;
        }

        /// <summary>
        /// For formatting columns.
        /// Returns the character code that can be added to the cell value preceding the Column values to show the Column reference line.
        /// </summary>
        public static int GetColumnRefUnicodeValue(int Value)
        {
            // Clamps to 0..38 the same way the column method does, but with no Units to trim.
            if (Value > InCellChartHelper.MaxColumnValue) Value = InCellChartHelper.MaxColumnValue;
            if (Value < 0) Value = 0;
            return UnicodeOffsetColumnRef + Value;
        }

        /// <summary>
        /// Builds the outline for one column piece. The rectangle starts at the value's height and
        /// extends Units steps upward. The code is returned through the out parameter, so the glyph
        /// and the cell text use the same number. Value and Units go into the geometry as passed;
        /// only the copy inside GetColumnUnicodeValue is clamped.
        /// </summary>
        private static string[] GetColumnSplines(int Value, int Units, out int Code)
        {
            int X = -5;
            // The base sits at -470, and each value step raises it by 64. For example, Value 5
            // gives -470 + 320 = -150.
            int Y = -470 + Value * ColumnHeight;
            Code = GetColumnUnicodeValue(Value, Units);
            // Pads by 5 units on each side and adds 20 to the height, so adjacent pieces overlap
            // slightly instead of leaving seams.
            return GetSplineRectangle(X, Y, ColumnWidth + 10, (ColumnHeight * Units) + 20).ToArray();
        }

        /// <summary>
        /// Outline for the reference line: a single step-high bar 560 units wide. Its base is 20
        /// units lower than a column piece of the same Value.
        /// </summary>
        private static string[] GetColumnRefSplines(int Value, out int Code)
        {
            int X = -5;
            // Value 10 gives Y = -490 + 640 = 150, and the bar spans 150..214.
            int Y = -490 + Value * ColumnHeight;
            Code = GetColumnRefUnicodeValue(Value);
            return GetSplineRectangle(X, Y, ColumnRefWidth + 10, ColumnHeight).ToArray();
        }

        /// <summary>
        /// Emits one glyph record. Width 0 gives the glyph no advance, so characters placed in
        /// sequence draw on top of each other, and only the outline coordinates decide where each
        /// piece appears. This record uses Flags W, while column pieces use HW.
        /// </summary>
        public static string GetColumnRefGlyph(int Value)
        {
            int Code;
            // Each spline string is one line of the SplineSet block, so the points are joined with
            // newlines.
            string Splines = String.Join("\n", GetColumnRefSplines(Value, out Code));
            StringBuilder builder = new StringBuilder();
            // The glyph name is "uni" followed by the code in decimal, not hex, and the same
            // number is repeated in the Encoding line.
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");
            return builder.ToString();
        }

        /// <summary>
        /// Same record layout as GetColumnRefGlyph, built from GetColumnSplines and marked with
        /// Flags HW.
        /// </summary>
        public static string GetColumnGlyph(int Value, int Units)
        {
            int Code;
            string Splines = String.Join("\n", GetColumnSplines(Value, Units, out Code));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");
            return builder.ToString();
        }
        #endregion

        #region Lines

        /// <summary>
        /// Line, horizon, background and marker code methods each declare their own local offset
        /// constant. The value in the formula is the local one: GetHorizonUnicodeValue uses 60200,
        /// not the 58840 held in UnicodeOffsetHorizon.
        /// </summary>
        private const int UnicodeOffsetLine = 60200;
        private const int UnicodeOffsetLineMarker = 58790;
        private const int UnicodeOffsetLineBackground = 58840;
        private const int UnicodeOffsetHorizon = 58840;
        public const int LineWidth = 550;
        private const int LineMarkerRadius = 150;
        private const int FontStartX = 0;
        private const int FontHeight = 1036;
        public const int FontWidth = 569;
        /// <summary>
        /// Y of the line baseline. A value v sits at FontStartY + v*64, so MaxLineValue 32 reaches
        /// 1568.
        /// </summary>
        private const int FontStartY = -480;
        /// <summary>
        /// GetLineSplines declares a local LineHeight of 100 plus a slope term, and that local
        /// hides this constant inside the method.
        /// </summary>
        private const int LineHeight = 100;
        private const int LineValueHeight = 64;

        /// <summary>
        /// For formatting Lines.
        /// Returns the font name that can be used for formatting the text as Line charts (using a font file).
        /// </summary>
        public static string LineFontName { get { return "TalmeVio InCell SparkLines"; } }

        /// <summary>
        /// For formatting Lines.
        /// Returns the font name that can be used for formatting the text as Horizons (using a font file).
        /// </summary>
        public static string HorizonFontName { get { return "TalmeVio InCell Horizon"; } }

        /// <summary>
        /// For formatting lines.
        /// The maximum value to pass to the GetLineValueUnicodeValue method. Ensures that we don't draw our value too low in the row.
        /// </summary>
        public static int MaxLineValue { get { return 32; } }

        /// <summary>
        /// Record for a line-chart background block. The outline comes from
        /// GetLineBackgroundSplines and the code from GetLineBackgroundUnicodeValue.
        /// </summary>
        public static string GetLineBackgroundGlyph(int Value, int Units)
        {
            int Code;
            string Splines = String.Join("\n", GetLineBackgroundSplines(Value, Units, out Code));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");
            return builder.ToString();
        }

        /// <summary>
        /// Places a line marker by referencing another glyph rather than drawing splines. The
        /// marker is shifted up 64 units per value, less LineMarkerRadius, so its reference point
        /// sits 150 units below the value line. For example, Value 10 gives Y = 490.
        /// </summary>
        public static string GetLineMarkerGlyph(int Value)
        {
            int Y = (InCellChartHelper.ColumnHeight * Value) - LineMarkerRadius;
            int Code = InCellChartHelper.GetLineMarkerUnicodeValue(Value);
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            // The six numbers after the flag form an affine transform: identity scale, no
            // horizontal shift, and a vertical shift of Y.
            builder.AppendLine("Refer: 0 46 N 1 0 0 1 0 " + Y.ToString() + " 2");
            builder.AppendLine("EndChar");
            return builder.ToString();
        }

        /// <summary>
        /// Record for one line segment between two values. With blnFilled the outline is the area
        /// under the segment; otherwise it is a band along it.
        /// </summary>
        public static string GetLineGlyph(int StartValue, int EndValue, bool blnFilled)
        {
            int Code;
            string Splines = String.Join("\n", GetLineSplines(StartValue, EndValue, blnFilled, out Code));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");
            return builder.ToString();
        }

        /// <summary>
        /// Record for one horizon segment: an area between a base and the segment, with the base at
        /// the top instead of the bottom when blnFlipped is set.
        /// </summary>
        public static string GetHorizonGlyph(int StartValue, int EndValue, bool blnFlipped)
        {
            int Code;
            string Splines = String.Join("\n", GetHorizonSplines(StartValue, EndValue, blnFlipped, out Code));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");
            return builder.ToString();
        }

        /// <summary>
        /// Record for a half-width horizon piece used where a horizon meets the midpoint of a cell.
        /// </summary>
        public static string GetHorizonMidPointGlyph(int Value, bool blnLHS, bool blnFlipped)
        {
            int Code;
            string Splines = String.Join("\n", GetHorizonMidPointSplines(Value, blnLHS, blnFlipped, out Code));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");
            return builder.ToString();
        }

        /// <summary>
        /// Background block for the line area. It starts 20 units left of X = 275 and is 580 wide,
        /// and its height is Units steps plus DotYValue (36). For example, Value 2 and Units 3 give
        /// a block from Y -352 up to -124.
        /// </summary>
        private static string[] GetLineBackgroundSplines(int Value, int Units, out int Code)
        {
            int X = 275;
            int Y = FontStartY + Value * ColumnHeight;
            Code = GetLineBackgroundUnicodeValue(Value, Units);
            return GetSplineRectangle(X - 20, Y, LineWidth + 30, (ColumnHeight * Units) + DotYValue).ToArray();
        }

        /// <summary>
        /// Builds the polygon for a line segment across LineWidth (550) from StartValue at the left
        /// edge to EndValue at the right edge.
        /// </summary>
        private static string[] GetLineSplines(int StartValue, int EndValue, bool blnFilled, out int nCode)
        {
            int StartY = FontStartY + StartValue * ColumnHeight;
            int EndY = FontStartY + EndValue * ColumnHeight;
            // Steeper segments get a thicker band, so slanted lines do not look thinner than flat
            // ones. For example, 0→30 gives |−480 − 1440| / 30 = 64, and a flat segment gives 0.
            int Delta = blnFilled ? 0 : Math.Abs(StartY - EndY) / 30;
            // Band height for unfilled lines: 100 plus the slope thickening, so the 0→30 example
            // above gives 164.
            int LineHeight = 100 + Delta;

            nCode = GetLineUnicodeValue(StartValue, EndValue, blnFilled);
            // The filled shape runs from the baseline up to StartY on the left, across to EndY,
            // and back down on the right. The 20/30 unit overhang closes the gaps between
            // neighbouring segments.
            if (blnFilled)
            {
                int LOffset = -20;
                int ROffset = 30;
                // At full height on both ends the overhang is reduced to 5/20.
                if (StartValue == InCellChartHelper.MaxLineValue && EndValue == InCellChartHelper.MaxLineValue)
                {
                    LOffset = -5;
                    ROffset = 20;
                }
                return GetSplinePolygon(
                    new Point(LOffset, FontStartY), new Point(LOffset, StartY),
                    new Point(LineWidth + ROffset, EndY), new Point(LineWidth + ROffset, FontStartY)
                    ).ToArray();
            }
            else if (StartY < EndY)
            {
                // Rising segment: a six-point band whose extra corner points at x = −5 and x = 555
                // square off the ends, so that consecutive segments join.
                return GetSplinePolygon(
                    new Point(0, StartY - Delta), new Point(-5, StartY - Delta), new Point(-5, StartY + LineHeight),
                    new Point(LineWidth, EndY + LineHeight), new Point(LineWidth + 5, EndY + LineHeight), new Point(LineWidth + 5, EndY - Delta)
                    ).ToArray();
            }
            else
            {
                // Falling or flat segment: the same band with the corner points mirrored to suit
                // the opposite slope. Equal values also take this branch.
                return GetSplinePolygon(
                    new Point(-5, StartY - Delta), new Point(-5, StartY + LineHeight), new Point(0, StartY + LineHeight),
                    new Point(LineWidth + 5, EndY + LineHeight), new Point(LineWidth + 5, EndY - Delta), new Point(LineWidth, EndY - Delta)
                    ).ToArray();
            }
        }

        /// <summary>
        /// Horizon polygon: like the filled line, but the base can be either the baseline or the
        /// top line.
        /// </summary>
        private static string[] GetHorizonSplines(int StartValue, int EndValue, bool blnFlipped, out int nCode)
        {
            nCode = GetHorizonUnicodeValue(StartValue, EndValue, blnFlipped);
            // Unflipped, the base is the line baseline and the edges rise from it by the values.
            int StartY = FontStartY; // Bottom
            int LeftY = FontStartY + StartValue * ColumnHeight;
            int RightY = FontStartY + EndValue * ColumnHeight;
            if (blnFlipped)
            {
                // When flipped, the base moves to the top line (−480 + 32*64 = 1568) and the
                // values are measured downward. For example, StartValue 3 gives LeftY = 1376.
                StartY = FontStartY + InCellChartHelper.MaxLineValue * ColumnHeight;
                LeftY = StartY - StartValue * ColumnHeight;
                RightY = StartY - EndValue * ColumnHeight;
            }
            int LOffset = -20;
            int ROffset = 30;
            // The same narrower overhang as the filled line when both ends are at the maximum.
            if (StartValue == InCellChartHelper.MaxLineValue && EndValue == InCellChartHelper.MaxLineValue)
            {
                LOffset = -5;
                ROffset = 20;
            }
            return GetSplinePolygon(
                new Point(LOffset, StartY), new Point(LOffset, LeftY),
                new Point(LineWidth + ROffset, RightY), new Point(LineWidth + ROffset, StartY)
                ).ToArray();
        }

        /// <summary>
        /// Half of a horizon segment, covering either the left or the right 275 units. The edge at
        /// the cell midpoint is at 0, and the outer edge is at Value.
        /// </summary>
        private static string[] GetHorizonMidPointSplines(int Value, bool blnLHS, bool blnFlipped, out int nCode)
        {
            nCode = GetHorizonMidPointUnicodeValue(Value, blnLHS, blnFlipped);
            // The right half starts at LineWidth / 2 = 275.
            int X = blnLHS ? 0 : LineWidth / 2;
            int StartY = FontStartY; // Bottom
            // The left half puts Value on its left edge and 0 on its right; the right half does
            // the reverse.
            int LeftY = FontStartY + (blnLHS ? Value : 0) * ColumnHeight;
            int RightY = FontStartY + (blnLHS ? 0 : Value) * ColumnHeight;
            if (blnFlipped)
            {
                StartY = FontStartY + InCellChartHelper.MaxLineValue * ColumnHeight;
                LeftY = StartY - (blnLHS ? Value : 0) * ColumnHeight;
                RightY = StartY - (blnLHS ? 0 : Value) * ColumnHeight;
            }
            int LOffset = -20;
            int ROffset = 30;
            int Width = LineWidth / 2;
            return GetSplinePolygon(
                new Point(X + LOffset, StartY), new Point(X + LOffset, LeftY),
                new Point(X + Width + ROffset, RightY), new Point(X + Width + ROffset, StartY)
                ).ToArray();
        }

        /// <summary>
        /// Packs a background block into 33 slots per Value (0..32 for Units).
        /// </summary>
        public static int GetLineBackgroundUnicodeValue(int Value, int Units)
        {
            // Same value as the class constant of the same name.
            const int UnicodeOffsetLineBackground = 58840;
            Value = Math.Min(Value, MaxLineValue);
            Value = Math.Max(Value, 0);
            // Keeps Value + Units ≤ 32. For example, Value 10 and Units 5 give 58840 + 330 + 5 =
            // 59175. Negative Units are not raised.
            if (Value + Units > MaxLineValue)
                Units = MaxLineValue - Value;

            return UnicodeOffsetLineBackground + (Value * (MaxLineValue + 1)) + Units;
        }

        /// <summary>
        /// Four codes per Value, one for each combination of left/right and flipped.
        /// </summary>
        public static int GetHorizonMidPointUnicodeValue(int Value, bool blnLHS, bool blnFlipped)
        {
            const int UnicodeOffsetHorizon = 58840;
            Value = Math.Min(Value, MaxLineValue);
            Value = Math.Max(0, Value);
            // Left adds 1 and flipped adds 2, so Value 32, left and flipped gives 58840 + 128 + 3
            // = 58971.
            int lhs = blnLHS ? 1 : 0;
            int flip = blnFlipped ? 2 : 0;
            return UnicodeOffsetHorizon + Value * 4 + lhs + flip;
        }

        public static int GetHorizonUnicodeValue(int StartValue, int EndValue, bool blnFlipped)
        {
            // This local value, not the class field UnicodeOffsetHorizon, sets the base.
            const int UnicodeOffsetHorizon = 60200;
            StartValue = Math.Min(StartValue, MaxLineValue);
            EndValue = Math.Min(EndValue, MaxLineValue);
            StartValue = Math.Max(0, StartValue);
            EndValue = Math.Max(0, EndValue);
            int flip = blnFlipped ? 1 : 0;
            // EndValue*2 + flip is at most 65, so it stays inside the 100 reserved per StartValue.
            // For example, (3, 10, flipped) gives 60200 + 300 + 20 + 1 = 60521. The formula and
            // base match GetLineUnicodeValue, so equal arguments give equal codes in both.
            return UnicodeOffsetHorizon + StartValue * 100 + EndValue * 2 + flip;
        }

        /// <summary>
        /// For formatting lines.
        /// Returns the unicode value to use when drawing this value in an InCell Line Chart.
        /// </summary>
        public static int GetLineUnicodeValue(int StartValue, int EndValue, bool blnFilled)
        {
            // Same value as the class constant UnicodeOffsetLine.
            const int UnicodeOffsetLine = 60200;
            StartValue = Math.Min(StartValue, MaxLineValue);
            EndValue = Math.Min(EndValue, MaxLineValue);
            StartValue = Math.Max(0, StartValue);
            EndValue = Math.Max(0, EndValue);
            int filled = blnFilled ? 1 : 0;
            // The filled flag is the low bit. For example, (0, 32, false) gives 60200 + 64 =
            // 60264, and (32, 32, true) gives 63465.
            return UnicodeOffsetLine + StartValue * 100 + EndValue * 2 + filled;
        }

        /// <summary>
        /// For formatting lines.
        /// Returns the unicode value for the marker (the ball that is displayed at the end of a line).
        /// </summary>
        public static int GetLineMarkerUnicodeValue(int Value)
        {
            // Only the upper bound is clamped here: Value 40 gives 58822, while a negative Value
            // falls below the base.
            int UnicodeOffsetLineMarker = 58790;
            Value = Math.Min(Value, MaxLineValue);
            return UnicodeOffsetLineMarker + Value;
        }
        #endregion

        #region Pies

        /// <summary>
        /// The pie code method declares its own local constant with this same value.
        /// </summary>
        private const int UnicodeOffsetPie = 58840;

        /// <summary>
        /// For formatting Pies.
        /// Returns the font name that can be used for formatting the text as Pie charts (using a font file).
        /// </summary>
        public static string PieFontName { get { return "TalmeVio InCell Pie"; } }
        /// <summary>
        /// PieSegment degrees times MaxPieValue segments gives 5 × 72 = 360, so the segment indices
        /// cover the whole circle.
        /// </summary>
        public const int PieExplodeLength = 100;
        public const int PieRadius = 920;
        public const int PieSegment = 5;
        public const int MaxPieValue = 72;

        /// <summary>
        /// For the Pie chart.
        /// Returns the unicode to use to draw a segment of a Pie chart.
        /// </summary>
        /// <param name="Start">Start value, from 0 to MaxPieValue - 2 (70)</param>
        /// <param name="End">End value, from Start + 1 to MaxPieValue - 1 (71)</param>
        public static int GetPieUnicodeValue(int Start, int End)
        {
            // Local constant that sets the pie base, with the same value as the class field.
            const int UnicodeOffsetPie = 58840;
            Start = Math.Min(Start, MaxPieValue - 1);
            End = Math.Min(End, MaxPieValue - 1);
            // A zero-length slice is widened to one segment. When Start is already at 71, End
            // cannot move.
            if (Start == End) End = Math.Min(Start + 1, MaxPieValue - 1);
            // In that case Start steps back instead, so (71, 71) becomes (70, 71) and gives 58840
            // + 5040 + 71 = 63951.
            if (Start == End) Start--;
            // Each Start owns 72 slots indexed by End. For example, (10, 20) gives 58840 + 720 +
            // 20 = 59580.
            return UnicodeOffsetPie + (Math.Min(Start, MaxPieValue) * MaxPieValue + Math.Min(End, MaxPieValue - 1));
        }

        /// <summary>
        /// Builds one pie slice as a single closed contour. It starts at the centre, draws a line
        /// out to the rim, adds two curve pieces per 5° segment, and closes back to the centre.
        /// </summary>
        private static string[] GetPieSplines(int Start, int End, out int nCode)
        {
            nCode = GetPieUnicodeValue(Start, End);

            // Centre of the pie in font units. PieRadius 920 around it sets the outline size.
            const int CircleCenterX = 1062;
            const int CircleCenterY = 590;

            // Angles are in degrees, with 90 pointing straight up. Each index moves 5° clockwise,
            // so Start 18 begins at 0°, the right-hand side.
            int StartAngle = 90 - Start * 5;
            List<string> Splines = new List<string>();
            for (int i = Start; i <= End; i++)
            {
                // Each arc ends 6° past its start while the next arc begins only 5° later, so the
                // contour ends 1° beyond the nominal edge, at 90 − (End+1)*5 − 1. For example, End
                // 17 ends at −1°.
                Splines.AddRange(GetSplineArc(PieRadius, StartAngle, StartAngle - PieSegment - 1, CircleCenterX, CircleCenterY, i == Start, i == End));
                StartAngle -= PieSegment;
            }
            return Splines.ToArray();
        }

        /// <summary>
        /// For the Pie Chart.
        /// Returns a glyph to represent the Pie chart in the CBG file.
        /// </summary>
        /// <param name="Start">The first segment of the slice.</param>
        /// <param name="End">The last segment of the slice.</param>
        /// <returns>The glyph to add to the CBG file.</returns>
        public static string GetPieGlyph(int Start, int End)
        {
            int Code;
            string Splines = String.Join("\n", GetPieSplines(Start, End, out Code));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");
            return builder.ToString();
        }

        #endregion

        #region Axis

        /// <summary>
        /// For formatting Axis.
        /// Returns the font name that can be used for formatting the text as Axis charts (using a font file).
        /// </summary>
        public static string AxisFontName { get { return "TalmeVio InCell Axis"; } }

        /// <summary>
        /// Horizontal spacing between axis label characters. Position nPos is drawn at
        /// AxisNumberStartX + nPos*315.
        /// </summary>
        public const int AxisNumberWidth = 315;
        /// <summary>
        /// Number of label positions per character. The code stride is 2*32 + 1 = 65, one slot per
        /// position and side.
        /// </summary>
        public const int AxisMaxValue = 32;
        public const int AxisLineHeight = 64;
        public const int AxisTickWidth = 64;
        /// <summary>
        /// Tick height. The top tick hangs down from AxisTopY, and the bottom tick rises from
        /// AxisBottomY.
        /// </summary>
        public const int AxisTickHeight = 640;
        public const int AxisTopY = 1736;
        public const int AxisBottomY = -260;
        public const int AxisNumberStartX = -2750;
        /// <summary>
        /// Base for GetVariableSpaceUnicodeValue, which adds its argument without clamping.
        /// </summary>
        private const int UnicodeOffsetAxisSpaces = 57344;
        private const int UnicodeOffsetAxisNumber = 58790;
        private const int UnicodeOffsetAxisLine = 61000;
        private const int UnicodeOffsetAxisTick = 63300;

        /// <summary>
        /// Emits an axis label character as a reference to a glyph for that character, shifted to
        /// its label position. The record holds no splines of its own.
        /// </summary>
        public static string GetAxisNumberGlyph(char cChar, int nPos, bool blnTop)
        {
            // The two sides use fixed Y offsets: −404 for the top and 380 for the bottom.
            int Y = blnTop ? -404 : 380;
            // Position 10 lands at −2750 + 3150 = 400.
            int X = AxisNumberStartX + nPos * AxisNumberWidth;
            int Code = GetAxisNumberUnicodeValue(cChar, nPos, blnTop);
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            string Reference = cChar.ToString();
            // Digits and other characters keep their own character as the reference. The listed
            // symbols map to fixed reference indices instead, and the punctuation marks are also
            // raised 200 and moved right 150.
            switch (cChar)
            {
                case '%':
                    Reference = "11";
                    break;
                case '-':
                    Y += DotPlotCircleWidth;
                    X += LineMarkerRadius;
                    Reference = "16";
                    break;
                case '.':
                    Y += DotPlotCircleWidth;
                    X += LineMarkerRadius;
                    Reference = "10";
                    break;
                case ',':
                    Y += DotPlotCircleWidth;
                    X += LineMarkerRadius;
                    Reference = "12";
                    break;
                case 'k':
                    X += 100;
                    Reference = "14";
                    break;
                case 'm':
                    X += 50;
                    Reference = "15";
                    break;
            }
            // The reference carries the character's numeric value as its second field, and the
            // transform has identity scale with translation X, Y.
            builder.AppendLine("Refer: " + Reference + " " + ((int)cChar) + " S 1 0 0 1 " + X.ToString() + " " + Y.ToString() + " 2");
            builder.AppendLine("EndChar");
            return builder.ToString();
        }

        /// <summary>
        /// Takes the character as an int. Digits map to rows 0..9, the listed symbols to 10..16,
        /// and anything else to 17.
        /// </summary>
        public static int GetAxisNumberUnicodeValue(int nAscii, int nPos, bool blnTop)
        {
            // The digit range '0'..'9' becomes 0..9 by subtracting 48.
            if (nAscii >= 48 && nAscii <= 57)
            {
                nAscii -= 48;   //  0 - 9
            }
            else
            {
                switch (nAscii)
                {
                    case 37:
                        nAscii = 10;
                        break;       //  '%'
                    case 27:
                        nAscii = 11;
                        break;
                    case 44:
                        nAscii = 12;
                        break;       //  ',',
                    case 45:
                        nAscii = 13;
                        break;       //  '-'            
                    case 46:
                        nAscii = 14;
                        break;       //  '.'
                    case 107:
                        nAscii = 15;
                        break;       //  'k'
                    case 109:
                        nAscii = 16;
                        break;       //  'm'
                    default:
                        nAscii = 17;
                        break;
                }
            }
            // Stride 65 per character, two slots per position, and the top side adds 1. For
            // example, '7' at position 3 on top gives 58790 + 455 + 6 + 1 = 59252. The slots of
            // one character stay apart from the next only while nPos ≤ 31.
            return UnicodeOffsetAxisNumber + nAscii * (AxisMaxValue * 2 + 1) + nPos * 2 + (blnTop ? 1 : 0);
        }

        /// <summary>
        /// Two codes per tick position. Here the bottom side adds 1, the reverse of the label
        /// codes, where top adds 1.
        /// </summary>
        public static int GetAxisTickUnicodeValue(int Value, bool blnTop)
        {
            const int UnicodeOffsetAxisTick = 63300;
            Value = Math.Min(Value, MaxBarValue);
            Value = Math.Max(Value, 0);
            // Value is clamped to 0..34 (MaxBarValue), so the codes run from 63300 to 63369.
            return UnicodeOffsetAxisTick + Value * 2 + (!blnTop ? 1 : 0);
        }

        /// <summary>
        /// Axis line pieces use stride 69 (MaxBarValue*2 + 1) per start position, with Units
        /// doubled and the side as the low bit.
        /// </summary>
        public static int GetAxisLineUnicodeValue(int Value, int Units, bool blnTop)
        {
            const int UnicodeOffsetAxisLine = 61000;
            Value = Math.Min(Value, MaxBarValue);
            Value = Math.Max(Value, 0);
            if (Value + Units > MaxBarValue)
                Units = MaxBarValue - Value;
            // For example, Value 4 with Units 10 on top gives 61000 + 276 + 20 = 61296. Units are
            // trimmed to keep Value + Units ≤ 34.
            return UnicodeOffsetAxisLine + Value * (MaxBarValue * 2 + 1) + Units * 2 + (!blnTop ? 1 : 0);
        }

        /// <summary>
        /// Places a 64-wide tick on the bar grid (32 units per position), shifted 45 left so it is
        /// centred on the position.
        /// </summary>
        private static string[] GetAxisTickSplines(int Value, bool blnTop, out int Code)
        {
            int X = Value * BarWidth;
            // The top tick spans 1096..1736, and the bottom tick spans −260..380.
            int Y = blnTop ? AxisTopY - AxisTickHeight : AxisBottomY;
            Code = GetAxisTickUnicodeValue(Value, blnTop);
            return GetSplineRectangle(X - 45, Y, AxisTickWidth, AxisTickHeight).ToArray();
        }

        /// <summary>
        /// Thin horizontal axis line, 64 high (AxisTickHeight / 10), spanning Units bar positions
        /// plus 60 units of overhang.
        /// </summary>
        private static string[] GetAxisLineSplines(int Value, int Units, bool blnTop, out int Code)
        {
            int X = Value * BarWidth;
            int Y = blnTop ? 1586 : AxisBottomY;
            Code = GetAxisLineUnicodeValue(Value, Units, blnTop);
            // The line is lowered by one BarWidth from its Y: the top line sits at 1554..1618 and
            // the bottom at −292..−228.
            return GetSplineRectangle(X - 45, Y - BarWidth, BarWidth * Units + 60, AxisTickHeight / 10).ToArray();
        }

        public static string GetAxisLineGlyph(int Value, int Units, bool blnTop)
        {
            int Code;
            string Splines = String.Join("\n", GetAxisLineSplines(Value, Units, blnTop, out Code));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");
            return builder.ToString();
        }

        public static string GetAxisTickGlyph(int Value, bool blnTop)
        {
            int Code;
            string Splines = String.Join("\n", GetAxisTickSplines(Value, blnTop, out Code));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");
            return builder.ToString();
        }

        #endregion

        #region Compare Chart

        /// <summary>
        /// For formatting Lines.
        /// Returns the font name that can be used for formatting the text as Compare  charts.
        /// </summary>
        public static string CompareChartFontName { get { return "TalmeVio Incell Compare CHart"; } }
        /// <summary>
        /// Height of the thin compare bar; thick bars use BarHeight (2020). Both are centred on the
        /// same middle line.
        /// </summary>
        private const int CompareSmallBarHeight = 1200;
        /// <summary>
        /// Base for insert codes, which get 8 slots per position.
        /// </summary>
        private const int UnicodeOffsetCompareChart = 62700;
        /// <summary>
        /// Base for compare border codes, added to Value*35 + Units.
        /// </summary>
        private const int UnicodeOffsetCompareBorder = 48790;
        /// <summary>
        /// For Compare Chart.
        /// Returns the unicode value for the insert character (downarrow, uparrow) depending on the value to be shown.
        /// </summary>
        /// <param name="X">The position of the insert.</param>
        /// <param name="type">The kind of insert.</param>
        /// <returns></returns>
        public static int GetCompareInsertUnicodeValue(int X, CompareInsertType type)
        {
            // Eight slots per position, one per CompareInsertType member (0..7).
            int bitvalue = 8;
            X = Math.Min(X, MaxBarValue);
            X = Math.Max(0, X);
            // For example, X 10 with BarUp gives 62700 + 80 + 5 = 62785. X is clamped to 0..34.
            return UnicodeOffsetCompareChart + X * bitvalue + (int)type;
        }

        /// <summary>
        /// For Compare Chart.
        /// Returns the glyph for an insert character at the given position.
        /// </summary>
        /// <param name="X">The position of the insert.</param>
        /// <param name="type">The kind of insert.</param>
        public static string GetCompareInsertGlyph(int X, CompareInsertType type)
        {
            // Default placement for the triangle types: raised to 1408 and shifted 320 left of the
            // bar position.
            int Y = 1408;
            int W = X * BarWidth - 320;
            int Code = GetCompareInsertUnicodeValue(X, type);
            // Each type references the glyph numbered 47 plus its value, except SolidTriangle,
            // which uses 46.
            int referenceCode = 47 + (int)type;
            // Bar-type inserts sit at Y 0. The down and splitter types sit exactly on the bar
            // position; the up types are shifted 672 left. For example, X 10 BarUp gives W = −352.
            switch (type)
            {
                case CompareInsertType.SolidTriangle:
                    referenceCode = 46;
                    break;
                case CompareInsertType.ValueSpliter:
                case CompareInsertType.BarDown:
                case CompareInsertType.BackgroundBarDown:
                    W = X * BarWidth;
                    Y = 0;
                    break;
                case CompareInsertType.BarUp:
                case CompareInsertType.BackgroundBarUp:
                    W = X * BarWidth - 672;
                    Y = 0;
                    break;
            }
            // The type value also serves as the first field of the reference.
            int fontCode = (int)type;
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("Refer: " + fontCode.ToString() + " " + referenceCode.ToString() + " N 1 0 0 1 " + W.ToString() + " " + Y.ToString() + " 2");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }
        /// <summary>
        /// For Compare charts.
        /// Type of inserts.
        /// </summary>
        public enum CompareInsertType
        {
            /// <summary>
            /// normal triangle
            /// </summary>
            SolidTriangle = 0,
            HollowTriangle = 1,
            BackgroundTriangle = 2,
            ValueSpliter = 3,
            BarDown = 4,
            BarUp = 5,
            BackgroundBarUp = 6,
            /// <summary>
            /// The numeric values matter: they are added to the insert code and used as reference
            /// indices in GetCompareInsertGlyph.
            /// </summary>
            BackgroundBarDown = 7,

        }
        /// <summary>
        /// For formatting compare chart.
        /// Returns the character code that can be added to the cell value to show a backgorund boxes.
        /// </summary>
        /// <param name="Value">The start of the boxes, between 0 and MaxBarValue.</param>
        /// <param name="Units">The width of the boxes.</param>
        /// <returns>The character code that can be added to the cell value to show a backgorund boxes.</returns>
        public static int GetCompareBorderUnicodeValue(int Value, int Units)
        {

            // Validate the input
            Value = Math.Min(Value, MaxBarValue);
            // Start is clamped to 0..34; the trimming below then keeps the boxes inside the bar
            // area.
            Value = Math.Max(Value, 0);
            if (Value + Units > MaxBarValue)
                Units = MaxBarValue - Value;

            // Each start owns 35 slots (0..34 Units). For example, Value 2 and Units 5 give 48790
            // + 70 + 5 = 48865.
            return UnicodeOffsetCompareBorder + (Value * (MaxBarValue + 1)) + Units;
        }
        /// <summary>
        /// For the compare chart.
        /// Returns the unicode value for compare bars.
        /// </summary>
        public static int GetCompareBarUnicodeValue(int Value, int Units, bool isThick)
        {
            // Bars share the 59000 base. Thick bars are moved 2500 higher, and since the largest
            // thin offset is 34*35 = 1190, thick and thin codes cannot overlap.
            const int UnicodeOffsetBar = 59000;
            Value = Math.Min(Value, MaxBarValue);
            Value = Math.Max(Value, 0);
            if (Value + Units > MaxBarValue)
                Units = MaxBarValue - Value;

            // For example, Value 3, Units 4, thick gives 59000 + 2500 + 105 + 4 = 61609.
            return UnicodeOffsetBar + (isThick ? 2500 : 0) + Value * (MaxBarValue + 1) + Units;
        }

        /// <summary>
        /// Record for the top and bottom border strips of a compare chart, in one glyph.
        /// </summary>
        public static string GetCompareBorderGlyph(int Value, int Units)
        {
            int Code;
            string Splines = string.Join("\n", GetCompareBorderSplines(Value, Units, out Code));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }

        /// <summary>
        /// Two strips, each 120 high and spanning Units positions plus 110 of overhang: one at the
        /// bar base (−360) and one at the top.
        /// </summary>
        private static string[] GetCompareBorderSplines(int Value, int Units, out int Code)
        {
            int X = Value * BarWidth;
            int Y = BarStartY;
            Code = GetCompareBorderUnicodeValue(Value, Units);

            List<string> Splines = GetSplineRectangle(X - 85, Y, BarWidth * Units + 110, BoxPlotBorderHeight).ToList();
            // The top strip starts at −360 + 2020 − 120 + 30 = 1570, so it runs 30 above the bar's
            // top edge.
            Splines.AddRange(GetSplineRectangle(X - 85, Y + BarHeight - BoxPlotBorderHeight + 30, BarWidth * Units + 110, BoxPlotBorderHeight));
            return Splines.ToArray();
        }

        /// <summary>
        /// Record for a compare bar, thick or thin, using the outline from GetCompareSplines.
        /// </summary>
        public static string GetCompareBarGlyph(int Value, int Units, bool isthick)
        {
            int Code;
            string Splines = string.Join("\n", GetCompareSplines(Value, Units, isthick, out Code));
            var builder = new System.Text.StringBuilder();

            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }

        /// <summary>
        /// Bar rectangle centred on Y = −360 + 1010 = 650, shifted 130 left and widened by 100
        /// around the Units positions.
        /// </summary>
        private static string[] GetCompareSplines(int Value, int Units, bool isthick, out int Code)
        {
            int X = Value * BarWidth;
            int Y = BarStartY;
            Code = GetCompareBarUnicodeValue(Value, Units, isthick);
            // A thick bar is 2020 high and spans −360..1660; a thin bar is 1200 high and spans
            // 50..1250.
            int barheight = isthick ? BarHeight : CompareSmallBarHeight;
            return GetSplineRectangle(X - 130, Y + (1010 - barheight / 2), BarWidth * Units + 100, barheight).ToArray();
        }
        #endregion

        #region Connectors

        /// <summary>
        /// Returns the font name used for downward connectors.
        /// </summary>
        public static string ConnectorDownFontName { get { return "TalmeVio InCell Connector Down"; } }

        /// <summary>
        /// Returns the font name used for upward connectors.
        /// </summary>
        public static string ConnectorUpFontName { get { return "TalmeVio InCell Connector Up"; } }

        /// <summary>
        /// Record for a vertical connector, a thin upright bar placed at the end of a span. The
        /// code is chosen by Value, Units and the two flags.
        /// </summary>
        public static string GetConnector(int Value, int Units, bool forAxis, bool isDown)
        {
            int Code;
            string Splines = string.Join("\n", GetConnectorSplines(Value, Units, forAxis, isDown, out Code));
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }

        /// <summary>
        /// The connector sits at the right end of the span: Value plus Units positions, less 85.
        /// </summary>
        private static string[] GetConnectorSplines(int Value, int Units, bool forAxis, bool isDown, out int Code)
        {
            // For example, Value 5 with Units 10 gives X = 160 − 85 + 320 = 395.
            int X = Value * BarWidth - 85;
            X += BarWidth * Units;
            int Y = -600;
            // Both directions start at −600. The upward connector is 50 units taller, reaching
            // 1650 instead of 1600.
            int Height = isDown ? 2200 : 2250;
            // The axis version moves 200 left and is 500 wide instead of 110.
            if (forAxis)
                X -= DotPlotCircleWidth;
            Code = GetConnectorUnicodeValue(Value, Units, forAxis, isDown);
            return GetSplineRectangle(X, Y, forAxis ? 500 : 110, Height).ToArray();
        }

        /// <summary>
        /// Connector codes follow the bar layout, with 35 slots per start and a 1300 lift for axis
        /// connectors.
        /// </summary>
        public static int GetConnectorUnicodeValue(int Value, int Units, bool forAxis, bool isDown)
        {
            Value = Math.Min(Value, MaxBarValue);
            Value = Math.Max(Value, 0);
            // For axis connectors Units is not trimmed, so their code can run past the 35-slot
            // row.
            if (!forAxis && Value + Units > MaxBarValue)
                Units = MaxBarValue - Value;
            // Position 0 with no width would reuse the row's base code, so it is bumped to one
            // unit, giving 48791.
            if (Value == 0 && Units == 0)
                Units = 1;

            return UnicodeOffsetConnector + (forAxis ? 1300 : 0) + (Value * (MaxBarValue + 1)) + Units;
        }

        #endregion

        #region Waterfall

        /// <summary>
        /// For formatting waterfalls.
        /// Returns the font name that can be used for formatting the text as Waterfall charts.
        /// </summary>
        public static string WaterfallFontName { get { return "TalmeVio InCell Waterfall"; } }

        /// <summary>
        /// Record for one waterfall step, using the same rectangle layout as a data bar.
        /// </summary>
        public static string GetWaterfallGlyph(int Value, int Units)
        {
            int Code;
            string Splines = string.Join("\n", GetWaterfallSplines(Value, Units, out Code));
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }

        /// <summary>
        /// Same geometry as GetBarSplines: a full-height block from −360 to 1660, with 85 on the
        /// left and 25 on the right.
        /// </summary>
        private static string[] GetWaterfallSplines(int Value, int Units, out int Code)
        {
            int X = Value * BarWidth;
            int Y = BarStartY;
            Code = GetWaterfallUnicodeValue(Value, Units);
            return GetSplineRectangle(X - 85, Y, BarWidth * Units + 110, BarHeight).ToArray();
        }

        /// <summary>
        /// Same base and layout as GetBarUnicodeValue, so equal arguments give equal codes.
        /// </summary>
        public static int GetWaterfallUnicodeValue(int Value, int Units)
        {
            const int UnicodeOffsetWaterfall = 60200;
            Value = Math.Min(Value, MaxBarValue);
            Value = Math.Max(Value, 0);
            if (Value + Units > MaxBarValue)
                Units = MaxBarValue - Value;
            if (Value == 0 && Units == 0)
                Units = 1;

            // For example, Value 30 with Units 10 trims Units to 4, giving 60200 + 1050 + 4 =
            // 61254.
            return UnicodeOffsetWaterfall + (Value * (MaxBarValue + 1)) + Units;
        }

        #endregion

        #region Lolliplot

        /// <summary>
        /// Height of the thin non-reference lollipop stem, centred on Y 650.
        /// </summary>
        private const int LollipopBarHeight = 320;
        /// <summary>
        /// Overflow markers use two codes per position, with the negative flag as the low bit.
        /// </summary>
        private const int UnicodeOffsetLollipopOverflow = 63100;
        /// <summary>
        /// Four bases 100 apart. A position uses at most 34*2 + 1 = 69 slots, so the blocks stay
        /// separate.
        /// </summary>
        private const int UnicodeOffsetLollipopSquareZero = 63000;
        private const int UnicodeOffsetLollipopSquareNeg = 62900;
        private const int UnicodeOffsetLollipopSquare = 62800;
        private const int UnicodeOffsetLollipop = 62700;

        /// <summary>
        /// Base for square-lollipop bars, used instead of 59000 in GetLolliplotBarUnicodeValue.
        /// </summary>
        private const int UnicodeOffsetLollipopSquareBar = 48790;
        /// <summary>
        /// For formatting lolliplot
        /// Returns the font name that can be used for formatting the text as Lolli charts.
        /// </summary>
        public static string LolliPlotFontName { get { return "TalmeVio InCell Lolliplot"; } }

        /// <summary>
        /// Returns the unicode value for lolliplots.
        /// </summary>
        public static int GetLolliUnicodeValue(int X, bool blnHalf, bool blnsquare, bool negative, bool zero)
        {


            // Position is clamped to 0..34.
            X = Math.Min(X, MaxBarValue);
            X = Math.Max(0, X);

            // Square markers choose a block by their flags. The zero flag is checked first, so a
            // zero marker ignores the negative and half flags.
            if (blnsquare)
            {
                // Zero square markers have no half variant and use even offsets only. For example,
                // X 5 gives 63010.
                if (zero)
                    return UnicodeOffsetLollipopSquareZero + (X * 2);
                if (negative)
                    return UnicodeOffsetLollipopSquareNeg + (X * 2) + (blnHalf ? 1 : 0);
                return UnicodeOffsetLollipopSquare + (X * 2) + (blnHalf ? 1 : 0);
            }
            // Round markers, with the half flag as the low bit. For example, X 5 half gives 62711.
            return UnicodeOffsetLollipop + (X * 2) + (blnHalf ? 1 : 0);

        }

        /// <summary>
        /// Stem or box geometry for lollipops. Reference stems are full height, while plain stems
        /// are 320 high. Square charts use fixed Y bands instead.
        /// </summary>
        private static string[] GetLollipopSplines(int Value, int Units, bool blnRef, bool forSquare, out int Code)
        {
            int X = Value * BarWidth;
            int Y = BarStartY;
            Code = GetLolliplotBarUnicodeValue(Value, Units, blnRef, forSquare);
            // Not used in the square branch, which sets its own heights.
            int barheight = blnRef ? BarHeight : LollipopBarHeight;
            if (forSquare)
            {
                // A square reference box is shifted 800 further left and spans Y 350..1200. A
                // plain square box spans 450..1100.
                if (blnRef)
                    return GetSplineRectangle(X - 130 - 800, 350, BarWidth * Units + 100, 850).ToArray();
                else
                    return GetSplineRectangle(X - 130, 450, BarWidth * Units + 100, 650).ToArray();
            }
            else
                return GetSplineRectangle(X - 130, Y + (1010 - barheight / 2), BarWidth * Units + 100, barheight).ToArray();
        }

        /// <summary>
        /// Record for a lollipop stem or square box. The code comes from
        /// GetLolliplotBarUnicodeValue inside GetLollipopSplines.
        /// </summary>
        public static string GetLollipopBarGlyph(int Value, int Units, bool blnRef, bool forSquare)
        {
            int Code;
            string Splines = String.Join("\n", GetLollipopSplines(Value, Units, blnRef, forSquare, out Code));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }

        /// <summary>
        /// Returns the glyph for the lolliplot overflow marker.
        /// </summary>
        public static string GetLolliOverflow(int X, bool blnNegative)
        {

            // Overflow markers are raised only 50, and X*32 places them on the bar grid.
            int Y = 50;
            int H = X * BarWidth;
            int Code;
            Code = GetLolliOverflowUnicodeValue(X, blnNegative);

            // Positive and negative overflow reference different glyph and font indices: 53/6 and
            // 54/7.
            int referenceCode = blnNegative ? 54 : 53;
            int fontCode = blnNegative ? 7 : 6;
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("Refer: " + fontCode.ToString() + " " + referenceCode.ToString() + " N 1 0 0 1 " + H.ToString() + " " + Y.ToString() + " 2");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }

        public static int GetLolliOverflowUnicodeValue(int X, bool blnNegative)
        {

            X = Math.Min(X, MaxBarValue);
            X = Math.Max(0, X);

            // For example, X 34 negative gives 63100 + 68 + 1 = 63169.
            return UnicodeOffsetLollipopOverflow + (X * 2) + (blnNegative ? 1 : 0);

        }

        /// <summary>
        /// Record for a lollipop head, referencing a prepared glyph moved to X*32 and either Y 650
        /// or, for squares, Y 50.
        /// </summary>
        public static string GetLolliGlyph(int X, bool blnHalf, bool square, bool negative, bool zero)
        {
            // Matches LolliPlotYPos, the centre of the lollipop stems.
            int Y = 650;
            int H = X * BarWidth;
            int Code;
            Code = GetLolliUnicodeValue(X, blnHalf, square, negative, zero);
            // Round heads use glyph 46 or 48 in font 0 or 1, depending on the half flag.
            int reference_Code = blnHalf ? 48 : 46;
            int font_code = (blnHalf ? 1 : 0);
            // Square heads take the same precedence as the code method: zero, then negative, then
            // plain. Only the negative square has a half variant here.
            if (square)
            {
                Y = 50;
                if (zero)
                {
                    reference_Code = 52;
                    font_code = 5;
                }
                else if (negative)
                {
                    reference_Code = blnHalf ? 51 : 50;
                    font_code = blnHalf ? 4 : 3;
                }
                else
                {
                    reference_Code = 49;
                    font_code = 2;
                }
            }
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("Refer: " + font_code.ToString() + " " + reference_Code.ToString() + " N 1 0 0 1 " + H.ToString() + " " + Y.ToString() + " 2");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }

        /// <summary>
        /// Vertical centre of lollipop stems and round heads, the same 650 used in the geometry
        /// above.
        /// </summary>
        public static int LolliPlotYPos { get { return 650; } }


        #endregion

        #region DotPlot

        /// <summary>
        /// For formatting Dot
        /// Returns the font name that can be used for formatting the text as Dot charts.
        /// </summary>
        public static string DotPlotFontName { get { return "TalmeVio InCell Dotplot"; } }

        /// <summary>
        /// Start/end markers of a dot plot use 64 slots per row (Y).
        /// </summary>
        private const int UnicodeOffsetDotStartEnd = 62000;
        /// <summary>
        /// Dot codes use 100 slots per X position.
        /// </summary>
        private const int UnicodeOffsetDot = 58790;
        /// <summary>
        /// Bottom of the dot grid. Row Y sits at −60 + 36*Y, so row 17 is at 552.
        /// </summary>
        private const int DotStartY = -60;
        /// <summary>
        /// Vertical spacing between dot rows.
        /// </summary>
        public const int DotYValue = 36;
        /// <summary>
        /// Horizontal spacing between dot columns, equal to BarWidth, so dots and bars share
        /// positions.
        /// </summary>
        public const int DotXValue = 32;
        /// <summary>
        /// Offset applied to dots and to some axis characters. It also shifts axis connectors left.
        /// </summary>
        public const int DotPlotCircleWidth = 200;

        /// <summary>
        /// For formatting dotplot.
        /// Returns the unicode value for the start or end marker of a dot plot.
        /// </summary>
        public static int GetDotStartEndUnicodeValue(int nCutoff, int Y, bool blnStart)
        {


            // Local constant with the same value as the class field.
            const int UnicodeOffsetDotStartEnd = 62000;

            Y = Math.Min(Y, MaxDotYValue);
            Y = Math.Max(0, Y);

            // nCutoff is not clamped. At MaxDotCutOff 14, nCutoff*2 + 1 = 29, which still fits the
            // 64-slot row. For example, cutoff 4, row 3, start gives 62000 + 192 + 8 + 1 = 62201.
            return UnicodeOffsetDotStartEnd + (Y * 64) + nCutoff * 2 + (blnStart ? 1 : 0);
        }

        /// <summary>
        /// Highest dot row. Y*2 + 1 stays under the 100-slot stride of dot codes.
        /// </summary>
        public const int MaxDotYValue = 17;

        public const int MaxDotXValue = 34;
        /// <summary>
        /// Largest expected cutoff for start/end markers, keeping their reference indices at 21..28
        /// and 3..8.
        /// </summary>
        public const int MaxDotCutOff = 14;

        /// <summary>
        /// For formatting dotplot.
        /// Returns the unicode value to use when drawing a dot at this position.
        /// </summary>
        public static int GetDotUnicodeValue(int X, int Y, bool blnCircle)
        {
            const int UnicodeOffsetDot = 58790;

            X = Math.Min(X, MaxDotXValue);
            Y = Math.Min(Y, MaxDotYValue);
            X = Math.Max(0, X);
            Y = Math.Max(0, Y);

            // For example, X 10, Y 5, circle gives 58790 + 1000 + 10 + 1 = 59801.
            return UnicodeOffsetDot + (X * 100) + (Y * 2) + (blnCircle ? 1 : 0);
        }


        /// <summary>
        /// Start or end cap of a dot plot row. Larger cutoffs pick smaller reference glyphs and
        /// move them toward the middle.
        /// </summary>
        public static string GetDotStartEndGlyph(int nCutOff, int Y, bool blnStart)
        {

            // Row height: Y 3 gives −60 + 108 = 48.
            int H = DotStartY + (InCellChartHelper.DotYValue) * Y;

            int Code = InCellChartHelper.GetDotStartEndUnicodeValue(nCutOff, Y, blnStart);

            int X = DotXValue * nCutOff;
            int referenceCode = nCutOff + (blnStart ? 20 : 2);
            // Both branches set X and referenceCode outright, so the glyph depends only on the
            // branch formulas.
            if (blnStart)
            {
                // Start caps count down from 28 by half the cutoff, floored at 20. For example,
                // cutoff 6 gives 25.
                referenceCode = 28 - nCutOff / 2;
                if (referenceCode < 20) referenceCode = 20;
                // Start caps move right 50 per half-cutoff step: cutoff 6 gives −200 + 4*50 = 0.
                // Integer division makes cutoffs 6 and 7 identical.
                X = -200 + ((nCutOff / 2 + 1)) * 50;
            }
            else
            {
                // End caps count down from 8, floored at 2.
                referenceCode = 8 - nCutOff / 2;
                if (referenceCode < 2) referenceCode = 2;
                // End caps move left as the cutoff grows: cutoff 6 gives 1088 − 200 − 400 = 488.
                X = 1088 - ((nCutOff / 2 + 1) * 50) - 400;
            }
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            // The same number is written as both the font index and the glyph index of the
            // reference.
            builder.AppendLine("Refer: " + referenceCode.ToString() + " " + referenceCode.ToString() + " N 1 0 0 1 " + X.ToString() + " " + H.ToString() + " 2");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }


        /// <summary>
        /// Record for one dot, referencing a circle or solid glyph placed on the dot grid.
        /// </summary>
        public static string GetDotGlyph(int X, int Y, bool blnCircle)
        {
            int H = DotStartY + (InCellChartHelper.DotYValue * Y);
            // Shifted left by DotPlotCircleWidth. For example, X 10, Y 5 gives W = 120 and H =
            // 120.
            int W = InCellChartHelper.DotXValue * X - InCellChartHelper.DotPlotCircleWidth;
            int Code = GetDotUnicodeValue(X, Y, blnCircle);
            // Circles reference glyph 1 in font 1, and solid dots reference glyph 46 in font 0.
            int reference_Code = blnCircle ? 1 : 46;
            int fontCode = blnCircle ? 1 : 0;
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("Refer: " + fontCode.ToString() + " " + reference_Code.ToString() + " N 1 0 0 1 " + W.ToString() + " " + H.ToString() + " 2");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }

        #endregion

        #region DataBars

        /// <summary>
        /// Box border codes use 35 slots per start position.
        /// </summary>
        private const int UnicodeOffsetBoxBorder = 61323;
        /// <summary>
        /// Box value marker codes add only a single value to this base.
        /// </summary>
        private const int UnicodeOffsetBoxValue = 62500;
        /// <summary>
        /// Matches the local base inside GetBarUnicodeValue.
        /// </summary>
        private const int UnicodeOffsetBar = 60200;
        private const int UnicodeOffsetBarValue = 59000;
        private const int UnicodeOffsetBarEnd = 58790;
        /// <summary>
        /// Width in font units of one bar position. Every bar-family method multiplies positions
        /// and Units by it.
        /// </summary>
        public const int BarWidth = 32;
        /// <summary>
        /// Height of the value band drawn over a data bar, centred on Y 650.
        /// </summary>
        private const int BarValueHeight = 640;
        /// <summary>
        /// Full height of bars and box borders, starting at BarStartY and reaching 1660.
        /// </summary>
        private const int BarHeight = 2020;
        private const int BarStartY = -360;
        private const int BoxPlotValueHeight = 100;
        /// <summary>
        /// Height of each box-plot border strip.
        /// </summary>
        private const int BoxPlotBorderHeight = 120;

        /// <summary>
        /// For formatting databars.
        /// Returns the font name that can be used for formatting the text as Databars.
        /// </summary>
        public static string BarFontName { get { return "TalmeVio InCell Databars"; } }

        /// <summary>
        /// For formatting boxplot.
        /// Returns the font name that can be used for formatting the text as Boxplots.
        /// </summary>
        public static string BoxFontName { get { return "TalmeVio InCell Boxplot"; } }

        /// <summary>
        /// For databars.
        /// The maximum value to pass to the GetBarUnicodeValue method. Ensures that we don't draw off the cell boundary.
        /// </summary>
        public static int MaxBarValue { get { return MaxDotXValue; } }

        /// <summary>
        /// For databars.
        /// Returns the unicode value to use when drawing this value as a bar chart.
        /// </summary>
        public static int GetBarUnicodeValue(int Value, int Units)
        {
            // Local constant with the same value as UnicodeOffsetBar.
            const int UnicodeOffsetBar = 60200;
            Value = Math.Min(Value, MaxBarValue);
            Value = Math.Max(Value, 0);
            if (Value + Units > MaxBarValue)
                Units = MaxBarValue - Value;
            // Zero start with zero width is bumped to one unit, so the shortest bar gets 60201
            // rather than the bare base.
            if (Value == 0 && Units == 0)
                Units = 1;

            // For example, Value 5 with Units 10 gives 60200 + 175 + 10 = 60385.
            return UnicodeOffsetBar + (Value * (MaxBarValue + 1)) + Units;
        }

        public static int GetBoxValueUnicodeValue(int Value)
        {
            const int UnicodeOffsetBoxValue = 62500;
            // Capped by MaxLineValue (32), not MaxBarValue, and with no lower clamp.
            Value = Math.Min(Value, MaxLineValue);
            return UnicodeOffsetBoxValue + Value;
        }

        public static int GetBoxBorderUnicodeValue(int Value, int Units)
        {
            const int UnicodeOffsetBoxBorder = 61323;
            Value = Math.Min(Value, MaxBarValue);
            Value = Math.Max(Value, 0);
            if (Value + Units > MaxBarValue)
                Units = MaxBarValue - Value;

            // For example, Value 1 with Units 2 gives 61323 + 35 + 2 = 61360.
            return UnicodeOffsetBoxBorder + (Value * (MaxBarValue + 1)) + Units;
        }

        public static int GetBarValueUnicodeValue(int Value, int Units)
        {
            const int UnicodeOffsetBarValue = 59000;
            Value = Math.Min(Value, MaxBarValue);
            Value = Math.Max(Value, 0);
            if (Value + Units > MaxBarValue)
                Units = MaxBarValue - Value;

            // Same layout as the bar code, on base 59000. It gives the same numbers as thin
            // compare bars and as plain lollipop stems.
            return UnicodeOffsetBarValue + (Value * (MaxBarValue + 1)) + Units;
        }

        /// <summary>
        /// Code for lollipop stems or boxes: 59000 base for stems and 48790 for squares, plus 2500
        /// for reference items.
        /// </summary>
        public static int GetLolliplotBarUnicodeValue(int Value, int Units, bool blnRef, bool forSquare)
        {
            const int UnicodeOffsetBar = 59000;
            Value = Math.Min(Value, MaxBarValue);
            Value = Math.Max(Value, 0);
            // Square reference boxes keep their Units untrimmed, so their code can pass the row's
            // 35 slots.
            if (!(forSquare && blnRef))
            {
                if (Value + Units > MaxBarValue)
                    Units = MaxBarValue - Value;
            }

            // For example, a square reference box at Value 2 with Units 3 gives 48790 + 2500 + 70
            // + 3 = 51363.
            return (forSquare ? UnicodeOffsetLollipopSquareBar : UnicodeOffsetBar) + (blnRef ? 2500 : 0) + (Value * (MaxBarValue + 1)) + Units;
        }

        /// <summary>
        /// Full-height bar spanning Units positions. The 85 units on the left and 25 on the right
        /// overlap neighbours.
        /// </summary>
        private static string[] GetBarSplines(int Value, int Units, out int Code)
        {
            int X = Value * BarWidth;
            int Y = BarStartY;
            Code = GetBarUnicodeValue(Value, Units);
            // For example, Value 2 with Units 3 gives a rectangle from X −21, 206 wide, from −360
            // up to 1660.
            return GetSplineRectangle(X - 85, Y, BarWidth * Units + 110, BarHeight).ToArray();
        }

        private static string[] GetBarValueSplines(int Value, int Units, out int Code, bool blnForBoxPlot)
        {
            int X = Value * BarWidth;
            int Y = BarStartY;
            Code = GetBarValueUnicodeValue(Value, Units);
            int ValueHeight = blnForBoxPlot ? BoxPlotValueHeight : BarValueHeight;
            // Value band centred on Y 650: 330..970 for bars, or 600..700 for box plots.
            return GetSplineRectangle(X - 130, Y + (1010 - ValueHeight / 2), BarWidth * Units + 100, ValueHeight).ToArray();
        }
        /// <summary>
        /// For Box plots
        /// Draws the value marker for the box plot.
        /// </summary>
        /// <param name="Value">The position of the marker</param>
        /// <returns>The glyph for the marker</returns>
        public static string GetBoxValueGlyph(int Value)
        {
            // Box value markers sit at the fixed height −60 + 860 = 800.
            int Y = DotStartY + 860;
            // On the dot grid, shifted left by the marker radius: Value 10 gives 170.
            int X = InCellChartHelper.DotXValue * Value - LineMarkerRadius;
            int Code = GetBoxValueUnicodeValue(Value);
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: W");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("Refer: 0 46 N 1 0 0 1 " + X.ToString() + " " + Y.ToString() + " 2");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }

        /// <summary>
        /// Two box-border strips, the same shape and placement as GetCompareBorderSplines.
        /// </summary>
        private static string[] GetBoxBorderSplines(int Value, int Units, out int Code)
        {
            int X = Value * BarWidth;
            int Y = BarStartY;
            Code = GetBoxBorderUnicodeValue(Value, Units);

            List<string> Splines = GetSplineRectangle(X - 85, Y, BarWidth * Units + 110, BoxPlotBorderHeight).ToList();
            // The top strip starts at 1570, 30 above the top of the full-height bar.
            Splines.AddRange(GetSplineRectangle(X - 85, Y + BarHeight - BoxPlotBorderHeight + 30, BarWidth * Units + 110, BoxPlotBorderHeight));
            return Splines.ToArray();
        }
        /// <summary>
        /// Returns Unicode value for the Endvalue of a Bar.
        /// </summary>
        /// <param name="Units">Length of the bar.</param>
        public static int GetBarEndUnicodeValue(int Units)
        {
            // No clamping: the code is the base plus Units.
            int UnicodeOffsetBarEnd = 58790;
            return UnicodeOffsetBarEnd + Units;
        }
        /// <summary>
        /// Returns GlyphCharacter for the EndValue of a Bar.
        /// </summary>
        /// <param name="Units">Length of the bar.</param>
        public static string GetBarEndGlyph(int Units)
        {
            int Code = GetBarEndUnicodeValue(Units);
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            // Unlike the other records, this one has a nonzero advance and no outline. It moves
            // the text position past a bar of Units positions, plus 15. For example, Units 10
            // gives 335.
            builder.AppendLine("Width: " + (BarWidth * Units + 15).ToString());
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }

        /// <summary>
        /// Record for the box-plot top and bottom borders.
        /// </summary>
        public static string GetBoxBorderGlyph(int Value, int Units)
        {
            int Code;
            string Splines = string.Join("\n", GetBoxBorderSplines(Value, Units, out Code));
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }
        /// <summary>
        /// For databars.
        /// Returns a glyph to represent the databar in the CBG file.
        /// </summary>
        /// <param name="Value">The value that will be used to generate our unicode value.</param>
        /// <param name="Units">The width of the value.</param>
        /// <returns>The glyph to add to the CBG file.</returns>
        public static string GetBarGlyph(int Value, int Units)
        {
            int Code;
            string Splines = string.Join("\n", GetBarSplines(Value, Units, out Code));
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }

        /// <summary>
        /// Record for a value band, thin when drawn for a box plot.
        /// </summary>
        public static string GetBarValueGlyph(int Value, int Units, bool blnForBoxPlot)
        {
            int Code;
            string Splines = string.Join("\n", GetBarValueSplines(Value, Units, out Code, blnForBoxPlot));
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("StartChar: uni" + Code.ToString());
            builder.AppendLine("Encoding: " + Code.ToString() + " " + Code.ToString() + " 0");
            builder.AppendLine("Width: 0");
            builder.AppendLine("Flags: HW");
            builder.AppendLine("LayerCount: 2");
            builder.AppendLine("Fore");
            builder.AppendLine("SplineSet");
            builder.AppendLine(Splines);
            builder.AppendLine("EndSplineSet");
            builder.AppendLine("EndChar");

            return builder.ToString();
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Returns the minimum value from the array vals.
        /// Ignores null values.
        /// </summary>
        public static double Min(double?[] vals)
        {
            // Nulls become double.MaxValue, so an all-null array returns double.MaxValue, and an
            // empty array throws InvalidOperationException from Enumerable.Min.
            return vals.Min(val => val.HasValue ? val.Value : double.MaxValue);
        }
        /// <summary>
        /// Returns the maximum value from the array vals.
        /// Ignores null values.
        /// </summary>
        public static double Max(double?[] vals)
        {
            // Nulls become double.MinValue, so all-null input returns double.MinValue, and empty
            // input throws.
            return vals.Max(val => val.HasValue ? val.Value : double.MinValue);
        }

        /// <summary>
        /// Returns the sum of all non-null values in the array vals.
        /// </summary>
        public static double Sum(double?[] vals)
        {
            // Nulls count as 0, and empty input gives 0.
            return vals.Sum(val => val.HasValue ? val.Value : 0);
        }
        /// <summary>
        /// Returns the mean absolute deviation of the non-null values in vals.
        /// </summary>
        /// <param name="vals"> Nullable double arrary.</param>
        internal static double StdDev(double?[] vals)
        {
            // For example, {2, 4, null, 6} has average 4 and absolute deviations 2 + 0 + 2 = 4
            // over 3 values, giving about 1.333.
            double dblAvg = Average(vals);
            double dbCount = vals.Count(val => val.HasValue);
            double dblSum = vals.Sum(val => val.HasValue ? Math.Abs(val.Value - dblAvg) : 0);
            // With no values the average is also 0, and this returns 0 instead of dividing by
            // zero.
            if (dbCount == 0)
                return 0;
            double dblMAD = dblSum / dbCount;
            return dblMAD;
        }
        /// <summary>
        /// Returns the interpolated percentile p (0 - 100) of the sorted data.
        /// </summary>
        /// <param name="sortedData">Sorted data of GetQuartiles().</param>
        /// <param name="p">The percentile, from 0 to 100.</param>
        internal static double percentile(double[] sortedData, double p)
        {
            // No values give 0, and a single value is returned for every percentile.
            if (sortedData.Length == 0) return 0;
            // A single value answers every percentile.
            if (sortedData.Length == 1) return sortedData[0];
            // Handled early because position would be Length, and reading sortedData[Length] would
            // be out of range.
            if (p >= 100) return sortedData[sortedData.Length - 1];
            // Decides whether the lower neighbour exists in the rank range. Below 1 the first two
            // values are used.
            var cv = (sortedData.Length + 1) * p / 100;

            double less = 0;
            double more = 0;
            // One-based rank from 1 to n. For example, data {10, 20, 30, 40} and p 25 give
            // position 1.75 and cv 1.25.
            var position = p / 100 * (sortedData.Length - 1) + 1;
            // The 1.75 example reads sortedData[0] = 10 and sortedData[1] = 20.
            if (cv >= 1)
            {
                less = sortedData[((int)Math.Floor(position)) - 1];
                more = sortedData[(int)Math.Floor(position)];
            }
            else
            {
                less = sortedData[0];
                more = sortedData[1];
            }
            // Equal neighbours need no interpolation.
            if (less == more) return less;

            double fraction = position - Math.Floor(position);
            // 10 + 0.75 × (20 − 10) = 17.5 in the example. At p 0 the fraction is 0 and the result
            // is the smallest value.
            return less + fraction * (more - less);
        }

        /// <summary>
        /// Returns five percentile values of the non-null items for "Boxplot" and "Lolliplot".
        /// </summary>
        /// <param name="vals"> Nullable values in a cell.</param>
        /// <param name="dblPercentiles">The percentiles to use instead of 0, 25, 50, 75 and 100.</param>
        public static double[] GetQuartiles(double?[] vals, double[] dblPercentiles)
        {
            // Five percentiles, one per returned value: minimum, quartiles and maximum.
            double[] defaults = { 0, 25, 50, 75, 100 };
            if (dblPercentiles != null)
            {
                var li = dblPercentiles.ToList();
                li.Sort();
                for (int i = 0; i < li.Count; i++)
                {
                    // Entries at or below 1 count as fractions and are scaled by 100, so 1 means
                    // the 100th percentile. Fewer than five entries replace only the leading
                    // defaults, and more than five throw IndexOutOfRangeException.
                    defaults[i] = li[i] <= 1 ? li[i] * 100 : li[i];
                }
            }
            // Nulls are dropped and the rest are sorted, as percentile requires ascending data.
            var valuesSorted = vals.Where(val => val.HasValue).Select(val => val.Value).ToList();
            valuesSorted.Sort();
            double[] data = valuesSorted.ToArray();

            // For example, passing {0.75, 0.25, 0, 1, 0.5} sorts and scales to the defaults {0,
            // 25, 50, 75, 100}.
            double[] result = { percentile(data, defaults[0]), percentile(data, defaults[1]),
                                percentile(data, defaults[2]) , percentile(data, defaults[3]),
                                percentile(data, defaults[4]) };

            return result;
        }

        /// <summary>
        /// Middle of the non-null values after sorting. Empty or all-null input returns 0.
        /// </summary>
        public static double Median(double?[] nullvals)
        {
            var list = new List<double>();

            foreach (var entry in nullvals)
            {
                if (entry.HasValue)
                {
                    list.Add(entry.Value);
                }
            }

            list.Sort();


            var sortedvals = list.ToArray();
            if (sortedvals.Length == 0) return 0;

            int num = sortedvals.Length - 1;
            // An odd count takes the middle entry: 5 values give index 4/2 = 2.
            if (sortedvals.Length % 2 == 1) return sortedvals[num / 2];
            // An even count averages the two middle entries. For example, {3, null, 1, 4, 2} sorts
            // to 1, 2, 3, 4 and gives (2 + 3) / 2 = 2.5.
            double mid = (sortedvals[num / 2] + sortedvals[(num / 2) + 1]) / 2;
            return mid;
        }


        /// <summary>
        /// Returns the average of all non-null values in the array vals.
        /// </summary>
        public static double Average(double?[] vals)
        {
            double dbCount = vals.Count(val => val.HasValue);
            double dblSum = vals.Sum(val => val.HasValue ? val.Value : 0);
            // All-null or empty input returns 0 rather than NaN.
            if (dbCount != 0)
                return dblSum / dbCount;
            return 0;
        }

        /// <summary>
        /// Formats one point line of a spline set as "X Y op flags". The first open point is a move
        /// ("m"), and every later point, including the closing one, is a line ("l").
        /// </summary>
        private static string GetSplinePoint(int X, int Y, int PointCount, bool blnClosePoint)
        {
            // The point index goes into the middle of the trailing flag triple, and the closing
            // point reuses index 0.
            return X.ToString() + " " +
                    Y.ToString() + " " +
                    (PointCount == 0 && !blnClosePoint ? "m" : "l") +
                    " 1," + PointCount.ToString() + ",-1";
        }

        /// <summary>
        /// Closed polygon through the given points, ending back at the first. It is lazy, so it
        /// runs only when the caller calls ToArray. An empty argument list fails with
        /// IndexOutOfRangeException at that point.
        /// </summary>
        private static IEnumerable<string> GetSplinePolygon(params Point[] points)
        {
            int nPos = 0;
            foreach (var pnt in points)
                yield return GetSplinePoint(pnt.X, pnt.Y, nPos++, false);

            // Repeats the first point as a line, which closes the contour.
            yield return GetSplinePoint(points[0].X, points[0].Y, 0, true);
        }

        /// <summary>
        /// Closed rectangle with its corner at (X, Y). Every rectangle in the class is traced in
        /// the same order: up the left edge, across the top, down the right edge, and back.
        /// </summary>
        private static IEnumerable<string> GetSplineRectangle(int X, int Y, int Width, int Height)
        {
            yield return GetSplinePoint(X, Y, 0, false);
            yield return GetSplinePoint(X, Y + Height, 1, false);
            yield return GetSplinePoint(X + Width, Y + Height, 2, false);
            yield return GetSplinePoint(X + Width, Y, 3, false);
            yield return GetSplinePoint(X, Y, 0, true);
        }

        /// <summary>
        /// Emits one piece of a pie contour: two cubic curves from Angle1 to Angle2 around (StartX,
        /// StartY). The first piece also adds the move to the centre and the line out to the rim,
        /// and the last piece closes back to the centre.
        /// </summary>
        private static IEnumerable<string> GetSplineArc(int Radius, int Angle1, int Angle2, int StartX, int StartY, bool blnStart, bool blnEnd)
        {

            // Angles are converted from degrees to radians, and the (int) cast truncates toward
            // zero. For example, angle 90 with radius 920 puts the point straight above the
            // centre.
            int X1 = StartX + (int)(Radius * Math.Cos(Angle1 * Math.PI / 180));
            int Y1 = StartY + (int)(Radius * Math.Sin(Angle1 * Math.PI / 180));
            double SpanAngle = Angle2 - Angle1;
            // The control points sit 2 units outside the radius, at the quarter points, so each
            // curve bows outward to follow the circle.
            double ControlRadius = (Radius + 2);
            int Q1X = StartX + (int)(ControlRadius * Math.Cos((Angle1 + SpanAngle * 0.25) * Math.PI / 180));
            int Q1Y = StartY + (int)(ControlRadius * Math.Sin((Angle1 + SpanAngle * 0.25) * Math.PI / 180));
            int MidX = StartX + (int)(Radius * Math.Cos((Angle1 + SpanAngle * 0.5) * Math.PI / 180));
            int MidY = StartY + (int)(Radius * Math.Sin((Angle1 + SpanAngle * 0.5) * Math.PI / 180));
            int Q3X = StartX + (int)(ControlRadius * Math.Cos((Angle1 + SpanAngle * 0.75) * Math.PI / 180));
            int Q3Y = StartY + (int)(ControlRadius * Math.Sin((Angle1 + SpanAngle * 0.75) * Math.PI / 180));
            int X2 = StartX + (int)(Radius * Math.Cos(Angle2 * Math.PI / 180));
            int Y2 = StartY + (int)(Radius * Math.Sin(Angle2 * Math.PI / 180));

            // Only the first segment of a slice opens the contour from the centre. Later segments
            // continue from the previous curve's end point.
            if (blnStart)
            {
                yield return GetSplinePoint(StartX, StartY, 0, false);
                yield return GetSplinePoint(X1, Y1, 1, false);
            }


            // Cubic curve whose two control points both sit at the quarter angle and which ends at
            // the midpoint. With the −6° span used by the pie, this is Angle1 − 1.5°, ending at
            // Angle1 − 3°.
            yield return Q1X.ToString() + " " + Q1Y.ToString() + " " + Q1X.ToString() + " " + Q1Y.ToString() + " " + MidX.ToString() + " " + MidY.ToString() + " c 128,-1,3";
            yield return Q3X.ToString() + " " + Q3Y.ToString() + " " + Q3X.ToString() + " " + Q3Y.ToString() + " " + X2.ToString() + " " + Y2.ToString() + " c 1,4,-1";

            // Only the last segment returns to the centre, which closes the wedge.
            if (blnEnd)
            {
                yield return GetSplinePoint(StartX, StartY, 0, true);
            }
        }

        /// <summary>
        /// Rectangle from (X, Y) to (X2, Y2 + 100), in the same corner order as GetSplineRectangle.
        /// </summary>
        private static IEnumerable<string> GetSplineLine(int X, int Y, int X2, int Y2)
        {

            yield return GetSplinePoint(X, Y, 0, false);
            yield return GetSplinePoint(X, Y2 + 100, 1, false);
            yield return GetSplinePoint(X2, Y2 + 100, 2, false);
            yield return GetSplinePoint(X2, Y, 3, false);
            yield return GetSplinePoint(X, Y, 0, true);
        }

        #endregion

        #region Variable Spaces

        /// <summary>
        /// The code is the base plus i, with no clamping.
        /// </summary>
        public static int GetVariableSpaceUnicodeValue(int i)
        {
            return UnicodeOffsetAxisSpaces + i;
        }

        #endregion

        #region Negative Spaces

        public static string NegativeSpaceFontName { get { return "TalmeVio InCell Negtive Spaces"; } }

        /// <summary>
        /// The code is i itself, with no offset or clamping.
        /// </summary>
        public static int GetNegativeSpaceUnicodeValue(int i)
        {
            return i;
        }

        #endregion
    }
}
