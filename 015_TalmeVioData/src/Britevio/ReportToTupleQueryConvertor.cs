/*
 * Adapts the shared report-to-tuple-query conversion to Britevio by answering its capability
 * questions and supplying members, keys, unique names and member ordering. Member lookups go
 * through the Britevio accessor on the current connection. Attribute hierarchies are the
 * exception: each gets an AttributeHierarchyMembers object kept for the life of this convertor.
 * Ordering starts from a comparer chosen by the hierarchy's data type. When the outer dimension
 * asks for a client-side subtotal, that comparer is wrapped so the total member is recognised by
 * its unique name.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery;

namespace TalmeVio.Data.Britevio
{
    class ReportToTupleQueryConvertor : MultidimensionalQuery.ReportToTupleQueryConvertor<HierarchyMember, string>
    {

        /// <summary>
        /// Only the member whose unique name equals subtotalUn counts as a subtotal, and it reports
        /// the Subtotal given at construction; comp is handed to the base class.
        /// </summary>
        private class MemberAndSubtotalOrderComparer : TalmeVio.Data.MultidimensionalQuery.MemberAndSubtotalOrderComparer<HierarchyMember, string>
        {
            private readonly string _subtotalUn;
            private readonly TalmeVio.Data.ReportDefinition.Subtotal _subtotal;

            public MemberAndSubtotalOrderComparer(IComparer<HierarchyMember> comp, string subtotalUn, TalmeVio.Data.ReportDefinition.Subtotal subtotal)
                : base(comp)
            {
                _subtotalUn = subtotalUn;
                _subtotal = subtotal;
            }

            protected override bool IsSubTotal(HierarchyMember member, out TalmeVio.Data.ReportDefinition.Subtotal subtotal)
            {
                if (member.un == _subtotalUn)
                {
                    subtotal = _subtotal;
                    return true;
                }
                subtotal = null;
                return false;
            }
        }

        /// <summary>
        /// Cache filled by RetrieveHierarchyMembers, keyed by hierarchy name, so repeated requests
        /// for one attribute hierarchy return the same instance.
        /// </summary>
        private readonly Dictionary<string, HierarchyMembers<HierarchyMember, string>> _attrHierMembers;

        private BritevioDataAccessor BritevioDataAccessor { get { return (BritevioDataAccessor)Accessor; } }

        public ReportToTupleQueryConvertor(BritevioDataAccessor accessor, TalmeVio.Data.ReportDefinition.Report rep)
            : base(accessor, rep, null)
        {
            _attrHierMembers = new Dictionary<string, HierarchyMembers<HierarchyMember, string>>();
        }

        public override bool TreatZeroAsEmpty => false;

        /// <summary>
        /// These answers tell the shared convertor what Britevio handles: two axes at most and no
        /// drill-down, but multiple filter selections, non-empty axes and native calculated
        /// members.
        /// </summary>
        public override bool SupportsMoreThanTwoAxes
        {
            get
            {
                return false;
            }
        }

        public override bool SupportsMultipleFilterSelections
        {
            get
            {
                return true;
            }
        }

        public override bool SupportsNonEmptyAxes
        {
            get
            {
                return true;
            }
        }

        public override bool SupportsNativeCalculatedMembers
        {
            get
            {
                return true;
            }
        }

        public override bool SupportsDrillDown
        {
            get
            {
                return false;
            }
        }

        public override bool HierarchiesShowAllMembersIfNoSelections
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// A fresh GUID serves as both unique name and name, so no two calculated members share a
        /// name. The level is one below the parent, or 0 when there is no parent.
        /// </summary>
        protected internal override HierarchyMember CreateCalculatedMember(string caption, HierarchyMember parent)
        {
            string un = Guid.NewGuid().ToString();
            return new HierarchyMember()
            {
                un = un,
                name = un,
                caption = caption,
                parentMember = parent, 
                lvlNo = parent == null ? 0 : parent.lvlNo + 1
            };
        }


        protected override void CalculationsCreated(CalculationsCreatedEventArgs e)
        {
            BritevioDataAccessor.FireCalculationsCreated(e);
        }

        public override string GetDefaultMemberForEmptySelections(TalmeVio.Data.ReportDefinition.Axes axis, string hierarchy)
        {
            // The measures hierarchy falls back to its DEFAULT_MEMBER property; any other
            // hierarchy gets a default only when it has exactly one member, and otherwise null.
            if (hierarchy == Accessor.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
                return Accessor.GetHierProp(Connection, hierarchy, "DEFAULT_MEMBER");
            var hm = GetHierarchyMembers(hierarchy);
            if (hm.members.Count == 1)
                return GetUniqueNameFromMember(hierarchy, hm.members[0]);
            return null;
        }

        protected internal override string GetKeyFromUniqueName(string hierUn, string un)
        {
            return BritevioDataAccessor.GetKeyFromUniqueName(Connection, un);
        }

        /// <summary>
        /// Succeeds for every input, returning the member unique name as the key; unParts and isKey
        /// are not read.
        /// </summary>
        protected internal override bool TryGetKeyFromString(string hierUn, string memUn, string[] unParts, bool isKey, out string key)
        {
            // This assumes that in Britevio, the unique name and the key are the same
            key = memUn;
            return true;
        }

        protected internal override string GetUniqueNameFromMember(string hierarchy, HierarchyMember member)
        {
            return BritevioDataAccessor.GetMemberUniqueName(hierarchy, member);
        }

        /// <summary>
        /// Every caption is answered as not being a server named set, so setName is always null.
        /// </summary>
        protected internal override bool IsServerNamedSet(string hierarchy, string caption, out string setName)
        {
            setName = null;
            return false;
        }

        protected internal override IEnumerable<TalmeVio.Data.ReportDefinition.MemberSelection> GetMemberSelections(TalmeVio.Data.ReportDefinition.NamedSet set)
        {
            throw new NotImplementedException();
        }

        protected override HierarchyMembers<HierarchyMember, string> RetrieveHierarchyMembers(string hierarchy)
        {
            // Attribute hierarchies are not fetched from the server here: the first request stores
            // a new AttributeHierarchyMembers and later requests return that same object.
            if (Accessor.GetHierOrigin(Connection, hierarchy).IsAttributeHierarchy)
            {
                if (!_attrHierMembers.TryGetValue(hierarchy, out HierarchyMembers<HierarchyMember, string> attrMembers))
                {
                    attrMembers = new AttributeHierarchyMembers();
                    _attrHierMembers[hierarchy] = attrMembers;
                }
                return attrMembers;
            }
            return BritevioDataAccessor.GetHierarchyMembers(Connection, hierarchy, true);
        }

        protected internal override IComparer<HierarchyMember> GetNaturalOrderComparer(string hierarchy)
        {
            IComparer<HierarchyMember> comp = GetMemberNaturalOrderComparer(hierarchy);
            TalmeVio.Data.ReportDefinition.Dimension dim;
            // The wrapping comparer is used only when the hierarchy has an outer dimension whose
            // subtotal has an aggregate function and is calculated on the client; otherwise the
            // natural comparer is used alone.
            if (Report.FindDimension(hierarchy).TryGetOuterDimension(out dim) &&
                dim.Subtotal.AggregateFunction != TalmeVio.AggregateTypes.None
                    && dim.Subtotal.CalculationLocation == TalmeVio.Data.ReportDefinition.Subtotal.CalculationLocations.Client)
            {
                string un = BritevioDataAccessor.GetTotalMemberUniqueName(hierarchy);
                comp = new MemberAndSubtotalOrderComparer(comp, un, dim.Subtotal);
            }
            return comp;
        }

        IComparer<HierarchyMember> GetMemberNaturalOrderComparer(string hierarchy)
        {
            if (Accessor.GetHierOrigin(Connection, hierarchy).IsAttributeHierarchy)
            {
                // Attribute hierarchy - the data comes out as string, so we need to reconvert it into the numeric or datetime so that the sort is appropriate
                string dataType = Accessor.GetHierProp(Connection, hierarchy, "INC_DATATYPE");

                // The accessor maps INC_DATATYPE to a .NET type name. Int32 and Int64 share the
                // long comparer, and DateTime parses with the member-name format for that data
                // type. Any other name falls through to the base comparer, as do non-attribute
                // hierarchies.
                switch (BritevioDataAccessor.GetDataType(dataType))
                {
                    case "String":
                        return StringHierarchyMemberComparer.Instance;
                    case "Int32":
                    case "Int64":
                        return LongHierarchyMemberComparer.Instance;
                    case "Double":
                        return DoubleHierarchyMemberComparer.Instance;
                    case "DateTime":
                        return new DateTimeHierarchyMemberComparer(BritevioDataAccessor.GetMemberNameFormatString(dataType));
                }
            }
            return base.GetNaturalOrderComparer(hierarchy);
        }

        public override bool CanPushDownSetFunction(TalmeVio.Data.ReportDefinition.SetFunction setFunc)
        {
            // Only search is supported
            return setFunc is TalmeVio.Data.ReportDefinition.Search;
        }
    }
}
