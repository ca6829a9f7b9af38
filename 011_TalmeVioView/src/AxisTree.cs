using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View
{
    /// <summary>
    /// Tree which builds axis view of cube, used to create cube filter dimension
    /// </summary>
    public class AxisTree : OlapTree
    {
        /// <summary>
        /// Constructor, langID must point at valid language..
        /// </summary>
        public AxisTree(int langID)
            : base(langID)
        {
        }

        /// <summary>
        /// Axis over which this tree builds
        /// </summary>
        public Axis Axis { get; private set; }

        /// <summary>
        /// Sets this tree to build a view of the supplied axis
        /// </summary>
        /// <param name="dataEngine"></param>
        /// <param name="connection"></param>
        /// <param name="axis"></param>
        public void SetOlapContext(DataEngine dataEngine, Connection connection, Axis axis)
        {
            // Returning early when nothing changed leaves the current highlight option untouched;
            // any change to one of the three values reassigns all of them.
            if (DataEngine == dataEngine && Connection == connection && Axis == axis)
                return;

            DataEngine = dataEngine;
            Connection = connection;
            Axis = axis;

            // A null axis keeps the previous highlight setting; InsertTopLevelNodes then adds
            // nothing because Axis is null.
            if (Axis != null)
            {
                // Only the unused axis highlights default selections, since it shows the whole
                // cube rather than the selections already placed.
                if (Axis.ID == Axes.Unused)
                    Options.HighlightDefaultSelections = true;
                else
                    Options.HighlightDefaultSelections = false;
            }
        }

        /// <summary>
        /// Sets measure group visibility
        /// </summary>
        /// <param name="visibleMeasureGroups"></param>
        public void SetVisibleMeasureGroups(string[] visibleMeasureGroups)
        {
            Options.VisibleMeasureGroups = visibleMeasureGroups;
        }

        /// <summary>
        /// Filter
        /// </summary>
        public string Filter
        {
            get { return Options.Filter; }
            set { Options.Filter = value; }
        }

        /// <summary>
        /// Inserts the top level nodes into the tree (Called by OLAPTree.Build...)
        /// </summary>
        protected override void InsertTopLevelNodes()
        {
            // With no connection, engine or axis the tree stays empty instead of querying
            // metadata.
            if (Connection == null || DataEngine == null || Axis == null)
                return;

            // The unused axis shows the full cube tree, built the same way as CubeTree but with no
            // include or exclude lists.
            if (Axis.ID == Axes.Unused)
                Nodes.AddRange(GetNodesForUnusedAxis());
            else
                Nodes.AddRange(GetNodesForNormalAxis());
        }

        private IEnumerable<OlapNode> GetNodesForUnusedAxis()
        {
            return CubeTree.GetTopLevelNodes(DataEngine, Connection, null, Options, null, null);
        }

        private IEnumerable<OlapNode> GetNodesForNormalAxis()
        {
            List<OlapNode> nodes = new List<OlapNode>();

            // The hierarchy metadata is fetched only when the axis has dimensions, saving a round
            // trip for axes holding only sets.
            if (Axis.Dimensions.Any())
            {
                HierarchyMetadata[] hierMetadata = DataEngine.GetHierarchiesMetadata(Connection).ToArray();
                 
                // The join is an inner join on unique name, so an axis hierarchy with no matching
                // metadata is dropped silently, and the nodes follow the axis order.
                nodes.AddRange(
                    Axis.Dimensions.Join(hierMetadata, hier => hier.UniqueName, metadata => metadata.UniqueName,
                        (hier, metadata) => GetNodeForHierarchy(metadata, hier.DimensionType, hier.Visible)));
            }

            // Materialised once so Any and the join below do not enumerate the member sets twice.
            var namedSets = GetNamedSets().ToArray();

            if (namedSets.Any())
            {
                // * Actually named sets are always stored under "Named Sets" rather than the dimension, UDM metadata says it's on Measures but is inaccurate. 
                // * Also DataEngine.GetSetDimensionality returns the dimensionsionality of the named set itself rather than any additional selections! 
                //   ie. Claims" and {[Time].[Date].[Date]} would return only Claims as the dimensionality, this lead to bugs saying named sets selections 
                //   were defaults when they were not.

                NamedSetMetadata[] namedSetMetadata = DataEngine.GetNamedSetsMetadata(Connection).ToArray();

                // Named sets without matching metadata are dropped by the inner join, as with
                // hierarchies above.
                nodes.AddRange(
                    namedSets.Join(namedSetMetadata, ns => ns.UniqueName, metadata => metadata.UniqueName,
                        (ns, metadata) => new NamedSetNode(DataEngine, Connection, metadata, Options)));
            }

            // Tuple sets and tuple arrays need no metadata lookup and are added in axis order
            // after the named sets.
            var tupleSets = GetTupleSets().ToArray();
            var tupleArrays = GetTupleArrays().ToArray();

            if (tupleSets.Any())
                nodes.AddRange(tupleSets.Select(ts => new TupleSetNode(DataEngine, Connection, ts, Options)));

            if (tupleArrays.Any())
                nodes.AddRange(tupleArrays.Select(ta => new TupleArrayNode(DataEngine, Connection, ta, Options)));

            // The custom MDX node always comes last, after every selection-based node.
            if (Axis.MdxOverride != null)
            {
                // Note this is added at the end, so doesn't appear to support selection drag and drop (in BCL)
                nodes.Add(new CustomMdxNode(DataEngine, Connection, Axis.MdxOverride, Options));
            }

            return nodes;
        }

        private IEnumerable<NamedSet> GetNamedSets()
        {
            // Every member selection is scanned, so a named set used in two member sets yields two
            // nodes.
            foreach (MemberSet ms in Axis.MemberSets)
            {
                foreach (MemberSelection mesel in ms.MemberSelections)
                {
                    if (mesel.Item is NamedSet)
                        yield return (NamedSet)mesel.Item;
                }
            }
        }

        private IEnumerable<TupleSet> GetTupleSets()
        {
            return GetAxisSelectionItems<TupleSet>();
        }

        private IEnumerable<TupleArray> GetTupleArrays()
        {
            return GetAxisSelectionItems<TupleArray>();
        }

        /// <summary>
        /// Flattens all member selections across the axis and keeps only items of type T; items of
        /// other types are skipped.
        /// </summary>
        private IEnumerable<T> GetAxisSelectionItems<T>()
        {
            // Useful LINQ quick method to enumerate over nested structures.
            return Axis.MemberSets
                .SelectMany(memSet => memSet.MemberSelections, (memSet, ms) => ms.Item)
                .OfType<T>();
        }

        private OlapNode GetNodeForHierarchy(HierarchyMetadata hierarchyMetadata, DimensionTypes hierarchyType, bool visible)
        {
            // A measures hierarchy becomes a measures dimension node only when its dimension has
            // at most one hierarchy; otherwise it is shown as an ordinary hierarchy.
            if (hierarchyType == DimensionTypes.Measures && 
                DataEngine.GetDimHiers(Connection, hierarchyMetadata.DimensionUniqueName).Count <= 1)
            {
                return new MeasuresDimensionNode(DataEngine, Connection, DataEngine.GetDimPropsMetadata(Connection, hierarchyMetadata.DimensionUniqueName), Options) { Visible = visible };
            }
            else
            {
                return new HierarchyNode(DataEngine, Connection, hierarchyMetadata, Options) { Visible = visible };
            }
        }
    }
}
