/*
 * Draws in-cell micro charts on a worksheet from an InCellChart definition and erases what it
 * drew. RefreshInCellChart registers the chart with the workbook's refresh formulas, then
 * dispatches on ChartType to a builder. Each builder reads the DataSource range into nullable
 * doubles, places one chart per series from the Destination's top-left cell, and passes the batch
 * with the Parameters list to the matching Sheet.AddMicro call. Builders may then write an axis
 * label formula, and they record the covered cells in UsedRange, which ClearInCellChart later
 * empties. Parameters is read by fixed positions that differ per chart type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Model.Analysis;
using TalmeVio.View.Statistics.Analysis;

namespace TalmeVio.View
{
    public class InCellChartBuilder
    {
        public InCellChart InCellChart { get; private set; }
        public Worksheet Sheet { get; private set; }
        public InCellChartBuilder(InCellChart incellchart, Worksheet sheet)
        {
            InCellChart = incellchart;
            Sheet = sheet;
        }
        /// <summary>
        /// Clears both the text and the font family of the label cells, and does nothing when
        /// AxisRange is missing or no longer valid.
        /// </summary>
        public void ClearInCellLabel()
        {
            if (InCellChart.AxisRange != null && InCellChart.AxisRange.IsValid)
            {
                InCellChart.AxisRange.ClearContents();
                InCellChart.AxisRange.ClearFontFamily();
            }
        }
        /// <summary>
        /// UsedRange is only set by the builders, so before any refresh only the label is cleared.
        /// The validity check is made on Destination, not on UsedRange itself.
        /// </summary>
        public void ClearInCellChart()
        {
            if (InCellChart.UsedRange != null && InCellChart.Destination.IsValid)
            {
                InCellChart.UsedRange.ClearContents();
            }
            ClearInCellLabel();
        }

        /// <summary>
        /// Normalises a range's Value to a 2-D array. A multi-cell value is returned as is, a
        /// single value is wrapped in a 1x1 array, and a null range gives an empty 0x0 array whose
        /// loops below run zero times. Callers read bounds with GetLowerBound, so the array may be
        /// 0- or 1-based.
        /// </summary>
        private static object[,] GetValuesObjectArray(Range rng)
        {
            if (rng == null) return new object[0, 0];

            var valueObject = rng.Value;
            if (valueObject as object[,] == null)
            {
                var objectArray = new object[1, 1];
                objectArray[0, 0] = valueObject;
                return objectArray;
            }

            return (object[,])valueObject;
        }


        /// <summary>
        /// Returns one value per chart. With DataInColumns set it reads the first row across all
        /// columns; otherwise it reads the first column down all rows. Any cell that is not a
        /// double becomes null, so positions stay aligned with the destination cells.
        /// </summary>
        private List<double?> GetValues()
        {
            object[,] values = GetValuesObjectArray(InCellChart.DataSource);
            List<double?> doubles = new List<double?>();

            int iRowLow = values.GetLowerBound(0);
            int iRowHigh = values.GetUpperBound(0);
            int iColLow = values.GetLowerBound(1);
            int iColHigh = values.GetUpperBound(1);

            if (InCellChart.DataInColumns)
            {
                for (int iCol = iColLow; iCol <= iColHigh; ++iCol)
                {
                    object value = values[iRowLow, iCol];
                    if (value is double)
                        doubles.Add((double)value);
                    else
                        doubles.Add(null);
                }
            }
            else
            {
                for (int iRow = iRowLow; iRow <= iRowHigh; ++iRow)
                {
                    object value = values[iRow, iColLow];
                    if (value is double)
                        doubles.Add((double)value);
                    else
                        doubles.Add(null);
                }
            }

            return doubles;
        }

        /// <summary>
        /// Copies the whole grid, rebased to start at index 0, with non-double cells stored as
        /// null; the icon chart uses this to draw one icon per cell.
        /// </summary>
        private double?[,] GetArrayValues2D()
        {
            object[,] values = GetValuesObjectArray(InCellChart.DataSource);

            int iRowLow = values.GetLowerBound(0);
            int iRowHigh = values.GetUpperBound(0);
            int iColLow = values.GetLowerBound(1);
            int iColHigh = values.GetUpperBound(1);

            double?[,] DoubleValues2D = new double?[iRowHigh - iRowLow + 1, iColHigh - iColLow + 1];

            for (int iRow = iRowLow; iRow <= iRowHigh; ++iRow)
            {
                for (int iCol = iColLow; iCol <= iColHigh; ++iCol)
                {
                    object value = values[iRow, iCol];
                    if (value is double)
                        DoubleValues2D[iRow - iRowLow, iCol - iColLow] = ((double)value);
                    else
                        DoubleValues2D[iRow - iRowLow, iCol - iColLow] = null;
                }
            }
            return DoubleValues2D;
        }

        private List<double?[]> GetArrayValues()
        {
            return GetArrayValues(InCellChart.DataSource);
        }

        /// <summary>
        /// Splits the range into series. With DataInColumns each column becomes one array of its
        /// rows; otherwise each row becomes one array of its columns. Example: a 3-row by 2-column
        /// range gives two arrays of length 3 when DataInColumns is true, and three arrays of
        /// length 2 when it is false.
        /// </summary>
        private List<double?[]> GetArrayValues(Range datasource)
        {
            object[,] values = GetValuesObjectArray(datasource);
            var SetofArrays = new List<double?[]>();

            int iRowLow = values.GetLowerBound(0);
            int iRowHigh = values.GetUpperBound(0);
            int iColLow = values.GetLowerBound(1);
            int iColHigh = values.GetUpperBound(1);

            if (InCellChart.DataInColumns)
            {
                for (int iCol = iColLow; iCol <= iColHigh; ++iCol)
                {
                    var doubles = new double?[iRowHigh - iRowLow + 1];
                    SetofArrays.Add(doubles);
                    for (int iRow = iRowLow; iRow <= iRowHigh; ++iRow)
                    {
                        object value = values[iRow, iCol];
                        if (value is double)
                            doubles[iRow - iRowLow] = ((double)value);
                        else
                            doubles[iRow - iRowLow] = null;
                    }
                }
            }
            else
            {
                for (int iRow = iRowLow; iRow <= iRowHigh; ++iRow)
                {
                    var doubles = new double?[iColHigh - iColLow + 1];
                    SetofArrays.Add(doubles);
                    for (int iCol = iColLow; iCol <= iColHigh; ++iCol)
                    {
                        object value = values[iRow, iCol];
                        if (value is double)
                            doubles[iCol - iColLow] = ((double)value);
                        else
                            doubles[iCol - iColLow] = null;
                    }
                }
            }

            return SetofArrays;
        }

        public void RefreshInCellChart()
        {
            // The refresh registration happens before building and for every chart type, including
            // types the switch below does not handle.
            Sheet.Workbook.SetRefreshFormula("incellobject", InCellChart);

            switch (InCellChart.ChartType)
            {
                case MicroChartTypes.Bullet: BuildBulletGraph(); break;
                // Line, sparkline and band-line charts share one builder; chart types not listed
                // here draw nothing.
                case MicroChartTypes.Line: case MicroChartTypes.SparkLine: case MicroChartTypes.BandLine: BuildSparkLines(); break;
                case MicroChartTypes.Bar: BuildSparkBars(); break;
                case MicroChartTypes.Columns: BuildSparkColumns(); break;
                case MicroChartTypes.Icon: BuildSparkIcon(); break;
                case MicroChartTypes.WinLose: BuildSparkWinLose(); break;
            }
        }

        /// <summary>
        /// Covers chartcount cells from the destination's top-left corner: along the row when
        /// DataInColumns is set, otherwise down the column. The Cells indexer takes row Y and
        /// column X first. Example: top-left X=2, Y=5 with 4 charts in columns gives Cells[5, 2, 5,
        /// 5]. A count of 0 still reserves one cell.
        /// </summary>
        private void CreateUsedRange(int chartcount)
        {
            if (chartcount > (-1))
            {
                if (chartcount == 0) chartcount = 1;
                Point upperleftowc = InCellChart.Destination.Location;
                InCellChart.UsedRange = InCellChart.Destination.Worksheet.Cells[upperleftowc.Y, upperleftowc.X, upperleftowc.Y + (InCellChart.DataInColumns ? 0 : chartcount - 1), upperleftowc.X + (InCellChart.DataInColumns ? chartcount - 1 : 0)];
            }
        }

        /// <summary>
        /// Width and Height are added to the top-left corner as offsets, so they are last-index
        /// differences, not counts: three columns are passed as width 2 and span three cells. An
        /// empty grid gives -1 and leaves UsedRange unchanged.
        /// </summary>
        private void CreateUsedRange(Size chartShape)
        {
            // Used to decide the height and width of the chart collection based on the datasource.
            if (chartShape.Width > (-1) && chartShape.Height > (-1))
            {
                Point upperleftowc = InCellChart.Destination.Location;
                InCellChart.UsedRange = InCellChart.Destination.Worksheet.Cells[upperleftowc.Y, upperleftowc.X, upperleftowc.Y + chartShape.Height, upperleftowc.X + chartShape.Width];
            }
        }

        private void BuildBulletGraph()
        {
            var axispoint = new List<Point>();
            if (InCellChart.AxisRange != null && InCellChart.AxisRange.IsValid)
            {
                axispoint.Add(InCellChart.AxisRange.Location);
            }

            var Args = new MicroBulletArguments(null, null, null, axispoint);
            Point currentLocation = InCellChart.Destination[0, 0].Location;
            List<double?> values = GetValues();
            foreach (double? bulletValue in values)
            {
                Args.Add(new MicroBulletArgument(
                  currentLocation,
                   bulletValue, null, null, null, null, null
                   ));
                // Steps in the same direction GetValues walked the data: one column right per
                // value when DataInColumns is set, otherwise one row down.
                currentLocation.Offset(InCellChart.DataInColumns ? 1 : 0, InCellChart.DataInColumns ? 0 : 1);
            }

            Sheet.AddMicroBullet(InCellChart.Parameters, Args);

            // Bullet charts write a label only when position 16 is "0", and then take the label
            // text from position 20.
            if (InCellChart.Parameters[16] == "0")
                TryAddLabel(20);

            CreateUsedRange(values.Count);
        }

        private void BuildSparkBars()
        {
            var axispoint = new List<Point>();
            if (InCellChart.AxisRange != null && InCellChart.AxisRange.IsValid)
            {
                axispoint.Add(InCellChart.AxisRange.Location);
            }

            var Args = new MicroBarArguments(null, null, null, axispoint);
            Point currentLocation = InCellChart.Destination[0, 0].Location;
            List<double?[]> valuearrays = GetArrayValues();
            foreach (double?[] valuearray in valuearrays)
            {
                Args.Add(new MicroBarArgument(currentLocation, valuearray.ToArray(), false));
                currentLocation.Offset(InCellChart.DataInColumns ? 1 : 0, InCellChart.DataInColumns ? 0 : 1);
            }

            Sheet.AddMicroBar(InCellChart.Parameters, Args);

            // Bars follow the same label rule as bullets, but take the label text from position
            // 22.
            if (InCellChart.Parameters[16] == "0")
                TryAddLabel(22);

            CreateUsedRange(valuearrays.Count);
        }

        private void BuildSparkColumns()
        {
            var Args = new MicroColumnArguments();
            Point currentLocation = InCellChart.Destination[0, 0].Location;
            List<double?[]> valuearrays = GetArrayValues();

            List<double?[]> comparevaluearrays = null;
            // Parameters[10] names an optional comparison range, and its series are paired with
            // the data series by index.
            Range comparevalues = Sheet.EvaluateRange(InCellChart.Parameters[10]);
            if (comparevalues != null)
            {
                comparevaluearrays = GetArrayValues(comparevalues);
            }

            int comparearrayindex = 0;
            double?[] comparearray = null;
            foreach (double?[] valuearray in valuearrays)
            {
                // When there are fewer comparison series than data series, comparearray is not
                // reset, so the remaining charts keep the last one assigned. With no comparison
                // range it stays null.
                if ((comparevaluearrays != null) && (comparearrayindex < comparevaluearrays.Count))
                {
                    comparearray = comparevaluearrays[comparearrayindex];
                }
                Args.Add(new MicroColumnArgument(currentLocation, valuearray.ToArray(), null, null, comparearray));
                currentLocation.Offset(InCellChart.DataInColumns ? 1 : 0, InCellChart.DataInColumns ? 0 : 1);
                comparearrayindex++;

            }

            Sheet.AddMicroColumns(InCellChart.Parameters, Args);

            TryAddLabel(13);

            CreateUsedRange(valuearrays.Count);
        }

        /// <summary>
        /// Walks the whole 2-D grid row by row and places one icon per cell, without regard to
        /// DataInColumns.
        /// </summary>
        private void BuildSparkIcon()
        {
            var Args = new MicroIconArguments();
            Point overallLocation = InCellChart.Destination[0, 0].Location;
            Point currentLocation = overallLocation;
            double?[,] valuearrays = GetArrayValues2D();
            int RowLow = valuearrays.GetLowerBound(0);
            int RowHigh = valuearrays.GetUpperBound(0);
            int ColLow = valuearrays.GetLowerBound(1);
            int ColHigh = valuearrays.GetUpperBound(1);

            // Columnvalue tracks the first cell of the current grid row. Point is a struct, so
            // assigning it to currentLocation copies it, and each new row restarts at the left
            // edge one row lower.
            Point Columnvalue = overallLocation;
            for (int CurrentRow = RowLow; CurrentRow <= RowHigh; ++CurrentRow)
            {
                for (int iCol = ColLow; iCol <= ColHigh; ++iCol)
                {
                    Args.Add(new MicroIconArgument(currentLocation, valuearrays[CurrentRow, iCol], null, null, null, null, null));
                    currentLocation.Offset(1, 0);
                }
                Columnvalue.Offset(0, 1);
                currentLocation = Columnvalue;
            }
            Sheet.AddMicroIcon(InCellChart.Parameters, Args);

            TryAddLabel(13);

            CreateUsedRange(new Size(ColHigh - ColLow, RowHigh - RowLow));
        }

        private void BuildSparkWinLose()
        {
            var Args = new MicroWinLoseArguments();
            Point currentLocation = InCellChart.Destination[0, 0].Location;
            List<double?[]> valuearrays = GetArrayValues();
            foreach (double?[] valuearray in valuearrays)
            {
                Args.Add(new MicroWinLoseArgument(currentLocation, valuearray.ToArray()));
                currentLocation.Offset(InCellChart.DataInColumns ? 1 : 0, InCellChart.DataInColumns ? 0 : 1);
            }

            Sheet.AddMicroWinLose(InCellChart.Parameters, Args);

            // Win/lose charts take the label text from position 3 and always attempt it.
            TryAddLabel(3);

            CreateUsedRange(valuearrays.Count);
        }

        private void BuildSparkLines()
        {
            var Args = new MicroLineArguments();
            Point currentLocation = InCellChart.Destination[0, 0].Location;
            List<double?[]> valuearrays = GetArrayValues();

            List<double?[]> comparevaluearrays = null;
            // Line charts read their comparison range from position 14 and their label from
            // position 19. Series are paired the same way as in the column builder.
            Range comparevalues = Sheet.EvaluateRange(InCellChart.Parameters[14]);
            if (comparevalues != null)
            {
                comparevaluearrays = GetArrayValues(comparevalues);
            }

            int comparearrayindex = 0;
            double?[] comparearray = null;
            foreach (double?[] valuearray in valuearrays)
            {
                if ((comparevaluearrays != null) && (comparearrayindex < comparevaluearrays.Count))
                {
                    comparearray = comparevaluearrays[comparearrayindex];
                }
                Args.Add(new MicroLineArgument(currentLocation, valuearray.ToArray(), null, null, null, null, comparearray));
                currentLocation.Offset(InCellChart.DataInColumns ? 1 : 0, InCellChart.DataInColumns ? 0 : 1);
                comparearrayindex++;
            }

            Sheet.AddMicroLines(InCellChart.Parameters, Args);

            TryAddLabel(19);

            CreateUsedRange(valuearrays.Count);
        }

        /// <summary>
        /// Writes "=" followed by the parameter as the AxisRange formula, so the parameter is
        /// formula text. All three guards must pass: the list must reach the position (position 19
        /// needs at least 20 entries), the entry must be non-empty, and AxisRange must exist and be
        /// valid.
        /// </summary>
        private void TryAddLabel(int LabelParameterPos)
        {
            if (InCellChart.Parameters.Count >= LabelParameterPos + 1)
                if (!string.IsNullOrEmpty(InCellChart.Parameters[LabelParameterPos]))
                    if (InCellChart.AxisRange != null && InCellChart.AxisRange.IsValid)
                    {
                        InCellChart.AxisRange.Formula = "=" + InCellChart.Parameters[LabelParameterPos];
                    }
        }

        /// <summary>
        /// Runs an outlier test on the values using the mean and a z-score threshold of 3, with at
        /// least one row required and both the high and low item flags off. The Analyser does the
        /// computation.
        /// </summary>
        public static OutlierMeasureResult GetOutliers(IEnumerable<double?> values)
        {
            var test = GetOutliersTest();
            var analyser = new Analyser();
            return analyser.RunTest(values, test);
        }

        private static OutlierTest GetOutliersTest()
        {
            var test = new OutlierTest()
            {
                AverageType = AverageTypes.Mean,
                DeviationType = DeviationTypes.ZScore,
                Threshold = 3.0,
                FlagLowItems = false,
                FlagHighItems = false,
                MinimumRowsRequired = 1
            };

            return test;
        }
    }
}
