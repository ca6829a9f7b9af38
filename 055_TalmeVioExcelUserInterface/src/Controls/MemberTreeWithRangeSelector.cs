/*
 * A Windows Forms control that shows an OLAP member tree above a bottom area holding an Excel
 * range picker and a dimension slicer combo box. InitMemberList binds the tree, picker and combo
 * to a workbook, connection and dimension, then enables the control. Clear drops those references
 * and disables it again. Choosing a range, or pressing the slicer button, raises CustomSelection
 * with a MemberEventArgs that wraps the chosen selection item. The splitter is pinned so the
 * bottom area fits the visible rows, and it is recomputed on resize and whenever those rows are
 * shown or hidden.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public class MemberTreeWithRangeSelector : BaseUserControl
	{
		private TalmeVio.Data.Connection _connection;
		private TalmeVio.Data.ReportDefinition.Dimension _dimension;
		private TalmeVio.Excel.Model.WorkbookSet _workbookSet;
		private TalmeVio.Excel.Model.Workbook _workbook;
		private bool m_blnHideSlicerSelector;

		private System.Windows.Forms.ContextMenuStrip _contextMenu;
		private HierarchyTreeView _membersTree;
		private ExcelRangePicker _excelRangePicker;
		private System.Windows.Forms.ToolStripMenuItem _addSiblingMenu;
		private System.Windows.Forms.ToolStripMenuItem _addChildMenu;
		private DimensionSlicerComboBox cboDimSlicers;
		private Label lblSlicer;
		private Button btnDimSlicerPick;

		private System.ComponentModel.IContainer components = null;
		private SplitContainer _splitContainer;
        private Panel panelSlicer;
        private Panel panelRange;

        /// <summary>
        /// Height reserved for the bottom panel: the range row alone when the slicer row is hidden,
        /// otherwise both rows, plus 10. With the designer heights of 25 and 23, this gives 35 with
        /// the slicer hidden or 58 with it shown.
        /// </summary>
        private int BottomPanelHeight
        {
            get
            {
                int ret = HideSlicerSelector ? panelRange.Height : panelRange.Height + panelSlicer.Height;

                return ret + 10;
            }
        }
        public bool HideSlicerSelector
        {
            get
            {
                return m_blnHideSlicerSelector;
            }
            set
            {
                m_blnHideSlicerSelector = value;

                 // The chained assignment sets the slicer panel and its three children from one
                 // bool, so all four are visible only when value is false.
                 panelSlicer.Visible = lblSlicer.Visible = btnDimSlicerPick.Visible = cboDimSlicers.Visible 
                    = value == false;

                // The bottom height has just changed, so the splitter must move to match it.
                UpdateSplitterSize();
            }

        }

        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public TalmeVio.Model.DimensionSlicer ExcludedSlicer
        {
            get
            {
                return cboDimSlicers.ExcludedSlicer;
            }
            set
            {
                cboDimSlicers.ExcludedSlicer = value;
            }
        }

        public bool HideCustomMemberSelectionPickers
        {
            get
            {
                return _splitContainer.Panel2Collapsed;
            }
            set
            {
                // Collapsing Panel2 hides the range and slicer rows together, and the tree then
                // loses its border. UpdateSplitterSize does nothing while Panel2 is collapsed.
                _splitContainer.Panel2Collapsed = value;
                _membersTree.BorderStyle
                    = value ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.Fixed3D;

                UpdateSplitterSize();
            }
        }

		public MemberTreeWithRangeSelector()
		{
			// This call is required by the Windows.Forms Designer.

			InitializeComponent();

			// The designer sets MultiSelect to false, so it is switched on here, after
			// InitializeComponent.
			_membersTree.MultiSelect = true;

			// At very high DPI the picker is made taller, and the slicer row copies the range
			// panel's height so the two rows match.
			if (TalmeVio.Excel.Model.WorkbookSet.VeryHighDpi)
			{
				_excelRangePicker.Height = 26;
				panelSlicer.Height = panelRange.Height;
			}
		}

		[System.ComponentModel.DefaultValue(true)]
		public bool ShowKpis
		{
			get { return MemberTreeView.ShowKpis; }
			set { MemberTreeView.ShowKpis = value; }
		}

		public bool ShowLevels
		{
			get { return MemberTreeView.HierarchiesShowLevels; }
			set
			{
				// Both flags are set inside the suspension scope, and this setter keeps them
				// opposite: showing levels hides members.
				using (MemberTreeView.SuspendUpdateTreeView())
				{
					MemberTreeView.HierarchiesShowLevels = value;
					MemberTreeView.HierarchiesShowMembers = !value;
				}
			}
		}

		public bool ShowSlicers
		{
			get { return MemberTreeView.HierarchiesShowSlicers; }
			set { MemberTreeView.HierarchiesShowSlicers = value; }
		}

		public HierarchyTreeView MemberTreeView
		{
			get { return _membersTree; }
		}

		public override void UpdateMenus()
		{
			BaseUserControl.UpdateMenu(_contextMenu);
		}

		public void InitMemberList(
			TalmeVio.Excel.Model.WorkbookSet oWorkbookSet, TalmeVio.Excel.Model.Workbook oWorkbook,
			TalmeVio.Data.Connection oConn, TalmeVio.Data.ReportDefinition.Dimension oDimension, string[] visibleMeasureGroups)
		{
			// If any of the four context objects is null, the control is cleared and left disabled
			// instead of being half bound.
			if (oWorkbookSet == null || oWorkbook == null || oConn == null || oDimension == null)
			{
				Clear();
				return;
			}

			_connection = oConn;
			_dimension = oDimension;
			_workbookSet = oWorkbookSet;
			_workbook = oWorkbook;

			_excelRangePicker.DialogTitle = _dimension.Caption;

			MemberTreeView.SetOlapContext(
				_workbookSet.DataEngine, _connection, _dimension.UniqueName,
				visibleMeasureGroups, _workbookSet.UserSettings, _workbook);

			// The first call initialises the picker. Later calls only empty its text, so a range
			// chosen for an earlier dimension is not kept.
			if (_excelRangePicker.Initialised == false)
				_excelRangePicker.InitExcelRangePicker(_workbookSet, true);

			//if this control created before InitMemberList, just clear text
			else _excelRangePicker.SetSelection("");

			cboDimSlicers.Workbook = _workbook;
			cboDimSlicers.Dimension = oDimension.UniqueName;

			// The designer starts the control disabled, and it is enabled only once a full context
			// is stored.
			this.Enabled = true;
		}

		public void Clear()
		{
			_connection = null;
			_dimension = null;
			_workbookSet = null;
			_workbook = null;

			MemberTreeView.Clear();
			_excelRangePicker.DialogTitle = null;
			_excelRangePicker.Clear();

			this.Enabled = false;
		}

		private void _membersTree_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
		{
		}

		private void _addSiblingMenu_Click(object sender, EventArgs e)
		{
			// The new member goes at the selected node's level. For a top-level node that is the
			// tree's root collection. A selected node must exist.
			if (_membersTree.SelectedNode.Parent == null)
				AddTreeMember(_membersTree.Nodes);
			else
				AddTreeMember(_membersTree.SelectedNode.Parent.Nodes);
		}

		private void _addChildMenu_Click(object sender, EventArgs e)
		{
			OlapTreeNode oNode = _membersTree.SelectedNode;

			// The node is expanded first so the new child can be made visible and put into edit
			// mode.
			oNode.Expand();
			AddTreeMember(oNode.Nodes);
		}

		/// <summary>
		/// Builds a "New Member" custom node from the bound data engine and connection, so
		/// InitMemberList must have run first. It adds the node, scrolls to it and starts label
		/// editing.
		/// </summary>
		private void AddTreeMember(OlapTreeNodeCollection oTreeNodes)
		{
			OlapTreeNode oNewNode = new OlapTreeNode(
				new CustomMemberNode(
					_workbookSet.DataEngine, _connection, _membersTree.Options,
					"New Member"));

			oTreeNodes.Add(oNewNode);
			oNewNode.Tag = null;

			oNewNode.EnsureVisible();
			oNewNode.BeginEdit();
		}

		public void ClearSelection()
		{
			_membersTree.ClearSelection();
		}

		public void CheckTypedAddress()
		{
			_excelRangePicker.CheckTypedAddress(_excelRangePicker.TypedText);
		}

		private void _excelRangePicker_RangeSelected(object sender, EventArgs e)
		{
			// A range-selected event with no range raises nothing.
			if (_excelRangePicker.SelectionRange != null)
				OnCustomSelection(new MemberEventArgs(new RangeSelectionItem(_excelRangePicker.SelectionRange)));
		}

		public event EventHandler<MemberEventArgs> CustomSelection;
		protected void OnCustomSelection(MemberEventArgs e)
		{
			// The handler is copied to a local before the null check, so an unsubscribe between
			// the check and the call cannot leave a null delegate.
			EventHandler<MemberEventArgs> Handler = CustomSelection;
			if (Handler != null)
				Handler(this, e);
		}

		private void _membersTree_DoubleClick(object sender, EventArgs e)
		{
			// Double-clicks on the inner tree are re-raised as this control's own DoubleClick.
			OnDoubleClick(EventArgs.Empty);
		}

        private void _splitContainer_Resize(object sender, EventArgs e)
        {
            UpdateSplitterSize();
        }

        private void UpdateSplitterSize()
        {
            // Returns until the split container, picker and combo exist, because the property
            // setters and resize can run before that.
            if(_splitContainer == null || _excelRangePicker == null || cboDimSlicers == null)
                return;

            if (!_splitContainer.Panel2Collapsed)
            {
                // For example, a 271-high container with the slicer row shown gives 271 - 58 =
                // 213. When the result is 1 or less, the control is smaller than the bottom area
                // and the splitter is left where it is.
                int distance = _splitContainer.Height - BottomPanelHeight;
                if (distance > 1)
                {
                    _splitContainer.SplitterDistance = _splitContainer.Height - BottomPanelHeight;
                }
            }
        }

        private void btnDimSlicerPick_Click(object sender, EventArgs e)
        {
            // The two checks are independent, so each non-null combo selection raises its own
            // CustomSelection. The active-cell item reads _dimension, which InitMemberList sets.
            if (cboDimSlicers.Enabled && cboDimSlicers.SelectedDimensionSlicer != null)
            {
                OnCustomSelection(new MemberEventArgs(new DimensionSlicerSelectionItem(_workbook, cboDimSlicers.SelectedDimensionSlicer)));
            }
            if (cboDimSlicers.Enabled && cboDimSlicers.SelectedActiveCell != null)
            {
                OnCustomSelection(new MemberEventArgs(new ActiveCellSelectionItem(_workbook, cboDimSlicers.SelectedActiveCell, _dimension.UniqueName)));
            }
        }

        public void SetVisibleMeasureGroups(string[] visibleMeasureGroups)
        {
            _membersTree.SetVisibleMeasureGroups(visibleMeasureGroups);
        }

        /// <summary>
        /// Subscriptions are stored on the inner tree rather than on this control.
        /// </summary>
        public event EventHandler<OlapTreeView.NodeChildrenEventArgs> BeforeNodeChildrenLoaded
        {
            add
            {
                _membersTree.BeforeNodeChildrenLoaded += value;
            }
            remove
            {
                _membersTree.BeforeNodeChildrenLoaded -= value;
            }
        }

		#region Component Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.Label _excelRangeLabel = new System.Windows.Forms.Label();
            this._splitContainer = new System.Windows.Forms.SplitContainer();
            this._membersTree = new TalmeVio.Excel.UserInterface.HierarchyTreeView();
            this.panelSlicer = new System.Windows.Forms.Panel();
            this.lblSlicer = new System.Windows.Forms.Label();
            this.btnDimSlicerPick = new System.Windows.Forms.Button();
            this.cboDimSlicers = new TalmeVio.Excel.UserInterface.Controls.DimensionSlicerComboBox();
            this.panelRange = new System.Windows.Forms.Panel();
            this._excelRangePicker = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
            this._contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this._addSiblingMenu = new System.Windows.Forms.ToolStripMenuItem();
            this._addChildMenu = new System.Windows.Forms.ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)(this._splitContainer)).BeginInit();
            this._splitContainer.Panel1.SuspendLayout();
            this._splitContainer.Panel2.SuspendLayout();
            this._splitContainer.SuspendLayout();
            this.panelSlicer.SuspendLayout();
            this.panelRange.SuspendLayout();
            this._contextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // _excelRangeLabel
            // 
            _excelRangeLabel.AutoSize = true;
            _excelRangeLabel.Dock = System.Windows.Forms.DockStyle.Left;
            _excelRangeLabel.Location = new System.Drawing.Point(0, 0);
            _excelRangeLabel.MinimumSize = new System.Drawing.Size(42, 23);
            _excelRangeLabel.Name = "_excelRangeLabel";
            _excelRangeLabel.Size = new System.Drawing.Size(42, 23);
            _excelRangeLabel.TabIndex = 3;
            _excelRangeLabel.Text = "Range:";
            _excelRangeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _splitContainer
            // 
            this._splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this._splitContainer.IsSplitterFixed = true;
            this._splitContainer.Location = new System.Drawing.Point(0, 0);
            this._splitContainer.Name = "_splitContainer";
            this._splitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // _splitContainer.Panel1
            // 
            this._splitContainer.Panel1.Controls.Add(this._membersTree);
            // 
            // _splitContainer.Panel2
            // 
            this._splitContainer.Panel2.Controls.Add(this.panelSlicer);
            this._splitContainer.Panel2.Controls.Add(this.panelRange);
            this._splitContainer.Size = new System.Drawing.Size(294, 271);
            this._splitContainer.SplitterDistance = 201;
            this._splitContainer.TabIndex = 4;
            this._splitContainer.Resize += new System.EventHandler(this._splitContainer_Resize);
            // 
            // _membersTree
            // 
            this._membersTree.AllowDrag = true;
            this._membersTree.AllowDrop = true;
            this._membersTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this._membersTree.Location = new System.Drawing.Point(0, 0);
            this._membersTree.MultiSelect = false;
            this._membersTree.Name = "_membersTree";
            this._membersTree.ShowToolTips = false;
            this._membersTree.Size = new System.Drawing.Size(294, 201);
            this._membersTree.StateImageList = null;
            this._membersTree.TabIndex = 1;
            this._membersTree.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this._membersTree_NodeMouseClick);
            this._membersTree.DoubleClick += new System.EventHandler(this._membersTree_DoubleClick);
            // 
            // panelSlicer
            // 
            this.panelSlicer.Controls.Add(this.cboDimSlicers);
            this.panelSlicer.Controls.Add(this.lblSlicer);
            this.panelSlicer.Controls.Add(this.btnDimSlicerPick);
            this.panelSlicer.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelSlicer.Location = new System.Drawing.Point(0, 25);
            this.panelSlicer.Name = "panelSlicer";
            this.panelSlicer.Size = new System.Drawing.Size(294, 23);
            this.panelSlicer.TabIndex = 8;
            // 
            // lblSlicer
            // 
            this.lblSlicer.AutoSize = true;
            this.lblSlicer.Dock = System.Windows.Forms.DockStyle.Left;
            this.lblSlicer.Location = new System.Drawing.Point(0, 0);
            this.lblSlicer.MinimumSize = new System.Drawing.Size(42, 23);
            this.lblSlicer.Name = "lblSlicer";
            this.lblSlicer.Size = new System.Drawing.Size(42, 23);
            this.lblSlicer.TabIndex = 4;
            this.lblSlicer.Text = "Slicer:";
            this.lblSlicer.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnDimSlicerPick
            // 
            this.btnDimSlicerPick.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnDimSlicerPick.Location = new System.Drawing.Point(273, 0);
            this.btnDimSlicerPick.MaximumSize = new System.Drawing.Size(21, 21);
            this.btnDimSlicerPick.Name = "btnDimSlicerPick";
            this.btnDimSlicerPick.Size = new System.Drawing.Size(21, 21);
            this.btnDimSlicerPick.TabIndex = 6;
            this.btnDimSlicerPick.Text = ">";
            this.btnDimSlicerPick.UseVisualStyleBackColor = true;
            this.btnDimSlicerPick.Click += new System.EventHandler(this.btnDimSlicerPick_Click);
            // 
            // cboDimSlicers
            // 
            this.cboDimSlicers.AllowActiveCellItems = true;
            this.cboDimSlicers.Dock = System.Windows.Forms.DockStyle.Top;
            this.cboDimSlicers.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cboDimSlicers.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboDimSlicers.DropDownWidth = 250;
            this.cboDimSlicers.FormattingEnabled = true;
            this.cboDimSlicers.Location = new System.Drawing.Point(42, 0);
            this.cboDimSlicers.Name = "cboDimSlicers";
            this.cboDimSlicers.Size = new System.Drawing.Size(231, 21);
            this.cboDimSlicers.TabIndex = 5;
            // 
            // panelRange
            // 
            this.panelRange.AutoSize = true;
            this.panelRange.Controls.Add(this._excelRangePicker);
            this.panelRange.Controls.Add(_excelRangeLabel);
            this.panelRange.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelRange.Location = new System.Drawing.Point(0, 0);
            this.panelRange.Name = "panelRange";
            this.panelRange.Padding = new System.Windows.Forms.Padding(0, 0, 0, 3);
            this.panelRange.Size = new System.Drawing.Size(294, 25);
            this.panelRange.TabIndex = 7;
            // 
            // _excelRangePicker
            // 
            this._excelRangePicker.AllowResizeableControlSelection = false;
            this._excelRangePicker.AutoValidateRange = false;
            this._excelRangePicker.DialogPrompt = null;
            this._excelRangePicker.DialogTitle = null;
            this._excelRangePicker.Dock = System.Windows.Forms.DockStyle.Top;
            this._excelRangePicker.Enabled = false;
            this._excelRangePicker.Location = new System.Drawing.Point(42, 0);
            this._excelRangePicker.Margin = new System.Windows.Forms.Padding(4);
            this._excelRangePicker.Name = "_excelRangePicker";
            this._excelRangePicker.ShowTextbox = true;
            this._excelRangePicker.Size = new System.Drawing.Size(252, 22);
            this._excelRangePicker.TabIndex = 2;
            this._excelRangePicker.RangeSelected += new System.EventHandler(this._excelRangePicker_RangeSelected);
            // 
            // _contextMenu
            // 
            this._contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._addSiblingMenu,
            this._addChildMenu});
            this._contextMenu.Name = "_contextMenu";
            this._contextMenu.Size = new System.Drawing.Size(167, 48);
            // 
            // _addSiblingMenu
            // 
            this._addSiblingMenu.Name = "_addSiblingMenu";
            this._addSiblingMenu.Size = new System.Drawing.Size(166, 22);
            this._addSiblingMenu.Text = "_addSiblingMenu";
            this._addSiblingMenu.Click += new System.EventHandler(this._addSiblingMenu_Click);
            // 
            // _addChildMenu
            // 
            this._addChildMenu.Name = "_addChildMenu";
            this._addChildMenu.Size = new System.Drawing.Size(166, 22);
            this._addChildMenu.Text = "_addChildMenu";
            this._addChildMenu.Click += new System.EventHandler(this._addChildMenu_Click);
            // 
            // MemberTreeWithRangeSelector
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this._splitContainer);
            this.Enabled = false;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "MemberTreeWithRangeSelector";
            this.Size = new System.Drawing.Size(294, 271);
            this._splitContainer.Panel1.ResumeLayout(false);
            this._splitContainer.Panel2.ResumeLayout(false);
            this._splitContainer.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._splitContainer)).EndInit();
            this._splitContainer.ResumeLayout(false);
            this.panelSlicer.ResumeLayout(false);
            this.panelRange.ResumeLayout(false);
            this._contextMenu.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion
	}

	/// <summary>
	/// Carries one SelectionItem, such as a range, slicer or active-cell item, which is set only
	/// through the constructor.
	/// </summary>
	public class MemberEventArgs : EventArgs
	{
		public SelectionItem Item { get; private set; }

		public MemberEventArgs(SelectionItem oItem)
			: base()
		{
			this.Item = oItem;
		}
	}

}
