/*
 * Exercises the remote SQL providers through a DataEngine. One test asks the site's engine for
 * each remote type's accessor and generated SQL, one runs a statement against a local listener
 * answering as Snowflake's SQL API, and one reads a Qlik set function back from report XML after
 * the standard providers are initialised. The static constructor registers a logger before any
 * test runs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Serilog;
using TalmeVio.BulkConnectionEditor.Model;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Providers;
using TalmeVio.Data.Qlik.QlikReportDefinition;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Xml.Serialization;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class RemoteSqlAccessorTests {
    /// <summary>
    /// The same logger is registered once without a type argument and once as ITalmeVioLogger.
    /// </summary>
    static RemoteSqlAccessorTests() {
      // As the hosts do: the logger the accessors take from the service provider.
      var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
      ServiceProvider.RegisterSingleton(logger);
      ServiceProvider.RegisterSingleton<ITalmeVioLogger>(logger);
    }

    /// <summary>
    /// Builds the dialect test's query: the raw SQL is wrapped as a derived table, grouped by
    /// region, with amount summed as total.
    /// </summary>
    private static AggregateQuery SalesByRegion(RelationalConnection conn) {
      var query = new AggregateQuery(new SqlQuery { RelationalConnection = conn, CommandText = "select * from sales" });
      query.GroupBy.Add("region");
      query.Aggregates.Add(new AggregateQuery.Aggregate("amount", AggregateTypes.Sum, "total"));
      return query;
    }

    [Fact]
    public void TheSiteEngineGivesEachRemoteSqlTypeItsAccessorWritingItsDialect() {
      var protocols = TalmeVio.Web.Core.Data.ProtocolSettings;
      var teradata = protocols.Teradata;
      // ProtocolSettings is static and shared, so Teradata is switched to JDBC for this test and
      // the old value goes back in the finally block.
      protocols.Teradata = ConnectionProtocols.Jdbc;
      try {
        var de = TalmeVio.Web.Core.Data.CreateDataEngine(CultureInfo.InvariantCulture, false, true);
        var expected = new (RelationalConnectionType type, Type accessor, string sql)[] {
          (RelationalConnectionType.Snowflake, typeof(TalmeVio.Data.Rest.DataAccessor),
            "Select region, Sum(amount) as total From (select * from sales) __xl3_table_alias__0 Group By region"),
          (RelationalConnectionType.Vertica, typeof(TalmeVio.Data.Sql.Vertica.DataAccessor),
            "Select \"region\", Sum(\"amount\") as \"total\" From (select * from sales) \"__xl3_table_alias__0\" Group By \"region\""),
          (RelationalConnectionType.Teradata, typeof(TalmeVio.Data.Sql.Teradata.DataAccessor),
            "Select \"region\", Sum(\"amount\") as \"total\" From (select * from sales) \"__xl3_table_alias__0\" Group By \"region\""),
          (RelationalConnectionType.GoogleBigQuery, typeof(TalmeVio.Data.Google.BigQuery.DataAccessor),
            "Select `region`, Sum(`amount`) as `total` From (select * from sales) `__xl3_table_alias__0` Group By `region`"),
        };
        // Each type must resolve to the expected accessor class and quote identifiers its own way:
        // not at all for Snowflake, double quotes for Vertica and Teradata, backticks for
        // BigQuery.
        foreach (var (type, accessor, sql) in expected) {
          var conn = new RelationalConnection(type, "db.example", "sales", false);
          Assert.IsType(accessor, de.GetAccessor(conn));
          Assert.Equal(sql, de.GetCommandText(SalesByRegion(conn)));
        }
      } finally {
        protocols.Teradata = teradata;
      }
    }

    /// <summary>
    /// A local listener answering as Snowflake's SQL API: the statement's first partition, then the second.
    /// </summary>
    [Fact]
    public void ASnowflakeStatementBindsItsParametersAndReadsEveryPartition() {
      // Binding to port 0 lets the OS choose a free port; the listener is stopped so HttpListener
      // can take that port.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      var http = new HttpListener();
      http.Prefixes.Add($"http://127.0.0.1:{port}/");
      http.Start();
      JObject posted = null;
      string auth = null, partitionQuery = null;
      // Exactly two requests are answered: the POST with the statement, which gets metadata, two
      // one-row partitions and partition 0 inline, then the GET for partition 1.
      var server = Task.Run(() => {
        for (var i = 0; i < 2; i++) {
          var ctx = http.GetContext();
          string answer;
          if (ctx.Request.HttpMethod == "POST") {
            auth = ctx.Request.Headers["Authorization"];
            using (var reader = new StreamReader(ctx.Request.InputStream)) posted = JObject.Parse(reader.ReadToEnd());
            answer = "{\"statementHandle\":\"h1\",\"resultSetMetaData\":{\"rowType\":[{\"name\":\"REGION\",\"type\":\"text\"},{\"name\":\"TOTAL\",\"type\":\"fixed\"},{\"name\":\"DAY\",\"type\":\"date\"}],"
              + "\"partitionInfo\":[{\"rowCount\":1},{\"rowCount\":1}]},\"data\":[[\"North\",\"15.5\",\"19358\"]]}";
          } else {
            partitionQuery = ctx.Request.Url.PathAndQuery;
            answer = "{\"data\":[[\"South\",null,null]]}";
          }
          var bytes = Encoding.UTF8.GetBytes(answer);
          ctx.Response.ContentType = "application/json";
          ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
          ctx.Response.Close();
        }
      });
      try {
        var de = new DataEngine(CultureInfo.InvariantCulture, null, null);
        StandardDataProviders.Register(de, new DataProviderOptions());
        // The host is the local listener's URL, and the prompted password is sent as the bearer
        // token.
        var conn = new RelationalConnection(RelationalConnectionType.Snowflake, $"http://127.0.0.1:{port}", "SALES", true) { PromptedPassword = "token-1" };
        var query = new SqlQuery { RelationalConnection = conn, CommandText = "select region, total, day from sales where region in (@regions) and total > @min" };
        // The array expands to one placeholder per element, so two regions plus the minimum give
        // three question marks and three bindings.
        query.Parameters.Add(new Parameter { Variable = new StringArrayVariable(new[] { "North", "South" }) { Name = "@regions" } });
        query.Parameters.Add(new Parameter { Variable = new DoubleVariable(1.5) { Name = "@min" } });

        var rows = new RowsetReader { Rowset = new Rowset() };
        de.ExecuteQueryReader(query, rows);
        // Waiting on the server task confirms both requests arrived within five seconds before the
        // captured values are checked.
        Assert.True(server.Wait(5000));

        Assert.Equal("Bearer token-1", auth);
        Assert.Equal("select region, total, day from sales where region in (?, ?) and total > ?", (string)posted["statement"]);
        Assert.Equal("SALES", (string)posted["database"]);
        // Bindings are sorted by key so the check does not rest on JSON property order; strings
        // bind as TEXT and the double as REAL.
        Assert.Equal(new[] { "TEXT:North", "TEXT:South", "REAL:1.5" }, ((JObject)posted["bindings"]).Properties().OrderBy(p => p.Name).Select(p => $"{p.Value["type"]}:{p.Value["value"]}"));
        Assert.Equal("/api/v2/statements/h1?partition=1", partitionQuery);
        Assert.Equal(new[] { "String", "Numeric", "DateTime" }, rows.Rowset.Columns.Select(c => c.DataType.ToString()));
        // Text, fixed and date map to String, Numeric and DateTime: "15.5" becomes the double 15.5
        // and 19358 days after 1970-01-01 is 2023-01-01, while the second partition's JSON nulls
        // stay null.
        Assert.Equal(new object[] { "North", 15.5, new DateTime(2023, 1, 1) }, rows.Rowset.Data[0]);
        Assert.Equal(new object[] { "South", null, null }, rows.Rowset.Data[1]);
      } finally {
        http.Close();
      }
    }

    [Fact]
    public void AWorkbooksQlikSetFunctionIsReadThroughTheRegisteredReader() {
      // As the site's Application_Start and the add-in do before any workbook is read.
      StandardDataProviders.Initialise(AppDomain.CurrentDomain.BaseDirectory);
      var report = new Report { Connection = new Connection(ConnectionType.QlikSense, "http://qlik.example", "app", "") };
      var region = new Dimension { UniqueName = "[Region].[Region]" };
      region.SetFunctions.Add(QlikDimensionFunction.Convert(new Ranking { IsTop = new BoolVariable(true), Count = new IntVariable(3) }));
      report.Axes[Axes.Rows].Dimensions.Add(region);

      var book = new SimpleWorkbook();
      var loaded = new Report();
      // The Xml is read inside an UnknownElementReader scope built on the workbook's
      // ReadCustomXml; the assertions below check that the set function comes back as a
      // QlikDimensionFunction.
      using (new UnknownElementReader(book.ReadCustomXml))
        loaded.Xml = report.Xml;

      var function = Assert.IsType<QlikDimensionFunction>(loaded.Axes[Axes.Rows].Dimensions[0].SetFunctions.Single());
      // A top ranking comes back with descending other-sort, the opposite of a bottom ranking's
      // ascending sort, and its count as the string "3".
      Assert.Equal(global::Qlik.Engine.OtherSortMode.OTHER_SORT_DESCENDING, function.QlikDimensionDef.OtherTotalSpec.OtherSortMode);
      Assert.Equal("3", (string)function.QlikDimensionDef.OtherTotalSpec.OtherCounted);
    }
  }
}
