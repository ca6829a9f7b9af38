/*
 * Runs a ranking query through a report object and reads back the ranked members and their values
 * as two parallel lists. GenerateReportObject returns true, so BuildReport is used; it hands the
 * work to a nested generator that changes only how the measure is selected. During reading,
 * OnBeforeAxes resets the state, OnAxes keeps the unique names from axis 1, OnCell stores values
 * with nulls for skipped cells, and OnAfterCells pads the values up to the member count. OnEnd
 * then stores both lists on RankingQuery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.QueryGenerators;

using TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries
{
    class RankingQueryExecutor : FormulaQueryBaseExecutor
    {
        readonly RankingQuery m_rq;

        internal RankingQueryExecutor(TalmeVio.Model.Workbook wb, RankingQuery rq)
            : base(wb, rq)
        {
            m_rq = rq;
        }

        internal RankingQuery RankingQuery
        {
            get { return m_rq; }
        }

        internal override bool GenerateReportObject
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Derives from the shared ranking generator only to override measure selection.
        /// </summary>
        class RankingQueryGenerator : TalmeVio.SpreadsheetFunctions.QueryGenerators.RankingQueryGenerator
        {
            public RankingQueryGenerator(DataEngine de, Connection conn, RankingQuery query, IHierarchyNameFixer hierNameFixer)
                : base(de, conn, query, hierNameFixer)
            {
            }

            /// <summary>
            /// Chooses the measure in three steps: a calculated measure found under the query's
            /// measure name becomes a server calculated member, carrying its resolved unique name,
            /// caption and MDX. Failing that, a name that IsWithMember recognizes becomes a plain
            /// member with that unique name. Anything else goes to the base behavior.
            /// </summary>
            protected override MemberSelection GetMeasureSelection(IDictionary<string, CalcMemberFunctionBase> CalcMeasures, List<WithMember> WithMembers)
            {
                CalcMemberFunctionBase calc;

                if (CalcMeasures != null && CalcMeasures.Count > 0 && CalcMeasures.TryGetValue(_query.Measure, out calc))
                {
                    var member = new ServerCalculatedMember
                    {
                        UniqueName = calc.ResolveWithMemberUniqueName(_de, _conn),
                        Caption = calc.MemberCaption,
                        Mdx = ((CalcMemberFunctions.CalcMemberFunctionBase)calc).ResolveWithMemberMdx(_de, _conn)
                    };

                    return new MemberSelection(member);
                }
                else if (IsWithMember(_query.Measure))
                {
                    var member = new Member { UniqueName = _query.Measure };
                    return new MemberSelection(member);                    
                }

                return base.GetMeasureSelection(CalcMeasures, WithMembers);
            }

            /// <summary>
            /// A WITH member is recognized by a substring match against the MdxColonWithMembers
            /// texts, first using the whole unique name and then, if the name parses into parts,
            /// only its last part. A match anywhere in a text counts.
            /// </summary>
            private bool IsWithMember(string uniqueName)
            {
                if(_query.MdxColonWithMembers.Any(x => x.Contains(uniqueName)))
                {
                    return true;
                }

                if(_de.TryParseUniqueNameParts(_conn, uniqueName, out string[] parts))
                {
                    var cap = parts.Last();
                    return _query.MdxColonWithMembers.Any(x => x.Contains(cap));
                }

                return false;
            }
        }

        internal override Report BuildReport(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, CalcMemberFunctionBase> CalcMeasures)
        {
            RankingQueryGenerator generator = new RankingQueryGenerator(de, conn, RankingQuery, m_hierNameFixer);
            generator.BuildReport(WithMembersByHier, CalcMeasures);

            return generator.Report;
        }

        public override bool ReadAxes
        {
            get
            {
                return true;
            }
        }

        public override bool ReadCellData
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Both lists and the cell index are reset here rather than in OnBeforeCells, so this must
        /// run before any OnCell call.
        /// </summary>
        public override void OnBeforeAxes()
        {
            m_LastCellIndex = -1;

            m_RetrievedMembers = new List<string>();
            m_RetrievedValues = new List<double?>();
        }

        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            // Only members on axis 1 are kept, in the order they arrive.
            if (Axis == 1)
            {
                m_RetrievedMembers.Add(UniqueName);
            }
        }

        List<string> m_RetrievedMembers;
        List<double?> m_RetrievedValues;
        int m_LastCellIndex;

        public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
        {
            // Pads skipped cell indexes with null, so entry i of m_RetrievedValues is cell i.
            for (int i = m_LastCellIndex + 1; i < CellIndex; i++)
                m_RetrievedValues.Add(null);

            m_RetrievedValues.Add(Value);
            m_LastCellIndex = CellIndex;
        }

        public override void OnAfterCells()
        {
            // Adds nulls for trailing cells that were never reported. With 5 members and the last
            // cell at index 2, three values exist and two nulls are added, so both lists have the
            // same length. Nothing is trimmed when there are more values.
            while (m_RetrievedValues.Count < m_RetrievedMembers.Count)
                m_RetrievedValues.Add(null);
        }

        public override void OnEnd()
        {
            RankingQuery.RetrievedMembers = m_RetrievedMembers;
            RankingQuery.RetrievedValues = m_RetrievedValues;
        }
    }
}
