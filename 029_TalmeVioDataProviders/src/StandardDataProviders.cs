namespace TalmeVio.Data.Providers
{
  using System;
  using System.Collections.Generic;

  using TalmeVio.Data.Access;
  using TalmeVio.Data.AnalysisServices;
  using TalmeVio.Data.AnalysisServices.Settings;
  using TalmeVio.Data.Google.Analytics;
  using TalmeVio.Data.Google.BigQuery;
  using TalmeVio.Data.Britevio;
  using TalmeVio.Data.InterSystems.Iris;
  using TalmeVio.Data.OData;
  using TalmeVio.Data.PivotTable;
  using TalmeVio.Data.ProxyClient;
  using TalmeVio.Data.Qlik;
  using TalmeVio.Data.Rest;
  using TalmeVio.Data.Salesforce;
  using TalmeVio.Data.Sql;
  using TalmeVio.Data.Sql.Essbase;
  using TalmeVio.Data.Sql.SapHana;
  using TalmeVio.Data.TM1;
  using TalmeVio.Data.XmlaDataAccessors.Azure;
  using TalmeVio.Data.XmlaDataAccessors.Essbase;
  using TalmeVio.Data.XmlaDataAccessors.Jedox;
  using TalmeVio.Data.XmlaDataAccessors.Mondrian;
  using TalmeVio.Data.XmlaDataAccessors.PowerBI;

  /// <summary>
  /// Registers the standard data providers with the given registrar.
  /// </summary>
  public static partial class StandardDataProviders
  {
    /// <summary>
    /// Initialises the data providers with the supplied bin directory.
    /// </summary>
    /// <param name="binDirectory">The bin directory (used for the Azure libraries).</param>
    public static void Initialise(string binDirectory)
    {
      // This is cached and should be done before DataEngineInitialise()
      AnalysisServicesAzureSettings.BinDirectory = binDirectory;

      // Create the Xmla singleton (It will handle the exceptions internally)
      XmlaProviderFactories.EnsureXmlaSingleton();

      // Register Qlik as a custom XMLA
      DataEngine.RegisterCustomXmlReader("qlik", Qlik.DataAccessor.TryReadCustomXml);
    }

    /// <summary>
    /// Sets whether to use the name of a cube index as its caption.
    /// </summary>
    /// <param name="value">true to use the name of a cube index as its caption; otherwise false.</param>
    public static void SetUseIndexNameAsCaption(bool value)
    {
        DataAccessorBase.UseIndexNameAsCaption = value;
    }

    /// <summary>
    /// Registers the standard data-providers with the supplied <paramref name="registrar"/>.
    /// </summary>
    /// <param name="registrar">The registrar.</param>
    /// <param name="options">Options to configure the registered accessors.</param>
    public static void Register(IDataAccessorRegistrar registrar, DataProviderOptions options = null)
    {
      // A null registrar is rejected before the options are defaulted or any factories are
      // created.
      if (registrar is null)
      {
        throw new ArgumentNullException(nameof(registrar));
      }

      // Must be done before registering with registar, as custom factories are created when accessors are created.
      if (options == null)
      {
        options = new DataProviderOptions();
      }

      // The factory overrides are read here, so they must be set on the options before Register is
      // called.
      XmlaProviderFactories xmla = new XmlaProviderFactories(options.FactoryTypes);

      // When no protocols are set on the options, the process-wide current settings are used.
      ConnectionProtocolSettings protocols = options.Protocols ?? ConnectionProtocolSettings.Current;

      if (options.CanConnectToCubes)
      {
        RegisterCubeAccessors(registrar, xmla, protocols);
      }

      // Unlicensed cube accessors are registered whatever CanConnectToCubes says, so these
      // connection types stay available even when cube access is switched off.
      RegisterUnlicensedCubeAccessors(registrar, xmla);

      if (options.CanConnectToTables)
      {
        RegisterTableAccessors(registrar, protocols);
      }

      RegisterUnlicensedTableAccessors(registrar);
    }

    /// <summary>
    /// Registers the unlicensed cube accessors with the supplied <paramref name="r"/>.
    /// </summary>
    /// <param name="r">The registrar.</param>
    /// <param name="xmla">The XMLA factory instances for internal providers.</param>
    private static void RegisterUnlicensedCubeAccessors(IDataAccessorRegistrar r, XmlaProviderFactories xmla)
    {
      // Each lambda captures the same xmla instance, so every accessor created later uses the
      // factory overrides taken from the options at registration time.
      r.Register(ConnectionType.Mashup, ctx => new XmlaDataAccessors.Azure.AzureDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.Mashup)));
      r.Register(ConnectionType.Jedox, ctx => new JedoxDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.Jedox)));
      r.Register(ConnectionType.Mondrian, ctx => new MondrianDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.Mondrian)));

      r.Register(ConnectionType.Essbase, ctx => CreateEssbaseAccessor(ctx, xmla));
      // The trailing Essbase argument is passed alongside EssbaseRest, linking the REST accessor
      // to the Essbase connection type.
      r.Register(ConnectionType.EssbaseRest, ctx => new EssbaseRestDataAccessor(ctx.Culture), ConnectionType.Essbase);
      r.Register(ConnectionType.GoogleAnalytics, ctx => new Google.Analytics.DataAccessor(ctx.Culture));
    }

    /// <summary>
    /// Registers the licensed cube accessors with the supplied <paramref name="r"/>.
    /// </summary>
    /// <param name="r">The registrar.</param>
    /// <param name="xmla">The XMLA factory instances for internal providers.</param>
    /// <param name="protocols">Chooses between the XMLA, ODBO and ADO.NET accessors where a server has more than one.</param>
    private static void RegisterCubeAccessors(IDataAccessorRegistrar r, XmlaProviderFactories xmla, ConnectionProtocolSettings protocols)
    {
      r.Register(new[] { ConnectionType.AnalysisServices, ConnectionType.AnalysisServicesTabularVertipaq, ConnectionType.AnalysisServicesTabularDirectQuery, ConnectionType.AnalysisServicesSharepoint, ConnectionType.GenericXmla },
        ctx => new XmlaDataAccessors.AnalysisServicesDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.AnalysisServices)));
      r.Register(ConnectionType.AnalysisServicesAzure, ctx => new XmlaDataAccessors.Azure.AzureDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.AnalysisServicesAzure)));
      // The COM/ODBO accessors of 033 (local cube files, AnalysisServicesCom, GenericCom/GenericOdbo, Olation and the
      // ODBO routes of Power BI, SAP HANA, SAP BW, Ixnelia and AtScale) run on Windows COM and 002's native ODBO
      // engine, which are not in this build: they are not registered.
      r.Register(ConnectionType.AnalysisServicesPivotDefinition, ctx => new XmlaDataAccessors.CubeBuilderDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.AnalysisServicesPivotDefinition)));
      r.Register(ConnectionType.AnalysisServicesPivotDefinitionWithParameters, ctx => new XmlaDataAccessors.CubeBuilderWithParametersDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.AnalysisServicesPivotDefinitionWithParameters)));
      r.Register(new[] { ConnectionType.PivotTable, ConnectionType.RelationalInMemory }, ctx => CreatePivotTableAccessor(ctx));
      r.Register(ConnectionType.PowerPivot, ctx => new XmlaDataAccessors.PowerPivotDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.PowerPivot)));

      // Power BI: the desktop's local engine, the service (XMLA endpoint or datasets) and the report server.
      r.Register(ConnectionType.PowerBiDesktop, ctx => new XmlaDataAccessors.PowerBIDesktopDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.PowerBiDesktop)));
      r.Register(ConnectionType.PowerBiCloudXmla, ctx => new XmlaDataAccessors.PowerBI.PowerBIXmlaDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.PowerBiCloudXmla)));
      r.Register(ConnectionType.PowerBiReportServer, ctx => new XmlaDataAccessors.PowerBI.PowerBIReportServerDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.PowerBiReportServer)));
      if (protocols.PowerBiCloud != ConnectionProtocols.Odbo)
        r.Register(ConnectionType.PowerBiCloud, ctx => new XmlaDataAccessors.PowerBI.PowerBIDatasetDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.PowerBiCloud)));

      // Servers reached over either ODBO or XMLA (or ADO.NET), as the protocol settings say.
      if (protocols.SapHana != ConnectionProtocols.Odbo)
        r.Register(ConnectionType.SapHana, ctx => new Sql.SapHana.DataAccessor(ctx.Culture, protocols.SapHana));
      if (protocols.SapBW != ConnectionProtocols.Odbo)
        r.Register(ConnectionType.SapBW, ctx => new XmlaDataAccessors.SapBWDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.SapBW)));
      if (protocols.Ixnelia != ConnectionProtocols.Odbo)
        r.Register(ConnectionType.Ixnelia, ctx => new XmlaDataAccessors.IxneliaDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.Ixnelia)));
      if (protocols.AtScale != ConnectionProtocols.Odbo)
        r.Register(ConnectionType.AtScale, ctx => new XmlaDataAccessors.AtScaleDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.AtScale)));

      r.Register(ConnectionType.AdaptivArtiQ, ctx => new XmlaDataAccessors.AdaptivArtiQDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.AdaptivArtiQ)));
      r.Register(ConnectionType.KylinMondrian, ctx => new XmlaDataAccessors.KylinMondrianDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.KylinMondrian)));
      r.Register(ConnectionType.Atoti, ctx => new XmlaDataAccessors.AtotiDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.Atoti)));
      r.Register(ConnectionType.TM1, ctx => new TM1.DataAccessor(ctx.Culture));
      r.Register(ConnectionType.Britevio, ctx => new BritevioDataAccessor(ctx.Culture));
      r.Register(ConnectionType.ApplicationInsights, ctx => new ApplicationInsights.DataAccessor(ctx.Culture));
    }

    /// <summary>
    /// Registers the a selection of table accessors with the supplied <paramref name="r"/>.
    /// </summary>
    /// <param name="r">The registrar.</param>
    private static void RegisterTableAccessors(IDataAccessorRegistrar r, ConnectionProtocolSettings protocols)
    {
      var drivers = new List<RelationalConnectionType> { RelationalConnectionType.OleDB, RelationalConnectionType.ODBC, RelationalConnectionType.Oracle, RelationalConnectionType.SQLServer, RelationalConnectionType.SQLServer7x_OLEDB, RelationalConnectionType.MySQL, RelationalConnectionType.Access, RelationalConnectionType.Excel, RelationalConnectionType.Csv, RelationalConnectionType.HDInsight, RelationalConnectionType.HiveServer2EnterpriseEdition_ODBC, RelationalConnectionType.Azure };

      // Teradata is handled by exactly one accessor: the generic SQL accessor unless the protocol
      // is JDBC, in which case the dedicated Teradata accessor further down is used.
      bool teradataJdbc = protocols.Teradata == ConnectionProtocols.Jdbc;
      if (!teradataJdbc)
      {
        // == TERADATA NET START ==
        drivers.Add(RelationalConnectionType.Teradata);
        // == TERADATA NET END ==
      }

      r.Register(drivers, ctx => new Sql.DataAccessor(ctx.Culture));

      // SqlServer also appears in the generic driver list above, so it is registered twice; which
      // registration applies depends on how the registrar treats repeated types.
      r.Register(new[] { RelationalConnectionType.SQLServer, RelationalConnectionType.Azure, RelationalConnectionType.AzureSynapseAnalytics }, ctx => new Sql.SqlServer.DataAccessor(ctx.Culture));
      r.Register(RelationalConnectionType.OData, ctx => new OData.DataAccessor());
      r.Register(RelationalConnectionType.Snowflake, ctx => new Rest.DataAccessor(ctx.Culture));
      r.Register(new[] { RelationalConnectionType.PostgreSQL, RelationalConnectionType.AmazonRedshift }, ctx => new Sql.PostgreSQL.DataAccessor(ctx.Culture));

      // SAP HANA over ODBC goes to the generic SQL accessor rather than a dedicated one.
      r.Register(RelationalConnectionType.SapHana, ctx => new Sql.DataAccessor(ctx.Culture));
      r.Register(RelationalConnectionType.Ingres, ctx => new Sql.Ingres.DataAccessor(ctx.Culture));
      r.Register(RelationalConnectionType.Vertica, ctx => new Sql.Vertica.DataAccessor(ctx.Culture));

      // Registered after the generic list so that, in JDBC mode, Teradata is never also in that
      // list.
      if (teradataJdbc)
      {
        r.Register(RelationalConnectionType.Teradata, ctx => new Sql.Teradata.DataAccessor(ctx.Culture));
      }

      // The second Salesforce constructor argument is always null here.
      r.Register(RelationalConnectionType.Salesforce, ctx => new Salesforce.DataAccessor(ctx.Culture, null));
    }

    /// <summary>
    /// Registers the unlicensed table accessors.
    /// </summary>
    /// <param name="r">The registrar.</param>
    private static void RegisterUnlicensedTableAccessors(IDataAccessorRegistrar r)
    {
      r.Register(RelationalConnectionType.GoogleBigQuery, ctx => new Google.BigQuery.DataAccessor(ctx.Culture));
      r.Register(new[] { RelationalConnectionType.SparkSql, RelationalConnectionType.Databricks }, ctx => new Sql.Spark.SparkDataAccessor(ctx.Culture));
      r.Register(RelationalConnectionType.Exasol, ctx => new Sql.Exasol.DataAccessor(ctx.Culture));
    }

    /// <summary>
    /// Creates the in-memory pivot accessor, which reads its databases' sources through the engine's table-query handlers.
    /// </summary>
    /// <param name="ctx">The context.</param>
    /// <returns>A pivot table data accessor.</returns>
    private static IDataAccessor CreatePivotTableAccessor(IDataAccessorContext ctx)
    {
      var accessor = new PivotTable.DataAccessor(ctx.Culture);
      accessor.GetSchema += ctx.TableQueries.GetSchema;
      accessor.GetCalculationDataType += ctx.TableQueries.GetCalculationDataType;
      accessor.GetDataReader += ctx.TableQueries.ExecuteDataReader;
      accessor.GetCommand += ctx.TableQueries.GetCommandText;
      return accessor;
    }

    /// <summary>
    /// Creates the Essbase data accessor, falling back to the built-in XMLA provider when the configured provider cannot be loaded.
    /// </summary>
    /// <param name="ctx">The context.</param>
    /// <param name="xmla">The XMLA provider factories.</param>
    /// <returns>An Essbase data accessor.</returns>
    private static IDataAccessor CreateEssbaseAccessor(IDataAccessorContext ctx, XmlaProviderFactories xmla)
    {
      // Only the configured provider is tried first; a load failure there falls back once, and any
      // other exception propagates to the caller.
      try
      {
        return new XmlaDataAccessors.Essbase.EssbaseDataAccessor(ctx.Culture, xmla.GetFactory(ConnectionType.Essbase));
      }
      catch (Exception exception) when (xmla.GetFactoryType(ConnectionType.Essbase) != XmlaFactoryTypes.TalmeVio && (exception is TypeLoadException || exception is System.Reflection.ReflectionTypeLoadException))
      {
        ctx.Logger.Warning(exception, "Error creating EssbaseDataAccessor, trying TalmeVioXmla provider");
        // The fallback uses the static factory lookup by type, bypassing the per-connection
        // overrides held by xmla.
        return new XmlaDataAccessors.Essbase.EssbaseDataAccessor(ctx.Culture, XmlaProviderFactories.GetFactory(XmlaFactoryTypes.TalmeVio));
      }
    }
  }
}
