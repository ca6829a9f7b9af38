/*
 * Works out which data columns and rows of a grid a chart should plot, given the chart's area
 * type. GetCellsToChart picks the selection rule and always returns two index lists, which start
 * at zero. For member-based charts, each chart dimension's members are looked up in the grid. The
 * first dimension found on an axis seeds that axis's list, and each later one on the same axis
 * narrows it to the shared indexes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.View
{
    public class GridChartBuilder
    {
        /// <summary>
        /// Returns the chosen column and row indexes through out parameters. Every valid case
        /// assigns both lists; any other area type throws.
        /// </summary>
        protected void GetCellsToChart(DataEngine de, Worksheet sheet, Grid grd, GridChart wgc, out List<int> RowsToChart, out List<int> ColsToChart)
        {
            int ColDimCount = grd.ColumnDimensionCount;
            int RowDimCount = grd.RowDimensionCount;
            int MaxColDepth = grd.DataWidth;
            int MaxRowDepth = grd.DataHeight;

            switch (wgc.ChartAreaType)
            {
                case GridChartAreaTypes.All:
                    //Define a single series of all cells
                    ColsToChart = new List<int>(MaxColDepth);
                    RowsToChart = new List<int>(MaxRowDepth);
                    // The All case lists every index. For example, a DataWidth of 3 gives columns
                    // 0, 1 and 2.
                    for (int Idx = 0; Idx < MaxColDepth; Idx++) ColsToChart.Add(Idx);
                    for (int Idx = 0; Idx < MaxRowDepth; Idx++) RowsToChart.Add(Idx);
                    break;

                case GridChartAreaTypes.Level:
                    //Get the dimension/levels to slice
                    IEnumerable<string> dimensions = wgc.Dimensions.Select(dim => dim.UniqueName);
                    IEnumerable<int> levels = wgc.Dimensions.Select(dim => dim.Level);

                    //Get the indexes that match that slice
                    bool RowsHaveValues, ColsHaveValues;
                    // The dimension names and levels are passed as parallel sequences in the same
                    // order. The returned has-values flags are not used here.
                    grd.GetSlicesByLevel(dimensions, levels, out ColsToChart, out RowsToChart, out ColsHaveValues, out RowsHaveValues);
                    break;

                case GridChartAreaTypes.Lowest:
                    ColsToChart = grd.GetLowestLevel(Axes.Columns);
                    RowsToChart = grd.GetLowestLevel(Axes.Rows);
                    break;

                case GridChartAreaTypes.Highest:
                    ColsToChart = grd.GetHighestLevel(Axes.Columns);
                    RowsToChart = grd.GetHighestLevel(Axes.Rows);
                    break;

                case GridChartAreaTypes.Members:
                    GetMembersToChart(de, grd, wgc, MaxColDepth, MaxRowDepth, out RowsToChart, out ColsToChart);
                    break;

                default:
                    // Reached by any area type value not handled above.
                    throw new Exception("Invalid chart type.");
            }
        }

        /// <summary>
        /// For each chart dimension, the indexes of all its members are merged into one set. That
        /// set is added to the column list or the row list, depending on which axis the lookup
        /// reported.
        /// </summary>
        private static void GetMembersToChart(DataEngine de, Grid grd, GridChart wgc, int GridWidth, int GridHeight, out List<int> RowsToChart, out List<int> ColsToChart)
        {
            bool axiscol = false;
            bool axisrow = false;
            ColsToChart = new List<int>();
            RowsToChart = new List<int>();

            foreach (GridChartDimension terms in wgc.Dimensions)
            {
                HashSet<int> alldims = new HashSet<int>();
                List<int> Cols = null;
                List<int> Rows = null;
                bool isOnCol = false;
                bool isOnRow = false;
                foreach (string colval in terms.Members)
                {
                    // Members are looked up one at a time. Each call overwrites the flags, so they
                    // end up reflecting the last member looked up.
                    grd.GetSlicesByMember(de, new[] { colval }, out Cols, out Rows, out isOnCol, out isOnRow);
                    if (isOnCol)
                    {
                        foreach (int i in Cols)
                            alldims.Add(i);
                    }
                    else if (isOnRow)
                    {
                        foreach (int i in Rows)
                            alldims.Add(i);
                    }
                }
                // A dimension with no members leaves both flags false and changes neither list.
                if (isOnCol)
                {
                    AddOrRemoveIndexes(ColsToChart, axiscol, alldims);
                    axiscol = true;
                }
                else if (isOnRow)
                {
                    AddOrRemoveIndexes(RowsToChart, axisrow, alldims);
                    axisrow = true;
                }
            }

            // If no dimension matched either axis, both lists stay empty. Otherwise an axis that
            // was never filtered gets every index; for example, a GridWidth of 4 with only rows
            // filtered gives columns 0 to 3.
            if (axiscol || axisrow)
            {
                if (!axiscol)
                {
                    for (int i = 0; i < GridWidth; i++)
                        ColsToChart.Add(i);
                }
                if (!axisrow)
                {
                    for (int i = 0; i < GridHeight; i++)
                        RowsToChart.Add(i);
                }
            }
        }

        private static void AddOrRemoveIndexes(List<int> IndexesToChart, bool foundAnythingOnAxis, HashSet<int> indexesOnThisDimension)
        {
            // On the first dimension for an axis, the indexes are added and sorted ascending.
            // Later dimensions act as an intersection: a list of {1,3,5} with a set of {3,4}
            // becomes {3}.
            if (!foundAnythingOnAxis)
            {
                IndexesToChart.AddRange(indexesOnThisDimension);
                IndexesToChart.Sort();
            }
            else
            {
                // The loop walks backwards so that RemoveAt does not shift items that have not
                // been checked yet.
                for (int i = IndexesToChart.Count - 1; i >= 0; i--)
                    if (!indexesOnThisDimension.Contains(IndexesToChart[i]))
                        IndexesToChart.RemoveAt(i);
            }
        }

        /// <summary>
        /// Strips only leading plus signs, minus signs and spaces, so "  + East" becomes "East"
        /// while "A-B" is unchanged. Null or empty input gives "".
        /// </summary>
        protected string RemoveIndicatorsAndIndent(string Member)
        {
            if (string.IsNullOrEmpty(Member))
                return "";
            char[] TrimChars = { '+', '-', ' ' };
            return Member.TrimStart(TrimChars);
        }
    }
}
