/*
 * Subtotal resolver that also ends a run when an enclosing dimension's member changes, even if the
 * subtotalled member repeats. It remembers the outer dimensions' unique names at the start of each
 * run and compares each later cell against them. For outer X, X, Y over A, A, A, a total goes in
 * before the third A.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View.Grids.ExternalMemberResolution
{
    public class SubtotalMemberResolverWithPrecedents : SubtotalMemberResolver
    {
        private string[] _precedents;

        public SubtotalMemberResolverWithPrecedents(Subtotal subtotal, int langID) : base(subtotal, langID)
        {
        }

        protected override void BeforeCheckCells()
        {
            // One slot per outer dimension; for the outermost dimension m_DimIndex is 0 and the
            // array is empty.
            _precedents = new string[m_DimIndex];
            RememberPrecedents(0);
        }

        private void RememberPrecedents(int cell)
        {
            for (int i = 0; i < m_DimIndex; i++)
            {
                // The same cell index is valid in every list because all lists on the axis receive
                // the same insertions.
                _precedents[i] = m_AxisMembers[i][cell].UniqueName;
            }
        }

        protected override bool IsMemberSameAsLast(string LastUn, MemberInfo info, int cell)
        {
            if (!base.IsMemberSameAsLast(LastUn, info, cell)) {
                RememberPrecedents(cell);
                return false;
            }

            if (m_DimIndex == 0) return true;

            for (int i = 0; i < m_DimIndex; i++)
            {
                if (m_AxisMembers[i][cell].UniqueName != _precedents[i])
                {
                    RememberPrecedents(cell);
                    return false;
                }
            }
            return true;
        }
    }
}
