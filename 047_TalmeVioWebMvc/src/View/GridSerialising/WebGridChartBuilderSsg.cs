namespace TalmeVio.Web.Mvc.View.GridSerialising
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Web.UI.DataVisualization.Charting;

    using SpreadsheetGear;
    using SpreadsheetGear.Charts;

    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.View;
    using TalmeVio.Web.Mvc.Model;

    using SeriesChartType = System.Web.UI.DataVisualization.Charting.SeriesChartType;

    /// <summary>
    /// WebGridChartBuilderSsg - Chart builder for the Grid rendered with the SpreadsheetGear based solution.
    /// </summary>
    public class WebGridChartBuilderSsg : GridChartBuilder
    {
        #region Fields

        protected WebChart m_webchart;
        protected IChart m_chart;
        protected DataEngine m_de;
        protected TalmeVio.Model.Worksheet m_sheet;
        protected TalmeVio.Model.Grid m_grd;
        protected GridChart m_wgc;
        private SpreadsheetCommon m_ssc;
        private bool Y1NumFmtSet;
        private bool Y2NumFmtSet;

        #endregion Fields

        #region Constructors

        public WebGridChartBuilderSsg(
            DataEngine de,
            WebSheet gridsheet,
            WebSheet chartsheet,
            TalmeVio.Model.Grid grd,
            GridChart wgc,
            WebChart webchart)
        {
            m_de = de;
            m_sheet = gridsheet;
            m_grd = grd;
            m_wgc = wgc;
            m_webchart = webchart;
            m_chart = chartsheet.Worksheet.Shapes[webchart.Name].Chart;
            m_ssc = new SpreadsheetCommon(gridsheet.Workbook.CurrentCulture);

            Y1NumFmtSet = false;
            Y2NumFmtSet = false;
        }

        #endregion Constructors

        #region Methods - Public

        /// <summary>
        /// Fills or reuses the chart's series from the grid cells chosen by GetCellsToChart.
        /// ExceededMaxSeriesCount is true when the number of rows reached MaxSeries and the rest
        /// were left out.
        /// </summary>
        public void CreateChart(out bool ExceededMaxSeriesCount)
        {
            ExceededMaxSeriesCount = false;
            List<int> rowsToChart;
            List<int> columnsToChart;
            LegendPosition legPos;

            m_chart.HasLegend = Convert(m_webchart.LegendType, m_chart, out legPos);
            // The legend position is changed only when both the current and requested positions
            // are real and differ.
            if (m_chart.HasLegend && m_chart.Legend.Position != LegendPosition.None && legPos != LegendPosition.None && m_chart.Legend.Position != legPos)
            {
                m_chart.Legend.Position = legPos;
            }

            GetCellsToChart(m_de, m_sheet, m_grd, m_wgc, out rowsToChart, out columnsToChart);

            // Each Column contains Row Member values expressed as Ranges - ItemRangeCollections.
            //  ListA = Row Member + Column Member, implicitly labelled by Column Labels, then series.
            //  ListB = Row members only, with Column Members acting as serie names.
            List<List<TalmeVio.Model.Range>> rowMembersForCharting = new List<List<TalmeVio.Model.Range>>(rowsToChart.Count);

            // Each Row contains Column Member values expressed as Ranges - ItemRangeCollections.
            List<List<TalmeVio.Model.Range>> columnMembersForCharting = new List<List<TalmeVio.Model.Range>>(columnsToChart.Count);

            // Each Series will go here
            List<List<TalmeVio.Model.Range>> dataToChart = new List<List<TalmeVio.Model.Range>>(rowsToChart.Count);

            int colDims = m_grd.ColumnDimensionCount;
            int rowDims = m_grd.RowDimensionCount;

            Point origin = m_grd.GetDataOrigin();
            Point colMembersOrigin = m_grd.GetColumnsMemberOrigin();
            Point rowMembersOrigin = m_grd.GetRowsMemberOrigin();

            //
            // Collect the column members
            //

            // Take each column of column members
            for (int col = 0; col < colDims; col++)
            {
                //for each index of col memb to run lists column charting cells, create a view matching chartable columns visible.
                int chartlistindex = 0;
                foreach (int columnToChart in columnsToChart)
                {
                    TalmeVio.Model.Range colMemberCell = m_sheet.Cells[colMembersOrigin.Y + col, origin.X + columnToChart];
                    // A merged member cell is read through its top-left cell, which holds the
                    // text.
                    if (colMemberCell.IsInMerge)
                    {
                        colMemberCell = colMemberCell.MergeArea[0, 0];
                    }

                    // Builds one list per charted column, holding its members from the outer to
                    // the inner column dimension.
                    if (chartlistindex >= columnMembersForCharting.Count)
                    {
                        List<TalmeVio.Model.Range> list = new List<TalmeVio.Model.Range>();
                        list.Add(colMemberCell);
                        columnMembersForCharting.Add(list);
                    }
                    else
                    {
                        columnMembersForCharting[chartlistindex].Add(colMemberCell);
                    }

                    chartlistindex++;
                }
            }

            if (columnsToChart.Count > 0)
            {
                //
                // For each row that we need to chart
                //
                foreach (int row in rowsToChart)
                {
                    // This check comes before the add, so at most MaxSeries rows are collected.
                    // rowMembersForCharting holds the rows collected so far.
                    if (rowMembersForCharting.Count == m_wgc.MaxSeries)
                    {
                        ExceededMaxSeriesCount = true;
                        break;
                    }

                    // A null entry stands for a row without row dimensions; GatherInputs names it
                    // "[rows]" or, as the only category, returns no inputs at all.
                    if (m_grd.NoRowDimensions)
                    {
                        rowMembersForCharting.Add(null);
                    }
                    else
                    {
                        List<TalmeVio.Model.Range> members = new List<TalmeVio.Model.Range>();

                        for (int col = 0; col < rowDims; col++)
                        {
                            TalmeVio.Model.Range memCell = m_sheet.Cells[rowMembersOrigin.Y + row, rowMembersOrigin.X + col];
                            if (memCell.IsInMerge)
                            {
                                memCell = memCell.MergeArea[0, 0];
                            }

                            //can't call memCell.Value -- this assumes a literal (conflict with intent here, which is for members chosen, then rearranged.
                            members.Add(memCell);
                        }

                        rowMembersForCharting.Add(members);
                    }
                }
            }

            List<TalmeVio.Model.Range> CategoryNames;
            List<string> NonNullSeriesTitles;

            // If we're using the row members as the series and column members for labels, re-order the lists
            // Otherwise, just display the lists as they are
            if (m_wgc.PlotColumnsAsSeries)
            {
                // With PlotColumnsAsSeries the rows become categories and the columns become
                // series titles; otherwise the roles are swapped.
                GatherInputs(rowMembersForCharting, columnMembersForCharting, out CategoryNames, out NonNullSeriesTitles);
            }
            else
            {
                GatherInputs(columnMembersForCharting, rowMembersForCharting, out CategoryNames, out NonNullSeriesTitles);
            }

            //
            // Collect the data
            // Work out cells to chart - based off column stored LHS nodes.
            for (int data = 0; data < NonNullSeriesTitles.Count; data++)
            {
                List<TalmeVio.Model.Range> datalist = new List<TalmeVio.Model.Range>(CategoryNames.Count);
                int datalistindex = 0;

                if (m_wgc.PlotColumnsAsSeries)
                {
                    // Series index data is taken as an index into the charted columns or rows,
                    // matching the order of the series titles.
                    int sheetcol = columnsToChart[data];
                    foreach (int row in rowsToChart.Take(rowMembersForCharting.Count))
                    {
                        TalmeVio.Model.Range dataCell = m_sheet.Cells[origin.Y + row, origin.X + sheetcol];
                        datalist.Add(dataCell);
                        datalistindex++;
                    }
                }
                else
                {
                    int sheetrow = rowsToChart[data];
                    foreach (int col in columnsToChart)
                    {
                        TalmeVio.Model.Range dataCell = m_sheet.Cells[origin.Y + sheetrow, origin.X + col];
                        datalist.Add(dataCell);
                        datalistindex++;
                    }
                }

                dataToChart.Add(datalist);
            }

            List<string> Legend = new List<string>();

            string valsFormula = MakeCategoryNamesString(CategoryNames);

            // The data for each category will be in the right order. Do a few plausibility checks, and add to the chart
            for (int whichData = 0; whichData < dataToChart.Count; whichData++)
            {
                List<TalmeVio.Model.Range> values = dataToChart[whichData];
                string title = NonNullSeriesTitles[whichData];

                // A series whose cells give no union range is skipped, but the series slot keeps
                // its index.
                TalmeVio.Model.Range valuesRange = TalmeVio.Model.Range.UnionAll(values);
                if (valuesRange != null)
                {
                    // Uniquify legend titles
                    while (Legend.Contains(title))
                    {
                        title += " ";
                    }

                    Legend.Add(title);

                    SpreadsheetGear.Charts.ISeries ss;

                    // Existing series are reused in order so template formatting is kept; extra
                    // series are added.
                    if (m_chart.SeriesCollection.Count > whichData)
                    {
                        ss = m_chart.SeriesCollection[whichData];
                    }
                    else
                    {
                        ss = m_chart.SeriesCollection.Add();
                    }

                    if (m_webchart.CustomChartType != null)
                    {
                        ss.ChartType = Convert(m_webchart.CustomChartType.Value);
                    }

                    ss.HasDataLabels = m_webchart.ShowLabelAsValue;
                    ss.Name = title;
                    ss.Values = valuesRange.GetAddress(true, true, true);

                    // The literal category array is tried first; when it is rejected the category
                    // cell addresses are used instead.
                    try
                    {
                        ss.XValues = valsFormula;
                    }
                    catch
                    {
                        // ssg fails to parse with our format expression for long date values
                        ss.XValues = TalmeVio.Model.Range.UnionAll(CategoryNames).GetAddress(true, true, true);
                    }
                }
            }

            // remove any extra series
            while (m_chart.SeriesCollection.Count > dataToChart.Count)
            {
                m_chart.SeriesCollection[m_chart.SeriesCollection.Count - 1].Delete();
            }

            //Fix extra categories in Pie & Doughnut charts
            if ((m_chart.SeriesCollection.Count > 0) &&
                ((m_chart.SeriesCollection[0].ChartType == ChartType.Pie) ||
                    (m_chart.SeriesCollection[0].ChartType == ChartType.Doughnut)))
            {
                while (m_chart.SeriesCollection.Count > 1)
                {
                    m_chart.SeriesCollection[1].Delete();
                }
            }
        }

        /// <summary>
        /// MakeCategoryNamesString - Make the xValues XValues: string.
        /// </summary>
        private string MakeCategoryNamesString(List<TalmeVio.Model.Range> categoryNameRanges)
        {
            // Builds an array formula, for example ={"A","B"} using the culture's list separator.
            return
                categoryNameRanges
                .Select(catName => MakeCategoryNameString(catName))
                .Join("\"" + m_ssc.ListSeparator.ToString() + "\"", "={\"", "\"}");
        }

        /// <summary>
        /// MakeCategoryNameString - Make the xValues XValues: string. For a single level
        /// hierarchy - with replacements for quotes, since ssg does an xml formula parsing -
        /// all double quotes must be doubled.
        /// </summary>
        private string MakeCategoryNameString(TalmeVio.Model.Range categoryNameRange)
        {
            // The texts of a multi-level category are joined with ", ", and quotes are doubled for
            // the formula.
            return categoryNameRange.Select(r => r.Text).Join(", ").Replace("\"", "\"\"");
        }

        private void GatherInputs(
            List<List<TalmeVio.Model.Range>> categoryRanges,
            List<List<TalmeVio.Model.Range>> seriesRanges,
            out List<TalmeVio.Model.Range> CategoryNames,
            out List<string> SeriesTitles)
        {
            CategoryNames = new List<TalmeVio.Model.Range>(categoryRanges.Count);
            SeriesTitles = new List<string>(seriesRanges.Count);

            // A single null category means there are no row dimensions, so there are no categories
            // or series titles.
            if ((categoryRanges.Count == 1) && (categoryRanges[0] == null))
            {
                return;
            }

            for (int i = 0; i < categoryRanges.Count; i++)
            {
                CategoryNames.Add(TalmeVio.Model.Range.UnionAll(categoryRanges[i]));
            }

            for (int i = 0; i < seriesRanges.Count; i++)
            {
                List<TalmeVio.Model.Range> series = seriesRanges[i];

                string Title = null;

                //+Ensure that we're not compromising series names if there is no row indentation
                string seriesName = null;
                if (series == null)
                {
                    seriesName = "[rows]";
                }
                else
                {
                    for (int cross = 0; cross < series.Count; cross++)
                    {
                        // Title is never assigned, so the parts are joined with nothing between
                        // them.
                        seriesName = seriesName + Title + RemoveIndicatorsAndIndent(series[cross].Text);
                    }
                }

                SeriesTitles.Add(seriesName);
            }
        }

        /// <summary>
        /// Determines whether the specified chart has a legend and what the legend position should be.
        /// </summary>
        /// <param name="legendTypes">Desired legend setting.</param>
        /// <param name="templateChart">Template chart to read legend position from if <see cref="WebChart.LegendTypes.Unset"/> is passed in.</param>
        /// <param name="legPos">Legend position.</param>
        /// <returns><see langword="true"/> if chart should have a legend, <see langword="false"/> if not.</returns>
        private static bool Convert(WebChart.LegendTypes legendTypes, SpreadsheetGear.Charts.IChart templateChart, out SpreadsheetGear.Charts.LegendPosition legPos)
        {
            switch (legendTypes)
            {
                case WebChart.LegendTypes.Right:
                    legPos = LegendPosition.Right;
                    return true;

                case WebChart.LegendTypes.Bottom:
                    legPos = LegendPosition.Bottom;
                    return true;

                case WebChart.LegendTypes.None:
                    legPos = LegendPosition.None;
                    return false;

                // Unset follows the template chart's legend when there is one, and otherwise turns
                // the legend off.
                default: // WebChart.LegendTypes.Unset:
                    // Matching the legend to the source spreadsheet if present.
                    if (templateChart != null && templateChart.HasLegend)
                    {
                        legPos = templateChart.Legend.Position;
                        return true;
                    }
                    else
                    {
                        legPos = LegendPosition.None;
                        return false;
                    }
            }
        }

        /// <summary>
        /// Converts the web chart type to a Spreadsheetgear chart type.
        /// </summary>
        /// <param name="seriesChartType">Web chart type to convert.</param>
        /// <returns>Converted chart type.</returns>
        private ChartType Convert(SeriesChartType seriesChartType)
        {
            switch (seriesChartType)
            {
                case SeriesChartType.Area:
                    return ChartType.Area;

                case SeriesChartType.Bar:
                    return ChartType.BarClustered;

                case SeriesChartType.Bubble:
                    return ChartType.Bubble;

                case SeriesChartType.Point:
                    return ChartType.XYScatter;

                case SeriesChartType.Spline:
                    return ChartType.XYScatterLinesNoMarkers;

                case SeriesChartType.SplineArea:
                    return ChartType.Area;

                case SeriesChartType.StackedArea:
                    return ChartType.AreaStacked;

                case SeriesChartType.StackedArea100:
                    return ChartType.AreaStacked100;

                case SeriesChartType.StackedBar:
                    return ChartType.BarStacked;

                case SeriesChartType.StackedBar100:
                    return ChartType.BarStacked100;

                case SeriesChartType.StackedColumn:
                    return ChartType.ColumnStacked;

                case SeriesChartType.StackedColumn100:
                    return ChartType.ColumnStacked100;

                case SeriesChartType.Line:
                    return ChartType.Line;

                case SeriesChartType.Doughnut:
                    return ChartType.Doughnut;

                case SeriesChartType.Pie:
                    return ChartType.Pie;

                // Types not listed fall back to clustered columns.
                default:
                    return ChartType.ColumnClustered;
            }
        }

        #endregion Methods - Public

        /// <summary>
        /// RemoveInvalidColumns - Extra columns where the member block is invalid - remove from both labels and data lists next to each other.
        /// Only applicable when rendering data as columns of series, otherwise it doesn't make sense.
        /// </summary>
        /// <param name="ColumnHasValidData"></param>
        /// <param name="CategoryNames"></param>
        private void RemoveInvalidColumns(bool[] ColumnHasValidData, List<List<TalmeVio.Model.Range>> DataToChart, List<TalmeVio.Model.Range> CategoryNames)
        {
            // Removing from the end keeps the lower indexes valid; every data list must be as long
            // as ColumnHasValidData.
            for (int i = ColumnHasValidData.Length - 1; i >= 0; i--)
            {
                if (ColumnHasValidData[i] == false)
                {
                    CategoryNames.RemoveAt(i);

                    foreach (List<TalmeVio.Model.Range> data in DataToChart)
                    {
                        data.RemoveAt(i);
                    }
                }
            }
        }
    }
}
