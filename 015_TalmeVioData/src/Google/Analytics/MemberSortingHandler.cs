/*
 * Buffers the first column of a rowset, sorts it, then replays it to a wrapped handler as a
 * one-column rowset. The header and data callbacks only record column 0. Nothing reaches the
 * wrapped handler until OnEnd, which sends the whole begin, header, data and end sequence in one
 * pass. Strings that parse as invariant numbers are sorted as numbers.
 */
using System.Globalization;
using System.Linq;

using TalmeVio.Data.Access;

namespace TalmeVio.Data.Google.Analytics
{
    class MemberSortingHandler : RowsetReaderHandler
    {
        /// <summary>
        /// Receives the replayed, sorted rowset and sees no events before OnEnd.
        /// </summary>
        private RowsetReaderHandler _handler;
        private RowsetColumn _col;
        /// <summary>
        /// Boxed column-0 values of every overload, in arrival order.
        /// </summary>
        private System.Collections.Generic.List<object> _mems;

        public MemberSortingHandler(RowsetReaderHandler handler)
        {
            _handler = handler;
            _mems = new System.Collections.Generic.List<object>();
        }

        public override bool ReadHeaders
        {
            get { return true; }
        }

        public override bool ReadData
        {
            get { return true; }
        }

        public override void OnHeader(RowsetColumn Column)
        {
            if (Column.Index == 0)
            {
                // If no header with index 0 arrives, this stays null and null is what OnEnd passes
                // on.
                _col = Column;
            }
        }

        public override void OnData(int Column, int Row, bool? Value)
        {
            if (Column == 0)
            {
                _mems.Add(Value);
            }
        }

        public override void OnData(int Column, int Row, System.DateTime? Value)
        {
            if (Column == 0)
            {
                _mems.Add(Value);
            }
        }

        public override void OnData(int Column, int Row, double? Value)
        {
            if (Column == 0)
            {
                _mems.Add(Value);
            }
        }

        public override void OnData(int Column, int Row, string Value)
        {
            if (Column == 0)
            {
                _mems.Add(Value);
            }
        }

        public override void OnEnd()
        {
            _handler.OnBegin();

            _handler.OnBeforeHeaders();
            _handler.OnHeader(_col);
            _handler.OnAfterHeaders();

            _handler.OnBeforeData();
            int rowIndex = 0;

            // The first key sorts false before true, so numbers, numeric strings, dates, booleans
            // and nulls come ahead of plain strings. Inside each group values compare by
            // GetCompareObj, so "10", "9", "abc" comes out as "9", "10", "abc". Row indexes are
            // renumbered from 0 in sorted order.
            foreach (var m in _mems.OrderBy(o => GetCompareObj(o) is string).ThenBy(o => GetCompareObj(o)))
            {
                // Each value is passed on with its buffered type, so a numeric string still goes
                // out as a string even though it was sorted as a number.
                if (m is string)
                {
                    _handler.OnData(0, rowIndex, (string)m);
                }
                else if (m is double?)
                {
                    _handler.OnData(0, rowIndex, (double?)m);
                }
                else if (m is System.DateTime?)
                {
                    _handler.OnData(0, rowIndex, (System.DateTime?)m);
                }
                else if (m is bool?)
                {
                    _handler.OnData(0, rowIndex, (bool?)m);
                }
                else
                {
                    // Reached by null, which is sent as a null string.
                    _handler.OnData(0, rowIndex, m?.ToString());
                }

                ++rowIndex;
            }

            _handler.OnAfterData();
            _handler.OnEnd();
        }

        /// <summary>
        /// Returns the sort key: the parsed double for a numeric string, otherwise the value
        /// itself.
        /// </summary>
        private object GetCompareObj(object o)
        {
            var s = o as string;
            double d;

            if (s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) 
            {
                return d;
            }
            else
            {
                return o;
            }
        }
    }
}
