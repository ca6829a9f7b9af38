/*
 * Builds the OLAP member tree used to pick members of one hierarchy, through an owned
 * HierarchyTree builder. SetOlapContext copies display options from Settings into the builder,
 * announces them, passes the connection and hierarchy to the builder and rebuilds the view. The
 * constructor calls Clear, which runs SetOlapContext with nulls, so the options are loaded even
 * before any connection exists. The properties forward to the builder or its options and rebuild
 * the tree only when a value actually changes. EnsureNodeVisible only raises an event for a view
 * to handle.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{
    public class HierarchyTreeViewModel : OlapTreeViewModel<HierarchyTree>
    {
        public HierarchyTreeViewModel()
        {
            // The builder is created with the configured language before Clear, because Clear
            // configures and rebuilds through it.
            TreeBuilder = new HierarchyTree(Context.Settings.LanguageID);
            Clear();
        }

        public void SetOlapContext(
            Connection connection,
            string hierarchyUniqueName,
            string[] visibleMeasureGroups = null,
            Workbook workbook = null,
            bool forReact = false)
        {

            // Each call copies the current Settings values over the builder options, so option
            // changes made directly on the builder are replaced here.
            TreeBuilder.Options.MaxChildNodes = Settings.MaxLevelMembers;
            TreeBuilder.Options.ShowMeasureGroups = Settings.ShowMeasureGroups;
            TreeBuilder.Options.MeasureSortOrder = Settings.SortMeasuresAlphabetically ? SortOrder.Alphabetical : SortOrder.CubeDefined;
            TreeBuilder.Options.SortOrder = Settings.SortDimensionsAlphabetically ? SortOrder.Alphabetical : SortOrder.CubeDefined;
            TreeBuilder.Options.HierarchiesShowNamedSets = Settings.ShowNamedSetsInHierarchyEditor;
            // Levels and members come from the same setting, one true and the other false, so a
            // hierarchy shows either its levels or its members at this point.
            TreeBuilder.Options.HierarchiesShowLevels = Settings.ShowLevelsInMemberTree;
            TreeBuilder.Options.HierarchiesShowMembers = !Settings.ShowLevelsInMemberTree;
            TreeBuilder.Options.MeasuresShowAggregateColumns = Settings.MeasuresShowAggregateColumns;

            // This flag can only be switched on here. Passing false leaves the option at whatever
            // value it already had.
            if (forReact)
            {
                TreeBuilder.Options.HierarchiesShowSlicers = true;
            }
            
            // Listeners are told about the new options before the builder gets its context and the
            // tree is rebuilt.
            OnOptionsUpdated(TreeBuilder.Options);

            TreeBuilder.SetOlapContext(DataEngine, connection, Settings, hierarchyUniqueName, visibleMeasureGroups, workbook);

            UpdateTreeView();
        }

        public override void Clear()
        {
            // Clearing means an OLAP context with no connection, hierarchy, measure groups or
            // workbook. It still reapplies Settings and rebuilds the tree, which then has no data.
            SetOlapContext(null, null, null, null);
        }

        public Connection Connection
        {
            get => TreeBuilder.Connection;
            set
            {
                // The tree is rebuilt only when the connection reference changes; setting the same
                // connection again does nothing.
                if (TreeBuilder.Connection != value)
                {
                    TreeBuilder.Connection = value;
                    OnPropertyChanged(nameof(Connection));
                    UpdateTreeView();
                }
            }
        }

        public string Hierarchy
        {
            get => TreeBuilder.Hierarchy;
            set
            {
                if (TreeBuilder.Hierarchy != value)
                {
                    TreeBuilder.Hierarchy = value;
                    OnPropertyChanged(nameof(Hierarchy));
                    UpdateTreeView();
                }
            }
        }

        public void SetVisibleMeasureGroups(string[] visibleMeasureGroups)
        {
            // The rebuild is skipped when the comparison helper reports the new groups equal to
            // the current ones.
            if (Collections.IList.Equals(TreeBuilder.Options.VisibleMeasureGroups, visibleMeasureGroups))
            {
                return;
            }

            TreeBuilder.Options.VisibleMeasureGroups = visibleMeasureGroups;
            UpdateTreeView();
        }

        /// <summary>
        /// A null option is shown as an empty read-only list, so callers never receive null.
        /// </summary>
        public IReadOnlyList<string> VisibleMeasureGroups => Array.AsReadOnly(TreeBuilder.Options.VisibleMeasureGroups ?? new string[] { });

        /// <summary>
        /// Hierarchies Show Levels
        /// </summary>
        public new bool HierarchiesShowLevels
        {
            get => Options.HierarchiesShowLevels;
            set
            {
                if (Options.HierarchiesShowLevels != value)
                {
                    Options.HierarchiesShowLevels = value;
                    UpdateTreeView();
                }
            }
        }

        /// <summary>
        /// Hierarchies Show Members
        /// </summary>
        public new bool HierarchiesShowMembers
        {
            get => Options.HierarchiesShowMembers;
            set
            {
                if (Options.HierarchiesShowMembers != value)
                {
                    Options.HierarchiesShowMembers = value;
                    UpdateTreeView();
                }
            }
        }

        /// <summary>
        /// Hierarchies Show Named Sets
        /// </summary>
        public new bool HierarchiesShowNamedSets
        {
            get => Options.HierarchiesShowNamedSets;
            set
            {
                if (Options.HierarchiesShowNamedSets != value)
                {
                    Options.HierarchiesShowNamedSets = value;
                    // The choice is also written to Settings, so the next SetOlapContext, which
                    // reads ShowNamedSetsInHierarchyEditor, keeps it instead of reverting.
                    Settings.ShowNamedSetsInHierarchyEditor = value; // This is a bit naughty, but better than a crap load of events.
                    UpdateTreeView();
                }
            }
        }

        /// <summary>
        /// Hierarchies Show Slicers
        /// </summary>
        public new bool HierarchiesShowSlicers
        {
            get => Options.HierarchiesShowSlicers;
            set
            {
                if (Options.HierarchiesShowSlicers != value)
                {
                    Options.HierarchiesShowSlicers = value;
                    UpdateTreeView();
                }
            }
        }

        /// <summary>
        /// Levels Show Members
        /// </summary>
        public new bool LevelsShowMembers
        {
            get => Options.LevelsShowMembers;
            set
            {
                if (Options.LevelsShowMembers != value)
                {
                    Options.LevelsShowMembers = value;
                    UpdateTreeView();
                }
            }
        }

        /// <summary>
        /// Show KPIs
        /// </summary>
        public new bool ShowKpis
        {
            get => Options.ShowKpis;
            set
            {
                if (Options.ShowKpis != value)
                {
                    Options.ShowKpis = value;
                    UpdateTreeView();
                }
            }
        }

        public void EnsureNodeVisible(OlapNodeViewModel node)
        {
            // When no handler is attached the request is silently dropped.
            OnEnsureNodeVisibleRequired(node);
        }

        public event EventHandler<OlapNodeViewModel> EnsureNodeVisibleRequired;

        private void OnEnsureNodeVisibleRequired(OlapNodeViewModel node)
        {
            EnsureNodeVisibleRequired?.Invoke(this, node);
        }
    }
}
