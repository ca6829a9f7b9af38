/*
 * Converts AttributeData into data-access shapes: a Rowset with the key in column 0 followed by
 * the value columns, or a Cellset built through CellsetBuilder for one measure or several. Both
 * cellset paths can limit and reorder rows through an index list and can drop rows whose requested
 * measures are all null.
 */
using System;
using System.Linq;
using TalmeVio.Data.Access;

namespace TalmeVio.View.Statistics.Analysis
{
    public class DataAccessHelper
    {
        public static Rowset ToRowset(AttributeData data)
        {
            // Dispatches on the key type. String, double, DateTime and bool are handled, and any
            // other type throws NotImplementedException; CubeAttributeData takes the string path.
            if (data is AttributeData<string> stringData)
            {
                return ToRowset(stringData);
            }
            else if (data is AttributeData<double> doubleData)
            {
                return ToRowset(doubleData);
            }
            else if (data is AttributeData<DateTime> dateTimeData)
            {
                return ToRowset(dateTimeData);
            }
            else if (data is AttributeData<bool> boolData)
            {
                return ToRowset(boolData);
            }

            throw new NotImplementedException();
        }

        private static Rowset ToRowset<T>(AttributeData<T> data)
        {
            var rowset = new Rowset();

            rowset.Columns.Add(data.KeyColumn.Clone());

            foreach (var column in data.ValueColumns)
            {
                rowset.Columns.Add(column.Clone());
            }

            // Iterates over keys, so Values needs at least as many rows as Keys. Array.Copy boxes
            // each double? into the object row, and nulls stay null.
            for (int i = 0; i < data.Keys.Count; i += 1)
            {
                object[] rowData = new object[data.ValueColumns.Count + 1];
                var dataRow = data.Values[i];
                rowData[0] = data.Keys[i];

                Array.Copy(dataRow, 0, rowData, 1, dataRow.Length);

                rowset.Data.Add(rowData);
            }

            return rowset;
        }


        public static Cellset ToCellset(CubeAttributeData data, string measure, NullHandling nullHandling = NullHandling.PreserveNulls, int[] rows = null)
        {
            var builder = new CellsetBuilder();

            builder.AddHierarchy(0, data.RowMembers.UniqueName);

            int measIndex = data.ColumnMembers.FindIndex(mem => mem.UniqueName == measure);
            var NAIndexes = new int[] { measIndex };
            // rows selects and orders source rows; null means all rows in order.
            var indexes = rows ?? Enumerable.Range(0, data.RowMembers.Count);
            int curRow = 0;

            foreach (int row in indexes)
            {
                if (RowOkay(nullHandling, data.Values[row], NAIndexes))
                {
                    builder.AddMember(0, 0, data.RowMembers[row]);

                    // Cells are numbered by kept rows, not source rows: with rows 0 to 2 and row 1
                    // dropped, row 2's value goes to cell 1.
                    builder.AddCell(curRow, data.Values[row][measIndex], null);

                    curRow += 1;
                }
            }

            return builder.Cellset;
        }
        public static Cellset ToCellset(CubeAttributeData data, string[] measures, NullHandling nullHandling = NullHandling.PreserveNulls, int[] rows = null)
        {
            var builder = new CellsetBuilder();

            builder.AddHierarchy(0, data.ColumnMembers.UniqueName);
            builder.AddHierarchy(1, data.RowMembers.UniqueName);

            var measureIndexes = measures.Select(meas => data.ColumnMembers.FindIndex(mem => mem.UniqueName == meas)).ToArray();
            foreach (int mIdx in measureIndexes)
            {
                // Measures form axis 0 in the order given, and rows form axis 1.
                builder.AddMember(0, 0, data.ColumnMembers[mIdx]);
            }

            var indexes = rows ?? Enumerable.Range(0, data.RowMembers.Count);
            int curRow = 0;
            foreach (int row in indexes)
            {
                if (RowOkay(nullHandling, data.Values[row], measureIndexes))
                {
                    builder.AddMember(1, 0, data.RowMembers[row]);

                    foreach (int measIdx in measureIndexes)
                    {
                        builder.AddCell(curRow, data.Values[row][measIdx], null);
                        // The cell index is the kept-row position times the measure count, plus
                        // the measure position; with 2 measures, the second kept row fills cells 2
                        // and 3.
                        curRow += 1;
                    }
                }
            }

            return builder.Cellset;
        }

        private static bool RowOkay(NullHandling nullHandling, double?[] row, int[] indexes)
        {
            // PreserveNulls keeps every row. RemoveNullRows drops a row only when every requested
            // measure is null, so a row with one null out of two measures stays and its null cell
            // is added.
            return nullHandling == NullHandling.PreserveNulls || !IsRowNullForMeasures(row, indexes);
        }
        private static bool IsRowNullForMeasures(double?[] row, int[] indexes)
        {
            for (int i = 0; i < indexes.Length; i += 1)
            {
                if (row[indexes[i]].HasValue)
                {
                    return false;
                }
            }
            return true;
        }

        public enum NullHandling
        {
            PreserveNulls,
            RemoveNullRows
        }
    }
}
