using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;

using TalmeVio.View;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// <see cref="DimensionSlicer"/> with render settings for web output.
    /// </summary>
    public class DimensionSlicer : TalmeVio.Model.DimensionSlicer, IFloatingWebObject
    {
        /// <inheritdoc/>
        public int ZIndex { get; set; }
        
        /// <inheritdoc/>
        public RectangleF BoundingRectangle { get; set; }

        /// <summary>
        /// True if members changed during on latest render
        /// </summary>
        public bool RetrievedMembersChangedLastRender { get; set; }

        /// <summary>
        /// All members retrieved at last rendering in a list
        /// </summary>
        public List<MemberInfo> RetrievedMembers { get; set; }

        /// <summary>
        /// All nodes (members) in a tree
        /// </summary>
        public List<KeyValueTreeNode> RetrievedNodes { get; set; }

        /// <summary>
        /// Number of hierarchy levels
        /// </summary>
        public int HierarchyLevelCount { get; set; }

        /// <summary>
        /// List of captions cache for calculating where to draw member names and values
        /// </summary>
        public List<string> MembersSelectedCaptions { get; set; }
        
        /// <summary>
        /// Writes the selected members to the output range, one per cell in order; cells beyond
        /// the selection are emptied.
        /// </summary>
        public void ExecuteSlicerCriteria()
        {
            if (OutputRange == null)
                return;
            int i = 0;
            foreach (Range cell in OutputRange)
                cell.Value = i < MembersSelected.Count ? MembersSelected[i++] : null;
        }

        /// <inheritdoc/>
        protected override ReadOnlyCollection<string> MembersRetrieved
        {
            get
            {
                if (RetrievedMembers == null)
                    return EmptyList;

                // Builds a new read-only list on each read; callers should not expect the same
                // instance each time.
                return RetrievedMembers.Select(mem => mem.UniqueName).ToList().AsReadOnly();
            }
        }

        /// <inheritdoc/>
        protected override IEnumerable<IMember> GetISlicerAvailableMembers()
        {
            // Tree nodes take priority over the flat member list; a node with a null Value gives a
            // member with a null unique name.
            if (RetrievedNodes != null)
                return RetrievedNodes.Select(node => new Member((node.Value == null) ? null : node.Value.ToString(), node.Caption));

            if (RetrievedMembers != null)
                return RetrievedMembers.Select(mem => new Member(mem.UniqueName, mem.Caption));

            // Null, not an empty sequence, when nothing has been retrieved yet.
            return null;
        }

        /// <inheritdoc/>
        protected override IEnumerable<IMember> GetISlicerSelectedMembers()
        {
            // Zip stops at the shorter list, so selected members with no caption are dropped; a
            // null caption list throws when enumerated.
            return MembersSelected.Zip(MembersSelectedCaptions, (un, cap) => new Member(un, cap));
        }

        /// <inheritdoc/>
        public override void UpdateFrom(DataEngine de, Workbook book, TalmeVio.Model.DimensionSlicer fromSlicer)
        {
            // Be careful and add for each property required
            base.UpdateFrom(de, book, fromSlicer);

            // The source must be the web DimensionSlicer; any other type throws
            // InvalidCastException.
            DimensionSlicer ds = (DimensionSlicer)fromSlicer;

            ZIndex = ds.ZIndex;

            // Hidden is copied here as well as ZIndex, on top of what the base copies.
            Hidden = ds.Hidden;

            RetrievedMembersChangedLastRender = ds.RetrievedMembersChangedLastRender;
            // The lists are copied so later changes to the source's lists do not affect this
            // slicer; the elements themselves are shared.
            RetrievedMembers = ds.RetrievedMembers == null ? null : new List<MemberInfo>(ds.RetrievedMembers);
            RetrievedNodes = ds.RetrievedNodes == null ? null : new List<KeyValueTreeNode>(ds.RetrievedNodes);
            HierarchyLevelCount = ds.HierarchyLevelCount;
            MembersSelectedCaptions = ds.MembersSelectedCaptions == null ? null : new List<string>(ds.MembersSelectedCaptions);
        }
    }
}
