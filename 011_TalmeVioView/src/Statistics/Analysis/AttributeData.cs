/*
 * Builds a numeric table from query results: one double?[] row per key in Values and one
 * RowsetColumn per value column. AttributeData<T> adds typed keys, and CubeAttributeData also
 * keeps the member metadata of both axes. The cellset handler turns axis 0 members into value
 * columns and other-axis members into keys, then places each cell by its coordinates. The rowset
 * handler stores every header except column 0, and each cell. OnBegin must run first, since it
 * creates the table being filled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.View.Statistics.Analysis
{
    [DebuggerDisplay("{KeyColumn.FieldName}")]
    public abstract class AttributeData
    {
        public RowsetColumn KeyColumn { get; set; }
        public List<RowsetColumn> ValueColumns { get; private set; } = new List<RowsetColumn>();
        /// <summary>
        /// Row i holds the values for key i; each array is sized to ValueColumns.Count when it is
        /// created, and unset cells stay null.
        /// </summary>
        public List<double?[]> Values { get; private set; } = new List<double?[]>();
    }

    [DebuggerDisplay("{KeyColumn.FieldName}")]
    public class AttributeData<T> : AttributeData
    {
        public List<T> Keys { get; private set; } = new List<T>();
    }

    [DebuggerDisplay("{KeyColumn.FieldName} ({CubeAttribute})")]
    public class CubeAttributeData : AttributeData<string>
    {
        public string CubeAttribute { get; internal set; }
        public MemberInfoList ColumnMembers { get; private set; } = new MemberInfoList();
        public MemberInfoList RowMembers { get; private set; } = new MemberInfoList();
    }



    internal class AttributeCellsetDataHandler : QueryReaderHandler
    {
        /// <summary>
        /// The table being built; each OnBegin replaces it, so read it after OnEnd.
        /// </summary>
        public CubeAttributeData _data;

        private int[] _axesSizes;
        private int[] _totalSizes;

        public override bool ReadAxesInfo
        {
            get { return true; }
        }
        public override bool ReadAxes
        {
            get { return true; }
        }
        public override bool ReadCellData
        {
            get { return true; }
        }

        public override void OnBegin()
        {
            _data = new CubeAttributeData();

            _axesSizes = new int[2];
        }

        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
            if (Axis == 0)
            {
                _data.ColumnMembers.UniqueName = UniqueName;
            }
            else
            {
                _data.RowMembers.UniqueName = UniqueName;
            }
        }
        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            _axesSizes[Axis]++;

            var info = new MemberInfo(UniqueName, Caption, LevelNumber, DisplayInfo, Properties);

            if (Axis == 0)
            {
                // Value columns are numbered from 1 in axis order and typed as numeric.
                var col = new RowsetColumn(_data.ValueColumns.Count + 1, UniqueName, Caption, DataTypes.Numeric, 0);
                _data.ColumnMembers.Add(info);
                _data.ValueColumns.Add(col);
            }
            else
            {
                _data.RowMembers.Add(info);
                _data.Keys.Add(UniqueName);
            }
        }
        public override void OnAfterAxes()
        {
            // Turns the per-axis member counts into the sizes used to map a flat cell index back
            // to column and row coordinates.
            _totalSizes = QueryReaderHandler.GetTotalSizes(_axesSizes);
        }
        public override void OnCell(int CellIndex, double? Value, string FormatString, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
        {
            var coords = QueryReaderHandler.GetCoordinatesFromTotalSizes(_totalSizes, CellIndex);

            // Rows are added on demand up to this cell's row. Each row is sized by
            // ValueColumns.Count, so all axis 0 members must be read before the first cell.
            while (coords[1] >= _data.Values.Count)
            {
                _data.Values.Add(new double?[_data.ValueColumns.Count]);
            }

            _data.Values[coords[1]][coords[0]] = Value;
        }

        public override void OnEnd()
        {
            // Pads with all-null rows so there is one row per key even when the last keys got no
            // cells; e.g. 5 keys with cells only up to row 2 get rows 3 and 4 added.
            while (_data.Values.Count < _data.Keys.Count)
            {
                _data.Values.Add(new double?[_data.ValueColumns.Count]);
            }
        }
    }

    internal class AttributeRowsetDataHandler<T> : RowsetReaderHandler
    {
        private AttributeData<T> _data;

        public override bool ReadHeaders { get { return true; } }
        public override bool ReadData { get { return true; } }

        public override void OnBegin()
        {
            _data = new AttributeData<T>();
        }
        public override void OnHeader(RowsetColumn Column)
        {
            // Column 0 is the key column and is not stored as a value column.
            if (Column.Index == 0)
            {
                return;
            }

            _data.ValueColumns.Add(Column);
        }
        public override void OnData(int Column, int Row, double? Value)
        {
            while (Row >= _data.Values.Count)
            {
                _data.Values.Add(new double?[_data.ValueColumns.Count]);
            }

            _data.Values[Row][Column] = Value;
        }
    }
}
