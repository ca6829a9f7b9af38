/*
 * Edits a SubsetGrouping object in a dialog, with its fields read into controls on open and
 * written back on OK. The constructor stores the grouping and its OLAP and workbook context, fills
 * the aggregate-function list, then InitControls copies caption, aggregate function, position,
 * grouping choice and always-show member into controls and selects the tab that matches the
 * grouping's Type. The ranking, filter and custom editors each receive the matching part of the
 * grouping, so they work on those objects rather than on copies made here. ok_Click writes the
 * shared fields back, sets Type from whichever tab is showing, and asks the ranking or filter
 * editor to commit. The grouping is changed in place, so an empty CustomSelections is filled in
 * during initialisation even if the user later cancels.
 */
using System;
using System.Windows.Forms;

using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Excel.Model;
using TalmeVio.WebServiceClient;
using XL = Microsoft.Office.Interop.Excel;
using TalmeVio.Resources;
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Controls.SetFunctions;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// Summary description for SetFunctionSubsetGroupingForm.	
    /// </summary>   
    public partial class SetFunctionSubsetGroupingForm : Forms.BaseForm
    {
        #region Members

        /// <summary>
        /// The grouping being edited; this form assigns its properties directly instead of building
        /// a new object.
        /// </summary>
        private SubsetGrouping _subsetGrouping;
        private WorkbookSet _oWorkbookSet;
        private Connection _oConnection;

        /// <summary>
        /// The base report, dimension and report context are only passed through to the child
        /// editors and the always-show picker.
        /// </summary>
        private Report _oBaseReport;
        private Dimension _oBaseDimension;
        private TalmeVio.View.DataView.ReportContext _repContext;

        private string _xml;
        #region Controls

        private Button ok;
        private Button cancel;
        private TextBox txtCaption;
        private GroupBox grpRanking;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private GroupBox grpFilter;
        private GroupBox grpCustom;
        private System.Windows.Forms.CheckBox chkGroupBeforeItems;
        private DimensionControl dimensionControl1;
        private System.Windows.Forms.RadioButton rdGroupUnselected;
        private System.Windows.Forms.RadioButton rdGroupSelected;
        private RankingUI rankingUI1;
        private FilterUI filterUI1;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabRanking;
        private System.Windows.Forms.TabPage tabFilter;
        private System.Windows.Forms.TabPage tabCustom;
        private Label label3;
        private MemberDDLBWithRangePicker ddlbAlwaysShow;
        private ComboBox cboAggregateType;
        private System.ComponentModel.IContainer components = null;
        #endregion // Controls
        #endregion // Members

        #region Constructor

        /// <summary>
        /// The default constructor
        /// </summary>
        public SetFunctionSubsetGroupingForm(SubsetGrouping subsetGrouping, WorkbookSet oWorkbookSet, Connection oConnection, Report oBaseReport, Dimension oBaseDimension, TalmeVio.View.DataView.ReportContext repContext = null)
        {
            _subsetGrouping = subsetGrouping;
            _oWorkbookSet = oWorkbookSet;
            _oConnection = oConnection;
            _oBaseReport = oBaseReport;
            _oBaseDimension = oBaseDimension;
            _repContext = repContext;
            _xml = _subsetGrouping.Xml;


            // Must come before the lines below, because the group boxes and combo box referenced
            // there are created inside InitializeComponent.
            InitializeComponent();

            // Gives the filter and custom group boxes the same bounds as the ranking box, so the
            // three tab pages line up.
            this.grpFilter.Location = this.grpCustom.Location = grpRanking.Location;
            this.grpFilter.Size = this.grpCustom.Size = grpRanking.Size;

            // The first entry has a null value and empty text, letting the user pick no aggregate
            // function; ok_Click then stores null. The list is filled before InitControls so that
            // SetSelectedItem can find the item matching the stored function.
            cboAggregateType.Items.AddRange(new object[] 
            { 
                DropDownWrapperItemHelper.Create<AggregateTypes?>(null, ""),
                DropDownWrapperItemHelper.Create<AggregateTypes?>(AggregateTypes.Default, TalmeVio.Resources.TextResources.GetString("AggregateTypes.Default")),
                DropDownWrapperItemHelper.Create<AggregateTypes?>(AggregateTypes.Sum, TalmeVio.Resources.TextResources.GetString("AggregateTypes.Sum")), 
                DropDownWrapperItemHelper.Create<AggregateTypes?>(AggregateTypes.Average, TalmeVio.Resources.TextResources.GetString("AggregateTypes.Average")), 
                DropDownWrapperItemHelper.Create<AggregateTypes?>(AggregateTypes.Count, TalmeVio.Resources.TextResources.GetString("AggregateTypes.Count")), 
                DropDownWrapperItemHelper.Create<AggregateTypes?>(AggregateTypes.Min, TalmeVio.Resources.TextResources.GetString("AggregateTypes.Min")), 
                DropDownWrapperItemHelper.Create<AggregateTypes?>(AggregateTypes.Max, TalmeVio.Resources.TextResources.GetString("AggregateTypes.Max")) 
            });

            Forms.BaseForm.UpdateForm(this);

            // Set controls to default values
            InitControls();
        }
        #endregion // Constructor

        // <summary>
        // Initialises the controls based on the settings in the subset grouping object.
        // </summary>
        private void InitControls()
        {
            // An empty or null caption shows the "Others" resource text; ok_Click applies the same
            // fallback, so this form never stores an empty caption.
            txtCaption.Text = string.IsNullOrEmpty(_subsetGrouping.AggregateMemberCaption) ? TextResources.GetString("Others") : _subsetGrouping.AggregateMemberCaption;
            DropDownWrapperItemHelper.SetSelectedItem(cboAggregateType, _subsetGrouping.AggregateFunction);

            chkGroupBeforeItems.Checked = _subsetGrouping.GroupAtStart;

            // GroupSubset true maps to the "selected" radio button and false to "unselected";
            // ok_Click reads back only rdGroupSelected.
            if (_subsetGrouping.GroupSubset)
            {
                rdGroupSelected.Checked = true;
            }
            else
            {
                rdGroupUnselected.Checked = true;
            }
            // The stored type only chooses the starting tab. A value outside these three cases
            // leaves the designer default, index 0, which is the ranking tab.
            switch (_subsetGrouping.Type)
            {
                case SubsetGrouping.SubsetGroupingTypes.Ranking:
                    InitRankingControls();
                    break;
                case SubsetGrouping.SubsetGroupingTypes.Filter:
                    InitFilterControls();
                    break;
                case SubsetGrouping.SubsetGroupingTypes.Custom:
                    InitCustomControls();
                    break;
            }

            // Has to run before dimensionControl1 is initialised below, so that control always
            // receives a selection object for the base dimension.
            if (_subsetGrouping.CustomSelections == null)
            {
                InitBlankCustomSelection();
            }

            // Both editors are initialised whatever the type, so switching tabs before pressing OK
            // shows a ready editor.
            rankingUI1.InitControl(_subsetGrouping.Ranking, _oWorkbookSet, _oConnection, _oBaseReport, _oBaseDimension, _repContext);
            filterUI1.InitControl(_subsetGrouping.Filter, _oWorkbookSet, _oConnection, _oBaseReport, _oBaseDimension, _repContext);

            dimensionControl1.InitDimension(_oWorkbookSet, _oWorkbookSet.GetWorkbook(), _oConnection, _subsetGrouping.CustomSelections, _oBaseReport);

            // Limits the always-show picker to members of the base dimension.
            ddlbAlwaysShow.SetOlapContext(_oWorkbookSet, _oConnection, _oBaseDimension.UniqueName, null);
            ddlbAlwaysShow.SetSelectionItem(_subsetGrouping.AlwaysShowMember);
        }

        private void InitRankingControls()
        {
            tabControl1.SelectedTab = tabRanking;
        }

        private void InitFilterControls()
        {
            tabControl1.SelectedTab = tabFilter;
        }
        private void InitCustomControls()
        {
            tabControl1.SelectedTab = tabCustom;
        }

        private void InitBlankCustomSelection()
        {
            _subsetGrouping.CustomSelections = _oWorkbookSet.DataEngine.InitDimension(_oConnection, _oBaseDimension.UniqueName);
        }
   
        private void rdType_CheckedChanged(object sender, EventArgs e)
        {

        }
        #region Events
        /// <summary>
        /// OK clicked.  Copy the information to the subset grouping object and close the form.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">Standard event arguments</param>
        private void ok_Click(object sender, EventArgs e)
        {
            _subsetGrouping.AggregateMemberCaption = string.IsNullOrEmpty(txtCaption.Text) ? TextResources.GetString("Others") : txtCaption.Text;
            _subsetGrouping.AggregateFunction = DropDownWrapperItemHelper.GetSelectedValue<AggregateTypes?>(cboAggregateType);

            _subsetGrouping.GroupAtStart = chkGroupBeforeItems.Checked;
            _subsetGrouping.GroupSubset = rdGroupSelected.Checked;

            bool showErrorMessage = false;

            // The tab showing when OK is pressed decides the type. The custom tab needs no commit
            // call here because dimensionControl1 was handed the grouping's CustomSelections
            // object during InitControls.
            if (tabControl1.SelectedTab == tabRanking)
            {
                _subsetGrouping.Type = SubsetGrouping.SubsetGroupingTypes.Ranking;
                rankingUI1.AcceptChanges();
            }
            else if (tabControl1.SelectedTab == tabFilter)
            {
                _subsetGrouping.Type = SubsetGrouping.SubsetGroupingTypes.Filter;
                // Only the filter editor reports a validation problem, through this out flag; the
                // ranking editor gives no such result.
                filterUI1.AcceptChanges(out showErrorMessage);
            }
            else if (tabControl1.SelectedTab == tabCustom)
            {
                _subsetGrouping.Type = SubsetGrouping.SubsetGroupingTypes.Custom;
            }

            // Get the Always Shows setting
            _subsetGrouping.AlwaysShowMember = ddlbAlwaysShow.GetSelectionItem();

            // The OK button's DialogResult is OK, which would close the dialog. Resetting it to
            // None keeps the form open, although the fields assigned above remain written to the
            // grouping.
            if (showErrorMessage == true)
            {
                // Set dialog result to anything but OK to allow user to correct value.
                DialogResult = System.Windows.Forms.DialogResult.None;
            }
        }

        /// <summary>
        /// Cancel clicked.  Close the form leaving the subset grouping object unchanged.
        /// </summary>
        private void cancel_Click(object sender, EventArgs e)
        {
            // The cancel button also has DialogResult.Cancel and is the form's CancelButton, so
            // Escape closes the form too, without running ok_Click.
            Close();
        }
        #endregion // Events
        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only managed designer components are released, and only when called from Dispose
            // rather than from a finalizer.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }
        #endregion Dispose

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ok = new System.Windows.Forms.Button();
            this.cancel = new System.Windows.Forms.Button();
            this.txtCaption = new System.Windows.Forms.TextBox();
            this.grpRanking = new System.Windows.Forms.GroupBox();
            this.rankingUI1 = new RankingUI();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.grpFilter = new System.Windows.Forms.GroupBox();
            this.filterUI1 = new FilterUI();
            this.grpCustom = new System.Windows.Forms.GroupBox();
            this.dimensionControl1 = new DimensionControl();
            this.chkGroupBeforeItems = new System.Windows.Forms.CheckBox();
            this.rdGroupUnselected = new System.Windows.Forms.RadioButton();
            this.rdGroupSelected = new System.Windows.Forms.RadioButton();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabRanking = new System.Windows.Forms.TabPage();
            this.tabFilter = new System.Windows.Forms.TabPage();
            this.tabCustom = new System.Windows.Forms.TabPage();
            this.label3 = new System.Windows.Forms.Label();
            this.ddlbAlwaysShow = new MemberDDLBWithRangePicker();
            this.cboAggregateType = new System.Windows.Forms.ComboBox();
            this.grpRanking.SuspendLayout();
            this.grpFilter.SuspendLayout();
            this.grpCustom.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabRanking.SuspendLayout();
            this.tabFilter.SuspendLayout();
            this.tabCustom.SuspendLayout();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 481);
            // 
            // ok
            // 
            this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Location = new System.Drawing.Point(557, 481);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 100000;
            this.ok.Text = "OK";
            this.ok.UseVisualStyleBackColor = true;
            this.ok.Click += new System.EventHandler(this.ok_Click);
            // 
            // cancel
            // 
            this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(638, 481);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 100001;
            this.cancel.Text = "Cancel";
            this.cancel.UseVisualStyleBackColor = true;
            this.cancel.Click += new System.EventHandler(this.cancel_Click);
            // 
            // txtCaption
            // 
            this.txtCaption.Location = new System.Drawing.Point(12, 50);
            this.txtCaption.Name = "txtCaption";
            this.txtCaption.Size = new System.Drawing.Size(268, 20);
            this.txtCaption.TabIndex = 100005;
            // 
            // grpRanking
            // 
            this.grpRanking.Controls.Add(this.rankingUI1);
            this.grpRanking.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpRanking.Location = new System.Drawing.Point(3, 3);
            this.grpRanking.Name = "grpRanking";
            this.grpRanking.Size = new System.Drawing.Size(687, 279);
            this.grpRanking.TabIndex = 100006;
            this.grpRanking.TabStop = false;
            this.grpRanking.Text = "subsetByRanking";
            // 
            // rankingUI1
            // 
            this.rankingUI1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rankingUI1.Location = new System.Drawing.Point(6, 19);
            this.rankingUI1.Name = "rankingUI1";
            this.rankingUI1.Size = new System.Drawing.Size(675, 254);
            this.rankingUI1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(9, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(148, 13);
            this.label1.TabIndex = 100007;
            this.label1.Text = "lblSubsetGroupingExplanation";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(9, 31);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(127, 13);
            this.label2.TabIndex = 100008;
            this.label2.Text = "lblSubsetAggregateName";
            // 
            // grpFilter
            // 
            this.grpFilter.Controls.Add(this.filterUI1);
            this.grpFilter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpFilter.Location = new System.Drawing.Point(3, 3);
            this.grpFilter.Name = "grpFilter";
            this.grpFilter.Size = new System.Drawing.Size(687, 279);
            this.grpFilter.TabIndex = 100009;
            this.grpFilter.TabStop = false;
            this.grpFilter.Text = "subsetByFilter";
            // 
            // filterUI1
            // 
            this.filterUI1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.filterUI1.Location = new System.Drawing.Point(3, 16);
            this.filterUI1.Name = "filterUI1";
            this.filterUI1.Size = new System.Drawing.Size(681, 260);
            this.filterUI1.TabIndex = 0;
            // 
            // grpCustom
            // 
            this.grpCustom.Controls.Add(this.dimensionControl1);
            this.grpCustom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpCustom.Location = new System.Drawing.Point(3, 3);
            this.grpCustom.Name = "grpCustom";
            this.grpCustom.Size = new System.Drawing.Size(687, 279);
            this.grpCustom.TabIndex = 100010;
            this.grpCustom.TabStop = false;
            this.grpCustom.Text = "subsetByCustom";
            // 
            // dimensionControl1
            // 
            this.dimensionControl1.AllowKpiCharts = true;
            this.dimensionControl1.AllowMicroCharts = true;
            this.dimensionControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dimensionControl1.GroupPropertiesByName = false;
            this.dimensionControl1.HideExcelRangeSelection = false;
            this.dimensionControl1.HideSlicerSelection = false;
            this.dimensionControl1.HideTabs = true;
            this.dimensionControl1.IsHosted = false;
            this.dimensionControl1.Location = new System.Drawing.Point(6, 19);
            this.dimensionControl1.MemberSelectionsOnly = false;
            this.dimensionControl1.Name = "dimensionControl1";
            this.dimensionControl1.SearchToolbarOnly = false;
            this.dimensionControl1.ShowAdvancedTab = false;
            this.dimensionControl1.ShowDisplayTab = true;
            this.dimensionControl1.ShowKpis = false;
            this.dimensionControl1.ShowMeasureNumberFormatting = false;
            this.dimensionControl1.ShowZoomButton = false;
            this.dimensionControl1.SingleMembersOnly = false;
            this.dimensionControl1.Size = new System.Drawing.Size(675, 254);
            this.dimensionControl1.TabIndex = 0;
            // 
            // chkGroupBeforeItems
            // 
            this.chkGroupBeforeItems.AutoSize = true;
            this.chkGroupBeforeItems.Location = new System.Drawing.Point(413, 51);
            this.chkGroupBeforeItems.Name = "chkGroupBeforeItems";
            this.chkGroupBeforeItems.Size = new System.Drawing.Size(129, 17);
            this.chkGroupBeforeItems.TabIndex = 100011;
            this.chkGroupBeforeItems.Text = "chkGroupBeforeItems";
            this.chkGroupBeforeItems.UseVisualStyleBackColor = true;
            // 
            // rdGroupUnselected
            // 
            this.rdGroupUnselected.AutoSize = true;
            this.rdGroupUnselected.Location = new System.Drawing.Point(12, 76);
            this.rdGroupUnselected.Name = "rdGroupUnselected";
            this.rdGroupUnselected.Size = new System.Drawing.Size(117, 17);
            this.rdGroupUnselected.TabIndex = 1;
            this.rdGroupUnselected.TabStop = true;
            this.rdGroupUnselected.Text = "rdGroupUnselected";
            this.rdGroupUnselected.UseVisualStyleBackColor = true;
            // 
            // rdGroupSelected
            // 
            this.rdGroupSelected.AutoSize = true;
            this.rdGroupSelected.Location = new System.Drawing.Point(12, 99);
            this.rdGroupSelected.Name = "rdGroupSelected";
            this.rdGroupSelected.Size = new System.Drawing.Size(105, 17);
            this.rdGroupSelected.TabIndex = 0;
            this.rdGroupSelected.TabStop = true;
            this.rdGroupSelected.Text = "rdGroupSelected";
            this.rdGroupSelected.UseVisualStyleBackColor = true;
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Appearance = System.Windows.Forms.TabAppearance.FlatButtons;
            this.tabControl1.Controls.Add(this.tabRanking);
            this.tabControl1.Controls.Add(this.tabFilter);
            this.tabControl1.Controls.Add(this.tabCustom);
            this.tabControl1.Location = new System.Drawing.Point(12, 122);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(701, 314);
            this.tabControl1.TabIndex = 100015;
            // 
            // tabRanking
            // 
            this.tabRanking.Controls.Add(this.grpRanking);
            this.tabRanking.Location = new System.Drawing.Point(4, 25);
            this.tabRanking.Name = "tabRanking";
            this.tabRanking.Padding = new System.Windows.Forms.Padding(3);
            this.tabRanking.Size = new System.Drawing.Size(693, 285);
            this.tabRanking.TabIndex = 0;
            this.tabRanking.Text = "subsetByRanking";
            this.tabRanking.UseVisualStyleBackColor = true;
            // 
            // tabFilter
            // 
            this.tabFilter.Controls.Add(this.grpFilter);
            this.tabFilter.Location = new System.Drawing.Point(4, 25);
            this.tabFilter.Name = "tabFilter";
            this.tabFilter.Padding = new System.Windows.Forms.Padding(3);
            this.tabFilter.Size = new System.Drawing.Size(693, 285);
            this.tabFilter.TabIndex = 1;
            this.tabFilter.Text = "subsetByFilter";
            this.tabFilter.UseVisualStyleBackColor = true;
            // 
            // tabCustom
            // 
            this.tabCustom.Controls.Add(this.grpCustom);
            this.tabCustom.Location = new System.Drawing.Point(4, 25);
            this.tabCustom.Name = "tabCustom";
            this.tabCustom.Padding = new System.Windows.Forms.Padding(3);
            this.tabCustom.Size = new System.Drawing.Size(693, 285);
            this.tabCustom.TabIndex = 2;
            this.tabCustom.Text = "subsetByCustom";
            this.tabCustom.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(13, 439);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(77, 13);
            this.label3.TabIndex = 100016;
            this.label3.Text = "lblAlwaysShow";
            // 
            // ddlbAlwaysShow
            // 
            this.ddlbAlwaysShow.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.ddlbAlwaysShow.AutoCompleteCustomSource = null;
            this.ddlbAlwaysShow.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.None;
            this.ddlbAlwaysShow.Location = new System.Drawing.Point(12, 455);
            this.ddlbAlwaysShow.MaximumSize = new System.Drawing.Size(30000, 21);
            this.ddlbAlwaysShow.MinimumSize = new System.Drawing.Size(0, 21);
            this.ddlbAlwaysShow.Name = "ddlbAlwaysShow";
            this.ddlbAlwaysShow.Size = new System.Drawing.Size(268, 21);
            this.ddlbAlwaysShow.TabIndex = 100017;
            // 
            // cboAggregateType
            // 
            this.cboAggregateType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboAggregateType.FormattingEnabled = true;
            this.cboAggregateType.Location = new System.Drawing.Point(286, 49);
            this.cboAggregateType.Name = "cboAggregateType";
            this.cboAggregateType.Size = new System.Drawing.Size(121, 21);
            this.cboAggregateType.TabIndex = 100018;
            // 
            // SetFunctionSubsetGroupingForm
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancel;
            this.ClientSize = new System.Drawing.Size(725, 516);
            this.Controls.Add(this.cboAggregateType);
            this.Controls.Add(this.ddlbAlwaysShow);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.rdGroupSelected);
            this.Controls.Add(this.rdGroupUnselected);
            this.Controls.Add(this.chkGroupBeforeItems);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtCaption);
            this.Controls.Add(this.cancel);
            this.Controls.Add(this.ok);
            this.Name = "SetFunctionSubsetGroupingForm";
            this.Text = "SetFunctionSubsetGroupingForm";
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.ok, 0);
            this.Controls.SetChildIndex(this.cancel, 0);
            this.Controls.SetChildIndex(this.txtCaption, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.chkGroupBeforeItems, 0);
            this.Controls.SetChildIndex(this.rdGroupUnselected, 0);
            this.Controls.SetChildIndex(this.rdGroupSelected, 0);
            this.Controls.SetChildIndex(this.tabControl1, 0);
            this.Controls.SetChildIndex(this.label3, 0);
            this.Controls.SetChildIndex(this.ddlbAlwaysShow, 0);
            this.Controls.SetChildIndex(this.cboAggregateType, 0);
            this.grpRanking.ResumeLayout(false);
            this.grpFilter.ResumeLayout(false);
            this.grpCustom.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabRanking.ResumeLayout(false);
            this.tabFilter.ResumeLayout(false);
            this.tabCustom.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Used as the form's help file
        /// </summary>
        protected override string HelpUrl
        {
            // Overrides the base form's help target with a fixed page for this dialog.
            get
            {
                return "https://help.vendor.example/outlier-grouping-6560d32c-aa99-47c6-b90a-c8bd573b4796";
            }
        }
    }
}
