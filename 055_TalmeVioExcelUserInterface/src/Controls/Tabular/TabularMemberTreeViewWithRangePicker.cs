/*
 * Combines a member tree, an Excel range picker and a slicer combo box into one control. It
 * forwards drag permissions and display options to the tree, and re-raises the children's events
 * with itself as sender. Init must run before the hierarchy methods: it stores the workbook set
 * and connection, initialises each child, then calls Clear so the slicer and range controls start
 * disabled. Setting a hierarchy fills the tree, loads that hierarchy's slicers, and enables the
 * range picker.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.Tabular;
using Range = TalmeVio.Excel.Model.Range;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using ControlEventArgs = TalmeVio.View.Tabular.ControlEventArgs;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
    public partial class TabularMemberTreeViewWithRangePicker : UserControl, ITabularDragSource
    {
        #region Construction

        public TabularMemberTreeViewWithRangePicker()
        {
            InitializeComponent();

            // These subscriptions are made once, in the constructor, so forwarding works before
            // Init is called.
            tree.ItemDoubleClick += tree_ItemDoubleClick;
            excelRangePicker1.RangeSelected += excelRangePicker1_RangeSelected;
        }

        private WorkbookSet _wbs;
        private Connection _conn;
        /// <summary>
        /// Reads through the workbook set, so it throws NullReferenceException if Init has not run.
        /// </summary>
        private DataEngine de { get { return _wbs.DataEngine; } }
        public void Init( WorkbookSet wbs, Workbook wb, Connection conn )
        {
            _wbs = wbs;
            _conn = conn;
            tree.Init( wbs, wb, conn );
            excelRangePicker1.InitExcelRangePicker( wbs, true );
            cboSlicers.Workbook = wb;

            // Clearing here means a repeated Init also starts from an empty tree with the slicer
            // and range controls disabled.
            Clear();
        }

        [DefaultValue( false )]
        internal bool ShowByLevel
        {
            get { return tree.ShowByLevel; }
            set { tree.ShowByLevel = value; }
        }

        [DefaultValue( false )]
        internal bool MultiSelect
        {
            get { return tree.MultiSelect; }
            set { tree.MultiSelect = value; }
        }

        [DefaultValue( false )]
        internal bool AllowDrag
        {
            get { return tree.AllowDrag; }
            set { tree.AllowDrag = value; }
        }

        /// <summary>
        /// This overload takes a ready hierarchy object. The public overload below builds that
        /// object from table and hierarchy names, using the engine and connection stored by Init.
        /// </summary>
        internal void SetHierarchy( IHierarchy hierarchy )
        {
            tree.SetHierarchy( hierarchy );
            SetupSlicers( hierarchy );
            excelRangePicker1.Enabled = true;
        }

        public void SetHierarchy( string table, string hierarchy )
        {
            tree.SetHierarchy( table, hierarchy );
            SetupSlicers( UIInterfaceHelper.CreateHierarchyItem( de, _conn, table, hierarchy ) );
            excelRangePicker1.Enabled = true;
        }

        void SetupSlicers( IHierarchy hierarchy )
        {
            cboSlicers.Hierarchy = hierarchy;
            // The combo box and the pick button are enabled together, from the combo's item count,
            // so a hierarchy with zero slicers leaves both disabled.
            cboSlicers.Enabled = btnSlicerPick.Enabled = cboSlicers.Items.Count > 0;
        }

        public void Clear()
        {
            tree.Clear();
            // The chained assignment disables all three controls at once, and only SetHierarchy
            // enables them again.
            cboSlicers.Enabled = btnSlicerPick.Enabled = excelRangePicker1.Enabled = false;
        }

        #endregion //Construction

        #region Properties & Events

        /// <summary>
        /// Passes through whatever the range picker currently holds.
        /// </summary>
        public Range SelectionRange
        {
            get
            {
                return excelRangePicker1.ExcelSelectionRange;
            }
        }

        public DimensionSlicer SelectedDimensionSlicer
        {
            get
            {
                return cboSlicers.SelectedDimensionSlicer;
            }
        }

        /// <summary>
        /// These events carry this control as sender rather than the child that raised them, so
        /// handlers never see the inner tree, picker or button.
        /// </summary>
        internal event EventHandler<ControlEventArgs> ItemDoubleClick;

        internal event EventHandler RangeSelected;

        internal event EventHandler SlicerSelected;

        private void tree_ItemDoubleClick( object sender, ControlEventArgs e )
        {
            if ( ItemDoubleClick != null )
            {
                ItemDoubleClick( this, e );
            }
        }

        private void excelRangePicker1_RangeSelected( object sender, EventArgs e )
        {
            if ( RangeSelected != null )
            {
                RangeSelected( this, e );
            }
        }

        /// <summary>
        /// Clicking the button only raises SlicerSelected. Handlers read the chosen slicer from
        /// SelectedDimensionSlicer.
        /// </summary>
        private void btnSlicerPick_Click( object sender, EventArgs e )
        {
            if ( SlicerSelected != null )
            {
                SlicerSelected( this, e );
            }
        }

        #endregion //Properties & Events

        #region ITabularDragSource Members

        /// <summary>
        /// Each drag flag is stored on the tree, not here. DefaultValue false affects only designer
        /// serialization and does not set the initial value.
        /// </summary>
        [DefaultValue( false )]
        public bool AllowDragTable
        {
            get { return tree.AllowDragTable; }
            set { tree.AllowDragTable = value; }
        }

        [DefaultValue( false )]
        public bool AllowDragTableColumn
        {
            get { return tree.AllowDragTableColumn; }
            set { tree.AllowDragTableColumn = value; }
        }

        [DefaultValue( false )]
        public bool AllowDragMeasureGroup
        {
            get { return tree.AllowDragMeasureGroup; }
            set { tree.AllowDragMeasureGroup = value; }
        }

        [DefaultValue( false )]
        public bool AllowDragMeasure
        {
            get { return tree.AllowDragMeasure; }
            set { tree.AllowDragMeasure = value; }
        }

        [DefaultValue( false )]
        public bool AllowDragColumnAggregation
        {
            get { return tree.AllowDragColumnAggregation; }
            set { tree.AllowDragColumnAggregation = value; }
        }

        [DefaultValue( false )]
        public bool AllowDragMetric
        {
            get { return tree.AllowDragMetric; }
            set { tree.AllowDragMetric = value; }
        }

        [DefaultValue( false )]
        public bool AllowDragMember
        {
            get { return tree.AllowDragMember; }
            set { tree.AllowDragMember = value; }
        }

        [DefaultValue( false )]
        public bool AllowDragHierarchy
        {
            get { return tree.AllowDragHierarchy; }
            set { tree.AllowDragHierarchy = value; }
        }

        [DefaultValue( false )]
        public bool AllowDragLevel
        {
            get { return tree.AllowDragLevel; }
            set { tree.AllowDragLevel = value; }
        }

        [DefaultValue( false )]
        public bool AllowDragKpi
        {
            get { return tree.AllowDragKpi; }
            set { tree.AllowDragKpi = value; }
        }

        [DefaultValue( false )]
        public bool AllowDragKpiPart
        {
            get { return tree.AllowDragKpiPart; }
            set { tree.AllowDragKpiPart = value; }
        }
        #endregion
    }
}
