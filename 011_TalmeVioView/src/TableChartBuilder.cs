/*
 * Works out which table columns feed a chart and stores spreadsheet addresses for the category
 * cells, each series' data cells and each series' title cell. CalculateChartAreas reads the column
 * types, the chart's requested and maximum counts and the table's data area, then fills the three
 * protected range fields, or resets them through ClearChartAreas when no chart can be built. Until
 * one of these runs, all three fields are null.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Model;
using TalmeVio.Data;

namespace TalmeVio.View
{
    public class TableChartBuilder
    {
        protected Workbook _book;
        protected Worksheet _sheet;
        protected Table _table;
        protected TableChart _chart;

        protected string? CategoriesNamedRange;           // The range of columns to make the categories
        protected List<string>? SeriesDataNamedRanges;    // The range of columns to make the values
        protected List<string>? SeriesTitleNamedRanges;   // The titles for each column

        public TableChartBuilder(Workbook book, Worksheet sheet, Table table, TableChart chart)
        {
            _book = book;
            _sheet = sheet;
            _table = table;
            _chart = chart;
        }

        /// <summary>
        /// After a reset the category reference is null, while the series and title lists are empty
        /// rather than null.
        /// </summary>
        private void ClearChartAreas()
        {
            CategoriesNamedRange = null;
            SeriesDataNamedRanges = new List<string>();
            SeriesTitleNamedRanges = new List<string>();
        }

        protected void CalculateChartAreas()
        {
            if (_table.SpreadsheetColumns.Count < 2)
            {
                ClearChartAreas();
                return;
            }

            // Figure out how many columns at the end of the list are not strings

            int dataColumnCount = -1;
            // Walks back from the last column until it meets a string column, leaving the index
            // where the trailing run of non-string columns starts; for types String, Number,
            // Number the loop ends with 1.
            for (int i = _table.SpreadsheetColumns.Count - 1; i >= 0; --i)
            {
                if (_table.SpreadsheetColumns[i].DataType == DataTypes.String)
                    break;

                dataColumnCount = i;
            }

            // The last column is a string, so there is no value column to chart.
            if (dataColumnCount == -1)
            {
                ClearChartAreas();
                return;
            }

            // Every column is non-string; moving the start to 1 keeps column 0 as the category
            // column.
            if (dataColumnCount == 0)
                ++dataColumnCount;

            // Ask the chart how many categories and series to use and calculate upper and lower bound
            int categoryFirst;
            int categoryLast;
            // An explicit category count takes that many columns from the left; otherwise every
            // column before the value run is used, so a start index of 1 gives column 0 alone.
            if (_chart.CategoryCount > 0)
            {
                categoryFirst = 0;
                categoryLast = categoryFirst + _chart.CategoryCount - 1;
            }
            else
            {
                categoryFirst = 0;
                categoryLast = dataColumnCount - 1;
            }

            int seriesFirst;
            int seriesLast;
            // An explicit series count takes that many columns from the right. The cap below then
            // trims the range: first 1, last 5 and a maximum of 3 give 4 >= 3, so last becomes 3
            // and columns 1 to 3 remain.
            if (_chart.SeriesCount > 0)
            {
                seriesLast = _table.SpreadsheetColumns.Count - 1;
                seriesFirst = seriesLast - _chart.SeriesCount + 1;
            }
            else
            {
                seriesFirst = dataColumnCount;
                seriesLast = _table.SpreadsheetColumns.Count - 1;
            }

            var cellNames = _book.Names;
            var topLeft = _table.TablePosition;
            var dataArea = _table.DataArea;

            // Enforce the limits on SeriesCount and MaxDataPoints
            if (seriesLast - seriesFirst >= _chart.MaxSeriesCount)
                seriesLast = seriesFirst + _chart.MaxSeriesCount - 1;

            // Limits the rows, and so the data points per series, to the chart's maximum category
            // count.
            if (dataArea.Height > _chart.MaxCategoryCount)
                dataArea.Height = _chart.MaxCategoryCount;

            // Create strings for the references.
            var cats = _sheet.Cells[dataArea.Top, dataArea.Left + categoryFirst, dataArea.Bottom - 1, dataArea.Left + categoryLast].GetAddress(true, true, true);
            var series = new List<string>();
            var titles = new List<string>();
            // Each index i is an offset both from the data area's left column, for the value cells
            // in rows Top to Bottom - 1, and from the table position, for the title cell in its
            // top row.
            for (int i = seriesFirst; i <= seriesLast; ++i)
            {
                Range r = _sheet.Cells[dataArea.Top, dataArea.Left + i, dataArea.Bottom - 1, dataArea.Left + i];
                series.Add(r.GetAddress(true, true, true));

                Range titleCell = _sheet.Cells[topLeft.Y, topLeft.X + i];
                titles.Add(titleCell.GetAddress(true, true, true));
            }

            // The fields change only after every address has been built.
            CategoriesNamedRange = cats;
            SeriesDataNamedRanges = series;
            SeriesTitleNamedRanges = titles;

        }
    }
}
