using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Properties;
using TalmeVio.View.Tabular;
using TalmeVio.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
    /// <summary>
    /// Presents a member picker interface to select tabular members.
    /// One pane contains a TabularMemberTreeView to show the member tree (or a search result list), and
    /// the other pane allows the user to build a list of selected members.
    /// </summary>
    public class TabularMemberTreeViewPicker : UserControl
    {
        private WorkbookSet _wbs;

        private TabularReport _rep;

        private HierarchyColumn _col;
        private ToolStrip toolStrip1;
        private ToolStripButton cleartoolStripButton;
        private ToolStripTextBoxWithReturnHandling searchtoolStripTextBox;
        private ToolStripButton toolStripButton1;
        private SplitContainer splitContainer1;
        private TabularMemberTreeViewWithRangePicker tabularMemberTreeViewWithRangePicker1;
        private TabularMemberSelections tabularMemberSelections1;
        private ToolStripButton levelButton;
        private TabularMemberBrowser tabularMemberBrowser1;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public TabularMemberTreeViewPicker()
        {
            InitializeComponent();

            tabularMemberTreeViewWithRangePicker1.Dock = DockStyle.Fill;
            tabularMemberBrowser1.Dock = DockStyle.Fill;

            tabularMemberTreeViewWithRangePicker1.Visible = true;
            tabularMemberBrowser1.Visible = false;

            MultiSelect = true;
            AllowDrag = true;

            tabularMemberTreeViewWithRangePicker1.AllowDrag = true;
            tabularMemberTreeViewWithRangePicker1.AllowDragMember = true;
            tabularMemberBrowser1.AllowDragMember = true;
            tabularMemberSelections1.AllowDrop = true;
            tabularMemberSelections1.AllowDropMember = true;

            tabularMemberSelections1.Changed += new EventHandler(tabularMemberSelections1_Changed);
            tabularMemberTreeViewWithRangePicker1.ItemDoubleClick += new EventHandler<TalmeVio.View.Tabular.ControlEventArgs>(tabularMemberTreeViewWithRangePicker1_ItemDoubleClick);
            tabularMemberTreeViewWithRangePicker1.RangeSelected += new EventHandler(tabularMemberTreeViewWithRangePicker1_RangeSelected);
            tabularMemberTreeViewWithRangePicker1.SlicerSelected += new EventHandler(tabularMemberTreeViewWithRangePicker1_SlicerSelected);

            tabularMemberBrowser1.ItemDoubleClick += new EventHandler<TalmeVio.View.Tabular.ControlEventArgs>(tabularMemberBrowser1_ItemDoubleClick);
        }

        /// <summary>
        /// Flag to define if the treeview should show by level
        /// </summary>
        [DefaultValue(false)]
        internal bool ShowByLevel
        {
            get { return tabularMemberTreeViewWithRangePicker1.ShowByLevel; }
            set { tabularMemberTreeViewWithRangePicker1.ShowByLevel = value; }
        }

        /// <summary>
        /// Flag to define if we should allow multiple selections in the tree view
        /// </summary>
        [DefaultValue(false)]
        internal bool MultiSelect
        {
            get { return tabularMemberTreeViewWithRangePicker1.MultiSelect; }
            set { tabularMemberTreeViewWithRangePicker1.MultiSelect = value; }
        }

        /// <summary>
        /// Flag to allow dragging in the tree view
        /// </summary>
        [DefaultValue(false)]
        internal bool AllowDrag
        {
            get { return tabularMemberTreeViewWithRangePicker1.AllowDrag; }
            set { tabularMemberTreeViewWithRangePicker1.AllowDrag = value; }
        }

        /// <summary>
        /// This initializes the picker
        /// </summary>
        /// <param name="wbs">The workbook set.</param>
        /// <param name="wb">Handle to the workbook containing the active worksheet.</param>
        /// <param name="rep">Handle to the tabular report whose connection is used.</param>
        public void Init(WorkbookSet wbs, Workbook wb, TabularReport rep)
        {
            _wbs = wbs;
            _rep = rep;
            UpdateMenus();

            // The user setting drives both the button state and the tree. Setting Checked raises
            // CheckedChanged, which writes the same value back to the settings.
            levelButton.Checked = tabularMemberTreeViewWithRangePicker1.ShowByLevel = _wbs.UserSettings.ShowLevelsInMemberTree;

            // The conn property reads _rep.Connection, so _rep must already be assigned before
            // these Init calls.
            tabularMemberTreeViewWithRangePicker1.Init(wbs, wb, conn);
            tabularMemberBrowser1.Init(wbs, conn);
            tabularMemberSelections1.Init(wbs, wb, conn);
        }

        /// <summary>
        /// If the list updates, then the <see cref="Changed"/> event is fired.
        /// </summary>
        /// <param name="sender">Unused</param>
        /// <param name="e">Unused</param>
        private void tabularMemberSelections1_Changed(object sender, EventArgs e)
        {
            OnChanged();
        }

        /// <summary>
        /// Gets the tabular report connection object.
        /// </summary>
        /// <value>The tabular report connection object.</value>
        private Connection conn
        {
            get { return _rep.Connection; }
        }

        /// <summary>
        /// Gets the data engine object.
        /// </summary>
        /// <value>The data engine object.</value>
        private DataEngine de
        {
            get { return _wbs.DataEngine; }
        }

        /// <summary>
        /// Sets the column.
        /// </summary>
        /// <param name="col">The column.</param>
        public void SetColumn(HierarchyColumn col)
        {
            // Rebuild tree if needed
            if (col == _col)
                return;

            _col = col;

            UpdateMenus();

            tabularMemberTreeViewWithRangePicker1.SetHierarchy(_col.TableName, _col.HierarchyName);
            tabularMemberBrowser1.SetHierarchy(_col.TableName, _col.HierarchyName);

            tabularMemberSelections1.SetColumn(_col);
        }

        /// <summary>
        /// Occurs when the list of members that's been picked changes.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Fires the <see cref="Changed"/> event.
        /// </summary>
        private void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clears the picker, deselecting all items.
        /// </summary>
        public void Clear()
        {
            // Nulling _col disables the toolbar through UpdateMenus. This keeps the clear, sort
            // and search handlers, which all dereference _col, from running.
            _col = null;
            UpdateMenus();
            tabularMemberTreeViewWithRangePicker1.Clear();
            tabularMemberSelections1.Clear();
        }

        /// <summary>
        /// Handles the ItemDoubleClick event of the tabularMemberTreeViewWithRangePicker1 control.
        /// </summary>
        /// <param name="sender">Ignored.</param>
        /// <param name="e">The <see cref="TalmeVio.View.Tabular.ControlEventArgs" /> instance containing the event data, including the member that was double-clicked.</param>
        private void tabularMemberTreeViewWithRangePicker1_ItemDoubleClick(object sender, TalmeVio.View.Tabular.ControlEventArgs e)
        {
            if (e.Control is IMember)
            {
                tabularMemberSelections1.AddItem((IMember)e.Control);
            }
        }

        /// <summary>
        /// Handles the ItemDoubleClick event of the tabularMemberBrowser1 control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TalmeVio.View.Tabular.ControlEventArgs"/> instance containing the event data.</param>
        private void tabularMemberBrowser1_ItemDoubleClick(object sender, TalmeVio.View.Tabular.ControlEventArgs e)
        {
            if (e.Control is IMember)
            {
                tabularMemberSelections1.AddItem((IMember)e.Control);
            }
        }

        /// <summary>
        /// Handles the RangeSelected event of the tabularMemberTreeViewWithRangePicker1 control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void tabularMemberTreeViewWithRangePicker1_RangeSelected(object sender, EventArgs e)
        {
            Range rng = ((TabularMemberTreeViewWithRangePicker)sender).SelectionRange;
            if (rng != null)
            {
                tabularMemberSelections1.AddItem(rng);
            }
        }

        /// <summary>
        /// Handles the SlicerSelected event of the tabularMemberTreeViewWithRangePicker1 control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void tabularMemberTreeViewWithRangePicker1_SlicerSelected(object sender, EventArgs e)
        {
            DimensionSlicer slicer = ((TabularMemberTreeViewWithRangePicker)sender).SelectedDimensionSlicer;
            if (slicer != null)
            {
                tabularMemberSelections1.AddItem(slicer);
            }
        }

        /// <summary>
        /// Handles the Click event of the cleartoolStripButton control.
        /// This clears all the selection criteria, so that everything is allowed through.
        /// </summary>
        /// <param name="sender">Ignored.</param>
        /// <param name="e">Ignored.</param>
        private void cleartoolStripButton_Click(object sender, EventArgs e)
        {
            // Removes every criterion from the column itself, not only from the list pane. Changed
            // is raised before the selection pane is refreshed to show the emptied column.
            if (_col != null)
            {
                _col.Clear();
                UpdateMenus();
                OnChanged();
                tabularMemberSelections1.RefreshSelections();
            }
        }

        /// <summary>
        /// Handles the Click event of the ascendingToolStripMenuItem control.
        /// </summary>
        /// <param name="sender">Ignored.</param>
        /// <param name="e">Ignored.</param>
        private void ascendingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CheckAndUpdateSort(MemberSortOrders.Ascending);
            UpdateMenus();
        }

        /// <summary>
        /// Handles the Click event of the descendingToolStripMenuItem control.
        /// </summary>
        /// <param name="sender">Ignored.</param>
        /// <param name="e">Ignored.</param>
        private void descendingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CheckAndUpdateSort(MemberSortOrders.Descending);
            UpdateMenus();
        }

        /// <summary>
        /// Handles the Click event of the selectionOrderToolStripMenuItem control.
        /// </summary>
        /// <param name="sender">Ignored.</param>
        /// <param name="e">Ignored.</param>
        private void selectionOrderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CheckAndUpdateSort(MemberSortOrders.Selected);
            UpdateMenus();
        }

        /// <summary>
        /// Updates the sort if needed, firing off the <see cref="Changed"/> event.
        /// </summary>
        /// <param name="sort">The sort.</param>
        private void CheckAndUpdateSort(MemberSortOrders sort)
        {
            // Changed is raised only when the order actually differs, so re-picking the current
            // sort causes no update. This relies on _col being non-null, which holds only because
            // the toolbar is disabled otherwise.
            if (_col.SortOrder != sort)
            {
                _col.SortOrder = sort;
                OnChanged();
            }
        }

        /// <summary>
        /// Sets up the enabled state of the toolbar.
        /// </summary>
        private void UpdateMenus()
        {
            toolStrip1.Enabled = (_col != null);
        }

        private void searchtoolStripTextBox_TextChanged(object sender, EventArgs e)
        {
            // Only emptying the box switches back to the tree and empties the result list. Typing
            // by itself never searches; a search runs only on Return or the search button.
            if (string.IsNullOrEmpty(searchtoolStripTextBox.Text))
            {
                tabularMemberTreeViewWithRangePicker1.Visible = true;
                tabularMemberBrowser1.Visible = false;
                tabularMemberBrowser1.SetMemberList(Enumerable.Empty<object>());
            }
        }

        /// <summary>
        /// Handles the Click event of the toolStripButton1 control.
        /// This will do a search against the database and show members in a simple list.
        /// </summary>
        /// <param name="sender">Ignored.</param>
        /// <param name="e">Ignored.</param>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            SearchMembers();
        }

        private void searchtoolStripTextBox_ReturnPressed(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            SearchMembers();
        }

        /// <summary>
        /// Executes the search
        /// </summary>
        private void SearchMembers()
        {
            try
            {
                string filter;
                SearchStringTypes stringType;

                // A null filter means the text gave no usable criterion. In that case the tree is
                // shown again instead of running a query.
                WildcardHelper.GetSearchCriteria(searchtoolStripTextBox.Text, out filter, out stringType);

                if (filter != null)
                {
                    // A Match criterion is widened to StartsWith before querying.
                    if (stringType == SearchStringTypes.Exact)
                        stringType = SearchStringTypes.StartsWith;

                    // The number of results is capped by the ColumnMemberRetrieveCount user
                    // setting.
                    IEnumerable<KeyValuePair<string, IEnumerable<object>>> values = _wbs.DataEngine.SearchHierarchyMembers(_rep.Connection, _col.TableName, _col.HierarchyName, filter, stringType, true, _wbs.UserSettings.ColumnMemberRetrieveCount);

                    // The panes are swapped only after the query and list update succeed. If
                    // either throws, the pane that was visible stays visible and the error is
                    // shown.
                    tabularMemberBrowser1.SetMemberList(values);
                    tabularMemberTreeViewWithRangePicker1.Visible = false;
                    tabularMemberBrowser1.Visible = true;
                }
                else
                {
                    tabularMemberTreeViewWithRangePicker1.Visible = true;
                    tabularMemberBrowser1.Visible = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        private void levelButton_CheckedChanged(object sender, EventArgs e)
        {
            // Saved to the user settings so that the next Init restores the same level mode.
            bool check = (levelButton.CheckState == CheckState.Checked);
            tabularMemberTreeViewWithRangePicker1.ShowByLevel = check;
            _wbs.UserSettings.ShowLevelsInMemberTree = check;
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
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
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.cleartoolStripButton = new System.Windows.Forms.ToolStripButton();
            this.searchtoolStripTextBox = new TalmeVio.Excel.UserInterface.Controls.ToolStripTextBoxWithReturnHandling();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            this.levelButton = new System.Windows.Forms.ToolStripButton();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.tabularMemberTreeViewWithRangePicker1 = new TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMemberTreeViewWithRangePicker();
            this.tabularMemberSelections1 = new TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMemberSelections();
            this.tabularMemberBrowser1 = new TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMemberBrowser();
            this.toolStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cleartoolStripButton,
            this.levelButton,
            this.searchtoolStripTextBox,
            this.toolStripButton1});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(492, 25);
            this.toolStrip1.TabIndex = 2;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // cleartoolStripButton
            // 
            this.cleartoolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cleartoolStripButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.document_plain_new1;
            this.cleartoolStripButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.cleartoolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cleartoolStripButton.Name = "cleartoolStripButton";
            this.cleartoolStripButton.Size = new System.Drawing.Size(23, 22);
            this.cleartoolStripButton.Text = "tabularClearButton";
            this.cleartoolStripButton.Click += new System.EventHandler(this.cleartoolStripButton_Click);
            // 
            // searchtoolStripTextBox
            // 
            this.searchtoolStripTextBox.AcceptsReturn = true;
            this.searchtoolStripTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.searchtoolStripTextBox.Name = "searchtoolStripTextBox";
            this.searchtoolStripTextBox.Size = new System.Drawing.Size(100, 25);
            this.searchtoolStripTextBox.ReturnPressed += new System.ComponentModel.CancelEventHandler(this.searchtoolStripTextBox_ReturnPressed);
            this.searchtoolStripTextBox.TextChanged += new System.EventHandler(this.searchtoolStripTextBox_TextChanged);
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton1.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.find;
            this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton1.Text = "tabularSearchButton";
            this.toolStripButton1.Click += new System.EventHandler(this.toolStripButton1_Click);
            // 
            // levelButton
            // 
            this.levelButton.CheckOnClick = true;
            this.levelButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.levelButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.tree;
            this.levelButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.levelButton.Name = "levelButton";
            this.levelButton.Size = new System.Drawing.Size(23, 22);
            this.levelButton.Text = "dimShowLevels";
            this.levelButton.CheckedChanged += new System.EventHandler(this.levelButton_CheckedChanged);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer1.Location = new System.Drawing.Point(0, 28);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.tabularMemberBrowser1);
            this.splitContainer1.Panel1.Controls.Add(this.tabularMemberTreeViewWithRangePicker1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.tabularMemberSelections1);
            this.splitContainer1.Size = new System.Drawing.Size(492, 288);
            this.splitContainer1.SplitterDistance = 242;
            this.splitContainer1.TabIndex = 3;
            // 
            // tabularMemberTreeViewWithRangePicker1
            // 
            this.tabularMemberTreeViewWithRangePicker1.Location = new System.Drawing.Point(16, 13);
            this.tabularMemberTreeViewWithRangePicker1.Name = "tabularMemberTreeViewWithRangePicker1";
            this.tabularMemberTreeViewWithRangePicker1.Size = new System.Drawing.Size(214, 136);
            this.tabularMemberTreeViewWithRangePicker1.TabIndex = 0;
            // 
            // tabularMemberSelections1
            // 
            this.tabularMemberSelections1.AllowDrop = true;
            this.tabularMemberSelections1.AutoScroll = true;
            this.tabularMemberSelections1.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tabularMemberSelections1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tabularMemberSelections1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabularMemberSelections1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.tabularMemberSelections1.Location = new System.Drawing.Point(0, 0);
            this.tabularMemberSelections1.Name = "tabularMemberSelections1";
            this.tabularMemberSelections1.Size = new System.Drawing.Size(246, 288);
            this.tabularMemberSelections1.TabIndex = 0;
            this.tabularMemberSelections1.WrapContents = false;
            // 
            // tabularMemberBrowser1
            // 
            this.tabularMemberBrowser1.Location = new System.Drawing.Point(29, 169);
            this.tabularMemberBrowser1.Name = "tabularMemberBrowser1";
            this.tabularMemberBrowser1.Size = new System.Drawing.Size(190, 87);
            this.tabularMemberBrowser1.TabIndex = 1;
            // 
            // TabularMemberTreeViewPicker
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.toolStrip1);
            this.Name = "TabularMemberTreeViewPicker";
            this.Size = new System.Drawing.Size(492, 316);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
