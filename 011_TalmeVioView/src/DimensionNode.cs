using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.View
{
    /// <summary>
    /// An OLAP node, representing a cube dimension.
    /// </summary>
    public class DimensionNode : OlapNode
    {
        private String _displayFolderName;
        /// <summary>
        /// The children of this node, lazy loading pattern used here.
        /// </summary>
        protected List<HierarchyMetadata> _hierarchiesMetadata;

        /// <summary>
        /// Passing null for childrenMetadata makes the node load and sort its own hierarchies.
        /// </summary>
        public DimensionNode(DataEngine dataEngine, Connection connection, DimensionMetadata metadata,
            IEnumerable<HierarchyMetadata> childrenMetadata, string[] includedHierarchies, string[] excludedHierarchies, OlapNodeOptions options)
            : this(dataEngine, connection, metadata, options)
        {
            if (!String.IsNullOrEmpty(metadata.Description))
                Description = metadata.Description;

            if (childrenMetadata == null)
                childrenMetadata = MetadataSorting.GetSortedDimensionHierarchies(DataEngine, Connection, UniqueName, Options.SortOrder);

            // When dimensions do not show hierarchies the list is left empty, so HasChildren is
            // false and no lazy loading is flagged.
            if (options.DimensionsShowHierarchies)
            {
                _hierarchiesMetadata = childrenMetadata.Where(hier => IncludeHierarchy(hier, includedHierarchies, excludedHierarchies)).ToList();
            }
            else
            {
                _hierarchiesMetadata = new List<HierarchyMetadata>();
            }

            if (HasChildren(options))
            {
                FlagForLazyLoading();
            }
        }
        
        // This shorter constructor is used by MeasuresDimensionNode
        protected DimensionNode(DataEngine dataEngine, Connection connection, DimensionMetadata metadata, OlapNodeOptions options)
            : base(dataEngine, connection, options, null)
        {
            UniqueName = metadata.UniqueName;
            // Falls back to the unique name when the metadata has no caption.
            Caption = metadata.Caption ?? UniqueName;
            _displayFolderName = metadata.DisplayFolder;
        }

        private bool IncludeHierarchy(HierarchyMetadata metadata, string[] includedHierarchies, string[] excludedHierarchies)
        {
            // A non-null include list works as a whitelist, and an empty one rejects every
            // hierarchy.
            if (includedHierarchies != null && !includedHierarchies.Contains(metadata.UniqueName))
                return false;

            // In folder-first style the node belongs to one display folder, so hierarchies from
            // other folders are left out; a null folder keeps them all.
            if (Options.DimensionDisplayStyle == DimensionDisplayStyle.FolderDimensionHierarchy && _displayFolderName != null && _displayFolderName != metadata.DisplayFolder)
                return false;

            if (null != excludedHierarchies && excludedHierarchies.Length > 0 && excludedHierarchies.Contains(metadata.UniqueName))
                return false;

            return true;
        }

        /// <summary>
        /// The type of the node (must return OlapObjectType.Dimension).
        /// </summary>
        public override OlapObjectType Type
        {
            get { return OlapObjectType.Dimension; }
        }

        /// <summary>
        /// The image shown in the OLAPTree.
        /// </summary>
        public override OlapObjectImageType Image
        {
            get { return OlapObjectImageType.DimensionStandard; }
        }

        /// <summary>
        /// Returns whether this dimension (actually has child hierarchies)
        /// </summary>
        /// <returns></returns>
        protected virtual bool HasChildren(OlapNodeOptions options)
        {
            return _hierarchiesMetadata.Count > 0;
        }

        /// <summary>
        /// Returns the hierarchies under this dimension node.
        /// </summary>
        protected List<HierarchyMetadata> GetHierarchies()
        {
            return _hierarchiesMetadata;
        }

        /// <summary>
        /// Creates and inserts nodes for the hierarchies.
        /// </summary>
        protected override void AddChildNodes()
        {
            // Folder-first style has already grouped by folder above the dimension, so its
            // children are listed flat here.
            switch (Options.DimensionDisplayStyle)
            {
                case DimensionDisplayStyle.DimensionFolderHierarchy:
                    AddChildNodesWithDisplayFolders();
                    break;
                case DimensionDisplayStyle.FolderDimensionHierarchy:
                    AddChildNodesWithoutDisplayFolders();
                    break;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// Adds display folder nodes, ie a base for sorting members into a folder under this node
        /// </summary>
        private void AddChildNodesWithDisplayFolders()
        {
            var folderBuilder = new DisplayFolderManager<HierarchyMetadata>();

            folderBuilder.AddRange(GetHierarchies());

            SortedDictionary<String,DisplayFolderManager<HierarchyMetadata>> folders = folderBuilder.GetFolders();
            List<HierarchyMetadata> attributesAndLeaves = folderBuilder.GetLeafNodes();

            AddChildNodesCore(folders, attributesAndLeaves);
        }

        /// <summary>
        /// Adds child nodes, ignoring dimension folders, ie a single flat list of members
        /// </summary>
        private void AddChildNodesWithoutDisplayFolders()
        {
            AddChildNodesCore(null, GetHierarchies());
        }

        private void AddChildNodesCore(SortedDictionary<String,DisplayFolderManager<HierarchyMetadata>> folders, List<HierarchyMetadata> leafNodes)
        {
            List<HierarchyMetadata> visibleLeafNodes;
            List<HierarchyMetadata> attributeHierarchiesNode = null;

            List<HierarchyMetadata> visibleAttributes = new List<HierarchyMetadata>();
            List<HierarchyMetadata> attributesNode = new List<HierarchyMetadata>();

            bool archAttrDisabled = DatabaseCapabilities.Disabled(DataEngine, Connection, DatabaseCapabilities.Capabilities.AttributeHierarchiesInMoreFolder);

            // Seperate out attribute hierarchies from leaf nodes
            // If Architectural Attribute Hierarchies are disabled then treat ALL hierarchies as Attribute Hierarchies
            // The | part of the following if will be true IF the Architectural Attribute Hierarchies capability is disabled
            // This causes the below foreach loop to write ALL the leafNodes hierarchies into the attributesNode list and the visibleLeafNodes list will be empty
            foreach (HierarchyMetadata hierMeta in leafNodes)
            {
                // With architectural attribute hierarchies disabled every hierarchy goes to the
                // attribute list.
                if (archAttrDisabled || IsHierarchyAttributeHierarchy(hierMeta))
                    attributesNode.Add(hierMeta);
                else
                    visibleAttributes.Add(hierMeta);
            }

            // DeterminevisibleLeafNodes and attributeHierarchiesNode
            // Note: if (visibleLeafNodes == .Count == 0 && folders == null or 0) then visibleLeafNodes = attributesNode
            if (visibleAttributes.Count == 0 && ( folders == null || folders.Count == 0 ))
            {
                visibleLeafNodes = attributesNode;
            }
            else
            {
                visibleLeafNodes = visibleAttributes;
                attributeHierarchiesNode = attributesNode;
            }

            // Add folder child items, if any
            if (folders != null && folders.Count > 0)
            {
                // Add processed sub-folders before the normal child nodes belonging to this node as well
                Nodes.AddRange(folders.Select(pair => new HierarchyFolderNode(DataEngine, Connection, this, null, pair.Key, pair.Value, Options)).ToArray());
            }

            Nodes.AddRange(visibleLeafNodes.Select(metadata => new HierarchyNode(DataEngine, Connection, metadata, Options)).ToArray());

            if (attributeHierarchiesNode != null && attributeHierarchiesNode.Count > 0)
            {
                // Remaining attribute hierarchies go under a single More folder placed after all
                // other children.
                Nodes.Add(new MoreFolderNode(attributeHierarchiesNode.Select(metadata => new HierarchyNode(DataEngine, Connection, metadata, Options)).ToArray(), Options));
            }
        }

        /// <summary>
        /// Returns a boolean indicating whether a hierarchy is an attribute hierarchy or not.
        /// </summary>
        /// <returns></returns>
        private bool IsHierarchyAttributeHierarchy(HierarchyMetadata hierarchyMetadata)
        {
            return DataEngine.GetHierOrigin(Connection, hierarchyMetadata.UniqueName).IsAttributeHierarchy;
        }

        /// <summary>
        /// Dimension nodes should be dragable, ie be placeable in axis to/from axis and to/from formulas region
        /// </summary>
        public override bool AllowDrag
        { 
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the dimension nodes for the supplied cube
        /// </summary>
        /// <returns></returns>
        internal static DimensionNode[] GetCubeDimensionsNodes(DataEngine dataEngine, Connection connection, OlapNodeOptions options, string[] includedHierarchies, string[] excludedHierarchies)
        {
            IEnumerable<HierarchyMetadata> sortedHierarchies = MetadataSorting.GetSortedHierarchies(dataEngine, connection, options.SortOrder)
                .Where(h => String.IsNullOrEmpty(options.Filter) || h.Caption.Contains(options.Filter, StringComparison.CurrentCultureIgnoreCase));
            List<Tuple<DimensionMetadata, List<HierarchyMetadata>>> tuples = new List<Tuple<DimensionMetadata, List<HierarchyMetadata>>>();
            foreach (var dimension in MetadataSorting.GetSortedDimensions(dataEngine, connection, options.SortOrder, options.VisibleMeasureGroups))
            {
                // Hierarchies are regrouped per dimension in sorted order; the caption filter has
                // already been applied, so a dimension can end up with none.
                tuples.Add(Tuple.Create(dimension,new List<HierarchyMetadata>(sortedHierarchies.Where(h=>h.DimensionUniqueName==dimension.UniqueName))));
            }
            return tuples.Select(pair => GetNodeForDimension(dataEngine, connection, pair.Item1, pair.Item2, options, includedHierarchies, excludedHierarchies))
                         .Where(node => DimensionIsAllowed(dataEngine, connection, node, includedHierarchies, excludedHierarchies, options))
                         .ToArray();
        }

        private static bool DimensionIsAllowed(DataEngine dataEngine, Connection connection, DimensionNode nodeToCheck, string[] includedHierarchies, string[] excludedHierarchies, OlapNodeOptions options)
        {
            // A measures dimension has no hierarchy list, so it is checked by the measures
            // hierarchy name and its own caption instead.
            if (nodeToCheck is MeasuresDimensionNode)
            {
                string measuresHierarchy =
                    dataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

                if (includedHierarchies != null && !includedHierarchies.Contains(measuresHierarchy))
                    return false;

                if (excludedHierarchies != null && excludedHierarchies.Contains(measuresHierarchy))
                    return false;

                if (!String.IsNullOrEmpty(options.Filter) && !nodeToCheck.Caption.Contains(options.Filter, StringComparison.CurrentCultureIgnoreCase))
                    return false;
            }
            else if (!nodeToCheck.HasChildren(options) && options.DimensionsShowHierarchies)
            {
                return false;
            }
            return true;
        }
        internal static DimensionNode GetNodeForDimension(DataEngine dataEngine, Connection connection, DimensionMetadata dimensionMetadata, IEnumerable<HierarchyMetadata> childrenMetadata, OlapNodeOptions options, string[] includedHierarchies, string[] excludedHierarchies)
        {
            // The dimension type picks the node class; measures ignore the included hierarchy
            // lists given to other dimensions.
            switch (dataEngine.GetDimType(connection, dimensionMetadata.UniqueName))
            {
                case TalmeVio.Data.ReportDefinition.DimensionTypes.Measures:
                    return new MeasuresDimensionNode(dataEngine, connection, dimensionMetadata, options);
                default:
                    return new DimensionNode(dataEngine, connection, dimensionMetadata, childrenMetadata, includedHierarchies, excludedHierarchies, options);
            }
        }
    }
}
