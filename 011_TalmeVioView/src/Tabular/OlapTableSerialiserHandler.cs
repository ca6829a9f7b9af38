/*
 * Sits between a rowset reader and another handler and reshapes OLAP result columns before passing
 * them on. OnHeader folds level-caption and member-property columns into one output column per
 * hierarchy or property name, and gives each measure its own column. It also records, for each
 * input column, where that column's values go. The OnData overloads fill a buffered row, and
 * CheckRow sends that row to the wrapped handler whenever the row number changes; OnAfterData
 * sends the last one. When the table shows subtotals, member columns collapse into one indented
 * "Members" column and ConvertRowValuesForSubtotals decides which rows survive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
    public class OlapTableSerialiserHandler : RowsetReaderHandler
    {
        RowsetReaderHandler _originalHandler;
        int _outputColumnIndex;       
        /// <summary>
        /// Output slot for each input column in header order; OnData's column number indexes this
        /// list, so input columns are expected to be numbered 0, 1, 2 in the order their headers
        /// arrived.
        /// </summary>
        List<int> _columnMapping;
        List<bool> _columnIsHierarchy;
        /// <summary>
        /// Hierarchy or property name mapped to its output slot, so several levels of one hierarchy
        /// share a column; property names are keys in this same dictionary.
        /// </summary>
        Dictionary<string, int> _hierToColumnMapping;
        Dictionary<string, int> _propToColumnMapping;
        int _currentRow;
        Object[] _rowValues;
        /// <summary>
        /// Count of rows actually emitted, used as the output row number, so rows dropped by the
        /// subtotal filter leave no gaps.
        /// </summary>
        int _outputRow;
        internal List<Dictionary<string, string>> MeasuresMetadata { get; set; }
        internal List<Dictionary<string, string>> HierarchiesMetadata { get; set; }
        internal List<Dictionary<string, string>> LevelsMetadata { get; set; }
        internal List<Dictionary<string, string>> MemberPropertiesMetadata { get; set; }
        Table _tbl;
        /// <summary>
        /// Both casts need the table to be a TableOlap whose query is a Report; otherwise the first
        /// use throws InvalidCastException.
        /// </summary>
        Report Report => (Report)(_tbl.Query);
        TableOlap TableOlap => (TableOlap)_tbl;
        public Data.Formatting.Member MemberFormatter { get; private set; }

        bool FiredSubtotalMembersColumn;
        /// <summary>
        /// Cell text that marks a rolled-up level among member captions; null when subtotals are
        /// off.
        /// </summary>
        string SubtotalGuid;
        /// <summary>
        /// Number of row-axis dimensions; ConvertRowValuesForSubtotals treats it as the count of
        /// leading member slots in each buffered row.
        /// </summary>
        int MemberColumnCount;
        int _subtotalOutputColumn;

        public OlapTableSerialiserHandler(Table tbl, RowsetReaderHandler originalHandler)
        {
            _tbl = tbl;
            _originalHandler = originalHandler;
            MemberFormatter = new Data.Formatting.Member();
        }

        public override bool ReadHeaders
        {
            get
            {
                return true;
            }
        }

        public override bool ReadData
        {
            get
            {
                return true;
            }
        }

        public override void OnBegin()
        {
            _outputColumnIndex = 0;
            _subtotalOutputColumn = 0;
            _columnMapping = new List<int>();
            _columnIsHierarchy = new List<bool>();
            _hierToColumnMapping = new Dictionary<string, int>();
            _propToColumnMapping = new Dictionary<string, int>();
            FiredSubtotalMembersColumn = false;
            // When subtotals are shown the row axis must have at least one dimension, because its
            // first dimension's Subtotal Guid, as a string, becomes the marker.
            SubtotalGuid = TableOlap.DisplaySubtotals ? Report.Axes[Data.ReportDefinition.Axes.Rows].Dimensions[0].Subtotal.Guid.ToString() : null;
            MemberColumnCount = Report.Axes[Data.ReportDefinition.Axes.Rows].Dimensions.Count;
            _originalHandler.OnBegin();
        }

        public override void OnBeforeHeaders()
        {
            _originalHandler.OnBeforeHeaders();
        }

        public override void OnHeader(RowsetColumn Column)
        {
            int outputIndex;
            bool isHierarchy;

            RowsetColumn column = null;
            // For level caption columns, the prefix is matched case-insensitively against
            // LEVEL_UNIQUE_NAME to find the owning hierarchy, e.g.
            // "[Date].[Year].[MEMBER_CAPTION]" gives "[Date].[Year]".
            if (Column.FieldName.EndsWith(".[MEMBER_CAPTION]"))
            {
                isHierarchy = true;
                string levelUniqueName = Column.FieldName.Substring(0, Column.FieldName.Length - ".[MEMBER_CAPTION]".Length);
                Dictionary<string, string> levelMetadata = LevelsMetadata.FirstOrDefault(l => string.Equals(levelUniqueName, l["LEVEL_UNIQUE_NAME"], StringComparison.CurrentCultureIgnoreCase));
                string hierUniqueName, hierCaption;

                if (levelMetadata == null)
                {
                    //Retain original results
                    hierUniqueName = Column.FieldName;
                    hierCaption = Column.Caption; ;
                }
                else
                {
                    hierUniqueName = levelMetadata["HIERARCHY_UNIQUE_NAME"];
                    // First uses an exact comparison, so a level whose hierarchy is missing from
                    // HierarchiesMetadata throws InvalidOperationException.
                    hierCaption = HierarchiesMetadata.First(h => h["HIERARCHY_UNIQUE_NAME"] == hierUniqueName)["HIERARCHY_CAPTION"];
                }

                // Only the first level of a hierarchy creates a column; later levels reuse its
                // slot and leave column null, so no further header is forwarded for them.
                if (!_hierToColumnMapping.TryGetValue(hierUniqueName, out outputIndex))
                {
                    column = new RowsetColumn(_outputColumnIndex, hierUniqueName, hierCaption, Data.DataTypes.String, 0);
                    outputIndex = _outputColumnIndex;
                    _hierToColumnMapping.Add(hierUniqueName, outputIndex);
                    _outputColumnIndex++;
                }
            }
            else if (Column.FieldName.StartsWith(Report.MeasuresHierarchyUniqueName))
            {
                isHierarchy = false;
                var measureMetadata = MeasuresMetadata.FirstOrDefault(m => string.Equals(Column.FieldName, m["MEASURE_UNIQUE_NAME"], StringComparison.CurrentCultureIgnoreCase));
                if (measureMetadata == null)
                {
                    throw new MetadataException("Invalid measure");
                }

                outputIndex = _outputColumnIndex;
                string measureCaption = measureMetadata["MEASURE_CAPTION"];
                column = new RowsetColumn(outputIndex, Column.FieldName, measureCaption, ReaderHelper.GetDataType(measureMetadata["DATA_TYPE"]), 0);
                _outputColumnIndex++;
            }
            else
            {
                isHierarchy = true;
                // Any other column is treated as a member property, matched exactly on
                // XL3_UNIQUE_NAME and grouped by PROPERTY_NAME the same way hierarchies are.
                var propMetadata = (MemberPropertiesMetadata.FirstOrDefault(p => p["XL3_UNIQUE_NAME"] == Column.FieldName));
                string hierUniqueName, hierCaption;

                if (propMetadata == null)
                {
                    //Retain original results
                    hierUniqueName = Column.FieldName;
                    hierCaption = Column.Caption; ;
                }
                else
                {
                    hierUniqueName = propMetadata["PROPERTY_NAME"];
                    hierCaption = propMetadata["PROPERTY_CAPTION"];
                }

                if (!_hierToColumnMapping.TryGetValue(hierUniqueName, out outputIndex))
                {
                    column = new RowsetColumn(_outputColumnIndex, hierUniqueName, hierCaption, Data.DataTypes.String, 0);
                    outputIndex = _outputColumnIndex;
                    _hierToColumnMapping.Add(hierUniqueName, outputIndex);
                    _outputColumnIndex++;
                }
            }

            // Recorded for every input column, new or reused, so both lists stay aligned with
            // input positions.
            _columnMapping.Add(outputIndex);
            _columnIsHierarchy.Add(isHierarchy);

            if (column != null)
            {
                // With subtotals, the first hierarchy or property column forwards a single
                // [Members] header and later ones forward nothing, while measures are numbered
                // after it; two hierarchies then two measures give Members at 0 and the measures
                // at 1 and 2.
                if (TableOlap.DisplaySubtotals)
                {
                    if (isHierarchy)
                    {
                        if (!FiredSubtotalMembersColumn)
                        {
                            RowsetColumn wctCol = new RowsetColumn(_subtotalOutputColumn, "[Members]", "Members", Data.DataTypes.String, 0);
                            _originalHandler.OnHeader(wctCol);
                            _subtotalOutputColumn++;
                            FiredSubtotalMembersColumn = true;
                        }
                    }
                    else
                    {
                        RowsetColumn wctCol = column.CloneWithNewIndex(_subtotalOutputColumn);
                        _originalHandler.OnHeader(wctCol);
                        _subtotalOutputColumn++;
                    }
                }
                else
                {
                    _originalHandler.OnHeader(column);
                }
            }
        }

        public override void OnAfterHeaders()
        {
            _originalHandler.OnAfterHeaders();
        }

        public override void OnBeforeData()
        {
            // -1 never equals a real row number, so the first cell always goes through CheckRow's
            // row-change path.
            _currentRow = -1;
            _outputRow = 0;
            _originalHandler.OnBeforeData();
        }

        /// <summary>
        /// Returns null to drop a row. A row is kept only if cells equal to SubtotalGuid form an
        /// unbroken run at the right end of the member slots with a real caption before it. The
        /// deepest real caption becomes the label.
        /// </summary>
        private object[] ConvertRowValuesForSubtotals(object[] vals)
        {
            if (vals == null)
            {
                return null;
            }

            //Deal with totals after row labels
            int subtotalColumn = -1;
            // With three members and marker G: [East, North, G] keeps North at position 1; [East,
            // G, G] keeps East at 0; [G, G, G] and [G, North, G] are dropped.
            bool rowHasKey = (vals[MemberColumnCount - 1] as string) == SubtotalGuid;
            object key = null;
            int i;
            if (rowHasKey)
            {
                for (i = MemberColumnCount - 2; i >= 0; i--)
                {
                    string currentKey = (vals[i] as string);
                    if (currentKey == SubtotalGuid)
                    {
                        if (key == null)
                        {
                            continue;
                        }
                        // A marker to the left of the caption breaks the run, so the row is
                        // discarded.
                        key = null;
                        break;
                    }
                    if (key == null)
                    {
                        key = vals[i];
                        subtotalColumn = i;
                    }
                }
            }
            else
            {
                // Detail row: the last member is the label at full depth, unless an earlier member
                // is a marker.
                key = vals[MemberColumnCount - 1];
                subtotalColumn = MemberColumnCount - 1;

                for (i = MemberColumnCount - 2; i >= 0; i--)
                {
                    if ((vals[i] as string) == SubtotalGuid)
                    {
                        key = null;
                        break;
                    }
                }
            }


            if (key == null)
            {
                return null;
            }

            object[] postHierValues;

            //Remove all member columns, but leave a single Hierarchy column
            postHierValues = new object[vals.Length - MemberColumnCount + 1];

            postHierValues[0] = MemberFormatter.GetIndentation(subtotalColumn, TableOlap.IndentSpaces) + key.ToString();

            for (int i2 = MemberColumnCount; i2 < vals.Length; i2++)
            {
                postHierValues[i2 - MemberColumnCount + 1] = vals[i2];
            }

            return postHierValues;
        }

        private void CheckRow(int Row)
        {
            if (Row != _currentRow)
            {
                // Sends the buffered row when a new row number arrives. Values go out by runtime
                // type; null goes as a null string and unrecognised types go via ToString.
                Object[] vals = TableOlap.DisplaySubtotals ? ConvertRowValuesForSubtotals(_rowValues) : _rowValues;

                if (vals != null)
                {
                    for (int c = 0; c < vals.Length; c++)
                    {
                        Object v = vals[c];
                        if (v == null)
                        {
                            _originalHandler.OnData(c, _outputRow, (string)null);
                        }
                        else if (v is double)
                        {
                            _originalHandler.OnData(c, _outputRow, (double?)v);
                        }
                        else if (v is string)
                        {
                            _originalHandler.OnData(c, _outputRow, (string)v);
                        }
                        else if (v is bool)
                        {
                            _originalHandler.OnData(c, _outputRow, (bool?)v);
                        }
                        else if (v is DateTime)
                        {
                            _originalHandler.OnData(c, _outputRow, (DateTime?)v);
                        }
                        else
                        {
                            _originalHandler.OnData(c, _outputRow, v.ToString());
                        }
                    }
                    _outputRow++;
                }
                // Allocated at the uncollapsed width; the subtotal conversion shrinks the row when
                // it is sent.
                _rowValues = new Object[_outputColumnIndex];
                _currentRow = Row;
            }
        }

        /// <summary>
        /// In hierarchy slots a null never overwrites, so when levels share a column the last
        /// non-null caption in header order wins: Year 2020 then Month Jan stores Jan, while a null
        /// Month keeps 2020. Measure slots take every value.
        /// </summary>
        void CheckAndAddValue<T>(int Column, T Value)
        {
            if (_columnIsHierarchy[Column])
            {
                if (Value != null)
                {
                    _rowValues[_columnMapping[Column]] = Value;
                }
            }
            else
            {
                _rowValues[_columnMapping[Column]] = Value;
            }
        }

        public override void OnData(int Column, int Row, bool? Value)
        {
            CheckRow(Row);
            CheckAndAddValue(Column, Value);
        }
        public override void OnData(int Column, int Row, DateTime? Value)
        {
            CheckRow(Row);
            CheckAndAddValue(Column, Value);
        }
        public override void OnData(int Column, int Row, double? Value)
        {
            CheckRow(Row);
            CheckAndAddValue(Column, Value);
        }
        public override void OnData(int Column, int Row, string Value)
        {
            CheckRow(Row);
            CheckAndAddValue(Column, Value);
        }

        public override void OnAfterData()
        {
            // Passing a row number one past the current one forces the last buffered row out
            // before the wrapped handler is told data ended.
            CheckRow(_currentRow + 1);
            _originalHandler.OnAfterData();
        }

        public override void OnEnd()
        {
            _originalHandler.OnEnd();
        }

    }
}
