/*
 * Builds and caches tabular-model metadata for a connection (tables, columns, KPI parts,
 * hierarchies and levels) as lists of string dictionaries, mostly by walking the CSDL document
 * that GetCsdlMetadata returns. Each getter first asks the per-user cache. On a miss it calls a
 * virtual Retrieve method that parses the XML, then stores the rows keyed by one property so later
 * calls skip the parse. ReadTablesAndProperties and GetDisplayFolders are shared walkers: the
 * first pairs each EntityType with the query name gathered from the EntityContainer and passes
 * every Property to a callback, and the second turns nested display folders into
 * backslash-separated paths. When a new server session opens, a startup statement may run that
 * moves the measures dimension's default member off a placeholder measure.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices
{
    public abstract partial class DataAccessorBase
    {
        #region Startup MDX

        /// <summary>
        /// True for either of the two error codes that mean the server refused a session-level
        /// statement; OnConnectionOpenedTabular treats those as harmless.
        /// </summary>
        private bool IsSessionStatementErrorCode(int errorCode)
        {
            return errorCode == SessionStatementsNotAllowedErrorCode ||
                errorCode == DataLakeSessionStatementsNotAllowedErrorCode;
        }

        /// <summary>
        /// Runs the startup statement from GetStartupMdx once per new server session, and only when
        /// DAX is among the connection's usable query types. A null or empty statement means
        /// nothing to run. Session-statement refusals are logged and swallowed; any other failure
        /// is logged and rethrown, so the connection open fails instead of continuing silently.
        /// </summary>
        protected void OnConnectionOpenedTabular(Connection Conn, bool newServerSession)
        {
            
            // in any of these cases we can't use it, so don't even try
            if (!newServerSession || (GetUsableQueryTypes(Conn) & QueryTypes.Dax) == 0) return;

            // run the startup MDX if one exists
            var startupMdx = GetStartupMdx(Conn);
            // GetStartupMdx returns null when the default measure is not a placeholder or no real
            // measure exists, so this is the common exit.
            if (startupMdx.IsNullOrEmpty()) return;
            
            try
            {
                // The statement text is logged at information level before running, and the timer
                // below wraps only the execution.
                _logger.Information("Running non-query {Query}", startupMdx);
                using (_logger.DebugTimer("Running non-query"))
                {
                    ExecuteNonQuery(Conn, startupMdx);
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged as a warning first, including the ones that are
                // swallowed below.
                _logger.Warning(ex, "Checking error in OnConnectionOpenedTabular");

                // In case the DataLake doesn't support session statements
                // If it's an exception that should be ignored, then do that.
                // Otherwise, throw here because the error is laregly ignored later on (EXCEL-2302 and EXCEL-4326)
                if (TryGetExceptionErrorCode(Conn, ex, out var errorCode)
                    && IsSessionStatementErrorCode(errorCode))
                    return;

                // Anything that is not a session-statement refusal reaches this point, and the
                // original exception propagates unchanged through the bare throw.
                _logger.Error(ex, "Throwing error {errorCode} in OnConnectionOpenedTabular");
                throw;
            }
        }

        /// <summary>
        /// Produces an ALTER CUBE statement that sets the measures hierarchy's default member to
        /// the first real measure, but only when the current default is one of the known
        /// placeholder measures. The result is cached per user under the "startup_mdx" key. A null
        /// result is cached too, so a model that needs nothing is not queried again.
        /// </summary>
        private string GetStartupMdx(Connection Conn)
        {
            // Key inside the per-user cube-property dictionary. The same dictionary may hold other
            // cube properties, which is why an existing dictionary is reused below rather than
            // replaced.
            const string propname = "startup_mdx";
            // The cube name is the cache key here and is also inserted verbatim into the generated
            // statement.
            var cube = Conn.Cube.Value;
            // Stays null unless a replacement default measure is found; null is what gets cached
            // for "nothing to run".
            string val = null;

            // get it from cache
            if (!_UserCache.TryGetValues(Conn, PerUserCubePropsSchema, cube, Private_Policy, out var dic) || !dic.TryGetValue(propname, out val))
            {
                // default measure
                // see table schema for hierarchies in http://msdn.microsoft.com/en-us/library/ms126228.aspx
                object[] restrictions = { Conn.Database.Value, null, Conn.Cube.Value };
                // Restrictions are adjusted for the connection before the hierarchy rowset is
                // requested; the array is database, schema (null) and cube.
                FixRestrictions(Conn, restrictions);
                // Only the hierarchy whose dimension type maps to Measures is used; if none
                // exists, measHier is null and no statement is built.
                var hierarchies = RetrieveOlapRowset(Conn, Schemas.Hierarchies, restrictions);
                // Find returns the first matching row, so with several measures-typed rows only
                // the first one counts.
                var measHier = hierarchies.Find(hier => DimensionTypeFromProvider(hier["DIMENSION_TYPE"])== ReportDefinition.DimensionTypes.Measures);
                // Placeholder measure names. The default member is compared against each one after
                // it is formatted with the measures hierarchy's unique name.
                var possibleDummyMeasures = new string[] { "__No measures defined", "__XL_Count of Models", "__Count of Models", "__Default measure" };
                // The comparison ignores case and is culture-invariant. If the default member is
                // any real measure, nothing changes and val stays null.
                if (measHier != null && possibleDummyMeasures.Any(dm => measHier["DEFAULT_MEMBER"].Equals(FixMemberName(dm, measHier["HIERARCHY_UNIQUE_NAME"]), StringComparison.InvariantCultureIgnoreCase)))
                {
                    // get measures
                    var measures = GetMeasures(Conn);
                    // With no measures at all the placeholder stays the default and null is
                    // cached.
                    if (measures.Count > 0)
                    {
                        // Picks the first measure whose name is not a placeholder. This check is
                        // case-sensitive, unlike the default-member check above.
                        var measMem = measures.FirstOrDefault(m => !possibleDummyMeasures.Contains(m["MEASURE_NAME"]));
                        // Every measure may itself be a placeholder, in which case no statement is
                        // produced.
                        if (measMem != null)
                        {
                            // For example, cube "Model", hierarchy "[Measures]" and unique name
                            // "[Measures].[Sales]" give "ALTER CUBE [Model] UPDATE DIMENSION
                            // [Measures], DEFAULT_MEMBER = [Measures].[Sales]".
                            var newDefMeasure = measMem["MEASURE_UNIQUE_NAME"];

                            // set MDX if we have a new default
                            val = @"ALTER CUBE [" + Conn.Cube.Value + @"] UPDATE DIMENSION " + measHier["HIERARCHY_UNIQUE_NAME"] + @", DEFAULT_MEMBER = " + newDefMeasure;
                        }
                    }
                }

                // dic is null only when the cache had no dictionary for this cube. If the
                // dictionary existed but lacked the key, it is reused so its other cached
                // properties are kept.
                if (dic == null)
                {
                    // A new dictionary is handed to the cache before the key is set; the
                    // assignment below writes into that same instance.
                    dic = CreateMetadataDictionary();
                    TryCacheOlapRow(Conn, PerUserCubePropsSchema, cube, Private_Policy, dic);
                }
                // Stores the result even when it is null, so the next call finds the key and skips
                // the rowset queries.
                dic[propname] = val;
            }

            // Null means no startup statement is needed.
            return val;
        }

        #endregion

        #region Get Tables

        /// <summary>
        /// Wraps the table name in single quotes, e.g. "Sales" becomes "'Sales'". Embedded quotes
        /// are passed through as they are.
        /// </summary>
        protected internal static string GetTableQueryName(string tblname)
        {
            // query names for tabular tables are just the quoted name
            return "'" + tblname + "'";
        }

        /// <summary>
        /// Wraps the column name in square brackets, e.g. "Amount" becomes "[Amount]".
        /// </summary>
        protected internal static string GetColumnQueryName(string colname)
        {
            // query names for tabular tables are just the quoted name
            return "[" + colname + "]";
        }

        /// <summary>
        /// Joins the quoted table and the bracketed column, e.g. ("Sales", "Amount") gives
        /// "'Sales'[Amount]". The type argument does not change the result here.
        /// </summary>
        protected internal static string GetColumnQueryName(string tblname, string colname, TableColumnTypes type)
        {
            return GetTableQueryName(tblname) + GetColumnQueryName(colname);
        }

        /// <summary>
        /// Get a list of tables from the Model metadata
        /// </summary>
        /// <returns>List of dictionaries with keys "XL3_TABLE_NAME", "XL3_TABLE_CAPTION" and sometimes "LOOKUPVAL" (for lookup table) and "OBJ" (if it's an object not table like a view, dynamic source, etc.)</returns>
        public List<Dictionary<string, string>> GetTables(Connection Conn, bool includeHidden = false)
        {
            // Cache policy is looked up per schema, so tables and columns can expire
            // independently.
            var policy = GetCachePolicy(Conn, Schemas.Tables);

            // get from cache if we have it
            if (!_UserCache.TryGetValues(Conn, Schemas.Tables, policy, out List<Dictionary<string, string>> tables))
            {
                // On a miss, the full list, hidden tables included, is rebuilt from CSDL and
                // cached, so both kinds of call below share one cached list.
                tables = RetrieveTables(Conn);

                // cache policies
                TryCacheOlapRowset(Conn, Schemas.Tables, "XL3_TABLE_NAME", tables);
            }

            // Hidden tables are filtered out after the cache lookup, so the cached list always
            // keeps them; each call returns a new list.
            return tables.Where(tbl => includeHidden || !SchemaStringToBool(tbl["XL3_TABLE_HIDDEN"])).ToList();
        }


        /// <summary>
        /// Turns the CSDL into one row per table, in document order. Table attributes (hidden flag,
        /// query name, caption, entity type) are read from the EntityContainer's EntitySets, and
        /// the key column and contents come from the EntityType itself. A table is emitted only
        /// when its EntitySet was seen earlier in the document.
        /// </summary>
        protected virtual List<Dictionary<string, string>> RetrieveTables(Connection Conn)
        {

            // Rows are added in the order EntityType elements appear in the CSDL.
            var ret = new List<Dictionary<string, string>>();
            // Maps table name to (hidden, third out value, fourth out value, entity type) as
            // ExtractTableMetadata returns them. The third value is used as the query name and the
            // fourth as the caption.
            var entityTable = new Dictionary<string, Tuple<bool, string, string, string>>(); // true if hidden
            // Parsing depends on the EntityContainer coming before the EntityType elements; an
            // EntityType met first has no entry and is skipped.
            var csdl = GetCsdlMetadata(Conn);

            // Counts emitted tables only, so XL3_TABLE_INDEX runs 0, 1, 2… without gaps even when
            // an EntityType is skipped.
            int cnt = 0;
            // Only the direct children of the document element are examined.
            foreach (XmlElement ent in csdl.DocumentElement.ChildNodes)
            {
                // Gathers every EntitySet of the container before the EntityType loop can look
                // tables up.
                if (ent.Name == "EntityContainer")
                {
                    // table names are in the EntitySet for some weird reason, need that to get hidden anyway
                    foreach (XmlElement es in ent.ChildNodes)
                    {
                        // Any other container child (such as association sets) is ignored.
                        if (es.Name == "EntitySet")
                        {
                            // Dictionary.Add throws if two EntitySets share a table name.
                            ExtractTableMetadata(es, out var tableName, out var hidden, out var captionUd, out var queryNameUd, out var entityType);
                            entityTable.Add(tableName, Tuple.Create(hidden, captionUd, queryNameUd, entityType));
                        }
                    }
                }
                else if (ent.Name == "EntityType")
                {
                    // find the table name from the set
                    var tableName = ent.Attributes["Name"].Value;

                    // get key column, might not come first
                    string keycol = null;
                    // Stays null when the EntityType has no bi:EntityType child or that child has
                    // no Contents attribute.
                    string tableContent = null;
                    // The Key element may come before or after bi:EntityType, so both are checked
                    // on every child.
                    foreach (XmlElement keyOrTableProp in ent.ChildNodes)
                    {
                        // Only the first PropertyRef in the Key is used, so a composite key
                        // contributes just its first column.
                        if (keyOrTableProp.Name == "Key")
                        {
                            // Non-PropertyRef children of Key are skipped until the first
                            // PropertyRef.
                            foreach (XmlElement prop in keyOrTableProp.ChildNodes)
                            {
                                // The first PropertyRef ends the scan whether or not it has a
                                // name.
                                if (prop.Name == "PropertyRef")
                                {
                                    // A PropertyRef with no Name attribute leaves keycol null.
                                    if (prop.Attributes["Name"] == null)
                                    {
                                        // for some reason if there is no key it has one empty PropertyRef element
                                        break;
                                    }

                                    // GetAttribute returns the Name value as text.
                                    keycol = prop.GetAttribute("Name");
                                    // Stops after the first named key column.
                                    break;
                                }
                            }
                        }
                        else if (keyOrTableProp.Name == "bi:EntityType")
                        {
                            // The null-conditional keeps tableContent null when Contents is absent
                            // rather than throwing.
                            tableContent = keyOrTableProp.Attributes["Contents"]?.Value;
                        }
                    }

                    // extract return for this entity (table)
                    if (entityTable.TryGetValue(tableName, out var entityTableVal))
                    {
                        // One metadata dictionary per emitted table; its keys are the XL3_TABLE_*
                        // names below.
                        var dic = CreateMetadataDictionary();

                        // Query name falls back to the table name when the third EntitySet value
                        // is empty, e.g. a table "Sales" with none gets "'Sales'" below.
                        var qne = string.IsNullOrEmpty(entityTableVal?.Item2) ? tableName : entityTableVal.Item2;
                        // Caption falls back to the table name in the same way.
                        var caption = string.IsNullOrEmpty(entityTableVal?.Item3) ? tableName : entityTableVal.Item3;

                        // The raw table name is the identifier GetTable and the other lookups
                        // match on.
                        dic["XL3_TABLE_NAME"] = tableName;
                        // Uses the caption derived above.
                        dic["XL3_TABLE_CAPTION"] = caption;
                        // Quoted form used in queries, built from the query name rather than the
                        // raw table name.
                        dic["XL3_TABLE_QUERY_NAME"] = GetTableQueryName(qne);
                        // Unquoted query name, kept beside the quoted one.
                        dic["XL3_TABLE_QUERY_NAME_UD"] = qne;
                        // Position among emitted tables, as text.
                        dic["XL3_TABLE_INDEX"] = cnt.ToString();
                        // The hidden flag is stored as a schema string; GetTables turns it back
                        // into a bool with SchemaStringToBool.
                        dic["XL3_TABLE_HIDDEN"] = BoolToSchemaString(entityTableVal.Item1);
                        // Null when the table has no usable key column.
                        dic["XL3_KEY_COLUMN"] = keycol;
                        // Null unless bi:EntityType supplied a Contents attribute.
                        dic["XL3_TABLE_CONTENTS"] = tableContent;
                        // Fourth value from the EntitySet, stored without change.
                        dic["XL3_ENTITY_TYPE"] = entityTableVal.Item4;

                        // Rows are emitted in EntityType order, not EntitySet order.
                        ret.Add(dic);
                        // Increments only for emitted rows, which keeps the index gap-free.
                        cnt++;
                    }
                }
            }
            // Empty when the CSDL declares no matching EntityType/EntitySet pairs.
            return ret;
        }

        /// <summary>
        /// Looks a table up by its exact raw name, case-sensitive, among all tables including
        /// hidden ones. Throws MetadataException when none matches.
        /// </summary>
        public Dictionary<string, string> GetTable(Connection Conn, string Table)
        {
            // get from cache if we have it
            var tables = GetTables(Conn, true);

            // FirstOrDefault returns the first match, so duplicate names resolve to the earliest
            // table in document order.
            var rowret = tables.FirstOrDefault(d => d["XL3_TABLE_NAME"] == Table);
            // A missing table is an error here, not a null result.
            if (rowret == null)
            {
                // The message includes the requested name.
                throw new MetadataException("Could not find table " + Table);
            }
            // Returns the cached dictionary itself, not a copy.
            return rowret;
        }

        /// <summary>
        /// Returns one property of a table row. An unknown table throws MetadataException from
        /// GetTable, and an absent key makes the dictionary indexer throw.
        /// </summary>
        public string GetTableProp(Connection Conn, string Table, string Prop)
        {
            // Goes through the cache via GetTables on every call.
            var tab = GetTable(Conn, Table);
            // Values may be null for optional properties such as XL3_KEY_COLUMN.
            return tab[Prop];
        }

        #endregion

        #region Get Columns

        /// <summary>
        /// Get all columns from all tables
        /// </summary>
        /// <returns>List of dictionaries with keys "XL3_TABLE_NAME", "XL3_TABLE_CAPTION" and sometimes "LOOKUPVAL" (for lookup table) and "OBJ" (if it's an object not table like a view, dynamic source, etc.)</returns>
        protected List<Dictionary<string, string>> GetColumns(Connection Conn)
        {
            // Columns use their own cache policy, separate from tables.
            var policy = GetCachePolicy(Conn, Schemas.Columns);

            // get from cache if we have it
            if (!_UserCache.TryGetValues(Conn, Schemas.Columns, policy, out List<Dictionary<string, string>> tables))
            {
                // On a miss all columns of all tables are rebuilt from CSDL in one pass.
                tables = RetrieveColumns(Conn);

                // cache policies
                TryCacheOlapRowset(Conn, Schemas.Columns, ColumnCacheKeyProperty, tables);
            }

            // Unlike GetTables, no hidden filter is applied here; callers receive every column.
            return tables;
        }

        /// <summary>
        /// Searches the columns of non-hidden tables for ones whose name, caption, query name or
        /// table-and-column query name equals colName, ignoring case under the current culture. The
        /// outcome comes from TryGetOnly over those matches. A column that matches on several
        /// properties still appears once, because Any is used.
        /// </summary>
        public bool TryGetOnlyColumnCalled(Connection conn, string colName, out Dictionary<string, string> colMeta)
        {
            // Tables are listed without hidden ones, while GetTableColumns is asked with true for
            // each table.
            return GetTables(conn, false)
                .SelectMany(tbl => GetTableColumns(conn, tbl["XL3_TABLE_NAME"], true))
                .Where(col => TableColumnPropertiesToMatchByName.Any(prop => string.Equals(col[prop], colName, StringComparison.CurrentCultureIgnoreCase)))
                .TryGetOnly(out colMeta);
        }

        
        /// <summary>
        /// Same matching as TryGetOnlyColumnCalled, applied to each non-hidden table's measures
        /// rather than its columns.
        /// </summary>
        public bool TryGetOnlyTableMeasureCalled(Connection conn, string colName, out Dictionary<string, string> colMeta)
        {
            // Reuses the column property names, so measure rows are expected to carry the same
            // XL3_COLUMN_* keys.
            return GetTables(conn, false)
                .SelectMany(tbl => GetTableMeasures(conn, tbl["XL3_TABLE_NAME"], true))
                .Where(col => TableColumnPropertiesToMatchByName.Any(prop => string.Equals(col[prop], colName, StringComparison.CurrentCultureIgnoreCase)))
                .TryGetOnly(out colMeta);
        }

        /// <summary>
        /// Generally when user refers to a column by name, it can be any of these column properties.
        /// </summary>
        protected virtual IEnumerable<string> TableColumnPropertiesToMatchByName 
        {
            // An iterator, so the sequence is rebuilt on each enumeration. Overrides can add or
            // remove properties used in name matching.
            get 
            {
                // Raw column name.
                yield return "XL3_COLUMN_NAME";
                // Caption, which falls back to the name when the model defines none.
                yield return "XL3_COLUMN_CAPTION";
                // Bracketed form, e.g. "[Amount]".
                yield return "XL3_COLUMN_QUERY_NAME";
                // Table-qualified form, e.g. "'Sales'[Amount]".
                yield return "XL3_TABLE_AND_COLUMN_QUERY_NAME";
            }
        }

        /// <summary>
        /// The property whose value is the cache key for column rows. The qualified name is used
        /// because bare column names can repeat across tables.
        /// </summary>
        protected virtual string ColumnCacheKeyProperty { get => "XL3_TABLE_AND_COLUMN_QUERY_NAME"; }

        /// <summary>
        /// Builds one row per CSDL Property of every table through ReadTablesAndProperties. Names,
        /// captions and query names fall back to the raw column name. Display folders come from the
        /// per-table map the walker supplies.
        /// </summary>
        protected virtual List<Dictionary<string, string>> RetrieveColumns(Connection Conn)
        {
            // Receives rows in table order and, within a table, in Property order.
            var columns = new List<Dictionary<string, string>>();
            // Per-table column position; it is reset inside the callback.
            int idx = 0;

            // Detects the table boundary in the callback. This relies on ReadTablesAndProperties
            // delivering each table's columns consecutively, which it does per EntityType.
            string lastTableName = null;
            // The callback runs once per Property element.
            ReadTablesAndProperties(Conn, (tablename, tblqueryName, columnInfo, columnNode) =>
            {
                // For example columns A and B of T1 followed by C of T2 get indices 0, 1 and 0.
                if (tablename != lastTableName)
                {
                    // Starts numbering again for the new table.
                    idx = 0;
                    // Remembers the current table for the next callback.
                    lastTableName = tablename;
                }

                // All column attributes come from this one extraction. Usage decides the column
                // kind and is stored below as an integer.
                ExtractColumnMetadata(columnNode, out var encColName, out var encQueryName, out var encCaption, out var hidden, out var usage, out var formatstr, out var orderby, out var summary, out var longDesc, out var dataCategory, out var aggregateOption, out var formatStrMeasure);
           
                // get column from XML to get the old display folder name.
                columnInfo.TryGetValue(encColName, out var displayFolder);

                // One dictionary per column, keyed by the XL3_* names below.
                var dic = CreateMetadataDictionary();

                // Caption defaults to the raw name when the model has none.
                var colCaption = string.IsNullOrEmpty(encCaption) ? encColName : encCaption;
                // Query name defaults to the raw name as well, so "Amount" without one becomes
                // "[Amount]".
                var colQueryName = string.IsNullOrEmpty(encQueryName) ? encColName : encQueryName;
                // Raw column name, used for matching.
                dic["XL3_COLUMN_NAME"] = encColName;
                // Caption derived above.
                dic["XL3_COLUMN_CAPTION"] = colCaption;
                // Data type is copied verbatim from the Property's Type attribute.
                dic["XL3_COLUMN_DATATYPE"] = columnNode.Attributes["Type"].Value;
                // Raw table name, not the quoted query form.
                dic["XL3_TABLE_NAME"] = tablename;
                // Bracketed column query name.
                dic["XL3_COLUMN_QUERY_NAME"] = GetColumnQueryName(colQueryName);
                // Unbracketed column query name.
                dic["XL3_COLUMN_QUERY_NAME_UD"] = colQueryName;
                // Built from the table's query name supplied by the walker, so it uses that name
                // rather than the raw table name.
                dic["XL3_TABLE_AND_COLUMN_QUERY_NAME"] = GetColumnQueryName(tblqueryName, colQueryName, usage);
                // Format string as extracted; may be null.
                dic["XL3_FORMAT_STRING"] = formatstr;
                // Sort-by column as extracted; may be null.
                dic["XL3_ORDER_BY_COLUMN"] = orderby;
                // Post-increment: this column gets the current value and the next one gets one
                // more.
                dic["XL3_COLUMN_INDEX"] = (idx++).ToString();
                // Hidden flag in schema-string form, matching XL3_TABLE_HIDDEN.
                dic["XL3_COLUMN_HIDDEN"] = BoolToSchemaString(hidden);
                // Usage is stored as the enum's integer value.
                dic["XL3_COLUMN_USAGE"] = ((int)usage).ToString();
                // Summary text as extracted.
                dic["XL3_COLUMN_SUMMARY"] = summary;
                // Long description as extracted.
                dic["XL3_COLUMN_LONGDESC"] = longDesc;
                // Data category as extracted.
                dic["XL3_COLUMN_DATACATEGORY"] = dataCategory;
                // Null when the column is in no display folder, because TryGetValue leaves it
                // null.
                dic["XL3_COLUMN_DISPLAYFOLDER"] = displayFolder;
                // Stays null when no aggregate option is set.
                dic["XL3_COLUMN_DEF_AGG_FUNC"] = aggregateOption?.ToString();
                // Measure format string as extracted.
                dic["XL3_FORMAT_STRING_MEASURE"] = formatStrMeasure;

                // Column rows accumulate in delivery order.
                columns.Add(dic);
            });

            // Empty if the model has no Property elements.
            return columns;
        }
        #endregion

        #region Get KPIs
        /// <summary>
        /// Lists KPI components per table. Each column whose usage is Kpi yields a Value row for
        /// itself, plus one row each for any Goal, Status and Trend parts under its bi:Kpi element.
        /// Rows are cached under TableKpiPartsGuid, keyed by table/column/part, using the Kpis
        /// schema's cache policy.
        /// </summary>
        protected List<Dictionary<string, string>> GetKpiParts(Connection Conn)
        {
            // The policy comes from Schemas.Kpis, while the cache entry is stored under
            // TableKpiPartsGuid.
            var policy = GetCachePolicy(Conn, Schemas.Kpis);

            // On a hit the cached list is returned and no XML is read.
            if (!_UserCache.TryGetValues(Conn, TableKpiPartsGuid, policy, out List<Dictionary<string, string>> kpiparts))
            {
                // Filled by the callback below in column order.
                kpiparts = new List<Dictionary<string, string>>();
                // Walks every column, but only KPI columns add rows.
                ReadTablesAndProperties(Conn, (tablename, tblqueryName, columnInfo, columnNode) =>
                {
                    // extract column name and caption...
                    ExtractColumnMetadata(columnNode, out var encColName, out var encQueryName, out var encCaption, out var hidden, out var usage, out var formatstr, out var orderby, out var summary, out var longDesc, out var dataCategory, out var aggregateOption, out var formatStrMeasure);

                    // Null when the column is in no display folder.
                    columnInfo.TryGetValue(encColName, out var displayFolder);

                    // KPI?
                    if (usage == TableColumnTypes.Kpi)
                    {
                        // Built from the column's own document so the bi: prefix resolves in the
                        // XPath queries below.
                        var nsm = CreateCsdlNamespaceManager(columnNode.OwnerDocument);

                        // ...then it's a KPI base column
                        var kpi = (XmlElement) columnNode.SelectSingleNode("bi:Measure/bi:Kpi", nsm);
                        // StatusGraphic is copied onto the Value row and onto each part row.
                        var statusImg = kpi.Attributes["StatusGraphic"].Value;

                        // Original Column Name that the KPI is based on
                        var dic = CreateMetadataDictionary();
                        // Raw table name.
                        dic["XL3_TABLEKPI_TABLENAME"] = tablename;
                        // The Value row's column is the KPI column itself.
                        dic["XL3_TABLEKPI_COLUMNNAME"] = encColName;
                        // Raw extracted caption, with no fallback to the column name and no
                        // suffix.
                        dic["XL3_TABLEKPI_CAPTION"] = encCaption;
                        // Every part row points back to this base column through this key.
                        dic["XL3_TABLEKPI_ORIGMEASCOLUMNNAME"] = encColName;
                        // Status graphic shared by all parts of this KPI.
                        dic["XL3_TABLEKPI_STATUSIMG"] = statusImg;
                        // Part number of the Value part, as the enum's integer.
                        dic["XL3_TABLEKPI_PART"] = ((int)ReportDefinition.KpiParts.Value).ToString();
                        // Uses the raw table name, e.g. "'Sales'[Margin]".
                        dic["XL3_TABLEKPI_TABLEANDCOLUMN_QUERY_NAME"] = GetColumnQueryName(tablename, encColName, TableColumnTypes.Kpi);
                        // Cache key for the row: the qualified name with the part number appended,
                        // so each part of one KPI gets a distinct key.
                        dic["XL3_TABLEKPI_TABLECOLUMNANDPART"] = GetColumnQueryName(tablename, encColName, TableColumnTypes.Kpi) + ((int) ReportDefinition.KpiParts.Value).ToString();
                        // Summary text only on the Value row.
                        dic["XL3_TABLEKPI_SUMMARY"] = summary;
                        // Long description only on the Value row.
                        dic["XL3_TABLEKPI_LONGDESC"] = longDesc;
                        // Display folder only on the Value row.
                        dic["XL3_TABLEKPI_DISPLAYFOLDER"] = displayFolder;

                        // The Value row always comes before its parts.
                        kpiparts.Add(dic);

                        // get the other KPI parts, Goal, Trend and Status
                        foreach (XmlElement part in kpi.ChildNodes)
                        {
                            // Other children of bi:Kpi are ignored.
                            if (part.Name == "bi:KpiGoal" || part.Name == "bi:KpiStatus" || part.Name == "bi:KpiTrend")
                            {
                                // The part's own column comes from its bi:PropertyRef Name; it is
                                // the column queried for that part.
                                var compEncColName = ((XmlElement)part.SelectSingleNode("bi:PropertyRef", nsm)).Attributes["Name"].Value;
                                // Chosen by element name below.
                                ReportDefinition.KpiParts partType;
                                // Maps the element name to the part enum.
                                switch (part.Name)
                                {
                                    // Goal part.
                                    case "bi:KpiGoal":
                                        partType = ReportDefinition.KpiParts.Goal;
                                        break;
                                    // Status part.
                                    case "bi:KpiStatus":
                                        partType = ReportDefinition.KpiParts.Status;
                                        break;
                                    // Trend part.
                                    case "bi:KpiTrend":
                                        partType = ReportDefinition.KpiParts.Trend;
                                        break;
                                    // Only the three names admitted by the check above reach this
                                    // switch.
                                    default:
                                        throw new ArgumentException("Invalid bi:KpiPart");
                                }
                                
                                // A new dictionary for the part; the Value row added above is kept
                                // in the list.
                                dic = CreateMetadataDictionary();
                                // Same table as the base column.
                                dic["XL3_TABLEKPI_TABLENAME"] = tablename;
                                // The part's own column name.
                                dic["XL3_TABLEKPI_COLUMNNAME"] = compEncColName;
                                // e.g. caption "Margin" and part Goal give "Margin " followed by
                                // the localized Goal suffix.
                                dic["XL3_TABLEKPI_CAPTION"] = encCaption + " " + GetKpiSuffix(partType);
                                // Links the part to its base KPI column.
                                dic["XL3_TABLEKPI_ORIGMEASCOLUMNNAME"] = encColName;
                                // Same status graphic as the Value row.
                                dic["XL3_TABLEKPI_STATUSIMG"] = statusImg;
                                // The part's enum integer.
                                dic["XL3_TABLEKPI_PART"] = ((int) partType).ToString();
                                // Qualified name of the part's column.
                                dic["XL3_TABLEKPI_TABLEANDCOLUMN_QUERY_NAME"] = GetColumnQueryName(tablename, compEncColName, TableColumnTypes.Kpi);
                                // Qualified part column plus part number, used as the cache key.
                                dic["XL3_TABLEKPI_TABLECOLUMNANDPART"] = GetColumnQueryName(tablename, compEncColName, TableColumnTypes.Kpi) + ((int)partType).ToString();

                                // Part rows follow their Value row in bi:Kpi child order.
                                kpiparts.Add(dic);
                            }
                        }     
                    }
                });

                // Caching happens after the whole walk, so a failure part-way through leaves
                // nothing cached.
                TryCacheOlapRowset(Conn, TableKpiPartsGuid, "XL3_TABLEKPI_TABLECOLUMNANDPART", kpiparts);
            }

            // Empty if the model has no KPI columns.
            return kpiparts;
        }

        /// <summary>
        /// Reads all tables and their properties and applies an action for each.
        /// </summary>
        /// <param name="onProperty">Action applied to the tablename, query name, display folders, column node</param>
        protected void ReadTablesAndProperties(Connection Conn, Action<string, string, Dictionary<string, string>, XmlElement> onProperty)
        {
            // Parses the metadata document for the connection.
            var csdl = GetCsdlMetadata(Conn);
            // Needed to resolve bi: names in the XPath queries of GetDisplayFolders.
            var nsm = CreateCsdlNamespaceManager(csdl);

            // Maps each raw table name to its query name, with fallback to the raw name, filled
            // from the container.
            Dictionary<string, string> tables = new Dictionary<string, string>();

            // Direct children only, in document order.
            foreach (XmlElement ent in csdl.DocumentElement.ChildNodes)
            {
                // Collects query names before any EntityType is handled.
                if (ent.Name == "EntityContainer")
                {
                    // get entity set names from container
                    foreach (XmlElement es in ent.ChildNodes)
                    {
                        // Other container children are skipped.
                        if (es.Name != "EntitySet") continue;
                        // Only the third out value, used as the query name, and the table name are
                        // kept here.
                        ExtractTableMetadata(es, out var encTableName, out var hidden, out var qneUd, out var captionUd, out var entityType);
                        // e.g. "Sales" with no query name maps to "Sales".
                        qneUd = string.IsNullOrEmpty(qneUd) ? encTableName : qneUd;
                        // Dictionary.Add throws on a repeated table name.
                        tables.Add(encTableName, qneUd);
                    }
                }
                else if (ent.Name == "EntityType")
                {
                    // Raw table name of this entity.
                    var encTableName = ent.Attributes["Name"].Value;
                    // The indexer throws if this EntityType had no EntitySet earlier in the
                    // document.
                    string encQnTableName = tables[encTableName];

                    // find each property
                    var displayFolders = GetDisplayFolders(csdl, nsm, ent, "PropertyRef");
                    // ...and KPIs that base real columns
                    foreach (XmlElement entityTypeChild in ent.ChildNodes)
                    {
                        // Only Property children become callbacks; Key, navigation and bi:
                        // elements are skipped.
                        if (entityTypeChild.Name != "Property") continue;
                        // Called once per Property, with the folder map shared by all columns of
                        // the table.
                        onProperty(encTableName, encQnTableName, displayFolders, entityTypeChild);
                    }
                }
            }
        }


        /// <summary>
        /// Read display folders for the tabular model and return.
        /// </summary>
        /// <param name="doc">Metadata document</param>
        /// <param name="nsm">Namespace manager for bi: and XSL NameSpaces used to query metadata.</param>
        /// <param name="tableNode">Table node to query display folders below</param>
        /// <param name="propName">Name of node within display folder comprising list of properties, i.e. could be PropertyRef, HierarchyRef, etc.</param>
        /// <returns></returns>
        private static Dictionary<string, string> GetDisplayFolders(XmlDocument doc, XmlNamespaceManager nsm, XmlElement tableNode, string propName)
        {
            // Maps the Name of each referenced item to its folder path.
            var displayFolders = new Dictionary<string, string>();
            // Folders live under the table's bi:EntityType child; without it the map is empty.
            XmlNode ent = tableNode.SelectSingleNode("bi:EntityType", nsm);
            if (ent != null)
            {
                // The descendant search reaches folders at any depth; propName picks PropertyRef
                // for columns or HierarchyRef for hierarchies.
                foreach (XmlElement colRefNode in ent.SelectNodes(".//bi:DisplayFolder/bi:" + propName, nsm))
                {
                    // Raw name of the referenced column or hierarchy.
                    string encColName = colRefNode.Attributes["Name"].Value;

                    // build up the complete folder path from the XML doc (we don't store it since we know we can always get it just by asking the name of the column)
                    string folderPath = null;
                    // Climbs while the parent is still a display folder, prepending each level.
                    // For example a ref inside "Regional", which sits inside "Sales", gives
                    // "Sales\Regional".
                    for (XmlNode folder = colRefNode.ParentNode; folder.Name == "bi:DisplayFolder"; folder = folder.ParentNode)
                    {
                        // Folder name, used when no caption is given.
                        string encFolderName = folder.Attributes["Name"].Value;
                        // Caption wins over the folder name.
                        string folderCaption = folder.Attributes["Caption"]?.Value ?? encFolderName;
                        // The first folder found is the innermost, so outer folders are prepended
                        // with a backslash.
                        folderPath = (folderPath == null) ? folderCaption : folderCaption + @"\" + folderPath;
                    }

                    // The indexer overwrites, so an item referenced from several folders keeps the
                    // path of the last one in document order.
                    displayFolders[encColName] = folderPath;

                }
            }
            // Items outside all folders are absent, and callers get null from TryGetValue.
            return displayFolders;
        }

        /// <summary>
        /// Returns the localized suffix for a KPI part and throws ArgumentOutOfRangeException for
        /// any other enum value.
        /// </summary>
        protected string GetKpiSuffix(ReportDefinition.KpiParts part)
        {
            // Each case reads a text resource by a fixed key.
            switch (part)
            {
                case ReportDefinition.KpiParts.Value:
                    return Resources.TextResources.GetString("KpiPartValue");
                case ReportDefinition.KpiParts.Goal:
                    return Resources.TextResources.GetString("KpiPartGoal");
                case ReportDefinition.KpiParts.Status:
                    return Resources.TextResources.GetString("KpiPartStatus");
                case ReportDefinition.KpiParts.Trend:
                    return Resources.TextResources.GetString("KpiPartTrend");
                default:
                    throw new ArgumentOutOfRangeException(nameof(part));
            }
        }
        #endregion

        #region Get Table Hierarchies

        /// <summary>
        /// Returns table hierarchies. On a cache miss it computes and caches both hierarchies and
        /// levels, so the levels getter's next call can be served from the cache too.
        /// </summary>
        public List<Dictionary<string, string>> GetTableHierarchies(Connection Conn)
        {
            // Policy for hierarchies, looked up separately from levels.
            var policy = GetCachePolicy(Conn, TableHierarchiesGuid);
            // Cache key and policy both use TableHierarchiesGuid.
            if (!_UserCache.TryGetValues(Conn, TableHierarchiesGuid, policy, out List<Dictionary<string, string>> hiers))
            {
                // The levels list is discarded here; it is already cached inside the call.
                GetTableHierarchiesAndLevels(Conn, out hiers, out _);
            }
            // Empty when the model has no hierarchies.
            return hiers;
        }

        /// <summary>
        /// Counterpart of GetTableHierarchies for levels; a miss rebuilds and caches both lists.
        /// </summary>
        public List<Dictionary<string, string>> GetTableHierarchyLevels(Connection Conn)
        { 
            // Levels use their own cache policy.
            var policy = GetCachePolicy(Conn, TableHierarchyLevelsGuid);
            // A miss can happen even after hierarchies were cached, for example when the two
            // policies differ.
            if (!_UserCache.TryGetValues(Conn, TableHierarchyLevelsGuid, policy, out List<Dictionary<string, string>> levels))
            {
                // Hierarchies are discarded here but still cached by the call.
                GetTableHierarchiesAndLevels(Conn, out _, out levels);
            }
            return levels;
        }

        /// <summary>
        /// Retrieves both lists, post-processes each for its schema, and only then caches them, so
        /// cached rows are the post-processed ones.
        /// </summary>
        protected void GetTableHierarchiesAndLevels(Connection Conn, out List<Dictionary<string, string>> hiers, out List<Dictionary<string, string>> levels)
        {
            // Virtual, so derived accessors can supply the raw lists.
            RetrieveTableHierarchiesAndLevels(Conn, out hiers, out levels);
            // Post-processing for hierarchy rows, using the hierarchy schema key.
            FixMetadata(Conn, TableHierarchiesGuid, hiers);
            // Post-processing for level rows, using the level schema key.
            FixMetadata(Conn, TableHierarchyLevelsGuid, levels);
            // Hierarchy rows are keyed by table-and-hierarchy name.
            TryCacheOlapRowset(Conn, TableHierarchiesGuid, "XL3_TABLEHIER_TABLEANDHIERNAME", hiers);
            // Level rows are keyed by table, hierarchy and level name.
            TryCacheOlapRowset(Conn, TableHierarchyLevelsGuid, "XL3_TABLEHIERLVL_TABLEHIERANDLEVELNAME", levels);
        }

        /// <summary>
        /// Reads each table's bi:Hierarchy elements and their bi:Level children from CSDL.
        /// Hierarchies are numbered per table and levels per hierarchy, and each level row carries
        /// the qualified query name of the column it uses.
        /// </summary>
        protected virtual void RetrieveTableHierarchiesAndLevels(Connection Conn, out List<Dictionary<string, string>> hiers, out List<Dictionary<string, string>> levels)
        {
            // Both lists start empty and are filled in document order.
            hiers = new List<Dictionary<string, string>>();
            levels = new List<Dictionary<string, string>>();
            // Parses the metadata document.
            var csdl = GetCsdlMetadata(Conn);
            // Resolves the bi: prefix in the XPath queries below.
            var nsm = CreateCsdlNamespaceManager(csdl);
            
            // Unlike the table walkers, only EntityType elements matter here; the container is not
            // read.
            foreach (XmlElement ent in csdl.DocumentElement.ChildNodes)
            {
                // Tables without bi:EntityType produce no hierarchies.
                if (ent.Name == "EntityType")
                {
                    // Raw table name.
                    var encTableName = ent.Attributes["Name"].Value;
                    // Hierarchy folders are keyed by HierarchyRef, separate from column folders.
                    var displayFolders = GetDisplayFolders(csdl, nsm, ent, "HierarchyRef"); 

                    // find the hierarchy metadata
                    var tabLvl = ent.SelectSingleNode("bi:EntityType", nsm);
                    // No bi:EntityType means no hierarchies for this table.
                    if (tabLvl != null)
                    {
                        // Numbering restarts for each table.
                        int cnt = 0;
                        // Only direct bi:Hierarchy children count.
                        foreach (XmlElement h in tabLvl.ChildNodes)
                        {
                            // Other bi: children are ignored.
                            if (h.Name == "bi:Hierarchy")
                            {
                                // Yields the raw hierarchy name and an optional caption.
                                ExtractHierarchyMetadata(h, out var encHierName, out var hierCaptionUd);

                                // Null when the hierarchy is in no folder.
                                displayFolders.TryGetValue(encHierName, out var displayFolder);

                                // One dictionary per hierarchy.
                                var dichier = CreateMetadataDictionary();
                                // Caption falls back to the raw name.
                                var hierCaption = string.IsNullOrEmpty(hierCaptionUd) ? encHierName : hierCaptionUd;

                                // Raw hierarchy name.
                                dichier["XL3_TABLEHIER_NAME"] = encHierName;
                                // Caption derived above.
                                dichier["XL3_TABLEHIER_CAPTION"] = hierCaption;
                                // Raw table name.
                                dichier["XL3_TABLEHIER_TABLENAME"] = encTableName;
                                // Position within this table.
                                dichier["XL3_TABLEHIER_INDEX"] = cnt.ToString();
                                // Cache key, e.g. table "Geo" and hierarchy "Region" give
                                // "[Geo]'Region'".
                                dichier["XL3_TABLEHIER_TABLEANDHIERNAME"] = "[" + encTableName + "]'" + encHierName + "'";
                                // Display folder path or null.
                                dichier["XL3_TABLEHIER_DISPLAYFOLDER"] = displayFolder;

                                // Hierarchy rows accumulate in document order.
                                hiers.Add(dichier);
                                // Next hierarchy in this table.
                                cnt++;

                                // get the levels
                                int lvlcnt = 0;
                                // Levels are numbered from 0 within each hierarchy.
                                foreach (XmlElement ch in h.SelectNodes("bi:Level", nsm))
                                {
                                    // Yields the level name, optional query name and caption, and
                                    // the column the level is built on.
                                    ExtractLevelMetadata(ch, nsm, out var encLvlName, out var lvlQueryNameUd, out var lvlCaptionUd, out var usingColumn);

                                    // One dictionary per level.
                                    var dic = CreateMetadataDictionary();
                                    // Query name falls back to the raw level name.
                                    var lvlQueryName = string.IsNullOrEmpty(lvlQueryNameUd) ? encLvlName : lvlQueryNameUd;
                                    // Caption falls back to the raw level name.
                                    var lvlCaption = string.IsNullOrEmpty(lvlCaptionUd) ? encLvlName : lvlCaptionUd;

                                    // LOOKUPs, lookup values and hierarchies now use the complete column name, as XL2 made it so that you could have columns and lookup columns all with the same name
                                    // alas it means we need to find the column table name to make the full foldername (we store it in the column and hence can't calculate it)
                                    var tableQn = GetTableColumnProp(Conn, encTableName, usingColumn, "XL3_TABLE_AND_COLUMN_QUERY_NAME");

                                    // Raw level name.
                                    dic["XL3_TABLEHIERLVL_NAME"] = encLvlName;
                                    // Level query name, unquoted.
                                    dic["XL3_TABLEHIERLVL_LEVEL_QUERY_NAME"] = lvlQueryName;
                                    // The qualified column name taken from the column metadata,
                                    // e.g. "'Geo'[City]".
                                    dic["XL3_TABLEHIERLVL_TABLELEVEL_QUERY_NAME"] = tableQn;
                                    // Caption derived above.
                                    dic["XL3_TABLEHIERLVL_CAPTION"] = lvlCaption;
                                    // Position within the hierarchy.
                                    dic["XL3_TABLEHIERLVL_NUMBER"] = lvlcnt.ToString();
                                    // Raw table name.
                                    dic["XL3_TABLEHIERLVL_TABLENAME"] = encTableName;
                                    // Owning hierarchy name.
                                    dic["XL3_TABLEHIERLVL_HIERNAME"] = encHierName;
                                    // Name of the column the level uses.
                                    dic["XL3_TABLEHIERLVL_COLUMN"] = usingColumn;
                                    // Cache key, e.g. table "Geo", hierarchy "Region" and level
                                    // "City" give "'Geo''Region'City".
                                    dic["XL3_TABLEHIERLVL_TABLEHIERANDLEVELNAME"] = "'" + encTableName + "''" + encHierName + "'" + encLvlName;

                                    // Level rows accumulate in document order.
                                    levels.Add(dic);
                                    // Next level in this hierarchy.
                                    lvlcnt++;
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
