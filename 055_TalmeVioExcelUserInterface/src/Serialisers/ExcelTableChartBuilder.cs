/*
 * Keeps an existing Excel chart's series in step with the named ranges that the base
 * TableChartBuilder works out for a table. UpdateChart recalculates those ranges and removes
 * surplus series from the end. It then reuses or appends one series per data range, rewriting
 * values, categories and name only when the series formula differs from the one built for it. All
 * of this runs inside a PreserveSelection scope on the workbook.
 */
using Range = TalmeVio.Excel.Model.Range;
using System;
using System.Globalization;
using TalmeVio.Model;
using TalmeVio.Excel.Model;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
    using Excel = Microsoft.Office.Interop.Excel;

    internal class ExcelTableChartBuilder : TableChartBuilder
    {
        private Excel.Chart _excelChart;

        public ExcelTableChartBuilder(TalmeVio.Model.Workbook book, TalmeVio.Model.Worksheet sheet, TalmeVio.Model.Table table, TalmeVio.Model.TableChart chart, Excel.Chart excelChart)
            : base(book, sheet, table, chart)
        {
            _excelChart = excelChart;
        }

        public void UpdateChart()
        {
            using (((TalmeVio.Excel.Model.Workbook)_book).PreserveSelection())
            {
                base.CalculateChartAreas();

                Excel.SeriesCollection seriesCollection = (Excel.SeriesCollection)_excelChart.SeriesCollection();
                // Excel series collections are 1-based, so Item(Count) is the last series; with 5
                // series and 3 data ranges, items 5 then 4 are deleted.
                while (seriesCollection.Count > SeriesDataNamedRanges.Count)
                {
                    Excel.Series series = seriesCollection.Item(seriesCollection.Count);
                    series.Delete();
                }

                string delim = ",";
                for (int i = 0; i < SeriesDataNamedRanges.Count; i++)
                {
                    // The index is formatted with the invariant culture and becomes the plot order
                    // argument; for i = 0 the formula ends in ",1)".
                    string seriesFormula = "=SERIES(" + SeriesTitleNamedRanges[i]
                      + delim + CategoriesNamedRange
                      + delim + SeriesDataNamedRanges[i]
                      + delim + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";

                    Excel.Series series;
                    if (i < seriesCollection.Count)
                    {
                        series = seriesCollection.Item(i + 1);
                    }
                    else
                    {
                        series = seriesCollection.NewSeries();
                    }

                    // Series whose formula already matches are left untouched; the name is taken
                    // from the title cell's displayed Text.
                    if (series.Formula != seriesFormula)
                    {
                        series.Values = ((Range)_sheet.Cells[SeriesDataNamedRanges[i]]).ExcelRange;
                        series.XValues = ((Range)_sheet.Cells[CategoriesNamedRange]).ExcelRange;
                        series.Name = _sheet.Cells[SeriesTitleNamedRanges[i]].Text;
                    }
                }
            }
        }


    }
}
