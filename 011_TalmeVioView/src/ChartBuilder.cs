/*
 * Supplies the styling and data-preparation helpers used when building charts: static colour
 * palettes and gradient lists, cleanup of blank (null) and error (NaN) values, histogram and
 * Pareto binning, and copying of template settings onto chart objects. Histogram data flows from a
 * workbook range through the numeric CalculateHistogram into HistogramCalculationResults and then
 * into labelled (label, count) pairs. Series values pass through TransformNullsAndErrors and
 * FormatEmptyPoints to fill or hide gaps. The CopySettings overloads cascade from chart to chart
 * areas to axes, grids, tick marks and labels, and separately overlay series and per-point
 * templates whose nullable members apply only when set. The palette properties are static arrays
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Web;
using TalmeVioAutoScaleSeries = TalmeVio.Model.Charting.IAutoScaleSeries;
using TalmeVio.Model;
using static TalmeVio.Model.BusinessChart;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;

namespace TalmeVio.View
{
    /// <summary>
    /// Most members are static. The CopySettings family is instance-based, and the label
    /// CopySettings and CopyFormatSettings are virtual, so a subclass can change how axis labels
    /// are styled.
    /// </summary>
    public class ChartBuilder
    {
        /// <summary>
        /// Values for a lightness adjustment: a positive step, none (null), or a negative step of
        /// the same size. The template overlays below copy a LightnessAdjustment onto points only
        /// when the template's value is non-null.
        /// </summary>
        public static readonly double? LightnessAdjustmentLight = 20;
        public static readonly double? LightnessAdjustmentNone = null;
        public static readonly double? LightnessAdjustmentDark = -20;

        //Gray 1
        public static Color ChartBorderColor { get; private set; } = Color.FromArgb(187, 187, 187);

        /// <summary>
        /// Axis lines use the same grey as the chart border; grid lines use a lighter grey.
        /// </summary>
        public static Color AxisLineColor { get; private set; } = Color.FromArgb(187, 187, 187);
        public static Color GridLineColor { get; private set; } = Color.FromArgb(238, 238, 238);

        //Series colors default schemes
        public static Color[] LineSeriesColors { get; private set; } = new[] {
            Color.FromArgb(24, 104, 207),
            Color.FromArgb(255, 127, 0),
            Color.FromArgb(60, 150, 26),
            Color.FromArgb(219, 0, 0),
            Color.FromArgb(82, 80, 84),
            Color.FromArgb(149, 138, 0),
            Color.FromArgb(146, 33, 32),
            Color.FromArgb(111, 56, 191),
        };

        /// <summary>
        /// GetColorPalette returns this list for every series type that SeriesIsLine reports as not
        /// a line (bars, columns, areas, pies), and LineSeriesColors for the rest. Both lists hold
        /// eight entries.
        /// </summary>
        public static Color[] NonLineSeriesColors { get; private set; } = new[] {
            Color.FromArgb(112, 149, 219),
            Color.FromArgb(255, 157, 67),
            Color.FromArgb(132, 186, 91),
            Color.FromArgb(235, 93, 93),
            Color.FromArgb(127, 133, 133),
            Color.FromArgb(204, 195, 116),
            Color.FromArgb(171, 104, 86),
            Color.FromArgb(144, 102, 176),
        };

        #region Color Schemes

        /// <summary>
        /// The scheme properties return their stored arrays themselves, so writing into an element
        /// changes that palette for every later chart in the process. ColorPalettes wraps each
        /// scheme under a localized name.
        /// </summary>
        public static Color[] BlueColorScheme { get; private set; } = new[] {
            Color.FromArgb(0xac, 0xcb, 0xf9),
            Color.FromArgb(0x24, 0x28, 0x52),
            Color.FromArgb(0x4a, 0x66, 0xac),
            Color.FromArgb(0x62, 0x9d, 0xd1),
            Color.FromArgb(0x29, 0x7f, 0xd5),
            Color.FromArgb(0x7f, 0x8f, 0xa9),
            Color.FromArgb(0x5a, 0xa2, 0xae),
            Color.FromArgb(0x9d, 0x90, 0xa0),
        };

        public static Color[] GreenColorScheme { get; private set; } = new[] {
            Color.FromArgb(0x54, 0x9e, 0x39),
            Color.FromArgb(0x8a, 0xb8, 0x33),
            Color.FromArgb(0xc0, 0xcf, 0x3a),
            Color.FromArgb(0x02, 0x96, 0x76),
            Color.FromArgb(0x4a, 0xb5, 0xc4),
            Color.FromArgb(0x09, 0x89, 0xb1),
            Color.FromArgb(0x87, 0x78, 0x52),
            Color.FromArgb(0x45, 0x5f, 0x51),
            };

        public static Color[] RedColorScheme { get; private set; } = new[] {
            Color.FromArgb(0xE8, 0x4C, 0x22),
            Color.FromArgb(0xFF, 0xBD, 0x47),
            Color.FromArgb(0xB6, 0x49, 0x26),
            Color.FromArgb(0xFF, 0x84, 0x27),
            Color.FromArgb(0xCC, 0x99, 0x00),
            Color.FromArgb(0xB2, 0x26, 0x00),
            Color.FromArgb(0xEE, 0xEC, 0xE1),
            Color.FromArgb(0x50, 0x50, 0x46),
        };

        public static Color[] GreyColorScheme { get; private set; } = new[] {
            Color.FromArgb(234, 234, 234),
            Color.FromArgb(221, 221, 221),
            Color.FromArgb(178, 178, 178),
            Color.FromArgb(150, 150, 150),
            Color.FromArgb(128, 128, 128),
            Color.FromArgb(95, 95, 95),
            Color.FromArgb(77, 77, 77),
            Color.FromArgb(51, 51, 51),
            };

        /// <summary>
        /// Each inner array becomes its own palette in ColorPalettes, numbered from 1 in array
        /// order, so appending a row adds a palette without touching the iterator.
        /// </summary>
        public static Color[][] AltColorSchemes { get; private set; } = new[]
        {
            new Color[]
            {
                Color.FromArgb(115, 115, 115),
                Color.FromArgb(241, 90, 096),
                Color.FromArgb(122, 195, 106),
                Color.FromArgb(90, 155, 212),
                Color.FromArgb(250, 167, 91),
                Color.FromArgb(158, 103, 171),
                Color.FromArgb(206, 112, 88),
                Color.FromArgb(215, 127, 180),
            },
            new Color[]
            {
                Color.FromArgb(068, 114, 196),
                Color.FromArgb(237, 125, 049),
                Color.FromArgb(165, 165, 165),
                Color.FromArgb(255, 192, 000),
                Color.FromArgb(091, 155, 213),
                Color.FromArgb(112, 173, 071),
                Color.FromArgb(231, 230, 230),
                Color.FromArgb(068, 084, 106),
            }
        };

        /// <summary>
        /// Rows of seven colours each, listed last in ColorPalettes with 1-based numbering. Code
        /// consuming palettes cannot assume the eight entries the single schemes carry.
        /// </summary>
        public static Color[][] ExcelColorSchemes { get; private set; } = new[]
        {
            new Color[]
            {
                Color.FromArgb(221, 217, 195),
                Color.FromArgb(219, 229, 241),
                Color.FromArgb(242, 220, 219),
                Color.FromArgb(235, 241, 221),
                Color.FromArgb(229, 224, 236),
                Color.FromArgb(219, 238, 243),
                Color.FromArgb(253, 234, 218),
            },
            new Color[]
            {
                Color.FromArgb(196, 189, 151),
                Color.FromArgb(184, 204, 228),
                Color.FromArgb(229, 185, 183),
                Color.FromArgb(215, 227, 188),
                Color.FromArgb(204, 193, 217),
                Color.FromArgb(183, 221, 232),
                Color.FromArgb(251, 213, 181),
            },
            new Color[]
            {
                Color.FromArgb(147, 137, 83),
                Color.FromArgb(149, 179, 215),
                Color.FromArgb(217, 150, 148),
                Color.FromArgb(195, 214, 155),
                Color.FromArgb(178, 162, 199),
                Color.FromArgb(146, 205, 220),
                Color.FromArgb(250, 192, 143),
            },
            new Color[]
            {
                Color.FromArgb(073, 068, 041),
                Color.FromArgb(054, 096, 146),
                Color.FromArgb(149, 055, 052),
                Color.FromArgb(118, 146, 060),
                Color.FromArgb(095, 073, 122),
                Color.FromArgb(049, 133, 155),
                Color.FromArgb(227, 108, 009),
            },
        };

        /// <summary>
        /// Seven-stop gradients whose fourth stop is the same near-white in every row, so each row
        /// runs from one hue through that neutral to another. GradientPalettes exposes each row
        /// plus a reversed copy.
        /// </summary>
        public static Color[][] AltColorGradients { get; private set; } = new[]
        {
            new Color[]
            {
                Color.FromArgb(217, 150, 148),
                Color.FromArgb(229, 185, 183),
                Color.FromArgb(242, 220, 219),
                Color.FromArgb(245, 245, 245),
                Color.FromArgb(198, 217, 240),
                Color.FromArgb(141, 179, 226),
                Color.FromArgb(084, 141, 212),
            },
            new Color[]
            {
                Color.FromArgb(217, 150, 148),
                Color.FromArgb(229, 185, 183),
                Color.FromArgb(242, 220, 219),
                Color.FromArgb(245, 245, 245),
                Color.FromArgb(235, 241, 221),
                Color.FromArgb(215, 227, 188),
                Color.FromArgb(195, 214, 155),
            },
            new Color[]
            {
                Color.FromArgb(250, 192, 143),
                Color.FromArgb(251, 213, 181),
                Color.FromArgb(253, 234, 218),
                Color.FromArgb(245, 245, 245),
                Color.FromArgb(198, 217, 240),
                Color.FromArgb(141, 179, 226),
                Color.FromArgb(084, 141, 212),
            },
        };

        /// <summary>
        /// A six-stop gradient running from pure red through white to pure blue; GradientPalettes
        /// also offers it reversed.
        /// </summary>
        public static Color[] HorizonGradientColors { get; private set; } = new[]
        {
            Color.FromArgb(255, 0, 0),
            Color.FromArgb(250, 128, 114),
            Color.FromArgb(255, 255, 255),
            Color.FromArgb(176, 224, 230),
            Color.FromArgb(100, 149, 237),
            Color.FromArgb(0, 0, 255),
        };

        /// <summary>
        /// The only palette scheme with ten entries; the other schemes hold seven or eight.
        /// </summary>
        public static Color[] PowerBiScheme { get; private set; } = new[] {
            Color.FromArgb(0x01, 0xb8, 0xaa),
            Color.FromArgb(0x37, 0x46, 0x49),
            Color.FromArgb(0xfd, 0x62, 0x5e),
            Color.FromArgb(0xf2, 0xc8, 0x0f),
            Color.FromArgb(0x5f, 0x6b, 0x6d),
            Color.FromArgb(0x8a, 0xd4, 0xeb),
            Color.FromArgb(0xfe, 0x96, 0x66),
            Color.FromArgb(0xa6, 0x69, 0x99),
            Color.FromArgb(0x35, 0x99, 0xb8),
            Color.FromArgb(0xe9, 0xbf, 0xbf),
        };

        /// <summary>
        /// The greys alternate between the darker and the lighter half of the range instead of
        /// running in order, so consecutive series never get neighbouring shades.
        /// </summary>
        public static Color[] IBCSGreyColorScheme { get; private set; } = new[]
        {
            Color.FromArgb(050, 050, 050),
            Color.FromArgb(150, 150, 150),
            Color.FromArgb(075, 075, 075),
            Color.FromArgb(175, 175, 175),
            Color.FromArgb(100, 100, 100),
            Color.FromArgb(200, 200, 200),
            Color.FromArgb(125, 125, 125),
            Color.FromArgb(225, 225, 225),
        };
        #endregion

        #region SeriesIsLine/GetColorPalette
        /// <summary>
        /// Returns true is the series is a line series
        /// </summary>
        /// <param name="type">Chart series type</param>
        /// <returns>True for line series</returns>
        public static bool SeriesIsLine(SeriesChartType type)
        {
            // Only the filled types are listed. Every other value, including types not named here,
            // falls to the default and counts as a line, so a filled type missing from this list
            // gets the line palette.
            switch (type)
            {
                // Bar, column, area and pie type charts
                case SeriesChartType.Bar:
                case SeriesChartType.StackedBar:
                case SeriesChartType.StackedBar100:
                case SeriesChartType.Column:
                case SeriesChartType.StackedColumn:
                case SeriesChartType.StackedColumn100:
                case SeriesChartType.Area:
                case SeriesChartType.SplineArea:
                case SeriesChartType.StackedArea:
                case SeriesChartType.StackedArea100:
                case SeriesChartType.Pie:
                case SeriesChartType.Doughnut:
                    return false;
                // Point and Stock share the default result; naming them does not change it.
                case SeriesChartType.Point:
                case SeriesChartType.Stock:
                default:
                    return true;
            }
        }

        /// <summary>
        /// Selects the most appropriate color selection for the provided series type
        /// </summary>
        /// <param name="type">The chart type</param>
        /// <returns>An array of colors by priority</returns>
        public static Color[] GetColorPalette(SeriesChartType type)
        {
            if (SeriesIsLine(type))
                return LineSeriesColors;
            else
                return NonLineSeriesColors;
        }
        /// <summary>
        /// Gets a suitable color palette for the provided chart def
        /// </summary>
        /// <param name="def">The chart def</param>
        /// <returns>the colors for this chart</returns>
        public static Color[] GetColorPalette(ChartDefs def)
        {
            // Builds a new array on each call, so callers may modify the result. W_Sideways gets
            // three colours and every other definition two.
            if (def == ChartDefs.W_Sideways)
                return new[] { Color.Gray, Color.DarkOrange, Color.DarkTurquoise };
            else
                return new[] { Color.Black, Color.DarkGray };
        }
        #endregion

        /// <summary>
        /// An iterator: each enumeration creates new ColorPalette objects and looks up their names
        /// in TextResources again. The order of the yield statements is the order of the sequence.
        /// </summary>
        public static IEnumerable<ColorPalette> ColorPalettes
        {
            get
            {
                yield return new ColorPalette(TextResources.GetString("colorPalette_Dark"), LineSeriesColors);
                yield return new ColorPalette(TextResources.GetString("colorPalette_Light"), NonLineSeriesColors);
                // The format string receives i + 1, so AltColorSchemes[0] is labelled with the
                // number 1.
                for (int i = 0; i < AltColorSchemes.Length; i++)
                    yield return new ColorPalette(string.Format(TextResources.GetString("colorPalette_StyleNFormat"), i + 1), AltColorSchemes[i]);
                yield return new ColorPalette(TextResources.GetString("colorPalette_Blue"), BlueColorScheme);
                yield return new ColorPalette(TextResources.GetString("colorPalette_Green"), GreenColorScheme);
                yield return new ColorPalette(TextResources.GetString("colorPalette_Red"), RedColorScheme);
                yield return new ColorPalette(TextResources.GetString("colorPalette_Grey"), GreyColorScheme);
                yield return new ColorPalette(TextResources.GetString("Power BI"), PowerBiScheme);
                yield return new ColorPalette(TextResources.GetString("IBCS Grey"), IBCSGreyColorScheme);
                for (int i = 0; i < ExcelColorSchemes.Length; i++)
                    yield return new ColorPalette(string.Format(TextResources.GetString("colorPalette_ExcelNFormat"), i + 1), ExcelColorSchemes[i]);
            }
        }

        public static IEnumerable<ColorPalette> GradientPalettes
        {
            get
            {
                yield return new ColorPalette(TextResources.GetString("colorGradient_Horizon"), HorizonGradientColors);
                // Enumerable.Reverse followed by ToArray builds a new reversed array and leaves
                // the shared static HorizonGradientColors in its stored order.
                yield return new ColorPalette(TextResources.GetString("colorGradient_HorizonReversed"), Enumerable.Reverse(HorizonGradientColors).ToArray());
                for (int i = 0; i < AltColorGradients.Length; i++)
                {
                    // Each gradient row yields its forward palette immediately followed by its
                    // reversed one, and both carry the same 1-based number.
                    yield return new ColorPalette(string.Format(TextResources.GetString("colorGradientExcelNFormat"), i + 1), AltColorGradients[i]);
                    yield return new ColorPalette(string.Format(TextResources.GetString("colorGradientExcelNReversedFormat"), i + 1), Enumerable.Reverse(AltColorGradients[i]).ToArray());
                }
            }
        }

        /// <summary>
        /// Replaces blanks (null) and errors (NaN) according to the blank-display mode and returns
        /// a new array of plain doubles; a null input gives null. A gap is settled only when the
        /// next real value appears, by filling the whole run since the previous real value. Leading
        /// and trailing gaps have no real value on one side, so blanks there stay 0 and errors stay
        /// NaN. In Break mode the method also writes null back into the caller's nullableArray for
        /// the points it clears.
        /// </summary>
        public static double[] TransformNullsAndErrors(double?[] nullableArray, DisplayBlanksType trans)
        {
            if (nullableArray == null)
                return null;

            // Zero mode needs no neighbours: nulls become 0 and NaN is copied unchanged.
            if (trans == DisplayBlanksType.Zero)
                return NullableArrayToDoubles(nullableArray);

            // Otherwise we need some interpolation of the entire value set
            double[] array = new double[nullableArray.Length];
            // lastValueIndex is the most recent real (non-null, non-NaN) value. The two has-flags
            // record whether the run since then held blanks and/or errors, and haveFirstValue
            // keeps a gap before the first real value from being filled.
            int lastValueIndex = 0;
            bool hasMissingValue = false;
            bool hasUnplottableValue = false;
            bool haveFirstValue = false;

            for (int i = 0; i < array.Length; i++)
            {
                // Blanks get a provisional 0, which stays unless a later fill overwrites it.
                if (nullableArray[i] == null && trans != DisplayBlanksType.Zero)
                {
                    array[i] = 0;
                    hasMissingValue = true;
                }
                else
                {
                    // At this point we have a valid value

                    // Get the non-string double value
                    array[i] = nullableArray[i] != null ? (double)nullableArray[i] : 0.0;

                    // NaN stays in the output for now; only the flag is raised.
                    if (double.IsNaN(array[i]))
                    {
                        hasUnplottableValue = true;
                    }
                    else
                    {
                        // If we found data points to which we can't assign numeric
                        // values between the two last found numeric values,
                        // assign a value based on BlanksAs Break or Interpolate
                        // right after we get the next numeric value.
                        if (haveFirstValue)
                        {
                            // The exclusive-or selects runs holding exactly one kind of gap.
                            // Errors alone are interpolated in any mode that reaches here, blanks
                            // alone only in Interpolate mode. For example, in Break mode [1, null,
                            // 3] keeps 0 at index 1, while [1, NaN, 3] becomes [1, 2, 3].
                            if ((hasMissingValue && trans == DisplayBlanksType.Interpolate) ^ hasUnplottableValue)
                            {
                                InterpolateSequence(array, lastValueIndex, i);
                            }
                            // Runs mixing blanks and errors fail the exclusive-or test, so they
                            // are handled here. Interpolate fills the whole run. Break zeroes
                            // every point in it and nulls the matching input entries, which turns
                            // the errors into blanks as well.
                            if (hasMissingValue && hasUnplottableValue)
                            {
                                switch (trans)
                                {
                                    case DisplayBlanksType.Interpolate:
                                        InterpolateSequence(array, lastValueIndex, i);
                                        break;

                                    case DisplayBlanksType.Break:
                                        for (int k = lastValueIndex + 1; k < i; k++)
                                        {
                                            // For missing and unplottable data points, set the values to
                                            // break the line and don't allow the points to be drawn
                                            array[k] = 0.0;
                                            nullableArray[k] = null;
                                        }
                                        break;
                                }
                            }
                        }
                        // Reached only for a real value: it closes the current run and starts a
                        // new one from this index.
                        hasMissingValue = false;
                        lastValueIndex = i;
                        haveFirstValue = true;
                        hasUnplottableValue = false;
                    }
                }
            }
            return array;
        }

        /// <summary>
        /// Null becomes 0; NaN and every other value are copied as they are.
        /// </summary>
        static double[] NullableArrayToDoubles(double?[] vals)
        {
            var res = new double[vals.Length];
            for (int i = 0; i < vals.Length; i++)
            {
                var val = vals[i];
                res[i] = val == null ? 0 : val.Value;
            }
            return res;
        }

        /// <summary>
        /// Fills the indices strictly between lastValueIndex and i along the straight line joining
        /// their values; the two endpoints must already be real and are not written. Example:
        /// array[2] = 10 and array[5] = 16 give a step of (16 − 10) / 3 = 2, so indices 3 and 4
        /// become 12 and 14.
        /// </summary>
        private static void InterpolateSequence(double[] array, int lastValueIndex, int i)
        {
            // Generate interpolated data points
            for (int k = lastValueIndex + 1; k < i; k++)
            {
                // Interpolate
                double interpolationValue = array[lastValueIndex];
                array[k] = (array[i] - interpolationValue) / (i - lastValueIndex) * (k - lastValueIndex) + interpolationValue;
            }
        }

        /// <summary>
        /// Returns the first non-null entry, or 0 for a null or all-null array. A NaN entry is
        /// non-null, so it can be the result.
        /// </summary>
        private static double GetValueInArray(double?[] a)
        {
            if (a == null)
                return 0;

            for (int i = 0; i < a.Length; i++)
            {
                var val = a[i];
                if (val != null)
                {
                    return val.Value;
                }
            }

            return 0;
        }

        /// <summary>
        /// Hides blank (null) or error (NaN) points in a series whose DataPoints already exist. Per
        /// chart type and blank mode it hides either just the marker and label, or also the point's
        /// colour and the next point's colour. Point i of series.Series.Points must match
        /// YValues[i]. A null YValues leaves the series untouched.
        /// </summary>
        public static void FormatEmptyPoints(TalmeVioAutoScaleSeries series, DisplayBlanksType displayBlanksAs)
        {
            var YValues = series.YValues;
            var YValuesSecondary = (double?[])null;
            var YValuesThird = (double?[])null;

            if (YValues == null)
                return;

            // The first non-null Y value; MakePointAndLinesTransparent writes it into every point
            // it hides, so hidden points take a value from the series instead of their own.
            double valueInArray = GetValueInArray(YValues);
            GetValueInArray(YValuesSecondary);
            GetValueInArray(YValuesThird);

            // Line and Spline treat runs of gaps at either end of the series differently from gaps
            // inside it, since an end run has real data on one side only.
            switch (series.Series.ChartType)
            {
                case SeriesChartType.Line:
                case SeriesChartType.Spline:
                    switch (displayBlanksAs)
                    {
                        default:
                        // Zero mode, also used for unlisted modes, touches only NaN points and
                        // leaves blanks to be drawn. Leading NaNs are hidden fully and interior
                        // NaNs lose only marker and label. The second loop hides trailing NaNs
                        // fully, from the end back to the first value that is real or null.
                        case DisplayBlanksType.Zero: // make error Y points transparent
                            {
                                bool leftend = true;
                                //make left error end invisible
                                for (int i = 0; i < YValues.Length; i++)
                                {
                                    // A blank counts as data here, so it ends the leading run just
                                    // as a real value does.
                                    if (YValues[i] == null || !double.IsNaN((double)YValues[i]))
                                    {
                                        leftend = false;
                                        continue;
                                    }

                                    if (leftend)
                                    {
                                        MakePointAndLinesTransparent(series, i, valueInArray);
                                    }
                                    else
                                    {
                                        MakePointOnlyTransparent(series, i);
                                    }
                                }

                                // make the right error end invisible
                                for (int i = YValues.Length - 1; i >= 0; i--)
                                {
                                    // if the point is not an error, exit
                                    if (YValues[i] == null || !double.IsNaN((double)YValues[i]))
                                        break;

                                    // Trailing points may already have been handled as interior
                                    // points by the first loop; this call adds the colour and
                                    // value changes on top.
                                    MakePointAndLinesTransparent(series, i, valueInArray);
                                }
                            }
                            break;

                        // Break mode hides every blank fully, wherever it is, clearing its colour
                        // and the next point's colour. Interior NaNs lose only marker and label,
                        // and leading and trailing runs of either kind are hidden fully. Example:
                        // [null, 5, NaN, 7, null] hides indices 0 and 4 fully and only the marker
                        // and label of index 2; index 0 takes the value 5.
                        case DisplayBlanksType.Break:
                            {
                                bool leftend = true;

                                //make left empty end invisible
                                for (int i = 0; i < YValues.Length; i++)
                                {
                                    if (YValues[i] != null && !double.IsNaN((double)YValues[i]))
                                    {
                                        leftend = false;
                                    }
                                    else
                                    {
                                        if (leftend || YValues[i] == null)
                                        {
                                            MakePointAndLinesTransparent(series, i, valueInArray);
                                        }
                                        else
                                        {
                                            MakePointOnlyTransparent(series, i);
                                        }
                                    }
                                }

                                // make the right empty end invisible
                                for (int i = YValues.Length - 1; i >= 0; i--)
                                {
                                    // if the point is not empty, exit
                                    if (YValues[i] != null && !double.IsNaN((double)YValues[i]))
                                        break;

                                    MakePointAndLinesTransparent(series, i, valueInArray);
                                }
                            }
                            break;

                        // Interpolate mode hides only leading and trailing runs of blanks or
                        // errors fully; interior gaps keep their colour and lose only marker and
                        // label.
                        case DisplayBlanksType.Interpolate: // make empty Y points transparent
                            {
                                bool leftend = true;
                                //make left empty end invisible
                                for (int i = 0; i < YValues.Length; i++)
                                {
                                    if (YValues[i] != null && !double.IsNaN((double)YValues[i]))
                                    {
                                        leftend = false;
                                    }
                                    else
                                    {
                                        if (leftend)
                                        {
                                            MakePointAndLinesTransparent(series, i, valueInArray);
                                        }
                                        else
                                        {
                                            MakePointOnlyTransparent(series, i);
                                        }
                                    }
                                }

                                // make the right empty end invisible
                                for (int i = YValues.Length - 1; i >= 0; i--)
                                {
                                    // if the point is not empty, exit
                                    if (YValues[i] != null && !double.IsNaN((double)YValues[i]))
                                        break;

                                    MakePointAndLinesTransparent(series, i, valueInArray);
                                }
                            }
                            break;
                    }
                    break;

                // Point and Bubble only hide markers, labels and marker images here, never point
                // colours.
                case SeriesChartType.Point:
                case SeriesChartType.Bubble:
                    if (series.Series.ChartType == SeriesChartType.Bubble && YValuesSecondary != null)
                    {
                        for (int i = 0; i < YValuesSecondary.Length; i++)
                        {
                            if (YValuesThird[i] == null || double.IsNaN((double)YValuesThird[i]))
                                MakePointOnlyTransparent(series, i);
                        }
                    }

                    switch (displayBlanksAs)
                    {
                        // Zero mode hides only NaN values; blanks stay visible.
                        case DisplayBlanksType.Zero: // make error Y points transparent
                            {
                                if (YValuesSecondary != null)
                                {
                                    for (int i = 0; i < YValuesSecondary.Length; i++)
                                    {
                                        if (YValuesSecondary[i] != null && double.IsNaN((double)YValuesSecondary[i]))
                                            MakePointOnlyTransparent(series, i);
                                    }
                                }

                                for (int i = 0; i < YValues.Length; i++)
                                {
                                    if (YValues[i] != null && double.IsNaN((double)YValues[i]))
                                        MakePointOnlyTransparent(series, i);
                                }
                            }
                            break;

                        // Break, Interpolate and any unlisted mode hide blanks and NaN values
                        // alike.
                        default:
                        case DisplayBlanksType.Break:
                            if (YValuesSecondary != null)
                            {
                                for (int i = 0; i < YValuesSecondary.Length; i++)
                                {
                                    if (YValuesSecondary[i] == null || double.IsNaN((double)YValuesSecondary[i]))
                                        MakePointOnlyTransparent(series, i);
                                }
                            }

                            for (int i = 0; i < YValues.Length; i++)
                            {
                                if (YValues[i] == null || double.IsNaN((double)YValues[i]))
                                    MakePointOnlyTransparent(series, i);
                            }
                            break;


                        case DisplayBlanksType.Interpolate:
                            if (YValuesSecondary != null)
                            {
                                for (int i = 0; i < YValuesSecondary.Length; i++)
                                {
                                    if (YValuesSecondary[i] == null || double.IsNaN((double)YValuesSecondary[i]))
                                        MakePointOnlyTransparent(series, i);
                                }
                            }

                            for (int i = 0; i < YValues.Length; i++)
                            {
                                if (YValues[i] == null || double.IsNaN((double)YValues[i]))
                                    MakePointOnlyTransparent(series, i);
                            }
                            break;
                    }
                    break;

                // Every remaining chart type, such as bars, columns, areas and pies, hides the
                // marker and label of each blank or NaN point, whatever the blank mode.
                default: // make empty Y points transparent
                    for (int i = 0; i < YValues.Length; i++)
                    {
                        if (YValues[i] == null || double.IsNaN((double)YValues[i]))
                            MakePointOnlyTransparent(series, i);
                    }
                    break;
            }
        }

        /// <summary>
        /// Hides point i fully: its colour, marker, marker border and label become transparent, and
        /// its first Y value is replaced by valueInArray. The next point's Color is also cleared;
        /// the bounds check skips that for the last point.
        /// </summary>
        private static void MakePointAndLinesTransparent(TalmeVioAutoScaleSeries series, int i, double valueInArray)
        {
            DataPointCollection points = series.Series.Points;
            DataPoint point1 = points[i];
            point1.Color = Color.Transparent;
            point1.MarkerBorderColor = Color.Transparent;
            point1.MarkerColor = Color.Transparent;
            point1.YValues[0] = valueInArray;
            point1.LabelForeColor = Color.Transparent;

            i++;

            if (i < points.Count)
            {
                points[i].Color = Color.Transparent;
            }
        }

        /// <summary>
        /// Hides only the marker, its border, the label text and any marker image; the point's
        /// Color and value are left as they are.
        /// </summary>
        private static void MakePointOnlyTransparent(TalmeVioAutoScaleSeries series, int i)
        {
            DataPoint point1 = series.Series.Points[i];
            point1.MarkerBorderColor = Color.Transparent;
            point1.MarkerColor = Color.Transparent;
            point1.LabelForeColor = Color.Transparent;
            point1.MarkerImage = null;
        }


        /// <summary>
        /// Bins the data with CalculateHistogram and, for Pareto charts, also returns each bin's
        /// cumulative share. The bins are sorted by count, largest first, and each Pareto entry is
        /// the running total divided by the grand total: counts 5, 3 and 2 give 0.5, 0.8 and 1.0.
        /// With IsPareto false, pareto is null and the bins keep the order CalculateHistogram
        /// produced.
        /// </summary>
        public static IEnumerable<Tuple<string, double>> CalculateHistogramOrPareto(Workbook book, string worksheet, string valuesRange, string categoriesRange, HistogramSettings settings, object NAValue, out IEnumerable<Tuple<string, double>> pareto)
        {
            var res = CalculateHistogram(book, worksheet, valuesRange, categoriesRange, settings, NAValue);

            if (settings.IsPareto)
            {
                // ToArray materialises the lazy histogram once, so the sum and the Pareto
                // projection read the same bins.
                res = res.OrderByDescending(v => v.Item2).ToArray();
                var sum = res.Sum(v => v.Item2);
                var runningtotal = 0.0;
                pareto = res.Select(v => { runningtotal += v.Item2; return Tuple.Create(v.Item1, runningtotal / sum); });
            }
            else
                pareto = null;

            return res;
        }
        /// <summary>
        /// An iterator, so the workbook range is read only when the result is enumerated. Category
        /// bins sum values per category label; every other bin type flattens the numeric values and
        /// bins them by magnitude.
        /// </summary>
        public static IEnumerable<Tuple<string, double>> CalculateHistogram(Workbook book, string worksheet, string valuesRange, string categoriesRange, HistogramSettings settings, object NAValue)
        {
            var values = book.Worksheets[worksheet].EvaluateRange(valuesRange);
            var vals = (object[,])values.ValueArray;

            if (settings.BinsType == HistogramSettings.BinsTypes.Category)
            {
                // Categories and values are paired cell by cell in row-major order, and Zip stops
                // at the shorter range. Pairs whose value is not a double are dropped, and a null
                // category keeps a null key.
                var categories = (object[,])book.Worksheets[worksheet].EvaluateRange(categoriesRange).ValueArray;

                // ignore non-double values
                var binnedvalues =
                    categories
                    .Cast<object>()
                    .Zip(vals.Cast<object>(), (c, v) => v is double ? Tuple.Create(c == null ? null : c.ToString(), (double)v) : null)
                    .Where(pair => pair != null);

                // Groups by category text and sums each group's values; groups come out in order
                // of first appearance.
                var groups = from pair in binnedvalues
                        group pair.Item2 by pair.Item1 into g
                        select Tuple.Create(g.Key, g.Sum());

                foreach (var v in groups)
                    yield return v;
            }
            else
            {
                // Nulls and cells equal to NAValue are skipped; any other non-double cell still
                // counts, as 0.0.
                var flatvalues = vals.Cast<object>().Where(o => o != null && !o.Equals(NAValue)).Select(o => o is double ? (double)o : 0.0).ToArray();

                // No usable values gives no bins at all, and it also keeps the numeric overload
                // from running on an empty array.
                if (flatvalues.Length == 0)
                    yield break;

                var calc = CalculateHistogram(flatvalues, settings);

                string numFmt;
                // When the axis format is linked, the first cell of the values range supplies the
                // number format. Either way it is then converted to a .NET format string for the
                // workbook's culture.
                if (settings.XAxisNumberFormatLinked)
                    numFmt = (string)(values[0, 0].NumberFormat);
                else
                    numFmt = settings.XAxisNumberFormat;

                numFmt = NumberFormatConvertor.ConvertExcelFormatStringToDotNet(numFmt, book.CurrentCulture);

                var res = CalculateHistogram(settings, calc, book.CurrentCulture, numFmt);
                foreach (var binCount in res)
                    yield return binCount;
            }
        }

        /// <summary>
        /// Turns raw bin counts into labelled pairs in display order: the underflow bin, the
        /// regular bins, then the overflow bin. Underflow and overflow appear only when they count
        /// something, while empty regular bins inside the range are still emitted. Example: From 0,
        /// BinWidth 2.5, counts [3, 1] and format "0.0" give ("[0.0, 2.5]", 3) and ("[2.5, 5.0]",
        /// 1).
        /// </summary>
        public static IEnumerable<Tuple<string, double>> CalculateHistogram(HistogramSettings settings, HistogramCalculationResults calc, CultureInfo currentCulture, string numFmt)
        {
            if (calc.UnderflowBinCount > 0)
                yield return Tuple.Create(("≤" + RoundBinLimit(settings.BinsUnderflowValue).ToString(numFmt, currentCulture)), (double)calc.UnderflowBinCount);

            double binFrom = calc.From;
            foreach (var count in calc.BinCounts)
            {
                // With overflow enabled, the upper limit of the last regular bin is clamped to the
                // overflow value, so that bin's label may span less than BinWidth.
                double binTo = binFrom + calc.BinWidth;
                if (settings.BinsOverflowEnabled && binTo > settings.BinsOverflowValue)
                    binTo = settings.BinsOverflowValue;

                //Excel: "[x,y]"
                yield return Tuple.Create(("[" + RoundBinLimit(binFrom).ToString(numFmt, currentCulture) +
                                    ", " + RoundBinLimit(binTo).ToString(numFmt, currentCulture) + "]"), (double)count);
                // Bin starts advance by repeated addition, so each limit equals From + k ×
                // BinWidth only up to floating-point rounding.
                binFrom += calc.BinWidth;
            }
            if (calc.OverflowBinCount > 0)
                yield return Tuple.Create((">" + RoundBinLimit(settings.BinsOverflowValue).ToString(numFmt, currentCulture)), (double)calc.OverflowBinCount);
        }

        /// <summary>
        /// Read-only result of binning: the underflow and overflow counts, the regular bin counts,
        /// the lower edge of the first regular bin and the common bin width. Only code in this
        /// assembly can create one.
        /// </summary>
        public class HistogramCalculationResults
        {
            internal HistogramCalculationResults(int underflowCount, int overflowCount, List<int> binCounts, double from, double binWidth)
            {
                UnderflowBinCount = underflowCount;
                OverflowBinCount = overflowCount;
                BinCounts = binCounts;
                From = from;
                BinWidth = binWidth;
            }
            public int UnderflowBinCount { get; private set; }
            public int OverflowBinCount { get; private set; }
            public List<int> BinCounts { get; private set; }
            public double From { get; private set; }
            public double BinWidth { get; private set; }
        }

        /// <summary>
        /// Computes bin width and counts for a non-empty array. Values at or below an enabled
        /// underflow limit go to the underflow bin, values above an enabled overflow limit to the
        /// overflow bin, and the rest into regular bins of width binSize measured from one origin.
        /// </summary>
        public static HistogramCalculationResults CalculateHistogram(double[] values, HistogramSettings settings)
        {
            double totCount = values.Length;

            double min = double.MaxValue, max = double.MinValue, sum = 0;
            for (int i = 0; i < totCount; i++)
            {
                min = Math.Min(min, values[i]);
                max = Math.Max(max, values[i]);
                sum += values[i];
            }

            double avg = sum / totCount;
            // Sample standard deviation, divided by n − 1; with a single value this is 0 / 0,
            // which is NaN.
            var std = Math.Sqrt(values.Sum(d => (d - avg) * (d - avg)) / (totCount - 1));

            double binSize;
            switch (settings.BinsType)
            {
                case HistogramSettings.BinsTypes.Automatic:
                default:
                    {
                        // Automatic width uses Scott's rule, 3.5 × standard deviation / n^(1/3),
                        // before rounding. Example: 8 values with standard deviation 2 give 3.5 ×
                        // 2 / 2 = 3.5. A NaN or zero result, as for one value or identical values,
                        // falls back to width 1.
                        binSize = RoundBinSize(3.5 * std / Math.Pow(totCount, 1.0 / 3.0));
                        if (double.IsNaN(binSize) || binSize == 0)
                            binSize = 1.0;
                    }
                    break;
                // Manual width is used exactly as configured.
                case HistogramSettings.BinsTypes.Manual:
                    binSize = settings.BinWidthValue;
                    break;
                // Number mode splits the range into BinsCountValue bins. Each enabled underflow or
                // overflow bin counts as one of them and replaces the data extreme as that edge.
                // Example: 5 bins with underflow 10 and overflow 50 leave 3 regular bins of width
                // 40 / 3 ≈ 13.33.
                case HistogramSettings.BinsTypes.Number:
                    {
                        int n = settings.BinsCountValue;
                        double leftBin;
                        if (settings.BinsUnderflowEnabled)
                        {
                            leftBin = settings.BinsUnderflowValue;
                            n--;
                        }
                        else
                            leftBin = min;

                        double rightBin;
                        if (settings.BinsOverflowEnabled)
                        {
                            rightBin = settings.BinsOverflowValue;
                            n--;
                        }
                        else
                            rightBin = max;

                        // At least one regular bin remains even when the underflow and overflow
                        // bins use up the requested count.
                        if (n < 1)
                            n = 1;

                        binSize = (rightBin - leftBin) / n;
                    }

                    break;
            }

            int underflowBinCount = 0;
            int overflowBinCount = 0;

            // Regular bins start where their labels start: at the underflow limit when some
            // values fall at or below it, otherwise at the data minimum.
            var binOrigin = (settings.BinsUnderflowEnabled && min <= settings.BinsUnderflowValue) ? settings.BinsUnderflowValue : min;

            var binCounts = new List<int>();
            for (int i = 0; i < totCount; i++)
            {
                var v = values[i];

                // Underflow is tested first, so a value meeting both limits counts as underflow.
                // The underflow limit is inclusive (≤) and the overflow limit exclusive (>).
                if (settings.BinsUnderflowEnabled && v <= settings.BinsUnderflowValue)
                    underflowBinCount++;
                else if (settings.BinsOverflowEnabled && v > settings.BinsOverflowValue)
                    overflowBinCount++;
                else
                {
                    // Bin indices are measured from the same origin as the bin labels.
                    var totBinIndex = (v - binOrigin) / binSize;
                    // Every regular value is at least binOrigin, so the quotient is non-negative
                    // and the cast truncates like a floor.
                    var binIndex = (int)totBinIndex;

                    // A value on an upper bin edge, within 1e-7 of a whole number of widths, moves
                    // down one bin to match the closed [from, to] labels. Example: origin 0, width
                    // 2.5 and v = 5 give 2.0, so index 2 becomes 1 and the value is counted in
                    // [2.5, 5]. The binIndex > 0 test keeps the minimum in bin 0.
                    if (binIndex > 0 && (totBinIndex - binIndex) < 1e-7)
                        binIndex--;

                    // The list grows on demand with zero counts, so it ends at the highest
                    // occupied bin and keeps any empty bins below it.
                    while (binCounts.Count <= binIndex)
                        binCounts.Add(0);
                    binCounts[binIndex]++;
                }
            }


            // Equals binOrigin: the underflow bin has entries exactly when the limit is enabled
            // and at or above the data minimum.
            var binFrom = underflowBinCount > 0 ? settings.BinsUnderflowValue : min;

            return new HistogramCalculationResults(underflowBinCount, overflowBinCount, binCounts, binFrom, binSize);
        }


        /// <summary>
        /// Rounds an automatic width through the helper with a precision argument of 2.
        /// </summary>
        private static double RoundBinSize(double d)
        {
            return SmallMultipleCharts.MathExtensions.RoundToSignificantDigits(d, 2);
        }

        /// <summary>
        /// Returns its input, so labels show the computed limits as formatted by numFmt.
        /// </summary>
        private static double RoundBinLimit(double d)
        {
            return d;
        }

        /// <summary>
        /// A range-backed variable is accepted only when its range holds a number; any other
        /// IVariable&lt;double&gt;, including null, passes.
        /// </summary>
        protected static bool DoubleVariableIsOK(IVariable<double> v)
        {
            var r = v as DoubleRangeVariable;
            return r == null || r.Range.ValueType == CellValueTypes.Number;
        }

        /// <summary>
        /// Applies the template's manual axis limits to every given chart area. A limit counts only
        /// when it is not automatic and passes DoubleVariableIsOK, and X limits also need a numeric
        /// X axis, judged from the Y axis series template's type. A pair with min ≥ max is dropped
        /// as a whole: Y minimum 10 with maximum 5 sets neither.
        /// </summary>
        internal static void SetupMinMax(ChartTemplate template, IEnumerable<ChartArea> chartAreas)
        {
            bool hasMinY = !template.ChartArea.AxisY.MinimumAuto && DoubleVariableIsOK(template.ChartArea.AxisY.Minimum),
                  hasMaxY = !template.ChartArea.AxisY.MaximumAuto && DoubleVariableIsOK(template.ChartArea.AxisY.Maximum);

            var hasNumericalXAxis = TalmeVio.Model.Charting.Extensions.XAxisIsNumeric(template.ChartArea.AxisY.SeriesTemplate.Type);

            bool hasMinX = hasNumericalXAxis && !template.ChartArea.AxisX.MinimumAuto && DoubleVariableIsOK(template.ChartArea.AxisX.Minimum),
                  hasMaxX = hasNumericalXAxis && !template.ChartArea.AxisX.MaximumAuto && DoubleVariableIsOK(template.ChartArea.AxisX.Maximum);

            bool hasMinY2 = !template.ChartArea.AxisY2.MinimumAuto && DoubleVariableIsOK(template.ChartArea.AxisY2.Minimum),
                  hasMaxY2 = !template.ChartArea.AxisY2.MaximumAuto && DoubleVariableIsOK(template.ChartArea.AxisY2.Maximum);

            if ((hasMinY && hasMaxY) && (template.ChartArea.AxisY.Minimum.Value >= template.ChartArea.AxisY.Maximum.Value))
                hasMinY = hasMaxY = false;

            if ((hasMinX && hasMaxX) && (template.ChartArea.AxisX.Minimum.Value >= template.ChartArea.AxisX.Maximum.Value))
                hasMinX = hasMaxX = false;

            if ((hasMinY2 && hasMaxY2) && (template.ChartArea.AxisY2.Minimum.Value >= template.ChartArea.AxisY2.Maximum.Value))
                hasMinY2 = hasMaxY2 = false;

            // Areas are left untouched when no limit survives.
            if (hasMinY || hasMaxY || hasMinY2 || hasMaxY2 || hasMinX || hasMaxX)
            {
                foreach (var ca in chartAreas)
                {
                    if (hasMinY)
                        ca.AxisY.Minimum = template.ChartArea.AxisY.Minimum.Value;
                    if (hasMaxY)
                        ca.AxisY.Maximum = template.ChartArea.AxisY.Maximum.Value;

                    if (hasMinX)
                        ca.AxisX.Minimum = template.ChartArea.AxisX.Minimum.Value;
                    if (hasMaxX)
                        ca.AxisX.Maximum = template.ChartArea.AxisX.Maximum.Value;

                    if (hasMinY2)
                        ca.AxisY2.Minimum = template.ChartArea.AxisY2.Minimum.Value;
                    if (hasMaxY2)
                        ca.AxisY2.Maximum = template.ChartArea.AxisY2.Maximum.Value;
                }
            }
        }

        /// <summary>
        /// Styles the chart's own background and then every chart area it holds.
        /// </summary>
        public void CopySettings(Chart chart, ChartTemplate ChartTemplate)
        {
            CopySettings(chart, ChartTemplate, chart.ChartAreas);
        }

        /// <summary>
        /// Only the chart's background settings come from the chart template; every listed area
        /// receives the template's single ChartArea.
        /// </summary>
        public void CopySettings(Chart chart, ChartTemplate ChartTemplate, IEnumerable<ChartArea> areas)
        {
            chart.BackColor = ChartTemplate.BackColor;
            chart.BackGradientStyle = ChartTemplate.BackGradientStyle;
            chart.BackHatchStyle = ChartTemplate.BackHatchStyle;
            chart.BackSecondaryColor = ChartTemplate.BackSecondaryColor;

            foreach (var ca in areas)
            {
                CopySettings(ca, ChartTemplate.ChartArea);
            }
        }

        /// <summary>
        /// Copies the area background, then each of the four axes from its matching axis template.
        /// </summary>
        public void CopySettings(ChartArea area, ChartAreaTemplate ChartAreaTemplate)
        {
            area.BackColor = ChartAreaTemplate.BackColor;
            area.BackGradientStyle = ChartAreaTemplate.BackGradientStyle;
            area.BackHatchStyle = ChartAreaTemplate.BackHatchStyle;
            area.BackSecondaryColor = ChartAreaTemplate.BackSecondaryColor;

            CopySettings(area.AxisX, ChartAreaTemplate.AxisX);
            CopySettings(area.AxisX2, ChartAreaTemplate.AxisX2);
            CopySettings(area.AxisY, ChartAreaTemplate.AxisY);
            CopySettings(area.AxisY2, ChartAreaTemplate.AxisY2);
        }

        /// <summary>
        /// Copies the axis line, grids, tick marks and labels in turn, then the reversed flag and
        /// the crossing point.
        /// </summary>
        public void CopySettings(Axis axis, AxisTemplate StyleAxis)
        {
            CopySettings(StyleAxis, axis);
            CopySettings(StyleAxis.MajorGrid, axis.MajorGrid);
            CopySettings(StyleAxis.MinorGrid, axis.MinorGrid);
            CopySettings(StyleAxis.MajorTick, axis.MajorTickMark);
            CopySettings(StyleAxis.MinorTick, axis.MinorTickMark);

            // Label copying depends on the axis's current label style and is skipped when it is
            // disabled. X axes receive interval settings and format, while Y axes receive only the
            // format, so their label intervals stay as they were.
            if (axis.LabelStyle.Enabled)
            {
                if (axis.Type == AxisName.X || axis.Type == AxisName.X2)
                {
                    CopySettings(StyleAxis.LabelStyle, axis.LabelStyle);
                }
                else
                {
                    CopyFormatSettings(StyleAxis.LabelStyle, axis.LabelStyle);
                }
            }

            axis.IsReversed = StyleAxis.IsReversed;

            // The crossing is set only for a manual, numeric value; otherwise the axis keeps its
            // current crossing.
            if (!StyleAxis.CrossingAuto && DoubleVariableIsOK(StyleAxis.Crossing))
                axis.Crossing = StyleAxis.Crossing.Value;
        }

        /// <summary>
        /// Maps the template flag to True or False, never Auto. A disabled axis keeps its other
        /// properties unchanged.
        /// </summary>
        public void CopySettings(AxisTemplate From, Axis To)
        {
            To.Enabled = From.Enabled ? AxisEnabled.True : AxisEnabled.False;
            if (To.Enabled != AxisEnabled.False)
            {
                To.LineColor = From.LineColor;
                To.LineStyle = From.LineStyle;
                To.LineWidth = From.LineWidth;
                To.IsMarginVisible = From.IsMarginVisible;

                To.Interval = From.Interval;
                To.IntervalType = From.IntervalType;

                To.IntervalOffset = From.IntervalOffset;
                To.IntervalOffsetType = From.IntervalOffsetType;

                // Fit style is fixed rather than taken from the template: labels may shrink their
                // font and turn in 90-degree steps.
                To.LabelAutoFitStyle = LabelAutoFitStyles.DecreaseFont | LabelAutoFitStyles.LabelsAngleStep90;
            }
        }

        /// <summary>
        /// Line style and interval settings are copied only for enabled grid lines.
        /// </summary>
        public void CopySettings(GridLineTemplate From, GridLine To)
        {
            To.Enabled = From.Enabled;
            if (To.Enabled)
            {
                To.LineColor = From.LineColor;
                To.LineDashStyle = From.LineStyle;
                To.LineWidth = From.LineWidth;

                To.Interval = From.Interval;
                To.IntervalType = From.IntervalType;

                To.IntervalOffset = From.IntervalOffset;
                To.IntervalOffsetType = From.IntervalOffsetType;
            }
        }

        /// <summary>
        /// Same pattern for tick marks, with their size and tick mark style added.
        /// </summary>
        public void CopySettings(TickMarkTemplate From, TickMark To)
        {
            To.Enabled = From.Enabled;
            if (To.Enabled)
            {
                To.LineColor = From.LineColor;
                To.LineDashStyle = From.LineStyle;
                To.LineWidth = From.LineWidth;
                To.Size = From.Size;
                To.TickMarkStyle = From.Style;

                To.Interval = From.Interval;
                To.IntervalType = From.IntervalType;

                To.IntervalOffset = From.IntervalOffset;
                To.IntervalOffsetType = From.IntervalOffsetType;
            }
        }

        /// <summary>
        /// Sets intervals and then calls CopyFormatSettings, which repeats the Enabled assignment
        /// before styling.
        /// </summary>
        public virtual void CopySettings(LabelTemplate From, LabelStyle To)
        {
            To.Enabled = From.Enabled;
            if (To.Enabled)
            {
                To.Interval = From.Interval;
                To.IntervalType = From.IntervalType;

                To.IntervalOffset = From.IntervalOffset;
                To.IntervalOffsetType = From.IntervalOffsetType;

                CopyFormatSettings(From, To);
            }
        }

        /// <summary>
        /// Styles an enabled label: the font when the template's font is valid, the colour, angle,
        /// truncation, end-label and staggering flags, and the format string.
        /// </summary>
        public virtual void CopyFormatSettings(LabelTemplate From, LabelStyle To)
        {
            To.Enabled = From.Enabled;

            if (To.Enabled)
            {
                if (From.Format.FontValid)
                {
                    // The label's current Font is disposed before GetFont supplies the
                    // replacement.
                    To.Font?.Dispose();
                    To.Font = From.Format.GetFont();
                }
                // An empty template colour falls back to black.
                To.ForeColor = From.Format.ForeColor.IsEmpty ? Color.Black : From.Format.ForeColor;
                To.Angle = From.Format.Orientation;

                To.TruncatedLabels = From.TruncatedLabels;
                To.IsEndLabelVisible = From.IsEndLabelVisible;
                To.IsStaggered = From.IsStaggered;

                To.Format = From.FormatString;
            }
        }

        /// <summary>
        /// Applies a series template with palette colours. Template colours act only as switches:
        /// an empty one gives Transparent and any other gives the colour passed in. For example, a
        /// non-empty Color and an empty BorderColor yield Color = color and BorderColor =
        /// Transparent. BackSecondaryColor follows the same switch with color2 and Color.Empty.
        /// </summary>
        public void CopySettings(SeriesTemplate From, Series To, Color color, Color color2, bool allowFast)
        {
            var ct = From.Type;

            //HACK: to get proper marker behaviour at high speed, we must make it so points have no real markers
            if (allowFast && From.MarkerStyleEx == MarkerStyleEx.None)
            {
                // With allowFast and no extended marker, Point and Line become FastPoint and
                // FastLine; every other type keeps its type.
                if (ct == SeriesChartType.Point)
                    ct = SeriesChartType.FastPoint;
                else if (ct == SeriesChartType.Line)
                    ct = SeriesChartType.FastLine;
            }

            To.ChartType = ct;
            To.Color = From.Color.IsEmpty ? Color.Transparent : color;
            To.BorderColor = From.BorderColor.IsEmpty ? Color.Transparent : color;
            To.BorderDashStyle = From.BorderStyle;
            To.BorderWidth = From.BorderWidth;
            To.MarkerColor = From.MarkerColor.IsEmpty ? Color.Transparent : color;
            To.MarkerStyle = From.MarkerStyle;
            To.MarkerSize = From.MarkerSize;
            To.BackSecondaryColor = From.Color.IsEmpty ? Color.Empty : color2;

            GradientStyle b;
            ChartHatchStyle c;

            // The template derives gradient and hatch styles together through out parameters.
            From.CalculateBackStyles(out b, out c);

            To.BackGradientStyle = b;
            To.BackHatchStyle = c;

            // Label colours are copied only together with a valid font, and the series' previous
            // Font is disposed first.
            if (From.LabelFormat.FontValid)
            {
                To.Font?.Dispose();
                To.Font = From.LabelFormat.GetFont();
                To.LabelForeColor = From.LabelFormat.ForeColor;
                To.LabelBackColor = From.LabelFormat.BackColor;
            }

            // Custom attributes are written by key, replacing existing values of the same name and
            // leaving other attributes in place.
            foreach (var kv in From.CustomAttributes)
                To[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Overlays a custom template on a series. The chart type changes only when
        /// copyFormattingOnly is false and the template names one; the series is then formatted
        /// through its IDataPointCustomProperties view.
        /// </summary>
        public void CopySettings(ChartTemplate chartTemplate, CustomSeriesTemplate From, Series To, bool copyFormattingOnly)
        {
            if (!copyFormattingOnly && From.ChartType != null)
            {
                To.ChartType = From.ChartType.Value;
            }

            CopySettings(chartTemplate, From, To, (IDataPointCustomProperties)To);
        }

        /// <summary>
        /// Applies the same overlay to each given point; ser supplies the series colours used when
        /// resolving colour sentinels.
        /// </summary>
        public void CopySettings(ChartTemplate chartTemplate, CustomSeriesTemplate From, Series ser, IEnumerable<IDataPointCustomProperties> To)
        {
            foreach (var p in To)
                CopySettings(chartTemplate, From, ser, p);
        }

        /// <summary>
        /// Every template member is nullable and applied only when set, so unset members leave the
        /// target's value as it was. Colour members pass through the Resolve helpers, which turn
        /// sentinel values into real colours.
        /// </summary>
        public void CopySettings(ChartTemplate chartTemplate, CustomSeriesTemplate From, Series ser, IDataPointCustomProperties To)
        {
            if (From.Color != null)
            {
                To.Color = ResolveColor(chartTemplate, From, ser, To);
            }
            if (From.BorderColor != null)
            {
                To.BorderColor = ResolveBorderColor(chartTemplate, From, ser, To);
            }
            if (From.BorderStyle != null)
            {
                To.BorderDashStyle = From.BorderStyle.Value;
            }
            if (From.BorderWidth != null)
            {
                To.BorderWidth = From.BorderWidth.Value;
            }
            // A marker colour also sets the marker border to match. An explicit MarkerBorderColor
            // further down then overrides it, so the order of these blocks matters.
            if (From.MarkerColor != null)
            {
                To.MarkerColor = ResolveMarkerColor(chartTemplate, From, ser, To);
                To.MarkerBorderColor = To.MarkerColor;
            }
            if (From.MarkerStyle != null)
            {
                To.MarkerStyle = From.MarkerStyle.Value;
            }
            if (From.MarkerSize != null)
            {
                To.MarkerSize = From.MarkerSize.Value;
            }
            // Resolved after the marker colour above, so a series-colour sentinel here can fall
            // back to the marker colour just set.
            if (From.MarkerBorderColor != null)
            {
                To.MarkerBorderColor = ResolveMarkerBorderColor(chartTemplate, From, ser, To);
            }
            if (From.MarkerBorderWidth != null)
            {
                To.MarkerBorderWidth = From.MarkerBorderWidth.Value;
            }
            if (From.FillPattern != null)
            {
                To.FillPattern = From.FillPattern.Value;
            }
            if (From.FillColor != null)
            {
                To.FillColor = From.FillColor.Value;
            }
            if (From.LightnessAdjustment != null)
            {
                To.LightnessAdjustment = From.LightnessAdjustment.Value;
            }
        }

        /// <summary>
        /// Candidates in order of precedence: chart area background, chart background, then white,
        /// handed to GetVisibleColor.
        /// </summary>
        private static Color GetBackgroundColor(ChartTemplate chartTemplate)
        {
            return new[] { chartTemplate.ChartArea.BackColor, chartTemplate.BackColor, Color.White }.GetVisibleColor();
        }

        /// <summary>
        /// The four Resolve helpers list candidate colours from most to least specific: the point's
        /// own property, the series' property, then for borders and markers the broader fill
        /// colours.
        /// </summary>
        private static Color ResolveColor(ChartTemplate chartTemplate, CustomSeriesTemplate From, Series ser, IDataPointCustomProperties To)
        {
            var color = ResolveColorFromTemplate(
                From.Color.Value,
                chartTemplate, To.Color, ser.Color);
            return color;
        }

        private static Color ResolveBorderColor(ChartTemplate chartTemplate, CustomSeriesTemplate From, Series ser, IDataPointCustomProperties To)
        {
            var color = ResolveColorFromTemplate(
                From.BorderColor.Value,
                chartTemplate, To.BorderColor, ser.BorderColor, To.Color, ser.Color);
            return color;
        }

        private static Color ResolveMarkerColor(ChartTemplate chartTemplate, CustomSeriesTemplate From, Series ser, IDataPointCustomProperties To)
        {
            var color = ResolveColorFromTemplate(
                From.MarkerColor.Value,
                chartTemplate, To.MarkerColor, ser.MarkerColor, To.Color, ser.Color);
            return color;
        }

        private static Color ResolveMarkerBorderColor(ChartTemplate chartTemplate, CustomSeriesTemplate From, Series ser, IDataPointCustomProperties To)
        {
            var color = ResolveColorFromTemplate(
                From.MarkerBorderColor.Value,
                chartTemplate, To.MarkerBorderColor, ser.MarkerBorderColor, To.MarkerColor, ser.MarkerColor, To.Color, ser.Color);
            return color;
        }

        /// <summary>
        /// Resolves two sentinels: SeriesColor picks from the candidates and BackgroundColor
        /// returns the chart background. Any other colour is returned unchanged.
        /// </summary>
        private static Color ResolveColorFromTemplate(Color fromColor, ChartTemplate chartTemplate, params Color[] seriesColors)
        {
            if (fromColor == CustomSeriesTemplate.SeriesColor)
            {
                var bgCol = GetBackgroundColor(chartTemplate);

                // When a candidate equals the background, the remaining ones are tried first so
                // the result differs from it. If they yield only Color.Empty, the full list is
                // used.
                if (seriesColors.Contains(bgCol))
                {
                    // try to return something that is visible on top of the background
                    var alternateColor = seriesColors.Where(c => !c.EqualsArgb(bgCol)).GetVisibleColor();
                    if (alternateColor != Color.Empty)
                        return alternateColor;
                }

                return seriesColors.GetVisibleColor();
            }
            if (fromColor == CustomSeriesTemplate.BackgroundColor)
            {
                return GetBackgroundColor(chartTemplate);
            }
            return fromColor;
        }

        /// <summary>
        /// Forwards with the wrapped series and its extended type.
        /// </summary>
        public void CopySettingsForSeriesType(ChartTemplate chartTemplate, CustomSeriesTemplate From, TalmeVioAutoScaleSeries ser, IDataPointCustomProperties To)
        {
            CopySettingsForSeriesType(chartTemplate, From, ser.Series, ser.TypeEx, To);
        }

        /// <summary>
        /// Applies a template with different members per kind of series. Line series and bullet
        /// markers get marker settings, and all others get fill colour, border colour and dash
        /// style. Border width comes from LineBorderWidth for the first group and BorderWidth for
        /// the second; fill pattern and lightness apply to both.
        /// </summary>
        public void CopySettingsForSeriesType(ChartTemplate chartTemplate, CustomSeriesTemplate From, Series ser, SeriesChartTypeEx typeEx, IDataPointCustomProperties To)
        {
            var isLineChart = SeriesIsLine(ser.ChartType);
            // Bullet is the only extended type handled as a marker chart.
            var isMarkerChart = typeEx == SeriesChartTypeEx.Bullet;

            if (isLineChart || isMarkerChart)
            {
                if (From.MarkerColor != null)
                {
                    To.MarkerColor = ResolveMarkerColor(chartTemplate, From, ser, To);
                    To.MarkerBorderColor = To.MarkerColor;
                }

                // With this flag set, marker style and size are filled in only where the point
                // hides its marker (style None or size 0), so visible markers keep their own
                // settings.
                if (From.MarkerVisiblityOverrideOnlyWhenHidden)
                {
                    if (From.MarkerStyle != null && To.MarkerStyle == MarkerStyle.None)
                    {
                        To.MarkerStyle = From.MarkerStyle.Value;
                    }
                    if (From.MarkerSize != null && To.MarkerSize == 0)
                    {
                        To.MarkerSize = From.MarkerSize.Value;
                    }
                }
                else
                {
                    if (From.MarkerStyle != null)
                    {
                        To.MarkerStyle = From.MarkerStyle.Value;
                    }
                    if (From.MarkerSize != null)
                    {
                        To.MarkerSize = From.MarkerSize.Value;
                    }
                }
                if (From.MarkerBorderColor != null)
                {
                    To.MarkerBorderColor = ResolveMarkerBorderColor(chartTemplate, From, ser, To);
                }
                if (From.MarkerBorderWidth != null)
                {
                    // -1 means derive the width: 1 for bullet markers, otherwise the point's
                    // BorderWidth as it stands before the border width below is applied.
                    if (From.MarkerBorderWidth.Value == -1)
                    {
                        if (isMarkerChart)
                            To.MarkerBorderWidth = 1;
                        else
                            To.MarkerBorderWidth = To.BorderWidth;
                    }
                    else
                    {
                        To.MarkerBorderWidth = From.MarkerBorderWidth.Value;
                    }
                }
            }
            else
            {
                if (From.Color != null)
                {
                    To.Color = ResolveColor(chartTemplate, From, ser, To);
                }
                if (From.BorderColor != null)
                {
                    To.BorderColor = ResolveBorderColor(chartTemplate, From, ser, To);
                }
                if (From.BorderStyle != null)
                {
                    To.BorderDashStyle = From.BorderStyle.Value;
                }
            }

            var borderWidth = (isLineChart || isMarkerChart) ? From.LineBorderWidth : From.BorderWidth;
            if (borderWidth != null)
            {
                To.BorderWidth = borderWidth.Value;
            }
            if (From.FillPattern != null)
            {
                To.FillPattern = From.FillPattern.Value;
            }

            if (From.LightnessAdjustment != null)
            {
                To.LightnessAdjustment = From.LightnessAdjustment.Value;
            }
        }


        /// <summary>
        /// A non-empty cell background colours the fill, border, marker and marker border alike; an
        /// empty one changes nothing.
        /// </summary>
        public void CopySettings(CellFormat From, IDataPointCustomProperties To)
        {
            if (From.BackColor != Color.Empty)
                To.Color = To.BorderColor = To.MarkerColor = To.MarkerBorderColor = From.BackColor;
        }

        /// <summary>
        /// For Line, Spline and FastLine, reports that "colors", "borderWidths" and "borderStyles"
        /// cannot vary per point; every other combination is reported as supported.
        /// </summary>
        public static bool ChartJsSupportsPropPerPoint(SeriesChartType chartType, string propName)
        {
            if ((chartType == SeriesChartType.Line) ||
                (chartType == SeriesChartType.Spline) ||
                (chartType == SeriesChartType.FastLine))
            {
                if (propName == "colors" || propName == "borderWidths" || propName == "borderStyles")
                    return false;
            }

            return true;
        }
    }
}
