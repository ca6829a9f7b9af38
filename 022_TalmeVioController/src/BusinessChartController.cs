/*
 * Builds the parts, series, styles and templates of a business chart from a chosen chart
 * definition. It also offers static helpers that guess a data block around a worksheet cell and
 * produce sample data tables. SetupParts is the main path: it resolves a category column and a run
 * of numeric columns from either a worksheet range or a query schema, then clears the chart. It
 * then calls AddPartAndSeries and AddSeriesToPart, which create each part, add it to the layout,
 * set up its template and apply per-series point styles. Last, it applies default axis appearance
 * and fills in any marker sizes and styles the series still lack.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Resources;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Holds the chart being configured and the data engine used to read query schemas. Every setup
    /// method writes into Chart's parts, series and layout.
    /// </summary>
    public class BusinessChartController
    {
        /// <summary>
        /// Used both when the arrow style is first created and as the fallback in GetMarkerSize, so
        /// the two sizes match.
        /// </summary>
        private const int DefaultArrowMarkerSize = 16;
        /// <summary>
        /// Used for the lolliplot "series" style and as the fallback size for lolliplot series in
        /// Rebase parts.
        /// </summary>
        private const int DefaultLolliplotMarkerSize = 14;
        /// <summary>
        /// Written into the StickWidth custom attribute of lolliplot series as an invariant-culture
        /// string.
        /// </summary>
        private const int DefaultLolliplotStickWidth = 4;

        public BusinessChart Chart { get; private set; }
        public DataEngine DataEngine { get; private set; }

        /// <summary>
        /// The workbook is kept only for its language, which GetString uses to pick localized
        /// caption text.
        /// </summary>
        public BusinessChartController(DataEngine de, Workbook wb, BusinessChart chart)
        {
            DataEngine = de;
            Chart = chart;
            _wb =wb;
        }

        /// <summary>
        /// Looks up localized caption fragments in the workbook's language, such as the "Variance"
        /// and "Cumulative" prefixes used in series captions.
        /// </summary>
        private string GetString(string resCode)
        {
            return TextResources.GetString(resCode, _wb.LangID);
        }

        private Workbook _wb;

        #region Auto Setup

        /// <summary>
        /// Expands a seed cell to the surrounding block of non-empty cells and guesses whether its
        /// first row holds headers. It always reports vertical columns, and it reads cell types
        /// only.
        /// </summary>
        public static void GuessData(Range cell, BusinessChart.ChartDefs def,
            out Range dataRange, out bool hasHeaders, out bool colAreVertical)
        {
            // Only the top-left cell of a multi-cell selection is used as the seed.
            if (cell.Count > 1)
                cell = cell[0, 0];             // Only search around 1 cell

            // For the waterfall definition, an empty seed cell is moved one column right before
            // the search starts.
            if (cell.ValueType == CellValueTypes.Empty &&
                HasWaterfall(def))
                cell = cell.Offset(1, Directions.Horizontal);         // start at the next column

            // here we need to guess the orientation of the data
            colAreVertical = true;
            // Offset with -1 moves up or left and +1 moves down or right along the named
            // direction, so these two values only pick the axis of each walk.
            var dn = Directions.Vertical;
            var r = Directions.Horizontal;
            var up = cell;
            // This walks up and then down from the seed while the neighbouring cell is not
            // empty. It stops at the sheet edges, row 0 and MaxRows.
            while (up.Row > 0 &&
                up.Offset(-1, dn).ValueType != CellValueTypes.Empty)
                up = up.Offset(-1, dn);
              // The downward walk also starts from the seed, so the row extent is the unbroken run
              // of non-empty cells through the seed's column.
              var down = cell;
            while (down.Row < cell.Worksheet.MaxRows &&
                down.Offset(1, dn).ValueType != CellValueTypes.Empty)
                down = down.Offset(1, dn);

            // Both horizontal walks start from the top cell, not the seed. The column extent is
            // therefore measured along the block's first row only, and wider rows below it do not
            // widen the range.
            var left = up;
            var right = up;
            while (left.Column > 0 &&
                left.Offset(-1, r).ValueType != CellValueTypes.Empty)
                left = left.Offset(-1, r);
              while (right.Column < cell.Worksheet.MaxColumns &&
                right.Offset(1, r).ValueType != CellValueTypes.Empty)
                right = right.Offset(1, r);
            
            // Example: the seed is at row 5, its column holds values in rows 3 to 8, and row 3
            // holds values in columns 1 to 4. The range is then rows 3 to 8, columns 1 to 4.
            dataRange = cell.Worksheet.Cells[
                up.Row, left.Column, down.Row, right.Column];

            // If the first row is strings, we're assuming this is a header
            hasHeaders = true;
            // A single non-text cell in the first row, whether a number or empty, turns hasHeaders
            // off.
            for (int i = 0; i < dataRange.ColumnCount; ++i)
            {
                if (dataRange[0, i].ValueType != CellValueTypes.Text)
                {
                    hasHeaders = false;
                    break;
                }
            }
        }

        /// <summary>
        /// Only PeriodOnPeriodPerformance returns true, so the plain Waterfall definition gets no
        /// one-column shift in GuessData.
        /// </summary>
        private static bool HasWaterfall(BusinessChart.ChartDefs def)
        {
            switch (def)
            {
                case BusinessChart.ChartDefs.PeriodOnPeriodPerformance:
                return true;

                default:
                return false;
            }
        }
        #endregion

        /// <summary>
        /// These read the public static default fields at each access. A change to a default
        /// affects styles created afterwards but not styles already stored on a series.
        /// </summary>
        private Color PositiveColor { get { return DefaultPositiveColor;} }
        private Color NeutralColor { get { return DefaultNeutralColor; } }
        private Color NegativeColor { get { return DefaultNegativeColor; } }
        private Color BackgroundColor { get { return DefaultBackgroundColor; } }
        private Color PositiveWaterfallColor { get { return DefaultPositiveWaterfallColor; } }
        private Color NegativeWaterfallColor { get { return DefaultNegativeWaterfallColor; } }

        /// <summary>
        /// Maps a definition to the part type it creates. Definitions without a case, such as
        /// PeriodOnPeriodPerformance and PeriodOnPeriodPerformance2, return null. SetupParts calls
        /// .Value on the result only for definitions that have a case here.
        /// </summary>
        public static BusinessChartPart.ChartTypes? GetSeriesTypeForChartDefinition(BusinessChart.ChartDefs def)
        {
            switch (def)
            {
                case BusinessChart.ChartDefs.TrendWithBudget:
                case BusinessChart.ChartDefs.Trend:
                    return BusinessChartPart.ChartTypes.Value;

                case BusinessChart.ChartDefs.Variance:
                case BusinessChart.ChartDefs.VarianceRelative:
                    return BusinessChartPart.ChartTypes.Variance;

                case BusinessChart.ChartDefs.VarianceRebased:
                    return BusinessChartPart.ChartTypes.Rebase;

                case BusinessChart.ChartDefs.Waterfall:
                    return BusinessChartPart.ChartTypes.Waterfall;

                case BusinessChart.ChartDefs.TrendToTarget:
                    return BusinessChartPart.ChartTypes.TrendToTarget;

                case BusinessChart.ChartDefs.BarSplitPositiveNegative:
                    return BusinessChartPart.ChartTypes.SplitByPositiveNegative;

                case BusinessChart.ChartDefs.ArrowSplitPositiveNegative:
                    return BusinessChartPart.ChartTypes.SplitByPositiveNegativeArrow;

                case BusinessChart.ChartDefs.DonutInnerRing:
                case BusinessChart.ChartDefs.DonutOuterRing:
                    return BusinessChartPart.ChartTypes.ScalableDonut;

                case BusinessChart.ChartDefs.LolliplotNormal:
                    return BusinessChartPart.ChartTypes.Lolliplot;

                case BusinessChart.ChartDefs.LolliplotCumulative:
                    return BusinessChartPart.ChartTypes.CumulativeLolliplot;

                case BusinessChart.ChartDefs.CriticalPath:
                    return BusinessChartPart.ChartTypes.CriticalPath;

                case BusinessChart.ChartDefs.CompareDates:
                    return BusinessChartPart.ChartTypes.CompareDates;

                case BusinessChart.ChartDefs.PopWaterfall:
                    return BusinessChartPart.ChartTypes.PopWaterfall;
                 
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// Being virtual, this can be overridden. SetupParts calls it after resolving the columns
        /// and before adding any part.
        /// </summary>
        public virtual void ClearParts()
        {
            Chart.Parts.Clear();
        }

        /// <summary>
        /// Rebuilds the chart for one definition. The column-resolution step yields a category
        /// column, a first numeric column and a closure that hands out the next numeric column on
        /// each call. The switch creates parts and series and binds them to those column indexes.
        /// The closure is called only as many times as a definition needs extra numeric columns.
        /// </summary>
        public virtual void SetupParts(BusinessChart.ChartDefs def, SeriesChartType type,
            IEnumerable<Color> seriesColors, Color axisColor, Color gridColor)
        {
            RowsetSchemaColumn numericCol;
            RowsetSchemaColumn catCol;
            Func<RowsetSchemaColumn> getNextNumericCol;
            if (Chart.DataSourceType == DataSourceTypes.Range)
            {
                // For a range source, the category column gets index -1 and numeric columns are
                // numbered from 0.
                catCol = new RowsetSchemaColumn(-1, null, null, DataTypes.Other);
                numericCol = new RowsetSchemaColumn(0, null, null, DataTypes.Numeric);
                var currentNumericCol = numericCol;
                // Each call moves one index on. The first call returns index 1, and the second
                // computes 2 and throws InvalidOperationException, so only indexes 0 and 1 can be
                // handed out.
                getNextNumericCol = () =>
                    {
                        Debug.Assert(currentNumericCol != null);
                        currentNumericCol = new RowsetSchemaColumn(currentNumericCol.Index + 1, null, null, DataTypes.Numeric);
                        if (currentNumericCol.Index >= 2)
                            throw new InvalidOperationException("Can not get another numeric column for the Business chart.");
                        return currentNumericCol;
                    };
            }
            else
            {
                // Example schema [Other 0, Other 1, Numeric 2, Other 3, Numeric 4]: numericCol is
                // 2, and catCol is 1, the last Other column before it. The first closure call
                // returns 4 and the next returns null.
                var schema = DataEngine.GetColumns(Chart.Query);
                numericCol = schema.FirstOrDefault(c => c.DataType == DataTypes.Numeric);
                catCol = schema.LastOrDefault(c => (c.DataType == DataTypes.Other) && c.Index < numericCol.Index);
                var currentNumericCol = numericCol;
                // Once no numeric column with a larger index exists, the closure returns null and
                // keeps returning null. That ends the TrendWithBudget loop.
                getNextNumericCol = () =>
                {
                    if (null == currentNumericCol)
                        return null;
                    currentNumericCol = schema.FirstOrDefault(c => (c.DataType == DataTypes.Numeric && c.Index > currentNumericCol.Index));
                    return currentNumericCol;
                };
            }
            // An exception while resolving columns happens before this call, so the existing parts
            // are then left in place.
            ClearParts();
            switch (def)
            {
                case BusinessChart.ChartDefs.Trend:
                case BusinessChart.ChartDefs.Variance:
                case BusinessChart.ChartDefs.VarianceRelative:
                case BusinessChart.ChartDefs.VarianceRebased:
                    {
                        // The defaults are a value calculation drawn as columns. The inner switch
                        // changes only what differs: VarianceRelative, for example, keeps the
                        // Variance calculation but draws lolliplots.
                        var chartType = BusinessChartPart.ChartTypes.Value;
                        var calc = BusinessChartSeries.CalculationTypes.Value;
                        var cx = SeriesChartTypeEx.Column;
                        switch (def)
                        {
                            case BusinessChart.ChartDefs.Trend:
                                cx = SeriesChartTypeEx.Lolliplot;
                                break;
                            case BusinessChart.ChartDefs.Variance:
                                chartType = BusinessChartPart.ChartTypes.Variance;
                                calc = BusinessChartSeries.CalculationTypes.Variance;
                                break;
                            case BusinessChart.ChartDefs.VarianceRelative:
                                chartType = BusinessChartPart.ChartTypes.Variance;
                                calc = BusinessChartSeries.CalculationTypes.Variance;
                                cx = SeriesChartTypeEx.Lolliplot;
                                break;
                            case BusinessChart.ChartDefs.VarianceRebased:
                                cx = SeriesChartTypeEx.Lolliplot;
                                chartType = BusinessChartPart.ChartTypes.Rebase;
                                calc = BusinessChartSeries.CalculationTypes.Rebase;
                                break;
                        }

                        // All four definitions ask for positive, negative and zero colour styles
                        // on their single series.
                        var part = AddPartAndSeries(seriesColors, chartType, type, cx, calc, null, true);
                        var ser = part.Item2;
                        ser.CategoryColumn = catCol.Index;
                        // Value calculations read one column at position 0. Variance and Rebase
                        // read numericCol at position 0 and the next numeric column at position 1.
                        if (calc == BusinessChartSeries.CalculationTypes.Value)
                            SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);
                        else
                        {
                            var numericCol2 = getNextNumericCol();
                            SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);
                            SetCalcAt(ser.CalculationColumns, numericCol2.Index, 1);
                        }
                        // In two-section numeric format syntax, "+#,##0;-#,##0" shows 1234 as
                        // +1,234 and -56 as -56. "+0%;-0%" shows 0.12 as +12%.
                        var t = "%value%";
                        switch (calc)
                        {
                            case BusinessChartSeries.CalculationTypes.Variance:
                                t += "{+#,##0;-#,##0}";
                                break;
                            case BusinessChartSeries.CalculationTypes.Rebase:
                                t += "{+0%;-0%}";
                                break;
                        }
                        SetDataLabelText(part.Item1, t);
                        break;
                    }

                case BusinessChart.ChartDefs.Waterfall:
                case BusinessChart.ChartDefs.CriticalPath:
                case BusinessChart.ChartDefs.CompareDates:
                case BusinessChart.ChartDefs.PopWaterfall:
                    {
                        // Each of these four definitions has a case in
                        // GetSeriesTypeForChartDefinition, so the nullable result has a value.
                        var chartType = GetSeriesTypeForChartDefinition(def).Value;
                        // Only PopWaterfall compares two columns. Waterfall, CriticalPath and
                        // CompareDates each plot a single value column.
                        var calc = chartType == BusinessChartPart.ChartTypes.PopWaterfall ? 
                            BusinessChartSeries.CalculationTypes.Variance : BusinessChartSeries.CalculationTypes.Value;

                        var part = AddPartAndSeries(seriesColors, chartType, type, 
                            SeriesChartTypeEx.StackedWaterfall, calc, null, true);
                        var ser = part.Item2;
                        ser.CategoryColumn = catCol.Index;
                        if (calc == BusinessChartSeries.CalculationTypes.Variance)
                        {
                            var numericCol2 = getNextNumericCol();
                            SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);
                            SetCalcAt(ser.CalculationColumns, numericCol2.Index, 1);
                        }
                        else
                        {
                            SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);
                        }

                        // This overwrites the AutoTotalAfter value of true that
                        // SetupRectanglePointFormatting stored for stacked waterfalls. It stays
                        // true for Waterfall and PopWaterfall parts and becomes false for
                        // CriticalPath and CompareDates.
                        ser.CustomAttributes["AutoTotalAfter"] = Xml.Serialization.SerialisableObject.BoolToString(
                            chartType == BusinessChartPart.ChartTypes.Waterfall || 
                            chartType == BusinessChartPart.ChartTypes.PopWaterfall);

                        // The value format repeats the pattern without a minus sign, so -39 is
                        // shown as 39. The variance format keeps explicit signs.
                        var t = "%value%";
                        if (calc == BusinessChartSeries.CalculationTypes.Variance)
                            t += "{+#,##0;-#,##0}";
                        else
                            t += "{#,##0;#,##0}";
                        SetDataLabelText(part.Item1, t);
                        break;
                    }

                case BusinessChart.ChartDefs.PeriodOnPeriodPerformance:
                    {
                        // Despite its name, catCol2 holds the second numeric column. It feeds the
                        // second waterfall and both variance parts.
                        var catCol2 = getNextNumericCol();
                        var ser = AddPartAndSeries(seriesColors,
                            BusinessChartPart.ChartTypes.Waterfall, type,
                            SeriesChartTypeEx.StackedWaterfall, BusinessChartSeries.CalculationTypes.Value, null, true).Item2;
                        ser.CategoryColumn = catCol.Index;
                        SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);

                        ser = AddPartAndSeries(seriesColors,
                            BusinessChartPart.ChartTypes.Waterfall, type,
                            SeriesChartTypeEx.StackedWaterfall, BusinessChartSeries.CalculationTypes.Value, null, true).Item2;
                        ser.CategoryColumn = catCol.Index;
                        SetCalcAt(ser.CalculationColumns, catCol2.Index, 0);

                        // Adds a Variance part and a Rebase part, each comparing numericCol
                        // against catCol2.
                        AddVarianceParts(seriesColors, type, catCol, numericCol, catCol2);

                        // Four layout items exist at this point, one per part, each added by
                        // AddPart with size 1. The two waterfall parts are raised to size 2.
                        Chart.Layout.Items[0].Size = Chart.Layout.Items[1].Size = 2;
                        break;
                    }

                case BusinessChart.ChartDefs.TrendToTarget:
                case BusinessChart.ChartDefs.PeriodOnPeriodPerformance2:
                    {
                        // Two column series share one part: the first reads numericCol and the
                        // second reads the next numeric column.
                        var numericCol2 = getNextNumericCol();
                        var part = AddPartAndSeries(seriesColors,
                            BusinessChartPart.ChartTypes.TrendToTarget, type,
                            SeriesChartTypeEx.Column, BusinessChartSeries.CalculationTypes.Value, null, false);
                        var ser = part.Item2;
                        ser.CategoryColumn = catCol.Index;
                        SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);

                        // Replaces the "series" style that SetupRectanglePointFormatting created.
                        // The first series gets a transparent fill with a 1-wide solid border, and
                        // no label.
                        var item = new CustomSeriesTemplate
                        {
                            Color = Color.Transparent,
                            BorderWidth = 1,
                            BorderStyle = Model.Borders.BorderStyles.Solid,
                            LabelEnabled = false,
                        };
                        ser.Styles["series"] = item;
                        // The opposite OverlapOffset values, -2 here and +2 on the second series,
                        // are stored as invariant-culture strings.
                        ser.CustomAttributes["OverlapOffset"] = (-2).ToString(CultureInfo.InvariantCulture);
                    
                        var ser2 = AddSeriesToPart(part.Item1, type,
                            SeriesChartTypeEx.Column, BusinessChartSeries.CalculationTypes.Value, null, false);
                        ser2.CategoryColumn = catCol.Index;
                        SetCalcAt(ser2.CalculationColumns, numericCol2.Index, 0);
                        ser2.CustomAttributes["OverlapOffset"] = 2.ToString(CultureInfo.InvariantCulture);
                        SetDataLabelText(part.Item1, "%value%");

                        // Set after both series were added, so this 0.6 overwrites the 0.75
                        // PointWidth that SetupRectanglePointFormatting wrote to the part
                        // template.
                        part.Item1.Template.ChartArea.AxisY.SeriesTemplate.CustomAttributes[
                            "PointWidth"] = 0.6.ToString(CultureInfo.InvariantCulture);

                        // PeriodOnPeriodPerformance2 adds the same Variance and Rebase parts as
                        // PeriodOnPeriodPerformance, but compares numericCol with numericCol2.
                        if (def == BusinessChart.ChartDefs.PeriodOnPeriodPerformance2)
                            AddVarianceParts(seriesColors, type, catCol, numericCol, numericCol2);
                        break;
                    }

                case BusinessChart.ChartDefs.BarSplitPositiveNegative:
                case BusinessChart.ChartDefs.ArrowSplitPositiveNegative:
                    {
                        // The first series plots only the second numeric column, captioned
                        // "%series1%". The second series is the variance of the two columns,
                        // captioned with the localized "Variance" followed by "(%series0%)".
                        var chartType = GetSeriesTypeForChartDefinition(def);
                        var numericCol2 = getNextNumericCol();
                        var part = AddPartAndSeries(seriesColors, chartType.Value, type,
                            SeriesChartTypeEx.Column, BusinessChartSeries.CalculationTypes.Value, "%series1%", false);
                        var ser = part.Item2;
                        ser.CategoryColumn = catCol.Index;
                        SetCalcAt(ser.CalculationColumns, numericCol2.Index, 0);
                        
                        // Bar definitions draw the variance as colour-coded columns, and arrow
                        // definitions draw it as colour-coded arrows.
                        var y2tx = def == BusinessChart.ChartDefs.BarSplitPositiveNegative ?
                            SeriesChartTypeEx.StackedFiveColumnColorCoded : SeriesChartTypeEx.StackedFiveArrowColorCoded;
                        var ser2 = AddSeriesToPart(part.Item1, type, y2tx, BusinessChartSeries.CalculationTypes.Variance,
                            GetString("Variance") + " (%series0%)", true);
                        ser2.CategoryColumn = catCol.Index;
                        SetCalcAt(ser2.CalculationColumns, numericCol.Index, 0);
                        SetCalcAt(ser2.CalculationColumns, numericCol2.Index, 1);
                        // True only for BarSplitPositiveNegative, because y2tx was chosen from the
                        // definition.
                        if (part.Item1.Series[1].ChartTypeEx == SeriesChartTypeEx.StackedFiveColumnColorCoded)
                        {
                            part.Item1.Series[0].CustomAttributes["DataLabelPosition"] = "RectangleCenterIfSpace";
                            part.Item1.Series[1].CustomAttributes["DataLabelPosition"] = "VarianceBarVarianceOutside";
                        }
                        break;
                    }

                case BusinessChart.ChartDefs.DonutInnerRing:
                case BusinessChart.ChartDefs.DonutOuterRing:
                    {
                        // The inner ring plots one value column. The outer ring uses the Target
                        // calculation over two numeric columns, captioned "%series1% / %series0%".
                        var calc = def == BusinessChart.ChartDefs.DonutInnerRing ?
                            BusinessChartSeries.CalculationTypes.Value : BusinessChartSeries.CalculationTypes.Target;
                        var caption = calc == BusinessChartSeries.CalculationTypes.Target ? "%series1% / %series0%" : null;
                        var part = AddPartAndSeries(seriesColors, BusinessChartPart.ChartTypes.ScalableDonut, type,
                            SeriesChartTypeEx.Column, calc, caption, false);
                        var ser = part.Item2;
                        ser.CategoryColumn = catCol.Index;
                        if (calc == BusinessChartSeries.CalculationTypes.Value)
                            SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);
                        else
                        {
                            var numericCol2 = getNextNumericCol();
                            SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);
                            SetCalcAt(ser.CalculationColumns, numericCol2.Index, 1);
                        }

                        SetDataLabelText(part.Item1, BusinessChart.DefaultLabel);
                        break;
                    }

                // One part with a column series for the first numeric column and one more series
                // per further numeric column. Example: numeric columns at schema indexes 2, 4 and
                // 5 give three series.
                case BusinessChart.ChartDefs.TrendWithBudget:
                    {
                        var part = AddPartAndSeries(seriesColors, BusinessChartPart.ChartTypes.Value, type,
                            SeriesChartTypeEx.Column, BusinessChartSeries.CalculationTypes.Value, null, false);
                        var ser = part.Item2;
                        ser.CategoryColumn = catCol.Index;
                        SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);
                        SetDataLabelText(part.Item1, BusinessChart.DefaultLabel);

                        // one series for each further numeric column
                        numericCol = getNextNumericCol();
                        while (numericCol != null)
                        {
                            ser = AddSeriesToPart(part.Item1, type,
                                SeriesChartTypeEx.Column, BusinessChartSeries.CalculationTypes.Value, null, false);
                            ser.CategoryColumn = catCol.Index;
                            SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);

                            // The label text lives on the part template, so repeating it per
                            // series leaves the same setting.
                            SetDataLabelText(part.Item1, BusinessChart.DefaultLabel);
                            numericCol = getNextNumericCol();
                        }
                        break;
                    }

                case BusinessChart.ChartDefs.LolliplotCumulative:
                case BusinessChart.ChartDefs.LolliplotNormal:
                    {
                        // Normal lolliplots use the Value calculation. The cumulative variant
                        // switches both the part type and the calculation to cumulative ones.
                        var chartType = BusinessChartPart.ChartTypes.Lolliplot;
                        var calc = BusinessChartSeries.CalculationTypes.Value;
                        if (def == BusinessChart.ChartDefs.LolliplotCumulative)
                        {
                            chartType = BusinessChartPart.ChartTypes.CumulativeLolliplot;
                            calc = BusinessChartSeries.CalculationTypes.Cumulative;
                        }
                        // Second column for DOT/LINE pos/neg
                        var col2 = getNextNumericCol();
                        // Cumulative captions get the localized "Cumulative" word and a space as
                        // prefix. Normal ones get no prefix.
                        var c = def == BusinessChart.ChartDefs.LolliplotCumulative ? 
                            GetString("Cumulative") + " " : "";
                        var part = AddPartAndSeries(seriesColors, chartType, type,
                            SeriesChartTypeEx.Column, calc, 
                            c + "%series0%", false);
                        var ser = part.Item2;
                        ser.CategoryColumn = catCol.Index;
                        SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);
                        // The indexer relies on the "series" style that
                        // SetupRectanglePointFormatting added for Column series. A missing key
                        // would fail here.
                        ser.Styles["series"].BorderStyle = Model.Borders.BorderStyles.Dotted;
                        ser.Styles["background"] = new CustomSeriesTemplate { Color = BackgroundColor };
                        // Clears the part-level series colour to Color.Empty after the first
                        // series was set up.
                        part.Item1.Template.ChartArea.AxisY.SeriesTemplate.Color = Color.Empty;

                        // The second series reads col2, and only this series gets the positive,
                        // negative and zero colour styles.
                        ser = AddSeriesToPart(part.Item1, type,
                            SeriesChartTypeEx.Column, calc, 
                            c + "%series1%", true);
                        ser.CategoryColumn = catCol.Index;
                        SetCalcAt(ser.CalculationColumns, col2.Index, 0);
                        break;
                    }

                // Any definition without a case here throws, with a message such as "'X' is not a
                // recognised def." where X is the definition.
                default:
                    throw new NotImplementedException(
                        string.Format("'{0}' is not a recognised {1}.", def, "def"));
            }
            // Bar charts lay the parts out horizontally; all other series types stack them
            // vertically.
            Chart.Layout.Direction = type == SeriesChartType.Bar ?
                Directions.Horizontal : Directions.Vertical;
            // Axis defaults are applied before marker defaults. Both loops cover every part now in
            // Chart.Parts.
            SetupTemplatesDefaultAppearance(axisColor, gridColor);
            SetupTemplatesForChartType();
        }

        /// <summary>
        /// Can run again on an existing chart. For each part with series, the type of its first
        /// series decides axis reversal, and missing marker settings are filled in from
        /// GetMarkerSize and GetMarkerStyle.
        /// </summary>
        internal void SetupTemplatesForChartType()
        {
            foreach (var part in Chart.Parts)
            {
                if (part.Series.Count > 0)
                {
                    bool isBar = part.Series[0].ChartType == SeriesChartType.Bar;
                    // Bar parts reverse both category axes. Other parts set both to not reversed.
                    part.Template.ChartArea.AxisX.IsReversed = part.Template.ChartArea.AxisX2.IsReversed = isBar;
                    // Fill in any marker sizes and styles the type needs that the series lacks.
                    foreach (var sr in part.Series)
                    {
                        CustomSeriesTemplate sert;
                        // Series without a "series" style are skipped, so their marker settings
                        // stay as they are.
                        if (sr.Styles.TryGetValue("series", out sert))
                        {
                            var ms = GetMarkerSize(part.ChartType, sr.ChartType, sr.ChartTypeEx);
                            // The size is filled in only when the series has none and the type
                            // supplies one. A size already present is left unchanged.
                            if (!sert.MarkerSize.HasValue && ms.HasValue)      // replace null
                                sert.MarkerSize = ms;
                            var st = GetMarkerStyle(part.ChartType, sr.ChartType, sr.ChartTypeEx);
                            // The same rule as for the marker size applies here. A style already
                            // set is kept.
                            if (!sert.MarkerStyle.HasValue && st.HasValue)      // replace null
                                sert.MarkerStyle = st;
                        }
                    }
                }
            }
        }

        private void SetupTemplatesDefaultAppearance(Color axisColor, Color gridColor)
        {
            foreach (var part in Chart.Parts)
            {
                SetupDefaultAppearance(part, axisColor, gridColor);
            }
        }

        /// <summary>
        /// Turns on the X and Y axes, turns off the secondary Y axis and sets the default line
        /// border width of the part's series to zero.
        /// </summary>
        private void SetupDefaultAppearance(BusinessChartPart part, Color axisColor, Color gridColor)
        {
            part.Template.ChartArea.AxisX.Enabled = part.Template.ChartArea.AxisY.Enabled = true;
            part.Template.ChartArea.AxisY2.Enabled = false;
            part.Template.ChartArea.AxisY.SeriesTemplate.DefaultLineBorderWidth =  0;
        }

        /// <summary>
        /// Pads the list with zeros up to the target position, then writes the value. Example: an
        /// empty list with value 5 at position 1 becomes [0, 5].
        /// </summary>
        private static void SetCalcAt(List<int> ints, int value, int at)   // add trailing zeros...
        {
            while (ints.Count <= at)
                ints.Add(0);
            ints[at] = value;
        }

        /// <summary>
        /// A null text hides the data labels. Any other text shows them with that text.
        /// </summary>
        protected static void SetDataLabelText(BusinessChartPart part, string text)
        {
            var item = part.Template.ChartArea.AxisY.SeriesTemplate;
            item.LabelVisible = text != null;
            item.LabelText = text;
        }

        /// <summary>
        /// Adds two parts comparing the same two columns: a Variance part drawn as columns and a
        /// Rebase part drawn as lolliplots. Both use positive, negative and zero colours.
        /// </summary>
        private void AddVarianceParts(IEnumerable<Color> seriesColors, SeriesChartType type,
            RowsetSchemaColumn catCol, RowsetSchemaColumn numericCol, RowsetSchemaColumn numericCol2)
        {
            var ser = AddPartAndSeries(seriesColors, BusinessChartPart.ChartTypes.Variance,
                type, SeriesChartTypeEx.Column, BusinessChartSeries.CalculationTypes.Variance, null, true).Item2;
            ser.CategoryColumn = catCol.Index;
            SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);
            SetCalcAt(ser.CalculationColumns, numericCol2.Index, 1);

            ser = AddPartAndSeries(seriesColors, BusinessChartPart.ChartTypes.Rebase, type,
                SeriesChartTypeEx.Lolliplot, BusinessChartSeries.CalculationTypes.Rebase, null, true).Item2;
            ser.CategoryColumn = catCol.Index;
            SetCalcAt(ser.CalculationColumns, numericCol.Index, 0);
            SetCalcAt(ser.CalculationColumns, numericCol2.Index, 1);
        }

        /// <summary>
        /// Returns the new part and its first series together, so callers can add more series to
        /// the part or bind columns on the series.
        /// </summary>
        private Tuple<BusinessChartPart, BusinessChartSeries> AddPartAndSeries(IEnumerable<Color> seriesColors,
            BusinessChartPart.ChartTypes chartType, SeriesChartType type, SeriesChartTypeEx typeEx,
            BusinessChartSeries.CalculationTypes calc, string caption, bool usePosNegColors)
        {
            var part = AddPart(seriesColors, chartType, type);
            var ser = AddSeriesToPart(part, type, typeEx, calc, caption, usePosNegColors);
            return Tuple.Create(part, ser);
        }

        /// <summary>
        /// The series is added to the part before formatting, because SetupPointFormatting reads
        /// the part's chart type to pick colours and styles.
        /// </summary>
        private BusinessChartSeries AddSeriesToPart(BusinessChartPart part, SeriesChartType type, SeriesChartTypeEx typeEx,
            BusinessChartSeries.CalculationTypes calc, string caption, bool usePosNegColors)
        {
            var ser = new BusinessChartSeries();
            ser.ChartType = type;
            ser.ChartTypeEx = typeEx;
            ser.Calculation = calc;
            ser.CaptionTemplate = caption;
            part.Series.Add(ser);
            SetupPointFormatting(part, ser, usePosNegColors);
            return ser;
        }

        /// <summary>
        /// Order matters here. The part gets its type first, is added with a layout item of size 1,
        /// is passed to the OnPartCreated hook, and only then gets its template.
        /// </summary>
        private BusinessChartPart AddPart(IEnumerable<Color> seriesColors, BusinessChartPart.ChartTypes chartType,
            SeriesChartType type)
        {
            var part = Chart.Parts.CreatePart();
            part.ChartType = chartType;
            Chart.Parts.Add(part);
            Chart.Layout.Items.Add(new BusinessChartPartsLayout.LayoutItem(part.Guid, 1));
            OnPartCreated(part);
            SetupTemplate(part, type, seriesColors);
            return part;
        }

        /// <summary>
        /// Called before SetupTemplate, so an override sees the part with its type and layout item
        /// but with the default template.
        /// </summary>
        protected virtual void OnPartCreated(BusinessChartPart part)
        {
        }

        /// <summary>
        /// Rebuilds all styles of one series. The series chart type and extended type choose the
        /// formatter, and the calculation can override the format string afterwards.
        /// </summary>
        private void SetupPointFormatting(BusinessChartPart part, BusinessChartSeries ser, bool usePosNegColors)
        {
            // Clearing first means the Styles.Add calls below always start from an empty
            // collection.
            ResetFormatting(ser);

            // Donut parts get the forecast style in addition to whatever style the type switch
            // adds.
            if (part.ChartType == BusinessChartPart.ChartTypes.ScalableDonut)
                SetupForecastPointFormatting(ser, usePosNegColors);

            // ScatterLine series take the line formatter whatever their extended type. Extended
            // types without a case below get no "series" style.
            if (ser.ChartType == SeriesChartType.ScatterLine)
                SetupLinePointFormatting(part, ser, usePosNegColors);

            else
                switch (ser.ChartTypeEx)
            {
                case SeriesChartTypeEx.Column:
                case SeriesChartTypeEx.StackedFiveColumnColorCoded:
                    SetupRectanglePointFormatting(part, ser, usePosNegColors);
                    break;
                case SeriesChartTypeEx.Lolliplot:
                    SetupLolliplotPointFormatting(part, ser, usePosNegColors);
                    break;
                case SeriesChartTypeEx.StackedWaterfall:
                    SetupWaterfallPointFormatting(part, ser, usePosNegColors);
                    // The negative section has no minus sign, so -39.5 is shown as 39.5.
                    ser.FormatString = "#,###.##;#,###.##";
                    break;
                case SeriesChartTypeEx.StackedFiveArrowColorCoded:
                    SetupArrowPointFormatting(part, ser, true, usePosNegColors);
                    break;
                }

            // Select the format depending on what type of formula we are doing.
            if (ser.Calculation == BusinessChartSeries.CalculationTypes.Rebase)
                ser.FormatString = "0.00%";
        }

        private void ResetFormatting(BusinessChartSeries ser)
        {
            ser.Styles.Clear();
        }

        /// <summary>
        /// Has to run after all styles are added, because it copies colours only into styles that
        /// exist at the time of the call.
        /// </summary>
        private static void MatchMarkerStyleToPointStyle(BusinessChartSeries ser)
        {
            foreach (var s in ser.Styles.Values)
            {
                MatchMarkerStyleToPointStyle(s);
            }
        }

        /// <summary>
        /// Marker colours follow the fill and border colours, including null when those are unset.
        /// </summary>
        private static void MatchMarkerStyleToPointStyle(CustomSeriesTemplate style)
        {
            style.MarkerColor = style.Color;
            style.MarkerBorderColor = style.BorderColor;
        }

        /// <summary>
        /// Sets up the column look: bar attributes by extended type, a part-wide PointWidth of
        /// 0.75, a borderless "series" style without markers, and optional sign colours.
        /// </summary>
        private void SetupRectanglePointFormatting(BusinessChartPart part, BusinessChartSeries ser, bool usePosNegColors)
        {
            if (ser.ChartTypeEx == SeriesChartTypeEx.StackedFiveColumnColorCoded)
            {
                // Colour-coded stacked columns get half-width bars aligned at the start and an
                // arrow length of 0.
                ser.CustomAttributes["BarWidth"] = 0.5.ToString(CultureInfo.InvariantCulture);
                ser.CustomAttributes["BarAlign"] = "Start";
                ser.CustomAttributes["BarArrowLength"] = 0.ToString(CultureInfo.InvariantCulture);
            }
            else if (ser.ChartTypeEx == SeriesChartTypeEx.StackedWaterfall)
            {
                // Reached from SetupWaterfallPointFormatting. SetupParts may later overwrite
                // AutoTotalAfter for the definitions it handles.
                ser.CustomAttributes["AutoTotalAfter"] = Xml.Serialization.SerialisableObject.BoolToString(true);
                ser.CustomAttributes["AutoDeltaAfter"] = Xml.Serialization.SerialisableObject.BoolToString(false);
            }
            // This is a part template setting, so each later series on the same part writes it
            // again. Callers that need another width set it afterwards.
            part.Template.ChartArea.AxisY.SeriesTemplate.CustomAttributes[
                "PointWidth"] = 0.75.ToString(CultureInfo.InvariantCulture);

            var item = new CustomSeriesTemplate
            {
                MarkerStyle = MarkerStyle.None,
                BorderStyle = Model.Borders.BorderStyles.None,
                BorderWidth = 0,
            };
            ser.Styles.Add("series", item);
         
            // Only Waterfall parts use the waterfall colour pair. Every other part type, including
            // PopWaterfall, gets the general positive and negative colours.
            if (usePosNegColors)
            {
                var pos = part.ChartType == BusinessChartPart.ChartTypes.Waterfall ? PositiveWaterfallColor : PositiveColor;
                var neg = part.ChartType == BusinessChartPart.ChartTypes.Waterfall ? NegativeWaterfallColor : NegativeColor;
                var mid = part.ChartType == BusinessChartPart.ChartTypes.Waterfall ? NeutralColor : NeutralColor;
                ser.Styles["positive"] = new CustomSeriesTemplate { Color = pos, BorderColor = pos };
                ser.Styles["negative"] = new CustomSeriesTemplate { Color = neg, BorderColor = neg };
                ser.Styles["zero"] = new CustomSeriesTemplate { Color = mid, BorderColor = mid };
            }
            MatchMarkerStyleToPointStyle(ser);
        }

        /// <summary>
        /// Every call in this code passes fill as true: the arrow is filled black with no border
        /// width. The sign styles then set only the fill colour and leave the border colour null.
        /// </summary>
        private void SetupArrowPointFormatting(BusinessChartPart part, BusinessChartSeries ser, bool fill, 
            bool usePosNegColors)
        {
            var item = new CustomSeriesTemplate
            {
                Color = fill ? Color.Black : (Color?)null,
                BorderWidth =  fill ? (int?)null : 1,
                BorderColor = Color.Black,
                MarkerStyle = MarkerStyle.Triangle,
                MarkerSize = DefaultArrowMarkerSize,
                LabelEnabled = false,
            };
            ser.Styles.Add("series", item);
            if (usePosNegColors)
            {
                ser.Styles["positive"] = new CustomSeriesTemplate
                    { Color = fill ? PositiveColor : (Color?)null,
                        BorderColor = fill ? (Color?)null : PositiveColor };
                ser.Styles["negative"] = new CustomSeriesTemplate
                { Color = fill ? NegativeColor : (Color?)null,
                    BorderColor = fill ? (Color?)null : NegativeColor };
                ser.Styles["zero"] = new CustomSeriesTemplate
                { Color = fill ? NeutralColor : (Color?)null,
                    BorderColor = fill ? (Color?)null : NeutralColor};
            }
            MatchMarkerStyleToPointStyle(ser);
        }

        private void SetupWaterfallPointFormatting(BusinessChartPart part, BusinessChartSeries ser, bool usePosNegColors)
        {
            // The connector line colour is stored as an HTML colour string for RGB 192,192,192.
            ser.CustomAttributes["WaterfallLineColor"] = ColorTranslator.ToHtml(Color.FromArgb(192, 192, 192));
            SetupRectanglePointFormatting(part, ser, usePosNegColors);

            // Add colours for totals too.
            if (usePosNegColors)
            {
                // The "total" style gets the neutral colour except on Waterfall and PopWaterfall
                // parts, where its colours stay null.
                var total = new Color?(NeutralColor);
                if (part.ChartType == BusinessChartPart.ChartTypes.Waterfall || part.ChartType==BusinessChartPart.ChartTypes.PopWaterfall)
                    total = null;            // we may want actual colors
                ser.Styles["total"] = new CustomSeriesTemplate { Color = total, BorderColor = total };
                // Called again because the "total" style was added after the rectangle formatter
                // matched marker colours.
                MatchMarkerStyleToPointStyle(ser);
            }
        }

        /// <summary>
        /// Only the forecast fill pattern is set. The colour flag does not change this style.
        /// </summary>
        private void SetupForecastPointFormatting(BusinessChartSeries ser, bool usePosNegColors)
        {
            ser.Styles["forecast"] = new CustomSeriesTemplate { FillPattern = FillPatterns.Diagonal2 };
        }

        /// <summary>
        /// The marker is drawn behind the stick, as both the custom attribute and the style flag
        /// state. The style sets the marker colour explicitly, so no marker-matching call follows.
        /// </summary>
        private void SetupLolliplotPointFormatting(BusinessChartPart part, BusinessChartSeries ser, bool usePosNegColors)
        {
            ser.CustomAttributes["MarkerBehindSeries"] = Xml.Serialization.SerialisableObject.BoolToString(true);
            ser.CustomAttributes["StickWidth"] = DefaultLolliplotStickWidth.ToString(CultureInfo.InvariantCulture);
            var item = new CustomSeriesTemplate
            {
                Color = Color.Black,
                MarkerColor = Color.Black,
                MarkerStyle = MarkerStyle.Circle,
                MarkerSize = DefaultLolliplotMarkerSize,
                MarkerBehindSeries = true,
                BorderStyle = Model.Borders.BorderStyles.None,
                BorderWidth = 0,
            };
            ser.Styles.Add("series", item);
            if (usePosNegColors)
            {
                ser.Styles["positive"] = new CustomSeriesTemplate { Color = PositiveColor };
                ser.Styles["negative"] = new CustomSeriesTemplate { Color = NegativeColor };
                ser.Styles["zero"] = new CustomSeriesTemplate { Color = NeutralColor };
            }
        }

        /// <summary>
        /// The line is drawn with a black 2-wide solid border. The optional sign styles set only
        /// fill colours.
        /// </summary>
        private void SetupLinePointFormatting(BusinessChartPart part, BusinessChartSeries ser, bool usePosNegColors)
        {
            var item = new CustomSeriesTemplate
            {
                BorderColor = Color.Black,
                BorderWidth = 2,
                BorderStyle = Model.Borders.BorderStyles.Solid,
            };
            ser.Styles.Add("series", item);
            if (usePosNegColors)
            {
                ser.Styles["positive"] = new CustomSeriesTemplate { Color = PositiveColor };
                ser.Styles["negative"] = new CustomSeriesTemplate { Color = NegativeColor };
            }
        }

        /// <summary>
        /// Configures one part's template: tick marks off, value-axis labels off, and category
        /// labels off for bar types. It replaces the series palette, sets fonts and formats, and
        /// then applies the per-type overrides.
        /// </summary>
        protected virtual void SetupTemplate(BusinessChartPart part, SeriesChartType type, IEnumerable<Color> seriesColors)
        {
            // User settings come from the service locator at each call. The default text colour is
            // passed gray for axis labels and black for data labels as its fallback.
            var _userSettings = ServiceProvider.Current.GetInstance<IUserSettings>();
            var horz = Model.Charting.Chart.IsSeriesBar(type);
            var axis = part.Template.ChartArea.AxisX;
            var vert = part.Template.ChartArea.AxisY;

            axis.Enabled = true;
            axis.MajorTick.Enabled = false;
            vert.MajorTick.Enabled = false;
            vert.LabelStyle.Enabled = false;
            // Category labels are shown only when the series type is not a bar type.
            axis.LabelStyle.Enabled = !horz;
            part.Template.SeriesColors.Clear();
            part.Template.SeriesColors.AddRange(seriesColors);

            var item = part.Template.ChartArea.AxisX;
            // Category labels are rotated by -90 and use Arial at size 8.
            item.LabelStyle.Format = new CellFormat
            {
                FontFamily = "Arial",
                FontSize = 8,
                Orientation = -90,
                ForeColor = _userSettings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
            };
            item.LabelStyle.AutoLayout = true;

            var vert2 = part.Template.ChartArea.AxisY;
            vert2.LabelStyle.Format = new CellFormat
            {
                FontFamily = "Arial",
                FontSize = 8,
                ForeColor = _userSettings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Gray)
            };
            vert2.SeriesTemplate.LabelFormat =
                new CellFormat
                {
                    FontFamily = "Arial",
                    FontSize = 8,
                    ForeColor = _userSettings.ChartDefaultTextColor.GetValueOrDefaultIfEmpty(Color.Black)
                };

            vert2.SeriesTemplate.LabelDisplayOverlap = false;

            part.Template.ChartArea.AxisY2.SeriesTemplate.LabelDisplayOverlap = false;
            // Only Rebase parts get a value-axis format ("0%"). The others get null.
            vert.LabelStyle.FormatString = GetValueAxisLabelFormatString(part.ChartType);
            SetupTemplateOverrides(part);
        }

        /// <summary>
        /// Protected so a derived controller can reapply these rules after it changes a part's
        /// type.
        /// </summary>
        protected void SetupTemplateOverrides(BusinessChartPart part)
        {
            // Outlier-ignoring auto scaling is turned on only for Rebase parts and off for all
            // others.
            part.Template.ChartArea.AxisY.MinMaxAutoIgnoreOutliers =
                part.ChartType == BusinessChartPart.ChartTypes.Rebase;
        }

        /// <summary>
        /// "0%" shows a rebase ratio of 0.25 as 25%.
        /// </summary>
        protected static string GetValueAxisLabelFormatString(BusinessChartPart.ChartTypes partType)
        {
            switch (partType)
            {
                case BusinessChartPart.ChartTypes.Rebase:
                    return "0%";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Rebase parts drawn as lolliplots get the lolliplot size (14). Arrow split parts get the
        /// arrow size (16) for any series. Everything else returns null, so
        /// SetupTemplatesForChartType leaves the size unset.
        /// </summary>
        protected static int? GetMarkerSize(BusinessChartPart.ChartTypes partType, SeriesChartType chartType, SeriesChartTypeEx chartTypeEx)
        {
            switch (partType)
            {
                case BusinessChartPart.ChartTypes.Rebase:
                    if (chartTypeEx == SeriesChartTypeEx.Lolliplot)
                        return DefaultLolliplotMarkerSize;
                    break;
                case BusinessChartPart.ChartTypes.SplitByPositiveNegativeArrow:
                    return DefaultArrowMarkerSize;
            }
            return null;
        }

        /// <summary>
        /// Follows the same cases as GetMarkerSize: circles for lolliplots in Rebase parts,
        /// triangles for arrow split parts, null otherwise.
        /// </summary>
        protected static MarkerStyle? GetMarkerStyle(BusinessChartPart.ChartTypes partType,
            SeriesChartType chartType, SeriesChartTypeEx chartTypeEx)
        {
            switch (partType)
            {
                case BusinessChartPart.ChartTypes.Rebase:
                    if (chartTypeEx == SeriesChartTypeEx.Lolliplot)
                        return MarkerStyle.Circle;
                    break;
                case BusinessChartPart.ChartTypes.SplitByPositiveNegativeArrow:
                    return MarkerStyle.Triangle;
            }
            return null;
        }

        /// <summary>
        /// Returns a header row followed by data rows as one object grid. Waterfall and
        /// PeriodOnPeriodPerformance share a profit-and-loss table; every other definition gets ten
        /// rows of two yearly values with generated category names.
        /// </summary>
        public static object[,] GetSampleData(BusinessChart.ChartDefs chartDef)
        {
            string[] headers;
            object[,] values;
            switch (chartDef)
            {
                case BusinessChart.ChartDefs.Waterfall:
                case BusinessChart.ChartDefs.PeriodOnPeriodPerformance:
                    {
                        // Column 0 holds an optional single-letter marker, column 1 the account
                        // name and columns 2 and 3 the two yearly values.
                        headers = new[] { "Type", "Account", "Year 1", "Year 2" };
                        values = new object[12, 4];
                        values[0, 0] = null;
                        values[0, 1] = "Product Revenue";
                        values[0, 2] = 108;
                        values[0, 3] = 125;
                        values[1, 0] = null;
                        values[1, 1] = "Subscription Revenue";
                        values[1, 2] = 103;
                        values[1, 3] = 130;
                        // Marked rows hold sums of the rows above them. Sales is 108 + 103 = 211,
                        // Revenue is 211 + 93 = 304, and Profit is 304 - 114 = 190 for Year 1.
                        values[2, 0] = "S";
                        values[2, 1] = "Sales";
                        values[2, 2] = 211;
                        values[2, 3] = 255;
                        values[3, 0] = null;
                        values[3, 1] = "Consulting";
                        values[3, 2] = 44;
                        values[3, 3] = 80;
                        values[4, 0] = null;
                        values[4, 1] = "Support";
                        values[4, 2] = 49;
                        values[4, 3] = 35;
                        values[5, 0] = "S";
                        values[5, 1] = "Services";
                        values[5, 2] = 93;
                        values[5, 3] = 115;
                        values[6, 0] = "T";
                        values[6, 1] = "Revenue";
                        values[6, 2] = 304;
                        values[6, 3] = 370;
                        values[7, 0] = null;
                        values[7, 1] = "R & D";
                        values[7, 2] = -39;
                        values[7, 3] = -60;
                        values[8, 0] = null;
                        values[8, 1] = "Sales and marketing";
                        values[8, 2] = -37;
                        values[8, 3] = -49;
                        values[9, 0] = null;
                        values[9, 1] = "Administration";
                        values[9, 2] = -38;
                        values[9, 3] = -44;
                        values[10, 0] = "S";
                        values[10, 1] = "Expenses";
                        values[10, 2] = -114;
                        values[10, 3] = -153;
                        values[11, 0] = "T";
                        values[11, 1] = "Profit";
                        values[11, 2] = 190;
                        values[11, 3] = 217;
                        // Waterfall keeps only Year 1, so its table ends with three columns: Type,
                        // Account and Year 1.
                        if (chartDef == BusinessChart.ChartDefs.Waterfall)
                            RemoveColumn(ref values, ref headers, 3);

                        break;
                    }
                default:
                {
                    headers = new[] {"Year 1", "Year 2"};
                    values = new object[10,2];
                    values[0, 0] = 91;
                    values[0, 1] = 103;
                    values[1, 0] = 93;
                    values[1, 1] = 104;
                    values[2, 0] = 100;
                    values[2, 1] = 109;
                    values[3, 0] = 99;
                    values[3, 1] = 103;
                    values[4, 0] = 101;
                    values[4, 1] = 97;
                    values[5, 0] = 99;
                    values[5, 1] = 110;
                    values[6, 0] = 93;
                    values[6, 1] = 110;
                    values[7, 0] = 98;
                    values[7, 1] = 96;
                    values[8, 0] = 100;
                    values[8, 1] = 114;
                    values[9, 0] = 109;
                    values[9, 1] = 101;

                    // Categories are numbered from 1, so row 0 becomes "Category 1". The 10-by-2
                    // value grid becomes 10 by 3.
                    Func<int, string> catTemplate = i => "Category " + (i + 1);
                    values = AddSampleCategories(values, catTemplate);
                    break;
                }
            }
            // Adding the header row makes the result one row taller, for example 13 by 4 for
            // PeriodOnPeriodPerformance.
            values = AddHeaders(headers, values);
            return values;
        }

        /// <summary>
        /// Headers are copied into row 0 from column 0. When there are fewer headers than columns,
        /// the rest of row 0 stays null.
        /// </summary>
        private static object[,] AddHeaders(string[] headers, object[,] values)
        {
            var rows = values.GetLength(0);
            var cols = values.GetLength(1);
            var data = new object[rows + 1, cols];
            for (int i = 0; i < headers.Length; ++i)
                data[0, i] = headers[i];
            for (int i = 0; i < rows; ++i)
                for (int j = 0; j < cols; ++j)
                    data[i + 1, j] = values[i, j];
            return data;
        }

        /// <summary>
        /// The template receives the zero-based row index. Values shift one column right to make
        /// room for the category in column 0.
        /// </summary>
        private static object[,] AddSampleCategories(object[,] values, Func<int, string> catTemplate)
        {
            var rows = values.GetLength(0);
            var cols = values.GetLength(1);
            var data = new object[rows, cols + 1];
            for (int i = 0; i < rows; ++i)
            {
                data[i, 0] = catTemplate(i);
                for (int j = 0; j < cols; ++j)
                    data[i, j + 1] = values[i, j];
            }
            return data;
        }

        /// <summary>
        /// Both arrays are replaced through ref. A destination counter k skips the removed index:
        /// removing index 3 from 4 columns copies columns 0 to 2 unchanged.
        /// </summary>
        private static void RemoveColumn(ref object[,] values, ref string[] headers, int index)
        {
            // Headers before the index are kept and those after it are appended, leaving the
            // header at the index out.
            headers = headers.Take(index).Concat(headers.Skip(index + 1)).ToArray();
            var rows = values.GetLength(0);
            var cols = values.GetLength(1);
            var data = new object[rows, cols - 1];
            for (int i = 0; i < rows; ++i)
            {
                var k = 0;
                for (int j = 0; j < cols; ++j)
                {
                    if (j != index)
                    {
                        data[i, k] = values[i, j];
                        k++;
                    }
                }
            }
            values = data;
        }

        #region Default Style options
        /// <summary>
        /// These public static fields are read through the private colour properties at each style
        /// creation, so assigning them changes the colours of every controller that sets up styles
        /// afterwards.
        /// </summary>
        public static Color DefaultPositiveColor = Color.FromArgb(140,180,0); // Green
        public static Color DefaultNeutralColor = Color.Gray;
        public static Color DefaultNegativeColor = Color.Red;
        public static Color DefaultBackgroundColor = Color.FromArgb(232, 232, 232); // Grey
        public static Color DefaultPositiveWaterfallColor = Color.FromArgb(128, 128, 128);
        public static Color DefaultNegativeWaterfallColor = Color.FromArgb(89, 89,89);
        #endregion
    }
}
