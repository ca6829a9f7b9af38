/*
 * Wraps another rowset handler and merges selected pivoted columns into one text column each. A
 * pivoted column is merged when its field name, or "*", is in ColumnsToConcatenate. Merged columns
 * that share an underlying PivotedColumn field name feed one RowsetConcatenatedColumn, placed
 * where the first of them appeared, while other columns pass through renumbered. SetValue buffers
 * cells per row and joins them with Seperator, and CheckRow forwards the row under its input row
 * number when the number changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
    public class PivotedRowsetConcatenatorHandler : RowsetReaderHandler
    {
        #region Fields and Constructors

        RowsetReaderHandler _originalHandler;
        /// <summary>
        /// Input column Index mapped to output slot; Add throws if two headers share an Index.
        /// </summary>
        Dictionary<int, int> _columnIndexMapping;
        Dictionary<string, int> _columnNameMapping;
        /// <summary>
        /// Kept per input position; SetValue indexes these lists with OnData's column number, so
        /// that number must equal the header's position.
        /// </summary>
        List<bool> _concatColumn;
        List<RowsetColumn> _inputcolumns;
        List<RowsetColumn> _outputcolumns;
        int _outputColumnIndex;
        /// <summary>
        /// Per output slot, the separator to put before the next value; null until the slot gets
        /// its first value in the current row.
        /// </summary>
        string[] _seperators;
        Object[] _rowValues;
        int _rowIdx;

        public PivotedRowsetConcatenatorHandler(RowsetReaderHandler originalHandler)
        {
            _originalHandler = originalHandler;
            // Numbers, dates and booleans are turned into text with this culture, which stays
            // invariant unless changed.
            StringifyCulture = System.Globalization.CultureInfo.InvariantCulture;
            ColumnsToConcatenate = new List<string>();
        }

        #endregion

        #region Public Props

        public string Seperator { get; set; }

        public System.Globalization.CultureInfo StringifyCulture { get; set; }

        public List<string> ColumnsToConcatenate { get; private set; }

        #endregion

        #region Helper Methods

        bool Concat(RowsetColumn column)
        {
            // Only RowsetPivotedColumn instances qualify; a listed name on a plain column passes
            // through unchanged.
            return column is RowsetPivotedColumn && (ColumnsToConcatenate.Contains(column.FieldName) || ColumnsToConcatenate.Contains("*"));
        }
        #endregion


        #region RowsetReader Overrides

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
            _originalHandler.OnBegin();
        }

        public override void OnBeforeHeaders()
        {
            _outputColumnIndex = 0;
            _columnIndexMapping = new Dictionary<int, int>();
            _columnNameMapping = new Dictionary<string, int>();
            _concatColumn = new List<bool>();
            _inputcolumns = new List<RowsetColumn>();
            _outputcolumns = new List<RowsetColumn>();
            _originalHandler.OnBeforeHeaders();
        }

        public override void OnHeader(RowsetColumn Column)
        {
            // Build a list of columns to concatenate
            bool concat = Concat(Column);

            int outputIndex;
            if (concat)
            {
                RowsetPivotedColumn attribCol = (RowsetPivotedColumn)Column;
                // Grouping is by the underlying PivotedColumn field name, so only the first
                // matching pivoted column sends a header.
                if (!_columnNameMapping.TryGetValue(attribCol.PivotedColumn.FieldName, out outputIndex))
                {
                    outputIndex = _outputColumnIndex;
                    _columnNameMapping.Add(attribCol.PivotedColumn.FieldName, outputIndex);
                    RowsetConcatenatedColumn outColumn = new RowsetConcatenatedColumn(outputIndex, attribCol.PivotedColumn.FieldName, attribCol.PivotedColumn.Caption, Data.DataTypes.String);
                    _outputcolumns.Add(outColumn);
                    _originalHandler.OnHeader(outColumn);
                    _outputColumnIndex++;
                }
            }
            else
            {
                outputIndex = _outputColumnIndex;
                RowsetColumn outColumn = Column.CloneWithNewIndex(outputIndex);
                _outputcolumns.Add(outColumn);
                _originalHandler.OnHeader(outColumn);
                _outputColumnIndex++;
            }
            _concatColumn.Add(concat);
            _inputcolumns.Add(Column);
            _columnIndexMapping.Add(Column.Index, outputIndex);

        }

        public override void OnAfterHeaders()
        {
            _originalHandler.OnAfterHeaders();
        }

        public override void OnBeforeData()
        {
            _rowIdx = -1;
            _originalHandler.OnBeforeData();
        }

        void CheckRow(int Row)
        {
            // Cells of one row must arrive together. A changed row number sends the buffer, typed
            // by each output column's DataType, then starts empty buffers; unfilled slots go out
            // as typed nulls.
            if (Row != _rowIdx)
            {
                // done concatenating - output the row
                if (_rowValues != null)
                {
                    for (int i = 0; i < _outputcolumns.Count; i++)
                    {
                        switch (_outputcolumns[i].DataType)
                        {
                            case Data.DataTypes.Numeric:
                                // The casts assume stored values match the output type; merged
                                // columns are String and hold only strings or null.
                                _originalHandler.OnData(i, _rowIdx, (double?)_rowValues[i]);
                                break;
                            case Data.DataTypes.DateTime:
                                _originalHandler.OnData(i, _rowIdx, (DateTime?)_rowValues[i]);
                                break;
                            case Data.DataTypes.Boolean:
                                _originalHandler.OnData(i, _rowIdx, (bool?)_rowValues[i]);
                                break;
                            default:
                                _originalHandler.OnData(i, _rowIdx, (string)_rowValues[i]);
                                break;
                        }
                    }
                }
                _seperators = new string[_outputcolumns.Count];
                _rowValues = new Object[_outputcolumns.Count];
                _rowIdx = Row;
            }
        }

        void SetValue(int Column, Object Value)
        {
            int idx = _columnIndexMapping[Column];
            if (_concatColumn[Column])
            {
                string sep = _seperators[idx];
                string valStr;
                if (Value == null)
                {
                    valStr = null;
                }
                else
                {
                    switch (_inputcolumns[Column].DataType)
                    {
                        case Data.DataTypes.Numeric:
                            // Value arrives boxed from the typed OnData overloads, so unboxing to
                            // the nullable type of the input column's declared type succeeds.
                            valStr = ((double?)Value).Value.ToString(StringifyCulture);
                            break;
                        case Data.DataTypes.DateTime:
                            valStr = ((DateTime?)Value).Value.ToString(StringifyCulture);
                            break;
                        case Data.DataTypes.Boolean:
                            valStr = ((bool?)Value).Value.ToString(StringifyCulture);
                            break;
                        default:
                            valStr = (string)Value;
                            break;
                    }
                }

                string currVal = (string)_rowValues[idx];
                // The first value in a slot is stored as is, and later ones append the separator
                // and text. With ", " the values A, null, B give A, then "A, ", then "A, , B", so
                // nulls keep their place.
                _rowValues[idx] = sep == null ? valStr : currVal + sep + valStr;
                _seperators[idx] = Seperator;
            }
            else
            {
                _rowValues[idx] = Value;
            }
        }

        public override void OnData(int Column, int Row, bool? Value)
        {
            CheckRow(Row);
            SetValue(Column, Value);
        }

        public override void OnData(int Column, int Row, DateTime? Value)
        {
            CheckRow(Row);
            SetValue(Column, Value);
        }

        public override void OnData(int Column, int Row, double? Value)
        {
            CheckRow(Row);
            SetValue(Column, Value);
        }

        public override void OnData(int Column, int Row, string Value)
        {
            CheckRow(Row);
            SetValue(Column, Value);
        }

        public override void OnAfterData()
        {
            // Sends the final buffered row before the wrapped handler is told data ended.
            CheckRow(_rowIdx + 1);
            _originalHandler.OnAfterData();
        }

        public override void OnEnd()
        {
            _originalHandler.OnEnd();
        }

        #endregion
    }
}
