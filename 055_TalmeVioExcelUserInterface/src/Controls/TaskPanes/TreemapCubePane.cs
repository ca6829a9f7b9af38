/*
 * Hosts a COM-visible task pane for editing a treemap: which hierarchies sit on the rows, pages,
 * values and filter axes, how the map is split, and which members drive the "Size" and "Colour"
 * settings. SetContext binds the pane to a workbook set, a workbook and a TreemapController. It
 * then builds a TreeMapUiController over the pane's controls and loads a copy of the controller's
 * treemap into them through UpdateControls. Control changes go to DoAutoApply, which applies at
 * once when the auto-apply box is checked and otherwise only validates; the Apply button covers
 * the manual case. UpdatingUI blocks applies while the pane is filling its own controls, and
 * IgnoreUpdateRequest stays set while an apply runs.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Properties;
using TalmeVio.Controller;
using System.Runtime.InteropServices;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.UserInterface.Interop;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    [ComVisible(true), ProgId("TalmeVio.Excel.UserInterface.TreemapCubePane"),
    ClassInterface(ClassInterfaceType.None),
    ComDefaultInterface(typeof(ITreemapCubePane)),
    Guid("44CECFB0-0CDE-41D9-9D6C-9B90E0FCC4F3")]
    public partial class TreemapCubePane : CustomTaskPaneBase, ITreemapCubePane
    {
        #region Member variables
        private WorkbookSet _workbookset = null;
        private Workbook _workbook = null;
        private TreemapController _controller = null;
        /// <summary>
        /// The treemap the pane edits. The controller's treemap changes only when ApplyChanges
        /// passes this copy to UpdateTreemap.
        /// </summary>
        private TalmeVio.Model.Treemap _treemapCopy;

        /// <summary>
        /// Replaced on every SetContext that gets past the early return, and set to null by Clear.
        /// </summary>
        private TreeMapUiController _uicontroller = null;
        private CheckBox chkAutoApply;
        private Button _applyButton;
        private RoundedPanel roundedPanel1;
        private AxisTreeViewWithMeasureGroupSelector axisUnused;
        private GroupBox groupBox2;
        private SingleDimensionAxis axisValues;
        private RoundedPanel valuesAxisPanel;
        private Label label5;
        private MemberDDLBWithRangePicker memColor;
        private MemberDDLBWithRangePicker memSize;
        private Label label4;
        private GroupBox groupBox1;
        private System.Windows.Forms.RadioButton rdRowsAndPages;
        private LevelTreeViewComboBox cboDescendantsLevel;
        private System.Windows.Forms.RadioButton rdRowsOnly;
        private System.Windows.Forms.RadioButton rdRowsAndDescendants;
        private SingleDimensionAxis axisPages;
        private RoundedPanel pagesAxisPanel;
        private RoundedPanel roundedPanel2;
        private AxisTreeView axisFilters;
        private SingleDimensionAxis axisRows;
        private RoundedPanel rowsAxisPanel;
        private MemberSelectionControl _memberSelectionControl;
        private SplitContainer splitContainer1;
        private SplitContainer splitContainer2;
        private SplitContainer splitContainer3;
        private RoundedPanel roundedPanel3;
        private RoundedPanel pnlMemberSelector;
        private Button btnMoreNumbers;
        private NumberFormatPicker fmtExtras;
        private TextBox txtMoreNumbers;
        private Label label3;

        /// <summary>
        /// While true, DoAutoApply returns at once. Every method that sets it resets it in a
        /// finally block, so an exception cannot leave applies blocked.
        /// </summary>
        bool UpdatingUI = false;
        #endregion

        /// <summary>
        /// The controls must exist before SetContext runs, because SetContext reads chkAutoApply
        /// and hands the axis and picker controls to the new UI controller.
        /// </summary>
        public override void Initialise(int dockPosition)
        {
            base.Initialise(dockPosition);
            InitializeComponent();

            BaseForm.UpdateControls(this.Controls);
        }

        #region Com registration

        /// <summary>
        /// Run when the assembly is registered for COM, so the ProgId and Guid on the class get
        /// registered through the Com helper.
        /// </summary>
        [ComRegisterFunction()]
        private static void ComRegister(Type t)
        {
            Com.Register(t);
        }

        [ComUnregisterFunction()]
        private static void ComUnregister(Type t)
        {
            Com.Unregister(t);
        }

        #endregion

        #region UI Control code

        public void SetContext(WorkbookSet workbookset, Workbook workbook, TreemapController controller)
        {
            SetContext(workbookset, workbook, controller, false);
        }

        /// <summary>
        /// Only the workbook set and the controller are compared. A call that changes just the
        /// workbook, with the same set and controller, is ignored unless forceUpdate is true.
        /// </summary>
        public void SetContext(WorkbookSet workbookset, Workbook workbook, TreemapController controller, bool forceUpdate)
        {
            if ((forceUpdate == false) &&
                (ReferenceEquals(workbookset, _workbookset)) &&
                (ReferenceEquals(controller, _controller)))
            {
                // Already set to this item
                return;
            }

            _workbookset = workbookset;
            _workbook = workbook;
            _controller = controller;

            // Changing Checked here raises chkAutoApply_CheckedChanged before the new UI
            // controller is built, so UpdatingUI is set to keep DoAutoApply from running
            // against the previous _uicontroller at that point.
            UpdatingUI = true;
            chkAutoApply.Checked = _workbookset.UserSettings.TaskPaneAutoApply;
            UpdatingUI = false;

            // Removing before adding keeps exactly one DoAutoApply subscription per control,
            // however many times SetContext runs. Removing a handler that was never added does
            // nothing in .NET.
            RemoveEventHandlers();
            _uicontroller = new TreeMapUiController(workbookset, workbook,	axisUnused,axisFilters,	axisValues,axisRows,	axisPages,
				cboDescendantsLevel,rdRowsOnly,	rdRowsAndDescendants,	rdRowsAndPages,	memSize,	memColor,
				btnMoreNumbers,	txtMoreNumbers,	_memberSelectionControl);
            _uicontroller.HierarchySelected += _uicontroller_HierarchySelected;

            // Handlers are added only after the controls are filled, so loading the copy cannot
            // trigger an apply.
            UpdateControls();
            AddEventHandlers();
        }

        private void _uicontroller_HierarchySelected(object sender, EventArgs<String> e)
        {
            // A null or empty hierarchy name leaves the member selector's current title in place.
            if (string.IsNullOrEmpty(e.Data) == false)
            {
                // Reads the caption through the copy's report connection, so this needs
                // UpdateControls to have set _treemapCopy.
                pnlMemberSelector.Title = _workbookset.DataEngine.GetHierProp(_treemapCopy.Report.Connection, e.Data, "HIERARCHY_CAPTION");
            }
        }

        private void RemoveEventHandlers()
        {
            this.axisUnused.AfterMoveObjects     -= DoAutoApply;
            this.axisFilters.AfterMoveObjects -= DoAutoApply;
            this.axisValues.DimensionChanged  -= DoAutoApply;
            this.axisRows.DimensionChanged    -= DoAutoApply;
            this.axisPages.DimensionChanged   -= DoAutoApply;

            this.rdRowsAndPages.CheckedChanged   -= DoAutoApply;
            this.rdRowsOnly.CheckedChanged       -= DoAutoApply;
            this.rdRowsAndDescendants.CheckedChanged -= DoAutoApply;

            this.cboDescendantsLevel.SelectionChanged -= DoAutoApply;
            this.memSize.SelectionChanged   -= DoAutoApply;
            this.memColor.SelectionChanged  -= DoAutoApply;

            this._memberSelectionControl.MemberSelectionChanged -= DoAutoApply;
        }

        private void AddEventHandlers()
        {
            this.axisUnused.AfterMoveObjects     += DoAutoApply;
            this.axisFilters.AfterMoveObjects += DoAutoApply;
            this.axisValues.DimensionChanged  += DoAutoApply;
            this.axisRows.DimensionChanged    += DoAutoApply;
            this.axisPages.DimensionChanged   += DoAutoApply;

            this.rdRowsAndPages.CheckedChanged   += DoAutoApply;
            this.rdRowsOnly.CheckedChanged		 += DoAutoApply;
            this.rdRowsAndDescendants.CheckedChanged += DoAutoApply;

            this.cboDescendantsLevel.SelectionChanged += DoAutoApply;
            this.memSize.SelectionChanged += DoAutoApply;
            this.memColor.SelectionChanged += DoAutoApply;

            this._memberSelectionControl.MemberSelectionChanged += DoAutoApply;
        }

        /// <summary>
        /// Shared handler for every control subscribed in AddEventHandlers.
        /// </summary>
        private void DoAutoApply(object sender, EventArgs e)
        {
            DoAutoApply();
        }

        public void UpdateControls()
        {
            try
            {
                UpdatingUI = true;

                // Enabled is set first. If no context is bound, Clear then disables the pane
                // again.
                Enabled = true;

                if ((_workbookset == null) || (_controller == null))
                {
                    // Clear!
                    Clear();
                    return;
                }

                // Take a snap-copy of all the important data.
                _treemapCopy = new TalmeVio.Model.Treemap();
                // A fresh copy on every call drops any edits not yet applied to the controller's
                // treemap.
                CopyTreemap(_controller.Treemap, _treemapCopy);

                _uicontroller.InitUi(_treemapCopy, _treemapCopy.Report);
            }
            finally
            {
                UpdatingUI = false;
            }
        }

        public override void  Clear()
        {
            try
            {
                UpdatingUI = true;

                // After this, _uicontroller is null, so ValidateChart returns false and any later
                // apply request does nothing until SetContext is called again.
                this.Enabled = false;
                _workbookset = null;
                _workbook = null;
                _controller = null;
                _treemapCopy = null;
                if (_uicontroller != null)
                {
                    _uicontroller.Clear();
                }
                _uicontroller = null;

                // Stops control events from reaching DoAutoApply while nothing is bound.
                RemoveEventHandlers();
            }
            finally
            {
                UpdatingUI = false;
            }
        }

        private void _applyButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Errors here are logged, while errors from the auto-apply check box are shown in
                // a message box.
                ApplyChanges();
            }
            catch (Exception x)
            {
                _logger.Error(x, "_applyButton_Click failed");
            }
        }

        /// <summary>
        /// Public read-only flag that is true from the moment ApplyChanges has passed validation
        /// until it finishes, including when it throws.
        /// </summary>
        public bool IgnoreUpdateRequest
        {
            get;
            private set;
        }

        private void chkAutoApply_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // The Apply button is usable only when changes are not applied immediately.
                _applyButton.Enabled = !chkAutoApply.Checked;
                // Turning auto-apply on applies any pending edits at once. Turning it off only
                // validates.
                DoAutoApply();
                // The user setting is written after the apply attempt. If that attempt throws, the
                // setting keeps its old value.
                _workbookset.UserSettings.TaskPaneAutoApply = chkAutoApply.Checked;
            }
            catch (Exception x)
            {
                MessageBox.Show(x);
            }
        }

        private void DoAutoApply()
        {
            if (UpdatingUI)
            {
                return;
            }

            // With auto-apply off, the edit is only validated here, and the copy waits for the
            // Apply button.
            if (chkAutoApply.Checked)
            {
                ApplyChanges();
            }
            else
            {
                ValidateChart();
            }
        }

        bool ValidateChart()
        {
            // Is this hooked up?
            if (_uicontroller == null)
            {
                return false;
            }

            // Check if the chart is valid
            string msgIfInvalid;
            // Only the true or false result is used; msgIfInvalid is not read here.
            return _uicontroller.ValidateReport(out msgIfInvalid);
        }

        private void ApplyChanges()
        {
            // An invalid report is never sent to the controller, and IgnoreUpdateRequest is not
            // set in that case.
            if (!ValidateChart())
                return;

            try
            {
                IgnoreUpdateRequest = true;

                // A workbook that is no longer valid leads to Clear instead of an update, which
                // unbinds and disables the pane.
                if (_workbook.IsValid)
                {
                    // The UI controller acts first, then the copy goes to the treemap controller,
                    // then the update request is raised.
                    _uicontroller.ApplyChanges();

                    _controller.UpdateTreemap(_treemapCopy, true);

                    OnUpdateRequested(EventArgs.Empty);

                    // And refresh the links from the chart to the report
                    var reportLinkController = new ReportLinkController(_workbook);
                    // Reads the controller's treemap, which UpdateTreemap has just been given,
                    // rather than the pane's copy.
                    reportLinkController.UpdateCustomSelectionLinks(_controller.Treemap);
                }
                else
                {
                    Clear();
                }
            }
            finally
            {
                IgnoreUpdateRequest = false;
            }

        }
        #endregion

        #region Dispose
        /// <summary>
        /// Disposes the designer container that the rounded panels were created with, then defers
        /// to the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			this.components = new System.ComponentModel.Container();
			this.chkAutoApply = new System.Windows.Forms.CheckBox();
			this._applyButton = new System.Windows.Forms.Button();
			this.roundedPanel1 = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
			this.axisUnused = new TalmeVio.Excel.UserInterface.AxisTreeViewWithMeasureGroupSelector();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.axisValues = new TalmeVio.Excel.UserInterface.Controls.SingleDimensionAxis();
			this.valuesAxisPanel = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
			this.memColor = new TalmeVio.Excel.UserInterface.MemberDDLBWithRangePicker();
			this.memSize = new TalmeVio.Excel.UserInterface.MemberDDLBWithRangePicker();
			this.label5 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.rdRowsAndPages = new System.Windows.Forms.RadioButton();
			this.cboDescendantsLevel = new TalmeVio.Excel.UserInterface.LevelTreeViewComboBox();
			this.rdRowsOnly = new System.Windows.Forms.RadioButton();
			this.rdRowsAndDescendants = new System.Windows.Forms.RadioButton();
			this.axisPages = new TalmeVio.Excel.UserInterface.Controls.SingleDimensionAxis();
			this.pagesAxisPanel = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
			this.roundedPanel2 = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
			this.axisFilters = new TalmeVio.Excel.UserInterface.AxisTreeView();
			this.axisRows = new TalmeVio.Excel.UserInterface.Controls.SingleDimensionAxis();
			this.rowsAxisPanel = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
			this._memberSelectionControl = new TalmeVio.Excel.UserInterface.Controls.TaskPanes.MemberSelectionControl();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.splitContainer2 = new System.Windows.Forms.SplitContainer();
			this.splitContainer3 = new System.Windows.Forms.SplitContainer();
			this.btnMoreNumbers = new System.Windows.Forms.Button();
			this.fmtExtras = new TalmeVio.Excel.UserInterface.Controls.TaskPanes.NumberFormatPicker();
			this.txtMoreNumbers = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.roundedPanel3 = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
			this.pnlMemberSelector = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
			this.roundedPanel1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.axisValues.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.axisPages.SuspendLayout();
			this.roundedPanel2.SuspendLayout();
			this.axisRows.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
			this.splitContainer2.Panel1.SuspendLayout();
			this.splitContainer2.Panel2.SuspendLayout();
			this.splitContainer2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer3)).BeginInit();
			this.splitContainer3.Panel1.SuspendLayout();
			this.splitContainer3.Panel2.SuspendLayout();
			this.splitContainer3.SuspendLayout();
			this.roundedPanel3.SuspendLayout();
			this.pnlMemberSelector.SuspendLayout();
			this.SuspendLayout();
			// 
			// chkAutoApply
			// 
			this.chkAutoApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.chkAutoApply.AutoSize = true;
			this.chkAutoApply.Checked = true;
			this.chkAutoApply.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkAutoApply.Location = new System.Drawing.Point(3, 642);
			this.chkAutoApply.Name = "chkAutoApply";
			this.chkAutoApply.Size = new System.Drawing.Size(153, 17);
			this.chkAutoApply.TabIndex = 5;
			this.chkAutoApply.Text = "Apply changes immediately";
			this.chkAutoApply.UseVisualStyleBackColor = true;
			this.chkAutoApply.CheckedChanged += new System.EventHandler(this.chkAutoApply_CheckedChanged);
			// 
			// _applyButton
			// 
			this._applyButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this._applyButton.Enabled = false;
			this._applyButton.Location = new System.Drawing.Point(177, 636);
			this._applyButton.Name = "_applyButton";
			this._applyButton.Size = new System.Drawing.Size(259, 23);
			this._applyButton.TabIndex = 4;
			this._applyButton.Text = "Apply";
			this._applyButton.UseVisualStyleBackColor = true;
			this._applyButton.Click += new System.EventHandler(this._applyButton_Click);
			// 
			// roundedPanel1
			// 
			this.roundedPanel1.BorderColor = System.Drawing.Color.SlateGray;
			this.roundedPanel1.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.roundedPanel1.Controls.Add(this.axisUnused);
			this.roundedPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.roundedPanel1.DrawBorder = true;
			this.roundedPanel1.Location = new System.Drawing.Point(0, 0);
			this.roundedPanel1.Name = "roundedPanel1";
			this.roundedPanel1.Padding = new System.Windows.Forms.Padding(3);
			this.roundedPanel1.Size = new System.Drawing.Size(439, 146);
			this.roundedPanel1.TabIndex = 17;
			this.roundedPanel1.Title = "repAvailableHierarchies";
			this.roundedPanel1.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.roundedPanel1.TitleForeColor = System.Drawing.Color.Black;
			this.roundedPanel1.TitleFont = new System.Drawing.Font("Calibri", 9F);
			this.roundedPanel1.TitleIndented = false;
			this.roundedPanel1.TitleVisible = true;
			// 
			// axisUnused
			// 
			this.axisUnused.AllowDrag = true;
			this.axisUnused.AllowDrop = true;
			this.axisUnused.BackColor = System.Drawing.SystemColors.Window;
			this.axisUnused.Dock = System.Windows.Forms.DockStyle.Fill;
			this.axisUnused.DragDimensionsAsHierarchies = true;
			this.axisUnused.Location = new System.Drawing.Point(3, 23);
			this.axisUnused.Name = "axisUnused";
			this.axisUnused.ShowIcons = true;
			this.axisUnused.ShowMeasureGroupSelector = true;
			this.axisUnused.Size = new System.Drawing.Size(433, 120);
			this.axisUnused.TabIndex = 0;
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox2.Controls.Add(this.axisValues);
			this.groupBox2.Controls.Add(this.memColor);
			this.groupBox2.Controls.Add(this.memSize);
			this.groupBox2.Controls.Add(this.label5);
			this.groupBox2.Controls.Add(this.label4);
			this.groupBox2.Location = new System.Drawing.Point(0, 205);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(204, 129);
			this.groupBox2.TabIndex = 17;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Values";
			// 
			// axisValues
			// 
			this.axisValues.AllowAutomaticMemberSelection = true;
			this.axisValues.AllowDrop = true;
			this.axisValues.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.axisValues.Axes = TalmeVio.Data.ReportDefinition.Axes.Columns;
			this.axisValues.Controls.Add(this.valuesAxisPanel);
			this.axisValues.Location = new System.Drawing.Point(6, 19);
			this.axisValues.Name = "axisValues";
			this.axisValues.Size = new System.Drawing.Size(192, 20);
			this.axisValues.TabIndex = 8;
			// 
			// valuesAxisPanel
			// 
			this.valuesAxisPanel.BackColor = System.Drawing.SystemColors.Window;
			this.valuesAxisPanel.BorderColor = System.Drawing.Color.SlateGray;
			this.valuesAxisPanel.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.valuesAxisPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.valuesAxisPanel.DrawBorder = true;
			this.valuesAxisPanel.Location = new System.Drawing.Point(0, 0);
			this.valuesAxisPanel.Name = "valuesAxisPanel";
			this.valuesAxisPanel.Padding = new System.Windows.Forms.Padding(3);
			this.valuesAxisPanel.Size = new System.Drawing.Size(192, 20);
			this.valuesAxisPanel.TabIndex = 0;
			this.valuesAxisPanel.Title = "label1";
			this.valuesAxisPanel.TitleIndented = false;
			this.valuesAxisPanel.TitleVisible = false;
			// 
			// memColor
			// 
			this.memColor.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.memColor.AutoCompleteCustomSource = null;
			this.memColor.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.None;
			this.memColor.Location = new System.Drawing.Point(6, 100);
			this.memColor.MaximumSize = new System.Drawing.Size(30000, 21);
			this.memColor.MinimumSize = new System.Drawing.Size(0, 21);
			this.memColor.Name = "memColor";
			this.memColor.SingleCellSelection = true;
			this.memColor.Size = new System.Drawing.Size(192, 21);
			this.memColor.TabIndex = 10;
			// 
			// memSize
			// 
			this.memSize.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.memSize.AutoCompleteCustomSource = null;
			this.memSize.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.None;
			this.memSize.Location = new System.Drawing.Point(6, 58);
			this.memSize.MaximumSize = new System.Drawing.Size(30000, 21);
			this.memSize.MinimumSize = new System.Drawing.Size(0, 21);
			this.memSize.Name = "memSize";
			this.memSize.SingleCellSelection = true;
			this.memSize.Size = new System.Drawing.Size(192, 21);
			this.memSize.TabIndex = 9;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(6, 82);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(37, 13);
			this.label5.TabIndex = 15;
			this.label5.Text = "Colour";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(6, 42);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(27, 13);
			this.label4.TabIndex = 14;
			this.label4.Text = "Size";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.rdRowsAndPages);
			this.groupBox1.Controls.Add(this.cboDescendantsLevel);
			this.groupBox1.Controls.Add(this.rdRowsOnly);
			this.groupBox1.Controls.Add(this.rdRowsAndDescendants);
			this.groupBox1.Controls.Add(this.axisPages);
			this.groupBox1.Location = new System.Drawing.Point(0, 58);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(204, 141);
			this.groupBox1.TabIndex = 16;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Splitby";
			// 
			// rdRowsAndPages
			// 
			this.rdRowsAndPages.AutoSize = true;
			this.rdRowsAndPages.Location = new System.Drawing.Point(6, 92);
			this.rdRowsAndPages.Name = "rdRowsAndPages";
			this.rdRowsAndPages.Size = new System.Drawing.Size(70, 17);
			this.rdRowsAndPages.TabIndex = 7;
			this.rdRowsAndPages.Text = "Hierarchy";
			this.rdRowsAndPages.UseVisualStyleBackColor = true;
			// 
			// cboDescendantsLevel
			// 
			this.cboDescendantsLevel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cboDescendantsLevel.DropDownHeight = 160;
			this.cboDescendantsLevel.FormattingEnabled = true;
			this.cboDescendantsLevel.IntegralHeight = false;
			this.cboDescendantsLevel.Location = new System.Drawing.Point(6, 65);
			this.cboDescendantsLevel.Name = "cboDescendantsLevel";
			this.cboDescendantsLevel.Size = new System.Drawing.Size(192, 21);
			this.cboDescendantsLevel.TabIndex = 2;
			// 
			// rdRowsOnly
			// 
			this.rdRowsOnly.AutoSize = true;
			this.rdRowsOnly.Checked = true;
			this.rdRowsOnly.Location = new System.Drawing.Point(6, 19);
			this.rdRowsOnly.Name = "rdRowsOnly";
			this.rdRowsOnly.Size = new System.Drawing.Size(51, 17);
			this.rdRowsOnly.TabIndex = 5;
			this.rdRowsOnly.TabStop = true;
			this.rdRowsOnly.Text = "None";
			this.rdRowsOnly.UseVisualStyleBackColor = true;
			// 
			// rdRowsAndDescendants
			// 
			this.rdRowsAndDescendants.AutoSize = true;
			this.rdRowsAndDescendants.Location = new System.Drawing.Point(6, 42);
			this.rdRowsAndDescendants.Name = "rdRowsAndDescendants";
			this.rdRowsAndDescendants.Size = new System.Drawing.Size(101, 17);
			this.rdRowsAndDescendants.TabIndex = 6;
			this.rdRowsAndDescendants.Text = "Descendants At";
			this.rdRowsAndDescendants.UseVisualStyleBackColor = true;
			// 
			// axisPages
			// 
			this.axisPages.AllowAutomaticMemberSelection = true;
			this.axisPages.AllowDrop = true;
			this.axisPages.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.axisPages.Axes = TalmeVio.Data.ReportDefinition.Axes.Pages;
			this.axisPages.Controls.Add(this.pagesAxisPanel);
			this.axisPages.Location = new System.Drawing.Point(6, 115);
			this.axisPages.Name = "axisPages";
			this.axisPages.Size = new System.Drawing.Size(192, 20);
			this.axisPages.TabIndex = 4;
			// 
			// pagesAxisPanel
			// 
			this.pagesAxisPanel.BackColor = System.Drawing.SystemColors.Window;
			this.pagesAxisPanel.BorderColor = System.Drawing.Color.SlateGray;
			this.pagesAxisPanel.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.pagesAxisPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pagesAxisPanel.DrawBorder = true;
			this.pagesAxisPanel.Location = new System.Drawing.Point(0, 0);
			this.pagesAxisPanel.Name = "pagesAxisPanel";
			this.pagesAxisPanel.Padding = new System.Windows.Forms.Padding(3);
			this.pagesAxisPanel.Size = new System.Drawing.Size(192, 20);
			this.pagesAxisPanel.TabIndex = 0;
			this.pagesAxisPanel.Title = "label1";
			this.pagesAxisPanel.TitleIndented = false;
			this.pagesAxisPanel.TitleVisible = false;
			// 
			// roundedPanel2
			// 
			this.roundedPanel2.BorderColor = System.Drawing.Color.SlateGray;
			this.roundedPanel2.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.roundedPanel2.Controls.Add(this.axisFilters);
			this.roundedPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.roundedPanel2.DrawBorder = true;
			this.roundedPanel2.Location = new System.Drawing.Point(0, 0);
			this.roundedPanel2.Name = "roundedPanel2";
			this.roundedPanel2.Padding = new System.Windows.Forms.Padding(3);
			this.roundedPanel2.Size = new System.Drawing.Size(204, 88);
			this.roundedPanel2.TabIndex = 18;
			this.roundedPanel2.Title = "repHeaders";
			this.roundedPanel2.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.roundedPanel2.TitleForeColor = System.Drawing.Color.Black;
			this.roundedPanel2.TitleFont = new System.Drawing.Font("Calibri", 9F);
			this.roundedPanel2.TitleIndented = false;
			this.roundedPanel2.TitleVisible = true;
			// 
			// axisFilters
			// 
			this.axisFilters.AllowDrag = true;
			this.axisFilters.AllowDrop = true;
			this.axisFilters.BackColor = System.Drawing.SystemColors.Window;
			this.axisFilters.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.axisFilters.Dock = System.Windows.Forms.DockStyle.Fill;
			this.axisFilters.DragDimensionsAsHierarchies = true;
			this.axisFilters.Location = new System.Drawing.Point(3, 23);
			this.axisFilters.Name = "axisFilters";
			this.axisFilters.ShowIcons = true;
			this.axisFilters.ShowToolTips = true;
			this.axisFilters.Size = new System.Drawing.Size(198, 62);
			this.axisFilters.StateImageList = null;
			this.axisFilters.TabIndex = 16;
			// 
			// axisRows
			// 
			this.axisRows.AllowAutomaticMemberSelection = true;
			this.axisRows.AllowDrop = true;
			this.axisRows.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.axisRows.Axes = TalmeVio.Data.ReportDefinition.Axes.Rows;
			this.axisRows.Controls.Add(this.rowsAxisPanel);
			this.axisRows.Location = new System.Drawing.Point(2, 25);
			this.axisRows.Name = "axisRows";
			this.axisRows.Size = new System.Drawing.Size(200, 20);
			this.axisRows.TabIndex = 1;
			// 
			// rowsAxisPanel
			// 
			this.rowsAxisPanel.BackColor = System.Drawing.SystemColors.Window;
			this.rowsAxisPanel.BorderColor = System.Drawing.Color.SlateGray;
			this.rowsAxisPanel.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.rowsAxisPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rowsAxisPanel.DrawBorder = true;
			this.rowsAxisPanel.Location = new System.Drawing.Point(0, 0);
			this.rowsAxisPanel.Name = "rowsAxisPanel";
			this.rowsAxisPanel.Padding = new System.Windows.Forms.Padding(3);
			this.rowsAxisPanel.Size = new System.Drawing.Size(200, 20);
			this.rowsAxisPanel.TabIndex = 0;
			this.rowsAxisPanel.Title = "label1";
			this.rowsAxisPanel.TitleIndented = false;
			this.rowsAxisPanel.TitleVisible = false;
			// 
			// _memberSelectionControl
			// 
			this._memberSelectionControl.AllowMicroCharts = true;
			this._memberSelectionControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this._memberSelectionControl.Enabled = false;
			this._memberSelectionControl.HideExcelRangeSelection = true;
			this._memberSelectionControl.HideSlicerSelection = false;
			this._memberSelectionControl.Location = new System.Drawing.Point(3, 23);
			this._memberSelectionControl.MinimumSize = new System.Drawing.Size(25, 25);
			this._memberSelectionControl.Name = "_memberSelectionControl";
			this._memberSelectionControl.ShowLevelsInMemberList = false;
			this._memberSelectionControl.ShowSelectionsHorizontally = true;
			this._memberSelectionControl.Size = new System.Drawing.Size(225, 451);
			this._memberSelectionControl.TabIndex = 100007;
			// 
			// splitContainer1
			// 
			this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.roundedPanel1);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.splitContainer2);
			this.splitContainer1.Size = new System.Drawing.Size(439, 627);
			this.splitContainer1.SplitterDistance = 146;
			this.splitContainer1.TabIndex = 100008;
			// 
			// splitContainer2
			// 
			this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer2.Location = new System.Drawing.Point(0, 0);
			this.splitContainer2.Name = "splitContainer2";
			// 
			// splitContainer2.Panel1
			// 
			this.splitContainer2.Panel1.Controls.Add(this.splitContainer3);
			// 
			// splitContainer2.Panel2
			// 
			this.splitContainer2.Panel2.Controls.Add(this.pnlMemberSelector);
			this.splitContainer2.Size = new System.Drawing.Size(439, 477);
			this.splitContainer2.SplitterDistance = 204;
			this.splitContainer2.TabIndex = 0;
			// 
			// splitContainer3
			// 
			this.splitContainer3.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer3.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
			this.splitContainer3.Location = new System.Drawing.Point(0, 0);
			this.splitContainer3.Name = "splitContainer3";
			this.splitContainer3.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer3.Panel1
			// 
			this.splitContainer3.Panel1.Controls.Add(this.roundedPanel2);
			// 
			// splitContainer3.Panel2
			// 
			this.splitContainer3.Panel2.Controls.Add(this.btnMoreNumbers);
			this.splitContainer3.Panel2.Controls.Add(this.fmtExtras);
			this.splitContainer3.Panel2.Controls.Add(this.txtMoreNumbers);
			this.splitContainer3.Panel2.Controls.Add(this.label3);
			this.splitContainer3.Panel2.Controls.Add(this.roundedPanel3);
			this.splitContainer3.Panel2.Controls.Add(this.groupBox1);
			this.splitContainer3.Panel2.Controls.Add(this.groupBox2);
			this.splitContainer3.Size = new System.Drawing.Size(204, 477);
			this.splitContainer3.SplitterDistance = 88;
			this.splitContainer3.TabIndex = 0;
			// 
			// btnMoreNumbers
			// 
			this.btnMoreNumbers.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnMoreNumbers.Location = new System.Drawing.Point(150, 356);
			this.btnMoreNumbers.Name = "btnMoreNumbers";
			this.btnMoreNumbers.Size = new System.Drawing.Size(24, 23);
			this.btnMoreNumbers.TabIndex = 24;
			this.btnMoreNumbers.Text = "...";
			this.btnMoreNumbers.UseVisualStyleBackColor = true;
			// 
			// fmtExtras
			// 
			this.fmtExtras.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.fmtExtras.Location = new System.Drawing.Point(177, 356);
			this.fmtExtras.Name = "fmtExtras";
			this.fmtExtras.Size = new System.Drawing.Size(24, 23);
			this.fmtExtras.TabIndex = 23;
			// 
			// txtMoreNumbers
			// 
			this.txtMoreNumbers.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtMoreNumbers.Location = new System.Drawing.Point(6, 357);
			this.txtMoreNumbers.Name = "txtMoreNumbers";
			this.txtMoreNumbers.ReadOnly = true;
			this.txtMoreNumbers.Size = new System.Drawing.Size(138, 20);
			this.txtMoreNumbers.TabIndex = 22;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(6, 337);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(90, 13);
			this.label3.TabIndex = 21;
			this.label3.Text = "Additional Figures";
			// 
			// roundedPanel3
			// 
			this.roundedPanel3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.roundedPanel3.BorderColor = System.Drawing.Color.SlateGray;
			this.roundedPanel3.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.roundedPanel3.Controls.Add(this.axisRows);
			this.roundedPanel3.DrawBorder = true;
			this.roundedPanel3.Location = new System.Drawing.Point(0, 2);
			this.roundedPanel3.Name = "roundedPanel3";
			this.roundedPanel3.Padding = new System.Windows.Forms.Padding(3);
			this.roundedPanel3.Size = new System.Drawing.Size(204, 50);
			this.roundedPanel3.TabIndex = 18;
			this.roundedPanel3.Title = "Plot";
			this.roundedPanel3.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.roundedPanel3.TitleForeColor = System.Drawing.Color.Black;
			this.roundedPanel3.TitleFont = new System.Drawing.Font("Calibri", 9F);
			this.roundedPanel3.TitleIndented = false;
			this.roundedPanel3.TitleVisible = true;
			// 
			// pnlMemberSelector
			// 
			this.pnlMemberSelector.BorderColor = System.Drawing.Color.SlateGray;
			this.pnlMemberSelector.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.pnlMemberSelector.Controls.Add(this._memberSelectionControl);
			this.pnlMemberSelector.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlMemberSelector.DrawBorder = true;
			this.pnlMemberSelector.Location = new System.Drawing.Point(0, 0);
			this.pnlMemberSelector.Name = "pnlMemberSelector";
			this.pnlMemberSelector.Padding = new System.Windows.Forms.Padding(3);
			this.pnlMemberSelector.Size = new System.Drawing.Size(231, 477);
			this.pnlMemberSelector.TabIndex = 100008;
			this.pnlMemberSelector.Title = "repHierarchy";
			this.pnlMemberSelector.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.pnlMemberSelector.TitleForeColor = System.Drawing.Color.Black;
			this.pnlMemberSelector.TitleFont = new System.Drawing.Font("Calibri", 9F);
			this.pnlMemberSelector.TitleIndented = false;
			this.pnlMemberSelector.TitleVisible = true;
			// 
			// TreemapCubePane
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.splitContainer1);
			this.Controls.Add(this.chkAutoApply);
			this.Controls.Add(this._applyButton);
			this.Name = "TreemapCubePane";
			this.Size = new System.Drawing.Size(439, 662);
			this.roundedPanel1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.axisValues.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.axisPages.ResumeLayout(false);
			this.roundedPanel2.ResumeLayout(false);
			this.axisRows.ResumeLayout(false);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.splitContainer2.Panel1.ResumeLayout(false);
			this.splitContainer2.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
			this.splitContainer2.ResumeLayout(false);
			this.splitContainer3.Panel1.ResumeLayout(false);
			this.splitContainer3.Panel2.ResumeLayout(false);
			this.splitContainer3.Panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer3)).EndInit();
			this.splitContainer3.ResumeLayout(false);
			this.roundedPanel3.ResumeLayout(false);
			this.pnlMemberSelector.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

        }
        #endregion
        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
    }
}
