/*
 * Lets the user lay out a tabular OLAP table by moving cube hierarchies between an unused list,
 * the row axis and a filter (relational) axis of the table's report. The designer either builds a
 * new report from the connection's dimensions or edits an existing table. In both cases it
 * snapshots the table's XML before any change, so Cancel or a user close can restore it. Each
 * container event moves hierarchies on the report, then PopulateControls rebuilds every container
 * from the report axes. The _inUpdate flag keeps handlers from reacting to events raised by that
 * rebuild. OK requires at least one row hierarchy, gives empty row hierarchies their deepest
 * level, refreshes custom selection links and sets the dialog result.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using TalmeVio;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public partial class TabularOlapReportDesigner : BaseForm
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// True while controls are being rebuilt or hierarchies moved, so the swap and display-mode
        /// handlers ignore events raised by that work.
        /// </summary>
        private bool _inUpdate = false;

        /// <summary>
        /// Table XML captured once at construction; CancelChanges writes it back to undo every edit
        /// made in the dialog.
        /// </summary>
        private string _savedXml;
        private WorkbookSet _workbookSet;
        private Workbook _workbook;
        private Connection _connection;

        protected override string HelpUrl
        {
            get { return "https://help.vendor.example/tabular-designer"; }
        }

        public Table Table { get; private set; }

        /// <summary>
        /// New-table path: with no table passed in, Initialise builds one through CreateNewTable.
        /// </summary>
        public TabularOlapReportDesigner(WorkbookSet workbookSet, Workbook workbook, Connection connection)
        {
            Initialise(workbookSet, workbook, connection, null);
        }

        /// <summary>
        /// Edit path: the connection is taken from the table's own report, so tableToEdit and its
        /// Report must be non-null.
        /// </summary>
        public TabularOlapReportDesigner(WorkbookSet workbookSet, Workbook workbook, Table tableToEdit)
        {
            Initialise(workbookSet, workbook, tableToEdit.Report.Connection, tableToEdit);
        }

        private void Initialise(WorkbookSet workbookSet, Workbook workbook, Connection connection, Table table)
        {
            // Must run before the combo box items are added, because cboDisplayMode is created
            // here.
            InitializeComponent();

            cboDisplayMode.Items.Add(DropDownWrapperItemHelper.Create(TableOlap.DisplayModes.Compact, TextResources.GetString("Compact")));
            cboDisplayMode.Items.Add(DropDownWrapperItemHelper.Create(TableOlap.DisplayModes.MembersInOneColumnWithSubtotalsAbove, TextResources.GetString("chkSubtotalMode")));
            cboDisplayMode.Items.Add(DropDownWrapperItemHelper.Create(TableOlap.DisplayModes.Unconverted, TextResources.GetString("Unconverted")));
            
            UpdateForm(this);

            // Assigned before CreateNewTable runs, since it reads _workbookSet and _connection.
            _workbookSet = workbookSet;
            _workbook = workbook;
            _connection = connection;

            Table = table ?? CreateNewTable();

            // Display mode only exists on TableOlap, so the combo is hidden for other table types
            // and PopulateControls skips selecting a value.
            cboDisplayMode.Visible = Table is TableOlap;
            // Snapshot is taken before PopulateControls moves the measures hierarchy to the Values
            // axis, so restoring it undoes that move as well.
            _savedXml = Table.Xml;
            PopulateControls();
        }

        private TableOlap CreateNewTable()
        {
            // Builds a report with a non-empty row axis, then empties the relational axis.
            // Hierarchies found there are moved to Unused first, with dimensions ordered by
            // DIMENSION_CAPTION and hierarchies by HIERARCHY_CAPTION within each dimension.
            var report = _workbookSet.DataEngine.BuildReport(_connection, false);

            report.Axes[Axes.Rows].NonEmpty = true;

            var colAxis = report.Axes[Axes.Relational].Dimensions;

            foreach (var dim in _workbookSet.DataEngine.GetDimensions(_connection).OrderBy(d => d["DIMENSION_CAPTION"]))
            {
                foreach (var hier in _workbookSet.DataEngine.GetDimHiers(_connection, dim["DIMENSION_UNIQUE_NAME"]).OrderBy(h => h["HIERARCHY_CAPTION"]))
                {
                    var dimNew = colAxis.Find(x => x.UniqueName == hier["HIERARCHY_UNIQUE_NAME"]);

                    if (dimNew != null)
                    {
                        dimNew.Move(Axes.Unused);
                    }
                }
            }

            //Move the rest
            while (colAxis.Any())
            {
                // Moves whatever the caption loop did not match; the loop ends only once Move has
                // taken every remaining dimension off colAxis.
                colAxis.First().Move(Axes.Unused);
            }

            var table = new TableOlap
            {
                Query = report
            };

            return table;

        }

        private void PopulateControls()
        {
            // Reset in finally so an exception while populating cannot leave later events
            // suppressed.
            _inUpdate = true;
            try
            {
                var tableOlap = Table as TableOlap;

                if (tableOlap != null)
                {
                    DropDownWrapperItemHelper.SetSelectedItem(cboDisplayMode, tableOlap.DisplayMode);
                }

                // The measures hierarchy is found through a cube property and put on the Values
                // axis on every populate, so it shows only in _measuresControl.
                var measuresHier = Table.Report.FindDimension(_workbookSet.DataEngine.GetCubeProp(_connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"));
                measuresHier.Move(Axes.Values);
                _measuresControl.InitDimension(_workbookSet, _workbook, _connection, measuresHier, Table.Report, Table, false, true, true);

                // Each container is handed a list copied from its axis, so it reflects the report
                // as of this call.
                _unusedHierarchies.SetContext(_workbookSet, _workbook, _connection, Table.Report, Table, Table.Report.Axes[Axes.Unused].Dimensions.ToList());
                _selectedHierarchies.SetContext(_workbookSet, _workbook, _connection, Table.Report, Table, Table.Report.Axes[Axes.Rows].Dimensions.ToList());
                _whereHierarchies.SetContext(_workbookSet, _workbook, _connection, Table.Report, Table, Table.Report.Axes[Axes.Relational].Dimensions.ToList());

            }
            finally
            {
                _inUpdate = false;
            }
        }

        private void _hierarchiesControl_HierarchiesChanged(object sender, EventArgs e)
        {
            _inUpdate = true;
            try
            {
                // The sender identifies the container; any container other than the selected or
                // where one maps to the Unused axis.
                var PopulateControl = (DimensionControlFlowContainer)sender;

                Axes axis = Axes.Unused;
                if (PopulateControl == _selectedHierarchies)
                {
                    axis = Axes.Rows;
                }
                else if (PopulateControl == _whereHierarchies)
                {
                    axis = Axes.Relational;
                }
                // Every hierarchy the container now holds is moved to that container's axis; a
                // null list moves nothing.
                var hier = PopulateControl.Hierarchies == null ? null : PopulateControl.Hierarchies.ToArray();
                if (hier != null)
                foreach (var dim in hier)
                {
                    dim.Move(axis);
                    
                }
            }
            finally
            {
                _inUpdate = false;
            }
            // Called after the flag is cleared, because PopulateControls sets and clears it
            // itself; this rebuilds all three containers from the new axes.
            PopulateControls();

        }
        
                
        private void _hierarchiesControl_HierarchyRequired(object sender, DimensionControlFlowContainer.HierarchyRequiredEventArgs e)
        {
            // Resolves the unique name a container asks for to the dimension object in this
            // table's report.
            e.HierarchyObject = Table.Report.FindDimension(e.HierarchyUniqueName);
        }

        private void _hierarchiesControl_HierarchySelectionsChanged(object sender, EventArgs e)
        {
        }

        private void _hierarchiesControl_HierarchySwapRequired(object sender, DimensionControlFlowContainer.HierarchySwapEventArgs e)
        {
            // Ignores swaps raised while controls are being rebuilt.
            if (_inUpdate)
            {
                return;
            }

            _inUpdate = true;
            try
            {
                // Both axes are read before either Move, because after the first move WhichAxis
                // would report the new axis for both. For example, old on Rows and new on Unused
                // gives old to Unused and new to Rows.
                var newAxis = Table.Report.WhichAxis(e.NewHierarchy.UniqueName);
                var oldAxis = Table.Report.WhichAxis(e.OldHierarchy.UniqueName);

                e.OldHierarchy.Move(newAxis);
                e.NewHierarchy.Move(oldAxis);
            }
            finally
            {
                _inUpdate = false;
            }
            PopulateControls();
        }

        private void cboDisplayMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            var tableOlap = Table as TableOlap;

            if (_inUpdate || tableOlap == null)
            {
                return;
            }

            // Writes the choice straight to the table; the _inUpdate guard stops SetSelectedItem
            // in PopulateControls from writing back.
            tableOlap.DisplayMode = DropDownWrapperItemHelper.GetSelectedValue<TableOlap.DisplayModes>(cboDisplayMode);
        }

        private void _okButton_Click(object sender, EventArgs e)
        {
            //We need a hierarchy on the row axis, or it won`t work
            if (!Table.Report.Axes[Axes.Rows].Dimensions.Any())
            {
                // Returns without setting DialogResult, so the dialog stays open for the user to
                // add a row hierarchy.
                MessageBox.Show(TextResources.GetString("trepNoRowHierarchiesError"));
                return;
            }

            //Hierarchies on the row axis without member selections get their lowest level selected
            foreach (var dim in Table.Report.Axes[Axes.Rows].Dimensions)
            {
                if (!dim.MemberSelections.Any())
                {
                    var levels = _workbookSet.DataEngine.GetHierLevels(_connection, dim.UniqueName);
                    // Levels are sorted numerically by LEVEL_NUMBER and the last one is taken, so
                    // levels numbered 0, 1 and 2 give level 2. Numeric sorting puts 10 after 9.
                    var level = levels.OrderBy(lvl => Convert.ToInt32(lvl["LEVEL_NUMBER"])).Last();
                    var bottomLevel = _workbookSet.DataEngine.InitLevel(_connection, level["LEVEL_UNIQUE_NAME"]);

                    dim.MemberSelections.Add(new MemberSelection(bottomLevel));
                }

            }
            
            if (Table != null)
            {
                var controller = new ReportLinkController(_workbook);

                controller.UpdateCustomSelectionLinks(Table);
            }
            
            // Setting DialogResult closes the modal dialog and keeps the edited table.
            DialogResult = DialogResult.OK;
        }

        /// <summary>Puts the table back as it was when the designer opened.</summary>
        private void CancelChanges()
        {
            // Restores only when there is both a table and a saved snapshot; the XML is assigned
            // inside an UnknownElementReader scope built on the workbook's ReadCustomXml.
            if (Table != null && _savedXml != null)
            {
                using (new UnknownElementReader(_workbook.ReadCustomXml))
                {
                    Table.Xml = _savedXml;
                }
            }
        }

        private void _cancelButton_Click(object sender, EventArgs e)
        {
            // The button also has DialogResult.Cancel set in InitializeComponent, so the form
            // closes after the restore.
            CancelChanges();
        }

        private void TabularOlapReportDesigner_FormClosed(object sender, FormClosedEventArgs e)
        {
            // On a UserClosing close the saved XML is restored, as on Cancel.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                CancelChanges();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Designer layout: _wherePanel starts hidden, so the filter container is populated by
        /// PopulateControls but not shown.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._unusedHierarchies = new TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer();
            this._selectedHierarchies = new TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer();
            this._measuresControl = new TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowItem();
            this._cancelButton = new System.Windows.Forms.Button();
            this._okButton = new System.Windows.Forms.Button();
            this._unusedPanel = new System.Windows.Forms.Panel();
            this.roundedPanel1 = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
            this._selectedPanel = new System.Windows.Forms.Panel();
            this.roundedPanel2 = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
            this._wherePanel = new System.Windows.Forms.Panel();
            this._whereHierarchies = new TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer();
            this._whereLabel = new System.Windows.Forms.Label();
            this.cboDisplayMode = new System.Windows.Forms.ComboBox();
            this._unusedPanel.SuspendLayout();
            this.roundedPanel1.SuspendLayout();
            this._selectedPanel.SuspendLayout();
            this.roundedPanel2.SuspendLayout();
            this._wherePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 558);
            // 
            // _unusedHierarchies
            // 
            this._unusedHierarchies.AllowDrop = true;
            this._unusedHierarchies.AllowKpiCharts = true;
            this._unusedHierarchies.AllowMemberSelector = false;
            this._unusedHierarchies.AllowMicroCharts = true;
            this._unusedHierarchies.AutoScroll = true;
            this._unusedHierarchies.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this._unusedHierarchies.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._unusedHierarchies.Dock = System.Windows.Forms.DockStyle.Fill;
            this._unusedHierarchies.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this._unusedHierarchies.HideSlicerSelection = false;
            this._unusedHierarchies.HideTabs = false;
            this._unusedHierarchies.Location = new System.Drawing.Point(3, 23);
            this._unusedHierarchies.Name = "_unusedHierarchies";
            this._unusedHierarchies.ShowAdvancedTab = false;
            this._unusedHierarchies.ShowAttributesOnly = true; //Unused ones always show only show attributes
            this._unusedHierarchies.ShowDisplayTab = true;
            this._unusedHierarchies.Size = new System.Drawing.Size(194, 514);
            this._unusedHierarchies.TabIndex = 1;
            this._unusedHierarchies.UseSimpleMemberSelector = true;
            this._unusedHierarchies.WrapContents = false;
            this._unusedHierarchies.HierarchyRequired += new System.EventHandler<TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer.HierarchyRequiredEventArgs>(this._hierarchiesControl_HierarchyRequired);
            this._unusedHierarchies.HierarchiesChanged += new System.EventHandler(this._hierarchiesControl_HierarchiesChanged);
            this._unusedHierarchies.HierarchySelectionsChanged += new System.EventHandler(this._hierarchiesControl_HierarchySelectionsChanged);
            this._unusedHierarchies.HierarchySwapRequired += new System.EventHandler<TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer.HierarchySwapEventArgs>(this._hierarchiesControl_HierarchySwapRequired);
            // 
            // _selectedHierarchies
            // 
            this._selectedHierarchies.AllowDrop = true;
            this._selectedHierarchies.AllowKpiCharts = true;
            this._selectedHierarchies.AllowMicroCharts = true;
            this._selectedHierarchies.AutoScroll = true;
            this._selectedHierarchies.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this._selectedHierarchies.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._selectedHierarchies.Dock = System.Windows.Forms.DockStyle.Fill;
            this._selectedHierarchies.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this._selectedHierarchies.HideSlicerSelection = false;
            this._selectedHierarchies.HideTabs = false;
            this._selectedHierarchies.Location = new System.Drawing.Point(3, 23);
            this._selectedHierarchies.Name = "_selectedHierarchies";
            this._selectedHierarchies.ShowAdvancedTab = false;
            this._selectedHierarchies.ShowDisplayTab = true;
            this._selectedHierarchies.Size = new System.Drawing.Size(555, 471);
            this._selectedHierarchies.TabIndex = 1;
            this._selectedHierarchies.UseSimpleMemberSelector = true;
            this._selectedHierarchies.WrapContents = false;
            this._selectedHierarchies.HierarchyRequired += new System.EventHandler<TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer.HierarchyRequiredEventArgs>(this._hierarchiesControl_HierarchyRequired);
            this._selectedHierarchies.HierarchiesChanged += new System.EventHandler(this._hierarchiesControl_HierarchiesChanged);
            this._selectedHierarchies.HierarchySelectionsChanged += new System.EventHandler(this._hierarchiesControl_HierarchySelectionsChanged);
            this._selectedHierarchies.HierarchySwapRequired += new System.EventHandler<TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer.HierarchySwapEventArgs>(this._hierarchiesControl_HierarchySwapRequired);
            // 
            // _measuresControl
            // 
            this._measuresControl.AllowKpiCharts = true;
            this._measuresControl.AllowMicroCharts = true;
            this._measuresControl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._measuresControl.BackColor = System.Drawing.SystemColors.ButtonFace;
            this._measuresControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._measuresControl.Cursor = System.Windows.Forms.Cursors.Hand;
            this._measuresControl.GroupPropertiesByName = false;
            this._measuresControl.HideSlicerSelection = false;
            this._measuresControl.HideTabs = false;
            this._measuresControl.Location = new System.Drawing.Point(526, 27);
            this._measuresControl.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this._measuresControl.Name = "_measuresControl";
            this._measuresControl.ShowAdvancedTab = false;
            this._measuresControl.ShowDisplayTab = true;
            this._measuresControl.Size = new System.Drawing.Size(253, 25);
            this._measuresControl.TabIndex = 0;
            // 
            // _cancelButton
            // 
            this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Location = new System.Drawing.Point(704, 558);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(75, 23);
            this._cancelButton.TabIndex = 6;
            this._cancelButton.Text = "Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            this._cancelButton.Click += new System.EventHandler(this._cancelButton_Click);
            // 
            // _okButton
            // 
            this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._okButton.Location = new System.Drawing.Point(623, 558);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(75, 23);
            this._okButton.TabIndex = 5;
            this._okButton.Text = "OK";
            this._okButton.UseVisualStyleBackColor = true;
            this._okButton.Click += new System.EventHandler(this._okButton_Click);
            // 
            // _unusedPanel
            // 
            this._unusedPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._unusedPanel.Controls.Add(this.roundedPanel1);
            this._unusedPanel.Location = new System.Drawing.Point(12, 12);
            this._unusedPanel.Name = "_unusedPanel";
            this._unusedPanel.Size = new System.Drawing.Size(200, 540);
            this._unusedPanel.TabIndex = 0;
            // 
            // roundedPanel1
            // 
            this.roundedPanel1.BorderColor = System.Drawing.Color.SlateGray;
            this.roundedPanel1.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.roundedPanel1.Controls.Add(this._unusedHierarchies);
            this.roundedPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.roundedPanel1.DrawBorder = true;
            this.roundedPanel1.Location = new System.Drawing.Point(0, 0);
            this.roundedPanel1.Name = "roundedPanel1";
            this.roundedPanel1.Padding = new System.Windows.Forms.Padding(3);
            this.roundedPanel1.Size = new System.Drawing.Size(200, 540);
            this.roundedPanel1.TabIndex = 2;
            this.roundedPanel1.Title = "trepAvailableColumns";
            this.roundedPanel1.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(92)))), ((int)(((byte)(156)))), ((int)(((byte)(204)))));
            this.roundedPanel1.TitleFont = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.roundedPanel1.TitleForeColor = System.Drawing.Color.White;
            this.roundedPanel1.TitleIndented = false;
            this.roundedPanel1.TitleVisible = true;
            // 
            // _selectedPanel
            // 
            this._selectedPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._selectedPanel.Controls.Add(this.roundedPanel2);
            this._selectedPanel.Location = new System.Drawing.Point(218, 55);
            this._selectedPanel.Name = "_selectedPanel";
            this._selectedPanel.Size = new System.Drawing.Size(561, 497);
            this._selectedPanel.TabIndex = 1;
            // 
            // roundedPanel2
            // 
            this.roundedPanel2.BorderColor = System.Drawing.Color.SlateGray;
            this.roundedPanel2.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.roundedPanel2.Controls.Add(this._selectedHierarchies);
            this.roundedPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.roundedPanel2.DrawBorder = true;
            this.roundedPanel2.Location = new System.Drawing.Point(0, 0);
            this.roundedPanel2.Name = "roundedPanel2";
            this.roundedPanel2.Padding = new System.Windows.Forms.Padding(3);
            this.roundedPanel2.Size = new System.Drawing.Size(561, 497);
            this.roundedPanel2.TabIndex = 2;
            this.roundedPanel2.Title = "trepSelectedColumns";
            this.roundedPanel2.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(92)))), ((int)(((byte)(156)))), ((int)(((byte)(204)))));
            this.roundedPanel2.TitleFont = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.roundedPanel2.TitleForeColor = System.Drawing.Color.White;
            this.roundedPanel2.TitleIndented = false;
            this.roundedPanel2.TitleVisible = true;
            // 
            // _wherePanel
            // 
            this._wherePanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._wherePanel.Controls.Add(this._whereHierarchies);
            this._wherePanel.Controls.Add(this._whereLabel);
            this._wherePanel.Location = new System.Drawing.Point(218, 12);
            this._wherePanel.Name = "_wherePanel";
            this._wherePanel.Size = new System.Drawing.Size(302, 124);
            this._wherePanel.TabIndex = 2;
            this._wherePanel.Visible = false;
            //
            // _whereHierarchies
            // 
            this._whereHierarchies.AllowDrop = true;
            this._whereHierarchies.AllowKpiCharts = true;
            this._whereHierarchies.AllowMicroCharts = true;
            this._whereHierarchies.AutoScroll = true;
            this._whereHierarchies.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this._whereHierarchies.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._whereHierarchies.Dock = System.Windows.Forms.DockStyle.Fill;
            this._whereHierarchies.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this._whereHierarchies.HideSlicerSelection = false;
            this._whereHierarchies.HideTabs = false;
            this._whereHierarchies.Location = new System.Drawing.Point(0, 15);
            this._whereHierarchies.Name = "_whereHierarchies";
            this._whereHierarchies.ShowAdvancedTab = false;
            this._whereHierarchies.ShowDisplayTab = true;
            this._whereHierarchies.Size = new System.Drawing.Size(302, 109);
            this._whereHierarchies.TabIndex = 1;
            this._whereHierarchies.UseSimpleMemberSelector = true;
            this._whereHierarchies.WrapContents = false;
            this._whereHierarchies.HierarchyRequired += new System.EventHandler<TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer.HierarchyRequiredEventArgs>(this._hierarchiesControl_HierarchyRequired);
            this._whereHierarchies.HierarchiesChanged += new System.EventHandler(this._hierarchiesControl_HierarchiesChanged);
            this._whereHierarchies.HierarchySelectionsChanged += new System.EventHandler(this._hierarchiesControl_HierarchySelectionsChanged);
            this._whereHierarchies.HierarchySwapRequired += new System.EventHandler<TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer.HierarchySwapEventArgs>(this._hierarchiesControl_HierarchySwapRequired);
            // 
            // _whereLabel
            // 
            this._whereLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this._whereLabel.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._whereLabel.ForeColor = System.Drawing.SystemColors.GrayText;
            this._whereLabel.Location = new System.Drawing.Point(0, 0);
            this._whereLabel.Name = "_whereLabel";
            this._whereLabel.Size = new System.Drawing.Size(302, 15);
            this._whereLabel.TabIndex = 0;
            this._whereLabel.Text = "trepFilters";
            // 
            // cboDisplayMode
            // 
            this.cboDisplayMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cboDisplayMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboDisplayMode.FormattingEnabled = true;
            this.cboDisplayMode.Location = new System.Drawing.Point(31, 560);
            this.cboDisplayMode.Name = "cboDisplayMode";
            this.cboDisplayMode.Size = new System.Drawing.Size(178, 21);
            this.cboDisplayMode.TabIndex = 100000;
            this.cboDisplayMode.SelectedIndexChanged += new System.EventHandler(this.cboDisplayMode_SelectedIndexChanged);
            // 
            // TabularOlapReportDesigner
            // 
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(791, 593);
            this.Controls.Add(this.cboDisplayMode);
            this.Controls.Add(this._selectedPanel);
            this.Controls.Add(this._measuresControl);
            this.Controls.Add(this._wherePanel);
            this.Controls.Add(this._cancelButton);
            this.Controls.Add(this._unusedPanel);
            this.Controls.Add(this._okButton);
            this.Name = "TabularOlapReportDesigner";
            this.Text = "TabularOlapReportDesigner";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.TabularOlapReportDesigner_FormClosed);
            this.Controls.SetChildIndex(this._okButton, 0);
            this.Controls.SetChildIndex(this._unusedPanel, 0);
            this.Controls.SetChildIndex(this._cancelButton, 0);
            this.Controls.SetChildIndex(this._wherePanel, 0);
            this.Controls.SetChildIndex(this._measuresControl, 0);
            this.Controls.SetChildIndex(this._selectedPanel, 0);
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.cboDisplayMode, 0);
            this._unusedPanel.ResumeLayout(false);
            this.roundedPanel1.ResumeLayout(false);
            this._selectedPanel.ResumeLayout(false);
            this.roundedPanel2.ResumeLayout(false);
            this._wherePanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Created and wired to the shared handlers in InitializeComponent; the three containers
        /// are told apart by reference in _hierarchiesControl_HierarchiesChanged.
        /// </summary>
        private TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer _unusedHierarchies;
        private TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer _selectedHierarchies;
        private TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowItem _measuresControl;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Button _okButton;
        private System.Windows.Forms.Panel _unusedPanel;
        private System.Windows.Forms.Panel _selectedPanel;
        private System.Windows.Forms.Panel _wherePanel;
        private TalmeVio.Excel.UserInterface.Controls.DimensionControlFlowContainer _whereHierarchies;
        private System.Windows.Forms.Label _whereLabel;
        private TalmeVio.Excel.UserInterface.Controls.RoundedPanel roundedPanel1;
        private TalmeVio.Excel.UserInterface.Controls.RoundedPanel roundedPanel2;
        private System.Windows.Forms.ComboBox cboDisplayMode;
    }
}
