/*
 * Exposes a Google Analytics account as a multidimensional data source. Accounts, web properties
 * and profiles become catalogs, cubes and cube views, and the GA metadata column list becomes
 * table and column rowset dictionaries. RetrieveColumnsExec builds the columns: it expands
 * templated columns through AddTemplateColumns, using the goals, custom metrics and custom
 * dimensions fetched from the Management API, and it inserts the synthetic Segments and Date Range
 * columns. RetrieveColumns fills the static Concepts map once, under a lock, until ClearCache
 * resets it. ExecuteQueryReader answers the two synthetic columns locally. Every other query
 * becomes a Reporting v4 request built by ReportRequestBuilder, runs as a one-item batch, and
 * streams through RowsetReader.
 */
using Google.Apis.Analytics.v3;
using Google.Apis.Analytics.v3.Data;
using Google.Apis.AnalyticsReporting.v4;
using Google.Apis.AnalyticsReporting.v4.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using TalmeVio;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Relational;
using TalmeVio.Data.TabularDefinition;
using MetadataException = TalmeVio.Data.Access.MetadataException;

namespace TalmeVio.Data.Google.Analytics
{
  /// <summary>
  /// Metadata comes from the Analytics v3 Management and Metadata APIs, and query data from the
  /// Analytics Reporting v4 API. Column metadata carries the extra XL3_GA_* keys that the request
  /// builder and readers consume.
  /// </summary>
  public class DataAccessor : DataAccessorBase
  {
    internal const string TimeTableName = "Time";
    /// <summary>
    /// Name of the synthetic Date Range column that RetrieveColumnsExec inserts into the time
    /// group. ExecuteQueryReader matches this name and returns an empty rowset for it.
    /// </summary>
    internal const string DateRangeColumnName = "xl3:dateRange";
    internal const string SegmentsTableName = "Segments";
    /// <summary>
    /// Name of the synthetic column in the Segments table. ExecuteQueryReader serves it from the
    /// Management segments list instead of from a report.
    /// </summary>
    internal const string SegmentsColumnName = "ga:segment";
    /// <summary>
    /// Static, so one map is shared by every DataAccessor in the process. It stays null until the
    /// first RetrieveColumns call builds it.
    /// </summary>
    internal static Dictionary<string, HashSet<string>> _concepts;
    internal static DateTime EarliestDate = new DateTime(2005, 1, 1);
    /// <summary>
    /// Serializes the one-time build of _concepts inside RetrieveColumns, so concurrent callers do
    /// not build it twice.
    /// </summary>
    internal static object _syncLock = new object();
    internal static Dictionary<string, HashSet<string>> Concepts
    {
      get
      {
        return _concepts;
      }
    }

    /// <summary>
    /// Passes null for the logger, user cache and alias collection to the base class; only the
    /// culture is supplied.
    /// </summary>
    public DataAccessor(CultureInfo currentCulture)
      : base(currentCulture, (ITalmeVioLogger) null, (IUserCache) null, (IConnectionAliasCollection) null)
    {
    }

    /// <summary>Method to clear cached server data</summary>
    public override void ClearCache()
    {
      // Clears the base-class cache first, then drops the static concepts so the next
      // RetrieveColumns call rebuilds them. Because the field is static, this affects every
      // instance.
      base.ClearCache();
      DataAccessor._concepts = (Dictionary<string, HashSet<string>>) null;
    }

    /// <summary>
    /// Creates a new Management/Metadata v3 service on each call. Credentials come from
    /// Common.GetInitializer, and the connection argument is not read.
    /// </summary>
    private AnalyticsService GetService(Connection conn)
    {
      return new AnalyticsService(Common.GetInitializer());
    }

    /// <summary>
    /// Reporting v4 service, used only by RunRequest to fetch query data. Like GetService, it is
    /// built fresh from Common.GetInitializer.
    /// </summary>
    private AnalyticsReportingService GetReportService(Connection conn)
    {
      return new AnalyticsReportingService(Common.GetInitializer());
    }

    /// <summary>
    /// The source advertises only multidimensional querying.
    /// </summary>
    public override QueryTypes GetUsableQueryTypes(Connection Conn)
    {
      return QueryTypes.Multidimensional;
    }

    /// <summary>
    /// Reads the optional GOOGLE_REPORT_TYPE connection property and falls back to "ga". The result
    /// is the report type passed to Metadata.Columns.List, so it selects which metadata column list
    /// is fetched.
    /// </summary>
    private string GetGoogleReportType(Connection conn)
    {
      string reportType;
      if (!conn.Properties.TryGetValue("GOOGLE_REPORT_TYPE", out reportType))
        reportType = "ga";
      return reportType;
    }

    protected override void ExecuteDataReader(Connection Conn, string Mdx, Action<IDataReader> action)
    {
      throw new NotImplementedException();
    }

    protected override object CreateConnectionObject(Connection Conn, DataAccessorBase.SessionHandling sessionHandling)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Nothing is held open between calls, because every API call builds its own service object.
    /// </summary>
    protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
    {
    }

    protected override void CloseConnection(Connection Conn, bool keepSessions)
    {
    }

    /// <summary>Method to get the server version number</summary>
    /// <param name="Conn">Connection object to be used</param>
    /// <returns>String containing version number in the form x.y.z.s</returns>
    public override string GetServerVersionString(Connection Conn)
    {
      // Returns a fixed version string rather than querying the server.
      return "1.0.0.0";
    }

    /// <summary>
    /// Maps one GA account to a catalog row: the account Id is the catalog name and the account
    /// Name is its caption. DATE_MODIFIED is the local time of this call in invariant "yyyy-MM-dd
    /// HH:mm:ss" form.
    /// </summary>
    private Dictionary<string, string> CreateCatalogEntry(AccountSummary acc)
    {
      Dictionary<string, string> catalog = this.CreateMetadataDictionary();
      catalog.Add("CATALOG_NAME", acc.Id);
      catalog.Add("XL3_CATALOG_CAPTION", acc.Name);
      catalog.Add("DESCRIPTION", (string) null);
      catalog.Add("ROLES", (string) null);
      catalog.Add("DATE_MODIFIED", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", (IFormatProvider) CultureInfo.InvariantCulture));
      return catalog;
    }

    /// <summary>
    /// Maps one web property to a cube row under its account. The property Kind fills CUBE_TYPE,
    /// and drillthrough and writeback are always reported as disabled.
    /// </summary>
    private Dictionary<string, string> CreateCubeEntry(AccountSummary acc, WebPropertySummary prop)
    {
      Dictionary<string, string> cube = this.CreateMetadataDictionary();
      cube.Add("CATALOG_NAME", acc.Id);
      cube.Add("CUBE_NAME", prop.Id);
      cube.Add("CUBE_TYPE", prop.Kind);
      cube.Add("IS_DRILLTHROUGH_ENABLED", AccessorBase.BoolToSchemaString(false));
      cube.Add("IS_WRITE_ENABLED", AccessorBase.BoolToSchemaString(false));
      cube.Add("LAST_DATA_UPDATE", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", (IFormatProvider) CultureInfo.InvariantCulture));
      cube.Add("DESCRIPTION", (string) null);
      cube.Add("CUBE_CAPTION", prop.Name);
      return cube;
    }

    /// <summary>
    /// Maps one profile (view) to a cube-view row, keyed by account Id, property Id and profile Id.
    /// </summary>
    private Dictionary<string, string> CreateCubeViewEntry(AccountSummary acc, WebPropertySummary cub, ProfileSummary prof)
    {
      Dictionary<string, string> cubeView = this.CreateMetadataDictionary();
      cubeView.Add("CATALOG_NAME", acc.Id);
      cubeView.Add("CUBE_NAME", cub.Id);
      cubeView.Add("CUBEVIEW_NAME", prof.Id);
      cubeView.Add("CUBEVIEW_CAPTION", prof.Name);
      return cubeView;
    }

    /// <summary>
    /// Segment rows are keyed by SegmentId. ReadSegments later reads only the caption
    /// (XL3_GA_SEG_CAPTION) from these rows.
    /// </summary>
    private Dictionary<string, string> CreateSegmentEntry(global::Google.Apis.Analytics.v3.Data.Segment seg)
    {
      Dictionary<string, string> segment = this.CreateMetadataDictionary();
      segment.Add("XL3_GA_SEG_NAME", seg.SegmentId);
      segment.Add("XL3_GA_SEG_CAPTION", seg.Name);
      return segment;
    }

    /// <summary>Method to retrieve OLEDB Rowset data as implemented by the server</summary>
    /// <param name="Conn">Connection</param>
    /// <param name="Schema">OleDb Schema to retrieve</param>
    /// <param name="Restrictions">Schema restrictions</param>
    /// <returns>Generic Dictionary object</returns>
    protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
    {
      // The Restrictions array is not read here. Each branch calls the API again and scopes itself
      // with Conn.Database (account Id) and Conn.Cube (web property Id).
      AnalyticsService service = this.GetService(Conn);
      // Catalogs: one row per account summary visible to the credentials.
      if (Schema == Schemas.Catalogs)
        return service.Management.AccountSummaries.List().Execute().Items.Select<AccountSummary, Dictionary<string, string>>((Func<AccountSummary, Dictionary<string, string>>) (acc => this.CreateCatalogEntry(acc))).ToList<Dictionary<string, string>>();
      if (Schema == Schemas.Cubes)
      {
        // Fetches the whole account summary list, then keeps the account whose Id equals the
        // connection's database value.
        AccountSummaries accountSummaries = service.Management.AccountSummaries.List().Execute();
        AccountSummary acc = accountSummaries.Items.FirstOrDefault<AccountSummary>((Func<AccountSummary, bool>) (a => a.Id == Conn.Database.Value));
        return acc.WebProperties.Select<WebPropertySummary, Dictionary<string, string>>((Func<WebPropertySummary, Dictionary<string, string>>) (prop => this.CreateCubeEntry(acc, prop))).ToList<Dictionary<string, string>>();
      }
      if (Schema == Schemas.CubeViews)
      {
        AccountSummaries accountSummaries = service.Management.AccountSummaries.List().Execute();
        AccountSummary acc = accountSummaries.Items.FirstOrDefault<AccountSummary>((Func<AccountSummary, bool>) (a => a.Id == Conn.Database.Value));
        // Within that account, picks the web property whose Id equals the connection's cube value,
        // and lists its profiles as cube views.
        WebPropertySummary cub = acc.WebProperties.FirstOrDefault<WebPropertySummary>((Func<WebPropertySummary, bool>) (a => a.Id == Conn.Cube.Value));
        return cub.Profiles.Select<ProfileSummary, Dictionary<string, string>>((Func<ProfileSummary, Dictionary<string, string>>) (prof => this.CreateCubeViewEntry(acc, cub, prof))).ToList<Dictionary<string, string>>();
      }
      // Only the Catalogs, Cubes, CubeViews and Segments schemas are answered; any other Guid
      // throws.
      if (!(Schema == Schemas.Segments))
        throw new NotImplementedException();
      return service.Management.Segments.List().Execute().Items.Select<global::Google.Apis.Analytics.v3.Data.Segment, Dictionary<string, string>>((Func<global::Google.Apis.Analytics.v3.Data.Segment, Dictionary<string, string>>) (seg => this.CreateSegmentEntry(seg))).ToList<Dictionary<string, string>>();
    }

    /// <summary>
    /// Method to retrieve information about the source tables in the tabular data engine
    /// </summary>
    /// <param name="Conn">Connection object to be used</param>
    /// <returns>List of string dictionaries mirroring the XL3_TABLES rowset</returns>
    protected override List<Dictionary<string, string>> RetrieveTables(Connection Conn)
    {
      // A table exists for each distinct "group" attribute among non-deprecated DIMENSION columns.
      // Groups that contain only metrics, or only deprecated dimensions, get no table.
      IEnumerable<string> groups = this.GetService(Conn).Metadata.Columns.List(this.GetGoogleReportType(Conn)).Execute().Items.Where<global::Google.Apis.Analytics.v3.Data.Column>((Func<global::Google.Apis.Analytics.v3.Data.Column, bool>) (c =>
      {
        if (c.Attributes["type"] == "DIMENSION")
          return !DataAccessor.IsHidden(c);
        return false;
      })).Select<global::Google.Apis.Analytics.v3.Data.Column, string>((Func<global::Google.Apis.Analytics.v3.Data.Column, string>) (c => c.Attributes["group"])).Distinct<string>();
      List<Dictionary<string, string>> tables = new List<Dictionary<string, string>>();
      int idx = 0;
      // The Segments placeholder table always takes index 0, so GA groups are numbered from 1.
      // Example: groups "User" then "Session" give indexes 1 and 2.
      tables.Add(this.CreateSegmentsTable(idx));
      ++idx;
      foreach (string table in groups)
      {
        Dictionary<string, string> tableEntry = this.CreateMetadataDictionary();
        tableEntry["XL3_TABLE_NAME"] = table;
        tableEntry["XL3_TABLE_CAPTION"] = table;
        tableEntry["XL3_TABLE_QUERY_NAME"] = table;
        tableEntry["XL3_TABLE_QUERY_NAME_UD"] = table;
        tableEntry["XL3_TABLE_INDEX"] = idx.ToString();
        tableEntry["XL3_TABLE_HIDDEN"] = AccessorBase.BoolToSchemaString(false);
        tableEntry["XL3_KEY_COLUMN"] = (string) null;
        tableEntry["XL3_TABLE_CONTENTS"] = (string) null;
        tableEntry["XL3_ENTITY_TYPE"] = (string) null;
        tables.Add(tableEntry);
        ++idx;
      }
      return tables;
    }

    /// <summary>Method to get the correct account identifiers</summary>
    /// <param name="Report">Tabular report object containing connection information and selections</param>
    /// <param name="accountId">Google analytics account ID</param>
    /// <param name="webPropertyId">Google analytics web property / cube ID</param>
    /// <param name="profileId">Google analytics profile profile / cube view ID</param>
    private static void GetGoogleIDs(TabularReport Report, out string accountId, out string webPropertyId, out string profileId)
    {
      // When the report has no view, or the view value is null, profileId falls back to "~all",
      // the Management API wildcard for all profiles.
      DataAccessor.GetGoogleIDs(Report.Connection, out accountId, out webPropertyId);
      profileId = Report.View?.Value ?? "~all";
    }

    /// <summary>Method to get the correct account identifiers</summary>
    /// <param name="Conn">Connection object containing connection selections</param>
    /// <param name="accountId">Google analytics account ID</param>
    /// <param name="webPropertyId">Google analytics web property / cube ID</param>
    private static void GetGoogleIDs(Connection Conn, out string accountId, out string webPropertyId)
    {
      // The account Id is carried in the connection's Database selection, and the web property Id
      // in its Cube selection.
      accountId = Conn.Database.Value;
      webPropertyId = Conn.Cube.Value;
    }

    /// <summary>Method to retrieve information about the source columns</summary>
    /// <param name="Conn">Connection object to be used</param>
    /// <returns>List of string dictionaries mirroring the XL3_COLUMNS rowset</returns>
    protected override List<Dictionary<string, string>> RetrieveColumns(Connection Conn)
    {
      // The column list is fetched on every call. Only the concepts are cached, and they are built
      // from the columns of whichever connection first reaches this point.
      List<Dictionary<string, string>> columns = this.RetrieveColumnsExec(Conn);
      if (DataAccessor.Concepts == null)
      {
        lock (DataAccessor._syncLock)
        {
          // Checked again inside the lock, so a thread that waited while another thread built the
          // map does not rebuild it.
          if (DataAccessor.Concepts == null)
          {
            JsonUtils jsonUtils = new JsonUtils();
            // Concepts are derived from the cube data that JsonUtils.ReadCubes returns, combined
            // with the column dictionaries just fetched.
            Dictionary<string, Dictionary<string, int>> cubeData = jsonUtils.ReadCubes();
            DataAccessor._concepts = jsonUtils.GetConcepts(columns, cubeData);
          }
        }
      }
      return columns;
    }

    /// <summary>Method to retrieve information about the source columns</summary>
    /// <param name="Conn">Connection object to be used</param>
    /// <returns>List of string dictionaries mirroring the XL3_COLUMNS rowset</returns>
    private List<Dictionary<string, string>> RetrieveColumnsExec(Connection Conn)
    {
      string accountId;
      string webPropertyId;
      DataAccessor.GetGoogleIDs(Conn, out accountId, out webPropertyId);
      AnalyticsService service = this.GetService(Conn);
      // Goals are listed for all profiles ("~all") of the property. Together with custom metrics
      // and custom dimensions, they provide the names that AddTemplateColumns uses when expanding
      // XX templates.
      Goals goals = service.Management.Goals.List(accountId, webPropertyId, "~all").Execute();
      CustomMetrics customMetrics = service.Management.CustomMetrics.List(accountId, webPropertyId).Execute();
      CustomDimensions customDimensions = service.Management.CustomDimensions.List(accountId, webPropertyId).Execute();
      // This is the full metadata list, including metrics and deprecated columns. Unlike
      // RetrieveTables, nothing is filtered out here; deprecated columns are kept and only flagged
      // as hidden.
      IList<global::Google.Apis.Analytics.v3.Data.Column> items = service.Metadata.Columns.List(this.GetGoogleReportType(Conn)).Execute().Items;
      List<Dictionary<string, string>> columns = new List<Dictionary<string, string>>();
      // XL3_COLUMN_INDEX counts per table (group), not across the whole list, so this map holds
      // the last index used in each group.
      Dictionary<string, int> lastIndexByGroup = new Dictionary<string, int>();
      // Ensures that only one Date Range column is inserted. It goes into the group of the first
      // time-hierarchy column encountered.
      bool dateRangeAdded = false;
      // The Segments column leads the list and is the only column in the Segments table.
      Dictionary<string, string> segmentsColumn = this.CreateSegmentsColumn();
      columns.Add(segmentsColumn);
      foreach (global::Google.Apis.Analytics.v3.Data.Column column in (IEnumerable<global::Google.Apis.Analytics.v3.Data.Column>) items)
      {
        string name = column.Id;
        string table = column.Attributes["group"];
        string caption = column.Attributes["uiName"];
        // Only columns whose type is "METRIC" become measures; every other type is treated as a
        // standard column.
        TableColumnTypes type = column.Attributes["type"] == "METRIC" ? TableColumnTypes.Measure : TableColumnTypes.Standard;
        bool isHidden = DataAccessor.IsHidden(column);
        int idx;
        // First column of a group gets index 0; later ones continue from the last index recorded
        // for that group in lastIndexByGroup. Example: group "Time" last stored at 3, so the next Time
        // column gets 4.
        if (!lastIndexByGroup.TryGetValue(table, out idx))
          idx = 0;
        else
          ++idx;
        // The Date Range column takes the current index, and the time column after it moves up by
        // one. Example: if ga:year is the first Time column, Date Range gets index 0 and ga:year
        // gets index 1.
        if (!dateRangeAdded && DataAccessor.IsHierarchyInTimeDimension(name))
        {
          Dictionary<string, string> dateRangeColumn = this.CreateDateRangeColumn(table, idx);
          columns.Add(dateRangeColumn);
          ++idx;
          dateRangeAdded = true;
        }
        Dictionary<string, string> columnEntry = this.CreateMetadataDictionary();
        columnEntry["XL3_COLUMN_NAME"] = name;
        columnEntry["XL3_COLUMN_CAPTION"] = caption;
        // The CSDL type drives the schema, while the raw GA type is kept under
        // XL3_GA_COLUMN_DATATYPE for later consumers.
        columnEntry["XL3_COLUMN_DATATYPE"] = DataAccessor.GetCsdlDataType(column.Attributes["dataType"]);
        columnEntry["XL3_GA_COLUMN_DATATYPE"] = column.Attributes["dataType"];
        columnEntry["XL3_TABLE_NAME"] = table;
        columnEntry["XL3_COLUMN_QUERY_NAME"] = DataAccessorBase.GetColumnQueryName(table, name, type);
        columnEntry["XL3_COLUMN_QUERY_NAME_UD"] = DataAccessorBase.GetColumnQueryName(table, name, type);
        columnEntry["XL3_TABLE_AND_COLUMN_QUERY_NAME"] = DataAccessorBase.GetColumnQueryName(table, name, type);
        columnEntry["XL3_FORMAT_STRING"] = this.GetDefaultFormatString(column.Attributes["dataType"]);
        // Non-null only for ga:dayOfWeekName, which sorts by ga:dayOfWeek.
        columnEntry["XL3_ORDER_BY_COLUMN"] = DataAccessor.GetOrderByColumn(name);
        columnEntry["XL3_COLUMN_INDEX"] = idx.ToString();
        columnEntry["XL3_COLUMN_HIDDEN"] = AccessorBase.BoolToSchemaString(isHidden);
        columnEntry["XL3_COLUMN_USAGE"] = ((int) type).ToString();
        columnEntry["XL3_COLUMN_SUMMARY"] = column.Attributes["description"];
        columnEntry["XL3_COLUMN_LONGDESC"] = (string) null;
        columnEntry["XL3_COLUMN_DATACATEGORY"] = (string) null;
        columnEntry["XL3_COLUMN_DISPLAYFOLDER"] = (string) null;
        string allowedInSegments = null;
        // TryGetValue leaves allowedInSegments null when the attribute is missing, which is read as not
        // allowed in segments.
        column.Attributes.TryGetValue("allowedInSegments", out allowedInSegments);
        columnEntry["XL3_GA_ALLOWED_IN_SEGMENTS"] = AccessorBase.BoolToSchemaString(allowedInSegments == "true");
        // A column that carries both template bounds is never added itself; its numbered
        // expansions are added in its place.
        if (column.Attributes.ContainsKey("minTemplateIndex") && column.Attributes.ContainsKey("maxTemplateIndex"))
        {
          // idx is passed by reference and ends one past the last expanded column, but lastIndexByGroup
          // is not updated on this branch, so the next column in the same group restarts from the
          // index stored before the template.
          this.AddTemplateColumns(column, name, table, caption, type, columns, ref idx, goals, customMetrics, customDimensions);
        }
        else
        {
          // lastIndexByGroup is only updated when a plain column is added.
          columns.Add(columnEntry);
          lastIndexByGroup[table] = idx;
        }
      }
      return columns;
    }

    /// <summary>
    /// A column counts as hidden only when its status is "DEPRECATED". The indexer requires every
    /// metadata column to carry a "status" attribute.
    /// </summary>
    private static bool IsHidden(global::Google.Apis.Analytics.v3.Data.Column col)
    {
      return col.Attributes["status"] == "DEPRECATED";
    }

    /// <summary>
    /// Bounds are parsed with the invariant culture and are inclusive. The branch chooses how each
    /// number t turns into a column. Example: ga:dimensionXX with range 1..20, where only
    /// ga:dimension1 and ga:dimension3 exist as custom dimensions, adds two columns with indexes
    /// idx and idx+1.
    /// </summary>
    private void AddTemplateColumns(global::Google.Apis.Analytics.v3.Data.Column col, string name, string table, string caption, TableColumnTypes type, List<Dictionary<string, string>> columns, ref int idx, Goals goals, CustomMetrics metrics, CustomDimensions dimensions)
    {
      int minIndex = int.Parse(col.Attributes["minTemplateIndex"], CultureInfo.InvariantCulture);
      int maxIndex = int.Parse(col.Attributes["maxTemplateIndex"], CultureInfo.InvariantCulture);
      Func<int, Tuple<string, string, string, string>> describeColumn;
      // Custom dimension template: the expanded name must match a custom dimension's Id exactly,
      // otherwise that number is skipped. The caption is the dimension's Name, and the data type
      // comes from the template.
      if (name == "ga:dimensionXX")
      {
        describeColumn = (t =>
        {
          string indexText = t.ToString(CultureInfo.InvariantCulture);
          string tname = name.Replace("XX", indexText);
          global::Google.Apis.Analytics.v3.Data.CustomDimension customDimension = ((IEnumerable<global::Google.Apis.Analytics.v3.Data.CustomDimension>) dimensions.Items).FirstOrDefault<global::Google.Apis.Analytics.v3.Data.CustomDimension>((Func<global::Google.Apis.Analytics.v3.Data.CustomDimension, bool>) (d =>
          {
            return d.Id == tname;
          }));
          if (customDimension == null)
            return (Tuple<string, string, string, string>) null;
          string columnCaption = customDimension.Name;
          string folder = (string) null;
          string attribute = col.Attributes["dataType"];
          return Tuple.Create<string, string, string, string>(tname, columnCaption, attribute, folder);
        });
      }
      else if (name == "ga:metricXX")
      {
        // Custom metric template: the expanded name is matched against custom metric Ids. The
        // caption comes from the metric's Name and the data type from the metric's own Type.
        describeColumn = (t =>
        {
          string indexText = t.ToString(CultureInfo.InvariantCulture);
          string tname = name.Replace("XX", indexText);
          global::Google.Apis.Analytics.v3.Data.CustomMetric customMetric = ((IEnumerable<global::Google.Apis.Analytics.v3.Data.CustomMetric>) metrics.Items).FirstOrDefault<global::Google.Apis.Analytics.v3.Data.CustomMetric>((Func<global::Google.Apis.Analytics.v3.Data.CustomMetric, bool>) (g =>
          {
            return g.Id == tname;
          }));
          if (customMetric == null)
            return (Tuple<string, string, string, string>) null;
          string columnCaption = customMetric.Name;
          string folder = (string) null;
          string dataType = customMetric.Type;
          return Tuple.Create<string, string, string, string>(tname, columnCaption, dataType, folder);
        });
      }
      else if (DataAccessor.IsColumnGoalTemplate(name))
      {
        // Goal templates: the goal is matched by Id against the bare number text, for example "3".
        // For a goal named "Signup" and a template caption "Goal XX Completions", the caption
        // becomes "Signup (Goal 3 Completions)".
        describeColumn = (t =>
        {
          string numAsStr = t.ToString(CultureInfo.InvariantCulture);
          string tname = name.Replace("XX", numAsStr);
          global::Google.Apis.Analytics.v3.Data.Goal goal = ((IEnumerable<global::Google.Apis.Analytics.v3.Data.Goal>) goals.Items).FirstOrDefault<global::Google.Apis.Analytics.v3.Data.Goal>((Func<global::Google.Apis.Analytics.v3.Data.Goal, bool>) (g =>
          {
            return g.Id == numAsStr;
          }));
          if (goal == null)
            return (Tuple<string, string, string, string>) null;
          string columnCaption = goal.Name + " (" + caption.Replace("XX", numAsStr) + ")";
          // Each goal gets its own display folder under the table. Backslashes in the goal name
          // become slashes so the name cannot add extra folder levels.
          string folder = table + "\\" + goal.Name.Replace("\\", "/");
          string attribute = col.Attributes["dataType"];
          return Tuple.Create<string, string, string, string>(tname, columnCaption, attribute, folder);
        });
      }
      else
      {
        // Any other template expands every number in range by plain substitution, with no lookup.
        // For example, ga:contentGroupXX over 1..5 gives ga:contentGroup1 through
        // ga:contentGroup5.
        describeColumn = (t =>
        {
          string indexText = t.ToString(CultureInfo.InvariantCulture);
          string columnName = name.Replace("XX", indexText);
          string columnCaption = caption.Replace("XX", indexText);
          string folder = (string) null;
          string attribute = col.Attributes["dataType"];
          return Tuple.Create<string, string, string, string>(columnName, columnCaption, attribute, folder);
        });
      }
      // A null tuple means no matching goal or custom definition. Such numbers add nothing and do
      // not consume an index.
      for (int t = minIndex; t <= maxIndex; ++t)
      {
        Tuple<string, string, string, string> tuple = describeColumn(t);
        if (tuple != null)
        {
          Dictionary<string, string> columnEntry = this.CreateMetadataDictionary();
          columnEntry["XL3_COLUMN_NAME"] = tuple.Item1;
          columnEntry["XL3_COLUMN_CAPTION"] = tuple.Item2;
          columnEntry["XL3_COLUMN_DATATYPE"] = DataAccessor.GetCsdlDataType(tuple.Item3);
          columnEntry["XL3_TABLE_NAME"] = table;
          columnEntry["XL3_COLUMN_QUERY_NAME"] = DataAccessorBase.GetColumnQueryName(table, tuple.Item1, type);
          columnEntry["XL3_COLUMN_QUERY_NAME_UD"] = DataAccessorBase.GetColumnQueryName(table, tuple.Item1, type);
          columnEntry["XL3_TABLE_AND_COLUMN_QUERY_NAME"] = DataAccessorBase.GetColumnQueryName(table, tuple.Item1, type);
          columnEntry["XL3_FORMAT_STRING"] = this.GetDefaultFormatString(col.Attributes["dataType"]);
          columnEntry["XL3_ORDER_BY_COLUMN"] = DataAccessor.GetOrderByColumn(tuple.Item1);
          columnEntry["XL3_COLUMN_INDEX"] = idx.ToString();
          // Expanded columns are always visible, whatever the template's status attribute says.
          columnEntry["XL3_COLUMN_HIDDEN"] = AccessorBase.BoolToSchemaString(false);
          columnEntry["XL3_COLUMN_USAGE"] = ((int) type).ToString();
          columnEntry["XL3_COLUMN_SUMMARY"] = col.Attributes["description"];
          columnEntry["XL3_COLUMN_LONGDESC"] = (string) null;
          columnEntry["XL3_COLUMN_DATACATEGORY"] = (string) null;
          columnEntry["XL3_COLUMN_DISPLAYFOLDER"] = tuple.Item4;
          string allowedInSegments;
          col.Attributes.TryGetValue("allowedInSegments", out allowedInSegments);
          columnEntry["XL3_GA_ALLOWED_IN_SEGMENTS"] = AccessorBase.BoolToSchemaString(allowedInSegments == "true");
          columns.Add(columnEntry);
          // Writes back through the ref parameter, so the caller sees the index one past the last
          // column added.
          idx = idx + 1;
        }
      }
    }

    /// <summary>Creates the Segments table placeholder, used to show list of available Segments
    /// via a GetMembers query</summary>
    /// <param name="idx">Index for the table definition</param>
    /// <returns>Table definition dictionary</returns>
    private Dictionary<string, string> CreateSegmentsTable(int idx)
    {
      // The Segments table has no key column and no entity type. Its index is supplied by
      // RetrieveTables, which always passes 0.
      string tableName = DataAccessor.SegmentsTableName;
      Dictionary<string, string> table = this.CreateMetadataDictionary();
      table["XL3_TABLE_NAME"] = tableName;
      table["XL3_TABLE_CAPTION"] = tableName;
      table["XL3_TABLE_QUERY_NAME"] = tableName;
      table["XL3_TABLE_QUERY_NAME_UD"] = tableName;
      table["XL3_TABLE_INDEX"] = idx.ToString();
      table["XL3_TABLE_HIDDEN"] = AccessorBase.BoolToSchemaString(false);
      table["XL3_KEY_COLUMN"] = (string) null;
      table["XL3_TABLE_CONTENTS"] = (string) null;
      table["XL3_ENTITY_TYPE"] = (string) null;
      return table;
    }

    /// <summary>Creates the Segments column placeholder, used when creating a member filter
    /// via a GetMembers query</summary>
    /// <returns>Column definition dictionary</returns>
    private Dictionary<string, string> CreateSegmentsColumn()
    {
      // The Segments column always has index 0 in the Segments table and is typed as a String. It
      // has no format or order-by column.
      string name = DataAccessor.SegmentsColumnName;
      TableColumnTypes type = TableColumnTypes.Standard;
      string tableName = DataAccessor.SegmentsTableName;
      Dictionary<string, string> column = this.CreateMetadataDictionary();
      column["XL3_COLUMN_NAME"] = DataAccessor.SegmentsColumnName;
      column["XL3_COLUMN_CAPTION"] = "Segments";
      column["XL3_COLUMN_DATATYPE"] = DataAccessor.GetCsdlDataType("STRING");
      column["XL3_TABLE_NAME"] = tableName;
      column["XL3_COLUMN_QUERY_NAME"] = DataAccessorBase.GetColumnQueryName(tableName, name, type);
      column["XL3_COLUMN_QUERY_NAME_UD"] = DataAccessorBase.GetColumnQueryName(tableName, name, type);
      column["XL3_TABLE_AND_COLUMN_QUERY_NAME"] = DataAccessorBase.GetColumnQueryName(tableName, name, type);
      column["XL3_FORMAT_STRING"] = (string) null;
      column["XL3_ORDER_BY_COLUMN"] = (string) null;
      column["XL3_COLUMN_INDEX"] = 0.ToString();
      column["XL3_COLUMN_HIDDEN"] = AccessorBase.BoolToSchemaString(false);
      column["XL3_COLUMN_USAGE"] = ((int) type).ToString();
      column["XL3_COLUMN_SUMMARY"] = (string) null;
      column["XL3_COLUMN_LONGDESC"] = (string) null;
      column["XL3_COLUMN_DATACATEGORY"] = (string) null;
      column["XL3_COLUMN_DISPLAYFOLDER"] = (string) null;
      return column;
    }

    /// <summary>Creates the Date Range column used to control additional behaviour in the 
    /// GA tabular data source when using date hierarchies</summary>
    /// <returns>Column definition dictionary</returns>
    private Dictionary<string, string> CreateDateRangeColumn(string table, int idx)
    {
      // Placed in the caller's time group at the index it is given. Queries on it are answered
      // with an empty rowset by ExecuteQueryReader.
      string name = DataAccessor.DateRangeColumnName;
      TableColumnTypes type = TableColumnTypes.Standard;
      Dictionary<string, string> column = this.CreateMetadataDictionary();
      column["XL3_COLUMN_NAME"] = DataAccessor.DateRangeColumnName;
      column["XL3_COLUMN_CAPTION"] = "Date Range";
      column["XL3_COLUMN_DATATYPE"] = DataAccessor.GetCsdlDataType("STRING");
      column["XL3_TABLE_NAME"] = table;
      column["XL3_COLUMN_QUERY_NAME"] = DataAccessorBase.GetColumnQueryName(table, name, type);
      column["XL3_COLUMN_QUERY_NAME_UD"] = DataAccessorBase.GetColumnQueryName(table, name, type);
      column["XL3_TABLE_AND_COLUMN_QUERY_NAME"] = DataAccessorBase.GetColumnQueryName(table, name, type);
      column["XL3_FORMAT_STRING"] = (string) null;
      column["XL3_ORDER_BY_COLUMN"] = (string) null;
      column["XL3_COLUMN_INDEX"] = idx.ToString();
      column["XL3_COLUMN_HIDDEN"] = AccessorBase.BoolToSchemaString(false);
      column["XL3_COLUMN_USAGE"] = ((int) type).ToString();
      column["XL3_COLUMN_SUMMARY"] = (string) null;
      column["XL3_COLUMN_LONGDESC"] = (string) null;
      column["XL3_COLUMN_DATACATEGORY"] = (string) null;
      column["XL3_COLUMN_DISPLAYFOLDER"] = (string) null;
      return column;
    }

    /// <summary>Method to return the column schema dictionary for the given column</summary>
    /// <param name="conn">Connection object to be used</param>
    /// <param name="colName">Column name to lookup</param>
    /// <returns>Dictionary for the given column</returns>
    internal Dictionary<string, string> GetColumn(Connection conn, string colName)
    {
      // Searches the base class's GetColumns list by XL3_COLUMN_NAME. A name that is not found
      // raises MetadataException rather than returning null.
      Dictionary<string, string> column = this.GetColumns(conn).FirstOrDefault<Dictionary<string, string>>((Func<Dictionary<string, string>, bool>) (c => c["XL3_COLUMN_NAME"] == colName));
      if (column == null)
        throw new MetadataException("Invalid column name: " + colName);
      return column;
    }

    /// <summary>
    /// Method to retrieve information about the source hierarchies and levels
    /// </summary>
    protected override void RetrieveTableHierarchiesAndLevels(Connection Conn, out List<Dictionary<string, string>> hiers, out List<Dictionary<string, string>> levels)
    {
      // GA columns are exposed without hierarchies or levels, so both lists are returned empty.
      hiers = new List<Dictionary<string, string>>();
      levels = new List<Dictionary<string, string>>();
    }

    /// <summary>
    /// Method to retrieve information about the source relationships
    /// </summary>
    protected override List<Dictionary<string, string>> RetrieveRelationships(Connection Conn)
    {
      // GA tables have no relationships, so the list is always empty.
      return new List<Dictionary<string, string>>();
    }

    /// <summary>Converts the Google Analytics datatype string to
    /// a standard XL3_CsdlBuilder String.</summary>
    /// <param name="dt">Google Analytics datatype</param>
    /// <returns>CsdlBuilder String DataType representation</returns>
    internal static string GetCsdlDataType(string dt)
    {
      // Any GA type not listed, and a null type, maps to "String". CURRENCY becomes Decimal,
      // INTEGER becomes Int32, and FLOAT, PERCENT and TIME become Double.
      switch (dt)
      {
        case "CURRENCY":
          return "Decimal";
        case "FLOAT":
          return "Double";
        case "PERCENT":
          return "Double";
        case "INTEGER":
          return "Int32";
        case "TIME":
          return "Double";
        case "STRING":
          return "String";
        default:
          return "String";
      }
    }

    /// <summary>
    /// Converts the analytics datatype string to the corresponding
    /// initial format sring for the column
    /// </summary>
    /// <param name="dt">Google Analytics datatype</param>
    /// <returns>Column format string</returns>
    internal string GetDefaultFormatString(string dt)
    {
      // TIME uses the long time pattern of the accessor's current culture. STRING and any unlisted
      // type get no format (null).
      switch (dt)
      {
        case "CURRENCY":
          return "Currency";
        case "FLOAT":
          return "0.00";
        case "INTEGER":
          return "0";
        case "PERCENT":
          return "0.00%";
        case "TIME":
          return this.CurrentCulture.DateTimeFormat.LongTimePattern;
        default:
          return (string) null;
      }
    }

    /// <summary>For some metrics, GA supplies a hidden "order" column to
    /// perform the desired sort by</summary>
    /// <param name="colName">Column name being examined</param>
    /// <returns>null if no orderby column</returns>
    internal static string GetOrderByColumn(string colName)
    {
      // ga:dayOfWeekName is the only name that returns an order-by column.
      if (colName == "ga:dayOfWeekName")
        return "ga:dayOfWeek";
      return (string) null;
    }

    /// <summary>
    /// A numeric metric whose name starts with "ga:avg", or contains "Rate" (case-sensitive), is
    /// averaged; every other numeric metric is summed. Example: ga:bounceRate gives Average and
    /// ga:sessions gives Sum. Non-numeric columns give Average. An unknown name throws
    /// MetadataException through GetColumn.
    /// </summary>
    internal AggregateTypes GetMetricAggregateType(Connection conn, string metric)
    {
      if (Properties.Column.GetDataType(this.GetColumn(conn, metric)["XL3_COLUMN_DATATYPE"]) == DataTypes.Numeric)
      {
        if (metric.StartsWith("ga:avg") || metric.Contains("Rate"))
          return AggregateTypes.Average;
        return AggregateTypes.Sum;
      }
      return AggregateTypes.Average;
    }

    /// <summary>Returns true for GA columns which appear as hierarchies in TalmeVio and are
    /// part of the Time dimension</summary>
    /// <param name="columnName">Column name to examine</param>
    /// <returns></returns>
    internal static bool IsHierarchyInTimeDimension(string columnName)
    {
      // RetrieveColumnsExec uses this to decide where the single Date Range column goes. The first
      // metadata column found in this list receives it.
      switch (columnName)
      {
        case "ga:date":
        case "ga:year":
        case "ga:week":
        case "ga:hour":
        case "ga:month":
        case "ga:day":
        case "ga:minute":
        case "ga:nthDay":
        case "ga:nthMonth":
        case "ga:dateHour":
        case "ga:yearWeek":
        case "ga:nthWeek":
        case "ga:isoWeek":
        case "ga:isoYear":
        case "ga:nthHour":
        case "ga:nthMinute":
        case "ga:dayOfWeek":
        case "ga:yearMonth":
        case "ga:dayOfWeekName":
        case "ga:dateHourMinute":
        case "ga:isoYearIsoWeek":
          return true;
        default:
          return false;
      }
    }

    /// <summary>Returns true for GA columns which appear as hierarchies in TalmeVio and have
    /// members that are constructed by evaluating all possible int/long/double values
    /// </summary>
    /// <param name="columnName">Column name to examine</param>
    internal static bool HierarchyMembersAreNumeric(string columnName)
    {
      // Lists the columns whose members are produced by evaluating numeric values. ga:date,
      // ga:dateHourMinute and ga:dayOfWeekName are time hierarchies but are absent from this list.
      switch (columnName)
      {
        case "ga:sessionCount":
        case "ga:daysSinceLastSession":
        case "ga:sessionDurationBucket":
        case "ga:sessionsToTransaction":
        case "ga:adQueryWordCount":
        case "ga:pageDepth":
        case "ga:nthMinute":
        case "ga:dayOfWeek":
        case "ga:yearMonth":
        case "ga:longitude":
        case "ga:screenDepth":
        case "ga:daysToTransaction":
        case "ga:year":
        case "ga:week":
        case "ga:hour":
        case "ga:month":
        case "ga:day":
        case "ga:minute":
        case "ga:nthDay":
        case "ga:nthMonth":
        case "ga:dateHour":
        case "ga:yearWeek":
        case "ga:latitude":
        case "ga:nthWeek":
        case "ga:isoWeek":
        case "ga:isoYear":
        case "ga:nthHour":
        case "ga:isoYearIsoWeek":
        case "ga:internalPromotionPosition":
        case "ga:productListPosition":
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Selects the goal branch in AddTemplateColumns. The names must match exactly, including the
    /// literal "XX".
    /// </summary>
    internal static bool IsColumnGoalTemplate(string columnName)
    {
      switch (columnName)
      {
        case "ga:goalXXStarts":
        case "ga:goalXXCompletions":
        case "ga:goalXXAbandonRate":
        case "ga:goalXXValue":
        case "ga:goalXXConversionRate":
        case "ga:goalXXAbandons":
        case "ga:searchGoalXXConversionRate":
          return true;
        default:
          return false;
      }
    }

    private static bool IsContentGroupTemplate(string columnName)
    {
      if (columnName == "ga:contentGroupUniqueViewsXX" || columnName == "ga:landingContentGroupXX" || (columnName == "ga:previousContentGroupXX" || columnName == "ga:contentGroupXX"))
        return true;
      return false;
    }

    internal List<Dictionary<string, string>> GetSegments(Connection Conn)
    {
      // Returns the Segments schema through the base class's GetOlapRowset, keyed on
      // XL3_GA_SEG_NAME.
      return this.GetOlapRowset(Conn, Schemas.Segments, "XL3_GA_SEG_NAME", 0);
    }

    protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions)
    {
      throw new NotImplementedException();
    }

    protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
    {
      // Catalogs are matched on Restrictions[0]. Cubes are matched on Restrictions[0] as the
      // catalog and Restrictions[2] as the cube. First throws InvalidOperationException when no
      // row matches, and other schemas throw.
      if (!(Schema == Schemas.Catalogs))
      {
        if (Schema == Schemas.Cubes)
          return this.GetCubes(Conn).First<Dictionary<string, string>>((Func<Dictionary<string, string>, bool>) (c => c["CATALOG_NAME"] == (string) Restrictions[0] && c["CUBE_NAME"] == (string) Restrictions[2]));
        throw new NotImplementedException();
      }
      return this.SelectOlapRow(this.GetCatalogs(Conn, (string) null), Restrictions, 0, "CATALOG_NAME");
    }

    private Dictionary<string, string> SelectOlapRow(List<Dictionary<string, string>> rowset, object[] restrictions, int pos, string prop)
    {
      // The restriction at pos must be a string. First throws if no row has that value under prop.
      string propVal = (string) restrictions[pos];
      return rowset.First<Dictionary<string, string>>((Func<Dictionary<string, string>, bool>) (r => r[prop] == propVal));
    }

    protected override bool TryConvertException(Exception originalEx, out Exception newException)
    {
      // No exception is translated: the method reports false with a null replacement.
      newException = (Exception) null;
      return false;
    }

    protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
    {
      throw new NotImplementedException();
    }

    protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
    {
      throw new NotImplementedException();
    }

    protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
    {
      throw new NotImplementedException();
    }

    protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
    {
      throw new NotImplementedException();
    }

    protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
    {
      throw new NotImplementedException();
    }

    /// <summary>Method to return the ADO Command text for the combination of
    /// GA facets in the specified tabular report</summary>
    /// <returns>ADO Command Text</returns>
    public override string GetCommandText(ITableQuery Query)
    {
      // The command text is the JSON form of the same Reporting v4 ReportRequest that
      // ExecuteQueryReader would send, so the two stay in step.
      ReportRequestBuilder requestBuilder = new ReportRequestBuilder(this);
      return JsonConvert.SerializeObject((object) requestBuilder.CreateRequest(Query));
    }

    public override void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
    {
      ColumnQuery columnQuery = Query as ColumnQuery;
      // Both synthetic columns are recognized only when the query is a ColumnQuery on exactly that
      // column name.
      if (columnQuery != null && columnQuery.Column == DataAccessor.DateRangeColumnName)
      {
        // The Date Range column has no values of its own, so its members come back as an empty
        // rowset.
        DataAccessor.ReadEmptyRowset(Handler);
      }
      else
      {
        if (columnQuery != null && columnQuery.Column == DataAccessor.SegmentsColumnName)
        {
          // Segment members come from the Management segments list, and no report request is sent.
          this.ReadSegments(Query, Handler);
          return;
        }
        ReportRequestBuilder requestBuilder = new ReportRequestBuilder(this);
        ReportRequest request = requestBuilder.CreateRequest(Query);
        // Wrapped queries run against the root query's connection, because modifiers carry no
        // connection of their own.
        Report response = this.RunRequest(this.GetConnection(Query), request);
        // The builder wraps the caller's handler, so report rows reach the caller through the
        // builder's handler.
        RowsetReaderHandler reportHandler = requestBuilder.GetHandler(Handler);
        ITableQuery rootQuery = DataAccessor.GetRootQuery(Query);
        // The column metadata lets RowsetReader interpret the report's headers and values against
        // the known columns.
        List<Dictionary<string, string>> columns = this.GetColumns(rootQuery.Connection);
        new RowsetReader(response, reportHandler, columns).ReadAll();
      }
    }

    internal static ITableQuery GetRootQuery(ITableQuery Query)
    {
      // Unwraps a QueryModifier to its root. If the modifier returns null, or the query is not a
      // modifier, the query itself is returned.
      return (Query as QueryModifier)?.GetRootQuery() ?? Query;
    }

    /// <summary>Method to get distinct values for a column within the given range</summary>
    public override List<object> GetColumnMembers(Connection Conn, string TableName, string ColumnName, Dictionary<string, object> Restrictions, int Start, int Count)
    {
      // TableName and Restrictions are not read. The column is queried through a bare
      // TabularReport on the connection.
      ColumnQuery columnQuery = new ColumnQuery((ITableQuery) new TabularReport()
      {
        Connection = Conn
      }, ColumnName);
      Access.RowsetReader rowsetReader = new Access.RowsetReader();
      this.ExecuteQueryReader((ITableQuery) columnQuery, (RowsetReaderHandler) rowsetReader);
      // The whole result is read first, and paging is then done in memory on the first field.
      // Example: Start 10 and Count 5 return rows 10 to 14, or fewer if the result is shorter.
      return ((List<object[]>) rowsetReader.Rowset.Data).Select<object[], object>((Func<object[], object>) (row => row[0])).Skip<object>(Start).Take<object>(Count).ToList<object>();
    }

    private void ReadSegments(ITableQuery Query, RowsetReaderHandler Handler)
    {
      // Builds a one-column String rowset and adds one row per segment, holding its caption. The
      // rows are then replayed into the handler.
      List<Dictionary<string, string>> olapRowset = this.GetOlapRowset(Query.Connection, Schemas.Segments);
      Rowset rowset = new Rowset();
      rowset.Columns.Add(new RowsetColumn(0, DataAccessor.SegmentsColumnName, DataAccessor.SegmentsColumnName, DataTypes.String, 0));
      foreach (Dictionary<string, string> segment in olapRowset)
        ((List<object[]>) rowset.Data).Add(new object[1]
        {
          (object) segment["XL3_GA_SEG_CAPTION"]
        });
      new RowsetCacheReplayer(Handler, rowset).ExecuteReader();
    }

    private static void ReadEmptyRowset(RowsetReaderHandler Handler)
    {
      // A rowset with no columns and no rows, so the handler receives an empty result.
      Rowset rowset = new Rowset();
      new RowsetCacheReplayer(Handler, rowset).ExecuteReader();
    }

    private Connection GetConnection(ITableQuery Query)
    {
      // Same unwrapping as GetRootQuery, but without the null fallback.
      if (Query is QueryModifier)
        return ((QueryModifier) Query).GetRootQuery().Connection;
      return Query.Connection;
    }

    private Report RunRequest(Connection conn, ReportRequest request)
    {
      // Each call sends a batch with exactly one request and returns the first report of the
      // response.
      AnalyticsReportingService reportService = this.GetReportService(conn);
      GetReportsRequest body = new GetReportsRequest()
      {
        ReportRequests = (IList<ReportRequest>) new List<ReportRequest>() { request }
      };
      return reportService.Reports.BatchGet(body).Execute().Reports[0];
    }

    protected override void InitSession(Connection Conn, string key)
    {
      throw new NotImplementedException();
    }

    protected override bool IsAdomdException(Exception ex)
    {
      throw new NotImplementedException();
    }

    protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
    {
      throw new NotImplementedException();
    }

    public override object ExecuteNonQuery(Connection Conn, string Mdx)
    {
      throw new NotImplementedException();
    }

    protected override void ExecuteQueryReader(Connection Conn, string Mdx, Access.QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null)
    {
      throw new NotImplementedException();
    }

    public override Stream ExecuteQueryReader(Connection Conn, string Mdx)
    {
      throw new NotImplementedException();
    }

    public override Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx)
    {
      throw new NotImplementedException();
    }

    protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough)
    {
      throw new NotImplementedException();
    }

    protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler)
    {
      throw new NotImplementedException();
    }

    public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
    {
      throw new NotImplementedException();
    }

    protected override void DoExecuteWritebackAsync(object args)
    {
      throw new NotImplementedException();
    }

    public override bool TryGetPivotDataDefinition(Connection Conn, out PivotDefinition.Database Db)
    {
      // Always reports success. Any failure inside BuildDatabase surfaces as an exception instead
      // of a false result.
      PivotDatabaseBuilder databaseBuilder = new PivotDatabaseBuilder(this);
      Db = databaseBuilder.BuildDatabase(Conn);
      return true;
    }

    public override RowsetSchema GetColumns(ITableQuery Query)
    {
      // Only a TabularReport is handled. Its schema lists every metadata column of the connection
      // in list order, and any other query type throws.
      TabularReport tabularReport = Query as TabularReport;
      if (tabularReport != null)
      {
        List<Dictionary<string, string>> columns = this.GetColumns(tabularReport.Connection);
        RowsetSchema rowsetSchema = new RowsetSchema();
        int ordinal = 0;
        foreach (Dictionary<string, string> column in columns)
        {
          ((List<RowsetSchemaColumn>) rowsetSchema).Add(new RowsetSchemaColumn(ordinal, column["XL3_COLUMN_NAME"], column["XL3_COLUMN_NAME"], Properties.Column.GetDataType(column["XL3_COLUMN_DATATYPE"])));
          ++ordinal;
        }
        return rowsetSchema;
      }
      throw new NotImplementedException();
    }

    public override void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action)
    {
      // Reads the full result into memory first, then replays the buffered rowset to the action as
      // an IDataReader. No handler is needed for the replay.
      Access.RowsetReader rowsetReader = new Access.RowsetReader();
      this.ExecuteQueryReader(Query, (RowsetReaderHandler) rowsetReader);
      RowsetCacheReplayer rowsetCacheReplayer = new RowsetCacheReplayer((RowsetReaderHandler) null, rowsetReader.Rowset);
      action((IDataReader) rowsetCacheReplayer.ToDataReader());
    }
  }
}
