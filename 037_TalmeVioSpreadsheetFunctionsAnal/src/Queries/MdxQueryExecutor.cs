namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries
{
    using System;
    using System.Collections.Generic;
    using TalmeVio.Data;
    using TalmeVio.Data.AnalysisServices;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Model;
    using TalmeVio.SpreadsheetFunctions.Queries;

    /// <summary>
    /// Represents a query to execute - a simple query that has a report of any dimensionality, and possibly a number of groups. Overridable expansions, expansion cycles, etc. are not supported.
    /// </summary>
    internal class MdxQueryExecutor : MdxQueryBaseExecutor
    {
        private readonly MdxQuery m_mq; // Query definition

        /// <summary>
        /// Constructor. Nominates the Query to execute
        /// </summary>
        /// <param name="wb">The Workbook this request has come from</param>
        /// <param name="mq">The Mdx query to execute</param>
        internal MdxQueryExecutor(Workbook wb, MdxQuery mq) : base(wb, mq)
        {
            m_mq = mq;
            // The collections are created here because ReadAxesInfo, ReadAxes and ReadCellData all
            // return true, so the reader fills them.
            m_axesinfo = new List<List<string>>();
            m_axes = new List<List<List<string>>>();
            m_results = new List<object>();
        }

        /// <summary>
        /// Returns the underlying following derived class
        /// </summary>
        internal MdxQuery MdxQuery => m_mq;

        /// <summary>
        /// The Mdx Query result set does not need to help build a report, because the report already exists.
        /// </summary>
        internal override bool GenerateReportObject => false;
        /// <summary>
        /// Not supported - the results are reported through BuildMdx
        /// </summary>
        /// <param name="de">The dataengine to use</param>
        /// <param name="conn">The connection to use</param>
        /// <param name="WithMembersByHier">With-members can be aggregated together</param>
        /// <param name="CalcMeasures">Dictionary of CalcMeasures by unqiue name</param>
        /// <returns>Never returns</returns>
        internal override Report BuildReport(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string /* UniqueName */, CalcMemberFunctionBase> CalcMeasures)
        {
            // GenerateReportObject is false, so this is never meant to be reached; the raw MDX is
            // run through BuildMdx.
            throw new NotSupportedException();
        }

        /// <summary>
        /// The MDX defined in the query is the results required.
        /// </summary>
        /// <param name="de">The dataengine to use</param>
        /// <param name="conn">The connection to use</param>
        /// <param name="WithMembersByHier">Any With-members insertable in the Cube.</param>
        /// <param name="CalcMeasures">Dictionary of CalcMeasures by unqiue name</param>
        /// <returns>Mdx to return the results required</returns>
        internal override MdxSelectInstruction BuildMdx(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string /* UniqueName */, CalcMemberFunctionBase> CalcMeasures)
        {
            string withMdx;

            // No calculated measures are passed, so only with-members from the workbook are added
            // around the user's MDX.
            withMdx = GetWithMembersMdx(de, conn, WithMembersByHier, null);

            // The user's MDX is sent exactly as given.
            return new MdxSelectInstruction(MdxQuery.Mdx, withMdx);
        }

        /// <summary>
        /// Indicates that we want access to all the AxesInfo returned by the OLAP query
        /// </summary>
        public override bool ReadAxesInfo => true;

        /// <summary>
        /// Indicates we want axes captured from the result (necessary for Mdx).
        /// </summary>
        public override bool ReadAxes => true;

        /// <summary>
        /// Indicates we want cell data, necessary for Mdx
        /// </summary>
        public override bool ReadCellData => true;
    }
}
