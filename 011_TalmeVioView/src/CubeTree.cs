using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.View
{
    /// <summary>
    /// An OLAP tree that displays all objects in the cube, used for the cube filter "explorer" tree.
    /// </summary>
    public class CubeTree : OlapTree
    {
        /// <summary>
        /// Constructor, langID must be a valid language ID for the connection being read.
        /// </summary>
        public CubeTree(int langID, string[] includedHierarchies, string[] excludedHierarchies)
: base(langID)
        {
            // Null included hierarchies means no include filter; an empty array would include
            // nothing.
            _includedHierarchies = includedHierarchies;
            _excludedHierarchies = excludedHierarchies;

            // The cube explorer lets hierarchies and levels be expanded down to members.
            Options.HierarchiesShowMembers = true;
            Options.LevelsShowMembers = true;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="langID"></param>
        public CubeTree(int langID) : this(langID,null,null) { }

        /// <summary>
        ///     Excluded Hierarchies, ie. those that won't be displayed in the tree.
        ///     To show none can specify 'string[] { }'
        /// </summary>
        private string[] _excludedHierarchies;

        /// <summary>
        /// Sets a list of hierarchies that are to be excluded.
        /// </summary>
        /// <param name="excludedHierarchies"></param>
        public void SetExcludedHierarchies(string[] excludedHierarchies)
        {
            _excludedHierarchies = excludedHierarchies;
        }

        /// <summary>
        ///     Included Hierarchies, ie. If not null, those that will be displayed in the tree.
        /// </summary>
        private string[] _includedHierarchies;

        /// <summary>
        /// Sets a list of hierarchies that are to be included.
        /// </summary>
        /// <param name="includedHierarchies"></param>
        public void SetIncludedHierarchies(string[] includedHierarchies)
        {
            _includedHierarchies = includedHierarchies;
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
        /// Attaches the tree to the specified connection and dataEngine,
        /// note: a connection and a dataengine must always be supplied.
        /// </summary>
        /// <param name="dataEngine"></param>
        /// <param name="connection"></param>
        public void SetOlapContext(DataEngine dataEngine, Connection connection)
        {
            DataEngine = dataEngine;
            Connection = connection;
        }

        /// <summary>
        /// Inserts nodes at the top level depending on the node ordering specified in the node optoins
        /// </summary>
        protected override void InsertTopLevelNodes()
        {
            // The include and exclude lists are passed through to each dimension, where they
            // filter the hierarchies.
            Nodes.AddRange(GetTopLevelNodes(DataEngine, Connection, null, Options, _includedHierarchies, _excludedHierarchies));
        }

        internal static IEnumerable<OlapNode> GetTopLevelNodes(DataEngine dataEngine, Connection connection, OlapNode parentNode, OlapNodeOptions options, string[] includedHierarchies, string[] excludedHierarchies)
        {
            var allTopLevelNodes = new List<OlapNode>();

            switch (options.DimensionDisplayStyle)
            {
                case DimensionDisplayStyle.DimensionFolderHierarchy:
                    allTopLevelNodes.AddRange(DimensionNode.GetCubeDimensionsNodes(
                        dataEngine, connection, options, includedHierarchies, excludedHierarchies));
                    break;
                case DimensionDisplayStyle.FolderDimensionHierarchy:
                    allTopLevelNodes.AddRange(DimensionFolderNode.GetCubeDimensionFolderNodes(
                        dataEngine, connection, parentNode, options, includedHierarchies, excludedHierarchies));
                    break;
                default:
                    // Any display style other than the two handled is rejected instead of giving
                    // an empty tree.
                    throw new InvalidEnumArgumentException();
            }

            // The named sets root is added only when the option is on and the database reports
            // named-set support, and it always comes after the dimensions.
            if(options.ShowNamedSetsInUnusedAxis && DatabaseCapabilities.Enabled(dataEngine, connection, DatabaseCapabilities.Capabilities.MultidimensionalNamedSets))
                allTopLevelNodes.AddRange(GetNamedSetsRootNode(dataEngine, connection, options));

            return allTopLevelNodes;
        }

        private static IEnumerable<OlapNode> GetNamedSetsRootNode(DataEngine dataEngine, Connection connection, OlapNodeOptions options)
        {
            // Without physically stored named sets, only sets whose dimensionality has more than
            // one entry are listed.
            var sets = MetadataSorting.GetSortedNamedSets(dataEngine, connection, options.SortOrder)
                .Where(set => DatabaseCapabilities.Enabled(dataEngine, connection, DatabaseCapabilities.Capabilities.ShowSingleHierarchyNamedSetsInTree)
                              || dataEngine.GetSetDimensionality(connection, set.UniqueName).Length > 1)
                .Where(set => String.IsNullOrEmpty(options.Filter) || set.Caption.Contains(options.Filter, StringComparison.CurrentCultureIgnoreCase))
                .ToList();

            // No root node is yielded when filtering leaves no sets, so an empty folder never
            // appears.
            if (sets.Any())
                yield return new NamedSetRootNode(dataEngine, connection, sets, options);
        }
    }
}
