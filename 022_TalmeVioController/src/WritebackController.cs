/*
 * Copies values from one measure into another for a given tuple on a connection, then writes them
 * back. CopyData builds a report with the source measure on rows and puts on columns the tuple's
 * hierarchies and every page dimension, each at the lowest level that carries the target measure's
 * mashup property. It runs that report through WriteHandler, which records column tuples and cell
 * values during the read. It then turns each non-empty cell into a write against the target
 * measure and sends the writes through the connection's accessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

using ValueTuple = TalmeVio.Data.ValueTuple;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Wraps a DataEngine used for metadata lookups, query execution and writeback.
    /// </summary>
    public class WritebackController
    {
        protected TalmeVioLogger _logger;
        protected DataEngine _dataEngine;

        public WritebackController(DataEngine dataEngine)
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            _dataEngine = dataEngine;
        }

        /// <summary>
        /// Query reader callback that records the number of column hierarchies, the unique names
        /// forming each column tuple, and each cell value. Callbacks must arrive in the order axes
        /// info, axes, cells, because each step sizes its arrays from the one before.
        /// </summary>
        class WriteHandler : TalmeVio.Data.Access.QueryReaderHandler
        {
            private int _colsHierCount;
            private List<string[]> _tuples;
            private string[] _currentTuple;
            /// <summary>
            /// Indexed by cell index, which lines up with tuple position because the rows axis
            /// holds a single measure; entries stay null for empty cells.
            /// </summary>
            private double?[] _values;

            public List<ValueTuple> GetWrites(string measure, string allocMethod)
            {
                // Each tuple with a value is copied into an array one longer than the column
                // hierarchy count, with the target measure appended last. Example: tuple [A, B]
                // with measure M and value 5 becomes ([A, B, M], 5).
                var l = new List<ValueTuple>(_tuples.Count);

                for (var i = 0; i < _tuples.Count; i++)
                {
                    if (_values[i] != null)
                    {
                        var tc = _tuples[i];
                        var t = new string[_colsHierCount + 1];
                        Array.Copy(tc, t, tc.Length);
                        t[t.Length - 1] = measure;
                        l.Add(new ValueTuple(null, _values[i].Value, t, allocMethod, null, null, null, null, null));
                    }
                }

                return l;
            }

            public override bool ReadAxesInfo
            {
                get { return true; }
            }

            public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
            {
                // Only column-axis hierarchies are counted, and that count sets the width of each
                // tuple.
                if (Axis == 0)
                {
                    _colsHierCount++;
                }
            }

            public override bool ReadAxes
            {
                get { return true; }
            }

            public override void OnBeforeAxes()
            {
                _tuples = new List<string[]>();
            }

            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, TalmeVio.Data.Access.MemberDisplayInfo DisplayInfo, TalmeVio.Data.Access.PropertyCollection Properties)
            {
                if (Axis == 0)
                {
                    // Index 0 starts a new tuple and later indices fill it, so each tuple's
                    // members must arrive in dimension order.
                    if (DimensionIndex == 0)
                    {
                        _currentTuple = new string[_colsHierCount];
                        _tuples.Add(_currentTuple);
                    }

                    _currentTuple[DimensionIndex] = UniqueName;
                }
            }

            public override bool ReadCellData
            {
                get { return true; }
            }

            public override void OnBeforeCells()
            {
                _values = new double?[_tuples.Count];
            }

            public override void OnCell(int CellIndex, double? Value, string FormatString, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
            {
                if (Value != null)
                {
                    _values[CellIndex] = Value;
                }
            }
        }

        /// <summary>
        /// Returns the key of the first measure property whose name starts with XL3_MASH_UN_ and
        /// whose value is non-null, or null if there is none.
        /// </summary>
        private string GetMashupPropName(TalmeVio.Data.Connection conn, string measure)
        {
            // get props for measure
            var props = _dataEngine.GetMeasureProps(conn, measure);

            // does it have an XL3_MASH_UN_ prop?

            string ourKey = null;

            foreach (var kvp in props)
            {
                if (kvp.Key.StartsWith("XL3_MASH_UN_") && kvp.Value != null)
                {
                    ourKey = kvp.Key;
                    break;
                }
            }

            return ourKey;
        }

        private int GetLowestLevelForMashupConnection(TalmeVio.Data.Connection conn, string member, string propUn)
        {
            // get this hierarchy's properties
            var hierUnique = _dataEngine.GetMemberProp(conn, member, "HIERARCHY_UNIQUE_NAME");
            var lvls = _dataEngine.GetHierLevels(conn, hierUnique);

            // Takes the highest LEVEL_NUMBER among the hierarchy's levels with a non-null value
            // for the property; Max throws if no level has one. Example: if only levels 1 and 2
            // carry it, the result is 2.
            return lvls
                .Where(l => l[propUn] != null)
                    .Select(l => int.Parse(l["LEVEL_NUMBER"]))
                        .Max();

        }

        /// <summary>
        /// Each write carries allocMethod unchanged and is sent with default WritebackOptions.
        /// </summary>
        public void CopyData(TalmeVio.Data.Connection conn, string measureFrom, string measureTo, string[] tuple, string allocMethod)
        {
            // check if Connection with props
            string ourKey = GetMashupPropName(conn, measureTo);

            // construct a report with this tuple, on copy the value from measureFrom to measureTo
            var report = _dataEngine.BuildReport(conn, true);
            report.Axes[Axes.Columns].NonEmpty = true;

            foreach (var t in tuple)
            {
                // Each tuple member's hierarchy is selected at its lowest mashup level and moved
                // to columns.
                var lvl = GetLowestLevelForMashupConnection(conn, t, ourKey);
                var dim2 = _dataEngine.InitMember(conn, t);

                var memSel = new MemberSelection(dim2, MemberSelectionType.Level, lvl);

                // get this member's hierarchy
                var dim2Hier = _dataEngine.GetMemberProp(conn, dim2.UniqueName, "HIERARCHY_UNIQUE_NAME");
                var d = report.FindDimension(dim2Hier);
                d.MemberSelections.Add(memSel);
                d.Move(Axes.Columns);
            }

            var dim = _dataEngine.InitMember(conn, measureFrom);
            report.MeasuresDimension.MemberSelections.Add(new MemberSelection(dim, MemberSelectionType.Member, 0));
            report.MeasuresDimension.Move(Axes.Rows);

            // The loop relies on Move taking each dimension off the page axis, and expands each
            // one from its default member at the lowest mashup level.
            while (report.Axes[Axes.Pages].Dimensions.Count > 0)
            {
                var d = report.Axes[Axes.Pages].Dimensions[0];

                var lvl = GetLowestLevelForMashupConnection(conn, d.DefaultMember, ourKey);

                var memSel = new MemberSelection(new DefaultMember(), MemberSelectionType.Level, lvl);
                d.MemberSelections.Add(memSel);
                d.Move(Axes.Columns);
            }

            // execute
            var handler = new WriteHandler();

            // Fills the handler through its callbacks, which GetWrites then reads.
            _dataEngine.ExecuteQueryReader(report, handler);

            // get writes from the handler
            var writes = handler.GetWrites(measureTo, allocMethod);

            //write back all of the write operations executed.
            _dataEngine.GetAccessor(conn).ExecuteWriteback(conn, writes, new TalmeVio.Data.WritebackOptions());
        }

    }
}
