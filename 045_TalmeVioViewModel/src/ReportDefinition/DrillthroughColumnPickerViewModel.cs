/*
 * Builds the choices for picking a drillthrough column: a dimension tree and a measure tree from
 * the OLAP connection, plus the member parts a column can show. The constructor checks once
 * whether the provider supports dimension columns. That check decides whether the dimension tree
 * stops at dimensions or shows levels. GetSelectedColumn later uses the same check, together with
 * the selected part, to turn a picked node into a matching column.
 */
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.View;
using TalmeVio.Data.ReportDefinition.Drillthrough;

namespace TalmeVio.ViewModel.ReportDefinition
{
    public class DrillthroughColumnPickerViewModel: ViewModelBase
    {
        #region Fields
        private Data.Connection _conn;
        private bool _canHaveDimensionColumns;
        private bool _canHaveLevelColumns;

        private MemberColumn.ColumnParts _selectedColumnPart;
        private int _selectedTabIndex;
        #endregion

        public override string HelpUrl
        {
            get { return "https://help.example/customize-drillthrough-462dac1a-1db9-49a7-9b38-daf74198357d"; }
        }
        /// <summary>
        /// Exactly one of the two column flags ends up true. If the provider reports support for
        /// the property checked below, whole-dimension columns are offered and the tree hides
        /// hierarchies and levels; otherwise levels are shown and level columns are offered.
        /// Members, named sets, slicers, KPIs and measure groups stay hidden in both cases.
        /// </summary>
        public DrillthroughColumnPickerViewModel(ApplicationContext ctx, Data.Connection conn)
            :base(ctx)
        {
            this._conn = conn;

            this._canHaveDimensionColumns = this._canHaveLevelColumns = false;

            CubeTree dims = new CubeTree(this.Workbook.LangID);
            dims.Options.HierarchiesShowMembers = false;
            dims.Options.HierarchiesShowNamedSets = false;
            dims.Options.HierarchiesShowSlicers = false;
            dims.Options.LevelsShowMembers = false;
            dims.Options.ShowKpis = false;
            dims.Options.ShowMeasureGroups = false;
            dims.Options.ShowNamedSetsInUnusedAxis = false;
            dims.Options.ShowSetsInFolders = false;

            if (this.DataEngine.GetProviderSupportsProp(this._conn, "DRILLTHROUGH_DIMENSION_COLUMN"))
            {
                this._canHaveDimensionColumns = true;
                dims.Options.DimensionsShowHierarchies = false;
                dims.Options.HierarchiesShowLevels = false;
            }
            else
            {
                this._canHaveLevelColumns = true;
                dims.Options.HierarchiesShowLevels = true;
            }

            dims.SetOlapContext(this.DataEngine, this._conn);
            dims.UpdateTreeView();


            // Both trees get their options before UpdateTreeView, after which their Nodes are read
            // to build the view models.
            MeasureGroupTree kpis = new MeasureGroupTree(this.Workbook.LangID);
            kpis.SetOlapContext(this.DataEngine, this._conn, false);
            kpis.Options.ShowMeasureGroups = true;
            kpis.Options.MeasureGroupsShowChildren = true;
            kpis.UpdateTreeView();
            // The measures hierarchy and its dimension are looked up only to remove them from the
            // dimension roots; measures are offered through the measure group tree instead.
            string measuresHier = this.DataEngine.GetCubeProp(this._conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            string measuresDim = this.DataEngine.GetHierProp(this._conn, measuresHier, "DIMENSION_UNIQUE_NAME");
            this.DimensionNodes = new ObservableCollectionEx<OlapNodeViewModel>(dims.Nodes
                                                                                .Where(n => n.UniqueName != measuresHier && n.UniqueName != measuresDim)
                                                                                .Select(n => new OlapNodeViewModel(this.Context, n)));
            this.MeasureNodes = new ObservableCollectionEx<OlapNodeViewModel>(kpis.Nodes.Select(n => new OlapNodeViewModel(this.Context, n)));



            this.ColumnParts = new List<MemberColumn.ColumnParts>(new[] 
            {
                MemberColumn.ColumnParts.Name,
                MemberColumn.ColumnParts.Name,
                MemberColumn.ColumnParts.Key,
            });

            // The picker starts with the first listed part selected.
            this.SelectedColumnPart = this.ColumnParts[0];
        }

        public ObservableCollectionEx<OlapNodeViewModel> MeasureNodes { get; private set; }
        public ObservableCollectionEx<OlapNodeViewModel> DimensionNodes { get; private set; }

        public List<MemberColumn.ColumnParts> ColumnParts { get; private set; }
        public MemberColumn.ColumnParts SelectedColumnPart
        {
            get { return this._selectedColumnPart; }
            set
            {
                if (value != this.SelectedColumnPart)
                {
                    this._selectedColumnPart = value;
                    this.OnPropertyChanged("SelectedColumnPart");
                }
            }
        }

        public int SelectedTabIndex
        {
            get { return this._selectedTabIndex; }
            set
            {
                if (value != this.SelectedTabIndex)
                {
                    this._selectedTabIndex = value;
                    this.OnPropertyChanged("SelectedTabIndex");
                }
            }
        }

        /// <summary>
        /// Returns null for a null node, for an unsupported node type, or for a dimension or level
        /// that the provider mode excludes. Measure columns carry no part, while dimension and
        /// level columns take SelectedColumnPart as it is at the time of the call.
        /// </summary>
        public ResultColumn GetSelectedColumn(OlapNodeViewModel nodevm)
        {
            if (nodevm == null)
            {
                return null;
            }

            switch (nodevm.Type)
            {
                case OlapObjectType.Dimension:
                    if (this._canHaveDimensionColumns)
                    {
                        return new DimensionColumn() { UniqueName = nodevm.UniqueName, Part = this.SelectedColumnPart };
                    }
                    break;
                case OlapObjectType.Level:
                    if (this._canHaveLevelColumns)
                    {
                        return new LevelColumn() { UniqueName = nodevm.UniqueName, Part = this.SelectedColumnPart };
                    }
                    break;
                case OlapObjectType.Measure:
                    return new MeasureColumn() { UniqueName = nodevm.UniqueName };
            }
            return null;
        }
    }
}
