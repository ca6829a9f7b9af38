/*
 * Resolves a lookup query of member tuples and cell references against a tabular model, then
 * routes each returned value to the cells that asked for it. ExecuteReader maps each non-measure
 * hierarchy to a table column and each measure member to a measure column. Hierarchies whose
 * member is common to the tuples become where-filters, and the rest become selected columns. For
 * every tuple it builds a key from the selected member values plus a measure index, and remembers
 * which cell references share that key. The data engine then calls back OnBeforeData, OnData per
 * value and OnAfterData, which rebuild the same key per row and fill NumericResults or
 * TextResults, with unmatched cells set to null.
 */
using TalmeVio.Data.Mdx;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Security.Principal;

    using TalmeVio;
    using TalmeVio.Collections;
    using TalmeVio.Data;
    using TalmeVio.Data.Access;
    using TalmeVio.Data.TabularDefinition;

    /// <summary>
    /// A rowset handler that is both the query builder and the callback target, so the state set in
    /// ExecuteReader (_memberColumnCount, _cellRefResultLocations) must exist before the engine
    /// starts calling OnData.
    /// </summary>
    internal class LookupQueryExecutorByTabularReport : RowsetReaderHandler
    {
        protected LookupQuery query;
        public LookupQueryExecutorByTabularReport(LookupQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Result maps keyed by cell reference; the caller must assign them before the reader runs,
        /// since OnData writes into them and OnAfterData writes into NumericResults
        /// unconditionally.
        /// </summary>
        public Dictionary<string, double?> NumericResults { get; internal set; }

        public Dictionary<string, string> TextResults { get; internal set; }

        /// <summary>
        /// Maps a row key (selected member values followed by a measure index) to every cell
        /// reference wanting that value; keys compare by array contents, so tuples with equal
        /// members share one entry.
        /// </summary>
        private Dictionary<object[], List<string>> _cellRefResultLocations;
        internal void ExecuteReader(DataEngine dataEngine, Connection conn, IDictionary<string, List<WithMember>> withMembers, IDictionary<string, CalcMemberFunctionBase> calculatedMembers)
        {
            string measrUName = dataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            // Position of the measures hierarchy within the query's hierarchies, or -1 when no
            // tuple names a measure; that position is skipped when building columns and keys.
            int mdIx = Array.IndexOf(query.Hierarchies, measrUName);

            List<WithMember> measrWithMems = null;
            if (withMembers != null)
            {
                withMembers.TryGetValue(measrUName, out measrWithMems);
            }
            bool[] commonMems = IdentifyCommonMembers(dataEngine, conn);

            // Flattens the measure columns of all tables into one array that CreateMeasureColumn
            // searches by column name.
            var tableMeasCols = dataEngine.GetTables(conn, true).SelectMany(table => dataEngine.GetTableMeasures(conn, table["XL3_TABLE_NAME"], true), (table, column) => column).ToArray();

            var report = new TabularReport { Connection = conn };
            var hierColumns = new Column[query.Hierarchies.Length];
            var hierValues = new HashSet<object>[query.Hierarchies.Length];
            var dt = new DataTypes[query.Hierarchies.Length];

            //List of unique measures which have been found to be in the query
            var memFound = new List<MeasureColumn>();
            // Measure name to its position in memFound, so a measure repeated across tuples gets
            // one column and one index.
            var meName_cellref1Index = new Dictionary<string, int>();

            for (var i = 0; i < query.Hierarchies.Length; i++)
            {
                if (i != mdIx)
                {
                    string cubeHierUname = query.Hierarchies[i];
                    var hierCol = dataEngine.GetTableColumnForHierarchy(conn, cubeHierUname);
                    // When a hierarchy has no direct table column, a level-based query can still
                    // resolve it through the table hierarchy level of its level at the same
                    // position.
                    if (hierCol == null )
                    {
                        if (query is LookupQueryByLevelWithMembersOnWhere modelHierarchy)
                        {
                            var tableHierLevel = dataEngine.GetTableHierarchyLevelForLevel(conn, modelHierarchy.Levels[i]);
                            hierCol = dataEngine.GetTableColumn(conn, tableHierLevel["XL3_TABLEHIERLVL_TABLENAME"], tableHierLevel["XL3_TABLEHIERLVL_COLUMN"]);
                        }
                    }
                    if (hierCol == null)
                    {
                        throw new ArgumentException("Could not find column for hierarchy " + query.Hierarchies[i]);
                    }
                    var tableColumn = CreateTableColumn(dataEngine, conn, hierCol);
                    hierColumns[i] = tableColumn;
                    hierValues[i] = new HashSet<object>();
                    dt[i] = TalmeVio.Data.Properties.Column.GetDataType(hierCol);
                    // Common hierarchies only filter the rows and are not returned, so they take
                    // no slot in the row key.
                    if (commonMems[i])
                    {
                        report.WhereColumns.Add(tableColumn);
                    }
                    else
                    {
                        report.SelectColumns.Add(tableColumn);
                    }
                }
            }

            _cellRefResultLocations = new Dictionary<object[], List<string>>(
                query.Tuples.Count,
                new ArrayEqualityComparer<object[], object>());

            // The key has one slot per selected member column plus a final slot for the measure
            // index, mirroring the row layout the engine returns.
            _memberColumnCount = report.SelectColumns.Count;
            var rowLength = _memberColumnCount + 1;
            for (var cellIx1 = 0; cellIx1 < query.Tuples.Count; cellIx1++)
            {
                string[] mems = query.Tuples[cellIx1];
                object[] ofValues = new object[rowLength];
                int ofValuesIx = 0;
                // Non-measure, non-common members fill the key in hierarchy order, the same order
                // their columns were added to SelectColumns, which keeps key slots aligned with
                // result columns.
                for (var memIx = 0; memIx < mems.Length; memIx++)
                {
                    string mem = mems[memIx];
                    if (memIx == mdIx)
                    {
                        int memNameIndex;
                        if (!meName_cellref1Index.TryGetValue(mem, out memNameIndex))
                        {
                            memNameIndex = memFound.Count;
                            var mc = CreateMeasureColumn(dataEngine, conn, tableMeasCols, mem, measrWithMems);
                            memFound.Add(mc);
                            meName_cellref1Index.Add(mem, memNameIndex);
                        }
                        // The measure index is the column's offset after the member columns; for
                        // measures [Sales, Cost], a tuple naming Cost stores 1.
                        ofValues[ofValues.Length - 1] = memNameIndex;
                    }
                    else if (commonMems[memIx])
                    {
                        // A common member is the same for all tuples, so its filter values are
                        // collected from the first tuple only.
                        if (cellIx1 == 0)
                        {
                            // If the common member is a calculated member on that hierarchy, its
                            // component members are added to the filter instead of its own name.
                            if (withMembers != null && withMembers.TryGetValue(query.Hierarchies[memIx], out var withMemCaptions)
                                && withMemCaptions.TryGetFirst(wm => wm.UniqueName == mem, out WithMember regularMember))
                            {
                                foreach (string s in regularMember.MemberUniqueNames)
                                {
                                    AddMemberValue(s, dt[memIx], hierValues[memIx]);
                                }
                            }
                            else
                            {
                                AddMemberValue(mem, dt[memIx], hierValues[memIx]);
                            }
                        }
                        continue;
                    }
                    else
                    {
                        object memberName = AddMemberValue(mem, dt[memIx], hierValues[memIx]);
                        ofValues[ofValuesIx] = memberName;
                        ofValuesIx += 1;
                    }
                }

                // Without a measures hierarchy in the query, memFound stays empty, the default
                // measure is added below at index 0, and each key points to it.
                if (mdIx == -1)
                {
                    ofValues[ofValues.Length - 1] = 0;
                }
                // Several cell references can ask for the same tuple; they collect in one list so
                // one returned value fills all of them.
                if (!_cellRefResultLocations.TryGetValue(ofValues, out List<string> cellRefs))
                {
                    cellRefs = new List<string>();
                    _cellRefResultLocations.Add(ofValues, cellRefs);
                }
                cellRefs.Add(query.CellRefs[cellIx1]);
            }

            // Each hierarchy column is restricted to exactly the member values met in the tuples,
            // narrowing the rows the engine returns.
            for (var i = 0; i < query.Hierarchies.Length; i++)
            {
                if (hierColumns[i] != null)
                {
                    hierColumns[i].Function = new TableFilter { Filter = CreateTableFilter(dt[i], hierValues[i]) };
                }
            }

            if (memFound.Count == 0)
            {
                string memberName = dataEngine.GetHierProp(conn, measrUName, "DEFAULT_MEMBER");
                MeasureColumn mc = CreateMeasureColumn(dataEngine, conn, tableMeasCols, memberName, measrWithMems);
                memFound.Add(mc);
            }

            // Measure columns come after all member columns, which is what lets OnData treat any
            // column index at or beyond _memberColumnCount as a measure.
            report.SelectColumns.AddRange(memFound);

            dataEngine.ExecuteQueryReader(report, this);
        }

        /// <summary>
        /// Flags, per hierarchy, whether its member is treated as shared by all tuples; the default
        /// requires the query to be a TwoPassQuery of strings, and the cast throws otherwise.
        /// </summary>
        protected virtual bool[] IdentifyCommonMembers(DataEngine de, Connection conn)
        {
            return ((TwoPassQuery<string>)query).IdentifyCommonMembers();
        }

        /// <summary>
        /// Takes the last part of the member's unique name as its key value, converted to the
        /// column's type, and adds it to that hierarchy's filter set; the converted value is
        /// returned so it can also go into the row key.
        /// </summary>
        private object AddMemberValue(string mem, DataTypes memberColumnType, HashSet<object> memberColumnValues)
        {
            if (!MdxParser.TryParseUniqueNameParts(mem, out string[] nameParts, true))
            {
                throw new ArgumentException("Invalid unique name " + mem);
            }
            string memName = nameParts.Last();
            object memberName = MemberCaptionToObject(memName, memberColumnType);
            memberColumnValues.Add(memberName);
            return memberName;
        }
        /// <summary>
        /// When true, filters use nullable value arrays; overriding it to false switches
        /// CreateTableFilter to non-nullable arrays.
        /// </summary>
        protected virtual bool AllowNullInFilters
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Converts a member caption to the column's value type so it compares equal to values the
        /// engine returns; parsing uses the current culture and throws on text that does not fit
        /// the type.
        /// </summary>
        protected virtual object MemberCaptionToObject(string memName, DataTypes dt)
        {
            switch (dt)
            {
                case DataTypes.Numeric:
                    return double.Parse(memName);
                case DataTypes.DateTime:
                    return DateTime.Parse(memName);
                case DataTypes.Boolean:
                    return bool.Parse(memName);
                default:
                    return memName;
            }
        }
        /// <summary>
        /// Builds an array filter of the collected values typed to match the column; types other
        /// than numeric, date or Boolean fall back to a string filter.
        /// </summary>
        private IFilterItem CreateTableFilter(DataTypes dataType, HashSet<object> values)
        {

            switch (dataType)
            {
                case DataTypes.Numeric:
                    if (!AllowNullInFilters)
                    {
                        return new DoubleArrayFilterItem(new DoubleArrayVariable(values.Cast<double>().ToArray()));
                    }
                    return new DoubleNullArrayFilterItem(new DoubleNullArrayVariable(values.Cast<double?>().ToArray()));
                case DataTypes.DateTime:
                    if (!AllowNullInFilters)
                    {
                        return new DateTimeArrayFilterItem(new DateTimeArrayVariable(values.Cast<DateTime>().ToArray()));
                    }
                    return new DateTimeNullArrayFilterItem(new DateTimeNullArrayVariable(values.Cast<DateTime?>().ToArray()));
                case DataTypes.Boolean:
                    if (!AllowNullInFilters)
                    {
                        return new BoolArrayFilterItem(new BoolArrayVariable(values.Cast<bool>().ToArray()));
                    }
                    return new BoolNullArrayFilterItem(new BoolNullArrayVariable(values.Cast<bool?>().ToArray()));
            }
            return new StringArrayFilterItem(new StringArrayVariable(values.Cast<string>().ToArray()));
        }

        protected virtual Column CreateTableColumn(DataEngine dataEngine, Connection conn, Dictionary<string, string> col)
        {
            return dataEngine.InitTableColumn(conn, col["XL3_TABLE_NAME"], col["XL3_COLUMN_NAME"]);
        }
        /// <summary>
        /// Finds the measure by its member name among all table measure columns, taking the first
        /// match; a missing name raises a metadata error instead of silently returning no column.
        /// </summary>
        protected virtual MeasureColumn CreateMeasureColumn(DataEngine dataEngine, Connection conn, Dictionary<string, string>[] measCols, string measure, List<WithMember> measWithMems)
        {
            string measName = dataEngine.GetMemberProp(conn, measure, "MEMBER_NAME");
            var tc = measCols.FirstOrDefault(c => c["XL3_COLUMN_NAME"] == measName);
            if (tc == null)
            {
                throw new TalmeVio.Data.Access.MetadataException("Could not find measure named " + measName);
            }

            return new Measure(tc["XL3_TABLE_NAME"], tc["XL3_COLUMN_NAME"]);
        }

        public override bool ReadData
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Runs before the first value of a result; the row buffer is reused for every row and only
        /// used for lookups, never stored as a key.
        /// </summary>
        public override void OnBeforeData()
        {
            _currentRow = new object[_memberColumnCount + 1];
            _cellRefsWithData = new HashSet<string>();
        }

        private HashSet<string> _cellRefsWithData;
        private int _memberColumnCount;
        private object[] _currentRow;

        public override void OnData(int Column, int Row, string Value)
        {
            this.OnData(Column, Row, Value, TextResults);
        }

        public override void OnData(int Column, int Row, double? Value)
        {
            this.OnData(Column, Row, Value, NumericResults);
        }

        public override void OnData(int Column, int Row, DateTime? Value)
        {
            this.OnData<DateTime?>(Column, Row, Value, null);
        }

        public override void OnData(int Column, int Row, bool? Value)
        {
            this.OnData<bool?>(Column, Row, Value, null);
        }

        /// <summary>
        /// Values arrive column by column; member values are buffered, and each measure value
        /// completes the key and is copied to every matching cell reference. This relies on a row's
        /// member columns being delivered before its measure columns.
        /// </summary>
        private void OnData<T>(int col, int row, T value, Dictionary<string, T> results)
        {
            if (col < _memberColumnCount)
            {
                _currentRow[col] = value;
            }
            else
            {
                // With two member columns, result column 3 becomes measure index 1, matching the
                // measure's position in memFound.
                _currentRow[_currentRow.Length - 1] = col - _memberColumnCount;
                // The DateTime and Boolean overloads pass no dictionary, so such values only fill
                // member slots; a measure value of those types is not stored and its cell ends as
                // null below.
                if (results != null && _cellRefResultLocations.TryGetValue(_currentRow, out List<string> resultLocations))
                {
                    foreach (string cellRef1 in resultLocations)
                    {
                        results[cellRef1] = value;
                        _cellRefsWithData.Add(cellRef1);
                    }
                }
            }
        }

        /// <summary>
        /// Every requested cell that received no value gets an explicit null numeric result, so
        /// callers see each cell reference in NumericResults even when no row matched.
        /// </summary>
        public override void OnAfterData()
        {
            foreach (string cellRef1 in query.CellRefs)
            {
                if(!_cellRefsWithData.Contains(cellRef1))
                {
                    this.NumericResults[cellRef1] = null;
                }
            }
        }
    }
}
