using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data
{
    /// <summary>
    /// Connection types specify all of the allowed types of connections.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Connect to an Anaysis Services server.
        /// </summary>
        AnalysisServices = 0,

        /// <summary>
        /// Connect to a local Analysis Services Cube file (.cub).
        /// </summary>
        AnalysisServicesLocalCube = 1,

        /// <summary>
        /// Connect to a local PowerOlap Cube (.cub)
        /// </summary>
        PowerOlap = 2,

        /// <summary>
        /// Connect to an TalmeVio Data Proxy (*.xl3dp)
        /// </summary>
        TalmeVio = 3,

        /// <summary>
        /// Connect to Analysis Services using the OLEDB/Com Driver.
        /// </summary>
        AnalysisServicesCom = 4,

        /// <summary>
        /// Connect to ic3 or ic3max via XMLA
        /// </summary>
        IcCube = 5,

        /// <summary>
        /// Connect to XMLA server with IsTabular = true
        /// </summary>
        AnalysisServicesTabularVertipaq = 6,

        /// <summary>
        /// Connect to XMLA tabular model IsTabular is true with ConnectionState = DirectQuery.
        /// </summary>
        AnalysisServicesTabularDirectQuery = 7,

        /// <summary>
        /// Connect to a generic XMLA server using the bespoke protocol.
        /// </summary>
        GenericXmla = 8,

        /// <summary>
        /// Connect to a generic XMLA server using the Oledb/Com  Driver
        /// </summary>
        GenericCom = 9,

        /// <summary>
        /// Connect to a genric XMLA server using the TalmeVio ODBO driver.
        /// </summary>
        GenericOdbo = 10,

        /// <summary>
        /// Connect to an SAP Hana Server using the ODBO Driver
        /// </summary>
        SapHana = 11,

        /// <summary>
        /// Connect to a local Power Pivot Model (.xlsx)
        /// </summary>
        PowerPivot = 12,

        /// <summary>
        /// Connect to a local Power Pivot Model (.xlsx)
        /// </summary>
        PowerPivotNative = 13,

        /// <summary>
        /// Connect to an TalmeVio Proxy (*.xl3proxy)
        /// </summary>
        TalmeVioDataProxy = 14,

        /// <summary>
        /// Connect to an Icube Server using the Olation protocol.
        /// </summary>
        Olation = 15,

        /// <summary>
        /// Connect to a pivotTable defined in Excel.
        /// </summary>
        PivotTable = 16,

        /// <summary>
        /// Connect to a PowerBI desktop (local Vertipaq) model via Xmla and the PowerBIDesktopContext.
        /// </summary>
        PowerBiDesktop = 17,

        /// <summary>
        /// Connect to a PowerBI cloud service (shared or dedicated service) via Xmla and the PowerBIContext.
        /// </summary>
        PowerBiCloud = 18,

        /// <summary>
        /// Connect to a QlikSense datasource via  Xmla and the QlikSenseContext.
        /// </summary>
        QlikSense = 19,

        /// <summary>
        /// Connect to non-enterprise version of QlikSense, also known as QlikSense desktop (QSD).
        /// </summary>
        QlikSensePersonal = 20,

        /// <summary>
        /// Connect to a local ArtiQ model via Xmla with the AdaptivArtiQContext.
        /// </summary>
        AdaptivArtiQ = 21,

        /// <summary>
        /// Connect to a Jedox server
        /// </summary>
        Jedox = 22,

        /// <summary>
        /// Connect to an Analysis Services Tabular Model hosted on Microsoft Azure.
        /// </summary>
        AnalysisServicesAzure = 23,

        /// <summary>
        /// Connect to Microsoft Application Insights
        /// </summary>
        ApplicationInsights,

        /// <summary>
        /// Connect to Salesforce Wave through OData endpoint
        /// </summary>
        SalesforceWave,

        /// <summary>
        /// Analysis Services pivot table definition
        /// </summary>
        AnalysisServicesPivotDefinition,

        /// <summary>
        /// Oracle Hyperion Essbase. To use olap string parameter syntax.
        /// </summary>
        Essbase,

        /// <summary>
        /// Enable Olap connections to SAP Business Warehouse sources.
        /// </summary>
        SapBW,

        /// <summary>
        /// Mondrian connection type.
        /// </summary>
        Mondrian,

        /// <summary>
        /// Enable direct read of google analytics data source.
        /// </summary>
        GoogleAnalytics,

        /// <summary>
        /// Analysis Services pivot table definition with parameters 
        /// </summary>
        AnalysisServicesPivotDefinitionWithParameters,

        /// <summary>
        /// Generic Ado.net data connections to mdx sources.
        /// </summary>
        PowerBiCloudXmla,

        /// <summary>
        /// Connect to a TM1 server using HTTP
        /// </summary>
        TM1,

        /// <summary>
        /// Mashup connection type
        /// </summary>
        Mashup,

        /// <summary>
        /// Connect to a PowerBI Report Server using Xmla and the PowerBIReportServerContext.
        /// </summary>
        PowerBiReportServer,

        /// <summary>
        /// Ixnelia connection type.
        /// </summary>
        Ixnelia,

        /// <summary>
        /// AtScale connection type.
        /// </summary>
        AtScale,

        /// <summary>
        /// Microsoft Analysis Services on SharePoint connections type.
        /// </summary>
        AnalysisServicesSharepoint,

        /// <summary>
        /// Generic Ado.net data connections to mdx sources.
        /// </summary>
        RelationalMashup,

        /// <summary>
        /// Lordanor connection that allows usage of Lordanor Tag Provider.
        /// </summary>
        Lordanor,

        /// <summary>
        /// LordanorTag connection that allows only usage of Lordanor Tag Provider.
        /// </summary>
        LordanorTag,

        /// <summary>
        /// Dorrilia connection
        /// </summary>
        Dorrilia,

        /// <summary>
        /// Connect to an Britevio
        /// </summary>
        Britevio,
        
        /// <summary>
        /// Connect via intersystems-dbapimdx SDK
        /// </summary>
        InterSystemsIris,
        
        /// <summary>
        /// Connect using the XMLA API
        /// </summary>
        KylinMondrian,
        
        /// <summary>
        /// Connect using the mondrian XMLA API
        /// </summary>
        Atoti,

        /// <summary>
        /// Connect to Hyperion Essbase via REST API
        /// </summary>
        EssbaseRest,
        Excel,
        TalmeVioDemoExcel2013,
        TalmeVioOlap,
        TalmeVioOlapOverHttp,
        Repository,
        Cube,
        AdomdNet,
        Snowflake,
        QlikCloud,
        EssbaseCloud,
        Databricks,
        BigQuery,
        ClientPackage,
        TableauHyper,
        Sybase,
        Olap4j,
        RW,
        Standard,
        UsbSws,
        Rest,
        RestV4,
        AdomdDataModel,
        SessionCalcsLordanorCRMeasuresOnly,
        RelationalInMemory,
        OData,
        SqlServer,
        HTTP,
        CSS,
        Hyperlink,
        File,
        ListItemWriteback,
        MultiTennantA,
        IMS2005,
        MicrosoftAS2000,
        MicrosoftAS2005,
        OracleOlap,
        AmazonEMR,
        Hortonworks,
        CognosAnalyticsDataManager,
        OneStreamXF,
        Dremio,
        MicrosoftFabric,
        PlanningAnalyticsCloud,
        LordanorCloud,
        ISOLAPUtil,
        DirectQueryAdoXmlaUnsecure,
        MondrianXmlaUnsecure,
        AdoXmlaUnsecure,
        AdoXmlaSSO,
        AdoXmlaKerberos,
        XmlaUnsecure,
        TalmeVioRemoting,
        Mdds,
        Dummy,
        DummyLocked,
        BWDM,
        Mock,
        MockSpreadLocked,
        Thinktank,
        AdoNetUnsecure,
        AdoNetWindows,
        AdoXmlaWindows,
        AdoMdWindows,
        AacAdoXmlaUnsecure,
        BpcAdoXmlaUnsecure,
        LocalDevelopment,
        LocalDevelopmentLocked,
        PowerBiABFAdsUserAccessTokenXmla,
        SnowflakeXmla,
        BigQueryWindows,
        DatabricksXmla,
        LocalDataRetrieverModel,
        LocalDataRetrieverRawData,
        LocalDataRetriever2BIMData,
        LocalDataRetriever2BIMMetadata,
        MicrosoftAS2BIM,
        MicrosoftAS2BIMData,
        SAP_BW_Offline,
        GhostLake,
        SqlServerAnalysisServicesHttpMsm,
        SqlServerAnalysisServicesXmlAMsm,
        SqlServerAnalysisServicesXmlAEnterprise,
        SqlServerAnalysisServicesXmlA,
        SqlServerAnalysisServicesOffline,
        Analysis8MD,
        Analysis2005,
        Analysis2005MD,
        Analysis2008,
        Analysis2008MD,
        Analysis2012,
        Analysis2012MD,
        Analysis2012MDM,
        Analysis2014,
        Analysis2014MD,
        Analysis2014MDM,
        Analysis2016,
        Analysis2016MD,
        Analysis2016MDM,
        IM_Data,
        ActiveReportsXmlaBaked,
        ActiveReportsSSAS,
        ActiveReportsSSASModel,
        AnalysisServices2012,
        AnalysisServices2014,
        AnalysisServices2016,
        AnalysisServices2019,
        Denodo,
        DenodoRelationalView,
        DenodoView,
        DenodoWebService,
        HyperionFinancialReporting,
        LabeledDirectQuery,
        LabeledDirectQueryRetail,
        LabeledDirectQuerySQL2005,
        LabeledDirectQuerySQL2012,
        LabeledDirectQuerySQL2014,
        LabeledDirectQuerySQL2016,
        Unknown,
    }

    /// <summary>
    /// The method of authentication.
    /// </summary>
    public enum AuthenticationTypes
    {
        /// <summary>
        /// Signin by username and password
        /// </summary>
        [Description("Username and Password")]
        UsernamePassword,
        /// <summary>
        /// Signin with azure via browser
        /// </summary>
        [Description("Azure Active Directory (Integrated)")]
        AzureEndpoint,
        /// <summary>
        /// Signin via SAML
        /// </summary>
        [Description("SAML Authentication")]
        Saml,
        /// <summary>
        /// Signin using talmevio broker
        /// </summary>
        [Description("TalmeVio Broker Authentication")]
        TalmeVioBroker,
        /// <summary>
        /// Signin with OAuth 2 authentication
        /// </summary>
        [Description("OAuth 2.0 Authentication")]
        OAuth,
        /// <summary>
        /// Signin with Pat authentication
        /// </summary>
        [Description("Pat Authentication")]
        Pat,
        /// <summary>
        /// Signin with cookies authentication
        /// </summary>
        [Description("Cookies Authentication")]
        Cookies,
        /// <summary>
        /// Signin with the Windows account running the process (integrated security)
        /// </summary>
        [Description("Windows Authentication")]
        Windows,
        [Description("Anonymous")]
        Anonymous,
    }

    /// <summary>
    /// Type is declared as object, so callers must check its runtime type before using it. The
    /// password stays held until ClearPassword is called.
    /// </summary>
    public interface IConnection : ISerialisableObject, IXmlSerializable
    {
        /// <summary>
        /// Connection Id
        /// </summary>
        int Id { get; set; }

        /// <summary>
        /// The type of connection this connection defines.
        /// </summary>
        object Type { get; }

        /// <summary>
        /// The name of this connection to be displayed to the user
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// The server this connection uses
        /// </summary>
        string Server { get; set; }

        /// <summary>
        /// The catalog/database this connection uses
        /// </summary>
        string Database { get; set; }

        /// <summary>
        /// A dictionary of parameters
        /// </summary>
        IDictionary<string, string> Properties { get; }

        /// <summary>
        /// Generic connection identifier for all data sources that can be used with common code.
        /// </summary>
        /// <returns>A key representing a unique server connection.</returns>
        string GetConnectionKey();

        /// <summary>
        /// A database key with a connection rather than connection key with database.
        /// </summary>
        /// <returns>A key representing a unique server connection.</returns>
        string GetDatabaseKey();

        /// <summary>
        /// Does logon need to be called on this connection before it's used?
        /// </summary>
        bool RequiresLogon { get; set; }

        /// <summary>
        /// The username used for logging on
        /// </summary>
        string Username { get; set; }

        /// <summary>
        /// The password used for logging on
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// Method of authentication to use logging on, for example talmevio broker
        /// </summary>
        AuthenticationTypes AuthenticationType { get; set; }

        /// <summary>
        /// Command timeout in seconds, or null if just using the system default
        /// </summary>
        int? CommandTimeout { get; set; }

        /// <summary>
        /// Clear password after it has been used - neater to do it "on demand" than on readin/writing to storages.
        /// </summary>
        void ClearPassword();
        
        /// <summary>
        /// Mark a connection as unavailable - allows deletion / hiding later.
        /// </summary>
        bool Unavailable { get; set; }
    }

    /// <summary>
    /// A query against a table based source.
    /// </summary>
    public interface ITableQuery : ISerialisableObject, IXmlSerializable
    {
        /// <summary>
        /// Gets a count of the the number of where clauses that have been added to the query.
        /// </summary>
        int WhereClauseCount { get; }

        /// <summary>
        /// Gets the number of selected columns being used to members.
        /// </summary>
        int MemberColumnCount { get; }

        /// <summary>
        /// Text based queries can support custom query modification.
        /// </summary>
        bool SupportsCustomQueryText { get; }

        /// <summary>
        ///  Set a query object to a custom query.
        /// </summary>
        /// <param name="query">A query string.</param>
        void SetCustomQueryText(string query);

        /// <summary>
        /// Comment for the query.
        /// </summary>
        string Comment { get; set; }

        /// <summary>
        /// The connection used by the query.
        /// </summary>
        Connection Connection { get; set; }

        /// <summary>
        /// The relational connection used by the query.
        /// </summary>
        RelationalConnection RelationalConnection { get; set; }

        /// <summary>
        /// Push down operations for the query.
        /// </summary>
        PushDownOperations PushDownOperations { get; set; }
    }

    /// <summary>
    /// Members take implicit values 0 to 4 in declaration order; inserting or reordering changes
    /// any stored numbers.
    /// </summary>
    public enum ConnectionProtocols
    {
        /// <summary>
        /// Being first, this is 0 and therefore the default value.
        /// </summary>
        Odbc,
        Oledb,
        Odbo,
        AdoNet,
        Xmla,    
        /// <summary>
        /// Teradata through its JDBC driver rather than the .NET provider.
        /// </summary>
        Jdbc,
        /// <summary>
        /// SAP HANA through its data API (the plain relational accessor) rather than ADO.NET.
        /// </summary>
        HANA_DataAPI,
        /// <summary>
        /// Teradata's MDX command-line route; not JDBC, so the .NET provider serves it.
        /// </summary>
        MdxCl,
    }

    /// <summary>
    /// Numeric, DateTime and Boolean are 0, 1 and 2, and Numeric is the default value.
    /// </summary>
    public enum DataTypes
    {
        Numeric,
        DateTime,
        Boolean,
        String,
        /// <summary>
        /// Pinned at 999 so members inserted before it keep it unchanged; a member added after it
        /// would take 1000 unless given its own value.
        /// </summary>
        Other = 999
    }

    /// <summary>
    /// Values follow declaration order from 0, with AnalysisServices as the default; add new
    /// members at the end to keep existing numbers.
    /// </summary>
    public enum ConnectionWritebackType
    {
        AnalysisServices,
        Relational,
        Worksheet,
        RelationalByTableColumns,
        Rest,
        CloudHyperion,
        OracleHyperionPoV,
        PASS,
    }

    /// <summary>
    /// Selects whether a writeback target is given by a connection string or by a connection id;
    /// ConnectionString is 0 and the default.
    /// </summary>
    public enum ConnectionWritebackSettingType
    {
        ConnectionString,
        ConnectionId,
        ServerDatabase,
        None,
    }

    /// <summary>
    /// Relational connection types supported
    /// </summary>
    public enum RelationalConnectionType
    {
        //0
        [Description("SQL Server")]
        SQLServer,
        //1
        [Description("SQL Azure")]
        Azure,
        //2
        [Description("Microsoft Access")]
        Access,
        //3
        [Description("Oracle")]
        Oracle,
        //4
        [Description("MySQL")]
        MySQL,
        //5
        [Description("OLE DB")]
        OleDB,
        //6
        [Description("ODBC")]
        ODBC,
        //7
        [Description("Teradata")]
        Teradata,
        //8
        [Description("Google BigQuery")]
        GoogleBigQuery,
        //9
        [Description("OData")]
        OData,
        // 10
        [Description("Excel File")]
        Excel,
        // 11
        [Description("PostgreSQL")]
        PostgreSQL,
        //12
        [Description("Amazon Redshift")]
        AmazonRedshift,
        //13
        [Description("HDInsight Hive")]
        HDInsight,
        //14
        [Description("Pivotal HD(Greenplum)")]
        PivotalHD,
        //15
        [Description("Joined Table")]
        JoinedTable,
        //16
        [Description("HP Vertica")]
        Vertica,
        //17
        [Description("Ingres")]
        Ingres,
        //18
        [Description("TalmeVio Data Proxy")]
        TalmeVioDataProxy,
        //19
        [Description("Salesforce")]
        Salesforce,
        //20
        [Description("REST")]
        Rest,
        //21
        [Description("SapHana")]
        SapHana,
        //22
        [Description("Excel File")]
        ExcelFile,
        //23
        [Description("Csv")]
        Csv,
        //24
        [Description("AtScale")]
        AtScale,
        //25
        [Description("SQL Azure Synapse Analytics")]
        AzureSynapseAnalytics,
        //26
        [Description("Snowflake")]
        Snowflake,
        //27
        [Description("LordanorRelational")]
        LordanorRelational,
        //28
        [Description("SparkSql")]
        SparkSql,
        //29
        [Description("Exasol")]
        Exasol,
        //30
        [Description("Databricks")]
        Databricks,
        //31
        [Description("TalmeVio Linked Table")]
        TalmeVioLinkedTable,
        //32
        [Description("SQL Server 7.x (OLE DB)")]
        SQLServer7x_OLEDB,
        //33
        [Description("Hive Server 2 Enterprise Edition (ODBC)")]
        HiveServer2EnterpriseEdition_ODBC,
        //34 No type chosen yet (e.g. the add-in's last relational server type before any is used).
        [Description("None")]
        None,
        SharePoint,
        HTTP,
        Dynamics365,
        Clipboard,
        AnalysisServices,
        Variable,
        DatabricksCloud,
        Qlik,
        Informix,
        PowerBICloud,
        Sybase,
        SQLite,
        OracleEssbase,
        Parquet,
        Db2,
        Fabric,
        GSheets,
        JdbcAthena,
        Ixnelia,
        OLEDBSnowflake,
        SQLServer_ODBC,
        Postgres_OLEDB,
        HiveServer2_ODBC,
        TalmeVioInternal,
    }

    /// <summary>
    /// These are const, so their values are compiled into calling assemblies; a changed value
    /// reaches callers only after they are rebuilt.
    /// </summary>
    public static class CustomerProperties
    {
        /// <summary>
        /// IMS customer properties for write-back.
        /// </summary>
        public static class Ims
        {
            /// <summary>
            /// The authorisation server.
            /// </summary>
            public const string AuthServer = "XL3_IMS_AUTHSERVER";

            /// <summary>
            /// The customer id
            /// </summary>
            public const string Customer = "XL3_IMS_CUSTOMER";
        }
    }
}
