/*
 * Renders a ranking definition as an MDX Top/Bottom Count/Percent/Sum call around an inner set.
 * WriteSet writes the function name and opening bracket, then the inner set, then the count and
 * the slice tuple. With IsTop true, RankBy Count and Count 10, the output reads "TopCount ( <set>
 * , 10 , <tuple> ) ". Ranking must be assigned before WriteSet runs, because both clause writers
 * read it.
 */
using System.Globalization;
using System.Text;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
    /// <summary>
    /// A set function for calculating top/bottom count, percent or sum.
    /// </summary>
    internal class RankFunction : RankOrFilterFunction
    {
        private Ranking m_Ranking;

        internal RankFunction(Query query)
            : base(query)
        {
        }

        /// <summary>
        /// Gets or sets the ranking definition.
        /// </summary>
        public Ranking Ranking
        {
            get
            {
                return m_Ranking;
            }

            set
            {
                m_Ranking = value;
            }
        }
        
        /// <inheritdoc/>
        protected override void WriteSet(StringBuilder sbMdx)
        {
            // The start clause opens the bracket that the end clause closes, so the inner set
            // lands as the function's first argument.
            AddRankingStartClause(sbMdx);
            InnerSet.WriteMdx(sbMdx);
            AddRankingEndClause(sbMdx);
        }
        
        protected string GetRankingFunction()
        {
            var func = "";
            if (Ranking.IsTop.Value)
            {
                func = "Top";
            }
            else
            {
                func = "Bottom";
            }

            // A RankBy value outside these three cases leaves just "Top" or "Bottom". For example,
            // IsTop false with Percent gives "BottomPercent".
            switch (Ranking.RankBy)
            {
                case Ranking.RankByTypes.Count:
                    func += "Count";
                    break;
                case Ranking.RankByTypes.Percent:
                    func += "Percent";
                    break;
                case Ranking.RankByTypes.Sum:
                    func += "Sum";
                    break;
            }

            return func;
        }

        private void AddRankingStartClause(StringBuilder sbMdx)
        {
            sbMdx.Append(GetRankingFunction() + " ( ");
        }

        private void AddRankingEndClause(StringBuilder sbMdx)
        {
            // The invariant culture writes the count the same way on every locale.
            sbMdx.Append(" , "
                    + (Ranking.Count.Value.ToString(CultureInfo.InvariantCulture)) + " , "
                );

            // The slice tuple becomes the function's third argument.
            AddTupleClauseWithMeasure(sbMdx, MergeDimensions(Ranking.Slice, false), false);

            sbMdx.Append(" ) ");
        }
    }
}
