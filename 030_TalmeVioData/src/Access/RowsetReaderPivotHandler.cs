/*
 * Pivots a streamed rowset. It sits between a reader and another handler and builds a DataTable in
 * which the key columns stay as columns, while each distinct value of the pivot column becomes a
 * set of new columns, one per measure column. Headers decide which columns are keys, which is the
 * pivot and which are measures. Cells are then routed through CheckColumn and CheckRow, which
 * start a new output row whenever the full key changes, and through AddValueToDataTable, which
 * creates pivoted columns on first sight and merges measure values into them. Column placement is
 * kept sorted by pivot value, either in natural order or by PivotColumnOrder. The finished table
 * is replayed to the wrapped handler only in OnEnd.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace TalmeVio.Data.Access
{
    public class RowsetReaderPivotHandler : RowsetReaderHandler
    {
        /// <summary>
        /// Handler that receives the pivoted table, as headers and then cells, once OnEnd runs.
        /// </summary>
        private RowsetReaderHandler _originalHandler;
        /// <summary>
        /// Supplies the short date pattern used to name the columns of DateTime pivot values.
        /// </summary>
        private CultureInfo _currentCulture;
        /// <summary>
        /// Output table. Key columns take the first ordinals, added during headers, and every later
        /// column is a PivotedDataColumn; FindOrdinal relies on this layout.
        /// </summary>
        private DataTable _pivotedData = null;

        /// <summary>
        /// Highest key position. A key is complete when the cell for this position arrives, and
        /// that is when keys are compared and new rows are started.
        /// </summary>
        private int _lastKeyColumn = 0;
        /// <summary>
        /// Maps a source column index to its key position, in header arrival order. It is also how
        /// key cells are told apart from other cells.
        /// </summary>
        private Dictionary<int, int> _keyColumnMapping = null;
        /// <summary>
        /// Maps a key position to its output ordinal, used to copy key strings into a new output
        /// row.
        /// </summary>
        private Dictionary<int, int> _lastkeyColumnMapping = null;
        private RowsetColumn _pivotColumn = null;
        /// <summary>
        /// All source headers in arrival order. Data cells look up their column here by source
        /// column number, so that number must match the header's arrival position.
        /// </summary>
        private List<RowsetColumn> _unpivotedcolumns = null;
        /// <summary>
        /// Measure columns in source header order. Their order drives column naming, grouping by
        /// measure and the placement of the rest of a column set.
        /// </summary>
        private RowsetColumn[] _pivotValueColumns = null;
        /// <summary>
        /// Key strings of the last completed key and of the source row being read. Each cell is
        /// held through ToString, so keys compare as text.
        /// </summary>
        private string[] _lastKey = null;
        private string[] _thisKey = null;
        /// <summary>
        /// Column-name prefix for the current pivot value. It is null right after a new output row
        /// starts or when the value was filtered out.
        /// </summary>
        private string _pivotValName = null;
        private DataRow _row = null;
        /// <summary>
        /// Last source column and row seen, used to detect skipped cells; -1 means none seen yet.
        /// </summary>
        private int _lastcolumn = -1;
        private int _lastrow = -1;

        // Map - PivotedColumnOrder to a certain Type
        private double?[] _pvtColOrderDbl = null;
        private DateTime?[] _pvtColOrderDt = null;
        private bool?[] _pvtColOrderBln = null;
        private string[] _pvtColOrderStr = null;

        /// <summary>
        /// Whether the last pivot cell passed CanAddPivotColumn. It is not reset when a new row
        /// starts, so measure cells are accepted or dropped according to the last pivot cell seen.
        /// </summary>
        private bool CurrentPivotValueIsValid;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="originalHandler"></param>
        /// <param name="currentCulture"></param>
        public RowsetReaderPivotHandler(RowsetReaderHandler originalHandler, CultureInfo currentCulture)
        {
            _originalHandler = originalHandler;
            _currentCulture = currentCulture;
        }

        /// <summary>
        /// The columns that should remain fields in the pivoted data
        /// </summary>
        public string[] KeyColumns { get; set; }

        /// <summary>
        /// The column in the data that holds the name that will be used as Column Headers
        /// </summary>
        public string PivotNameColumn { get; set; }

        /// <summary>
        /// The columns from the data that will be pivoted
        /// </summary>
        public string[] PivotValueColumns { get; set; }

        /// <summary>
        /// Group value columns, so that all the values for each pivoted column 
        /// will be returned together instead of all pivoted values for each measure.
        /// </summary>
        public bool GroupPivotedColumnsByMeasure { get; set; }

        /// <summary>
        /// Pivot Column Filtering and Ordering
        /// </summary>
        public object[] PivotColumnOrder { get; set; }

        /// <summary>
        /// True to show all pivot columns in result
        /// </summary>
        public bool ShowAllPivotQueryColumns { get; set; }

        /// <summary>
        /// True to show only the pivot columns listed in PivotColumnOrder
        /// </summary>
        public bool ShowOnlyPivotQueryColumns { get; set; }

        protected bool HasPivotColumnOrder
        {
            // Any non-null array counts. An empty PivotColumnOrder therefore still switches on
            // ordering, and together with ShowOnlyPivotQueryColumns it rejects every value.
            get { return (PivotColumnOrder != null); }
        }

        protected bool CanAddPivotColumn(Object Value)
        {
            // A value is rejected only when an order is set, ShowOnlyPivotQueryColumns is true,
            // and the order lacks the value. Contains uses object equality, so with order
            // {"A","B"} the value "C" is rejected, and a boxed double matches only an equal boxed
            // double.
            return (
                !HasPivotColumnOrder || !ShowOnlyPivotQueryColumns ||
                PivotColumnOrder.Contains(Value));
        }

        /// <summary>
        /// Column headers are read
        /// </summary>
        public override bool ReadHeaders
        {
            get { return true; }
        }

        /// <summary>
        /// Columns and data are read
        /// </summary>
        public override bool ReadData
        {
            get { return true; }
        }

        /// <summary>
        /// Setup what we will need when the headers start
        /// </summary>
        public override void OnBeforeHeaders()
        {
            // Fresh collections are made for each header pass, so a reused handler does not carry
            // over earlier headers.
            _unpivotedcolumns = new List<RowsetColumn>();

            _keyColumnMapping = new Dictionary<int, int>();
            _lastkeyColumnMapping = new Dictionary<int, int>();

            _pivotedData = new DataTable();
        }

        /// <summary>
        /// Received a column header
        /// </summary>
        /// <param name="Column">Column that was arrived</param>
        public override void OnHeader(RowsetColumn Column)
        {
            bool inKeys = false;

            // Every header is kept, key or not, so that data cells can be resolved by position.
            _unpivotedcolumns.Add(Column);

            // Ordinal the column would take in the output. Only keys are added here, so keys fill
            // ordinals 0 up to the key count minus one.
            int columnIndex = _pivotedData.Columns.Count;

            // KeyColumns must be set before headers arrive, and names must match exactly.
            if (KeyColumns.Contains(Column.FieldName))
            {
                // This is a key column, that will not be pivoted
                int keyIndex = _keyColumnMapping.Count;
                // Key positions count up in arrival order: the first key header gets 0 and the
                // last gets the highest number.
                _keyColumnMapping.Add(Column.Index, keyIndex);
                _lastkeyColumnMapping.Add(keyIndex, columnIndex);
                inKeys = true;
            }
            else
            {
                // Value column - check for the pivot column
                if (Column.FieldName == PivotNameColumn)
                {
                    // A key column is never taken as the pivot column. If several non-key headers
                    // share the name, the last one is kept.
                    _pivotColumn = Column;
                }
            }

            // Add column to output table
            if (inKeys)
            {
                // Output key columns take the source type, converted by ReaderHelper, and the
                // source caption.
                DataColumn col = _pivotedData.Columns.Add(Column.FieldName, ReaderHelper.ConvertDataTypeToType(Column.DataType));
                col.Caption = Column.Caption;
            }
        }

        /// <summary>
        /// The headers have been read - do any post-processing
        /// </summary>
        public override void OnAfterHeaders()
        {
            // A pivot column is required, because its Index and DataType drive all later routing
            // and sorting.
            if (_pivotColumn == null)
            {
                throw new ArgumentException("Could not find Pivot Column");
            }

            List<RowsetColumn> newPivValCols = new List<RowsetColumn>();
            // Measure columns are collected after all headers have arrived, so their order follows
            // the source and not PivotValueColumns.
            foreach (RowsetColumn col in _unpivotedcolumns)
            {
                if (PivotValueColumns.Contains(col.FieldName))
                {
                    newPivValCols.Add(col);
                }
            }

            _pivotValueColumns = newPivValCols.ToArray();
            // Max throws InvalidOperationException when no key column was found, so at least one
            // key is required.
            _lastKeyColumn = _keyColumnMapping.Values.Max();


            // The order list can only be typed after the pivot column is known, since the target
            // type comes from its DataType.
            ConvertPivotColumnOrder();

            if (HasPivotColumnOrder)
            {
                // Pre-creating a column set for every listed value makes those columns appear even
                // when the data never contains them. This has to run after _pivotValueColumns is
                // set.
                if (ShowAllPivotQueryColumns)
                {
                    PreparePivotColumns();
                }
            }
        }


        private void PreparePivotColumns()
        {
            foreach (object val in PivotColumnOrder)
            {
                CheckAndCreateColumnFromPivotValue(val);
            }
        }


        private void ConvertPivotColumnOrder()
        {
            if (!HasPivotColumnOrder)
                return;

            // Each order element is cast to the pivot column's type, so it must be null or a boxed
            // value of exactly that type, for example a boxed double for Numeric. Any other value
            // throws InvalidCastException.
            switch (_pivotColumn.DataType)
            {
                case DataTypes.Numeric:
                    _pvtColOrderDbl = ConvertPivotColumnOrder_Struct<double>(PivotColumnOrder);
                    break;
                case DataTypes.DateTime:
                    _pvtColOrderDt = ConvertPivotColumnOrder_Struct<DateTime>(PivotColumnOrder);
                    break;
                case DataTypes.Boolean:
                    _pvtColOrderBln = ConvertPivotColumnOrder_Struct<bool>(PivotColumnOrder);
                    break;
                default:
                    _pvtColOrderStr = ConvertPivotColumnOrder<string>(PivotColumnOrder);
                    break;
            }
        }

        private static T?[] ConvertPivotColumnOrder_Struct<T>(object[] pivotOrderVals)
            where T : struct
        {
            var typedVals = new T?[pivotOrderVals.Length];

            for (int idx = 0; idx < typedVals.Length; idx++)
            {
                typedVals[idx] = (T?) pivotOrderVals[idx];
            }

            return typedVals;
        }

        private static T[] ConvertPivotColumnOrder<T>(object[] pivotOrderVals)
            where T : class
        {
            var typedVals = new T[pivotOrderVals.Length];

            for (int idx = 0; idx < typedVals.Length; idx++)
            {
                typedVals[idx] = (T) pivotOrderVals[idx];
            }

            return typedVals;
        }


        /// <summary>
        /// Setup to receive data
        /// </summary>
        public override void OnBeforeData()
        {
            // Per-pass row state is reset here; the output table and the columns built from the
            // headers are kept.
            _lastKey = null;
            _thisKey = null;
            _pivotValName = null;
            _row = null;
            _lastcolumn = -1;
            _lastrow = -1;
        }

        /// <summary>
        /// One item of data has arrived
        /// </summary>
        /// <param name="Column">position in the row</param>
        /// <param name="Row">row</param>
        /// <param name="Value">value</param>
        private void DataArrived<T>(int Column, int Row, T Value)
        {
            // Up date column positions
            CheckColumn(Column, Row);

            // Gaps are handled before the cell itself, so skipped columns are processed first and
            // in column order. Key cells are consumed by CheckRow, and all other cells go to
            // AddValueToDataTable.
            if (CheckRow(Column, Value) == false)
            {
                AddValueToDataTable(Column, Value);
            }
        }

        /// <summary>
        /// Check the column and insert nulls for columns that are missing values
        /// </summary>
        /// <param name="Column">Column</param>
        /// <param name="Row">row</param>
        private void CheckColumn(int Column, int Row)
        {
            // A new source row restarts the count at -1, so skipped leading columns are filled as
            // well.
            if (Row != _lastrow)
            {
                _lastrow = Row;
                _lastcolumn = -1;
            }

            _lastcolumn++;
            // Every column skipped since the last cell is handled as null. For example, if the
            // last cell was in column 1 and this one is in column 4, columns 2 and 3 are processed
            // as null, which can complete a key or set a null pivot value. Columns missing at the
            // end of a row are not filled.
            while (_lastcolumn < Column)
            {
                if (CheckRow(_lastcolumn, null) == false)
                {
                    AddValueToDataTable<object>(_lastcolumn, null);
                }

                _lastcolumn++;
            }

            _lastcolumn = Column;
        }


        private bool CheckRow(int Column, object Value)
        {
            int keyIndex;
            // Non-key cells return false here and are handled by the caller.
            bool isKey = _keyColumnMapping.TryGetValue(Column, out keyIndex);

            // If this is keycolumn 
            if (isKey)
            {
                // Update key value

                if (_thisKey == null)
                {
                    // A new array is started after each completed key, because the previous array
                    // is kept as _lastKey.
                    _thisKey = new string[_keyColumnMapping.Count];
                }

                string nullOrVal = (Value == null) ? null : Value.ToString();
                _thisKey[keyIndex] = nullOrVal;

                // If this is last key
                if (keyIndex == _lastKeyColumn)
                {
                    // Check for start of new row
                    if (!TalmeVio.Collections.IList.Equals(_thisKey, _lastKey))
                    {
                        // Save last row
                        if (_row != null)
                        {
                            // A row is added to the table only once its key has changed, so the
                            // final row waits for OnAfterData. Only the previous key is compared,
                            // so source rows must be sorted by key: equal keys that are not
                            // adjacent give separate output rows.
                            _pivotedData.Rows.Add(_row);
                        }

                        // The new row's measure cells start empty. Later source rows with the same
                        // key keep writing into this row, which is where merging happens.
                        _row = _pivotedData.NewRow();

                        for (int key = 0; key < _thisKey.Length; key++)
                        {
                            // Key cells are written as their string forms into the output key
                            // columns.
                            _row[_lastkeyColumnMapping[key]] = _thisKey[key];
                        }

                        _lastKey = _thisKey;
                        // When the key equals the last one, _thisKey is kept and overwritten in
                        // place by the next source row.
                        _thisKey = null;
                        // Cleared so that this row's pivot cell sets the name afresh.
                        _pivotValName = null;
                    }
                }
            }

            return isKey;
        }

        private string GetColumnName(string PivotValue, RowsetColumn PivotValueColumn)
        {
            // Output column names join the pivot value and the measure field with a bar, for
            // example "2023|Amount". A null pivot value is replaced by a fixed marker so it still
            // forms a distinct name.
            return
                (PivotValue ?? "__xl3null__") + "|" +
                PivotValueColumn.FieldName;
        }

        private string GetColumnCaption(string PivotValue, RowsetColumn PivotValueColumn)
        {
            // Captions show the pivot value, or "(Null)", and add the measure caption only when
            // there are several measures. With one measure the caption is "2023"; with two or more
            // it is "2023 - Amount".
            string Result = PivotValue ?? "(Null)";

            if (_pivotValueColumns.Length != 1)
            {
                Result += " - " + PivotValueColumn.Caption;
            }

            return Result;
        }

        /// <summary>
        /// A value has been added to the Data Table
        /// </summary>
        /// <param name="Column">column</param>
        /// <param name="Value">Value</param>
        private void AddValueToDataTable<T>(int Column, T Value)
        {
            // A pivot cell only chooses the column set that the following measure cells go to. In
            // each source row, the pivot cell therefore needs to come before its measures.
            if (Column == _pivotColumn.Index)
            {
                if (CanAddPivotColumn(Value))
                {
                    // This value forms a column header
                    _pivotValName = GetColumnNameFromPivotValue(Value);
                    // The column set is created the first time a pivot value is seen; later values
                    // that map to the same name reuse it.
                    CheckAndCreateColumnFromPivotValue(Value, _pivotValName);

                    CurrentPivotValueIsValid = true;
                }
                else
                {
                    _pivotValName = null;
                    CurrentPivotValueIsValid = false;
                }
            }
            else
            {
                // Null measures never overwrite or merge anything, and measures that follow a
                // rejected pivot value are dropped.
                if (!CurrentPivotValueIsValid || (Value is null))
                    return;

                // Cells from columns that are neither keys, the pivot nor measures are ignored.
                if (Array.IndexOf(_pivotValueColumns, _unpivotedcolumns[Column]) < 0)
                    return;

                // Add to current row
                string columnName = GetColumnName(_pivotValName, _unpivotedcolumns[Column]);

                // The name combines the current pivot value with this measure, so each measure of
                // a source row lands in its own column of the set.
                object oldVal = _row[columnName];

                // Repeated rows with the same key and pivot value are merged. Doubles are summed,
                // for example 2.5 then 4 gives 6.5. Text is joined, for example "a, b". Other types
                // keep the first value.
                if (oldVal == null || ReferenceEquals(oldVal, DBNull.Value))
                {
                    _row[columnName] = Value;
                }
                else if (Value is double dblVal && oldVal is double dblOld)
                {
                    _row[columnName] = dblOld + dblVal;
                }
                else if (oldVal is string)
                {
                    _row[columnName] = oldVal.ToString() + ", " + Value;
                }
            }
        }

        private string GetColumnNameFromPivotValue<T>(T Value)
        {
            if (Value is null)
                return null;

            // Date pivot values are named by date only, using the culture's short date pattern.
            // Two times on the same day therefore share one column set and their measures merge.
            // Other types use ToString.
            if (_pivotColumn.DataType == DataTypes.DateTime)
            {
                return ((DateTime) (object) Value).ToString(_currentCulture.DateTimeFormat.ShortDatePattern,
                    _currentCulture);
            }

            return Value.ToString();
        }


        private void CheckAndCreateColumnFromPivotValue<T>(T Value)
        {
            // Used for PivotColumnOrder entries. Their names are derived the same way as for data
            // values, so later cells match them.
            CheckAndCreateColumnFromPivotValue(Value, GetColumnNameFromPivotValue(Value));
        }

        private void CheckAndCreateColumnFromPivotValue<T>(T Value, string ColumnPivotName)
        {
            // Only the first measure's name is checked, because a column set is always created for
            // all measures together. This needs at least one measure column.
            var columnName = GetColumnName(ColumnPivotName, _pivotValueColumns[0]);

            if (!_pivotedData.Columns.Contains(columnName))
            {
                // First colum to be inserted and used in the CalculateColumnPosition
                int firstColumnIndex = -1;

                for (int pvtcolIdx = 0; pvtcolIdx < _pivotValueColumns.Length; pvtcolIdx++)
                {
                    //Instanciate the PivotedDataColumn
                    RowsetColumn pivValCol = _pivotValueColumns[pvtcolIdx];
                    // Each column keeps the original pivot value and its measure column, which the
                    // comparers and the replay to the original handler use.
                    var dataColumn = new PivotedDataColumn(
                        GetColumnName(ColumnPivotName, pivValCol)
                        , ReaderHelper.ConvertDataTypeToType(pivValCol.DataType)
                        , GetColumnCaption(ColumnPivotName, pivValCol)
                        , Value
                        , pivValCol
                    );

                    //Create the new column
                    _pivotedData.Columns.Add(dataColumn);

                    //Add it where it belongs
                    int position = CalculateColumnPosition(firstColumnIndex, pvtcolIdx, dataColumn);

                    // The new column is appended at the end and then moved to its computed
                    // ordinal; SetOrdinal shifts the columns after it up by one.
                    if (position != dataColumn.Ordinal)
                    {
                        dataColumn.SetOrdinal(position);
                    }

                    // The first measure's final ordinal anchors the rest of the set when measures
                    // are not grouped.
                    if (firstColumnIndex == -1) firstColumnIndex = dataColumn.Ordinal;

                }
            }
        }

        /// <summary>
        /// There are two placements. When grouping by measure with several measures, every column
        /// is placed by measure position and then by pivot value, giving A|m1, B|m1, A|m2, B|m2.
        /// Otherwise the first measure's column is placed by pivot value and the other measures
        /// follow it directly, giving A|m1, A|m2, B|m1, B|m2.
        /// </summary>
        private int CalculateColumnPosition(int firstColumnIndex, int pvtcolIdx, PivotedDataColumn c)
        {
            //initial position (position at creation)
            int pos = c.Ordinal;

            // When we need to group by measure, first set comparer by measure followed by else statment for value order.
            if (GroupPivotedColumnsByMeasure && _pivotValueColumns.Length > 1)
            {
                // from the faster to the less efficient though the most frequent use
                Func<PivotedDataColumn, PivotedDataColumn, int> comparer = (c1, c2) =>
                {
                    // Measures rank by their position in _pivotValueColumns, and pivot values
                    // break ties.
                    var ordix1 = Array.IndexOf(_pivotValueColumns, c1.PivotedColumn);
                    var ordix2 = Array.IndexOf(_pivotValueColumns, c2.PivotedColumn);

                    int cmp = ordix1.CompareTo(ordix2);
                    if (cmp != 0)
                        return cmp;

                    return GetComparerForPivotedValue()(c1, c2);
                };

                pos = FindOrdinal(pos, c, comparer);
            }
            else if (firstColumnIndex == -1)
            {
                // First Column comparer
                Func<PivotedDataColumn, PivotedDataColumn, int> comparer = GetComparerForPivotedValue();
                pos = FindOrdinal(pos, c, comparer);
            }
            else
            {
                // next columns
                pos = firstColumnIndex + pvtcolIdx;
            }

            return pos;
        }

        private Func<PivotedDataColumn, PivotedDataColumn, int> GetComparerForPivotedValue()
        {
            // Basic Comparer
            Func<PivotedDataColumn, PivotedDataColumn, int> comparer;

            // With an order set, columns follow their value's position in the typed order array.
            // Without one, the natural order of the pivot type is used.
            if (HasPivotColumnOrder)
            {
                switch (_pivotColumn.DataType)
                {
                    case DataTypes.Numeric:
                        comparer = (c1, c2) => c1.CompareTo(c2, _pvtColOrderDbl);
                        break;
                    case DataTypes.DateTime:
                        comparer = (c1, c2) => c1.CompareTo(c2, _pvtColOrderDt);
                        break;
                    case DataTypes.Boolean:
                        comparer = (c1, c2) => c1.CompareTo(c2, _pvtColOrderBln);
                        break;
                    default:
                        comparer = (c1, c2) => c1.CompareTo(c2, _pvtColOrderStr);
                        break;
                }
            }
            else 
            {
                switch (_pivotColumn.DataType)
                {
                    case DataTypes.Numeric:
                        comparer = (c1, c2) => c1.CompareTo<double>(c2);
                        break;
                    case DataTypes.DateTime:
                        comparer = (c1, c2) => c1.CompareTo<DateTime>(c2);
                        break;
                    case DataTypes.Boolean:
                        comparer = (c1, c2) => c1.CompareTo<bool>(c2);
                        break;
                    default:
                        comparer = (c1, c2) => c1.CompareTo<string>(c2);
                        break;
                }
            }

            return comparer;
        }

        private int FindOrdinal(int currentOrdinal, PivotedDataColumn c, Func<PivotedDataColumn, PivotedDataColumn, int> comparer)
        {
            int pos = currentOrdinal;

            // Scans from just before the new column down to the first column after the keys,
            // keeping the lowest ordinal whose column sorts after the new one. For example, with
            // one key and values 2020, 2022 and 2023 at ordinals 1 to 3, a new 2021 at ordinal 4
            // is less than 2023 and 2022 but not 2020, so it moves to 2.
            for (int colNbr = currentOrdinal - 1; colNbr > _keyColumnMapping.Count - 1; colNbr--)
            {
                // The cast holds because every column after the keys was created as a
                // PivotedDataColumn.
                var col = (PivotedDataColumn) _pivotedData.Columns[colNbr];

                if (comparer(c, col) < 0)
                {
                    pos = colNbr;
                }
            }

            return pos;
        }

        public override void OnData(int Column, int Row, string Value)
        {
            // Every typed overload funnels into DataArrived and keeps the cell's static type.
            DataArrived(Column, Row, Value);
        }

        public override void OnData(int Column, int Row, double? Value)
        {
            DataArrived(Column, Row, Value);
        }

        public override void OnData(int Column, int Row, DateTime? Value)
        {
            DataArrived(Column, Row, Value);
        }

        public override void OnData(int Column, int Row, bool? Value)
        {
            DataArrived(Column, Row, Value);
        }

        public override void OnAfterData()
        {
            // The last output row is still pending, because rows are only added when a new key
            // starts.
            if (_row != null)
            {
                _pivotedData.Rows.Add(_row);
            }
        }

        public override void OnEnd()
        {
            // The replay happens only here, so the wrapped handler receives nothing unless OnEnd
            // is called.
            RunOriginalHandler();
        }

        private void RunOriginalHandler()
        {
            DataTypes[] dataTypes = new DataTypes[_pivotedData.Columns.Count];

            // Run original Handler
            _originalHandler.OnBegin();
            if (_originalHandler.ReadHeaders)
            {
                _originalHandler.OnBeforeHeaders();
            }

            // Read headers
            for (int colNbr = 0; colNbr < _pivotedData.Columns.Count; colNbr++)
            {
                DataColumn column = _pivotedData.Columns[colNbr];

                // Types are taken for every column even when headers are not read, because the
                // data loop uses them to choose the OnData overload.
                dataTypes[colNbr] = ReaderHelper.ConvertTypeToDataType(column.DataType);

                if (_originalHandler.ReadHeaders)
                {
                    RowsetColumn rowsetCol;
                    // Pivoted columns go out as RowsetPivotedColumn so the receiver can see the
                    // pivot value and measure behind each one, while keys go out as plain
                    // RowsetColumn. Indexes are output ordinals, not source ones.
                    if (column is PivotedDataColumn)
                    {
                        var pivColumn = (PivotedDataColumn) column;
                        rowsetCol = new RowsetPivotedColumn(pivColumn.PivotedValue, pivColumn.PivotedColumn,
                            colNbr, pivColumn.ColumnName, pivColumn.Caption, dataTypes[colNbr]);
                    }
                    else
                    {
                        rowsetCol = new RowsetColumn(colNbr, column.ColumnName, column.Caption, dataTypes[colNbr]);
                    }

                    _originalHandler.OnHeader(rowsetCol);
                }
            }

            if (_originalHandler.ReadHeaders)
            {
                _originalHandler.OnAfterHeaders();
            }

            // Read data
            if (_originalHandler.ReadData)
            {
                _originalHandler.OnBeforeData();

                // Loop through rows
                for (int rowNbr = 0; rowNbr < _pivotedData.Rows.Count; rowNbr++)
                {
                    DataRow row = _pivotedData.Rows[rowNbr];

                    // Loop through columns
                    for (int colNbr = 0; colNbr < _pivotedData.Columns.Count; colNbr++)
                    {
                        // Every cell is sent, nulls included, so the wrapped handler gets a full
                        // grid with no gaps.
                        object value = row[colNbr];


                        switch (dataTypes[colNbr])
                        {
                            case DataTypes.Numeric:
                                _originalHandler.OnData(colNbr, rowNbr, ConvertObjectToStruct<double>(value));
                                break;
                            case DataTypes.DateTime:
                                _originalHandler.OnData(colNbr, rowNbr, ConvertObjectToStruct<DateTime>(value));
                                break;
                            case DataTypes.Boolean:
                                _originalHandler.OnData(colNbr, rowNbr, ConvertObjectToStruct<bool>(value));
                                break;
                            case DataTypes.Other:
                            default:
                                _originalHandler.OnData(colNbr, rowNbr, ConvertObjectToClass<string>(value));
                                break;
                        }
                    }
                }

                _originalHandler.OnAfterData();
            }

            _originalHandler.OnEnd();
        }

        private T? ConvertObjectToStruct<T>(object val) where T : struct
        {
            // DBNull and null become null. Other values are unboxed, so they must be exactly of
            // type T.
            if (val == null || val == DBNull.Value)
                return null;
            else 
                return (T) val;
        }

        private T ConvertObjectToClass<T>(object val) where T : class
        {
            if (val == null || val == DBNull.Value)
                return null;
            else 
                return (T) val;
        }


        /// <summary>
        /// DataColumn that also remembers the pivot value and measure column behind it and can
        /// order itself against its sibling columns.
        /// </summary>
        private class PivotedDataColumn : DataColumn
        {
            internal object PivotedValue { get; private set; }
            internal RowsetColumn PivotedColumn { get; private set; }

            internal PivotedDataColumn(string columnName, Type dataType, string columnCaption, object pivotedValue,
                RowsetColumn pivotedColumn)
                : base(columnName, dataType)
            {
                this.Caption = columnCaption;
                this.PivotedValue = pivotedValue;
                this.PivotedColumn = pivotedColumn;
            }

            internal int CompareTo<T>(PivotedDataColumn other) where T : IComparable<T>
            {
                // Null pivot values sort before all others.
                int cmp = CompareNulls(PivotedValue, other.PivotedValue);
                if (cmp != 0)
                    return cmp;

                if (typeof(T) == typeof(string))
                    return CompareToString(other);

                // Non-text values compare in their natural order, so the stored pivot value must
                // be a boxed T.
                return ((T) PivotedValue).CompareTo((T) other.PivotedValue);
            }

            int CompareToString(PivotedDataColumn other)
            {
                // Text pivot values compare ignoring case under ordinal rules, so "b" and "B"
                // compare equal.
                return String.Compare((string) PivotedValue, (string) other.PivotedValue,
                    StringComparison.OrdinalIgnoreCase);
            }

            internal int CompareTo<T>(PivotedDataColumn other, T[] order)
            {
                int cmp = CompareNulls(PivotedValue, other.PivotedValue);
                if (cmp != 0)
                    return cmp;

                // Positions are looked up in the typed order array. For value types the array
                // holds nullable values, which are matched by equality.
                int colIndexSelf = Array.IndexOf(order, (T) PivotedValue);
                int colIndexOther = Array.IndexOf(order, (T) other.PivotedValue);

                // check for missing column
                if (colIndexSelf == -1)
                    return +1;
                // A value missing from the order sorts after the listed ones. When both are
                // missing this column reports itself greater, so FindOrdinal keeps new unlisted
                // columns after earlier unlisted ones, in arrival order.
                if (colIndexOther == -1)
                    return -1;

                return colIndexSelf.CompareTo(colIndexOther);
            }

            private static int CompareNulls(object o1, object o2)
            {
                // Only null-ness decides here. A result of 0 for two non-null values tells the
                // caller to go on and compare the values themselves.
                if (o1 == null)
                {
                    if (o2 == null)
                        return 0;
                    else
                        return -1;
                }
                else 
                {
                    if (o2 == null)
                        return +1;
                    else
                        return 0;
                }
            }
        }
    }
}
