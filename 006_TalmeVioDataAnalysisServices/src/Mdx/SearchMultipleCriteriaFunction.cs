using System.Linq;
using System.Text;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
    /// <summary>
    /// A set function for filtering on multiple (n) <see cref="Search"/> expressions within a hierarchy
    /// </summary>
    internal class SearchMultipleCriteriaFunction : MdxSetFunction
    {
        /// <summary>
        /// Initializes a new <see cref="SearchMultipleCriteriaFunction"/> instance with the specified
        /// <see cref="Query"/>, <see cref="Dimension"/> and <see cref="SearchMultipleCriteria"/>.
        /// </summary>
        /// <param name="query">
        /// The <see cref="Query"/> for which to generate MDX.
        /// </param>
        /// <param name="hierarchy">
        /// The <see cref="Dimension"/> the <see cref="Search"/> will be applied to.
        /// </param>
        /// <param name="searches">
        /// The <see cref="SearchMultipleCriteria"/> definition.
        /// </param>
        internal SearchMultipleCriteriaFunction(Query query, Dimension hierarchy, SearchMultipleCriteria searches)
            : base(query)
        {
            Hierarchy = hierarchy;
            Searches = searches;
        }

        /// <summary>
        /// Gets the <see cref="SearchMultipleCriteria"/> definition.
        /// </summary>
        internal SearchMultipleCriteria Searches { get; }

        /// <summary>
        /// Gets the <see cref="Dimension"/> for this instance.
        /// </summary>
        internal Dimension Hierarchy { get; }

        /// <inheritdoc/>
        protected override void WriteSet(StringBuilder sbMdx)
        {
            // One SearchFunction per criterion is used only to build its conditions; its own
            // WriteSet is not called.
            var searchFunctions = Searches.Searches.Select(search => new SearchFunction(m_Query, Hierarchy, search)).ToArray();

            // A single Strip/Add wrapper covers the shared inner set; strip wins if any criterion
            // needs it.
            var stripCalcMems = searchFunctions.Any(s => s.StripCalculatedMembers);
            var addCalcMems = searchFunctions.Any(s => s.AddCalculatedMembers);

            AddSearchStartClause(sbMdx, stripCalcMems, addCalcMems);
            InnerSet.WriteMdx(sbMdx);
            AddSearchEndClause(sbMdx, searchFunctions, stripCalcMems, addCalcMems);
        }

        private void AddSearchStartClause(StringBuilder sbMdx, bool stripCalcMems, bool addCalcMems)
        {
            // Always one Filter with boolean combinators, unlike the per-condition nesting
            // fallback in SearchFunction.
            sbMdx.Append(" Filter ( ");

            if (stripCalcMems)
            {
                sbMdx.Append(" StripCalculatedMembers ( ");
            }
            else if (addCalcMems)
            {
                sbMdx.Append(" AddCalculatedMembers ( ");
            }
        }

        private void AddSearchEndClause(StringBuilder sbMdx, SearchFunction[] searches, bool stripCalcMems, bool addCalcMems)
        {
            if (stripCalcMems || addCalcMems)
            {
                sbMdx.Append(" ) ");
            }

            sbMdx.Append(", ");

            var combinator = "";

            foreach (var search in searches)
            {
                var conditions = search.GetConditions();
                // Each criterion's conditions are ANDed in parentheses, so the outer And/Or
                // combinator groups correctly.
                sbMdx.Append(combinator + "(");
                var andCombinator = "";
                foreach (var c in conditions)
                {
                    sbMdx.Append(andCombinator + c);
                    andCombinator = " AND ";
                }
                // A criterion with no conditions writes "()".
                sbMdx.Append(")");
                combinator = Searches.Combinator == LogicalTypes.And ? " AND " : " OR ";
            }

            sbMdx.Append(" ) ");
        }
    }
}
