namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using TalmeVio.Data;
    using TalmeVio.Data.Access;
    using TalmeVio.Data.AnalysisServices;
    using TalmeVio.Data.Cache;
    using TalmeVio.SpreadsheetFunctions.Queries;

    /// <summary>
    /// Represents a query to execute that returns Lookup data - a one-dimensional set of values cross two dimensions of the cube, which may be edited
    /// </summary>
    /// <remarks>Lookup Tabular query is very similar to Lookup RW, in that it supports editing a one-dimensional slice of a table, where for columns + measures the results come from a table, and other members in the tuple are taken from other hierarchies in the cube.
    /// QueryByDimension is not supported in SSAS Tabular</remarks>
    internal class LookupTabularQueryExecutor : SpreadsheetFunctions.QueryExecutors.LookupTabularQueryExecutor
    {
        /// <summary>
        /// Constructor. Nominates the query to execute
        /// </summary>
        /// <param name="lq">The Query object to execute</param>
        internal LookupTabularQueryExecutor(LookupTabularQuery lq) : base(lq)
        {
        }

        #region Table Names

        /// <summary>
        /// Returns the table name, without surrounding quotes if it is quoted
        /// </summary>
        /// <param name="tableName">The table name, possibly quoted</param>
        /// <returns>The table name, or null if none was given</returns>
        public static string ExtractTableName(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                return null;

            tableName = tableName.Trim();
            // A quoted name returns the text up to the next quote. For example, "'Sales Data'"
            // gives "Sales Data". If there is no closing quote, Substring throws.
            if (tableName[0] == '\'')
                return tableName.Substring(1, tableName.IndexOf('\'', 1) - 1);

            return tableName;
        }

        /// <summary>
        /// Returns the table part of a column name of the form 'table'[column] or table[column]
        /// </summary>
        /// <param name="columnName">The column name</param>
        /// <returns>The table name, or null if the column name does not contain one</returns>
        public static string ExtractTableNameFromColumnName(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
                return null;

            columnName = columnName.Trim();
            if (columnName[0] == '\'')
                return columnName.Substring(1, columnName.IndexOf('\'', 1) - 1);

            int bracketPos = columnName.IndexOf('[');
            // A name like "[col]" has no table part.
            if (bracketPos == 0)
                return null;
            if (bracketPos > 0)
                return columnName.Substring(0, bracketPos);

            return null;
        }

        #endregion

        #region Execute Methods

        /// <summary>
        /// Start the calculation of the query, and the population of the results during the iteration
        /// </summary>
        /// <param name="dataEngine">Data engine to use</param>
        /// <param name="conn">The connection to use</param>
        public override void ExecuteReader(DataEngine dataEngine, Connection conn)
        {
            string Dax = null;
            try
            {
                CalculateTupleCount();
                bool[] CommonMems = IdentifyCommonMembers(dataEngine, conn);
                bool AllCommon = TwoPassQuery<object>.AllHiersCommon(CommonMems);
                bool AllDifferent = TwoPassQuery<object>.AllHiersDifferent(CommonMems);
                // hasFilter means there are column hierarchies. Without them, only measures are
                // evaluated in a single Row.
                bool hasFilter = LookupTabularQuery.ColumnNames.Length != 0;
                Dax = GenerateDax(dataEngine, conn, CommonMems, AllCommon, AllDifferent, hasFilter);
                dataEngine.ExecuteQueryReader(conn, new MdxInstruction(Dax), this);
            }
            catch (Exception ex)
            {
                LookupTabularQuery.SetException(Dax, ex);
            }
        }

        /// <summary>
        /// Generate the Dax statement, taking into account which members are common to the Columns and which to the Rows of the output range
        /// </summary>
        /// <param name="dataEngine">Data engine to use</param>
        /// <param name="conn">The connection to use</param>
        /// <param name="CommonMems">CommonMems</param>
        /// <param name="AllCommon">True if all members common</param>
        /// <param name="AllDifferent">True is no members common</param>
        /// <param name="hasFilter">True if filter is needed</param>
        private string GenerateDax(DataEngine dataEngine, Connection conn, bool[] CommonMems, bool AllCommon, bool AllDifferent, bool hasFilter)
        {
            // metadata validation
            ValidateMetadata(dataEngine, conn, out string[] measureQueryNames, out string[] colQueryNames);

            // dax statement generation
            StringBuilder DaxStatementBuilder = new StringBuilder(1000);
            DaxStatementBuilder.Append("Evaluate ");

            // CalculateTable is needed only to apply the common column filters. With no common
            // columns there is nothing to wrap.
            bool wrapAsCalculateStatement = hasFilter && !AllDifferent;
            if (wrapAsCalculateStatement)
            {
                DaxStatementBuilder.Append("CalculateTable( ");
            }

            DaxStatementBuilder.Append("Filter( ");

            // if all are common we don't need the crossjoin because it will produce a 1x1 table
            if (!hasFilter || AllCommon)
            {
                string separator = "";
                DaxStatementBuilder.Append("Row( ");
                for (int i = 0; i < measureQueryNames.Length; i++)
                {
                    DaxStatementBuilder.Append(separator + "\"__xl3measure__" + i.ToString() + "\", " + measureQueryNames[i]);
                    separator = ", ";
                }

                DaxStatementBuilder.Append(" )");
            }
            else
            {
                // generate the arrays of sets per column to be crossjoin'ed later on
                HashSet<object>[] sets = new HashSet<object>[CommonMems.Length];
                for (int i = 0; i < CommonMems.Length; ++i)
                {
                    if (!CommonMems[i])
                    {
                        sets[i] = new HashSet<object>();
                    }
                }

                // The key is each non-common member followed by the separator, then the measure.
                // Duplicate keys gather several cell refs, so repeated cells share one result row.
                _memberToCellRefMapper = new Dictionary<string, List<string>>(ApplicationCache.GetUniqueNameComparer(conn.Type, Schemas.Members));
                for (int i = 0; i < TupleCount; ++i)
                {
                    StringBuilder sb = new StringBuilder(100);
                    object[] tuple = this.LookupTabularQuery.Tuples[this.StartIndex + i];
                    for (int j = 0; j < LookupTabularQuery.ColumnNames.Length; ++j)
                    {
                        if (!CommonMems[j])
                        {
                            object member = tuple[j];
                            sets[j].Add(member);
                            sb.Append(member.ToString() + MemberSeperator.ToString());
                        }
                    }

                    sb.Append(LookupTabularQuery.TupleMeasures[StartIndex + i]);
                    string key = sb.ToString();
                    if (!_memberToCellRefMapper.TryGetValue(key, out List<string> refs))
                    {
                        refs = new List<string>();
                        _memberToCellRefMapper.Add(key, refs);
                    }

                    refs.Add(LookupTabularQuery.CellRefs[StartIndex + i]);
                }

                // using AddColumns, Crossjoin and Filter so that we go to the distinct cell members
                // since the results are cached we know which columns we added and can easily
                // retrieve it afterwards
                DaxStatementBuilder.Append("AddColumns( ");

                // Crossjoin needs at least two tables, so a single non-common column is used
                // directly.
                bool mustCrossjoin = CommonMems.Where(common => !common).Count() > 1;
                if (mustCrossjoin)
                {
                    DaxStatementBuilder.Append("Crossjoin( ");
                }

                string commaSeparator = "";
                for (int i = 0; i < LookupTabularQuery.ColumnNames.Length; i++)
                {
                    if (!CommonMems[i])
                    {
                        HashSet<object> set = sets[i];
                        // filter the column's values
                        DaxStatementBuilder.Append(commaSeparator + " Filter( Values( " + colQueryNames[i] + "), ");

                        // add distinct values into the column
                        string whereSeparator = "";
                        // Values are deduplicated through the set, so each distinct member appears
                        // once in the OR filter.
                        foreach (object member in set)
                        {
                            string escapedMember = DataAccessorBase.ToDaxString(member, this.LookupTabularQuery.ColumnTypes[i]);

                            DaxStatementBuilder.Append(whereSeparator + colQueryNames[i] + " = " + escapedMember);
                            whereSeparator = " || ";
                        }

                        DaxStatementBuilder.AppendLine(" )");
                        commaSeparator = ", ";
                    }
                }

                if (mustCrossjoin)
                {
                    DaxStatementBuilder.Append(") ");
                }

                for (int i = 0; i < measureQueryNames.Length; ++i)
                {
                    DaxStatementBuilder.Append(", \"__xl3measure__" + i.ToString() + "\", " + measureQueryNames[i]);
                }

                DaxStatementBuilder.Append(" )");
            }

            // Rows where every measure is blank are dropped, so cells with no row keep their
            // default result.
            DaxStatementBuilder.Append(", ");

            string separatorOr = "";
            for (int i = 0; i < measureQueryNames.Length; ++i)
            {
                DaxStatementBuilder.Append(separatorOr + "(Not IsBlank([__xl3measure__" + i.ToString() + "]))");
                separatorOr = " || ";
            }

            DaxStatementBuilder.Append(")");

            // wrap the dax statement in a CalculateTable filtered by the members common to all cell refs
            if (wrapAsCalculateStatement)
            {
                // Common columns use the first tuple's value, which is valid because it is the
                // same for all tuples.
                for (int i = 0; i < LookupTabularQuery.ColumnNames.Length; ++i)
                {
                    if (CommonMems[i])
                    {
                        string escapedMember = DataAccessorBase.ToDaxString(this.LookupTabularQuery.Tuples[StartIndex][i], this.LookupTabularQuery.ColumnTypes[i]);
                        DaxStatementBuilder.AppendLine(", Filter( Values( " + colQueryNames[i] + "), " + colQueryNames[i] + " = " + escapedMember + ")");
                    }
                }

                DaxStatementBuilder.Append(") ");
            }

            return DaxStatementBuilder.ToString();
        }

        /// <summary>
        /// Validates measures and dimension members
        /// </summary>
        /// <param name="dataEngine">Data engine to use</param>
        /// <param name="conn">The connection to use</param>
        /// <param name="measureQueryNames">measure query names</param>
        /// <param name="colQueryNames">column query names</param>
        private void ValidateMetadata(DataEngine dataEngine, Connection conn, out string[] measureQueryNames, out string[] colQueryNames)
        {
            measureQueryNames = _measures.Select(m => ValidateMeasure(dataEngine, conn, m)).ToArray();

            colQueryNames = new string[LookupTabularQuery.ColumnNames.Length];
            Dictionary<string, string> tableColumnProp = null;
            for (int i = 0; i < LookupTabularQuery.ColumnNames.Length; ++i)
            {
                try
                {
                    // If the qualified lookup fails, this falls back to a column name that is
                    // unique across tables. Otherwise the original exception is rethrown.
                    colQueryNames[i] = dataEngine.GetTableColumnProp(conn, LookupTabularQuery.ColumnNames[i], "XL3_TABLE_AND_COLUMN_QUERY_NAME");
                }
                catch (MetadataException)
                {
                    if (!dataEngine.TryGetOnlyColumnCalled(conn, LookupTabularQuery.ColumnNames[i], out tableColumnProp))
                    {
                        throw;
                    }

                    colQueryNames[i] = tableColumnProp["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
                }
            }
        }

        /// <summary>
        /// Updates a measure into a dax column name, we can either receive a measure or a table.column
        /// </summary>
        /// <param name="dataEngine">Data engine to use</param>
        /// <param name="conn">The connection to use</param>
        /// <param name="measureName">the measure to create a column name for</param>
        /// <returns>Dax representation of the measure</returns>
        private string ValidateMeasure(DataEngine dataEngine, Connection conn, string measureName)
        {
            string queryMeasureName = measureName;
            if (!string.IsNullOrEmpty(queryMeasureName))
            {
                // "group:measure" is reduced to just the measure part.
                if (dataEngine.IsDaxColonMeasure(conn, measureName, out string measureGroup, out string measure))
                {
                    queryMeasureName = measure;
                }
                else if (queryMeasureName.EndsWith("]"))
                {
                    // if it ends with ] it should be a dax column notation; if it's already a proper dax column name let it be, otherwise map it
                    if (!queryMeasureName.StartsWith("["))
                    {
                        // we received table[column] and want it to be 'table'[column]
                        queryMeasureName = dataEngine.GetTableColumnProp(conn, queryMeasureName, "XL3_TABLE_AND_COLUMN_QUERY_NAME");
                    }
                }
                else
                {
                    // if we haven't found it check if it is a measure and if so how the underlying table name is
                    string measureCap = queryMeasureName; // don't use anything else in the lambda below for performance
                    // The caption match ignores case. If no measure or table matches, the name
                    // passes through unchanged.
                    Dictionary<string, string> measureAndMeasureGroup = dataEngine.GetMeasures(conn).FirstOrDefault(m => string.Equals(measureCap, m["MEASURE_CAPTION"], StringComparison.CurrentCultureIgnoreCase));
                    if (measureAndMeasureGroup != null)
                    {
                        string measGrp = measureAndMeasureGroup["MEASUREGROUP_NAME"];
                        Dictionary<string, string> x = dataEngine.GetTables(conn, false).FirstOrDefault(t => t["XL3_TABLE_NAME"] == measGrp || t["XL3_TABLE_CAPTION"] == measGrp);
                        if (x != null)
                        {
                            queryMeasureName = x["XL3_TABLE_QUERY_NAME"] + "[" + measureAndMeasureGroup["MEASURE_CAPTION"] + "]";
                        }
                    }
                }
            }

            return queryMeasureName;
        }

        #endregion

        #region Reader

        /// <summary>
        /// resolves the first measure column index to be able to pick of all the measures afterwards
        /// </summary>
        public override void OnBeforeHeaders()
        {
            // Reset per read so that the first generated measure column found marks where the
            // measures start.
            this._firstMeasureColumnIndex = -1;
        }

        /// <summary>
        /// Indicates a column in the result, used for finding the Measures
        /// </summary>
        /// <param name="Column">column that contains our measure __xl3measure columns</param>
        public override void OnHeader(RowsetColumn Column)
        {
            if (this._firstMeasureColumnIndex == -1)
            {
                // Measures are written as consecutive "__xl3measure__N" columns, so only the first
                // index is needed.
                if (Column.Caption.StartsWith("__xl3measure__"))
                {
                    this._firstMeasureColumnIndex = Column.Index;
                }
            }
        }

        /// <summary>
        /// An empty or missing mapping means no tuple columns were queried, which is the Row-only
        /// case.
        /// </summary>
        protected override bool SelectMappingIsEmpty => _memberToCellRefMapper == null || _memberToCellRefMapper.Count == 0;
        #endregion
    }
}
