namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries
{
    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.SpreadsheetFunctions.QueryExecutors;
    using TalmeVio.SpreadsheetFunctions.Queries;

    /// <summary>
    /// Represents a query to execute of the form like XLCMDXSERIES( Set, issparse, showempty). BuildMDX builds the MDX to execute. See Essbase / SQL Server implementation for details.
    /// </summary>
    /// <seealso cref="DataSeriesQueryExecutor"/>
    internal class MdxDataSeriesQueryExecutor : DataSeriesQueryExecutor
    {
        private readonly MdxDataSeriesQuery m_mdsq;

        /// <summary>
        /// Constructor. Nominates the Query to execute (which will in practice be an Mdx Dataseries query)
        /// </summary>
        /// <param name="wb">The Workbook this request has come from</param>
        /// <param name="mdsq">The xlcMdxDataseries query to execute</param>
        internal MdxDataSeriesQueryExecutor(Workbook wb, MdxDataSeriesQuery mdsq)
            : base(wb, mdsq)
        {
            m_mdsq = mdsq;
        }

        /// <summary>
        /// Returns the underlying MdxDataSeriesQuery
        /// </summary>
        internal MdxDataSeriesQuery MdxDataSeriesQuery => m_mdsq;


        /// <summary>
        /// Builds the Mdx to use for the query. Some of this is common for all implementations of XLCMDXSERIES, and some is specific to Essbase, SQL Server, SSAS Multi and Tabular
        /// </summary>
        /// <param name="de">DataEngine to use</param>
        /// <param name="conn">Connection to use</param>
        /// <returns>The MDX set expression of the query</returns>
        protected override string BuildSetExpression(DataEngine de, Connection conn)
        {
            // The set text from the formula is used exactly as given.
            return MdxDataSeriesQuery.Set;
        }
    }
}
