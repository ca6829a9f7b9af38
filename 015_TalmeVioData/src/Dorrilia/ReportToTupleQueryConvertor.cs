/*
 * Adapts the generic report-to-tuple-query conversion to this data source, with Member as the
 * member type and strings as keys. Key and unique-name lookups go to static DataAccessor methods.
 * Hierarchy members and calculation events go through the accessor instance held by the base
 * class. The capability overrides turn off extra axes, multiple filter selections, non-empty axes,
 * native calculations, drill-down and named sets, and they make zero count as empty.
 */
using System;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Dorrilia
{
    class ReportToTupleQueryConvertor : MultidimensionalQuery.ReportToTupleQueryConvertor<Member, string>
    {
        public ReportToTupleQueryConvertor(DataAccessor accessor, TalmeVio.Data.ReportDefinition.Report rep)
            : base(accessor, rep, null)
        {
        }

        /// <summary>
        /// The base Accessor, cast back to this source's DataAccessor so its instance methods can
        /// be called.
        /// </summary>
        private DataAccessor DorriliaDataAccessor => (DataAccessor)Accessor;

        protected override string GetKeyFromUniqueName(string hierUn, string un)
        {
            return DataAccessor.GetKeyFromUniqueName(un);
        }
        /// <summary>
        /// The key is the last part of the unique name, and the lookup always succeeds; hierUn,
        /// memUn and isKey are ignored. For example, parts Region and North give the key North.
        /// unParts must hold at least one element.
        /// </summary>
        protected override bool TryGetKeyFromString(string hierUn, string memUn, string[] unParts, bool isKey, out string key)
        {
            key = unParts[unParts.Length - 1];
            return true;
        }

        protected override string GetUniqueNameFromMember(string hierarchy, Member member)
        {
            return DataAccessor.GetMemberUniqueName(hierarchy, member);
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

        public override bool AllowMemberProprtiesByCaption => true; // We allow to use the caption as the property, as this is how properties are referenced in Dorrilia.

        protected override bool IsNamedSet(string hierarchy, string caption, out string setName)
        {
            setName = null;
            // Named sets are not supported
            return false;
        }

        /// <summary>
        /// Each calculated member gets a fresh GUID id, so two members with the same caption stay
        /// distinct. Depth is one below the parent, or 1 with no parent; a parent at depth 2 gives
        /// depth 3.
        /// </summary>
        protected override Member CreateCalculatedMember(string caption, Member parent)
        {
            return new Member()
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
