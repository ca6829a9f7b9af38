/*
 * A WinForms control that edits a Filter in three parts: what is tested on the left (a measure or
 * a slice), the comparison operator (fixed, or read from an Excel cell), and what it is compared
 * with on the right (a value, the current measure, a chosen measure, a slice, or null).
 * InitControl reads the filter into the controls, and AcceptChanges writes the control state back
 * into that same Filter object. The radio and combo handlers enable, show or hide the inputs that
 * match each choice. InitControl must run before AcceptChanges, because it sets the engine,
 * connection, measures hierarchy and filter fields that AcceptChanges reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Resources;
using TalmeVio.View.DataView;

namespace TalmeVio.Excel.UserInterface.Controls.SetFunctions
{
    public class FilterUI : System.Windows.Forms.UserControl
    {
        #region Fields
        private Report m_oBaseReport;
        private Filter m_oFilter;
        private WorkbookSet m_oWorkbookSet;
        private DataEngine m_oDataEngine;
        private TalmeVio.Data.Connection m_oConnection;
        /// <summary>
        /// Unique name of the cube's measures hierarchy. It is used to build measure dimensions and
        /// to pick measure dimensions out of a slice.
        /// </summary>
        private string m_MeasuresHierarchy;
        private string m_savedFilterXml;
        /// <summary>
        /// Set only when the report context yields exactly one hierarchy of calculated members.
        /// AcceptChanges reads it when the custom-measure radio is checked.
        /// </summary>
        private string _customMeasureHierarchy;

        private System.Windows.Forms.SplitContainer splitContainer2;
        private System.Windows.Forms.GroupBox groupBox3;
        private MemberTreeViewComboBox ddlbLHSMeasure;
        private SliceControl sliceLHS;
        private System.Windows.Forms.RadioButton rdoThisMeasure;
        private System.Windows.Forms.RadioButton rdoCurrentMeasure;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.GroupBox groupBox2;
        private ExcelRangePicker rngOperation;
        private System.Windows.Forms.RadioButton rdOperationRange;
        private System.Windows.Forms.RadioButton rdOperationFixed;
        private System.Windows.Forms.ComboBox ddlbOperation;
        private System.Windows.Forms.GroupBox groupBox1;
        private ExcelRangeDoublePicker numValue;
        private MemberTreeViewComboBox ddlbRHSMeasure;
        private SliceControl sliceRHS;
        /// <summary>
        /// Items 0 to 4 mean value, current measure, chosen measure, slice and null. InitControl,
        /// AcceptChanges and UpdateRHS all depend on this index order.
        /// </summary>
        private System.Windows.Forms.ComboBox ddlbRHS;
        private System.Windows.Forms.RadioButton rdoMeasureInSlice;
        private System.Windows.Forms.Panel flowRHS;
        private System.Windows.Forms.Panel rankMeasurePanel;
        private System.Windows.Forms.Panel rankCustomPanel;
        private System.Windows.Forms.ComboBox cboCustomMeasure;
        private System.Windows.Forms.RadioButton rdoCustomMeasure;
        private System.ComponentModel.IContainer components = null;
        #endregion

        public FilterUI()
        {
            InitializeComponent();

            // On very high DPI screens the operator panel's minimum width is scaled, for example
            // from 100 to 175.
            if (WorkbookSet.VeryHighDpi)
            {
                splitContainer1.Panel1MinSize = (int)(splitContainer1.Panel1MinSize * 1.75);
            }
        }

        public void InitControl(Filter oFilter, WorkbookSet oWorkbookSet, TalmeVio.Data.Connection oConnection, Report oBaseReport, Dimension oBaseDim, ReportContext repContext = null)
        {

            ddlbLHSMeasure.CloseOnFirstClick = true;
            ddlbRHSMeasure.CloseOnFirstClick = true;

            m_oBaseReport = oBaseReport;
            m_oConnection = oConnection;
            m_oWorkbookSet = oWorkbookSet;
            m_oDataEngine = oWorkbookSet.DataEngine;
            m_MeasuresHierarchy = m_oDataEngine.GetCubeProp(m_oConnection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            m_savedFilterXml = oFilter.Xml;

            var originalSliceCount = oFilter.LeftDimensions.Count;
            sliceLHS.InitSlice(oWorkbookSet, oConnection);
            ddlbLHSMeasure.SetOlapContext(oWorkbookSet.DataEngine, oConnection, m_MeasuresHierarchy, oWorkbookSet.UserSettings);
            sliceRHS.InitSlice(oWorkbookSet, oConnection);
            ddlbRHSMeasure.SetOlapContext(oWorkbookSet.DataEngine, oConnection, m_MeasuresHierarchy, oWorkbookSet.UserSettings);


            // Items must be added in this order, because every later check uses the index, not the
            // text.
            ddlbRHS.Items.Clear();
            ddlbRHS.Items.Add(TextResources.GetString("filterUseValue"));
            ddlbRHS.Items.Add(TextResources.GetString("filterCurMeasure"));
            ddlbRHS.Items.Add(TextResources.GetString("filterMeasure"));
            ddlbRHS.Items.Add(TextResources.GetString("filterSlice"));
            ddlbRHS.Items.Add(TextResources.GetString("filterNull"));

            numValue.InitExcelRangePicker(oWorkbookSet, oFilter.Value);
            rngOperation.InitExcelRangePicker(oWorkbookSet);

            // Picks the right-side mode. Any CurrentMember selection gives 1. A single measures
            // dimension with a selection gives 2, and its first member is loaded into the combo.
            // Any other non-empty right side gives 3. UseNull gives 4, and anything else gives 0.
            if (oFilter.RightDimensions.Exists(dim => dim.MemberSelections.Exists(sel => sel.Item is CurrentMember)))
                ddlbRHS.SelectedIndex = 1;
            else if (oFilter.RightDimensions.Count == 1 && oFilter.RightDimensions.Exists(dim => dim.DimensionType == DimensionTypes.Measures && dim.MemberSelections.Count > 0))
            {
                ddlbRHSMeasure.SetSelectionItem(oFilter.RightDimensions.First(dim => dim.DimensionType == DimensionTypes.Measures).MemberSelections.First().Item);
                ddlbRHS.SelectedIndex = 2;
            }
            else if (oFilter.RightDimensions.Count > 0)
                ddlbRHS.SelectedIndex = 3;
            else if (oFilter.ValueComparisonType == Filter.ValueComparisonTypes.UseNull)
                ddlbRHS.SelectedIndex = 4;
            else
                ddlbRHS.SelectedIndex = 0;

            m_oFilter = oFilter;

            ddlbOperation.Items.Clear();
            ddlbOperation.Items.Add(Filter.GetOperation(ComparisonOperators.EqualTo));
            ddlbOperation.Items.Add(Filter.GetOperation(ComparisonOperators.NotEqualTo));
            ddlbOperation.Items.Add(Filter.GetOperation(ComparisonOperators.GreaterThan));
            ddlbOperation.Items.Add(Filter.GetOperation(ComparisonOperators.GreaterThanOrEqualTo));
            ddlbOperation.Items.Add(Filter.GetOperation(ComparisonOperators.LessThan));
            ddlbOperation.Items.Add(Filter.GetOperation(ComparisonOperators.LessThanOrEqualTo));
            // The operator combo shows the operator's value even when it comes from a range. If it
            // is a range variable, the range radio and picker are filled in as well.
            ddlbOperation.SelectedItem = Filter.GetOperation(oFilter.FilterOperation.Value);
            if (oFilter.FilterOperation is TalmeVio.Model.ComparisonOperatorRangeVariable)
            {
                rdOperationRange.Checked = true;
                rngOperation.SetSelection(((TalmeVio.Model.ComparisonOperatorRangeVariable)oFilter.FilterOperation).Range);
            }
            // Called directly because CheckedChanged does not fire when the designer default
            // (fixed) stays checked, and the enabled states would then not be set.
            rdOperation_CheckedChanged(this, EventArgs.Empty);

            sliceRHS.Slice = oFilter.RightDimensions;

            sliceLHS.InitSlice(oWorkbookSet, oConnection);
            ddlbLHSMeasure.SetOlapContext(oWorkbookSet.DataEngine, oConnection, m_MeasuresHierarchy, oWorkbookSet.UserSettings);

            // A new collection holding the same dimensions, so removing the measure dimension
            // below leaves oFilter.LeftDimensions unchanged.
            DimensionCollection slice = new DimensionCollection("dimensions");
            slice.AddRange(oFilter.LeftDimensions);

            // Adds each dimension on the base report's other axis that the slice lacks, with a
            // DefaultMember selection. For example, if the base dimension is on rows, every
            // missing column dimension is added.
            if (oBaseDim != null && oBaseReport != null)
                foreach (Dimension oDim in oBaseReport.Axes[oBaseDim.Dimensions.Axis.ID == Axes.Rows ? Axes.Columns : Axes.Rows].Dimensions)
                {
                    if (!slice.Exists(rankdim => rankdim.UniqueName == oDim.UniqueName))
                    {
                        Dimension dim = m_oDataEngine.InitDimension(m_oConnection, oDim.UniqueName);
                        dim.MemberSelections.Add(new MemberSelection(new DefaultMember(), MemberSelectionType.Member));
                        slice.Add(dim);
                    }
                }

            Dimension measureDimension = slice.FirstOrDefault(dim => dim.DimensionType == DimensionTypes.Measures);

            bool removeMeasureDim = false;

            // With no measure dimension, or one using CurrentMember, the current-measure option is
            // chosen and the measure is kept out of the displayed slice.
            if (measureDimension == null || measureDimension.MemberSelections.Exists(sel => sel.Item is CurrentMember))
            {
                rdoCurrentMeasure.Checked = true;
                removeMeasureDim = true;
            }
            else if (measureDimension != null)
            {
                // A single non-range measure member goes into the measure combo. If the measure is
                // the slice's only dimension, it becomes the "this measure" choice and is removed
                // from the slice. Otherwise it stays in the slice. A range selection always stays
                // in the slice.
                if (measureDimension.MemberSelections.Count > 0 && !(measureDimension.MemberSelections.First().Item is TalmeVio.Model.RangeSelectionItem))
                {
                    SelectionItem measureSelItem = measureDimension.MemberSelections.First().Item;
                    ddlbLHSMeasure.SetSelectionItem(measureSelItem);

                    if (measureSelItem is DefaultMember)
                        ddlbLHSMeasure.Text = measureSelItem.ToString();

                    if (slice.Count == 1)
                    {
                        removeMeasureDim = true;
                        rdoThisMeasure.Checked = true;
                    }
                    else
                        rdoMeasureInSlice.Checked = true;
                }
                else
                    rdoMeasureInSlice.Checked = true;
            }

            // The null check is needed because removeMeasureDim is also true when no measure
            // dimension exists.
            if (measureDimension != null && removeMeasureDim)
                slice.Remove(measureDimension);

            sliceLHS.Slice = slice;

            // UpdateRHS sizes and shows the right-side editors. UpdateLHS(null) sets the enabled
            // states without unchecking any radio.
            UpdateRHS();

            UpdateLHS(null);

            // Setup the list of custom calculated measures (if any)

            if (repContext != null)
            {
                var customMeasuresByHierarchy = repContext.GetCalculatedMembers(m_oWorkbookSet.DataEngine, m_oWorkbookSet.GetWorkbook());

                // Only a single hierarchy is supported. A null result gives a null count, which
                // does not equal 1, so that case is skipped too.
                if (customMeasuresByHierarchy?.Count == 1)
                {
                    var hierarchy = customMeasuresByHierarchy.First();
                    SetCustomMeasures(hierarchy.Key, hierarchy.Value, originalSliceCount);
                }
            }
        }

        private void SetCustomMeasures(string hierarchy, List<KeyValuePair<string, string>> customMeasures, int originalSliceCount)
        {
            _customMeasureHierarchy = hierarchy;

            // Setup combo, then select the current one if present
            bool currentCustomMeasureApplied;
            // The out value reports whether one of the filter's current left dimensions matches an
            // entry, and that entry is selected in the combo.
            SetFunctionCommon.SetupCustomMeasures(cboCustomMeasure, customMeasures, m_oFilter.LeftDimensions, out currentCustomMeasureApplied);

            bool customMeasuresAvailable = cboCustomMeasure.Items.Count > 0;

            // Choose this option by default if there was no measure selected in LHS
            rdoCustomMeasure.Checked = customMeasuresAvailable && (currentCustomMeasureApplied || originalSliceCount == 0);
            // The custom option stays hidden when the combo has no entries.
            rankCustomPanel.Visible = customMeasuresAvailable;
        }

        /// <summary>False hides the left-side measure choice when the caller fixes the measure.</summary>
        public bool ShowMeasure
        {
            get { return ddlbLHSMeasure.Visible; }
            set { ddlbLHSMeasure.Visible = value; }
        }

        /// <summary>
        /// Rebuilds the left dimensions, operator, value and right dimensions from the controls.
        /// cancelled is true only when the user cancels the slice prompt. By then the left side and
        /// operator have already been written to the filter.
        /// </summary>
        public void AcceptChanges(out bool cancelled)
        {
            // Separate fresh measure dimensions for the left and right sides, so adding selections
            // to one never affects the other.
            Dimension oDim = m_oDataEngine.InitDimension(m_oConnection, m_MeasuresHierarchy);
            Dimension oDimRHS = m_oDataEngine.InitDimension(m_oConnection, m_MeasuresHierarchy);

            m_oFilter.LeftDimensions.Clear();

            // Only the current-measure and this-measure choices add a measure dimension here. If
            // the combo has no selection, no measure is added.
            if (rdoCurrentMeasure.Checked)
            {
                oDim.MemberSelections.Add(new MemberSelection(new CurrentMember(), MemberSelectionType.Member));
                m_oFilter.LeftDimensions.Add(oDim);
            }
            else if (rdoThisMeasure.Checked)
            {
                MemberSelection sel = ddlbLHSMeasure.GetMemberSelection();
                if (sel != null)
                {
                    oDim.MemberSelections.Add(sel);
                    m_oFilter.LeftDimensions.Add(oDim);
                }
            }

            IEnumerable<Dimension> customSlice;

            if (rdoMeasureInSlice.Checked)
            {
                customSlice = sliceLHS.Slice;
            }
            else if (rdoCustomMeasure.Checked)
            {
                customSlice = SetFunctionCommon.GetCustomSlice(m_oWorkbookSet.DataEngine, m_oConnection, _customMeasureHierarchy, cboCustomMeasure);
            }
            else
            {
                // Measure dimensions are dropped so the slice cannot add a second measure next to
                // the one added above, or next to the current measure.
                customSlice = sliceLHS.Slice.Where(dim => dim.UniqueName != m_MeasuresHierarchy);
            }

            m_oFilter.LeftDimensions.AddRange(customSlice);

            // The fixed operator is parsed back from the combo's display text, which is the same
            // text InitControl put in.
            if (rdOperationFixed.Checked)
                m_oFilter.FilterOperation = new ComparisonOperatorVariable(Filter.GetOperation((string)ddlbOperation.Text));
            else
                m_oFilter.FilterOperation = new TalmeVio.Model.ComparisonOperatorRangeVariable(rngOperation.SelectionRange);

            // Resets the value-comparison type, value and right side to their defaults. Then only
            // the branch for the selected index below overrides them.
            m_oFilter.ValueComparisonType = Filter.ValueComparisonTypes.UseValue;

            m_oFilter.Value = new DoubleVariable(0);

            m_oFilter.RightDimensions.Clear();

            if (ddlbRHS.SelectedIndex == 0)
            {
                m_oFilter.Value = numValue.Value;
            }
            if (ddlbRHS.SelectedIndex == 1)
            {
                oDimRHS.MemberSelections.Add(new MemberSelection(new CurrentMember(), MemberSelectionType.Member));
                m_oFilter.RightDimensions.Add(oDimRHS);
            }
            // A chosen measure needs both a non-empty unique name and a non-null selection.
            // Otherwise the right side stays empty.
            if (ddlbRHS.SelectedIndex == 2 && !string.IsNullOrEmpty(ddlbRHSMeasure.UniqueName))
            {
                MemberSelection sel = ddlbRHSMeasure.GetMemberSelection();
                if (sel != null)
                {
                    oDimRHS.MemberSelections.Add(sel);
                    m_oFilter.RightDimensions.Add(oDimRHS);
                }
            }
            if (ddlbRHS.SelectedIndex == 3)
            {
                m_oFilter.RightDimensions.AddRange(sliceRHS.Slice);
                // A right-side slice without a measure while the left side is a fixed measure
                // triggers a prompt. Yes adds the left measure dimension (the same instance) to
                // the right side, No keeps the slice as it is, and Cancel stops here.
                if (!m_oFilter.RightDimensions.Exists(dim => dim.UniqueName == m_MeasuresHierarchy))
                    if (rdoThisMeasure.Checked)
                    {
                        var mbResult = MessageBox.Show(TextResources.GetString("filterNoMeasureRHS"), MessageBoxButtons.YesNoCancel);
                        if (mbResult == DialogResult.Cancel)
                        {
                            cancelled = true;
                            return;
                        }
                        else if (mbResult == DialogResult.Yes)
                            m_oFilter.RightDimensions.Add(oDim);
                    }
            }

            // The null comparison leaves the right side empty and the value at 0.
            if (ddlbRHS.SelectedIndex == 4)
            {
                m_oFilter.ValueComparisonType = Filter.ValueComparisonTypes.UseNull;
            }

            cancelled = false;
        }

        /// <summary>
        /// Enable/disable controls based on selection. Optionally uncheck all except the selected one
        /// </summary>
        /// <param name="sender"></param>
        private void UpdateLHS(object sender)
        {
            cboCustomMeasure.Enabled = rdoCustomMeasure.Checked;

            ddlbLHSMeasure.Enabled = rdoThisMeasure.Checked;

            // InitControl passes null so the radios it already set stay as they are.
            if (sender != null)
            {
                UncheckOtherRadios(sender);
            }
        }

        /// <summary>
        /// The four left-side radios sit in different containers (groupBox3 and two panels), so
        /// WinForms does not make them mutually exclusive. This method does it by hand.
        /// </summary>
        private void UncheckOtherRadios(object sender)
        {
            var radio = (RadioButton)sender;

            // Unchecking the other radios raises their CheckedChanged events as well. Those calls
            // end here because their radio is no longer checked.
            if (!radio.Checked)
                return;

            // At most one should be checked
            var allRadios = new[] { rdoCurrentMeasure, rdoMeasureInSlice, rdoThisMeasure, rdoCustomMeasure };

            foreach (var otherRadio in allRadios)
            {
                if (otherRadio != radio)
                    otherRadio.Checked = false;
            }
        }

        private void UpdateRHS()
        {
            // Sizes the slice editor to the panel minus its margins, and gives the other editors
            // the same width. Indices 1 and 4 need no input, so all three editors are hidden for
            // them.
            sliceRHS.Width = flowRHS.Width - flowRHS.Margin.Right - flowRHS.Margin.Left;
            sliceRHS.Height = flowRHS.Height - flowRHS.Margin.Top - flowRHS.Margin.Bottom;
            ddlbRHSMeasure.Width = sliceRHS.Width;
            numValue.Width = sliceRHS.Width;
            numValue.Visible = ddlbRHS.SelectedIndex == 0;
            ddlbRHSMeasure.Visible = ddlbRHS.SelectedIndex == 2;
            sliceRHS.Visible = ddlbRHS.SelectedIndex == 3;
        }

        private void ddlbRHS_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateRHS();
        }

        /// <summary>
        /// Keeps the right-side editors sized to the panel whenever it is resized.
        /// </summary>
        private void flowRHS_ClientSizeChanged(object sender, EventArgs e)
        {
            UpdateRHS();
        }

        private void rdoThisMeasure_CheckedChanged(object sender, EventArgs e)
        {
            UpdateLHS(rdoThisMeasure);
        }

        private void rdoCurrentMeasure_CheckedChanged(object sender, EventArgs e)
        {
            UpdateLHS(rdoCurrentMeasure);
        }

        private void rdoMeasureInSlice_CheckedChanged(object sender, EventArgs e)
        {
            UpdateLHS(rdoMeasureInSlice);
        }

        private void rdoCustomMeasure_CheckedChanged(object sender, EventArgs e)
        {
            UpdateLHS(rdoCustomMeasure);
        }

        /// <summary>
        /// Both operator radios sit in groupBox2, so WinForms keeps them exclusive. This handler
        /// only enables the input that matches the checked one.
        /// </summary>
        private void rdOperation_CheckedChanged(object sender, EventArgs e)
        {
            if (rdOperationFixed.Checked)
            {
                ddlbOperation.Enabled = true;
                rngOperation.Enabled = false;
            }
            else
            {
                ddlbOperation.Enabled = false;
                rngOperation.Enabled = true;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer's component container only on an explicit Dispose, not on
            // finalization.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.sliceLHS = new SliceControl();
            this.rdoMeasureInSlice = new System.Windows.Forms.RadioButton();
            this.rankMeasurePanel = new System.Windows.Forms.Panel();
            this.rdoThisMeasure = new System.Windows.Forms.RadioButton();
            this.ddlbLHSMeasure = new TalmeVio.Excel.UserInterface.MemberTreeViewComboBox();
            this.rdoCurrentMeasure = new System.Windows.Forms.RadioButton();
            this.rankCustomPanel = new System.Windows.Forms.Panel();
            this.cboCustomMeasure = new System.Windows.Forms.ComboBox();
            this.rdoCustomMeasure = new System.Windows.Forms.RadioButton();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.rngOperation = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
            this.rdOperationRange = new System.Windows.Forms.RadioButton();
            this.rdOperationFixed = new System.Windows.Forms.RadioButton();
            this.ddlbOperation = new System.Windows.Forms.ComboBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.flowRHS = new System.Windows.Forms.Panel();
            this.sliceRHS = new TalmeVio.Excel.UserInterface.Controls.SliceControl();
            this.ddlbRHSMeasure = new TalmeVio.Excel.UserInterface.MemberTreeViewComboBox();
            this.numValue = new TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeDoublePicker();
            this.ddlbRHS = new System.Windows.Forms.ComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.rankMeasurePanel.SuspendLayout();
            this.rankCustomPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.flowRHS.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.groupBox3);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.splitContainer1);
            this.splitContainer2.Size = new System.Drawing.Size(600, 254);
            this.splitContainer2.SplitterDistance = 271;
            this.splitContainer2.TabIndex = 5;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.sliceLHS);
            this.groupBox3.Controls.Add(this.rdoMeasureInSlice);
            this.groupBox3.Controls.Add(this.rankMeasurePanel);
            this.groupBox3.Controls.Add(this.rdoCurrentMeasure);
            this.groupBox3.Controls.Add(this.rankCustomPanel);
            this.groupBox3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox3.Location = new System.Drawing.Point(0, 0);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(271, 254);
            this.groupBox3.TabIndex = 0;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "filterFilter";
            // 
            // sliceLHS
            // 
            this.sliceLHS.AllowEditingDimensionality = true;
            this.sliceLHS.Dock = System.Windows.Forms.DockStyle.Fill;
            this.sliceLHS.HideRangeSelector = false;
            this.sliceLHS.Location = new System.Drawing.Point(3, 108);
            this.sliceLHS.Name = "sliceLHS";
            this.sliceLHS.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.sliceLHS.Size = new System.Drawing.Size(265, 143);
            this.sliceLHS.TabIndex = 3;
            // 
            // rdoMeasureInSlice
            // 
            this.rdoMeasureInSlice.AutoSize = true;
            this.rdoMeasureInSlice.Dock = System.Windows.Forms.DockStyle.Top;
            this.rdoMeasureInSlice.Location = new System.Drawing.Point(3, 85);
            this.rdoMeasureInSlice.Name = "rdoMeasureInSlice";
            this.rdoMeasureInSlice.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.rdoMeasureInSlice.Size = new System.Drawing.Size(265, 23);
            this.rdoMeasureInSlice.TabIndex = 4;
            this.rdoMeasureInSlice.TabStop = true;
            this.rdoMeasureInSlice.Text = "rankMeasureInSlice";
            this.rdoMeasureInSlice.UseVisualStyleBackColor = true;
            this.rdoMeasureInSlice.CheckedChanged += new System.EventHandler(this.rdoMeasureInSlice_CheckedChanged);
            // 
            // rankMeasurePanel
            // 
            this.rankMeasurePanel.Controls.Add(this.rdoThisMeasure);
            this.rankMeasurePanel.Controls.Add(this.ddlbLHSMeasure);
            this.rankMeasurePanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.rankMeasurePanel.Location = new System.Drawing.Point(3, 62);
            this.rankMeasurePanel.Name = "rankMeasurePanel";
            this.rankMeasurePanel.Size = new System.Drawing.Size(265, 23);
            this.rankMeasurePanel.TabIndex = 5;
            // 
            // rdoThisMeasure
            // 
            this.rdoThisMeasure.AutoSize = true;
            this.rdoThisMeasure.Dock = System.Windows.Forms.DockStyle.Left;
            this.rdoThisMeasure.Location = new System.Drawing.Point(0, 0);
            this.rdoThisMeasure.Name = "rdoThisMeasure";
            this.rdoThisMeasure.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.rdoThisMeasure.Size = new System.Drawing.Size(87, 23);
            this.rdoThisMeasure.TabIndex = 1;
            this.rdoThisMeasure.TabStop = true;
            this.rdoThisMeasure.Text = "rankMeasure";
            this.rdoThisMeasure.UseVisualStyleBackColor = true;
            this.rdoThisMeasure.CheckedChanged += new System.EventHandler(this.rdoThisMeasure_CheckedChanged);
            // 
            // ddlbLHSMeasure
            // 
            this.ddlbLHSMeasure.Dock = System.Windows.Forms.DockStyle.Right;
            this.ddlbLHSMeasure.DropDownHeight = 159;
            this.ddlbLHSMeasure.FormattingEnabled = true;
            this.ddlbLHSMeasure.IntegralHeight = false;
            this.ddlbLHSMeasure.Location = new System.Drawing.Point(122, 0);
            this.ddlbLHSMeasure.Name = "ddlbLHSMeasure";
            this.ddlbLHSMeasure.Size = new System.Drawing.Size(143, 21);
            this.ddlbLHSMeasure.TabIndex = 2;
            // 
            // rdoCurrentMeasure
            // 
            this.rdoCurrentMeasure.AutoSize = true;
            this.rdoCurrentMeasure.Checked = true;
            this.rdoCurrentMeasure.Dock = System.Windows.Forms.DockStyle.Top;
            this.rdoCurrentMeasure.Location = new System.Drawing.Point(3, 39);
            this.rdoCurrentMeasure.Name = "rdoCurrentMeasure";
            this.rdoCurrentMeasure.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.rdoCurrentMeasure.Size = new System.Drawing.Size(265, 23);
            this.rdoCurrentMeasure.TabIndex = 0;
            this.rdoCurrentMeasure.TabStop = true;
            this.rdoCurrentMeasure.Text = "rankCurrentMeasure";
            this.rdoCurrentMeasure.UseVisualStyleBackColor = true;
            this.rdoCurrentMeasure.CheckedChanged += new System.EventHandler(this.rdoCurrentMeasure_CheckedChanged);
            // 
            // rankCustomPanel
            // 
            this.rankCustomPanel.Controls.Add(this.cboCustomMeasure);
            this.rankCustomPanel.Controls.Add(this.rdoCustomMeasure);
            this.rankCustomPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.rankCustomPanel.Location = new System.Drawing.Point(3, 16);
            this.rankCustomPanel.Name = "rankCustomPanel";
            this.rankCustomPanel.Size = new System.Drawing.Size(265, 23);
            this.rankCustomPanel.TabIndex = 5;
            this.rankCustomPanel.Visible = false;
            // 
            // cboCustomMeasure
            // 
            this.cboCustomMeasure.Dock = System.Windows.Forms.DockStyle.Right;
            this.cboCustomMeasure.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboCustomMeasure.FormattingEnabled = true;
            this.cboCustomMeasure.Location = new System.Drawing.Point(122, 0);
            this.cboCustomMeasure.Name = "cboCustomMeasure";
            this.cboCustomMeasure.Size = new System.Drawing.Size(143, 21);
            this.cboCustomMeasure.TabIndex = 1;
            // 
            // rdoCustomMeasure
            // 
            this.rdoCustomMeasure.AutoSize = true;
            this.rdoCustomMeasure.Dock = System.Windows.Forms.DockStyle.Left;
            this.rdoCustomMeasure.Location = new System.Drawing.Point(0, 0);
            this.rdoCustomMeasure.Name = "rdoCustomMeasure";
            this.rdoCustomMeasure.Size = new System.Drawing.Size(122, 23);
            this.rdoCustomMeasure.TabIndex = 0;
            this.rdoCustomMeasure.TabStop = true;
            this.rdoCustomMeasure.Text = "rankCustomMeasure";
            this.rdoCustomMeasure.UseVisualStyleBackColor = true;
            this.rdoCustomMeasure.CheckedChanged += new System.EventHandler(this.rdoCustomMeasure_CheckedChanged);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.groupBox2);
            this.splitContainer1.Panel1MinSize = 100;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.groupBox1);
            this.splitContainer1.Size = new System.Drawing.Size(325, 254);
            this.splitContainer1.SplitterDistance = 100;
            this.splitContainer1.TabIndex = 1;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.rngOperation);
            this.groupBox2.Controls.Add(this.rdOperationRange);
            this.groupBox2.Controls.Add(this.rdOperationFixed);
            this.groupBox2.Controls.Add(this.ddlbOperation);
            this.groupBox2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox2.Location = new System.Drawing.Point(0, 0);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(100, 254);
            this.groupBox2.TabIndex = 0;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "filterWhere";
            // 
            // rngOperation
            // 
            this.rngOperation.AllowResizeableControlSelection = false;
            this.rngOperation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rngOperation.DialogPrompt = null;
            this.rngOperation.DialogTitle = null;
            this.rngOperation.Enabled = false;
            this.rngOperation.Location = new System.Drawing.Point(6, 87);
            this.rngOperation.Name = "rngOperation";
            this.rngOperation.ShowTextbox = true;
            this.rngOperation.SingleCellSelection = true;
            this.rngOperation.Size = new System.Drawing.Size(88, 21);
            this.rngOperation.TabIndex = 3;
            // 
            // rdOperationRange
            // 
            this.rdOperationRange.AutoSize = true;
            this.rdOperationRange.Location = new System.Drawing.Point(3, 64);
            this.rdOperationRange.Name = "rdOperationRange";
            this.rdOperationRange.Size = new System.Drawing.Size(90, 17);
            this.rdOperationRange.TabIndex = 2;
            this.rdOperationRange.Text = "filterOpRange";
            this.rdOperationRange.UseVisualStyleBackColor = true;
            this.rdOperationRange.CheckedChanged += new System.EventHandler(this.rdOperation_CheckedChanged);
            // 
            // rdOperationFixed
            // 
            this.rdOperationFixed.AutoSize = true;
            this.rdOperationFixed.Checked = true;
            this.rdOperationFixed.Location = new System.Drawing.Point(3, 17);
            this.rdOperationFixed.Name = "rdOperationFixed";
            this.rdOperationFixed.Size = new System.Drawing.Size(83, 17);
            this.rdOperationFixed.TabIndex = 1;
            this.rdOperationFixed.TabStop = true;
            this.rdOperationFixed.Text = "filterOpFixed";
            this.rdOperationFixed.UseVisualStyleBackColor = true;
            this.rdOperationFixed.CheckedChanged += new System.EventHandler(this.rdOperation_CheckedChanged);
            // 
            // ddlbOperation
            // 
            this.ddlbOperation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ddlbOperation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ddlbOperation.FormattingEnabled = true;
            this.ddlbOperation.Location = new System.Drawing.Point(5, 37);
            this.ddlbOperation.Name = "ddlbOperation";
            this.ddlbOperation.Size = new System.Drawing.Size(89, 21);
            this.ddlbOperation.TabIndex = 0;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.flowRHS);
            this.groupBox1.Controls.Add(this.ddlbRHS);
            this.groupBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(221, 254);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "filterThen";
            // 
            // flowRHS
            // 
            this.flowRHS.Controls.Add(this.sliceRHS);
            this.flowRHS.Controls.Add(this.ddlbRHSMeasure);
            this.flowRHS.Controls.Add(this.numValue);
            this.flowRHS.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowRHS.Location = new System.Drawing.Point(3, 37);
            this.flowRHS.Name = "flowRHS";
            this.flowRHS.Padding = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.flowRHS.Size = new System.Drawing.Size(215, 214);
            this.flowRHS.TabIndex = 2;
            // 
            // sliceRHS
            // 
            this.sliceRHS.AllowEditingDimensionality = true;
            this.sliceRHS.Dock = System.Windows.Forms.DockStyle.Fill;
            this.sliceRHS.HideRangeSelector = false;
            this.sliceRHS.Location = new System.Drawing.Point(0, 47);
            this.sliceRHS.Name = "sliceRHS";
            this.sliceRHS.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.sliceRHS.Size = new System.Drawing.Size(215, 167);
            this.sliceRHS.TabIndex = 2;
            // 
            // ddlbRHSMeasure
            // 
            this.ddlbRHSMeasure.Dock = System.Windows.Forms.DockStyle.Top;
            this.ddlbRHSMeasure.DropDownHeight = 159;
            this.ddlbRHSMeasure.FormattingEnabled = true;
            this.ddlbRHSMeasure.IntegralHeight = false;
            this.ddlbRHSMeasure.Location = new System.Drawing.Point(0, 26);
            this.ddlbRHSMeasure.Name = "ddlbRHSMeasure";
            this.ddlbRHSMeasure.Size = new System.Drawing.Size(215, 21);
            this.ddlbRHSMeasure.TabIndex = 1;
            // 
            // numValue
            // 
            this.numValue.AllowResizeableControlSelection = false;
            this.numValue.DialogPrompt = null;
            this.numValue.DialogTitle = null;
            this.numValue.Dock = System.Windows.Forms.DockStyle.Top;
            this.numValue.Enabled = false;
            this.numValue.Location = new System.Drawing.Point(0, 3);
            this.numValue.Name = "numValue";
            this.numValue.ShowTextbox = true;
            this.numValue.Size = new System.Drawing.Size(215, 23);
            this.numValue.TabIndex = 0;
            // 
            // ddlbRHS
            // 
            this.ddlbRHS.Dock = System.Windows.Forms.DockStyle.Top;
            this.ddlbRHS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ddlbRHS.FormattingEnabled = true;
            this.ddlbRHS.Location = new System.Drawing.Point(3, 16);
            this.ddlbRHS.Name = "ddlbRHS";
            this.ddlbRHS.Size = new System.Drawing.Size(215, 21);
            this.ddlbRHS.TabIndex = 0;
            this.ddlbRHS.SelectedIndexChanged += new System.EventHandler(this.ddlbRHS_SelectedIndexChanged);
            // 
            // FilterUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer2);
            this.Name = "FilterUI";
            this.Size = new System.Drawing.Size(600, 254);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.rankMeasurePanel.ResumeLayout(false);
            this.rankMeasurePanel.PerformLayout();
            this.rankCustomPanel.ResumeLayout(false);
            this.rankCustomPanel.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.flowRHS.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
