/*
 * Shows the contents of one OLAP hierarchy as a tree, with a HierarchyTree builder producing the
 * nodes. SetOlapContext copies user settings into the builder's options, raises the
 * options-updated notification, hands the connection context to the builder and rebuilds the tree.
 * The display properties below change one option each and rebuild only when the value actually
 * changes. Named sets are the exception: the visible setting combines a local flag with the user
 * settings, so it is recomputed whenever either one changes.
 */
using System.ComponentModel;
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Logging;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface
{
    public class HierarchyTreeView : OlapTreeView
    {
        /// <summary>
        /// Holds the settings from the most recent SetOlapContext call and becomes null after
        /// Clear; UpdateHierarchiesShowNamedSets reads it.
        /// </summary>
        private UserSettings _settings;
        /// <summary>
        /// Local switch that is combined with _settings to produce
        /// Options.HierarchiesShowNamedSets, so it is kept apart from Options.
        /// </summary>
        private bool _hierarchiesShowNamedSets = true;
        private bool _hierarchiesShowSlicers = false;

        public HierarchyTreeView() 
            : base()
        {
            // The builder is created once, with the current UI language ID, and is reused for
            // every later context.
            TreeBuilder = new HierarchyTree(TextResources.LangID);
        }

        /// <summary>
        /// Hides the base TreeBuilder with a typed view; the getter yields null if the base builder
        /// is not a HierarchyTree.
        /// </summary>
        internal new HierarchyTree TreeBuilder
        {
            get => base.TreeBuilder as HierarchyTree;
            set => base.TreeBuilder = value;
        }

        public void SetOlapContext(DataEngine dataEngine, Connection connection, string hierarchyUniqueName, UserSettings settings)
        {
            SetOlapContext(dataEngine, connection, hierarchyUniqueName, null, settings);
        }
        
        public void SetOlapContext(DataEngine dataEngine, Connection connection, string hierarchyUniqueName, string[] visibleMeasureGroups, UserSettings settings)
        {
            SetOlapContext(dataEngine, connection, hierarchyUniqueName, visibleMeasureGroups, settings, null);
        }
        
        /// <summary>
        /// Main overload that the other two delegate to, passing null for the missing arguments.
        /// </summary>
        public void SetOlapContext(DataEngine dataEngine, Connection connection, string hierarchyUniqueName, string[] visibleMeasureGroups, UserSettings settings, Workbook workbook)
        {
            // Clear the selected node if available as we are not using this item anymore and it just confuses people with two items selected
            _treeview.ClearSelection();

            _settings = settings;
            // With null settings, as from Clear, the builder options keep their previous values
            // and only the context is replaced.
            if (_settings != null)
            {
                TreeBuilder.Options.MaxChildNodes = _settings.MaxLevelMembers;

                TreeBuilder.Options.ShowMeasureGroups = _settings.ShowMeasureGroups;
                // For example, SortMeasuresAlphabetically true gives Alphabetical, and false keeps
                // the order defined by the cube.
                TreeBuilder.Options.MeasureSortOrder = _settings.SortMeasuresAlphabetically ? TalmeVio.View.SortOrder.Alphabetical : TalmeVio.View.SortOrder.CubeDefined;
                TreeBuilder.Options.SortOrder = _settings.SortDimensionsAlphabetically ? TalmeVio.View.SortOrder.Alphabetical :  TalmeVio.View.SortOrder.CubeDefined;
                TreeBuilder.Options.MeasuresShowAggregateColumns = _settings.MeasuresShowAggregateColumns;

                // Listeners are told about the new options before the builder rebuilds with them.
                OnOptionsUpdated(TreeBuilder.Options);

                // Must run after _settings is assigned, because the named-set option is derived
                // from it.
                UpdateHierarchiesShowNamedSets();
            }

            // The builder gets the settings even when they are null, together with the optional
            // measure-group filter and workbook.
            TreeBuilder.SetOlapContext(dataEngine, connection, _settings, hierarchyUniqueName, visibleMeasureGroups, workbook);
            UpdateTreeView();
        }

        public override void Clear()
        {
            // Passing all nulls empties the context and also resets _settings to null.
            SetOlapContext(null, null, null, null, null, null);
        }


        public void SetVisibleMeasureGroups(string[] visibleMeasureGroups)
        {
            TreeBuilder.SetVisibleMeasureGroups(visibleMeasureGroups);
            UpdateTreeView();
        }

        [DefaultValue(false)]
        public bool HierarchiesShowLevels
        {
            get => Options.HierarchiesShowLevels;
            set
            {
                // The equality check avoids rebuilding the tree when a value is set to what it
                // already holds.
                if (Options.HierarchiesShowLevels != value)
                {
                    Options.HierarchiesShowLevels = value;
                    UpdateTreeView();
                }
            }
        }

        [DefaultValue(true)]
        public bool HierarchiesShowMembers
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

        [DefaultValue(true)]
        public bool HierarchiesShowNamedSets
        {
            get => _hierarchiesShowNamedSets;
            set
            {
                if (_hierarchiesShowNamedSets != value)
                {
                    _hierarchiesShowNamedSets = value;
                    UpdateHierarchiesShowNamedSets();
                    UpdateTreeView();
                }
            }
        }

        /// <summary>
        /// When the local flag is on and settings exist, the user setting decides; otherwise the
        /// flag decides. For example, flag true and ShowNamedSetsInHierarchyEditor false gives
        /// false, and flag false gives false whatever the settings say.
        /// </summary>
        private void UpdateHierarchiesShowNamedSets()
        {
            if (_hierarchiesShowNamedSets && _settings != null)
            {
                Options.HierarchiesShowNamedSets = _settings.ShowNamedSetsInHierarchyEditor;
            }
            else
            {
                Options.HierarchiesShowNamedSets = _hierarchiesShowNamedSets;
            }
        }

        [DefaultValue(false)]
        public bool HierarchiesShowSlicers
        {
            get => _hierarchiesShowSlicers;
            set
            {
                if (_hierarchiesShowSlicers != value)
                {
                    _hierarchiesShowSlicers = value;
                    UpdateHierarchiesShowSlicers();
                    UpdateTreeView();
                }
            }
        }

        /// <summary>
        /// Unlike named sets, slicer visibility is copied straight from the local flag and is not
        /// combined with the settings.
        /// </summary>
        private void UpdateHierarchiesShowSlicers()
        {
            Options.HierarchiesShowSlicers = _hierarchiesShowSlicers;
        }

        [DefaultValue(true)]
        public bool LevelsShowMembers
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

        [DefaultValue(true)]
        public bool ShowKpis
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
    }
}
