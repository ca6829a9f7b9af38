namespace TalmeVio.Data.AnalysisServices
{
    /// <summary>
    /// The different types of Analysis Server supported
    /// </summary>
    public enum ServerTypes
    {
        /// <summary>
        /// Analysis Server 2000
        /// </summary>
        AS2000,

        /// <summary>
        /// Analysis Server 2005 (Older structural, does not break on transactions)
        /// </summary>
        AS2005,

        /// <summary>
        /// Analysis Server 2008 (Newer stuctural format. Breaks on transactions, support PIVOTDATASCOPE)
        /// </summary>
        AS2008,

        /// <summary>
        /// ICCube olap engine
        /// </summary>
        IcCube,

        /// <summary>
        /// Generic provider for the approach where subclasses are defined for each schema.
        /// </summary>
        Generic,

        /// <summary>
        /// Sap Hana support
        /// </summary>
        SapHana,

        /// <summary>
        /// PowerOLAP support
        /// </summary>
        PowerOlap,

        /// <summary>
        /// The experimental Olation engine from Germany.
        /// </summary>
        Olation,

        /// <summary>
        /// Pivot Table engine.
        /// </summary>
        PivotTable,

        /// <summary>
        /// Qlik Sense via API
        /// </summary>
        QlikSense,

        /// <summary>
        /// Adaptiv Artiq
        /// </summary>
        AdaptivArtiQ,

        /// <summary>
        /// Jedox
        /// </summary>
        Jedox,

        /// <summary>
        /// Application Insights by Microsoft
        /// </summary>
        ApplicationInsights,

        /// <summary>
        /// Essbase by Oracle
        /// </summary>
        Essbase,

        /// <summary>
        /// SAP BW provider
        /// </summary>
        SapBW,

        /// <summary>
        /// Mondrian olap engine
        /// </summary>
        Mondrian,

        /// <summary>
        /// Google Analytics
        /// </summary>
        GoogleAnalytics,

        /// <summary>
        /// As 2008 with no generation of parameters for optimisation.
        /// </summary>
        AS2008WithParameters,

        /// <summary>
        /// IBM Planning Analytics TM1
        /// </summary>
        TM1,

        /// <summary>
        /// Ixnelia Provider
        /// </summary>
        Ixnelia,

        /// <summary>
        /// AtScale provider based upon Spark SQL and Delta data lake
        /// </summary>
        AtScale,

        /// <summary>
        /// Lordanor provider
        /// </summary>
        Lordanor,

        /// <summary>
        /// Dorrilia provider
        /// </summary>
        Dorrilia,

        /// <summary>
        /// Britevio provider
        /// </summary>
        Britevio,

        /// <summary>
        /// InterSystems IRIS provider
        /// </summary>
        InterSystemsIris,

        /// <summary>
        /// KylinMondrian (for Apache Kylin)
        /// </summary>
        KylinMondrian,

        /// <summary>
        /// Atoti - MicroSoft Azure Analysis Services Compatible Provider
        /// </summary>
        Atoti,

        /// <summary>
        /// Essbase via the Oracle Analytics Cloud REST API provider
        /// </summary>
        EssbaseRest,

        /// <summary>
        /// Not known (no connection type or version that names a server)
        /// </summary>
        Unknown,

        ExcelCalcEngineWithAnonymousRoaming,

        LocalCubeWithAnonymousRoaming,

        XlcMultidimensional,

        FinancialObjectsFromExcel,
        OLE,
        DirectQueryXMLA,
        MondrianXmlaUnsecure,
        SicsOLEDB,
        MDDSXMLA,
        Dummy,
        BWDM,
        Mock,
        MockSpreadLocked,
        Thinktank,
        AdoNetUnsecure,
        AdoNetWindows,
        AdoXmlaWindows,
        AdoMdWindows,
        PowerBiXmla,
        AacAdoXmlaUnsecure,
        BpcAdoXmlaUnsecure,
        LocalDevelopment,
        PowerBiABFAdsUserAccessTokenXmla,
        BigQuery,
        SnowflakeXmla,
        BigQueryWindows,
        DatabricksXmla,
        MondrianXMLA4,
        SQLServerOlapDataMining,
        TABULAR,
        SQLServerOlapServer,
        SQLServer6,
        TABULARAZURE,
        Infogrid,
        SQLServer7,
        SQLServer2000,
        SQLServer2005,
        SQLServer2012,
        MSAS2012,
        MSAS2016,
        MicrosoftSql2022Ssas,
        MicrosoftSql2025Ssas,
        MSDASQL,
        MicrosoftCubeGenerator,
    }
}
