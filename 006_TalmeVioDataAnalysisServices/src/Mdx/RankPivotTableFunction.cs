using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
    /// <summary>
    /// A set function for calculating top/bottom percent or sum based on pivotTable(grouped) "SUBTOTALS OFF" and measure slice.
    /// </summary>
    internal class RankPivotTableFunction : RankFunction
    {
        internal RankPivotTableFunction(Query query)
            : base(query)
        {
        }

        /// <inheritdoc/>
        protected override void WriteSet(StringBuilder sbMdx)
        {
            // Ranking expression is built once and used both for the emptiness filter and as the
            // rank value.
            var tupleClause = new StringBuilder();
            AddTupleClause(tupleClause, this.Ranking.Slice, null, null, false, false, false);
            var rankingClause = tupleClause.ToString();
            var setName = $"[XL3WithSet{m_Query.GetWithMemberIndex()}]";
            var setCaption = $"[{m_Query.GetWithMemberCaption()}]";
            var hiddenLevels = GetHiddenLevelCount();
            var exceptExpression = $"{setName}.Current";
            // Each hidden level adds one DrilldownLevel wrap, so with 2 hidden levels the current
            // member is drilled down twice before the final drilldown below.
            for (int hiddenLevelCount = 0; hiddenLevelCount < hiddenLevels; hiddenLevelCount++)
            {
                exceptExpression = $"DrilldownLevel({exceptExpression}, , 0, INCLUDE_CALC_MEMBERS)";
            }

            // Ranking runs separately for every group member of the hierarchized inner set, so
            // each group keeps its own top/bottom N.
            sbMdx.Append($"Generate( Hierarchize(");
            InnerSet.WriteMdx(sbMdx);
            sbMdx.Append($") As {setName},");
            sbMdx.Append($"{GetRankingFunction()} ( ");

            // empty values  always filtered for now.
            sbMdx.Append($"Filter(Except(DrilldownLevel({exceptExpression} As {setCaption}, , 0, INCLUDE_CALC_MEMBERS)," +
                $"{setCaption}),Not IsEmpty({rankingClause}))," +
                $"{this.Ranking.Count.Value.ToString(CultureInfo.InvariantCulture)}," +
                $"{rankingClause}))");
        }

        /// <summary>
        /// Retrieve the count of hidden levels inside this slice, to use when subtracting the subtotals.
        /// </summary>
        /// <example>
        ///     <para>Groupped by: 00-Raz Social -&gt; Router group (subtotal) -&gt; Router</para>
        ///     <para>Slice: 00-Raz Social -&gt; Router group</para>
        ///     <para>Should return 1 as only one "invisible" hidden level exists in this case ("Router").</para> 
        /// </example>
        /// <returns>The count of hidden levels in this slice.</returns>
        private int GetHiddenLevelCount()
        {
            // Stays 0 when there is no parent dimension or no drilldown-level selection, giving no
            // extra drilldown.
            var hiddenLevels = 0;
            var hier = Ranking.ParentSetFunctions.Parent as Dimension;
            if (hier != null)
            {
                var level = hier.MemberSelections.FirstOrDefault(sel => sel.Item is Level && sel.SelectionType == MemberSelectionType.Drilldown);
                if (level != null)
                {
                    string levelUN = (level.Item as Level).UniqueName;
                    var firstVisibleAncestor = this.m_Query.GetFirstVisibleAncestorLevel(hier, levelUN);
                    int levelNumber = int.Parse(this.m_Query.DataEngine.GetLevelProp(this.m_Query.Report.Connection, levelUN, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);
                    int firstVisibleAncestorLevelNumber = int.Parse(this.m_Query.DataEngine.GetLevelProp(this.m_Query.Report.Connection, firstVisibleAncestor, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);
                    // Levels strictly between the visible ancestor and the drilled level, e.g.
                    // level 3 under visible ancestor level 1 gives 3 - 1 - 1 = 1.
                    hiddenLevels = levelNumber - firstVisibleAncestorLevelNumber - 1;
                }
            }

            return hiddenLevels;
        }
    }
}
