/*
 * Builds the top of the measures branch of the tree. On expansion the dimension node either lists
 * measures through GetChildNodes or lists hierarchies through the base dimension logic.
 * GetChildNodes hands off to hierarchy members when the provider supports multi-level measures.
 * Otherwise it gathers measure metadata, sorts it, and splits it by measure group into
 * display-folder managers. It then emits sorted measure group nodes, followed by ungrouped
 * folders, leaves and an optional KPI root. Each group's caption and order come from provider
 * measure group rows keyed by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.View
{
	public class MeasuresDimensionNode : DimensionNode
	{
		public MeasuresDimensionNode(DataEngine dataEngine, Connection connection, DimensionMetadata metadata, OlapNodeOptions options)
			: base(dataEngine, connection, metadata, options)
		{
			// Child presence is decided up front, so the node is flagged for loading only when
			// expanding it can yield something.
			if (HasChildren(options))
			{
				FlagForLazyLoading();
			}
		}

		public override OlapObjectImageType Image
		{
			get
			{
				return OlapObjectImageType.DimensionMeasures;
			}
		}

		protected override bool HasChildren(OlapNodeOptions options)
		{
			// With members shown there are always children. With only hierarchies shown there must
			// be more than one, so a dimension with a single hierarchy gets no expand arrow.
			return options.HierarchiesShowMembers || (options.DimensionsShowHierarchies && DataEngine.GetDimHiers(Connection, UniqueName).Count > 1);
		}

		protected override void AddChildNodes()
		{
			// Members mode wins when both options are set.
			if (Options.HierarchiesShowMembers)
			{
				Nodes.AddRange(GetChildNodes(DataEngine, Connection, this, Options));
			}
			else if (Options.DimensionsShowHierarchies)
			{
				// The inherited hierarchy list is replaced with the sorted measures hierarchies
				// just before the base child-building step runs.
				_hierarchiesMetadata = GetMeasureHierarchies();
				base.AddChildNodes();
			}
		}

		private List<HierarchyMetadata> GetMeasureHierarchies()
		{
			IEnumerable<HierarchyMetadata> hierarchies = MetadataSorting.GetSortedDimensionHierarchies(DataEngine, Connection, UniqueName, Options.SortOrder);

			return hierarchies.ToList();
		}

        internal static OlapNode[] GetChildNodes(DataEngine dataEngine, Connection connection, OlapNode parentNode, OlapNodeOptions options)
		{
			// Multi-level measures are shown as members of the hierarchy named by a cube property,
			// which skips all the measure group and folder handling below.
			if (dataEngine.GetProviderSupportsProp(connection, "MEASURES_MULTI_LEVEL"))
			{
				string measuresHier = dataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
				return HierarchyNode.GetHierarchyMembersNodes(dataEngine, connection, measuresHier, options);
			}

			IEnumerable<IMeasureBaseMetadata> measuresMetadata = dataEngine.GetMeasuresMetadata(connection);

		    // Aggregate columns are appended only when SQL queries are usable. OrderBy is stable,
		    // so their caption order survives within a display folder unless the alphabetical
		    // ThenBy below reorders it.
		    if (options.MeasuresShowAggregateColumns && dataEngine.GetUsableQueryTypes(connection).HasFlag(QueryTypes.Sql))
		    {
		        measuresMetadata = measuresMetadata.Concat(dataEngine.GetTabularAggregateMeasuresMetadata(connection).OrderBy(agg => agg.Caption, StringComparer.CurrentCultureIgnoreCase));
		    }

            // Sorting by display folder first means the folder managers receive measures folder by
            // folder; alphabetical mode adds caption as a second key.
            IOrderedEnumerable<IMeasureBaseMetadata> sortedMetadata = measuresMetadata.OrderBy(a => a.DisplayFolder);
            if (options.MeasureSortOrder == SortOrder.Alphabetical)
            {
                sortedMetadata = sortedMetadata.ThenBy(a => a.Caption);
            }

            SortMeasuresIntoMeasureGroups(sortedMetadata, options.VisibleMeasureGroups, options.ShowMeasureGroups, out Dictionary<string, DisplayFolderManager<IMeasureBaseMetadata>> measuresByGroup, out DisplayFolderManager<IMeasureBaseMetadata> measuresWithoutGroup);

            Dictionary<string, Dictionary<string, string>> mgNamesToMetadata = GetMeasureGroupNamesToMetadata(dataEngine, connection);

			var children = new List<OlapNode>();

            // Each group takes its caption and order from the provider lookup, falling back to its
            // name and int.MaxValue.
            var groups = measuresByGroup.Select(pair => new MeasureGroupNode(dataEngine, connection, pair.Key, GetMeasureGroupCaption(pair.Key, mgNamesToMetadata), GetMeasureGroupOrder(pair.Key, mgNamesToMetadata), pair.Value, options));

            // Alphabetical mode ignores provider order. Otherwise groups sort by order, then
            // caption, so groups with no order (int.MaxValue) fall to the end alphabetically.
            if (options.MeasureSortOrder == SortOrder.Alphabetical)
            {
                children.AddRange(groups.OrderBy(mg => mg.Caption, StringComparer.CurrentCultureIgnoreCase));
            }
            else
            {
                children.AddRange(groups.OrderBy(mg => mg.Order).ThenBy(mg => mg.Caption, StringComparer.CurrentCultureIgnoreCase));
            }

            // Measure group nodes are added either way, but ungrouped measures and KPIs appear
            // only when measure groups show children.
            if (options.MeasureGroupsShowChildren)
            {
                // add the display folder contents
                children.AddRange(measuresWithoutGroup.GetFolders().Select(pair => new MeasureFolderNode(dataEngine, connection, parentNode, null, pair.Key, pair.Value, options)).ToArray());
                children.AddRange(measuresWithoutGroup.GetLeafNodes().Select(metadata => CreateLeafNode(dataEngine, connection, metadata, options)).ToArray());

                if (options.ShowKpis)
                {
                    List<KpiMetadata> kpis = dataEngine.GetKpisMetadata(connection).ToList();

                    if (kpis.Count > 0)
                    {
                        // The KPI root is added only when at least one KPI exists, after all
                        // measures.
                        children.Add(new KpiRootNode(dataEngine, connection, kpis, options));
                    }
                }
            }

            return children.ToArray();
		}

		public static OlapNode CreateLeafNode(DataEngine dataEngine, Connection connection, IMeasureBaseMetadata metadata, OlapNodeOptions options)
		{
			// Only the two known metadata kinds map to nodes; any other implementation throws
			// ArgumentException.
			if (metadata is MeasureMetadata)
			{
				return new MeasureNode(dataEngine, connection, (MeasureMetadata)metadata, options);
			}
			else if (metadata is TabularAggregateMeasureMetadata)
			{
				return new TabularAggregateMeasureNode(dataEngine, connection, (TabularAggregateMeasureMetadata)metadata, options);
			}

			throw new ArgumentException("Invalid metadata type.");
		}

        private static string GetMeasureGroupCaption(string mgName, Dictionary<string, Dictionary<string, string>> mgNamesToMetadata)
        {
            // Both the group row and its caption entry must exist, otherwise the raw group name is
            // the caption.
            if (mgNamesToMetadata.TryGetValue(mgName, out Dictionary<string, string> metadata) && metadata.TryGetValue("MEASUREGROUP_CAPTION", out string caption))
            {
                return caption;
            }

            return mgName;
        }

        private static int GetMeasureGroupOrder(string mgName, Dictionary<string, Dictionary<string, string>> mgNamesToMetadata)
        {
            // A missing row, missing key or non-numeric value gives int.MaxValue. For example, an
            // order of "abc" sorts after every numbered group.
            if (mgNamesToMetadata.TryGetValue(mgName, out Dictionary<string, string> metadata) && metadata.TryGetValue("XL3_MEASUREGROUP_ORDER", out string mgOrder) && int.TryParse(mgOrder, out int intOrder))
            {
                return intOrder;
            }

            return int.MaxValue;
        }

		private static void SortMeasuresIntoMeasureGroups(IEnumerable<IMeasureBaseMetadata> measuresMetadata, string[] visibleMeasureGroups, bool blnShowMeasureGroups, out Dictionary<string, DisplayFolderManager<IMeasureBaseMetadata>> measuresByGroup, out DisplayFolderManager<IMeasureBaseMetadata> measuresWithoutGroup)
		{
            // A null or empty visible list means every group is shown.
            bool onlyShowSpecifiedMeasureGroups = visibleMeasureGroups != null && visibleMeasureGroups.Length > 0;

			measuresByGroup = new Dictionary<string, DisplayFolderManager<IMeasureBaseMetadata>>();
            measuresWithoutGroup = new DisplayFolderManager<IMeasureBaseMetadata>('\\', ';');
			foreach (IMeasureBaseMetadata metadata in measuresMetadata)
			{
                DisplayFolderManager<IMeasureBaseMetadata> manager = null;

                // When groups are hidden, every measure lands in the ungrouped manager. Otherwise,
                // measures of groups not in the visible list get no manager and are dropped by the
                // null-conditional Add below.
                if (String.IsNullOrEmpty(metadata.MeasureGroup) || !blnShowMeasureGroups)
                {
                    // child doesn't have a measure group or we don't want to display them
                    manager = measuresWithoutGroup;
                }
                else if (onlyShowSpecifiedMeasureGroups == false || visibleMeasureGroups.Contains(metadata.MeasureGroup))
                {
                    // measure group is valid to display
                    if (!measuresByGroup.TryGetValue(metadata.MeasureGroup, out manager))
                    {
                        // Managers are created on first sight of a group, with the same character
                        // arguments as the ungrouped manager.
                        manager = new DisplayFolderManager<IMeasureBaseMetadata>('\\', ';');
                        measuresByGroup.Add(metadata.MeasureGroup, manager);
                    }
                }

                manager?.Add(metadata);
			}
		}

        private static Dictionary<string, Dictionary<string, string>> GetMeasureGroupNamesToMetadata(DataEngine dataEngine, Connection connection)
        {
            var mgNamesToMetadata = new Dictionary<string, Dictionary<string, string>>();

            // Without provider measure group support the lookup stays empty, so every group falls
            // back to its name and int.MaxValue.
            if (dataEngine.GetProviderSupportsProp(connection, "MEASUREGROUP_SUPPORT"))
            {
                foreach (Dictionary<string, string> metadata in dataEngine.GetMeasureGroups(connection))
                {
                    if (metadata.TryGetValue("MEASUREGROUP_NAME", out string name))
                    {
                        // Rows without a name are skipped, and a repeated name keeps the last row.
                        mgNamesToMetadata[name] = metadata;
                    }
                }
            }

            return mgNamesToMetadata;
        }
	}
}
