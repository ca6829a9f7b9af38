/*
 * Represents a cube hierarchy as a tree node and supplies static builders for its levels,
 * top-level members, named sets and slicers, which HierarchyTree and HierarchyLevelTree also call
 * to fill their top levels. The constructor reads caption, description, origin and default flag
 * from the metadata and the DataEngine. Children are added later, depending on which Hierarchies*
 * options are on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View.DimensionSlice;

namespace TalmeVio.View
{
    public class HierarchyNode : OlapNode
    {
        private OlapObjectImageType _image;
        private bool _isDefaultHierarchy;


        public HierarchyNode(DataEngine dataEngine, Connection connection, HierarchyMetadata metadata, OlapNodeOptions options) : base(dataEngine, connection, options, null)
        {
            UniqueName = metadata.UniqueName;
            Caption = metadata.Caption ?? metadata.UniqueName;
            // With description "Sales by region" and dimension caption "Geography", this gives
            // "Sales by region", a line break, then the localized repDimension label and ":
            // Geography"; an empty description leaves only the dimension line.
            Description = (String.IsNullOrEmpty(metadata.Description) ? "" : metadata.Description + Environment.NewLine) + TextResources.GetString("repDimension") + ": " + dataEngine.GetDimProp(connection, metadata.DimensionUniqueName, "DIMENSION_CAPTION");

            var origin = dataEngine.GetHierOrigin(connection, UniqueName);
            // Parent-child is tested first, so an origin flagged as both parent-child and
            // attribute gets the parent-child image.
            if(origin.IsParentChild)
                _image = OlapObjectImageType.HierarchyParentchild;
            else if(origin.IsAttributeHierarchy)
                _image = OlapObjectImageType.HierarchyAttribute;
            else
                _image = OlapObjectImageType.HierarchyUser;
            _isDefaultHierarchy = metadata.IsDefaultHierarchy;

            if (Options.HierarchiesShowLevels || Options.HierarchiesShowMembers || Options.HierarchiesShowNamedSets)
            {
                FlagForLazyLoading();
            }
        }


        public override OlapObjectType Type { get { return OlapObjectType.Hierarchy; } }
        public override OlapObjectImageType Image { get { return _image; } }
        public override bool IsDefault { get { return _isDefaultHierarchy; } }

        protected override void AddChildNodes()
        {
            // Children come in a fixed order: levels, then members, then the named set root node.
            if (Options.HierarchiesShowLevels)
            {
                Nodes.AddRange(GetHierarchyLevelsNodes(DataEngine, Connection, UniqueName, Options));
            }

            if (Options.HierarchiesShowMembers)
            {
                Nodes.AddRange(GetHierarchyMembersNodes(DataEngine, Connection, UniqueName, Options));
            }

            if (Options.HierarchiesShowNamedSets)
            {
                Nodes.AddRange(GetHierarchyNamedSetRootNode(DataEngine, Connection, UniqueName, Options));
            }
        }


        internal static LevelNode[] GetHierarchyLevelsNodes(DataEngine dataEngine, Connection connection, string hierarchyUniqueName, OlapNodeOptions options)
        {
            return dataEngine.GetHierLevelsMetadata(connection, hierarchyUniqueName)
                .Select(levelMetadata => new LevelNode(dataEngine, connection, levelMetadata, options)).ToArray();
        }

        internal static MemberNode[] GetHierarchyMembersNodes(DataEngine dataEngine, Connection connection, string hierarchyUniqueName, OlapNodeOptions options)
        {
            // Members are read with 0 as the level argument, so only that one level's members
            // appear, each as a MemberNode with null as its last argument.
            return dataEngine.GetHierarchyLevelMembersMetadata(connection, hierarchyUniqueName, 0)
                        .Select(memMetadata => new MemberNode(dataEngine, connection, memMetadata, options, null)).ToArray();
        }


        /// <summary>
        /// This is an iterator, so the sorted named set query runs only when the result is
        /// enumerated. It yields one root node holding every named set, or nothing when the
        /// hierarchy has none, so no empty group is added.
        /// </summary>
        internal static IEnumerable<NamedSetRootNode> GetHierarchyNamedSetRootNode(DataEngine dataEngine, Connection connection, string hierarchyUniqueName, OlapNodeOptions options)
        {
            var toProccess = MetadataSorting.GetSortedNamedSets(dataEngine, connection, hierarchyUniqueName, options.SortOrder).ToList();

            if (toProccess.Any())
            {
                yield return new NamedSetRootNode(dataEngine, connection, toProccess, options);
            }
        }

        /// <summary>
        /// Built the same way for the workbook's cube slicers on this hierarchy; HierarchyNode
        /// itself never adds these, and only HierarchyTree does, when a workbook is set.
        /// </summary>
        internal static IEnumerable<SlicerRootNode> GetHierarchySlicersRootNode(DataEngine dataEngine, Workbook workbook, Connection connection, string hierarchyUniqueName, OlapNodeOptions options)
        {
            var slicerFilter = new SlicerFilter(workbook);
            var toProccess = slicerFilter.GetCubeSlicers(hierarchyUniqueName).ToList();

            if (toProccess.Any())
            {
                yield return new SlicerRootNode(dataEngine, workbook, connection, toProccess, options);
            }
        }

        public override bool AllowDrag { get { return true; } }
    }
}
