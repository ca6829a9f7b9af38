/*
 * Edits the display settings of one DimensionSlicer. Init copies the slicer's values into the
 * check boxes, name box, caption range picker and placement picker, and UpdateSlicer later writes
 * them back to that same slicer. Both UpdateSlicer and SlicerTypeUpdated do nothing until Init has
 * supplied a slicer. SlicerTypeUpdated reacts to a change of slicer type by enabling or disabling
 * the indent option and, for drop-down list and date range types, resetting title and placement
 * defaults. ShowCubeRelatedSettings shows or collapses the table row that holds the indent option.
 */
using TalmeVio.Model;
using System.Windows.Forms;
using TalmeVio.Extensions;
using TalmeVio.Excel.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using AnchorStyles = System.Windows.Forms.AnchorStyles;
using Padding = System.Windows.Forms.Padding;

namespace TalmeVio.Excel.UserInterface.Controls.Slicer
{
    public class SlicerAppearanceControl : UserControl
    {
        /// <summary>
        /// Index of the table row holding _middlePanel1, whose height is switched between
        /// MIDDLE_PANEL1_DEFAULT_HEIGHT and 0.
        /// </summary>
        const int MIDDLE_PANEL1_ROW = 1;
        const float MIDDLE_PANEL1_DEFAULT_HEIGHT = 22.0f;

        private WorkbookSet _wbs;
        private DimensionSlicer _slicer;
        private bool _showCubeRelatedSettings;

        private TableLayoutPanel _tableLayoutPanel;
        private Panel _topPanel;
        private Label label1;
        private TalmeVio.Excel.UserInterface.Controls.Excel.PlacementPicker placementPicker;
        private Label label6;
        private CheckBox chkShowTitle;
        private TextBox txtName;
        private Panel _middlePanel1;
        private CheckBox chkIndentMembers;
        private CheckBox chkPrint;
        private Panel _bottomPanel;
        private CheckBox chkShowEnabledButton;
        private CheckBox chkCaptionOverride;
        private ExcelRangePicker rngCaptionOverride;
        private CheckBox chkInPlaceSearch;
        private CheckBox chkShowAllItem;
        private System.ComponentModel.IContainer components = null;


        public SlicerAppearanceControl()
        {
            InitializeComponent();
            // The flag starts false, so the indent row is collapsed to zero height until
            // ShowCubeRelatedSettings is set to true.
            InitControls();
        }

        private void InitControls()
        {
            UpdateCubeRelatedSettingsAvailability();
        }

        public void Init(WorkbookSet wbs, DimensionSlicer slicer)
        {
            _wbs = wbs;
            _slicer = slicer;

            chkShowEnabledButton.Checked = slicer.ShowEnabledButton;
            chkShowAllItem.Checked = slicer.ShowAllItem;
            chkShowTitle.Checked = slicer.ShowTitle;
            // The handler is called directly because assigning a Checked value equal to the
            // current one raises no CheckedChanged. This keeps the enabled-button box in step with
            // the title box, and the caption override handler below is called for the same reason.
            chkShowTitle_CheckedChanged(this, System.EventArgs.Empty);

            txtName.Text = slicer.Name;

            // The picker gets the workbook set before any selection is set on it.
            rngCaptionOverride.InitExcelRangePicker(wbs);

            chkCaptionOverride.Checked = slicer.CaptionOverride is IRangeVariable;
            if (chkCaptionOverride.Checked)
            {
                rngCaptionOverride.SetSelection(((IRangeContainer)slicer.CaptionOverride).Range);
            }
            chkCaptionOverride_CheckedChanged(this, System.EventArgs.Empty);

            // Passing false applies the type's indent availability without overwriting the loaded
            // title and placement with the type's defaults.
            SlicerTypeUpdated(_slicer.SlicerType, false);

            chkIndentMembers.Checked = _slicer.IndentMembers;

            placementPicker.Placement = slicer.Placement;
            chkPrint.Checked = slicer.PrintObject;
            chkInPlaceSearch.Checked = slicer.InPlaceSearch;

            UpdateCubeRelatedSettingsAvailability();
        }

        public bool ShowCubeRelatedSettings
        {
            get { return _showCubeRelatedSettings; }
            set
            {
                if (_showCubeRelatedSettings != value)
                {
                    _showCubeRelatedSettings = value;
                    UpdateCubeRelatedSettingsAvailability();
                }
            }
        }
        private void UpdateCubeRelatedSettingsAvailability()
        {
            _tableLayoutPanel.RowStyles[MIDDLE_PANEL1_ROW].Height = ShowCubeRelatedSettings ? MIDDLE_PANEL1_DEFAULT_HEIGHT : 0.0f;
        }

        public void SlicerTypeUpdated(DimensionSlicer.DimensionSlicerType slicerType)
        {
            SlicerTypeUpdated(slicerType, true);
        }

        private void SlicerTypeUpdated(DimensionSlicer.DimensionSlicerType slicerType, bool initialiseSettingsForType)
        {
            // Nothing to update before Init has supplied a slicer.
            if (_slicer == null) return;

            bool hasHierarchies = false;
            bool hasMembers = false;
            bool membersIndentable = false;
            // Listbox, MemberSelector and DateRange set hasHierarchies. When initialisation is
            // requested, DropDownList turns the title on, which enables the enabled-button box
            // through its handler, and it shares with DateRange the placement reset to
            // NotPlacedInExcel.
            switch (slicerType)
            {
                case DimensionSlicer.DimensionSlicerType.Listbox:
                case DimensionSlicer.DimensionSlicerType.MemberSelector:
                    hasHierarchies = true;
                    break;
                case DimensionSlicer.DimensionSlicerType.DropDownTree:
                case DimensionSlicer.DimensionSlicerType.TreeviewListbox:
                case DimensionSlicer.DimensionSlicerType.ComboTree:
                    hasMembers = membersIndentable = slicerType == DimensionSlicer.DimensionSlicerType.DropDownTree || slicerType == DimensionSlicer.DimensionSlicerType.TreeviewListbox;
                    break;
                case DimensionSlicer.DimensionSlicerType.DropDownList:
                    if (initialiseSettingsForType)
                    {
                        chkShowTitle.Checked = true;
                        placementPicker.Placement = TalmeVio.Model.FloatingObjectPlacement.NotPlacedInExcel;
                    }
                    break;
                case DimensionSlicer.DimensionSlicerType.DateRange:
                    if (initialiseSettingsForType)
                    {
                        placementPicker.Placement = TalmeVio.Model.FloatingObjectPlacement.NotPlacedInExcel;
                    }
                    hasHierarchies = true;
                    break;
            }
            // The indent box changes state only for pivot-view slicers: switching to DropDownTree
            // disables it, and switching to Listbox enables it.
            if (_slicer.DataSourceType == DataSourceTypes.PivotViewSource)
            {
                chkIndentMembers.Enabled = hasHierarchies;
            }
        }

        public void UpdateSlicer()
        {
            if (_slicer == null) return;

            // The button is stored only when its box is both checked and enabled, and it is
            // enabled only while the title is shown. When the button is not stored, the slicer is
            // set enabled, so it is never left disabled with no button.
            _slicer.ShowEnabledButton = chkShowEnabledButton.Enabled && chkShowEnabledButton.Checked;
            if (!_slicer.ShowEnabledButton)
            {
                _slicer.Enabled = true;
            }
            _slicer.ShowAllItem = chkShowAllItem.Checked;

            _slicer.Name = txtName.Text;

            // Unchecked clears the override to null, and checked wraps the picker's current
            // selection in a new StringRangeVariable.
            _slicer.CaptionOverride = chkCaptionOverride.Checked ? new StringRangeVariable(rngCaptionOverride.SelectionRange) : null;

            _slicer.ShowTitle = chkShowTitle.Checked;
            _slicer.Placement = placementPicker.Placement;
            _slicer.PrintObject = chkPrint.Checked;
            _slicer.InPlaceSearch = chkInPlaceSearch.Checked;

            if (_slicer.DataSourceType == DataSourceTypes.PivotViewSource && Report != null)
            {
                // The condition holds for Listbox, MemberSelector and DateRange, the same types
                // that enable the indent box. Any other type, such as ComboTree, stores false
                // whatever the box shows.
                if(!(_slicer.SlicerType != DimensionSlicer.DimensionSlicerType.Listbox && _slicer.SlicerType != DimensionSlicer.DimensionSlicerType.MemberSelector) || _slicer.SlicerType == DimensionSlicer.DimensionSlicerType.DateRange)
                {
                    _slicer.IndentMembers = chkIndentMembers.Checked;
                }
                else
                {
                    _slicer.IndentMembers = false;
                }
                _slicer.DataRange = null;
            }
        }

        /// <summary>
        /// Null for every source other than PivotViewSource. It reads _slicer, so it is used only
        /// after UpdateSlicer's null check.
        /// </summary>
        TalmeVio.Data.ReportDefinition.Report Report
        {
            get { return (_slicer.DataSourceType == DataSourceTypes.PivotViewSource) ? _slicer.Report : null; }
        }

        private void chkShowTitle_CheckedChanged(object sender, System.EventArgs e)
        {
            chkShowEnabledButton.Enabled = chkShowTitle.Checked;  //only required if the title is being displayed.
        }

        private void chkCaptionOverride_CheckedChanged(object sender, System.EventArgs e)
        {
            rngCaptionOverride.Enabled = chkCaptionOverride.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// The 38-pixel height given here to row 1 is replaced by
        /// UpdateCubeRelatedSettingsAvailability straight after construction. rngCaptionOverride
        /// starts disabled until its check box is ticked.
        /// </summary>
        private void InitializeComponent()
        {
            this._tableLayoutPanel = new TableLayoutPanel();
            this._topPanel = new Panel();
            this.chkCaptionOverride = new CheckBox();
            this.rngCaptionOverride = new ExcelRangePicker();
            this.chkShowEnabledButton = new CheckBox();
            this.label6 = new Label();
            this.chkShowTitle = new CheckBox();
            this.txtName = new TextBox();
            this._middlePanel1 = new Panel();
            this.chkIndentMembers = new CheckBox();
            this._bottomPanel = new Panel();
            this.chkInPlaceSearch = new CheckBox();
            this.label1 = new Label();
            this.placementPicker = new TalmeVio.Excel.UserInterface.Controls.Excel.PlacementPicker();
            this.chkPrint = new CheckBox();
            this.chkShowAllItem = new CheckBox();
            this._tableLayoutPanel.SuspendLayout();
            this._topPanel.SuspendLayout();
            this._middlePanel1.SuspendLayout();
            this._bottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _tableLayoutPanel
            // 
            this._tableLayoutPanel.ColumnCount = 1;
            this._tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this._tableLayoutPanel.Controls.Add(this._topPanel, 0, 0);
            this._tableLayoutPanel.Controls.Add(this._middlePanel1, 0, 1);
            this._tableLayoutPanel.Controls.Add(this._bottomPanel, 0, 2);
            this._tableLayoutPanel.Dock = DockStyle.Fill;
            this._tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this._tableLayoutPanel.Margin = new Padding(4);
            this._tableLayoutPanel.Name = "_tableLayoutPanel";
            this._tableLayoutPanel.RowCount = 3;
            this._tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 200F));
            this._tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            this._tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 119F));
            this._tableLayoutPanel.Size = new System.Drawing.Size(520, 778);
            this._tableLayoutPanel.TabIndex = 0;
            // 
            // _topPanel
            // 
            this._topPanel.Controls.Add(this.chkShowAllItem);
            this._topPanel.Controls.Add(this.chkCaptionOverride);
            this._topPanel.Controls.Add(this.rngCaptionOverride);
            this._topPanel.Controls.Add(this.chkShowEnabledButton);
            this._topPanel.Controls.Add(this.label6);
            this._topPanel.Controls.Add(this.chkShowTitle);
            this._topPanel.Controls.Add(this.txtName);
            this._topPanel.Dock = DockStyle.Fill;
            this._topPanel.Location = new System.Drawing.Point(4, 4);
            this._topPanel.Margin = new Padding(4);
            this._topPanel.Name = "_topPanel";
            this._topPanel.Size = new System.Drawing.Size(512, 192);
            this._topPanel.TabIndex = 0;
            // 
            // chkCaptionOverride
            // 
            this.chkCaptionOverride.AutoSize = true;
            this.chkCaptionOverride.Location = new System.Drawing.Point(21, 97);
            this.chkCaptionOverride.Margin = new Padding(4);
            this.chkCaptionOverride.Name = "chkCaptionOverride";
            this.chkCaptionOverride.Size = new System.Drawing.Size(147, 21);
            this.chkCaptionOverride.TabIndex = 8;
            this.chkCaptionOverride.Text = "SlicerTitleOverride";
            this.chkCaptionOverride.UseVisualStyleBackColor = true;
            this.chkCaptionOverride.CheckedChanged += new System.EventHandler(this.chkCaptionOverride_CheckedChanged);
            // 
            // rngCaptionOverride
            // 
            this.rngCaptionOverride.AllowResizeableControlSelection = false;
            this.rngCaptionOverride.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.rngCaptionOverride.DialogPrompt = null;
            this.rngCaptionOverride.DialogTitle = null;
            this.rngCaptionOverride.Enabled = false;
            this.rngCaptionOverride.Location = new System.Drawing.Point(231, 95);
            this.rngCaptionOverride.Margin = new Padding(7, 6, 7, 6);
            this.rngCaptionOverride.Name = "rngCaptionOverride";
            this.rngCaptionOverride.ShowTextbox = true;
            this.rngCaptionOverride.SingleCellSelection = true;
            this.rngCaptionOverride.Size = new System.Drawing.Size(281, 26);
            this.rngCaptionOverride.TabIndex = 7;
            // 
            // chkShowEnabledButton
            // 
            this.chkShowEnabledButton.AutoSize = true;
            this.chkShowEnabledButton.Location = new System.Drawing.Point(0, 133);
            this.chkShowEnabledButton.Margin = new Padding(4);
            this.chkShowEnabledButton.Name = "chkShowEnabledButton";
            this.chkShowEnabledButton.Size = new System.Drawing.Size(192, 21);
            this.chkShowEnabledButton.TabIndex = 7;
            this.chkShowEnabledButton.Text = "SlicerShowEnabledButton";
            this.chkShowEnabledButton.UseVisualStyleBackColor = true;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(-4, 0);
            this.label6.Margin = new Padding(4, 0, 4, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(80, 17);
            this.label6.TabIndex = 0;
            this.label6.Text = "SlicerName";
            // 
            // chkShowTitle
            // 
            this.chkShowTitle.AutoSize = true;
            this.chkShowTitle.Location = new System.Drawing.Point(0, 65);
            this.chkShowTitle.Margin = new Padding(4);
            this.chkShowTitle.Name = "chkShowTitle";
            this.chkShowTitle.Size = new System.Drawing.Size(126, 21);
            this.chkShowTitle.TabIndex = 2;
            this.chkShowTitle.Text = "SlicerShowTitle";
            this.chkShowTitle.UseVisualStyleBackColor = true;
            this.chkShowTitle.CheckedChanged += new System.EventHandler(this.chkShowTitle_CheckedChanged);
            // 
            // txtName
            // 
            this.txtName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtName.Location = new System.Drawing.Point(0, 25);
            this.txtName.Margin = new Padding(4);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(511, 22);
            this.txtName.TabIndex = 1;
            // 
            // _middlePanel1
            // 
            this._middlePanel1.Controls.Add(this.chkIndentMembers);
            this._middlePanel1.Dock = DockStyle.Fill;
            this._middlePanel1.Location = new System.Drawing.Point(4, 204);
            this._middlePanel1.Margin = new Padding(4);
            this._middlePanel1.Name = "_middlePanel1";
            this._middlePanel1.Size = new System.Drawing.Size(512, 30);
            this._middlePanel1.TabIndex = 1;
            // 
            // chkIndentMembers
            // 
            this.chkIndentMembers.AutoSize = true;
            this.chkIndentMembers.Location = new System.Drawing.Point(1, 0);
            this.chkIndentMembers.Margin = new Padding(4);
            this.chkIndentMembers.Name = "chkIndentMembers";
            this.chkIndentMembers.Size = new System.Drawing.Size(162, 21);
            this.chkIndentMembers.TabIndex = 0;
            this.chkIndentMembers.Text = "SlicerIndentMembers";
            this.chkIndentMembers.UseVisualStyleBackColor = true;
            // 
            // _bottomPanel
            // 
            this._bottomPanel.Controls.Add(this.chkInPlaceSearch);
            this._bottomPanel.Controls.Add(this.label1);
            this._bottomPanel.Controls.Add(this.placementPicker);
            this._bottomPanel.Controls.Add(this.chkPrint);
            this._bottomPanel.Dock = DockStyle.Fill;
            this._bottomPanel.Location = new System.Drawing.Point(4, 242);
            this._bottomPanel.Margin = new Padding(4);
            this._bottomPanel.Name = "_bottomPanel";
            this._bottomPanel.Size = new System.Drawing.Size(512, 532);
            this._bottomPanel.TabIndex = 3;
            // 
            // chkInPlaceSearch
            // 
            this.chkInPlaceSearch.AutoSize = true;
            this.chkInPlaceSearch.Location = new System.Drawing.Point(1, 85);
            this.chkInPlaceSearch.Name = "chkInPlaceSearch";
            this.chkInPlaceSearch.Size = new System.Drawing.Size(121, 21);
            this.chkInPlaceSearch.TabIndex = 7;
            this.chkInPlaceSearch.Text = "InPlaceSearch";
            this.chkInPlaceSearch.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(-3, 0);
            this.label1.Margin = new Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(165, 17);
            this.label1.TabIndex = 0;
            this.label1.Text = "FloatingObjectPlacement";
            // 
            // placementPicker
            // 
            this.placementPicker.DropDownStyle = ComboBoxStyle.DropDownList;
            this.placementPicker.Location = new System.Drawing.Point(0, 22);
            this.placementPicker.Margin = new Padding(4);
            this.placementPicker.Name = "placementPicker";
            this.placementPicker.Size = new System.Drawing.Size(167, 24);
            this.placementPicker.TabIndex = 1;
            // 
            // chkPrint
            // 
            this.chkPrint.AutoSize = true;
            this.chkPrint.Location = new System.Drawing.Point(1, 55);
            this.chkPrint.Margin = new Padding(4);
            this.chkPrint.Name = "chkPrint";
            this.chkPrint.Size = new System.Drawing.Size(100, 21);
            this.chkPrint.TabIndex = 6;
            this.chkPrint.Text = "PrintObject";
            this.chkPrint.UseVisualStyleBackColor = true;
            // 
            // chkShowAllItem
            // 
            this.chkShowAllItem.AutoSize = true;
            this.chkShowAllItem.Location = new System.Drawing.Point(0, 161);
            this.chkShowAllItem.Name = "chkShowAllItem";
            this.chkShowAllItem.Size = new System.Drawing.Size(175, 26);
            this.chkShowAllItem.TabIndex = 9;
            this.chkShowAllItem.Text = "SlicerShowAllItem";
            this.chkShowAllItem.UseVisualStyleBackColor = true;
            // 
            // SlicerAppearanceControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this._tableLayoutPanel);
            this.Margin = new Padding(4);
            this.Name = "SlicerAppearanceControl";
            this.Size = new System.Drawing.Size(520, 778);
            this._tableLayoutPanel.ResumeLayout(false);
            this._topPanel.ResumeLayout(false);
            this._topPanel.PerformLayout();
            this._middlePanel1.ResumeLayout(false);
            this._middlePanel1.PerformLayout();
            this._bottomPanel.ResumeLayout(false);
            this._bottomPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
