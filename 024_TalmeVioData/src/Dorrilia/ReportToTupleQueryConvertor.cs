/*
 * Adapts the shared report-to-tuple-query convertor to Dorrilia, with Member as the member type
 * and string keys. Key lookups, unique names and hierarchy members are all delegated to the
 * DorriliaDataAccessor given to the constructor, and calculation events are forwarded to it. The
 * capability flags turn off extra axes, multiple filter selections, non-empty axes, native
 * calculated members, drill-down and server named sets, so the base class has to work within two
 * axes and make calculated members itself.
 */
using System;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Dorrilia
{
    internal class ReportToTupleQueryConvertor : MultidimensionalQuery.ReportToTupleQueryConvertor<Member, string>
    {
        public ReportToTupleQueryConvertor(DorriliaDataAccessor accessor, Report rep) : base(accessor, rep)
        {

        }

        /// <summary>
        /// The constructor only accepts an DorriliaDataAccessor, so this cast holds for every
        /// instance.
        /// </summary>
        private DorriliaDataAccessor DorriliaDataAccessor => (DorriliaDataAccessor) this.Accessor;

        protected internal override string GetKeyFromUniqueName(string hierUn, string un)
        {
            // hierUn is not used; the key comes from the member's unique name alone.
            return DorriliaDataAccessor.GetKeyFromUniqueName(un);
        }

        /// <summary>
        /// Takes the last part of unParts as the key and always reports success; for parts
        /// ["A","B","C"] the key is "C". An empty array makes Last() throw
        /// InvalidOperationException.
        /// </summary>
        protected internal override bool TryGetKeyFromString(string hierUn, string memUn, string[] unParts, bool isKey, out string key)
        {
            key = unParts.Last();
            return true;
        }

        protected internal override string GetUniqueNameFromMember(string hierarchy, Member member)
        {
            return DorriliaDataAccessor.GetMemberUniqueName(hierarchy, member);
        }

        protected override HierarchyMembers<Member, string> RetrieveHierarchyMembers(string hierarchy)
        {
            return DorriliaDataAccessor.GetHierarchyMembers(Connection, hierarchy);
        }

        public override bool TreatZeroAsEmpty => true;

        public override bool SupportsMoreThanTwoAxes => false;

        public override bool SupportsMultipleFilterSelections => false;

        public override bool SupportsNonEmptyAxes => false;

        public override bool SupportsNativeCalculatedMembers => false;

        public override bool SupportsDrillDown => false;

        public override bool HierarchiesShowAllMembersIfNoSelections => false;

        public override bool AllowMemberProprtiesByCaption => true;

        /// <summary>
        /// No server named sets exist here, so GetMemberSelections below is not reached through
        /// this path and throws if called.
        /// </summary>
        protected internal override bool IsServerNamedSet(string hierarchy, string caption, out string setName)
        {
            setName = null;
            return false;
        }

        protected internal override System.Collections.Generic.IEnumerable<MemberSelection> GetMemberSelections(NamedSet set)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gives each calculated member a new GUID id, uses the caption for both name and label,
        /// and sets depth to 1 with no parent, else one below the parent; a parent at depth 2 gives
        /// depth 3.
        /// </summary>
        protected internal override Member CreateCalculatedMember(string caption, Member parent)
        {
            return new Member
            {
                id = Guid.NewGuid().ToString(),
                name = caption,
                label = caption,
                parentMember = parent,
                depth = parent == null ? 1 : parent.depth + 1
            };
        }

        protected override void CalculationsCreated(CalculationsCreatedEventArgs e)
        {
            DorriliaDataAccessor.FireCalculationsCreated(e);
        }
    }
}
