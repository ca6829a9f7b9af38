namespace TalmeVio.Model
{
    /// <summary>	Values that represent data source types.	</summary>
    public enum DataSourceTypes
    {
        /// <summary>
        /// Children is pinned at -1 so that Cube stays at 0 and the other members keep their
        /// values.
        /// </summary>
        Children = -1,
        /// <summary>	The cube. </summary>
        Cube,
        /// <summary>	The range. </summary>
        Range,
        /// <summary>	The table query.	</summary>
        TableQuery,
        PivotViewSource,
        Tabular,
        /// <summary>	A report of a TM1 server.	</summary>
        Tm1Report,
        /// <summary>	A Cognos report.	</summary>
        CognosReport,
        DataSource
    }
}
