/*
 * Builds the KPI part of the tree from a flat list of KPI metadata. KpiRootNode splits the list
 * into top-level KPIs and a map from parent KPI name to child KPIs. It files the top-level ones
 * under display folders with a DisplayFolderManager and hands the same map to every KpiFolderNode
 * and KpiNode it creates. Each KpiNode looks itself up in the map by Name to decide whether it has
 * children, then builds those children with the same map, so nesting of any depth resolves from
 * one lookup table. Child KPIs are listed directly under their parent, without display folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Resources;

namespace TalmeVio.View
{
    public class KpiFolderNode : FolderNode<KpiMetadata>
    {
        /// <summary>
        /// Shared with every node created below this folder; it is built by SortKpis and passed on
        /// unchanged.
        /// </summary>
        private Dictionary<string, List<KpiMetadata>> _parentNameToChildrenMetadata;

        public KpiFolderNode(DataEngine dataEngine, Connection connection, OlapNode parentNode, 
            string parentFolderPath, string folderName, 
            DisplayFolderManager<KpiMetadata> manager, Dictionary<string, List<KpiMetadata>> parentNameToChildrenMetadata, OlapNodeOptions options)
            : base(dataEngine, connection, parentNode, parentFolderPath, folderName, manager, options)
        {
            _parentNameToChildrenMetadata = parentNameToChildrenMetadata;
        }

        protected override OlapNode CreateLeafNode(KpiMetadata metadata)
        {
            // Following the base class, leaves are added only when DisplayFoldersShowChildren is
            // on.
            return new KpiNode(DataEngine, Connection, metadata, _parentNameToChildrenMetadata, Options);
        }

        protected override OlapNode CreateFolderNode(string parentFolderPath, string folderName, DisplayFolderManager<KpiMetadata> manager)
        {
            return new KpiFolderNode(DataEngine, Connection, this, parentFolderPath, folderName, manager, _parentNameToChildrenMetadata, Options);
        }
    }

    public class KpiNode : OlapNode
    {
        private Dictionary<string, List<KpiMetadata>> _parentNameToChildrenMetadata;
        /// <summary>
        /// The children for this KPI, or null when the map has no entry for its name.
        /// </summary>
        private List<KpiMetadata> _childrenMetadata;

        public KpiNode(DataEngine dataEngine, Connection connection, KpiMetadata metadata, Dictionary<string, List<KpiMetadata>> parentNameToChildrenMetadata, OlapNodeOptions options) : base(dataEngine, connection, options, null)
        {
            _parentNameToChildrenMetadata = parentNameToChildrenMetadata;

            // The map is keyed by parent Name, so UniqueName must hold the same Name for the
            // lookup below to match.
            UniqueName = metadata.Name;
            Caption = metadata.Caption;

            // Only a KPI named as some other KPI's parent gets flagged; an empty child list cannot
            // occur, because SortKpis creates a list only when it adds to it.
            if (_parentNameToChildrenMetadata.TryGetValue(UniqueName, out _childrenMetadata))
            {
                FlagForLazyLoading();
            }
            else
            {
                _childrenMetadata = null;
            }
        }


        public override OlapObjectType Type { get { return OlapObjectType.Kpi; } }
        public override OlapObjectImageType Image { get { return OlapObjectImageType.Kpi; } }

        protected override void AddChildNodes()
        {
            if (_childrenMetadata == null || _childrenMetadata.Count == 0)
            {
                return;
            }

            // Each child gets the same map, so a grandchild is found the same way when the child
            // is expanded.
            Nodes.AddRange(_childrenMetadata.Select(metadata => new KpiNode(DataEngine, Connection, metadata, _parentNameToChildrenMetadata, Options)).ToArray());
        }

        public override bool AllowDrag { get { return true; } }
    }

    public class KpiRootNode : OlapNode
    {
        private List<KpiMetadata> _kpisMetadata;

        public KpiRootNode(DataEngine dataEngine, Connection connection, List<KpiMetadata> kpisMetadata, OlapNodeOptions options)
            : base(dataEngine, connection, options, null)
        {
            // Folders created below take this node as their owner, and because this UniqueName is
            // null, their UniqueName comes out as ":" plus the folder path, for example
            // ":Finance".
            UniqueName = null;
            Caption = TextResources.GetString("KpiPluralCaption", options.LangID);
            _kpisMetadata = kpisMetadata;

            // The count is checked on the list as given; the split into top-level and child KPIs
            // happens only in AddChildNodes.
            if (kpisMetadata.Count > 0)
            {
                FlagForLazyLoading();
            }
        }


        public override OlapObjectType Type { get { return OlapObjectType.DisplayFolder; } } // root node so doesn't matter
        public override OlapObjectImageType Image { get { return OlapObjectImageType.Kpi; } }

        protected override void AddChildNodes()
        {
            Dictionary<string, List<KpiMetadata>> childrenMetadata;
            List<KpiMetadata> rootMetadata;

            // The split is redone on each call, from the list captured in the constructor.
            SortKpis(_kpisMetadata, out rootMetadata, out childrenMetadata);

            // Only top-level KPIs go into the manager; child KPIs are reached through the map, not
            // through folders.
            DisplayFolderManager<KpiMetadata> manager = new DisplayFolderManager<KpiMetadata>('\\', ';');
            manager.AddRange(rootMetadata);

            Nodes.AddRange(manager.GetFolders().Select(pair => new KpiFolderNode(DataEngine, Connection, this, null, pair.Key, pair.Value, childrenMetadata, Options)));
            // Top-level leaves are added whether or not DisplayFoldersShowChildren is set, unlike
            // the leaves inside a KpiFolderNode.
            Nodes.AddRange(manager.GetLeafNodes().Select(metadata => new KpiNode(DataEngine, Connection, metadata, childrenMetadata, Options)));
        }

        /// <summary>
        /// Example: Revenue with no parent, plus Margin and Cost with ParentKpi "Revenue", give
        /// roots [Revenue] and the map {"Revenue": [Margin, Cost]}, in input order. A null or empty
        /// ParentKpi both count as top-level. A KPI whose ParentKpi matches no KPI's Name sits in
        /// the map under a key that nothing looks up, so it is never shown.
        /// </summary>
        private void SortKpis(List<KpiMetadata> kpisMetadata, out List<KpiMetadata> rootMetadata, out Dictionary<string, List<KpiMetadata>> childrenMetadata)
        {
            rootMetadata = new List<KpiMetadata>();
            childrenMetadata = new Dictionary<string, List<KpiMetadata>>();

            foreach (var metadata in kpisMetadata)
            {
                if (string.IsNullOrEmpty(metadata.ParentKpi))
                {
                    rootMetadata.Add(metadata);
                }
                else
                {
                    List<KpiMetadata> children;

                    if(!childrenMetadata.TryGetValue(metadata.ParentKpi, out children))
                    {
                        children = new List<KpiMetadata>();
                        childrenMetadata[metadata.ParentKpi] = children;
                    }

                    children.Add(metadata);
                }
            }
        }

        [System.Diagnostics.Conditional("CHECK_KPIS")]
        private void CheckKpiSorting(List<KpiMetadata> kpisMetadata, List<KpiMetadata> rootMetadata, Dictionary<string, List<KpiMetadata>> childrenMetadata)
        {
            CheckKpiNesting(kpisMetadata, rootMetadata, childrenMetadata);
            CheckKpiCommonFolders(rootMetadata, childrenMetadata);
        }

        [System.Diagnostics.Conditional("CHECK_KPIS")]
        private void CheckKpiNesting(List<KpiMetadata> kpisMetadata, List<KpiMetadata> rootMetadata, Dictionary<string, List<KpiMetadata>> childrenMetadata)
        {
            int errorCount = 0;

            foreach (var entry in kpisMetadata)
            {
                if (!rootMetadata.Contains(entry))
                {
                    List<KpiMetadata> list;
                    if (!childrenMetadata.TryGetValue(entry.ParentKpi, out list))
                    {
                        errorCount++;
                    }
                    else if (!list.Contains(entry))
                    {
                        errorCount++;
                    }
                }
            }
        }

        [System.Diagnostics.Conditional("CHECK_KPIS")]
        private void CheckKpiCommonFolders(List<KpiMetadata> parentMetadata, Dictionary<string, List<KpiMetadata>> childrenMetadata)
        {
            int errorsFound = 0;
            CheckKpiCommonFolders_Recurse(parentMetadata, childrenMetadata, ref errorsFound);

        }

        [System.Diagnostics.Conditional("CHECK_KPIS")]
        private void CheckKpiCommonFolders_Recurse(List<KpiMetadata> parentMetadata, Dictionary<string, List<KpiMetadata>> childrenMetadata, ref int errorsFound)
        {
            foreach (var parentMetadataEntry in parentMetadata)
            {
                List<KpiMetadata> children;
                if(!childrenMetadata.TryGetValue(parentMetadataEntry.Name, out children))
                {
                    continue;
                }

                foreach (var child in children)
                {
                    if (string.IsNullOrEmpty(child.DisplayFolder))
                    {
                        if (child.DisplayFolder != parentMetadataEntry.DisplayFolder)
                        {
                            errorsFound++;
                        }
                    }
                    else
                    {
                        if(parentMetadataEntry.DisplayFolder != null)
                        {
                            errorsFound++;
                        }
                    }
                }
            }
        }

        public override bool AllowDrag { get { return false; } }
    }
}
