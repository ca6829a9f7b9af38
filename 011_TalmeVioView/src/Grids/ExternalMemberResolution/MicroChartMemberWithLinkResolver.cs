using System;
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Data;

namespace TalmeVio.View.Grids.ExternalMemberResolution
{
    /// <summary>
    /// Resolver for a micro chart linked to a dimension; its insertions carry no formula.
    /// </summary>
    public class MicroChartMemberWithLinkResolver : LinkedMemberResolver
    {
        public MicroChartMemberWithLinkResolver(MicroChartMemberWithLink microchartmem, int langID)
            : base(MemberInfo.MemberTypes.MicroChartMemberWithLink, microchartmem, langID) { }

        public override bool InsertionsHaveFormulae
        {
            get { return false; }
        }

        /// <summary>
        /// The base passes pinned then insert position, but this constructor takes them the other
        /// way round.
        /// </summary>
        protected override LinkedMemberInsertion CreateInsertion(int pinnedToPosition, int insertPosition)
        {
            return new MicroChartMemberWithLinkInsertion(insertPosition, pinnedToPosition);
        }

        protected override bool OnlyShowTitleOnInnerDimension
        {
            get { return false; } // We want to add to each dimension
        }

        protected override bool OnlyShowTitleOnOuterDimension
        {
            get { return false; } // We want to add to each dimension
        }

        #region Resolution (end product)

        internal class MicroChartMemberWithLinkInsertion : LinkedMemberResolver.LinkedMemberInsertion
        {
            public MicroChartMemberWithLinkInsertion(int insertPosition, int pinnedToPosition) :
                base(insertPosition, pinnedToPosition) { }

            public override string Formula
            {
                // Never read, because InsertionsHaveFormulae is false for this resolver.
                get { throw new NotSupportedException(); }
            } 
        }

        #endregion

        #region Remove Connected Axis

        /// <summary>
        /// Marks for removal every position on the axis where the linked member itself appears in
        /// its own dimension, so the chart stands in for it.
        /// </summary>
        internal override void FindRemovals(DataEngine de, Grid grd)
        {
            // Remove those members that are on the same Dimension as LinkedMember

            this.InitDimensionLocations(de, grd);
            if (!m_IsValid) return;

            // Find the Dimension in the output with the same UniqueName, if any.
            string dimun = LinkedMember.LinkedDimensions.Find(un => LinkedMember.UniqueName.StartsWith(un));

            // No linked dimension is a prefix of the member's unique name, so there is nothing to
            // remove.
            if (string.IsNullOrEmpty(dimun)) return;

            // Find the Dimension this belongs to
            int dimindex = grd.Report.Axes[Axis].Dimensions.FindIndex(d => d.UniqueName == dimun);
            // The linked dimension is not on this resolver's axis.
            if (dimindex == -1) return;

            // Find all this member's info on the axis, and remove them

            m_Removals = new List<ExternalMemberRemoval>();
            MemberInfoList infos = m_infos[dimindex];
            for (int s = 0; s < infos.Count; s++)
            {
                if (infos[s].UniqueName == LinkedMember.UniqueName)
                {
                    m_Removals.Add(new ExternalMemberRemoval(s, GetTuple(s)));
                }
            }
        }
        #endregion

    }
}
