using System.Text;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
    /// <summary>
    /// A set function that removes the ancestors from a set of members (in the same hierarchy).
    /// </summary>
    /// <example>
    /// Given the set from [HIER].[H1].[ALL] to [HIER].[H2] 
    /// Counting from the root of the hierarchy (i.e., the member [HIER].[H1].[ALL] is the root of the hierarchy) 
    /// the result of this function is the set from [HIER].[H1].[ALL] to [HIER].[H2].[H2-1].[H2-2] 
    /// (i.e., it removes [HIER].[H2] and [HIER].[H2].[H2-1], both its ancestors).
    /// </example>
    internal class RemoveAncestorsFunction : MdxSetFunction
    {
        internal RemoveAncestorsFunction(Query query)
            : base(query)
        {
        }

        /// <inheritdoc/>
        protected override void WriteSet(StringBuilder sbMdx)
        {
            // The inner set is aliased so Generate can refer back to it and to each member's
            // ascendants.
            string setName = m_Query.GetWithSetName();

            sbMdx.Append("{");
            InnerSet.WriteMdx(sbMdx);
            sbMdx.Append(" AS " + setName);
            // For every member, its ascendants minus the member itself are subtracted from the
            // set, leaving only members with no descendant in the set.
            sbMdx.Append(" - Generate(" + setName + ", Ascendants(" + setName + ".Current) - " + setName + ".Current)");
            sbMdx.Append("}");
        }
    }
}
