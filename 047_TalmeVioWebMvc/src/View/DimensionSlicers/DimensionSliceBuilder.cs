/*
 * Copies the results of the shared slicer member rebuild onto the web slicer model. In tree mode
 * it stores the tree nodes and the members taken from them; otherwise it stores the flat member
 * list.
 */
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View.DimensionSlice;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.View.DimensionSlicers {
    public class DimensionSliceBuilder : TalmeVio.View.DimensionSlice.DimensionSliceBuilder {
        public DimensionSliceBuilder(TalmeVio.Web.Mvc.Model.DimensionSlicer slicer, DataEngine de, WebBook book)
            : base((TalmeVio.Model.DimensionSlicer)slicer, de, (TalmeVio.Model.Workbook)book) {
        }

        public override void RebuildMembers(out bool SelectionChanged, bool SetInitialSelection) {
            var slicer = (TalmeVio.Web.Mvc.Model.DimensionSlicer)m_oSlicer;
            // The base rebuild runs first because UseTreeNodes, TreeNodes and Members are read
            // after it. Flat mode sets the nodes to null so results from an earlier tree rebuild
            // don't linger.
            base.RebuildMembers(out SelectionChanged, SetInitialSelection);
            if (UseTreeNodes) {
                slicer.RetrievedNodes = TreeNodes;
                slicer.RetrievedMembers = GetMembersFromTreeNodes().ToList();
            } else {
                slicer.RetrievedNodes = null;
                slicer.RetrievedMembers = Members;
            }
        }
    }
}
