/*
 * Builds the dimension part of an OLAP metadata tree, grouping dimensions into display folders
 * whose subfolders become nested DimensionFolderNode children. GetCubeDimensionFolderNodes first
 * groups the sorted hierarchies by dimension and then by display folder. It then turns each
 * dimension into one metadata entry per folder its hierarchies appear in, and hands them to a
 * DisplayFolderManager. The result lists the measures node first when it is the first leaf, then
 * folder nodes, then the remaining leaf dimensions. Folder nodes pass the same included and
 * excluded hierarchy lists and options down to every child they create.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Extensions;

namespace TalmeVio.View
{
	public class DimensionFolderNode : FolderNode<DimensionMetadata>
	{
		private string[] _includedHierarchies;
		private string[] _excludedHierarchies;

		public DimensionFolderNode(DataEngine dataEngine, Connection connection, OlapNode parentNode, string parentFolderPath, string folderName, DisplayFolderManager<DimensionMetadata> manager, string[] includedHierarchies, string[] excludedHierarchies, OlapNodeOptions options)
			: base(dataEngine, connection, parentNode, parentFolderPath, folderName, manager, options)
		{
			_includedHierarchies = includedHierarchies;
			_excludedHierarchies = excludedHierarchies;
		}

		protected override OlapNode CreateLeafNode(DimensionMetadata metadata)
		{
			return new DimensionNode(DataEngine, Connection, metadata, null, _includedHierarchies, _excludedHierarchies, this.Options);
		}

		protected override OlapNode CreateFolderNode(string parentFolderPath, string folderName, DisplayFolderManager<DimensionMetadata> manager)
		{
			// Subfolders get this node as their parent and inherit the hierarchy filters and
			// options.
			return new DimensionFolderNode(DataEngine, Connection, this, parentFolderPath, folderName, manager, _includedHierarchies, _excludedHierarchies, this.Options);
		}

		/// <summary>
		/// Hierarchies are read in options.SortOrder. Because the lists are only appended to, each
		/// folder's hierarchies keep that order.
		/// </summary>
		internal static List<OlapNode> GetCubeDimensionFolderNodes(DataEngine dataEngine, Connection connection, OlapNode parentNode, OlapNodeOptions options, string[] includedHierarchies, string[] excludedHierarchies)
		{
			//Get HierarchyMetadata and sort by displayfolder
			var displayFoldersByDimension = new Dictionary<string, Dictionary<string, List<HierarchyMetadata>>>();
			foreach (var hierarchy in MetadataSorting.GetSortedHierarchies(dataEngine, connection, options.SortOrder))
			{
				Dictionary<string, List<HierarchyMetadata>> hierarchyFolders;
				// The first hierarchy seen for a dimension creates both its folder map and that
				// folder's list.
				if (!displayFoldersByDimension.TryGetValue(hierarchy.DimensionUniqueName, out hierarchyFolders))
				{
					hierarchyFolders = new Dictionary<string, List<HierarchyMetadata>>();
					displayFoldersByDimension[hierarchy.DimensionUniqueName] = hierarchyFolders;
					var hierarchyList = new List<HierarchyMetadata>();
					hierarchyList.Add(hierarchy);
					hierarchyFolders[hierarchy.DisplayFolder] = hierarchyList;
				}
				else
				{
					List<HierarchyMetadata> hierarchyList;
					if (!hierarchyFolders.TryGetValue(hierarchy.DisplayFolder, out hierarchyList))
					{
						hierarchyList = new List<HierarchyMetadata>();
						hierarchyList.Add(hierarchy);
						hierarchyFolders[hierarchy.DisplayFolder] = hierarchyList;
					}
					else
					{
						hierarchyList.Add(hierarchy);
					}
				}
			}

			//Get DimensionMetadata but duplicate if Dimension is in multiple DisplayFolders
			var dimMeta = new List<DimensionMetadata>();
			// A dimension whose hierarchies sit in, say, folders "Calendar" and "Fiscal" yields
			// two DimensionMetadata entries, one per folder key. A dimension absent from the first
			// pass is added once, unchanged.
			foreach (DimensionMetadata dimension in MetadataSorting.GetSortedDimensions(dataEngine, connection, options.SortOrder, options.VisibleMeasureGroups))
			{
				Dictionary<string, List<HierarchyMetadata>> hierFolder;
				if (!displayFoldersByDimension.TryGetValue(dimension.UniqueName, out hierFolder))
				{
					dimMeta.Add(dimension);
				}
				else
				{
					dimMeta.AddRange(hierFolder.Select(folder => new DimensionMetadata(dimension, folder.Key)));
				}
			}

			var manager = new DisplayFolderManager<DimensionMetadata>('\\', ';');
			manager.AddRange(dimMeta);

			var ret = new List<OlapNode>();

			var firstLeafNode = manager.GetLeafNodes().FirstOrDefault();

			var hasMeasureDisplayFolder = false;
			// The measures hierarchy is detected by comparing the first leaf's unique name with
			// the cube property. When they match, it is added ahead of all folders and then
			// skipped in the leaf pass below, so it appears only once.
			if (firstLeafNode != null && firstLeafNode.UniqueName == dataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
			{
				//Add the measures node first
				ret.Add(DimensionNode.GetNodeForDimension(dataEngine, connection, firstLeafNode, GetChildrenMetadata(displayFoldersByDimension, firstLeafNode), options, includedHierarchies, excludedHierarchies));
				hasMeasureDisplayFolder = true;
			}

			// Top-level folders get a null parent folder path and the caller's parent node.
			ret.AddRange(manager.GetFolders().Select(pair => new DimensionFolderNode(dataEngine, connection, parentNode, null, pair.Key, pair.Value, includedHierarchies, excludedHierarchies, options)).ToArray());
			ret.AddRange(manager.GetLeafNodes().Skip(hasMeasureDisplayFolder ? 1 : 0).Select(metadata => DimensionNode.GetNodeForDimension(dataEngine, connection, metadata, GetChildrenMetadata(displayFoldersByDimension, metadata), options, includedHierarchies, excludedHierarchies)).ToArray());
			return ret;
		}

		private static List<HierarchyMetadata> GetChildrenMetadata(Dictionary<string, Dictionary<string, List<HierarchyMetadata>>> displayFoldersByDimension, DimensionMetadata dimensionMetadata)
		{
			Dictionary<string, List<HierarchyMetadata>> hierFolder;
			// Looks up the hierarchies for the dimension's own display folder, so each per-folder
			// copy of a dimension gets only that folder's hierarchies. Returns null when either
			// the dimension or the folder has no entry.
			if (!displayFoldersByDimension.TryGetValue(dimensionMetadata.UniqueName, out hierFolder) || !hierFolder.TryGetValue(dimensionMetadata.DisplayFolder, out var retVal))
			{
				retVal = null;
			}
			return retVal;
		}
	}
}
