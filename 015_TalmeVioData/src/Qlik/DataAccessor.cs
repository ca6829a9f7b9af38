using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Qlik.Engine;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Qlik.QlikReportDefinition;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Qlik
{
    /// <summary>
    /// The Qlik Sense engine client: a connection's server is the engine's address and its database the app, opened
    /// through the Qlik engine API (Qlik.Engine) with the token the connection's sign-in put on it. The app's data
    /// model (tables and fields) and library (master measures, drill-down dimensions) are its metadata, from which a
    /// pivot database is built (<see cref="PivotDatabaseBuilder"/>); a report runs as a pivot table session object
    /// (<see cref="MultidimensionalReportExecutor"/>). It also reads the Qlik report definitions that workbooks keep
    /// (<see cref="TryReadCustomXml"/>), and keeps their hypercube definitions as JSON.
    /// </summary>
    public class DataAccessor : DataAccessorBase
    {
        /// <summary>The table that holds the app's master measures.</summary>
        internal const string MeasuresTableName = "Measures";

        /// <summary>The most cells the engine gives in one page of hypercube data.</summary>
        private const int MaxCellsPerPage = 10000;

        private readonly ConcurrentDictionary<string, AppInfo> _apps = new ConcurrentDictionary<string, AppInfo>();

        /// <summary>The element numbers of the special cells (totals, nulls) met in results, by hierarchy and member name.</summary>
        private readonly ConcurrentDictionary<(string, string, string), int> _specialCells = new ConcurrentDictionary<(string, string, string), int>();

        internal static ITalmeVioLogger StaticLogger => ServiceProvider.Current.GetInstance<ITalmeVioLogger>();

        public DataAccessor(CultureInfo currentCulture)
            : base(currentCulture, null, null, null)
        {
        }

        #region JSON and report XML

        public static string GetJson(object obj, bool prettyPrint)
        {
            return JsonConvert.SerializeObject(obj, prettyPrint ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        internal static T CloneUsingJson<T>(object obj)
        {
            return FromJson<T>(GetJson(obj, false));
        }

        /// <summary>
        /// Reads a Qlik set function of a report's XML (qlikdimfunc, qlikaxisfunc); false for any other element.
        /// </summary>
        public static bool TryReadCustomXml(ISerialisableObject sender, XmlReader reader, out object obj)
        {
            switch (reader.LocalName)
            {
                case "qlikdimfunc":
                    var dimensionFunction = new QlikDimensionFunction();
                    dimensionFunction.ReadXml(reader);
                    obj = dimensionFunction;
                    return true;
                case "qlikaxisfunc":
                    var axisFunction = new QlikAxisFunction();
                    axisFunction.ReadXml(reader);
                    obj = axisFunction;
                    return true;
                default:
                    obj = null;
                    return false;
            }
        }

        #endregion

        #region The app

        /// <summary>
        /// The connection's open app, opened on first use and kept until the connection is closed.
        /// </summary>
        internal AppInfo GetAppInfo(Connection conn)
        {
            return _apps.GetOrAdd(conn.GetConnectionKey(), k => new AppInfo(OpenApp(conn)));
        }

        private static IApp OpenApp(Connection conn)
        {
            var location = Location.FromUri(new Uri(conn.Server.Value));
            if (conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var token) && !string.IsNullOrEmpty(token))
            {
                location.CustomHttpHeaders["Authorization"] = "Bearer " + token;
            }
            return location.App(conn.Database.Value);
        }

        protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
        {
            foreach (var key in _apps.Keys.ToList())
            {
                if (_apps.TryRemove(key, out var app))
                    app.Dispose();
            }
        }

        protected override void CloseConnection(Connection Conn, bool keepSessions)
        {
            if (_apps.TryRemove(Conn.GetConnectionKey(), out var app))
                app.Dispose();
        }

        #endregion

        #region Metadata

        protected override List<Dictionary<string, string>> RetrieveTables(Connection Conn)
        {
            var app = GetAppInfo(Conn).App;
            var names = app.GetTablesAndKeys().Select(t => t.Name).ToList();
            if (app.GetMasterMeasures().Any())
            {
                names.Add(MeasuresTableName);
            }

            return names.Select((name, idx) =>
            {
                var table = CreateMetadataDictionary();
                table["XL3_TABLE_NAME"] = name;
                table["XL3_TABLE_CAPTION"] = name;
                table["XL3_TABLE_QUERY_NAME"] = name;
                table["XL3_TABLE_INDEX"] = idx.ToString(CultureInfo.InvariantCulture);
                table["XL3_TABLE_HIDDEN"] = BoolToSchemaString(false);
                table["XL3_KEY_COLUMN"] = null;
                return table;
            }).ToList();
        }

        /// <summary>
        /// The fields of each table (a field tagged $numeric or $timestamp keeps that type, $hidden hides it) and the
        /// master measures, in the measures table.
        /// </summary>
        protected override List<Dictionary<string, string>> RetrieveColumns(Connection Conn)
        {
            var app = GetAppInfo(Conn).App;
            var columns = new List<Dictionary<string, string>>();
            foreach (var table in app.GetTablesAndKeys())
            {
                var idx = 0;
                foreach (var field in table.Fields)
                {
                    var tags = field.Tags?.ToList() ?? new List<string>();
                    var dataType = tags.Contains("$timestamp") || tags.Contains("$date") ? DataTypes.DateTime : tags.Contains("$numeric") ? DataTypes.Numeric : DataTypes.String;
                    var column = CreateColumn(table.Name, field.Name, field.Name, TableColumnTypes.Standard, dataType, idx++, tags.Contains("$hidden"));
                    column["QLIK_TAGS"] = string.Join(",", tags);
                    column["QLIK_ORIGIN_TABLE"] = table.Name;
                    column["QLIK_ORIGIN_FIELD"] = field.Name;
                    columns.Add(column);
                }
            }

            var m = 0;
            foreach (var measure in app.GetMasterMeasures())
            {
                var column = CreateColumn(MeasuresTableName, measure.Title, measure.Title, TableColumnTypes.Measure, DataTypes.Numeric, m++, false);
                column["XL3_FORMAT_STRING"] = measure.FormatString;
                column["QLIK_ID"] = measure.Id;
                column["QLIK_MEASURE_DEF"] = measure.Def;
                column["QLIK_TABLE_AND_COLUMN_QUERY_NAME"] = column["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
                columns.Add(column);
            }
            return columns;
        }

        private Dictionary<string, string> CreateColumn(string table, string name, string caption, TableColumnTypes type, DataTypes dataType, int idx, bool hidden)
        {
            var column = CreateMetadataDictionary();
            column["XL3_TABLE_NAME"] = table;
            column["XL3_COLUMN_NAME"] = name;
            column["XL3_COLUMN_CAPTION"] = caption;
            column["XL3_COLUMN_DATATYPE"] = dataType.ToString();
            // Qlik expressions name a field in brackets, e.g. Sum([Sales]).
            column["XL3_COLUMN_QUERY_NAME"] = GetColumnQueryName(name);
            column["XL3_TABLE_AND_COLUMN_QUERY_NAME"] = GetColumnQueryName(table, name, type);
            column["XL3_FORMAT_STRING"] = null;
            column["XL3_COLUMN_INDEX"] = idx.ToString(CultureInfo.InvariantCulture);
            column["XL3_COLUMN_HIDDEN"] = BoolToSchemaString(hidden);
            column["XL3_COLUMN_USAGE"] = ((int)type).ToString(CultureInfo.InvariantCulture);
            column["XL3_COLUMN_DISPLAYFOLDER"] = null;
            return column;
        }

        /// <summary>
        /// The master dimensions, each a table hierarchy (on the table of its first field) whose levels are its fields.
        /// </summary>
        protected override void RetrieveTableHierarchiesAndLevels(Connection Conn, out List<Dictionary<string, string>> hiers, out List<Dictionary<string, string>> levels)
        {
            var app = GetAppInfo(Conn).App;
            var tableOfField = new Dictionary<string, string>();
            foreach (var table in app.GetTablesAndKeys())
                foreach (var field in table.Fields)
                    tableOfField[field.Name] = tableOfField.TryGetValue(field.Name, out var t) ? t : table.Name;

            hiers = new List<Dictionary<string, string>>();
            levels = new List<Dictionary<string, string>>();
            foreach (var dimension in app.GetMasterDimensions())
            {
                var fields = dimension.FieldDefs.Select(f => f.TrimStart('=')).ToList();
                var labels = dimension.FieldLabels?.ToList() ?? new List<string>();
                if (fields.Count == 0 || !tableOfField.TryGetValue(fields[0], out var tableName))
                    continue;

                var hier = CreateMetadataDictionary();
                hier["XL3_TABLEHIER_TABLENAME"] = tableName;
                hier["XL3_TABLEHIER_NAME"] = dimension.Title;
                hier["XL3_TABLEHIER_CAPTION"] = dimension.Title;
                hier["QLIK_ID"] = dimension.Id;
                hiers.Add(hier);

                for (var i = 0; i < fields.Count; i++)
                {
                    var level = CreateMetadataDictionary();
                    level["XL3_TABLEHIERLVL_TABLENAME"] = tableName;
                    level["XL3_TABLEHIERLVL_HIERNAME"] = dimension.Title;
                    level["XL3_TABLEHIERLVL_NAME"] = i < labels.Count && !string.IsNullOrEmpty(labels[i]) ? labels[i] : fields[i];
                    level["XL3_TABLEHIERLVL_ORDINAL"] = i.ToString(CultureInfo.InvariantCulture);
                    level["QLIK_ORIGIN_TABLE"] = tableOfField.TryGetValue(fields[i], out var t) ? t : tableName;
                    level["QLIK_ORIGIN_FIELD"] = fields[i];
                    levels.Add(level);
                }
            }
        }

        /// <summary>
        /// The engine associates tables through their common fields itself: no relationships are declared.
        /// </summary>
        protected override List<Dictionary<string, string>> RetrieveRelationships(Connection Conn)
        {
            return new List<Dictionary<string, string>>();
        }

        public override bool TryGetPivotDataDefinition(Connection Conn, out PivotDefinition.Database Db)
        {
            Db = new PivotDatabaseBuilder(this).BuildDatabase(Conn);
            return true;
        }

        public override QueryTypes GetUsableQueryTypes(Connection Conn)
        {
            return QueryTypes.Multidimensional;
        }

        /// <summary>
        /// The report dimension a hypercube dimension definition stands for: the master dimension it names, else the
        /// hierarchy of its first field.
        /// </summary>
        internal Dimension GetDimension(Connection conn, HyperCubeDimensionDef def)
        {
            string name = null;
            if (def.LibraryId != null)
            {
                name = GetTableHierarchies(conn).FirstOrDefault(h => h.TryGetValue("QLIK_ID", out var id) && id == def.LibraryId)?["XL3_TABLEHIER_NAME"];
            }
            name = name ?? def.Def?.FieldDefs?.FirstOrDefault()?.TrimStart('=') ?? throw new MetadataException("The dimension definition names no field or master dimension.");
            return InitDimension(conn, "[" + name + "].[" + name + "]");
        }

        /// <summary>
        /// The table column a level's members come from.
        /// </summary>
        internal Dictionary<string, string> GetTableColumnForHeierarchyLevel(Connection conn, string levelUniqueName)
        {
            var level = GetLevelProps(conn, levelUniqueName);
            return GetTableColumn(conn, level["QLIK_ORIGIN_TABLE"], level["QLIK_ORIGIN_FIELD"]);
        }

        #endregion

        #region Members and values

        /// <summary>
        /// The element numbers of the values in a field (those not in it are left out): numbers and dates match a
        /// value's number, text its text, and a special cell's member name the element it was met with.
        /// </summary>
        internal IEnumerable<int> GetElemNumbers(Connection conn, string table, string column, IEnumerable<object> values)
        {
            var appInfo = GetAppInfo(conn);
            if (!appInfo.Fields.TryGetValue(column, out var field))
            {
                field = new FieldInfo(column);
                appInfo.Fields[column] = field;
            }

            if (field.Count < 0)
            {
                field.Field = field.Field ?? appInfo.App.GetField(column);
                foreach (var cell in field.Field.GetValues())
                {
                    if (cell.Text != null)
                        field.ElemNumbers[cell.Text] = cell.ElemNumber;
                    if (!double.IsNaN(cell.Num))
                        field.ElemNumbers[cell.Num] = cell.ElemNumber;
                }
                field.Count = field.ElemNumbers.Count;
            }

            var key = conn.GetConnectionKey();
            foreach (var value in values)
            {
                object lookup = value is DateTime dt ? dt.ToOADate() : value is double || value is string ? value : Convert.ToString(value, CultureInfo.InvariantCulture);
                if (lookup != null && field.ElemNumbers.TryGetValue(lookup, out var elemNo))
                    yield return elemNo;
                else if (value is string name && _specialCells.TryGetValue((key, column, name), out elemNo))
                    yield return elemNo;
            }
        }

        /// <summary>
        /// Remembers a special cell (a total, null or empty cell) met in a result, so that a selection of its member
        /// (named XL3_CELLTYPE_{type}) finds its element again.
        /// </summary>
        internal void FoundSpecialCell(Connection conn, string hierarchyUniqueName, NxDimCellType type, int elemNo)
        {
            var field = GetHierLevelsOrdered(conn, hierarchyUniqueName).FirstOrDefault()?["QLIK_ORIGIN_FIELD"];
            if (field != null)
            {
                _specialCells[(conn.GetConnectionKey(), field, "XL3_CELLTYPE_" + type)] = elemNo;
            }
        }

        internal static string GetCellTypeCaption(NxDimCellType type)
        {
            switch (type)
            {
                case NxDimCellType.NX_DIM_CELL_TOTAL:
                    return "Total";
                case NxDimCellType.NX_DIM_CELL_OTHER:
                    return "Others";
                case NxDimCellType.NX_DIM_CELL_NULL:
                    return "-";
                default:
                    return "";
            }
        }

        /// <summary>
        /// A member with no name (a null value) is named as the engine shows nulls; a missing caption is its name.
        /// </summary>
        internal void CheckNameAndCaption(ref string name, ref string caption)
        {
            if (string.IsNullOrEmpty(name))
                name = GetCellTypeCaption(NxDimCellType.NX_DIM_CELL_NULL);
            if (caption == null)
                caption = name;
        }

        /// <summary>
        /// A member caption as the value of a column of the type: numbers and dates read in the invariant culture, so
        /// that results do not depend on the user's regional settings; text as it is.
        /// </summary>
        internal object MemberCaptionToObject(string caption, DataTypes dataType)
        {
            switch (dataType)
            {
                case DataTypes.Numeric when double.TryParse(caption, NumberStyles.Any, CultureInfo.InvariantCulture, out var number):
                    return number;
                case DataTypes.DateTime when DateTime.TryParse(caption, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date):
                    return date;
                default:
                    return caption;
            }
        }

        /// <summary>
        /// The field each dimension of a hypercube's layout shows (a drill-down group's current one).
        /// </summary>
        internal static List<string> GetResultFields(HyperCube hyperCube)
        {
            return (hyperCube.DimensionInfo ?? Enumerable.Empty<NxDimensionInfo>())
                .Select(d => d.GroupFieldDefs?.ElementAtOrDefault(d.GroupPos))
                .ToList();
        }

        /// <summary>
        /// Pages covering a hypercube of the size, none holding more cells than the engine gives at once.
        /// </summary>
        internal static IEnumerable<NxPage> GetPages(Size size)
        {
            var width = Math.Max(1, Math.Min(size.cx, MaxCellsPerPage));
            var height = Math.Max(1, MaxCellsPerPage / width);
            var pages = new List<NxPage>();
            for (var top = 0; top < size.cy; top += height)
                for (var left = 0; left < size.cx; left += width)
                    pages.Add(new NxPage { Left = left, Top = top, Width = Math.Min(width, size.cx - left), Height = Math.Min(height, size.cy - top) });
            return pages;
        }

        #endregion

        #region Reports

        public override void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
        {
            using (var executor = new MultidimensionalReportExecutor(_logger, this, Report))
            {
                executor.Execute(Handler);
            }
        }

        /// <summary>
        /// A report's command is the pivot table definition it runs as, in JSON.
        /// </summary>
        public override string GetCommandText(Report Report)
        {
            using (var executor = new MultidimensionalReportExecutor(_logger, this, Report))
            {
                return executor.GetJson(true);
            }
        }

        #endregion

        #region Not served by the engine API (MDX, XMLA rowsets, writeback)

        public override string GetServerVersionString(Connection Conn)
        {
            return "1.0.0.0";
        }

        protected override object CreateConnectionObject(Connection Conn, SessionHandling sessionHandling)
        {
            return GetAppInfo(Conn);
        }

        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            throw new NotSupportedException("The Qlik engine has no OLE DB for OLAP schema rowsets; its metadata is its app's data model.");
        }

        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions)
        {
            throw new NotSupportedException("The Qlik engine has no XMLA schema rowsets; its metadata is its app's data model.");
        }

        protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            throw new NotSupportedException("The Qlik engine has no OLE DB for OLAP schema rowsets; its metadata is its app's data model.");
        }

        protected override bool TryConvertException(Exception originalEx, out Exception newException)
        {
            newException = null;
            return false;
        }

        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName) => throw NoMdx();

        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count) => throw NoMdx();

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName) => throw NoMdx();

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count) => throw NoMdx();

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber) => throw NoMdx();

        protected override void InitSession(Connection Conn, string key)
        {
        }

        protected override bool IsAdomdException(Exception ex)
        {
            return false;
        }

        protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
        {
            errorCode = 0;
            return false;
        }

        public override object ExecuteNonQuery(Connection Conn, string Mdx) => throw NoMdx();

        protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null) => throw NoMdx();

        public override Stream ExecuteQueryReader(Connection Conn, string Mdx) => throw NoMdx();

        public override Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx) => throw NoMdx();

        protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough) => throw NoMdx();

        protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler) => throw NoMdx();

        protected override void ExecuteDataReader(Connection Conn, string Mdx, Action<System.Data.IDataReader> action) => throw NoMdx();

        public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
        {
            throw new NotSupportedException("Qlik apps take no writeback.");
        }

        protected override void DoExecuteWritebackAsync(object args)
        {
            throw new NotSupportedException("Qlik apps take no writeback.");
        }

        private static Exception NoMdx()
        {
            return new NotSupportedException("The Qlik engine takes no MDX: reports run as pivot table objects of the app.");
        }

        #endregion
    }
}
