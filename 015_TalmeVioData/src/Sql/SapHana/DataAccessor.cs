/*
 * Answers OLAP metadata, member, variable and cellset requests for SAP HANA. It does so with SQL
 * against the BIMC metadata views and with MDX commands sent over a HANA relational connection.
 * DataAccessor sends SQL queries, instructions and raw command text to a nested relational
 * accessor, picked once in the constructor: an ADO.NET driver subclass unless the protocol is
 * HANA_DataAPI. Metadata rowsets are read into string dictionaries by MetadataReaderHandler and
 * then reshaped in place, adding defaults, per-level rows for parent-child hierarchies and
 * variable bindings. A cellset is fetched as a server request: the MDX returns a request id, then
 * axis info, axis data and cell data are read by that id and replayed into a QueryReaderHandler
 * before the request is closed. Trace state and a cache of connection-string keyword checks are
 * static and shared by every relational accessor in the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;
using Tuple = System.Tuple;

namespace TalmeVio.Data.Sql.SapHana
{
    public partial class DataAccessor : DataAccessorBase
    {
        /// <summary>
        /// Receives every SQL, raw command, cellset and connection call this class delegates. Its
        /// concrete type is chosen in the constructor from the protocol.
        /// </summary>
        private RelationalDataAccessor _relationalAccessor;
        /// <summary>
        /// Generates SQL for SqlInstructionBase instructions and escapes the catalog, cube,
        /// variable and restriction literals spliced into the BIMC metadata queries below.
        /// </summary>
        private SqlGenerator _sqlgen;

        /// <summary>
        /// The base constructor gets null for its three other arguments. HANA_DataAPI selects the
        /// plain RelationalDataAccessor, and any other protocol selects
        /// AdoNetRelationalDataAccessor, which creates Sap.Data.Hana connections and commands. The
        /// SqlGenerator uses the base class's CurrentCulture.
        /// </summary>
        public DataAccessor(System.Globalization.CultureInfo currentCulture, ConnectionProtocols protocol) : base(currentCulture, null, null, null)
        {
            _relationalAccessor = protocol == ConnectionProtocols.HANA_DataAPI ? new RelationalDataAccessor(currentCulture) : new AdoNetRelationalDataAccessor(currentCulture);
            _sqlgen = new SqlGenerator(CurrentCulture);
        }

        /// <summary>
        /// Settings are stored on the relational accessor, not on this object. The setter stores
        /// the value there and then calls SettingsChanged, so trace options take effect at once;
        /// assigning the same settings again re-applies tracing.
        /// </summary>
        public override object Settings
        {
            get
            {
                return _relationalAccessor.Settings;
            }

            set
            {
                _relationalAccessor.Settings = value;
                _relationalAccessor.SettingsChanged();
            }
        }

        /// <summary>
        /// Only SQL queries are offered for SAP HANA, whatever the connection.
        /// </summary>
        public override QueryTypes GetUsableQueryTypes(Connection Conn)
        {
            return QueryTypes.Sql;
        }

        /// <summary>
        /// Decides which queries the relational accessor handles: relational SqlQuery and
        /// QueryModifier instances go there, and everything else falls back to the base
        /// implementation. GetCommandText, ExecuteQueryReader, ExecuteDataReader and GetColumns
        /// share this test, while RebuildQuery checks for SqlQuery alone.
        /// </summary>
        private bool UseRelationalAccessorForQuery(ITableQuery Query)
        {
            return (Query is Relational.SqlQuery) || (Query is Relational.QueryModifier);
        }

        public override string GetCommandText(ITableQuery Query)
        {
            if (UseRelationalAccessorForQuery(Query))
            {
                return _relationalAccessor.GetCommandText(Query);
            }
            return base.GetCommandText(Query);
        }

        /// <summary>
        /// SqlInstructionBase instructions are rendered by the local SqlGenerator, and every other
        /// instruction uses the base rendering. ExecuteNonQuery relies on this when it turns an
        /// MdxInstructionBase into command text.
        /// </summary>
        public override string GetCommandText(Connection Conn, CustomInstruction Instruction)
        {
            if (Instruction is SqlInstructionBase)
            {
                return _sqlgen.GenerateSql(Instruction);
            }
            else return base.GetCommandText(Conn, Instruction);
        }

        public override bool GetProviderSupportsProp(RelationalConnection Conn, string Prop)
        {
            return _relationalAccessor.GetProviderSupportsProp(Conn, Prop);
        }

        /// <summary>
        /// Only SqlQuery is rebuilt by the relational accessor. A QueryModifier, which the other
        /// routing methods send to the relational accessor, goes to the base class here.
        /// </summary>
        public override void RebuildQuery(ITableQuery Query)
        {
            if (Query is Relational.SqlQuery)
            {
                _relationalAccessor.RebuildQuery(Query);
            }
            else base.RebuildQuery(Query);
        }

        public override void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
        {
            if (UseRelationalAccessorForQuery(Query))
            {
                _relationalAccessor.ExecuteQueryReader(Query, Handler);
            }
            else base.ExecuteQueryReader(Query, Handler);
        }

        public override void ExecuteDataReader(ITableQuery Query, Action<System.Data.IDataReader> action)
        {
            if (UseRelationalAccessorForQuery(Query))
            {
                _relationalAccessor.ExecuteDataReader(Query, action);
            }
            else base.ExecuteDataReader(Query, action);
        }

        /// <summary>
        /// Every raw command text runs through the relational accessor on the given relational
        /// connection. This includes the BIMC metadata SQL built in this class with its "mdx "
        /// prefix.
        /// </summary>
        public override void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
        {
            _relationalAccessor.ExecuteQueryReader(Conn, CommandText, Handler);
        }

        public override System.Data.Common.DbConnection GetDbConnection(RelationalConnection Conn)
        {
            return _relationalAccessor.GetDbConnection(Conn);
        }

        #region design time
        /// <summary>
        /// Converts a multidimensional connection into a HANA relational one.
        /// RelationalDataAccessor.GetRelationalConnection fills in the connection string,
        /// credentials, pooling and catalog context. Most metadata queries in this class call it
        /// before running.
        /// </summary>
        public override RelationalConnection GetRelationalConnection(Connection conn)
        {
            return _relationalAccessor.GetRelationalConnection(conn);
        }

        /// <summary>
        /// Reverse mapping, used when an MDX instruction has to be rendered as text. Only the
        /// relational server and database are carried into the new SapHana Connection, and its last
        /// argument is null.
        /// </summary>
        private Connection GetMultiDimensionalConnection(RelationalConnection conn)
        {
            return new Connection(ConnectionType.SapHana, conn.Server, conn.Database, null);
        }

        public override RowsetSchema GetColumns(ITableQuery Query)
        {
            if (UseRelationalAccessorForQuery(Query))
            {
                return _relationalAccessor.GetColumns(Query);
            }

            return base.GetColumns(Query);
        }

        #endregion

        #region execution

        /// <summary>
        /// The text is sent unchanged to the relational accessor as a non-query command on the
        /// converted connection. Despite the parameter name, no MDX handling happens here.
        /// </summary>
        public override object ExecuteNonQuery(Connection Conn, string Mdx)
        {
            return _relationalAccessor.ExecuteNonQuery(GetRelationalConnection(Conn), Mdx);
        }

        /// <summary>
        /// An MdxInstructionBase is rendered to text by GetCommandText, using a multidimensional
        /// connection rebuilt from Conn, and then wrapped in a SqlInstruction. Other instructions
        /// pass straight through. The returned count is whatever the relational accessor reports.
        /// </summary>
        public override int ExecuteNonQuery(RelationalConnection Conn, CustomInstruction Instruction)
        {
            if (Instruction is MdxInstructionBase)
            {
                var conn = GetMultiDimensionalConnection(Conn);
                Instruction = new SqlInstruction(GetCommandText(conn, Instruction));
            }
            return _relationalAccessor.ExecuteNonQuery(Conn, Instruction);
        }
        #endregion

        /// <summary>
        /// Identity mapping: BIMC table names are used unqualified and exactly as written in the
        /// generated SQL.
        /// </summary>
        private string GetTableName(string tableName)
        {
            return tableName;
        }

        /// <summary>
        /// Prefix put in front of each BIMC metadata query sent through
        /// ExecuteQueryReader(RelationalConnection, ...). The count query in FixBmicLevelMetadata
        /// has no prefix, and the cellset commands in ExecuteMdxCellset use "MDX " instead.
        /// </summary>
        private string GetRetrieveQueryPrefix()
        {
            return "mdx ";
        }

        #region variables
        /// <summary>
        /// In this class, rows for Schemas.Variables are built by RetrieveOlapRowsetImpl and
        /// completed by FixBmicVariableMetadata, which adds SAPHANA_VARTYPE, the binding columns
        /// and DEFAULT_OPERATOR.
        /// </summary>
        public override List<Dictionary<string, string>> GetVariables(Connection Conn)
        {
            return GetOlapRowset(Conn, Schemas.Variables, "VARIABLE_NAME", 3);
        }

        /// <summary>
        /// Works from the variable's metadata row. SAPHANA_VARTYPE is "PARAMETER" when that row had
        /// a placeholder name. A non-empty DEFAULT_VALUE gives exactly one value; otherwise the
        /// range defaults table is read, which can give zero or more values.
        /// </summary>
        public override List<Access.VariableValue> GetVariableDefaultValues(Connection Conn, string Name)
        {
            var meta = GetVariable(Conn, Name);
            var isParameter = meta["SAPHANA_VARTYPE"] == "PARAMETER";
            var def = meta["DEFAULT_VALUE"];
            if (!def.IsNullOrEmpty())
            {
                // if this contains a value, this is the only possible value for this variable
                return CreateSingleVariableValue(isParameter, def);
            }
            else
            {
                return GetVariableValueRanges(Conn, Name, isParameter);
            }
        }

        /// <summary>
        /// Reads DEFAULT_VALUE straight from BIMC_VARIABLE_VIEW for the connection's catalog, cube
        /// and variable name, instead of taking it from the metadata row. The metadata is used only
        /// to tell a parameter from a variable.
        /// </summary>
        public override List<Access.VariableValue> GetVariableCurrentValues(Connection Conn, string Name)
        {
            var meta = GetVariable(Conn, Name);
            var isParameter = meta["SAPHANA_VARTYPE"] == "PARAMETER";
            
            var mdx = "select \"DEFAULT_VALUE\" from " + GetTableName("BIMC_VARIABLE_VIEW") + " where \"CATALOG_NAME\" = " + _sqlgen.EscapeValue(Conn.Database.Value) + " and \"CUBE_NAME\" = " + _sqlgen.EscapeValue(Conn.Cube.Value) + " and \"VARIABLE_NAME\" = " + _sqlgen.EscapeValue(Name);
            var handler = new MetadataReaderHandler(this);
            ExecuteQueryReader(GetRelationalConnection(Conn), GetRetrieveQueryPrefix() + mdx, handler);

            // we can ignore the IS_EXPRESSION flag for parameters
            string value;
            // Exactly one result row with a non-empty DEFAULT_VALUE becomes the only current
            // value. No row, several rows or an empty value fall back to the range defaults, as
            // for default values.
            if (handler.Metadata.Count == 1 && handler.Metadata[0].TryGetValue("DEFAULT_VALUE", out value) && !value.IsNullOrEmpty())
            {
                return CreateSingleVariableValue(isParameter, value);
            }
            else
            {
                return GetVariableValueRanges(Conn, Name, isParameter);
            }
        }

        /// <summary>
        /// Wraps one value as a single-item list with a null high bound. Parameters get
        /// ComparisonOperators.None and variables get EqualTo, the same split GetOp and
        /// DEFAULT_OPERATOR use.
        /// </summary>
        private static List<Access.VariableValue> CreateSingleVariableValue(bool isParameter, string def)
        {
            var list = new List<VariableValue>();
            var op = isParameter ? ComparisonOperators.None : ComparisonOperators.EqualTo;
            list.Add(new VariableValue(def, null, op));
            return list;
        }

        /// <summary>
        /// Reads the variable's range default lines ordered by LINE_NUMBER, so callers get them in
        /// server order. Each row becomes a VariableValue with LOW and HIGH (empty text becomes
        /// null) and an operator from GetOp. Example: a variable with one row LOW "10", HIGH "20",
        /// OPTION "BT", SIGN "I" yields one value ("10", "20", Between).
        /// </summary>
        private List<VariableValue> GetVariableValueRanges(Connection Conn, string Name, bool isParameter)
        {
            var mdx = "select \"LOW\", \"HIGH\", \"OPTION\", \"SIGN\" from " + GetTableName("BIMC_VARIABLE_RANGE_DEFAULTS");
            var whereclause = " where \"CATALOG_NAME\" = " + _sqlgen.EscapeValue(Conn.Database.Value) + " and \"CUBE_NAME\" = " + _sqlgen.EscapeValue(Conn.Cube.Value) + " and \"VARIABLE_NAME\" = " + _sqlgen.EscapeValue(Name);
            var orderClause = " order by \"LINE_NUMBER\"";
            mdx += whereclause + orderClause;
            
            var handler = new MetadataReaderHandler(this);
            ExecuteQueryReader(GetRelationalConnection(Conn), GetRetrieveQueryPrefix() + mdx, handler);

            var values = new List<VariableValue>();
            values.AddRange(handler.Metadata.Select(dict => new VariableValue(CheckVariableValue(dict["LOW"]), CheckVariableValue(dict["HIGH"]), GetOp(isParameter, dict["OPTION"], dict["SIGN"]))));
            // A parameter with no range rows still gets one value with null bounds and operator
            // None. A variable with no rows returns an empty list.
            if (isParameter && values.Count == 0)
            {
                values.Add(new VariableValue(null, null, ComparisonOperators.None));
            }
            return values;
        }

        /// <summary>
        /// Null or empty text becomes null, so a missing bound is stored as a null object rather
        /// than as an empty string.
        /// </summary>
        private static object CheckVariableValue(string s)
        {
            if (!s.IsNullOrEmpty())
            {
                return s;
            }
            return null;
        }

        /// <summary>
        /// Maps an OPTION and SIGN pair to an operator. For parameters every branch returns None.
        /// For variables, GE, GT, LE and LT map directly and ignore SIGN. BT gives NotBetween when
        /// SIGN is "E" and Between otherwise. Any other OPTION, null included, gives NotEqualTo
        /// with SIGN "E" and EqualTo otherwise. Example: OPTION "LT" with SIGN "E" still returns
        /// LessThan.
        /// </summary>
        private static TalmeVio.ComparisonOperators GetOp(bool isParameter, string op, string sign)
        {
            switch (op)
            {
                case "GE":
                    return isParameter ? ComparisonOperators.None : ComparisonOperators.GreaterThanOrEqualTo;
                case "GT":
                    return isParameter ? ComparisonOperators.None : ComparisonOperators.GreaterThan;
                case "LE":
                    return isParameter ? ComparisonOperators.None : ComparisonOperators.LessThanOrEqualTo;
                case "LT":
                    return isParameter ? ComparisonOperators.None : ComparisonOperators.LessThan;
                case "BT":
                    if (sign == "E")
                    {
                        return isParameter ? ComparisonOperators.None : ComparisonOperators.NotBetween;
                    }
                    else
                    {
                        return isParameter ? ComparisonOperators.None : ComparisonOperators.Between;
                    }
                default:
                    if (sign == "E")
                    {
                        return isParameter ? ComparisonOperators.None : ComparisonOperators.NotEqualTo;
                    }
                    else
                    {
                        return isParameter ? ComparisonOperators.None : ComparisonOperators.EqualTo;
                    }
            }
        }
        #endregion

        protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
        {
            if (Schema == TalmeVio.Data.Access.Schemas.Catalogs)
            {
                FixMetadataList(Conn, Rowset, FixCatalogsMetadata);
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.Levels)
            {
                FixMetadataList(Conn, Rowset, FixLevelsMetadata);
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.MemberProperties)
            {
                FixMetadataList(Conn, Rowset, FixMemberPropertiesMetadata);
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.Measures)
            {
                AddCalculatedMeasures(Conn, Rowset);
                FixMetadataList(Conn, Rowset, FixMeasuresMetadata);
            }
            base.FixMetadata(Conn, Schema, Rowset);
        }

        /// <summary>
        /// Single-row form with the same dispatch. It adds no calculated measures, because that
        /// step appends rows to a list.
        /// </summary>
        protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
        {
            if (Schema == TalmeVio.Data.Access.Schemas.Catalogs)
            {
                FixCatalogsMetadata(Conn, Row);
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.Levels)
            {
                FixLevelsMetadata(Conn, Row);
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.MemberProperties)
            {
                FixMemberPropertiesMetadata(Conn, Row);
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.Measures)
            {
                FixMeasuresMetadata(Conn, Row);
            }
            base.FixMetadata(Conn, Schema, Row);
        }

        private void FixCatalogsMetadata(Connection conn, Dictionary<string, string> Row)
        {
            AddDefault(Row, "DESCRIPTION", null);
        }

        /// <summary>
        /// A cube without a caption is shown by its CUBE_NAME. The drillthrough and write flags
        /// default to the schema string form of false.
        /// </summary>
        protected override void FixCubeMetadata(Connection Conn, Dictionary<string, string> Row)
        {
            AddDefault(Row, "CUBE_CAPTION", Row["CUBE_NAME"]);
            AddDefault(Row, "DESCRIPTION", null);

            AddDefault(Row, "IS_DRILLTHROUGH_ENABLED", AccessorBase.BoolToSchemaString(false));
            AddDefault(Row, "IS_WRITE_ENABLED", AccessorBase.BoolToSchemaString(false));

            base.FixCubeMetadata(Conn, Row);
        }

        /// <summary>
        /// An empty HIERARCHY_CAPTION is replaced by HIERARCHY_NAME. Both keys are read by indexer,
        /// and both are selected by the Hierarchies query in RetrieveOlapRowsetImpl.
        /// </summary>
        protected override void FixHierarchyMetadata(Connection Conn, Dictionary<string, string> Row)
        {
            CopyValue(Row, "HIERARCHY_ID", "HIERARCHY_ORDINAL", "0");

            if (string.IsNullOrEmpty(Row["HIERARCHY_CAPTION"]))
            {
                Row["HIERARCHY_CAPTION"] = Row["HIERARCHY_NAME"];
            }

            base.FixHierarchyMetadata(Conn, Row);
        }

        private void FixLevelsMetadata(Connection conn, Dictionary<string, string> Row)
        {
            CopyValue(Row, "CARDINALITY", "LEVEL_CARDINALITY", "1");
            AddDefault(Row, "LEVEL_ORIGIN", 1.ToString());
            AddDefault(Row, "LEVEL_TYPE", 0.ToString());
        }

        private void FixMemberPropertiesMetadata(Connection conn, Dictionary<string, string> Row)
        {
            AddDefault(Row, "PROPERTY_TYPE", 1.ToString());
            AddDefault(Row, "PROPERTY_IS_VISIBLE", bool.TrueString);
        }

        private void FixMeasuresMetadata(Connection conn, Dictionary<string, string> Row)
        {
            AddDefault(Row, "DEFAULT_FORMAT_STRING", null);
            AddDefault(Row, "EXPRESSION", null);
        }

        /// <summary>
        /// Single-row lookups reuse the rowset query and return null unless exactly one row comes
        /// back. Several matches are treated the same as none.
        /// </summary>
        protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            var rowset = RetrieveOlapRowsetImpl(Conn, Schema, Restrictions);
            if (rowset.Count != 1)
            {
                return null;
            }
            return rowset[0];
        }

        /// <summary>
        /// Builds one SQL statement per schema against the BIMC views. innerQuery selects the
        /// columns, innerClause holds fixed filters plus restriction filters, and outerClause holds
        /// the ordering; they are joined in that order. Members are the exception and are read
        /// through MDX. Other results pass through FixBimcMetadata before they are returned.
        /// </summary>
        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            string innerQuery;
            string innerClause = null;
            string outerClause = null;
            if (Schema == TalmeVio.Data.Access.Schemas.Catalogs)
            {
                innerQuery = "select \"CATALOG_NAME\" from " + GetTableName("BIMC_CUBES") + " group by \"CATALOG_NAME\"";
                outerClause = " order by \"CATALOG_NAME\"";
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.Cubes)
            {
                // COLUMN_OBJECT and VIEW_NAME are returned under CALROTIA_ aliases, so they stay
                // apart from the standard cube columns.
                innerQuery = "select \"CATALOG_NAME\", \"CUBE_NAME\", \"CUBE_TYPE\", \"LAST_DATA_UPDATE\", \"DESCRIPTION\", \"COLUMN_OBJECT\" as \"CALROTIA_COLUMN_OBJECT\", \"VIEW_NAME\" as \"CALROTIA_VIEW_NAME\" from " + GetTableName("BIMC_CUBES");
                outerClause = " order by \"CATALOG_NAME\"";
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.Dimensions)
            {
                innerQuery = "select \"CATALOG_NAME\", \"SCHEMA_NAME\", \"CUBE_NAME\", \"DIMENSION_NAME\", \"DIMENSION_UNIQUE_NAME\", \"DIMENSION_CAPTION\", \"DESCRIPTION\", \"DEFAULT_HIERARCHY\", \"DIMENSION_TYPE\", \"DIMENSION_ORDINAL\" from " + GetTableName("BIMC_DIMENSIONS");
                outerClause = " order by \"DIMENSION_ORDINAL\"";
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.Hierarchies)
            {
                innerQuery = "select \"CATALOG_NAME\", \"SCHEMA_NAME\", \"CUBE_NAME\", \"HIERARCHY_NAME\", \"HIERARCHY_UNIQUE_NAME\", \"HIERARCHY_CAPTION\", \"DESCRIPTION\", \"DEFAULT_MEMBER\", \"ALL_MEMBER\", \"DIMENSION_UNIQUE_NAME\", \"DIMENSION_TYPE\", \"HIERARCHY_ORIGIN\", \"HIERARCHY_CARDINALITY\", \"HIERARCHY_ID\", \"HIERARCHY_VIEW\" from " + GetTableName("BIMC_HIERARCHIES");
                outerClause = " order by \"DIMENSION_UNIQUE_NAME\", \"HIERARCHY_CAPTION\"";
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.Levels)
            {
                // A properties-view row counts as a level when it is the LEVEL_ATTRIBUTE of a
                // named level, or the HIERARCHY_PARENT_ATTRIBUTE of a hierarchy with no level
                // name. FixBmicLevelMetadata later expands hierarchies that have the parent
                // attribute into numbered levels, using HIERARCHY_VIEW. CAPTION is renamed
                // LEVEL_CAPTION.
                innerQuery = "select \"CATALOG_NAME\", \"SCHEMA_NAME\", \"CUBE_NAME\", \"LEVEL_UNIQUE_NAME\", \"CAPTION\" as \"LEVEL_CAPTION\", \"DIMENSION_UNIQUE_NAME\", \"HIERARCHY_UNIQUE_NAME\", \"LEVEL_NUMBER\", \"CARDINALITY\", \"PROPERTY_NAME\", \"COLUMNOBJECT_NAME\", \"HIERARCHY_VIEW\" from " + GetTableName("BIMC_PROPERTIES_VIEW");
                innerClause = " where \"PROPERTY_TYPE\" = 4 and ((\"LEVEL_UNIQUE_NAME\" is not null and \"PROPERTY_NAME\" = 'LEVEL_ATTRIBUTE' and \"COLUMN_FLAG\" = 'Level Attribute') or (\"LEVEL_UNIQUE_NAME\" is null and \"PROPERTY_NAME\" = 'HIERARCHY_PARENT_ATTRIBUTE' and \"COLUMN_FLAG\" = 'Hierarchy Parent Attribute'))";
                outerClause = " order by \"DIMENSION_UNIQUE_NAME\", \"HIERARCHY_UNIQUE_NAME\", \"LEVEL_NUMBER\"";
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.MemberProperties)
            {
                // Member properties are the user attributes of named levels. Rows in parent-child
                // hierarchies are copied to every level of that hierarchy later, in
                // FixBmicMemberPropertiesMetadata.
                innerQuery = "select \"CATALOG_NAME\", \"SCHEMA_NAME\", \"CUBE_NAME\", \"DIMENSION_UNIQUE_NAME\", \"HIERARCHY_UNIQUE_NAME\", \"LEVEL_UNIQUE_NAME\", \"PROPERTY_NAME\", \"PROPERTY_CAPTION\", \"DATA_TYPE\", \"COLUMNOBJECT_NAME\" from " + GetTableName("BIMC_PROPERTIES_VIEW");
                innerClause = " where \"LEVEL_UNIQUE_NAME\" is not null and \"PROPERTY_TYPE\" = 1 and \"COLUMN_FLAG\" = 'User Attribute'";
                outerClause = " order by \"DIMENSION_UNIQUE_NAME\", \"HIERARCHY_UNIQUE_NAME\", \"PROPERTY_CAPTION\"";
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.Measures)
            {
                // Rows are ordered by the ORDER column, which is not among the selected columns,
                // so results keep server order without carrying it.
                innerQuery = "select \"CATALOG_NAME\", \"SCHEMA_NAME\", \"CUBE_NAME\", \"MEASURE_UNIQUE_NAME\", \"MEASURE_CAPTION\", \"MEASUREGROUP_NAME\", \"MEASURE_DISPLAY_FOLDER\", \"DESCRIPTION\", \"DATA_TYPE\" from " + GetTableName("BIMC_MEASURES");
                outerClause = " order by \"ORDER\"";
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.Members)
            {
                // Members need a unique name at restriction index 8. With fewer than nine
                // restrictions, or a null there, an ArgumentException is thrown. The name is
                // wrapped in braces as a one-member set and read through MDX, so these rows skip
                // FixBimcMetadata.
                if (Restrictions.Length <= 8 || Restrictions[8] == null)
                {
                    throw new ArgumentException("UniqueName not specified");
                }
                var uniqueName = (string)Restrictions[8];
                var set = "{" + uniqueName + "}";
                return QueryToMembers(Conn, set);
            }
            else if (Schema == TalmeVio.Data.Access.Schemas.Variables)
            {
                // Variables are always filtered by the connection's catalog and cube. Restrictions
                // is then cleared, so the generic restriction loop below adds nothing more.
                innerQuery = "select \"VARIABLE_NAME\", \"COLUMN_TYPE_D\", \"DESCRIPTION\", \"DESC_ATTRIBUTE\", \"VALUE_TYPE\", \"VALUE_ATTRIBUTE\", \"VALUE_ENTITY\", \"SELECTION_TYPE\", \"MULTILINE\", \"MANDATORY\", \"ORDER\", \"DEFAULT_VALUE\", \"IS_EXPRESSION\", \"HIERARCHY_NAME\", \"MODEL_ELEMENT_TYPE\", \"MODEL_ELEMENT_NAME\", \"PLACEHOLDER_NAME\" from " + GetTableName("BIMC_VARIABLE_VIEW");
                innerClause = " where \"CATALOG_NAME\" = " + _sqlgen.EscapeValue(Conn.Database.Value) + " and \"CUBE_NAME\" = " + _sqlgen.EscapeValue(Conn.Cube.Value);
                outerClause = " order by \"ORDER\"";
                Restrictions = null;
            }
            else
            {
                // there are no rowsets for this schema type
                return new List<Dictionary<string, string>>();
            }

            // Restrictions are matched to column names by position, up to the shorter of the two
            // arrays. Null entries, and columns RestrictionSupported rejects, are skipped. The
            // first filter opens a WHERE unless innerClause already has one. Example: with
            // restriction columns C0, C1, C2 and values ("A", null, "B"), the clause gains ` where
            // "C0" = <escaped A> and "C2" = <escaped B>`.
            if (Restrictions != null)
            {
                var cols = DataAccessorBase.SchemaRestrictionConvertor.GetRestrictionColumnNames(Schema);
                // A schema with no known restriction column list is rejected instead of being
                // queried without filters.
                if (cols == null)
                {
                    throw new ArgumentException("Restrictions on unknown schema:" + Schema.ToString());
                }

                var clauseStart = innerClause == null ? " where " : " and ";
                for (var i = 0; i < Restrictions.Length && i < cols.Length; ++i)
                {
                    if (Restrictions[i] != null && RestrictionSupported(Schema, cols[i]))
                    {
                        innerClause += clauseStart + "\"" + cols[i] + "\" = " + _sqlgen.EscapeValue(Restrictions[i].ToString());
                        clauseStart = " and ";
                    }
                }
            }
            var mdx = innerQuery + innerClause + outerClause;
            
            var handler = new MetadataReaderHandler(this);

            // A failure on the Hierarchies query is retried row by row when the connection has
            // active variables; every other failure is rethrown unchanged. The retry starts with a
            // fresh handler, so partial rows from the failed attempt are discarded.
            try
            {
                ExecuteQueryReader(GetRelationalConnection(Conn), GetRetrieveQueryPrefix() + mdx, handler);
            }
            catch
            {
                if (Schema == TalmeVio.Data.Access.Schemas.Hierarchies && Conn.ActiveVariables.Any())
                {
                    handler = new MetadataReaderHandler(this);
                    RetrieveHierarchiesRowsetRowByRow(Conn, mdx, handler);
                }
                else throw;
            }

            // The fix-ups change handler.Metadata in place, and that same list is returned.
            FixBimcMetadata(Conn, Schema, handler.Metadata);

            return handler.Metadata;
        }
        /// <summary>
        /// Fallback for the Hierarchies rowset. The query is rerun without the DEFAULT_MEMBER
        /// column, then each hierarchy's default member is read by a separate MDX report. The first
        /// member returned becomes DEFAULT_MEMBER, or null when none comes back. This costs one
        /// extra MDX query per hierarchy.
        /// </summary>
        private void RetrieveHierarchiesRowsetRowByRow(Connection Conn, string query, MetadataReaderHandler handler)
        {
            //This method finds the placeholder issue where hierarchies may contain default members that are based on variables
            //the fix that we use is where we go to each of the hierarchies individually, then pull the default member form all of the hierarchies
            //note: While the same effect should be achievable with Qualified default members, this requires permissions that users might not have.

            query = query.Replace(", \"DEFAULT_MEMBER\"", "");
            ExecuteQueryReader(GetRelationalConnection(Conn), GetRetrieveQueryPrefix() + query, handler);

            // One report is reused for every hierarchy. It carries the same Connection and an
            // empty column axis, and only the rows override changes from one hierarchy to the
            // next.
            var report = new Report()
            {
                Connection = Conn
            };
            report.Axes[Axes.Columns].MdxOverride = new StringVariable("{ }");
            foreach (var row in handler.Metadata)
            {
                var hierarchyUniqueName = row["HIERARCHY_UNIQUE_NAME"];
                report.Axes[Axes.Rows].MdxOverride = new StringVariable("{ " + hierarchyUniqueName + ".DefaultMember }");
                var reader = new MemberMetadataReader(CreateMetadataDictionary);
                // This runs through the public ExecuteQueryReader(Report, ...) override, so the
                // reader can be wrapped by UpdateHandler like any other report query.
                ExecuteQueryReader(report, reader);
                row["DEFAULT_MEMBER"] = (reader.Members.Count == 0) ? null : reader.Members[0]["MEMBER_UNIQUE_NAME"];
            }
        }

        /// <summary>
        /// PROPERTY_VISIBILITY restrictions on member properties are not turned into SQL filters.
        /// Every other schema and column pair is.
        /// </summary>
        private static bool RestrictionSupported(Guid schema, string column)
        {
            if (schema == TalmeVio.Data.Access.Schemas.MemberProperties && column == "PROPERTY_VISIBILITY")
            {
                return false;
            }
            else return true;
        }

        /// <summary>
        /// Post-query fix-ups for the BIMC rowsets. Only levels, variables and member properties
        /// have one, and each changes the list in place.
        /// </summary>
        private void FixBimcMetadata(Connection conn, Guid schema, List<Dictionary<string, string>> metadata)
        {
            if (schema == TalmeVio.Data.Access.Schemas.Levels)
            {
                FixBmicLevelMetadata(conn, metadata);
            }
            else if (schema == TalmeVio.Data.Access.Schemas.Variables)
            {
                FixBmicVariableMetadata(conn, metadata);
            }
            else if (schema == TalmeVio.Data.Access.Schemas.MemberProperties)
            {
                FixBmicMemberPropertiesMetadata(conn, metadata);
            }
        }
        /// <summary>
        /// For each property row in a parent-child hierarchy, copies the row for every other level
        /// of that hierarchy. Parent-child hierarchies are found by passing HIERARCHY_ORIGIN to
        /// GetHierOriginProps.
        /// </summary>
        private void FixBmicMemberPropertiesMetadata(Connection conn, List<Dictionary<string, string>> metadata)
        {
            var parentchildHiers = new HashSet<string>(GetHierarchies(conn).Where(h =>
            {
                bool IsParentChild;
                bool IsRagged;
                AccessorBase.GetHierOriginProps(h["HIERARCHY_ORIGIN"], out IsParentChild, out IsRagged);
                return IsParentChild;
            }).Select(h => h["HIERARCHY_UNIQUE_NAME"]));
            for (int i = 0; i < metadata.Count; ++i)
            {
                var row = metadata[i];
                var hierunique = row["HIERARCHY_UNIQUE_NAME"];
                if (parentchildHiers.Contains(hierunique))
                {
                    var lvlunique = row["LEVEL_UNIQUE_NAME"];
                    var toadd = new List<Dictionary<string, string>>();
                    // Levels are visited in ascending LEVEL_NUMBER, so the copies follow level
                    // order. Each LEVEL_NUMBER must parse as an invariant integer, or int.Parse
                    // throws FormatException.
                    foreach (var lvl in GetHierLevels(conn, hierunique).OrderBy(l => int.Parse(l["LEVEL_NUMBER"], System.Globalization.CultureInfo.InvariantCulture)))
                    {
                        if (lvl["LEVEL_UNIQUE_NAME"] != lvlunique)
                        {
                            var newrow = CreateMetadataDictionary(row);
                            newrow["LEVEL_UNIQUE_NAME"] = lvl["LEVEL_UNIQUE_NAME"];
                            toadd.Add(newrow);
                        }
                    }
                    // Copies go right after the original row, and the index then skips past them
                    // so they are not expanded again. Example: a row for level L0 in a hierarchy
                    // with levels L0 to L3 gets copies for L1, L2 and L3, and i advances by 3
                    // before the loop's own increment.
                    metadata.InsertRange(i + 1, toadd);
                    i += toadd.Count;
                }
            }
        }

        /// <summary>
        /// Missing variables are added first, so the per-row completion that follows also fills
        /// captions, data types and bindings for them.
        /// </summary>
        private void FixBmicVariableMetadata(Connection conn, List<Dictionary<string, string>> metadata)
        {
            AddMissingBmicVariableMetadata(conn, metadata);
            FixBmicVariableMetadataRowset(conn, metadata);
        }

        /// <summary>
        /// Reads BIMC_VARIABLE for the same catalog and cube and appends each row whose
        /// VARIABLE_NAME is not already listed. Variables that BIMC_VARIABLE_VIEW did not return
        /// still appear this way. Each candidate row is checked against the whole list.
        /// </summary>
        private void AddMissingBmicVariableMetadata(Connection conn, List<Dictionary<string, string>> metadata)
        {
            var mdx = "select \"VARIABLE_NAME\", \"COLUMN_TYPE_D\", \"DESCRIPTION\", \"DESC_ATTRIBUTE\", \"VALUE_TYPE\", \"VALUE_ATTRIBUTE\", \"VALUE_ENTITY\", \"SELECTION_TYPE\", \"MULTILINE\", \"MANDATORY\", \"ORDER\", \"DEFAULT_VALUE\", \"IS_EXPRESSION\", \"HIERARCHY_NAME\" from " + GetTableName("BIMC_VARIABLE");
            var whereclause = " where \"CATALOG_NAME\" = " + _sqlgen.EscapeValue(conn.Database.Value) + " and \"CUBE_NAME\" = " + _sqlgen.EscapeValue(conn.Cube.Value);
            var orderclause = " order by \"ORDER\"";
            mdx += whereclause + orderclause;

            var handler = new MetadataReaderHandler(this);
            ExecuteQueryReader(GetRelationalConnection(conn), GetRetrieveQueryPrefix() + mdx, handler);

            foreach (var row in handler.Metadata)
            {
                if (!metadata.Any(r => r["VARIABLE_NAME"] == row["VARIABLE_NAME"]))
                {
                    // display none of these
                    row["MODEL_ELEMENT_TYPE"] = null;
                    // These three columns are not selected from BIMC_VARIABLE, so they are set
                    // here and the rows carry the keys FixBmicVariableMetadataRowset reads. A null
                    // PLACEHOLDER_NAME makes that method classify the row as VARIABLE, not
                    // PARAMETER.
                    row["MODEL_ELEMENT_NAME"] = null;
                    row["PLACEHOLDER_NAME"] = null;

                    metadata.Add(row);
                }
            }
        }

        /// <summary>
        /// Completes each variable row in place. One query fetches the cube's hierarchies for name
        /// lookups. The first matching branch below binds the variable: by HIERARCHY_NAME, by a
        /// Hierarchy model element, by a VALUE_ENTITY and VALUE_ATTRIBUTE table-and-column pair, or
        /// by finding VALUE_ATTRIBUTE among the user attributes. The last branch runs one extra
        /// query per such variable.
        /// </summary>
        private void FixBmicVariableMetadataRowset(Connection conn, List<Dictionary<string, string>> metadata)
        {
            var mdx = "select \"HIERARCHY_NAME\", \"DIMENSION_UNIQUE_NAME\", \"HIERARCHY_UNIQUE_NAME\" from " + GetTableName("BIMC_HIERARCHIES");
            var whereclause = " where \"CATALOG_NAME\" = " + _sqlgen.EscapeValue(conn.Database.Value) + " and \"CUBE_NAME\" = " + _sqlgen.EscapeValue(conn.Cube.Value);
            var handler = new MetadataReaderHandler(this);
            ExecuteQueryReader(GetRelationalConnection(conn), GetRetrieveQueryPrefix() + mdx + whereclause, handler);

            var hierarchies = handler.Metadata;
            foreach (var meta in metadata)
            {
                string capt;
                // set caption
                if (!meta.TryGetValue("CAPTION", out capt) || capt.IsNullOrEmpty())
                {
                    // When CAPTION is missing or empty, DESCRIPTION is copied in as the caption
                    // whenever that key exists, even if its value is null.
                    if(meta.TryGetValue("DESCRIPTION", out capt))
                    {
                        meta["CAPTION"] = capt;
                    }
                }
                // convert DATA_TYPE
                meta["DATA_TYPE"] = ((int)ReaderHelper.GetDataType(meta["COLUMN_TYPE_D"])).ToString(System.Globalization.CultureInfo.InvariantCulture);

                // determine is dynamic based on IS_EXPRESSION value
                meta["DEFAULT_DYNAMIC"] = AccessorBase.BoolToSchemaString(meta["IS_EXPRESSION"] == "1");

                // get object
                string dim = null;
                string hier = null;
                string lvl = null;
                string tbl = null;
                string col = null;
                if (!meta["HIERARCHY_NAME"].IsNullOrEmpty())
                {
                    // Takes the first BIMC_HIERARCHIES row with that plain hierarchy name; with no
                    // match, the dimension and hierarchy stay null. The level stays null because
                    // the variable is bound to the whole hierarchy.
                    var hierrow = hierarchies.FirstOrDefault(h => h["HIERARCHY_NAME"] == meta["HIERARCHY_NAME"]);
                    dim = hierrow == null ? null : hierrow["DIMENSION_UNIQUE_NAME"];
                    hier = hierrow == null ? null : hierrow["HIERARCHY_UNIQUE_NAME"];
                    lvl = null;
                }
                else if (meta["MODEL_ELEMENT_TYPE"] == "Hierarchy" && !meta["MODEL_ELEMENT_NAME"].IsNullOrEmpty())
                {
                    // A Hierarchy model element names the hierarchy by unique name, so the match
                    // here is on HIERARCHY_UNIQUE_NAME.
                    var hierrow = hierarchies.FirstOrDefault(h => h["HIERARCHY_UNIQUE_NAME"] == meta["MODEL_ELEMENT_NAME"]);
                    dim = hierrow == null ? null : hierrow["DIMENSION_UNIQUE_NAME"];
                    hier = hierrow == null ? null : hierrow["HIERARCHY_UNIQUE_NAME"];
                    lvl = null;
                }
                else if (!meta["VALUE_ENTITY"].IsNullOrEmpty() && !meta["VALUE_ATTRIBUTE"].IsNullOrEmpty())
                {
                    // An entity and attribute together bind the variable to a table column. The
                    // dimension, hierarchy and level columns then stay null.
                    tbl = meta["VALUE_ENTITY"];
                    col = meta["VALUE_ATTRIBUTE"];
                }
                else if (!meta["VALUE_ATTRIBUTE"].IsNullOrEmpty())
                {
                    // find this attribute in the user attributes to work out the level
                    var mdx2 = "select \"DIMENSION_UNIQUE_NAME\", \"HIERARCHY_UNIQUE_NAME\", \"LEVEL_UNIQUE_NAME\" from " + GetTableName("BIMC_PROPERTIES_VIEW");
                    // The query has no ORDER BY, so when several levels share the attribute name,
                    // limit 1 returns one of them in no defined order. No row leaves all three
                    // names null.
                    var whereclause2 = " where \"CATALOG_NAME\" = " + _sqlgen.EscapeValue(conn.Database.Value) + " and \"CUBE_NAME\" = " + _sqlgen.EscapeValue(conn.Cube.Value) + " and \"LEVEL_UNIQUE_NAME\" is not null and \"PROPERTY_TYPE\" = 1 and \"COLUMN_FLAG\" = 'User Attribute' and \"PROPERTY_NAME\" = " + _sqlgen.EscapeValue(meta["VALUE_ATTRIBUTE"]);
                    var limitclause = " limit 1";
                    var handler2 = new MetadataReaderHandler(this);
                    ExecuteQueryReader(GetRelationalConnection(conn), GetRetrieveQueryPrefix() + mdx2 + whereclause2 + limitclause, handler2);
                    var lvlrow = handler2.Metadata.FirstOrDefault();
                    dim = lvlrow == null ? null : lvlrow["DIMENSION_UNIQUE_NAME"];
                    hier = lvlrow == null ? null : lvlrow["HIERARCHY_UNIQUE_NAME"];
                    lvl = lvlrow == null ? null : lvlrow["LEVEL_UNIQUE_NAME"];
                }

                // All five binding columns are overwritten on every row. Values from the source
                // view are replaced, and a branch with no match leaves nulls.
                meta["DIMENSION_UNIQUE_NAME"] = dim;
                meta["HIERARCHY_UNIQUE_NAME"] = hier;
                meta["LEVEL_UNIQUE_NAME"] = lvl;
                meta["TABLE_NAME"] = tbl;
                meta["COLUMN_NAME"] = col;

                // placeholder
                meta["SAPHANA_VARTYPE"] = meta["PLACEHOLDER_NAME"].IsNullOrEmpty() ? "VARIABLE" : "PARAMETER";
                meta["SAPHANA_PLACEHOLDER"] = meta["PLACEHOLDER_NAME"];

                // DEFAULT_OPERATOR stores the operator's integer value as invariant text: None for
                // parameters and EqualTo for variables, matching CreateSingleVariableValue.
                var defop = meta["SAPHANA_VARTYPE"] == "PARAMETER" ? ComparisonOperators.None : ComparisonOperators.EqualTo;
                meta["DEFAULT_OPERATOR"] = ((int)defop).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Turns parent-child hierarchies into numbered levels. First it collects the hierarchies
        /// that have a HIERARCHY_PARENT_ATTRIBUTE row. For each one, the LEVEL_ATTRIBUTE row serves
        /// as a template, all of the hierarchy's rows are removed, and the template is added back
        /// followed by one copy per level counted in its hierarchy view.
        /// </summary>
        private void FixBmicLevelMetadata(Connection conn, List<Dictionary<string, string>> metadata)
        {
            // duplicate hierarchy_parent_attribute rows to be LEVEL_ATTRIBUTES for each level - otherwise, they won't appear on the level list
            var parentChildHiers = metadata.Where(row => row["PROPERTY_NAME"] == "HIERARCHY_PARENT_ATTRIBUTE").Select(row => row["HIERARCHY_UNIQUE_NAME"]).ToArray();
            // ToDictionary is keyed by hierarchy, so two LEVEL_ATTRIBUTE rows for one parent-child
            // hierarchy throw ArgumentException. The dictionary is built before the loop starts,
            // so removing and adding rows in metadata does not disturb the enumeration.
            foreach (var kvp in metadata.Where(row => parentChildHiers.Contains(row["HIERARCHY_UNIQUE_NAME"]) && row["PROPERTY_NAME"] == "LEVEL_ATTRIBUTE").ToDictionary(r => r["HIERARCHY_UNIQUE_NAME"]))
            {
                metadata.RemoveAll(r => r["HIERARCHY_UNIQUE_NAME"] == kvp.Key);
                // need to get the number of levels in the hierarchy
                var mdx = "select max(\"LEVEL\") from " + kvp.Value["HIERARCHY_VIEW"];
                // Variable values are refreshed before ActiveVariables is read. With active
                // variables, GetPlaceholderClause appends their placeholder clause to the count
                // query on the hierarchy view.
                UpdateVariableValues(conn);
                if (conn.ActiveVariables.Any())
                {
                    var variables = GetVariables(conn);
                    mdx += " " + _sqlgen.GetPlaceholderClause(variables, conn.ActiveVariables);
                }
                var handler = new RowsetReader();
                // The count query runs on the relational accessor directly, without the "mdx "
                // prefix the BIMC queries use.
                _relationalAccessor.ExecuteQueryReader(GetRelationalConnection(conn), mdx, handler);
                var obj = handler.Rowset?.Data?.FirstOrDefault()?.FirstOrDefault();
                // Only a double result counts. Null, an empty rowset or any other type gives zero
                // levels, which leaves just the template row. Example: max(LEVEL) of 3.0 gives
                // levelCount 3 and three extra rows.
                var levelCount = (obj is double) ? (int)(double)obj : 0;

                // take first level to create new rows
                metadata.Add(kvp.Value);

                // create new rows
                for (int i = 1; i <= levelCount; ++i)
                {
                    var newrow = CreateMetadataDictionary(kvp.Value);
                    // Copies are numbered 1 to levelCount by replacing every "00" in the unique
                    // name and caption with the two-digit level. For example, with i = 3 a name
                    // ending in _00 ends in _03. A name without "00" keeps its text, and only
                    // LEVEL_NUMBER differs.
                    newrow["LEVEL_UNIQUE_NAME"] = newrow["LEVEL_UNIQUE_NAME"].Replace("00", i.ToString("00"));
                    newrow["LEVEL_CAPTION"] = newrow["LEVEL_CAPTION"].Replace("00", i.ToString("00"));
                    newrow["LEVEL_NUMBER"] = i.ToString();
                    metadata.Add(newrow);
                }
            }
        }
        #region overridden methods
        /// <summary>
        /// Wraps the handler when any query axis uses dimension selections with custom member
        /// properties named MEMBER_UNIQUE_NAME, MEMBER_CAPTION, LEVEL_UNIQUE_NAME or LEVEL_NUMBER.
        /// Handler is passed by ref, so the caller goes on with the wrapper. axinfos is a deferred
        /// query: Any() runs it once, and the wrapper's constructor runs it again.
        /// </summary>
        private void UpdateHandler(Report Report, ref QueryReaderHandler Handler)
        {
            var axinfos =
                from ax in Axis.QueryAxes
                let axis = Report.Axes[ax]
                where axis.UsingDimensionSelections
                from dim in axis.Dimensions
                from prop in dim.MemberProperties
                where prop.MemberPropertyType == MemberPropertyTypes.Custom && (
                    prop.Name == "MEMBER_UNIQUE_NAME" ||
                    prop.Name == "MEMBER_CAPTION" ||
                    prop.Name == "LEVEL_UNIQUE_NAME" ||
                    prop.Name == "LEVEL_NUMBER")
                select Tuple.Create(axis, dim, prop);
            var hasSysProps = axinfos.Any();
            if (hasSysProps)
            {
                Handler = new SystemMemberPropertyQueryReaderHandler(Report, axinfos, Handler);
            }
        }
        /// <summary>
        /// Every report query passes through UpdateHandler first. The base implementation then
        /// drives execution with the possibly wrapped handler.
        /// </summary>
        public override void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
        {
            UpdateHandler(Report, ref Handler);
            base.ExecuteQueryReader(Report, Handler);
        }

        /// <summary>
        /// MDX text for reports ends here and runs as the multi-step request sequence in
        /// RelationalDataAccessor.ExecuteMdxCellset.
        /// </summary>
        protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null)
        {
            _relationalAccessor.ExecuteMdxCellset(GetRelationalConnection(Conn), Mdx, Handler, commandProperties);
        }

        /// <summary>
        /// Cleanup is left to the relational accessor, which may clear every HANA connection pool
        /// in the process. The per-connection CloseConnection override below does nothing.
        /// </summary>
        protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
        {
            _relationalAccessor.CloseConnections(keepServerSessions, keepClientSessions);
        }

        protected override void CloseConnection(Connection Conn, bool keepSessions)
        {
        }

        public override string GetServerVersionString(Connection Conn)
        {
            try
            {
                var reader = new RowsetReader();
                _relationalAccessor.ExecuteQueryReader(GetRelationalConnection(Conn), "select \"VERSION\" from \"SYS\".\"M_DATABASE\"", reader);
                var version = reader.Rowset.Data[0][0] as string;
                return string.Join(".", version.Split('.').Take(4));
            }
            catch
            {
                return "1.0.0.0";
            }
        }

        /// <summary>
        /// No exception is converted, and the ADOMD and error code checks below also answer false.
        /// </summary>
        protected override bool TryConvertException(Exception originalEx, out Exception newException)
        {
            newException = null;
            return false;
        }

        /// <summary>
        /// A start and count of -1 mean unpaged; see GetMembers.
        /// </summary>
        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
        {
            return GetMemberChildrenImpl(Conn, UniqueName, -1, -1);
        }

        /// <summary>
        /// Children are read as the set {member.Children}. The member's hierarchy then decides,
        /// through FixSetForMembers and AddCalculatedMembers, whether calculated members come from
        /// MDX or are appended from the session.
        /// </summary>
        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
        {
            var set = "{" + UniqueName + ".Children}";
            var hierarchy = GetMemberProp(Conn, UniqueName, "HIERARCHY_UNIQUE_NAME");
            set = FixSetForMembers(Conn, hierarchy, set);
            var members = GetMembers(Conn, set, start, count);
            AddCalculatedMembers(Conn, hierarchy, members);
            return members;
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
        {
            return GetLevelMembers(Conn, UniqueName, -1, -1);
        }

        /// <summary>
        /// Resolves a hierarchy and level number to a level unique name by scanning every level of
        /// the cube. LEVEL_NUMBER must parse as an invariant integer, and no match throws
        /// ArgumentException before any MDX runs.
        /// </summary>
        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
        {
            var level = GetLevels(Conn).FirstOrDefault(l => l["HIERARCHY_UNIQUE_NAME"] == Hierarchy && int.Parse(l["LEVEL_NUMBER"], System.Globalization.CultureInfo.InvariantCulture) == LevelNumber);
            if (level == null)
            {
                throw new ArgumentException("Could not find the level " + Hierarchy + "-" + LevelNumber.ToString());
            }
            return GetLevelMembers(Conn, level["LEVEL_UNIQUE_NAME"], -1, -1);
        }

        /// <summary>
        /// The level must exist in GetLevels before any MDX runs. The set {level.Members} then
        /// follows the same path as member children.
        /// </summary>
        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
        {
            if (GetLevels(Conn).FirstOrDefault(l => l["LEVEL_UNIQUE_NAME"] == UniqueName) == null)
            {
                throw new ArgumentException("Could not find the level " + UniqueName);
            }
            var set = "{" + UniqueName + ".Members}";
            var hierarchy = GetLevelProp(Conn, UniqueName, "HIERARCHY_UNIQUE_NAME");
            set = FixSetForMembers(Conn, hierarchy, set);
            var members = GetMembers(Conn, set, start, count);
            AddCalculatedMembers(Conn, hierarchy, members);
            return members;
        }

        /// <summary>
        /// Sets on the measures hierarchy stay unchanged, and for that hierarchy
        /// AddCalculatedMembers appends the session members afterwards. Any other set is wrapped so
        /// the server includes calculated members; for example, {[H].[L].Members} becomes
        /// AddCalculatedMembers({[H].[L].Members}).
        /// </summary>
        private string FixSetForMembers(Connection Conn, string Hierarchy, string Set)
        {
            if (Hierarchy == GetCubeProp(Conn, "CALROTIA_MEASURES_HIERARCHY_UNIQUE_NAME"))
            {
                return Set;
            }
            return "AddCalculatedMembers(" + Set + ")";
        }

        /// <summary>
        /// Adds one measure row per session member on the cube's measures hierarchy, but only when
        /// a session connection exists with at least one MDX object script. Each row uses the
        /// cubeless calculated unique name, uses the caption as both name and caption, and carries
        /// DATA_TYPE "5" and MEASURE_AGGREGATOR "1" as fixed strings.
        /// </summary>
        private void AddCalculatedMeasures(Connection Conn, List<Dictionary<string, string>> measures)
        {
            SessionConnection session;
            if (TryGetSessionConnection(Conn, out session) && session.MdxObjectScripts.Count > 0)
            {
                var hierarchy = GetCubeProp(Conn, "CALROTIA_MEASURES_HIERARCHY_UNIQUE_NAME");
                foreach (var member in session.MdxObjectScripts.Values.Where(c => c.Type == SessionCalculationType.Member).Cast<SessionMember>().Where(c => c.HierarchyUniqueName == hierarchy))
                {
                    measures.Add(new Dictionary<string, string>()
                    {
                        { "MEASURE_UNIQUE_NAME", member.GetCubelessCalculatedUniqueName() },
                        { "MEASURE_NAME", member.Caption },
                        { "MEASURE_CAPTION", member.Caption },
                        { "DATA_TYPE", "5" },
                        { "DESCRIPTION", null },
                        { "MEASURE_AGGREGATOR", 1.ToString(System.Globalization.CultureInfo.InvariantCulture) }
                    });
                }
            }
        }

        /// <summary>
        /// Appends session calculated members only for the measures hierarchy, and only when the
        /// session has scripts. Each member goes on the hierarchy's first level from GetHierLevels,
        /// is typed as a formula member, reports zero children and keeps its own parent unique
        /// name. Paging in GetMembers happens earlier, so these rows follow the page and are not
        /// counted in it.
        /// </summary>
        private void AddCalculatedMembers(Connection Conn, string Hierarchy, List<Dictionary<string, string>> mems)
        {
            SessionConnection session;
            if (Hierarchy == GetCubeProp(Conn, "CALROTIA_MEASURES_HIERARCHY_UNIQUE_NAME") && TryGetSessionConnection(Conn, out session) && session.MdxObjectScripts.Count > 0)
            {
                var hierProps = GetHierProps(Conn, Hierarchy);
                var level = GetHierLevels(Conn, Hierarchy)[0];
                foreach (var member in session.MdxObjectScripts.Values.Where(c => c.Type == SessionCalculationType.Member).Cast<SessionMember>().Where(c => c.HierarchyUniqueName == Hierarchy))
                {
                    mems.Add(new Dictionary<string, string>()
                    {
                        { "MEMBER_UNIQUE_NAME", member.GetCubelessCalculatedUniqueName() },
                        { "MEMBER_NAME", member.Caption },
                        { "MEMBER_CAPTION", member.Caption },
                        { "LEVEL_UNIQUE_NAME", level["LEVEL_UNIQUE_NAME"] },
                        { "LEVEL_NUMBER", level["LEVEL_NUMBER"] },
                        { "MEMBER_TYPE", ((int)TalmeVio.View.MemberType.MDMEMBER_TYPE_FORMULA).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "DIMENSION_UNIQUE_NAME", hierProps["DIMENSION_UNIQUE_NAME"] },
                        { "HIERARCHY_UNIQUE_NAME", Hierarchy },
                        { "CHILDREN_CARDINALITY", "0" },
                        { "PARENT_UNIQUE_NAME", member.ParentUniqueName }
                    });
                }
            }
        }

        /// <summary>
        /// Paging applies only when both start and count differ from -1. A start of 0 uses
        /// Head(set, count), and any other start uses Subset(set, start, count). Example: start 20
        /// and count 10 on {[H].Children} gives Subset({[H].Children}, 20, 10). If only one of the
        /// two is -1, the whole set is returned.
        /// </summary>
        private List<Dictionary<string, string>> GetMembers(Connection Conn, string set, long start, long count)
        {
            if (start != -1 && count != -1)
            {
                if (start == 0)
                {
                    set = "Head(" + set + ", " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
                }
                else
                {
                    set = "Subset(" + set + ", " + start.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
                }
            }
            return QueryToMembers(Conn, set);
        }

        /// <summary>
        /// Runs the set on axis 0, with an empty axis 1, against the connection's cube. It asks for
        /// four dimension properties whose order MemberReaderHandler reads as Props[0] to Props[3].
        /// A "]" in the cube name is doubled to stay inside the bracketed identifier, so A]B
        /// becomes [A]]B]. A null cube gives [].
        /// </summary>
        private List<Dictionary<string, string>> QueryToMembers(Connection Conn, string set)
        {
            var cube = Conn.Cube.Value == null ? null : Conn.Cube.Value.Replace("]", "]]");
            var mdx = "Select " + set + " Dimension Properties DIMENSION_UNIQUE_NAME, HIERARCHY_UNIQUE_NAME, PARENT_UNIQUE_NAME, CHILDREN_CARDINALITY On 0, {} On 1 From [" + cube + "] Cell Properties VALUE";
            var handler = new MemberReaderHandler(this);
            ExecuteQueryReader(Conn, new MdxSelectInstruction(mdx, null), handler);
            return handler.Members;
        }

        /// <summary>
        /// Creates a session clone for a key only the first time that key is seen. Later calls keep
        /// the existing session.
        /// </summary>
        protected override void InitSession(Connection Conn, string key)
        {
            SessionConnection session;
            if (!m_Sessions.TryGetValue(key, out session))
            {
                session = SessionConnection.CreateClone(null, Conn);
                m_Sessions.Add(key, session);
            }
        }

        /// <summary>
        /// No exception from this accessor is treated as an ADOMD exception.
        /// </summary>
        protected override bool IsAdomdException(Exception ex)
        {
            return false;
        }

        protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
        {
            errorCode = 0;
            return false;
        }

        /// <summary>
        /// The drillthrough flag changes nothing here. Both this overload and
        /// ExecuteQueryRowsetReader send the text unchanged to the converted relational connection.
        /// </summary>
        protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough)
        {
            ExecuteQueryReader(GetRelationalConnection(Conn), Mdx, Handler);
        }

        protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler)
        {
            ExecuteQueryReader(GetRelationalConnection(Conn), Mdx, Handler);
        }

        /// <summary>
        /// The text is wrapped as a relational SqlQuery, so it can use the relational accessor's
        /// data reader path.
        /// </summary>
        protected override void ExecuteDataReader(Connection Conn, string Mdx, Action<System.Data.IDataReader> action)
        {
            var query = new Relational.SqlQuery(GetRelationalConnection(Conn), Mdx);
            _relationalAccessor.ExecuteDataReader(query, action);
        }

        /// <summary>
        /// For parent-child hierarchies the level is dropped before the base builds the name. The
        /// hierarchy origin is looked up through GetHierProp with the dimension argument.
        /// </summary>
        protected override string GetMemberPropertyUniqueName(Connection conn, string dimension, string level, string mempropname)
        {
            bool isParentChild;
            bool isRagged;
            AccessorBase.GetHierOriginProps(GetHierProp(conn, dimension, "HIERARCHY_ORIGIN"), out isParentChild, out isRagged);
            if (isParentChild)
            {
                level = null;
            }
            return base.GetMemberPropertyUniqueName(conn, dimension, level, mempropname);
        }

        /// <summary>
        /// Decorator around another QueryReaderHandler that forwards every callback and adds system
        /// member properties. _systemProps is indexed by axis position and then dimension index,
        /// and holds pairs of property index and property name. OnAxesInfo inserts the names into
        /// the header property list, and OnAxes inserts the member's own values at the same
        /// positions.
        /// </summary>
        internal class SystemMemberPropertyQueryReaderHandler : QueryReaderHandler
        {
            private QueryReaderHandler _originalHandler;
            private List<List<List<Tuple<int, string>>>> _systemProps;
            /// <summary>
            /// Axis of the previous OnAxesInfo call. Starting at -1 makes the first call reset
            /// axDimIdx to 0.
            /// </summary>
            private int axInfoIdx = -1;
            /// <summary>
            /// Dimension position within the current axis. It is worked out by counting OnAxesInfo
            /// calls, because that callback carries no dimension index.
            /// </summary>
            private int axDimIdx;
            public SystemMemberPropertyQueryReaderHandler(Report report, IEnumerable<Tuple<Axis, Dimension, MemberProperty>> props, QueryReaderHandler handler)
            {
                _originalHandler = handler;
                InitSysProps(props);
            }
            /// <summary>
            /// Builds the nested lists, padding with empty lists so axis and dimension indexes can
            /// be used directly. For example, a property on axis 1, dimension 2 first creates empty
            /// entries for axis 0 and for dimensions 0 and 1. Pairs for one dimension are added in
            /// the order the query walks MemberProperties, so their indexes ascend.
            /// </summary>
            private void InitSysProps(IEnumerable<Tuple<Axis, Dimension, MemberProperty>> props)
            {
                var sysPropSets = new List<List<List<Tuple<int, string>>>>();
                foreach (var prop in props)
                {
                    var axis = prop.Item1;
                    var dim = prop.Item2;
                    var sysprop = prop.Item3;

                    var axisIdx = Axis.GetAxisPosition(axis.ID);

                    var dimIdx = axis.Dimensions.IndexOf(dim);
                    var propIdx = dim.MemberProperties.IndexOf(sysprop);

                    while (sysPropSets.Count <= axisIdx)
                    {
                        sysPropSets.Add(new List<List<Tuple<int, string>>>());
                    }
                    var axisList = sysPropSets[axisIdx];

                    while (axisList.Count <= dimIdx)
                    {
                        axisList.Add(new List<Tuple<int, string>>());
                    }
                    var dimList = axisList[dimIdx];

                    dimList.Add(Tuple.Create(propIdx, sysprop.Name));
                }
                _systemProps = sysPropSets;
            }

            /// <summary>
            /// Inserts each name at its index, first padding a shorter list with placeholder names
            /// item0, item1 and so on. Example: an empty list and a property at index 2 gives
            /// item0, item1, then the name. Because indexes ascend, each insertion leaves the
            /// earlier ones in place.
            /// </summary>
            private void AddSystemProperties(List<Tuple<int, string>> extraProps, List<string> Properties)
            {
                foreach (var prop in extraProps)
                {
                    while (Properties.Count < prop.Item1)
                    {
                        Properties.Add("item" + Properties.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                    Properties.Insert(prop.Item1, prop.Item2);
                }
            }
            /// <summary>
            /// Takes each value from the member callback arguments by property name; LEVEL_NUMBER
            /// keeps an int object plus invariant text. Padding entries have null values and the
            /// same item names as the header padding, so header and member property lists stay
            /// aligned.
            /// </summary>
            private void AddSystemProperties(List<Tuple<int, string>> extraProps, string UniqueName, string Caption, string LevelName, int LevelNumber, PropertyCollection Properties)
            {
                foreach (var prop in extraProps)
                {
                    string strVal = null;
                    object objVal = null;
                    switch (prop.Item2)
                    {
                        case "MEMBER_UNIQUE_NAME":
                            objVal = strVal = UniqueName;
                            break;
                        case "MEMBER_CAPTION":
                            objVal = strVal = Caption;
                            break;
                        case "LEVEL_UNIQUE_NAME":
                            objVal = strVal = LevelName;
                            break;
                        case "LEVEL_NUMBER":
                            objVal = LevelNumber;
                            strVal = LevelNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            break;
                    }
                    // Ensures that missing properties are added as a placeholder
                    while(Properties.Count < prop.Item1)
                    {
                        Properties.Add("item" + Properties.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), null);
                    }
                    Properties.Insert(prop.Item1, prop.Item2, strVal, objVal);
                }
            }

            #region overridden methods
            /// <summary>
            /// Reads exactly what the wrapped handler asks to read.
            /// </summary>
            public override bool ReadAxesInfo { get { return _originalHandler.ReadAxesInfo; } }
            public override bool ReadAxes { get { return _originalHandler.ReadAxes; } }
            public override bool ReadAxesFilters { get { return _originalHandler.ReadAxesFilters; } }
            public override bool ReadCellData { get { return _originalHandler.ReadCellData; } }

            /// <summary>
            /// Callbacks other than OnAxesInfo and OnAxes forward unchanged to the wrapped handler.
            /// </summary>
            public override void Cancel()
            {
                _originalHandler.Cancel();
            }

            public override void OnBegin()
            {
                _originalHandler.OnBegin();
            }

            public override void OnFilterAxes(int DimensionIndex, string UniqueName)
            {
                _originalHandler.OnFilterAxes(DimensionIndex, UniqueName);
            }

            public override void OnBeforeAxesInfo()
            {
                _originalHandler.OnBeforeAxesInfo();
            }

            /// <summary>
            /// Relies on the caller reporting hierarchies axis by axis and in order, as
            /// OutputAxesInfo does: a new axis resets the counter, and a repeated axis advances it.
            /// A null property list is replaced only when something has to be added.
            /// </summary>
            public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
            {
                if (Axis != axInfoIdx)
                {
                    axDimIdx = 0;
                    axInfoIdx = Axis;
                }
                else
                {
                    axDimIdx++;
                }
                if (_systemProps.Count > Axis && _systemProps[Axis].Count > axDimIdx)
                {
                    if (Properties == null)
                    {
                        Properties = new List<string>();
                    }
                    AddSystemProperties(_systemProps[Axis][axDimIdx], Properties);
                }
                _originalHandler.OnAxesInfo(Axis, UniqueName, Properties);
            }

            public override void OnAfterAxesInfo()
            {
                _originalHandler.OnAfterAxesInfo();
            }

            public override void OnBeforeAxes()
            {
                _originalHandler.OnBeforeAxes();
            }

            /// <summary>
            /// OnAxes receives the dimension index directly, so no counting is needed. Values are
            /// added only where that axis and dimension have system properties.
            /// </summary>
            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                if (_systemProps.Count > Axis && _systemProps[Axis].Count > DimensionIndex)
                {
                    if (Properties == null)
                    {
                        Properties = new PropertyCollection();
                    }
                    AddSystemProperties(_systemProps[Axis][DimensionIndex], UniqueName, Caption, LevelName, LevelNumber, Properties);
                }
                _originalHandler.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
            }

            public override void OnAfterAxes()
            {
                _originalHandler.OnAfterAxes();
            }

            public override void OnFormatInfo(string defaultFormat, Dictionary<string, string> measureFormats)
            {
                _originalHandler.OnFormatInfo(defaultFormat, measureFormats);
            }

            public override void OnBeforeCells()
            {
                _originalHandler.OnBeforeCells();
            }

            public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
            {
                _originalHandler.OnCell(CellIndex, Value, FormatString, Properties);
            }

            public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
            {
                _originalHandler.OnCell(CellIndex, Text, Properties);
            }

            public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
            {
                _originalHandler.OnCell(CellIndex, ErrorNumber, ErrorDescription, Properties);
            }

            public override void OnAfterCells()
            {
                _originalHandler.OnAfterCells();
            }

            public override void OnEnd()
            {
                _originalHandler.OnEnd();
            }
            #endregion
        }

        /// <summary>
        /// Number of rowset columns one hierarchy occupies in the axis data, taken from the COLUMNS
        /// field of the axis info. AxisRowsetHandler uses it to split each row into members.
        /// </summary>
        internal class AxisHierInfo
        {
            public int Columns;
        }

        /// <summary>
        /// Header description of one hierarchy on an axis: its unique name, plus the names of
        /// property columns after the five fixed member columns.
        /// </summary>
        internal class HierarchyInfo
        {
            public string UniqueName;
            public List<string> Properties;
        }

        /// <summary>
        /// One member of a tuple as read from axis data. The first five columns of its group fill
        /// the named fields, and any later columns go to Properties.
        /// </summary>
        internal class MemberInfo
        {
            public string UniqueName;
            public string Caption;
            public string LevelName;
            public int LevelNumber;
            public MemberDisplayInfo DisplayInfo;
            public PropertyCollection Properties;
        }

        /// <summary>
        /// Reads the axis info rowset: each row names an axis and the column count of one hierarchy
        /// on it. AxisInfos[axis] gains one entry per row, in row order. AXIS must arrive before
        /// COLUMNS within a row, because COLUMNS updates the entry added last.
        /// </summary>
        private class AxisInfoRowsetHandler : RowsetReaderHandler
        {
            internal List<List<AxisHierInfo>> AxisInfos { get; private set; }

            internal AxisInfoRowsetHandler()
            {
                AxisInfos = new List<List<AxisHierInfo>>();
                // -1 means the column was not among the headers, so no data column matches it.
                axisCol = columnsCol = -1;
            }
            public override bool ReadHeaders { get { return true; } }
            public override bool ReadData { get { return true; } }
            private int currentAxis;
            private int axisCol;
            private int columnsCol;
            public override void OnHeader(RowsetColumn Column)
            {
                if (Column.FieldName == "AXIS")
                {
                    axisCol = Column.Index;
                }
                else if (Column.FieldName == "COLUMNS")
                {
                    columnsCol = Column.Index;
                }
            }
            public override void OnData(int Column, int Row, double? Value)
            {
                // Once an axis value of 255 is read, every later value in the rowset is ignored,
                // whatever its column. currentAxis starts at 0.
                if (currentAxis == 255)
                {
                    // no matter what happens, don't process any further data
                    return;
                }
                else if (Column == axisCol)
                {
                    // AXIS and COLUMNS arrive as doubles; a null value makes Value.Value throw
                    // InvalidOperationException.
                    currentAxis = (int)Value.Value;
                    if (currentAxis == 255)
                    {
                        return;
                    }
                    // Pads the list so the axis number can be used as an index. For example, a
                    // first row for axis 2 creates empty lists for axes 0 and 1.
                    while (AxisInfos.Count <= currentAxis)
                    {
                        AxisInfos.Add(new List<AxisHierInfo>());
                    }
                    AxisInfos[currentAxis].Add(new AxisHierInfo());
                }
                else if (Column == columnsCol)
                {
                    AxisInfos[currentAxis].Last().Columns = (int)Value.Value;
                }
            }
        }

        /// <summary>
        /// Reads the axis data rowset for one axis. Column 0 starts a row, and the remaining
        /// columns are split into consecutive groups, one per hierarchy, using the counts from
        /// AxisHierInfo. Within a group, positions 0 to 4 hold unique name, caption, level name,
        /// level number and display value; higher positions are member properties. Headers give
        /// hierarchy and property names, and each data row gives one MemberInfo per hierarchy,
        /// collected as a tuple.
        /// </summary>
        private class AxisRowsetHandler : RowsetReaderHandler
        {
            private System.Globalization.CultureInfo _currentCulture;
            private List<AxisHierInfo> _axisinfo;
            private List<RowsetColumn> _columns;
            /// <summary>
            /// Hierarchy group the current column belongs to.
            /// </summary>
            private int _memberIndex;
            /// <summary>
            /// Position of the current column inside its group; 0 is MEMBER_UNIQUE_NAME.
            /// </summary>
            private int _memberColumnIndex;
            /// <summary>
            /// Column count of the current group. Its value of 0 after OnNewRow makes the first
            /// column open group 0.
            /// </summary>
            private int _memberColumnCount;

            private MemberInfo[] _tuple;
            /// <summary>
            /// Member being filled. Once a data row has started it follows _tuple[_memberIndex];
            /// while headers are read it stays null.
            /// </summary>
            private MemberInfo _member;

            public List<HierarchyInfo> Hierarchies { get; private set; }
            public List<MemberInfo[]> Tuples { get; private set; }

            public AxisRowsetHandler(System.Globalization.CultureInfo currentCulture, List<AxisHierInfo> axisinfo)
            {
                _currentCulture = currentCulture;
                _axisinfo = axisinfo;
                _columns = new List<RowsetColumn>();
                Hierarchies = new List<HierarchyInfo>();
                Tuples = new List<MemberInfo[]>();
            }
            public override bool ReadHeaders { get { return true; } }
            public override bool ReadData { get { return true; } }
            public override void OnHeader(RowsetColumn Column)
            {
                _columns.Add(Column);
                if (Column.Index == 0)
                {
                    OnNewRow();
                }
                else
                {
                    CheckMemberPosition();

                    if (_memberColumnIndex == 0)
                    {
                        // The hierarchy name is the field name with the ".[MEMBER_UNIQUE_NAME]"
                        // suffix removed, so [Date].[Year].[MEMBER_UNIQUE_NAME] gives
                        // [Date].[Year].
                        var hier = new HierarchyInfo()
                        {
                            UniqueName = Column.FieldName.Substring(0, Column.FieldName.Length - ".[MEMBER_UNIQUE_NAME]".Length)
                        };
                        Hierarchies.Add(hier);
                    }
                    else if (_memberColumnIndex > 4)
                    {
                        // a property
                        if (Hierarchies[_memberIndex].Properties == null)
                        {
                            Hierarchies[_memberIndex].Properties = new List<string>();
                        }
                        Hierarchies[_memberIndex].Properties.Add(Column.FieldName);
                    }
                }
            }

            /// <summary>
            /// Advances one column, and moves to the next group when the current group's count is
            /// reached. Example with groups of 6 and 5 columns: after OnNewRow, columns 1 to 6 are
            /// positions 0 to 5 of group 0, and column 7 wraps to group 1, position 0. Every
            /// non-zero column must call this exactly once, whichever typed OnData overload
            /// receives it.
            /// </summary>
            private void CheckMemberPosition()
            {
                _memberColumnIndex++;
                if (_memberColumnIndex == _memberColumnCount)
                {
                    _memberColumnIndex = 0;
                    _memberIndex++;

                    _memberColumnCount = _axisinfo[_memberIndex].Columns;
                    if (_tuple != null)
                    {
                        _member = _tuple[_memberIndex];
                    }
                }
            }

            private void OnNewRow()
            {
                _memberIndex = -1;
                _memberColumnIndex = -1;
                _memberColumnCount = 0;
            }

            /// <summary>
            /// Only a numeric column 0 starts a new tuple, holding one empty MemberInfo per
            /// hierarchy in _axisinfo. Numbers at position 3 become the level number and at
            /// position 4 the display info. Numeric properties keep the double together with text
            /// in the current culture.
            /// </summary>
            public override void OnData(int Column, int Row, double? Value)
            {
                if (Column == 0)
                {
                    _tuple = new MemberInfo[_axisinfo.Count];
                    for (int i = 0; i < _tuple.Length; ++i)
                    {
                        _tuple[i] = new MemberInfo();
                    }
                    Tuples.Add(_tuple);
                    OnNewRow();
                }
                else
                {
                    CheckMemberPosition();
                    // MEMBER_UNIQUE_NAME, MEMBER_CAPTION, LEVEL_UNIQUE_NAME, LEVEL_NUMBER, ORDINAL
                    if (_memberColumnIndex == 3)
                    {
                        _member.LevelNumber = (int)Value.Value;
                    }
                    else if (_memberColumnIndex == 4)
                    {
                        _member.DisplayInfo = AccessorBase.GetMemberDisplayInfo((int)Value.Value);
                    }
                    else if (_memberColumnIndex > 4)
                    {
                        // property
                        if (_member.Properties == null)
                        {
                            _member.Properties = new PropertyCollection();
                        }
                        _member.Properties.Add(_columns[Column].FieldName, Value.HasValue ? Value.Value.ToString(_currentCulture) : null, Value);
                    }
                }
            }

            /// <summary>
            /// Text values fill the unique name, caption and level name at positions 0 to 2. Text
            /// properties store the same string as both text and value.
            /// </summary>
            public override void OnData(int Column, int Row, string Value)
            {
                CheckMemberPosition();
                // MEMBER_UNIQUE_NAME, MEMBER_CAPTION, LEVEL_UNIQUE_NAME, LEVEL_NUMBER, ORDINAL
                if (_memberColumnIndex == 0)
                {
                    _member.UniqueName = Value;
                }
                else if (_memberColumnIndex == 1)
                {
                    _member.Caption = Value;
                }
                else if (_memberColumnIndex == 2)
                {
                    _member.LevelName = Value;
                }
                else if (_memberColumnIndex > 4)
                {
                    // property
                    if (_member.Properties == null)
                    {
                        _member.Properties = new PropertyCollection();
                    }
                    _member.Properties.Add(_columns[Column].FieldName, Value, Value);
                }
            }
            /// <summary>
            /// Booleans are stored only as properties. At positions 0 to 4 the column is counted
            /// but its value is not used.
            /// </summary>
            public override void OnData(int Column, int Row, bool? Value)
            {
                CheckMemberPosition();

                // properties
                if (_memberColumnIndex > 4)
                {
                    if (_member.Properties == null)
                    {
                        _member.Properties = new PropertyCollection();
                    }
                    _member.Properties.Add(_columns[Column].FieldName, Value.HasValue ? Value.Value.ToString() : null, Value);
                }
            }

            /// <summary>
            /// Dates are stored only as properties, as text in the culture's short date pattern
            /// with the DateTime kept as the value.
            /// </summary>
            public override void OnData(int Column, int Row, DateTime? Value)
            {
                CheckMemberPosition();

                // properties
                if (_memberColumnIndex > 4)
                {
                    if (_member.Properties == null)
                    {
                        _member.Properties = new PropertyCollection();
                    }
                    _member.Properties.Add(_columns[Column].FieldName, Value.HasValue ? Value.Value.ToString(_currentCulture.DateTimeFormat.ShortDatePattern, _currentCulture) : null, Value);
                }
            }
        }

        /// <summary>
        /// Streams the cell data rowset to the QueryReaderHandler. Header names locate ORDINAL,
        /// VALUE and FORMAT_STRING, and other columns become cell properties keyed by field name.
        /// Values gathered across one row's callbacks produce one OnCell call when the last column
        /// arrives. OnBegin and OnEnd forward to OnBeforeCells and OnAfterCells.
        /// </summary>
        private class CellsRowsetHandler : RowsetReaderHandler
        {
            private System.Globalization.CultureInfo _currentCulture;
            private QueryReaderHandler _handler;
            private List<RowsetColumn> _columns;
            private int _ordinalCol = -1;
            private int _valCol = -1;
            private int _fmtStrCol = -1;

            private int _cellIndex;
            private double? _dblVal;
            private string _fmtStr;
            private string _txtVal;
            private long _errNo;
            private string _errDesc;
            private OrderedDictionary<string, string> _props;

            internal CellsRowsetHandler(System.Globalization.CultureInfo currentCulture, QueryReaderHandler handler)
            {
                _currentCulture = currentCulture;
                _handler = handler;
                _columns = new List<RowsetColumn>();
            }
            public override bool ReadHeaders { get { return true; } }
            public override bool ReadData { get { return true; } }
            public override void OnBegin()
            {
                _handler.OnBeforeCells();
            }

            public override void OnHeader(RowsetColumn Column)
            {
                _columns.Add(Column);
                if (Column.FieldName == "ORDINAL")
                {
                    _ordinalCol = Column.Index;
                }
                else if (Column.FieldName == "VALUE")
                {
                    _valCol = Column.Index;
                }
                else if (Column.FieldName == "FORMAT_STRING")
                {
                    _fmtStrCol = Column.Index;
                }
            }

            /// <summary>
            /// ORDINAL gives the cell index and a numeric VALUE is kept as the number. Any other
            /// numeric column is stored as a property in current-culture text.
            /// </summary>
            public override void OnData(int Column, int Row, double? Value)
            {
                if (Column == _ordinalCol)
                {
                    _cellIndex = (int)Value.Value;
                }
                else if (Column == _valCol)
                {
                    _dblVal = Value;
                }
                else
                {
                    AddProperty(Column, Value.HasValue ? Value.Value.ToString(_currentCulture) : null);
                }

                // The last header column closes the row, so each row must deliver that column
                // last.
                if (Column == _columns.Count - 1)
                {
                    OutputCell();
                }
            }
            
            public override void OnData(int Column, int Row, string Value)
            {
                if (Column == _valCol)
                {
                    _txtVal = Value;
                }
                else if (Column == _fmtStrCol)
                {
                    _fmtStr = Value;
                }
                else
                {
                    AddProperty(Column, Value);
                }

                if (Column == _columns.Count - 1)
                {
                    OutputCell();
                }
            }

            /// <summary>
            /// A boolean VALUE is stored as 1 or 0 so it reaches the numeric OnCell. A null one
            /// leaves the cell without a number.
            /// </summary>
            public override void OnData(int Column, int Row, bool? Value)
            {
                if (Column == _valCol)
                {
                    if (Value.HasValue)
                    {
                        _dblVal = Value.Value ? 1 : 0;
                    }
                }
                else
                {
                    AddProperty(Column, Value.ToString());
                }

                if (Column == _columns.Count - 1)
                {
                    OutputCell();
                }
            }

            /// <summary>
            /// A date VALUE becomes short-date text and goes out through the text overload.
            /// </summary>
            public override void OnData(int Column, int Row, DateTime? Value)
            {
                if (Column == _valCol)
                {
                    _txtVal = Value.HasValue ? Value.Value.ToString(_currentCulture.DateTimeFormat.ShortDatePattern, _currentCulture) : null;
                }
                else
                {
                    AddProperty(Column, Value.HasValue ? Value.Value.ToString(_currentCulture.DateTimeFormat.ShortDatePattern, _currentCulture) : null);
                }

                if (Column == _columns.Count - 1)
                {
                    OutputCell();
                }
            }

            private void AddProperty(int col, string value)
            {
                if (_props == null)
                {
                    _props = new OrderedDictionary<string, string>();
                }
                _props[_columns[col].FieldName] = value;
            }

            /// <summary>
            /// A number takes priority over text. Per-row values and properties are then cleared so
            /// the next row starts empty. _fmtStr and _cellIndex are instead overwritten by the
            /// next row that carries those columns.
            /// </summary>
            private void OutputCell()
            {
                if (_dblVal != null)
                {
                    _handler.OnCell(_cellIndex, _dblVal, _fmtStr, _props);
                }
                else if (_txtVal != null)
                {
                    _handler.OnCell(_cellIndex, _txtVal, _props);
                }
                else if (_errDesc != null || _errNo != 0L)
                {
                    _handler.OnCell(_cellIndex, _errNo, _errDesc, _props);
                }

                _dblVal = null;
                _txtVal = null;
                _errNo = 0L;
                _errDesc = null;
                _props = null;
            }

            public override void OnEnd()
            {
                _handler.OnAfterCells();
            }
        }

        /// <summary>
        /// Chosen when the axes yield no tuples. It ignores every row and only reports the start
        /// and end of the cell phase, so the handler still gets OnBeforeCells and OnAfterCells.
        /// </summary>
        private class DummyCellsRowsetHandler : RowsetReaderHandler
        {
            private QueryReaderHandler _handler;

            internal DummyCellsRowsetHandler(QueryReaderHandler handler)
            {
                _handler = handler;
            }
            public override bool ReadHeaders { get { return true; } }
            public override bool ReadData { get { return true; } }

            public override void OnBegin()
            {
                _handler.OnBeforeCells();
            }

            public override void OnEnd()
            {
                _handler.OnAfterCells();
            }
        }
        /// <summary>
        /// Collects a rowset as dictionaries keyed by field name, converting every value to a
        /// string. Booleans go through BoolToSchemaString, dates use yyyy-MM-dd HH:mm:ss, and
        /// numbers use the invariant culture, so 2.5 becomes "2.5". Metadata is created in OnBegin
        /// and is null until the reader starts.
        /// </summary>
        private class MetadataReaderHandler : RowsetReaderHandler
        {
            private DataAccessor _accessor;
            private List<RowsetColumn> _columns;
            private Dictionary<string, string> _currentRow;

            internal List<Dictionary<string, string>> Metadata { get; private set; }
            internal MetadataReaderHandler(DataAccessor accessor)
            {
                _accessor = accessor;
            }
            public override bool ReadHeaders { get { return true; } }
            public override bool ReadData { get { return true; } }

            public override void OnBegin()
            {
                Metadata = new List<Dictionary<string, string>>();
                _columns = new List<RowsetColumn>();
            }

            public override void OnHeader(RowsetColumn Column)
            {
                _columns.Add(Column);
            }

            public override void OnData(int Column, int Row, bool? Value)
            {
                OnData(Column, Row, Value == null ? null : AccessorBase.BoolToSchemaString(Value.Value));
            }

            public override void OnData(int Column, int Row, DateTime? Value)
            {
                OnData(Column, Row, Value == null ? null : Value.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }

            public override void OnData(int Column, int Row, double? Value)
            {
                OnData(Column, Row, Value == null ? null : Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// Column 0 starts a new row from CreateMetadataDictionary, and later columns fill it.
            /// A repeated field name overwrites the earlier value.
            /// </summary>
            public override void OnData(int Column, int Row, string Value)
            {
                if (Column == 0)
                {
                    _currentRow = _accessor.CreateMetadataDictionary();
                    Metadata.Add(_currentRow);
                }
                _currentRow[_columns[Column].FieldName] = Value;
            }
        }
        /// <summary>
        /// Turns each axis member into a member schema row. The four Props entries are read by
        /// position and match the DIMENSION_UNIQUE_NAME, HIERARCHY_UNIQUE_NAME, PARENT_UNIQUE_NAME,
        /// CHILDREN_CARDINALITY order requested in QueryToMembers. MEMBER_TYPE is always the
        /// regular member type.
        /// </summary>
        private class MemberReaderHandler : QueryReaderHandler
        {
            private DataAccessor _accessor;
            private string _type;
            public List<Dictionary<string, string>> Members { get; private set; }

            internal MemberReaderHandler(DataAccessor accessor)
            {
                _accessor = accessor;
                _type = ((int)TalmeVio.View.MemberType.MDMEMBER_TYPE_REGULAR).ToString(System.Globalization.CultureInfo.InvariantCulture);
                Members = new List<Dictionary<string, string>>();
            }

            public override bool ReadAxes { get { return true; } }

            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Props)
            {
                var row = _accessor.CreateMetadataDictionary();
                row["MEMBER_UNIQUE_NAME"] = UniqueName;
                row["MEMBER_CAPTION"] = Caption;
                row["LEVEL_NUMBER"] = LevelNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
                row["LEVEL_UNIQUE_NAME"] = LevelName;
                row["MEMBER_TYPE"] = _type;
                row["DIMENSION_UNIQUE_NAME"] = Props[0];
                row["HIERARCHY_UNIQUE_NAME"] = Props[1];
                row["PARENT_UNIQUE_NAME"] = Props[2];
                row["CHILDREN_CARDINALITY"] = Props[3];
                // Only the exact text "0" means no children, so a null or any other cardinality
                // counts as having children.
                row["CALROTIA_HAS_CHILDREN"] = AccessorBase.BoolToSchemaString(Props[3] != "0");
                Members.Add(row);
            }
        }

        /// <summary>
        /// Relational SQL accessor for SAP HANA. It builds HANA connection strings from
        /// multidimensional connections and sets session context with SET statements. It turns
        /// driver tracing and pool clearing on or off from SapHanaSettings, and runs an MDX cellset
        /// as a series of MDX commands on one open connection.
        /// </summary>
        private class RelationalDataAccessor : Sql.DataAccessor
        {
            /// <summary>
            /// Static, so tracing state is shared by every accessor in the process, matching the
            /// static HanaSqlTrace calls.
            /// </summary>
            private static bool _tracing = false;
            /// <summary>
            /// Process-wide cache of connection-string keyword checks. Each keyword is checked once
            /// by reflection, and both true and false answers are kept.
            /// </summary>
            private static ConcurrentDictionary<string, bool> _keywordValidity = new ConcurrentDictionary<string, bool>();

            internal RelationalDataAccessor(System.Globalization.CultureInfo currentCulture) : base(currentCulture)
            {
            }

            /// <summary>
            /// With SapHanaSettings and a non-empty LogPath, tracing is restarted with that file
            /// and SQL tracing on. Otherwise tracing is switched off, but only if an accessor in
            /// this process had switched it on.
            /// </summary>
            internal void SettingsChanged()
            {
                if (Settings is SapHanaSettings settings)
                {
                    if (settings.LogPath?.IsNullOrEmpty()==false)
                    {
                        Sap.Data.Hana.HanaSqlTrace.Disable();
                        Sap.Data.Hana.HanaSqlTrace.SetTraceOption("FILENAME", settings.LogPath);
                        Sap.Data.Hana.HanaSqlTrace.SetTraceOption("SQL", "TRUE");
                        Sap.Data.Hana.HanaSqlTrace.Enable();
                        _tracing = true;
                        return;
                    }
                }
                if (_tracing)
                {
                    Sap.Data.Hana.HanaSqlTrace.Disable();
                    _tracing = false;
                }
            }

            /// <summary>
            /// Pools are cleared only when server sessions are not kept and the settings request
            /// it. ClearAllPools affects every pooled HANA connection in the process, not just this
            /// accessor's.
            /// </summary>
            internal void CloseConnections(bool keepServerSessions, bool keepClientSessions)
            {
                if (!keepServerSessions)
                {
                    if (Settings is SapHanaSettings settings && settings.CloseConnectionPools)
                    {
                        Sap.Data.Hana.HanaConnection.ClearAllPools();
                    }
                }
            }

            /// <summary>
            /// No database list is offered for HANA.
            /// </summary>
            protected override List<string> GetDatabases(RelationalConnection conn, System.Data.Common.DbConnection connection)
            {
                return new List<string>();
            }


            /// <summary>
            /// A query's own relational connection takes priority; otherwise one is built from its
            /// multidimensional connection.
            /// </summary>
            public override RelationalConnection GetRelationalConnection(ITableQuery Query)
            {
                return Query.RelationalConnection ?? GetRelationalConnection(Query.Connection);
            }

            /// <summary>
            /// The connection string comes from XL3ConnectionString when present, otherwise from
            /// Server and CALROTIA_SAP_DATABASE. Credentials are attached for prompting when a
            /// password is required. Properties are copied when their name starts with CALROTIA or
            /// the HANA builder knows the keyword. Pooling is switched off unless the settings
            /// allow it or a Pooling property was given. A non-empty catalog becomes the
            /// MDX_CURRENT_CATALOG context entry, which ApplyContext turns into a SET statement.
            /// </summary>
            public RelationalConnection GetRelationalConnection(Connection conn)
            {
                Sap.Data.Hana.HanaConnectionStringBuilder builder;

                // A full connection string in XL3ConnectionString takes precedence. In that case
                // Server and CALROTIA_SAP_DATABASE from the connection are not applied.
                if (conn.Properties.TryGetValue("XL3ConnectionString", out string connstr))
                {
                    builder = new Sap.Data.Hana.HanaConnectionStringBuilder(connstr);
                }
                else
                {
                    builder = new Sap.Data.Hana.HanaConnectionStringBuilder();

                    if (conn.Server != null)
                    {
                        builder.Server = conn.Server.Value;
                    }

                    if (conn.Properties.TryGetValue("CALROTIA_SAP_DATABASE", out string database))
                    {
                        builder.Database = database;
                    }
                }
                
                var relconn = new RelationalConnection(RelationalConnectionType.SapHana, new StringVariable(builder.ToString()));
                if (conn.RequiresPassword.Value)
                {
                    relconn.PromptCredentials = true;
                    relconn.PromptedUserID = conn.UserID;
                    relconn.PromptedPassword = conn.Password;
                }

                foreach (var kvp in conn.Properties)
                {
                    // now that the connection string builder uses reflection, we must first check whether the property is valid
                    if (kvp.Key.StartsWith("CALROTIA") || ConnectionPropertyIsValid(builder, kvp.Key))
                    {
                        relconn.Properties[kvp.Key] = kvp.Value;
                    }
                }

                if (Settings is SapHanaSettings settings && !settings.UseConnectionPool)
                {
                    if (!relconn.Properties.ContainsKey("Pooling"))
                    {
                        relconn.Properties["Pooling"] = "False";
                    }
                }

                relconn.CommandTimeout = conn.CommandTimeout;

                if(!conn.Database.Value.IsNullOrEmpty())
                {
                    relconn.Context.Add("MDX_CURRENT_CATALOG", conn.Database.Value, false);
                }

                return relconn;
            }

            /// <summary>
            /// Asks the driver's builder, by reflecting on a method named FindConnectionOptions,
            /// whether it knows the keyword; a non-null result means valid. A missing method or any
            /// exception counts as invalid, and that answer is cached as well. Under concurrent
            /// first use, GetOrAdd may run the check more than once, which only repeats the lookup.
            /// </summary>
            private static bool ConnectionPropertyIsValid(Sap.Data.Hana.HanaConnectionStringBuilder builder, string keyword)
            {
                return _keywordValidity.GetOrAdd(keyword, _ =>
                {
                    var valid = false;
                    try
                    {
                        var method = builder.GetType().GetMethod("FindConnectionOptions", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (method != null)
                        {
                            valid = method.Invoke(builder, new object[] { keyword }) != null;
                        }
                    }
                    catch
                    {
                        // if the reflection breaks, treat the keyword as invalid
                        valid = false;
                    }
                    return valid;
                });
            }
            /// <summary>
            /// Sends one SET statement per context entry, with the key and value escaped by a fresh
            /// SqlGenerator. For example, the MDX_CURRENT_CATALOG entry from
            /// GetRelationalConnection becomes SET &lt;escaped name&gt; = &lt;escaped catalog&gt;.
            /// Entries run in context order.
            /// </summary>
            protected override void ApplyContext(RelationalConnection conn, System.Data.Common.DbConnection dbconn)
            {
                var tsql = new SqlGenerator(_currentCulture);
                foreach (var kvp in conn.Context)
                {
                    var key = tsql.EscapeValue(kvp.Key);
                    var obj = tsql.EscapeValueToSqlString(kvp.Value.Value);
                    var sql = "SET " + key + " = " + obj;
                    _logger.Verbose("Setting session context {sql}", sql);
                    using (var cmd = CreateAndConfigureCommand(conn, dbconn, sql))
                    using (BeginCommandExecution(cmd))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            /// <summary>
            /// Runs one MDX query as a server request on one open connection. The first command
            /// must return a single cell holding the request id, or a DataException carrying the
            /// MDX is thrown. The id then drives the axis info command, one axis data command per
            /// axis and the cell data command, each only when the handler wants it. OnBegin is
            /// called before the connection opens, and OnEnd only after all steps succeed.
            /// </summary>
            internal void ExecuteMdxCellset(RelationalConnection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null)
            {
                using (AccessData())
                {
                    Handler.OnBegin();
                    using (var conn = SetupConnection(Conn))
                    {
                        Open(Conn, conn);
                        string requestId = null;
                        try
                        {
                            var handler = new RowsetReader();
                            using (var cmd = CreateAndConfigureCommand(Conn, conn, "MDX " + Mdx))
                            using (BeginCommandExecution(cmd))
                            {
                                ExecuteCommand(cmd, handler);
                            }
                            if (handler.Rowset.Data.Count != 1 || handler.Rowset.Data[0].Length != 1)
                            {
                                throw new DataException("Error running mdx" + Environment.NewLine + Environment.NewLine + Mdx);
                            }
                            requestId = (string)handler.Rowset.Data[0][0];

                            var axesCount = -1;
                            // Axis data is read when the handler wants either axis info or axis
                            // members, because both are replayed from the same axis rowsets.
                            if (Handler.ReadAxesInfo || Handler.ReadAxes)
                            {
                                // first get axes info
                                var axisinfohandler = new AxisInfoRowsetHandler();
                                using (var cmd = CreateAndConfigureCommand(Conn, conn, "MDX GET_AXISINFO " + requestId))
                                using (BeginCommandExecution(cmd))
                                {
                                    ExecuteCommand(cmd, axisinfohandler);
                                }
                                var axis = new AxisRowsetHandler[axisinfohandler.AxisInfos.Count];
                                for (var i = 0; i < axisinfohandler.AxisInfos.Count; ++i)
                                {
                                    var axishandler = new AxisRowsetHandler(_currentCulture, axisinfohandler.AxisInfos[i]);
                                    axis[i] = axishandler;
                                    using (var cmd = CreateAndConfigureCommand(Conn, conn, "MDX GET_AXISDATA " + i + " " + requestId))
                                    using (BeginCommandExecution(cmd))
                                    {
                                        ExecuteCommand(cmd, axishandler);
                                    }
                                }
                                OutputAxesInfo(Handler, axis);
                                OutputAxes(Handler, axis);
                                // axesCount is the product of the tuple counts across axes: 3 row
                                // tuples and 4 column tuples give 12. No axes, or any axis with no
                                // tuples, gives 0 and selects DummyCellsRowsetHandler. When axes
                                // were not read it stays -1, and the full cell handler is used.
                                axesCount = axis.Length == 0 ? 0 : axis.Aggregate(1, (n, ax) => n * ax.Tuples.Count);
                            }
                            if (Handler.ReadCellData)
                            {
                                RowsetReaderHandler cellhandler = (axesCount == 0) ? new DummyCellsRowsetHandler(Handler) : new CellsRowsetHandler(_currentCulture, Handler);
                                using (var cmd = CreateAndConfigureCommand(Conn, conn, "MDX GET_CELLDATA " + requestId))
                                using (BeginCommandExecution(cmd))
                                {
                                    ExecuteCommand(cmd, cellhandler);
                                }
                            }
                        }
                        finally
                        {
                            // close the request
                            if (requestId != null)
                            {
                                // Closing is attempted whenever a request id was obtained. Its own
                                // failure is swallowed, so an exception from the steps above is
                                // the one that propagates.
                                try
                                {
                                    using (var cmd = CreateAndConfigureCommand(Conn, conn, "MDX CLOSE REQUEST " + requestId))
                                    using (BeginCommandExecution(cmd))
                                    {
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    Handler.OnEnd();
                }
            }

            /// <summary>
            /// Replays the headers as one OnAxesInfo call per hierarchy, axis by axis.
            /// SystemMemberPropertyQueryReaderHandler depends on this order to count dimensions.
            /// </summary>
            private static void OutputAxesInfo(QueryReaderHandler Handler, AxisRowsetHandler[] axes)
            {
                if (Handler.ReadAxesInfo)
                {
                    Handler.OnBeforeAxesInfo();
                    for (var ax = 0; ax < axes.Length; ++ax)
                    {
                        foreach (var hier in axes[ax].Hierarchies)
                        {
                            Handler.OnAxesInfo(ax, hier.UniqueName, hier.Properties);
                        }
                    }
                    Handler.OnAfterAxesInfo();
                }
            }
            /// <summary>
            /// Replays every member of every tuple, axis by axis and tuple by tuple, passing each
            /// member's position in its tuple as the dimension index.
            /// </summary>
            private static void OutputAxes(QueryReaderHandler Handler, AxisRowsetHandler[] axes)
            {
                if (Handler.ReadAxes)
                {
                    Handler.OnBeforeAxes();

                    var filters = Handler.ReadAxesFilters;
                    for (var ax = 0; ax < axes.Length; ++ax)
                    {
                        var axis = axes[ax];
                        for (var tp = 0; tp < axis.Tuples.Count; ++tp)
                        {
                            var tuple = axis.Tuples[tp];
                            for (var dim = 0; dim < tuple.Length; ++dim)
                            {
                                var mem = tuple[dim];
                                Handler.OnAxes(ax, dim, mem.UniqueName, mem.Caption, mem.LevelName, mem.LevelNumber, mem.DisplayInfo, mem.Properties);
                            }
                        }
                    }
                    Handler.OnAfterAxes();
                }
            }
        }

        /// <summary>
        /// Variant that talks to HANA through the Sap.Data.Hana ADO.NET driver. It builds the
        /// connection string, creates HANA connections, commands and parameters, and wraps readers
        /// so HanaDecimal values come back as decimal.
        /// </summary>
        private class AdoNetRelationalDataAccessor : RelationalDataAccessor
        {
            internal AdoNetRelationalDataAccessor(System.Globalization.CultureInfo currentCulture) : base(currentCulture)
            {
            }

            /// <summary>
            /// When the server has no ':', a port is derived as "3" plus the two-digit instance
            /// number plus "13" for multi-tenant or "15" otherwise. Example: instance "00" without
            /// multi-tenant gives server:30015, and instance "2" with multi-tenant gives
            /// server:30213. A missing or unparsable instance counts as 0. Credentials are added
            /// only when requested and when the connection prompts for them.
            /// </summary>
            protected override System.Data.Common.DbConnectionStringBuilder BuildConnectionString(RelationalConnection Conn, bool withCredentials)
            {
                var builder = new Sap.Data.Hana.HanaConnectionStringBuilder();

                var serv = Conn.Server;
                if (!serv.Contains(":"))
                {
                    // assume the user hasn't specified a port
                    Conn.Properties.TryGetValue("CALROTIA_INSTANCE_NUM", out string instance);
                    Conn.Properties.TryGetValue("CALROTIA_MULTI_TENANT", out string multitenant);
                    Conn.Properties.TryGetValue("CALROTIA_SAP_DATABASE", out string database);

                    var inum = 00;
                    int.TryParse(instance, out inum);
                    var multi = SerialisableObject.IsTrue(multitenant);
                    var port = "3" + inum.ToString("00") + (multi ? "13" : "15");
                    serv = Conn.Server + ":" + port;
                    // The database is set only on this derived-port path and only for
                    // multi-tenant. A server given with an explicit port gets no database from
                    // CALROTIA_SAP_DATABASE here.
                    if (multi && !string.IsNullOrEmpty(database))
                    {
                        builder.Database = database;
                    }
                }

                builder.Server = serv;

                if (withCredentials)
                {
                    if (Conn.PromptCredentials)
                    {
                        builder.UserName = Conn.PromptedUserID;
                        builder.Password = Conn.PromptedPassword;
                    }
                }
                return builder;
            }
            /// <summary>
            /// Encrypt is appended to the base connection string. Its value is "true" whenever
            /// HanaAlwaysEncrypt is set, and otherwise the CALROTIA_ENCRYPT property value as
            /// given.
            /// </summary>
            protected override System.Data.Common.DbConnection CreateConnection(RelationalConnection conn)
            {
                var connstr = GetConnectionString(conn, true);
                // HanaAlwaysEncrypt forces encryption of hana connections
                if (conn.Properties.ContainsKey("CALROTIA_ENCRYPT") || DataAccessorBase.HanaAlwaysEncrypt)
                {
                    connstr += ";Encrypt=" + (DataAccessorBase.HanaAlwaysEncrypt ? "true" : conn.Properties["CALROTIA_ENCRYPT"]);
                }
                return new Sap.Data.Hana.HanaConnection(connstr);
            }

            protected override System.Data.Common.DbCommand CreateCommand(RelationalConnection Conn, System.Data.Common.DbConnection conn, string strSQL)
            {
                return new Sap.Data.Hana.HanaCommand(strSQL, (Sap.Data.Hana.HanaConnection)conn);
            }

            /// <summary>
            /// Every reader is wrapped, so decimal values are converted before callers see them.
            /// </summary>
            protected override System.Data.Common.DbDataReader ExecuteReaderImpl(System.Data.Common.DbCommand com)
            {
                return new DataReader((Sap.Data.Hana.HanaDataReader)com.ExecuteReader());
            }

            /// <summary>
            /// DbDataReader that forwards to the driver reader. The two indexers, GetValue and
            /// GetDecimal convert HanaDecimal to decimal, and the other members forward unchanged.
            /// </summary>
            private class DataReader : System.Data.Common.DbDataReader
            {
                private Sap.Data.Hana.HanaDataReader _reader;

                internal DataReader(Sap.Data.Hana.HanaDataReader reader)
                {
                    _reader = reader;
                }

                /// <summary>
                /// Only a runtime type of exactly HanaDecimal is converted; DBNull and other values
                /// pass through.
                /// </summary>
                private static object CheckForHanaDecimal(object o)
                {
                    if (o.GetType() == typeof(Sap.Data.Hana.HanaDecimal))
                    {
                        return ((Sap.Data.Hana.HanaDecimal)o).ToDecimal();
                    }
                    else
                    {
                        return o;
                    }
                }

                #region overridden methods

                public override object this[int ordinal]
                {
                    get { return CheckForHanaDecimal(_reader[ordinal]); }
                }

                public override object this[string name]
                {
                    get { return CheckForHanaDecimal(_reader[name]); }
                }
                public override int Depth
                {
                    get { return _reader.Depth; }
                }

                public override int FieldCount
                {
                    get { return _reader.FieldCount; }
                }

                public override bool HasRows
                {
                    get { return _reader.HasRows; }
                }

                public override bool IsClosed
                {
                    get { return _reader.IsClosed; }
                }

                public override int RecordsAffected
                {
                    get { return _reader.RecordsAffected; }
                }

                public override int VisibleFieldCount
                {
                    get { return _reader.VisibleFieldCount; }
                }

                public override void Close()
                {
                    base.Close();
                }

                public override bool GetBoolean(int ordinal)
                {
                    return _reader.GetBoolean(ordinal);
                }

                public override byte GetByte(int ordinal)
                {
                    return _reader.GetByte(ordinal);
                }

                public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
                {
                    return _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
                }

                public override char GetChar(int ordinal)
                {
                    return _reader.GetChar(ordinal);
                }

                public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
                {
                    return _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
                }

                public override string GetDataTypeName(int ordinal)
                {
                    return _reader.GetDataTypeName(ordinal);
                }

                public override DateTime GetDateTime(int ordinal)
                {
                    return _reader.GetDateTime(ordinal);
                }

                public override decimal GetDecimal(int ordinal)
                {
                    var o = _reader[ordinal];
                    // Reads the raw value first, so a HanaDecimal is converted with ToDecimal and
                    // other values use the driver's GetDecimal.
                    return o.GetType() == typeof(Sap.Data.Hana.HanaDecimal) ? ((Sap.Data.Hana.HanaDecimal)o).ToDecimal() : _reader.GetDecimal(ordinal);
                }

                public override double GetDouble(int ordinal)
                {
                    return _reader.GetDouble(ordinal);
                }

                public override System.Collections.IEnumerator GetEnumerator()
                {
                    return _reader.GetEnumerator();
                }

                public override Type GetFieldType(int ordinal)
                {
                    return _reader.GetFieldType(ordinal);
                }

                public override T GetFieldValue<T>(int ordinal)
                {
                    return _reader.GetFieldValue<T>(ordinal);
                }

                public override System.Threading.Tasks.Task<T> GetFieldValueAsync<T>(int ordinal, System.Threading.CancellationToken cancellationToken)
                {
                    return _reader.GetFieldValueAsync<T>(ordinal, cancellationToken);
                }

                public override float GetFloat(int ordinal)
                {
                    return _reader.GetFloat(ordinal);
                }

                public override Guid GetGuid(int ordinal)
                {
                    return _reader.GetGuid(ordinal);
                }

                public override Int16 GetInt16(int ordinal)
                {
                    return _reader.GetInt16(ordinal);
                }

                public override Int32 GetInt32(int ordinal)
                {
                    return _reader.GetInt32(ordinal);
                }

                public override Int64 GetInt64(int ordinal)
                {
                    return _reader.GetInt64(ordinal);
                }

                public override string GetName(int ordinal)
                {
                    return _reader.GetName(ordinal);
                }

                public override int GetOrdinal(string name)
                {
                    return _reader.GetOrdinal(name);
                }

                public override Type GetProviderSpecificFieldType(int ordinal)
                {
                    return _reader.GetProviderSpecificFieldType(ordinal);
                }

                public override object GetProviderSpecificValue(int ordinal)
                {
                    return _reader.GetProviderSpecificValue(ordinal);
                }

                public override int GetProviderSpecificValues(object[] values)
                {
                    return _reader.GetProviderSpecificValues(values);
                }

                public override System.Data.DataTable GetSchemaTable()
                {
                    return _reader.GetSchemaTable();
                }

                public override System.IO.Stream GetStream(int ordinal)
                {
                    return _reader.GetStream(ordinal);
                }

                public override string GetString(int ordinal)
                {
                    return _reader.GetString(ordinal);
                }

                public override System.IO.TextReader GetTextReader(int ordinal)
                {
                    return _reader.GetTextReader(ordinal);
                }

                public override object GetValue(int ordinal)
                {
                    return CheckForHanaDecimal(_reader.GetValue(ordinal));
                }

                public override int GetValues(object[] values)
                {
                    return _reader.GetValues(values);
                }

                public override bool IsDBNull(int ordinal)
                {
                    return _reader.IsDBNull(ordinal);
                }

                public override System.Threading.Tasks.Task<bool> IsDBNullAsync(int ordinal, System.Threading.CancellationToken cancellationToken)
                {
                    return _reader.IsDBNullAsync(ordinal, cancellationToken);
                }

                public override bool NextResult()
                {
                    return _reader.NextResult();
                }

                public override System.Threading.Tasks.Task<bool> NextResultAsync(System.Threading.CancellationToken cancellationToken)
                {
                    return _reader.NextResultAsync(cancellationToken);
                }

                public override bool Read()
                {
                    return _reader.Read();
                }

                public override System.Threading.Tasks.Task<bool> ReadAsync(System.Threading.CancellationToken cancellationToken)
                {
                    return _reader.ReadAsync(cancellationToken);
                }

                /// <summary>
                /// Disposing the wrapper also disposes the driver reader.
                /// </summary>
                protected override void Dispose(bool disposing)
                {
                    base.Dispose(disposing);
                    if (disposing)
                    {
                        _reader?.Dispose();
                    }
                }

                #endregion
            }

            /// <summary>
            /// A null value becomes DBNull.Value, so the driver receives an SQL NULL.
            /// </summary>
            protected override void AddParam(System.Data.Common.DbCommand com, string name, object paramvalue)
            {
                var obj = paramvalue == null ? DBNull.Value : paramvalue;
                var p = new Sap.Data.Hana.HanaParameter(name, obj);
                ((Sap.Data.Hana.HanaCommand)com).Parameters.Add(p);
            }

            /// <summary>
            /// Dummy parameters are typed Char and always carry DBNull.Value.
            /// </summary>
            protected override void AddDummyParam(System.Data.Common.DbCommand com, string name, object paramvalue)
            {
                var p = new Sap.Data.Hana.HanaParameter(name, Sap.Data.Hana.HanaDbType.Char);
                p.Value = DBNull.Value;
                ((Sap.Data.Hana.HanaCommand)com).Parameters.Add(p);
            }
        }
        #endregion
    }
}
