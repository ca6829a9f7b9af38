/*
 * Sits between a query reader and another handler and returns one cell per requested tuple, in
 * request order. Init indexes the request's tuples by key, so MatchAllTuples has to be set before
 * it is called. While axes are read, each completed row tuple is given the next cell index and, if
 * its key was requested, linked to those request positions. Cell callbacks store values for the
 * linked positions, and OnEnd replays them to the wrapped handler as a fresh begin, cells and end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
    internal class TupleSetHandler : QueryReaderHandler
    {
        private readonly TupleSetInstruction _tsi;
        private readonly QueryReaderHandler _handler;
        /// <summary>
        /// Maps a tuple key to every request position holding that tuple, so duplicate tuples share
        /// one lookup.
        /// </summary>
        private Dictionary<string, List<int>> _requiredTuplePositions;
        /// <summary>
        /// Maps the cell index of a matching result row to the request positions it fills.
        /// </summary>
        private readonly Dictionary<int, List<int>> _requiredTupleValues;
        /// <summary>
        /// Maps a request position to its stored cell value: a number, error text or text.
        /// </summary>
        private readonly Dictionary<int, object> _outputTupleValues;
        private int _hierCount;
        private string[] _currentTuple;
        private int _cellIndex = 0;

        internal bool MatchAllTuples { get; set; } = false;

        internal TupleSetHandler(TupleSetInstruction tsi, QueryReaderHandler handler)
        {
            _tsi = tsi;
            _handler = handler;
            _requiredTupleValues = new Dictionary<int, List<int>>();
            _outputTupleValues = new Dictionary<int, object>();
        }

        internal void Init()
        {
            _requiredTuplePositions = GetTuplePositions();
        }

        private Dictionary<string, List<int>> GetTuplePositions()
        {
            var dict = new Dictionary<string, List<int>>(_tsi.Tuples.Count);
            // Only the first Hierarchies.Count entries of each tuple form its key, and this buffer
            // is reused for every tuple.
            var tuple = new string[_tsi.Hierarchies.Count];
            for (int i = 0; i < _tsi.Tuples.Count; i++)
            {
                for (int j = 0; j < tuple.Length; j++)
                {
                    tuple[j] = _tsi.Tuples[i][j];
                }
                string key = GetKey(tuple);
                List<int> value;
                if (!dict.TryGetValue(key, out value))
                {
                    value = new List<int>();
                    dict.Add(key, value);
                }
                value.Add(i);
            }

            return dict;
        }

        private string GetKey(string[] tuple)
        {
            // With MatchAllTuples every tuple gets the same key, so any completed row matches all
            // request positions. Otherwise members are joined with the character U+0001 between
            // them, e.g. [A].[x] and [B].[y] become one string with that character in the middle.
            return MatchAllTuples ? "" : string.Join(Convert.ToChar(1).ToString(), tuple);
        }

        // Return true to indicate you want axes info processed
        public override bool ReadAxesInfo => true;

        public override void OnAxesInfo(
            int Axis,
            string UniqueName,
            List<string> Properties)
        {
            // This runs once per hierarchy on the axes, so the final count is the tuple length
            // used to size _currentTuple.
            _hierCount++;    
        }

        public override void OnAfterAxesInfo()
        {
            _currentTuple = new string[_hierCount];
        }

        // True to indicate you want main axes data
        public override bool ReadAxes => true;

        public override void OnAxes(
            int Axis,
            int DimensionIndex, // If unparented dimensions are ever allowed, this needs changing
            string UniqueName,
            string Caption,
            string LevelName,
            int LevelNumber,
            MemberDisplayInfo DisplayInfo,
            PropertyCollection Properties)
        {
            _currentTuple[DimensionIndex] = UniqueName;

            // The last hierarchy completes the tuple, so the k-th completed tuple is taken to be
            // cell k.
            if (DimensionIndex == _hierCount - 1)  // 0 indexed
            {
                string key = GetKey(_currentTuple);
                List<int> requiredPositions;
                if (_requiredTuplePositions.TryGetValue(key, out requiredPositions))
                {
                    _requiredTupleValues[_cellIndex] = requiredPositions;
                }
                _cellIndex++;
            }
        }

        // Return true to indicate you want cell data processed
        public override bool ReadCellData => true;

        // Pass along value cell data - store cell values that match a tuple out
        public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
        {
            StoreValue(CellIndex, Value);
        }

        // Pass along error cell data - store cell values that match a tuple out
        public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
        {
            StoreValue(CellIndex, ErrorDescription);
        }

        // Pass along other (non-value) cell data - store cell values that match a tuple out
        public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
        {
            StoreValue(CellIndex, Text);
        }

        private void StoreValue(int CellIndex, object Value)
        {
            List<int> requiredPositions;
            // Cells with no linked row are dropped. If several cells link to the same position, as
            // with MatchAllTuples, the last one stored wins.
            if (_requiredTupleValues.TryGetValue(CellIndex, out requiredPositions))
            {
                for (int i = 0; i < requiredPositions.Count; i++)
                {
                    _outputTupleValues[requiredPositions[i]] = Value;
                }
            }
        }

        // Output the results for each tuple we are tracking
        public override void OnEnd()
        {
            _handler.OnBegin();
            _handler.OnBeforeCells();

            for (int i = 0; i < _tsi.Tuples.Count; i++)
            {
                if (_outputTupleValues.TryGetValue(i, out object value))
                {
                    // A boxed double? arrives as a double, which this test accepts; error
                    // descriptions and text go through the text overload.
                    if (value is double?)
                    {
                        _handler.OnCell(i, (double?)value, null, null);
                    }
                    else
                    {
                        _handler.OnCell(i, (value?.ToString()), null);
                    }
                }
                else
                {
                    // Positions with no stored cell are still reported as a null numeric value, so
                    // the wrapped handler sees one cell per tuple.
                    _handler.OnCell(i, null, null, null);
                }
            }

            _handler.OnAfterCells();
            _handler.OnEnd();
        }
    }
}
