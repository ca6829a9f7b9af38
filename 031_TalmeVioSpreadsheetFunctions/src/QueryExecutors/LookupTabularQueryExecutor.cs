using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.QueryExecutors
{
    /// <summary>
    /// Handles the rowset reader and collects the data into memory, for later use.
    /// </summary>
    public abstract class LookupTabularQueryExecutor : RowsetReaderHandler
    {
        /// <summary>
        /// Joins the member values of one row into a key; a control character is used so it does
        /// not collide with text that appears in member names.
        /// </summary>
        protected static char MemberSeperator = Convert.ToChar(1);

        private readonly LookupTabularQuery m_lq;
        protected Dictionary<string, List<string>> _memberToCellRefMapper;
        protected string[] _measures;
        private Dictionary<string, double?> m_numbericresults;
        private Dictionary<string, string> m_textresults;

        protected int _firstMeasureColumnIndex;
        protected int _currentRow;
        protected bool _anyData;
        protected StringBuilder _sbCurrentMembers;
        protected HashSet<string> _seenMembers;

        public LookupTabularQueryExecutor(LookupTabularQuery lq)
        {
            m_lq = lq;
            // Duplicate measures are dropped, so a measure column index maps to one name even when
            // many cells ask for the same measure.
            _measures = LookupTabularQuery.TupleMeasures.Distinct().ToArray();
        }

        public LookupTabularQuery LookupTabularQuery { get { return m_lq; } }

        public int StartIndex { get; set; }
        public int MaxTupleCount { get; set; }
        public int TupleCount { get; private set; }

        public Dictionary<string, double?> NumericResults { get { return m_numbericresults; } set { m_numbericresults = value; } }
        public Dictionary<string, string> TextResults { get { return m_textresults; } set { m_textresults = value; } }

        protected void CalculateTupleCount()
        {
            // Caps the batch at what is left after StartIndex. With 250 tuples, StartIndex 200 and
            // MaxTupleCount 100, this gives 50.
            TupleCount = Math.Min(LookupTabularQuery.Tuples.Count - StartIndex, MaxTupleCount);
        }

        protected virtual bool[] IdentifyCommonMembers(DataEngine de, Connection conn)
        {
            return LookupTabularQuery.IdentifyCommonMembers(StartIndex, TupleCount);
        }

        public override bool ReadHeaders
        {
            get { return true; }
        }

        public override bool ReadData
        {
            get { return true; }
        }

        public override void OnBeforeData()
        {
            _anyData = false;
            // Member matching ignores case under the current culture, so a key stored in this set
            // matches the mapper's key only if both were built with the same text.
            _seenMembers = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            _currentRow = -1;
        }

        public override void OnData(int Column, int Row, double? Value)
        {
            CheckNewRow(Row);
            // A numeric value lands in the numeric results and clears any text result for the same
            // cell, so each cell ends up with one kind of result.
            CheckData(Column, Value, Value, m_numbericresults, m_textresults);
        }

        public override void OnData(int Column, int Row, DateTime? Value)
        {
            CheckNewRow(Row);
            // Dates are stored as OLE Automation serial numbers, the form spreadsheets use for
            // dates. Midnight on 1 January 1900 becomes 2.
            CheckData(Column, Value == null ? null : (double?)Value.Value.ToOADate(), Value, m_numbericresults, m_textresults);
        }

        public override void OnData(int Column, int Row, string Value)
        {
            CheckNewRow(Row);
            CheckData(Column, Value, Value, m_textresults, m_numbericresults);
        }

        public override void OnData(int Column, int Row, bool? Value)
        {
            CheckNewRow(Row);
            // Booleans are kept as text, so a cell shows "True" or "False" instead of 1 or 0.
            CheckData(Column, Value == null ? null : Value.ToString(), Value, m_textresults, m_numbericresults);
        }

        private void CheckNewRow(int Row)
        {
            _anyData = true;

            // Member columns come before measure columns in each row, so the member key is rebuilt
            // only when the row number changes.
            if (Row != _currentRow)
            {
                _sbCurrentMembers = new StringBuilder(100);
                _currentRow = Row;
            }
        }

        /// <summary>
        /// In OnAfterData, we iterate the _memberToCellRefMapper. The missing results are cells with no data,
        /// so the aggregate lookups would have returned 0.
        /// With differing lookup types (double, string), we either get an empty results dictionary
        /// (for example, numeric results where there were no records were returned which contained
        /// i.e. there was at least one member common to all tuple), it will be empty, which will still be true.
        /// 
        /// If we filled the results set, the clear calls would be unnecessary.
        /// 
        /// If we attempted to cope with some missing members by finding them one by one, it may be complicated by two executers.
        /// </summary>
        private void CheckData<TValue, TRemove>(int Column, TValue value, object stringifiableValue, Dictionary<string, TValue> values, Dictionary<string, TRemove> valuesToClear)
        {
            // Columns before _firstMeasureColumnIndex hold members. Each one is appended to the
            // row key; every later column is a measure value.
            if (Column >= _firstMeasureColumnIndex)
            {
                string measure = _measures[Column - _firstMeasureColumnIndex];

                // With no member columns, the row stands for every tuple of this batch, and each
                // cell that asks for this measure gets the value.
                if (_firstMeasureColumnIndex == 0)
                {
                    for (int i = StartIndex; i < StartIndex + TupleCount; i++)
                    {
                        if (LookupTabularQuery.TupleMeasures[i] == measure)
                        {
                            string refKey = LookupTabularQuery.CellRefs[i];
                            values[refKey] = value;
                            valuesToClear.Remove(refKey);
                        }
                    }
                }
                else
                {
                    // The key is the members of the row, each followed by the separator, and then
                    // the measure name, with no separator after it.
                    string completeMemberStrWithMeasures = _sbCurrentMembers.ToString() + measure;
                    // Keys are recorded even when no cell maps to them. OnAfterData uses this set
                    // to find the mapper keys that no row returned.
                    _seenMembers.Add(completeMemberStrWithMeasures);
                    if (_memberToCellRefMapper.TryGetValue(completeMemberStrWithMeasures, out var refKeys))
                    {
                        foreach (var refKey in refKeys)
                        {
                            values[refKey] = value;
                            valuesToClear.Remove(refKey);
                        }
                    }
                }
            }
            else
            {
                // A null member adds just a separator, so the later columns stay in their
                // positions inside the key.
                _sbCurrentMembers.Append((stringifiableValue == null ? "" : stringifiableValue.ToString()) + MemberSeperator.ToString());
            }
        }

        /// <summary>
        /// Turn missing results into unavailable, if there was a result to turn it into.
        /// </summary>
        public override void OnAfterData()
        {
            // If no rows came back, every cell in this batch is set to no data, and any text result
            // is removed.
            if (!_anyData)
            {
                for (int i = StartIndex; i < StartIndex + TupleCount; i++)
                {
                    string refKey = LookupTabularQuery.CellRefs[i];
                    m_numbericresults[refKey] = null;
                    m_textresults.Remove(refKey);
                }
            }
            else if (!SelectMappingIsEmpty)
            {
                // Cells whose member and measure key never appeared in a row get a null numeric
                // result.
                foreach (var record in _memberToCellRefMapper)
                {
                    if (!_seenMembers.Contains(record.Key))
                    {
                        foreach (string refKey in record.Value)
                        {
                            m_numbericresults[refKey] = null;
                            m_textresults.Remove(refKey);
                        }
                    }
                }
            }
        }

        protected abstract bool SelectMappingIsEmpty { get; }

        public abstract void ExecuteReader(DataEngine dataEngine, Connection conn);
    }
}
