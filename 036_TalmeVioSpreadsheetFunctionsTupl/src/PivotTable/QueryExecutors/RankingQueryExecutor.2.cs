/*
 * Runs a ranking query by letting a generator build the report and then reading the result through
 * reader callbacks. Member unique names from axis 1 are collected in order, and cell values are
 * stored by cell index, with null filling any skipped index. After the cells, the values list is
 * padded to the member count so both lists line up by position. OnEnd writes both lists back onto
 * the query, so results appear there only after a complete read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions.QueryGenerators;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable.QueryExecutors
{
    // Used to execute an MDX rank query which finds
    // the ranked members.
    //
    // Executes the query which filters members on the axis.
    class RankingQueryExecutor : QueryReaderHandler
    {
        private readonly RankingQuery _rq;
        private readonly IHierarchyNameFixer _hierNameFixer;
        private List<string> m_RetrievedMembers;
        private List<double?> m_RetrievedValues;
        private int m_LastCellIndex;

        internal RankingQueryExecutor(RankingQuery rq, IHierarchyNameFixer hierNameFixer)
        {
            _rq = rq;
            _hierNameFixer = hierNameFixer;
        }

        // Run the query.
        internal void ExecuteReader(DataEngine dataEngine, Connection conn, IDictionary<string, List<WithMember>> withMembers,
                                    IDictionary<string, CalcMemberFunctionBase> calcMembers)
        {
            // Build query
            RankingQueryGenerator rpg = new RankingQueryGenerator(dataEngine, conn, _rq, _hierNameFixer);
            rpg.BuildReport(withMembers, calcMembers);
            dataEngine.ExecuteQueryReader(rpg.Report, this);
        }

        public override bool ReadAxes => true;

        public override bool ReadCellData => true;


        public override void OnBeforeAxes()
        {
            // Reset for each read; -1 means the first cell, index 0, adds no padding.
            m_LastCellIndex = -1;
            m_RetrievedMembers = new List<string>();
            m_RetrievedValues = new List<double?>();
        }

        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            if (Axis == 1)
            {
                m_RetrievedMembers.Add(UniqueName);
            }
        }

        public override void OnCell(int CellIndex, double? Value, string FormatString, Collections.OrderedDictionary<string, string> Properties)
        {
            // Row cells (with totals).
            for (int i = m_LastCellIndex + 1; i < CellIndex; i++)
            {
                m_RetrievedValues.Add(null);
            }
            m_RetrievedValues.Add(Value);
            m_LastCellIndex = CellIndex;
        }

        public override void OnAfterCells()
        {
            // Fill in any missing cells.
            while (m_RetrievedValues.Count < m_RetrievedMembers.Count)
            {
                m_RetrievedValues.Add(null);
            }
        }

        /// <summary>
        /// The query's lists are assigned only here, so a read that never reaches OnEnd leaves them
        /// unchanged.
        /// </summary>
        public override void OnEnd()
        {
            _rq.RetrievedMembers = m_RetrievedMembers;
            _rq.RetrievedValues = m_RetrievedValues;
        }
    }
}
