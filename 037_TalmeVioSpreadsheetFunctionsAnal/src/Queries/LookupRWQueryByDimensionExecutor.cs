namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries
{
    using System.Collections.Generic;
    using System.Text;
    using TalmeVio.Data;
    using TalmeVio.Data.AnalysisServices;
    using TalmeVio.Model;
    using TalmeVio.SpreadsheetFunctions.Queries;

    /// <summary>
    /// Represents a query to execute that returns Lookup data - a one-dimensional set of values cross two dimensions of the cube
    /// </summary>
    internal class LookupRWQueryByDimensionExecutor : LookupRWQueryExecutor
    {
        /// <summary>
        /// Kept as the derived type to reach the query splitters, which the base query does not
        /// expose.
        /// </summary>
        private readonly LookupRWQueryByDimension m_lrwqbd; // Query definition

        /// <summary>
        /// Constructor. Nominates the QueryByDimension to execute
        /// </summary>
        /// <param name="wb">The Workbook this request has come from</param>
        /// <param name="lrwqbd">The lookup query to execute (which will be a LookupRWQueryByDimension)</param>
        internal LookupRWQueryByDimensionExecutor(Workbook wb, LookupRWQueryByDimension lrwqbd) : base(wb, lrwqbd)
        {
            m_lrwqbd = lrwqbd;
        }

        /// <summary>
        /// Returns the underlying following derived class
        /// </summary>
        internal LookupRWQueryByDimension LookupRWQueryByDimension => m_lrwqbd;

        /// <summary>
        /// Builds the MDX that reports the cell formats, and the given rows, cross the range of values
        /// </summary>
        /// <param name="de">The dataengine to use</param>
        /// <param name="conn">The connection to use</param>
        /// <param name="WithMembersByHier">With-members can be aggregated together</param>
        /// <param name="CalcMeasures">Dictionary of CalcMeasures by unqiue name</param>
        /// <returns>MDX</returns>
        /// <remarks>Note this isn't appropriate for Queries that return lists of members at other than the first level, such as when the axis is LevelMembers. The second query of the two pass Query doesn't work properly.
        /// This is because the leaf or other results are captured order of the leaves at each level based on position they are in the hierarchy, which is not appropriate when this
        /// query is hiding the results, i.e. ShowData="0". </remarks>
        internal override MdxSelectInstruction BuildMdx(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string /* UniqueName */, CalcMemberFunctionBase> CalcMeasures)
        {
            // The tuple count has to be set before the common members are found and the select
            // buffer is sized.
            CalculateTupleCount();
            bool[] CommonMembers = IdentifyCommonMembers();
            // If every hierarchy were common, the axis would hold no varying members and leaf
            // counts would compare against zero, so one member is forced to be non-common.
            if (TwoPassQuery<string>.AllHiersCommon(CommonMembers))
                LookupRWQueryByDimension.QuerySplitter.MakeMemberNonCommon(CommonMembers, WithMembersByHier); // forces the entire tuple to be referenced - otherwise the leaf checking doesn't work properly - certain values aren't leaves when they are!

            bool AllDifferent = TwoPassQuery<string>.AllHiersDifferent(CommonMembers);

            bool[] CommonMembersForRows;
            bool[] CommonMembersForColumns;
            bool WhereClauseNeeded;
            LookupRWQueryByDimension.QuerySplitterByDimension.GetHierarchyPositions(CommonMembers, out CommonMembersForRows, out CommonMembersForColumns, out WhereClauseNeeded);

            // This must run after the common members are final, because writability and hierarchy
            // info depend on which members are common.
            Initialise(de, conn, CommonMembers);

            int NonCommonCount = 0;
            for (int i = 0; i < CommonMembers.Length; i++)
            {
                if (!CommonMembers[i])
                    NonCommonCount++;
            }
            var CalcMeasuresRequired = GetCalcMeasuresRequired(de, conn, CommonMembers, CalcMeasures);
            string withMem = GetWithMembersMdx(de, conn, WithMembersByHier, CalcMeasuresRequired);
            string SelectMdx;
            if (LookupRWQueryByDimension.Hierarchies.Length == 0)
                SelectMdx = BuildDefaultMeasureMdx(de, conn);
            else
            {
                // Capacity estimate of about 50 characters per member. For example, 2 non-common
                // of 3 hierarchies with 10 tuples gives (20+1)*50 = 1050.
                StringBuilder sbSelect = new StringBuilder((NonCommonCount * TupleCount + (LookupRWQueryByDimension.Hierarchies.Length - NonCommonCount)) * 50);
                sbSelect.Append(" select ");

                WriteTuples(CommonMembers, sbSelect);
                // The dimension properties have to follow the axis-0 set directly, before "on 0".
                WriteDimensionProperties(de, conn, sbSelect, CommonMembers);
                sbSelect.Append(" on 0 ");
                WriteRows(de, conn, CommonMembersForRows, sbSelect);

                // From
                sbSelect.Append("from [" + GetCubeName(conn) + "]");
                // A WHERE clause is written only if it is both needed and has members; an empty
                // "where" would be invalid MDX.
                if (WhereClauseNeeded && System.Linq.Enumerable.Any(GetWhereClauseMembers(CommonMembers)))
                {
                    sbSelect.Append(" where ");
                    WriteWhereTuple(de, conn, CommonMembersForColumns, sbSelect);
                }

                // This is written after FROM/WHERE because CELL PROPERTIES ends an MDX select.
                WriteCellProperties(de, conn, sbSelect);
                
                SelectMdx = sbSelect.ToString();
            }
            return new MdxSelectInstruction(SelectMdx, withMem);
        }

        /// <summary>
        /// Writes the varied first pass members in the row axis
        /// </summary>
        /// <param name="de"></param>
        /// <param name="conn"></param>
        /// <param name="CommonMemForRows">Hierarchy point for the row query members</param>
        /// <param name="sbSelect"> = The SELECT statement so far</param>
        /// <remarks>If no hierarchies came out as specific to rows, then there are no row members to return.</remarks>
        private void WriteRows(DataEngine de, Connection conn, bool[] CommonMemForRows, StringBuilder sbSelect)
        {
            bool RowsUsed = false;
            // Row members are taken from the first tuple of the batch, so they are treated as the
            // same for every tuple.
            string[] Members = LookupRWQueryByDimension.Tuples[this.StartIndex];
            for (int i = 0; i < CommonMemForRows.Length; i++)
            {
                if (CommonMemForRows[i])
                {
                    if (!RowsUsed)
                        sbSelect.Append(", (");
                    else
                        sbSelect.Append(",");
                    sbSelect.Append(Members[i]);
                    RowsUsed = true;
                }
            }
            // If nothing was written, the select has only axis 0.
            if (RowsUsed)
                sbSelect.Append(") on 1 ");
        }
    }
}
