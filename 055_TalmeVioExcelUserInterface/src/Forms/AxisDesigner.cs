/*
 * A modal dialog for editing one report axis across three tabs: set functions, excluded tuples,
 * and an MDX override that can be automatic, typed text or taken from an Excel range. Callers
 * first call SetupForm or an InitAxisDesigner overload. That stores the report, axis and workbook
 * references and hands them to the child editors. They then show the form through IForm. OK saves
 * the excluded-tuple editor and writes the chosen MDX source onto the axis. The radio buttons
 * share one handler that enables only the input matching the chosen source.
 */
using System;
using System.Windows.Forms;
using RadioButton = System.Windows.Forms.RadioButton;

using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Xml.Serialization;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// User interface for editing advanced settings relating to report Axes (rows and columns)
    /// </summary>
    public partial class AxisDesigner : BaseForm, IReportAxisEditor, IForm
    {

        #region Constructor and Initialisation
        /// <summary>
        /// Creates a new AxisDesigner
        /// </summary>
        public AxisDesigner()
        {
            InitializeComponent();

            // Runs after InitializeComponent so the controls it is given already exist.
            UpdateForm(this);

            // MDX is edited as plain text, so a fixed-width font keeps its indentation aligned.
            txtMdx.Font = Fonts.FixedWidthFont;
        }

        protected override string HelpUrl
        {
            get { return "https://help.vendor.example/advanced-row-and-column-selections-9000d23e-6dce-4b6f-baa2-cc6af1d47531"; }
        }

        /// <summary>
        /// Setup the Form with the correct axis to edit
        /// </summary>
        /// <param name="oReport">The Report</param>
        /// <param name="oAxis">The Report Axis to edit</param>
        /// <param name="oWorkbookSet">Workbook set</param>
        /// <param name="oWorkbook">Workbook</param>
        public void InitAxisDesigner(Report oReport, Axis oAxis, WorkbookSet oWorkbookSet, Workbook oWorkbook)
        {
            // Picks the opening tab. An existing MDX override wins. Failing that, an axis with no
            // set functions opens on excluded tuples if the report has at least one. For example,
            // no override, 0 set functions and 2 excluded tuples opens ExcludedTuples. The
            // excluded-tuple count is report-wide, not per axis.
            OpeningTab tab = OpeningTab.SetFunctions;

            if (oAxis.MdxOverride != null)
            {
                tab = OpeningTab.Mdx;
            }
            else if (oAxis.SetFunctions.Count == 0 && oReport.ExcludedTuples.Count > 0)
            {
                tab = OpeningTab.ExcludedTuples;
            }

            InitAxisDesigner(oReport, oAxis, oWorkbookSet, oWorkbook, tab);
        }

        /// <summary>
        /// Setup the Form with the correct axis to edit
        /// </summary>
        /// <param name="oReport">The Report</param>
        /// <param name="oAxis">The Report Axis to edit</param>
        /// <param name="oWorkbookSet">Workbook set</param>
        /// <param name="oWorkbook">Workbook</param>
        /// <param name="tab">The Tab to open</param>
        public void InitAxisDesigner(Report oReport, Axis oAxis, WorkbookSet oWorkbookSet, Workbook oWorkbook, OpeningTab tab)
        {
            // These fields must be set here, because butOK_Click reads m_oAxis and does nothing to
            // check that initialisation happened.
            m_oWorkbookSet = oWorkbookSet;
            m_oWorkbook = oWorkbook;

            m_oReport = oReport;
            m_oAxis = oAxis;
            m_xml = oAxis.Xml;

            UpdateFormForConnectionType(m_oReport.Connection.Type, tabMdx, rdMdxAuto, rdMdxRange, rdMdxText);

            rngMdx.InitExcelRangePicker(m_oWorkbookSet, true);
            setSelections.InitSetFunctionControl(oAxis, oWorkbookSet, oWorkbook, oReport.Connection, oReport);
            // The excluded-tuples editor receives only the axis ID and filters the report's tuples
            // itself.
            tupleExcluded.InitExcludedTuples(m_oWorkbookSet, oReport, oAxis.ID);

            // Restores the radio state from the override's runtime type. A null override, or any
            // other type, falls through to Auto. Setting Checked raises CheckedChanged, which
            // enables the matching input.
            if (oAxis.MdxOverride is StringVariable)
            {
                rdMdxText.Checked = true;
                txtMdx.Text = oAxis.MdxOverride.Value;
            }
            else if (oAxis.MdxOverride is StringRangeVariable)
            {
                rdMdxRange.Checked = true;
                rngMdx.SetSelection(((StringRangeVariable)oAxis.MdxOverride).Range);
            }
            else
            {
                rdMdxAuto.Checked = true;
            }

            // Any value other than ExcludedTuples or Mdx, including SetFunctions, opens the
            // set-functions tab.
            switch (tab)
            {
                case OpeningTab.ExcludedTuples:
                    tabControl1.SelectedTab = tabExcluded;
                    break;
                case OpeningTab.Mdx:
                    tabControl1.SelectedTab = tabMdx;
                    break;
                default:
                    tabControl1.SelectedTab = tabSetFunctions;
                    break;
            }
        }
        #endregion

        #region Event Handlers

        private void splitContainer1_SplitterMoved(object sender, SplitterEventArgs e)
        {

        }

        /// <summary>
        /// The form closes afterwards because butOK's DialogResult is OK. Text and Range both call
        /// Clear on the axis before setting the override, whereas Auto only removes the override.
        /// An empty text box still produces a text override.
        /// </summary>
        private void butOK_Click(object sender, EventArgs e)
        {
            //Save everything before dis-posing the editors.
            tupleExcluded.SaveChanges();

            if (rdMdxText.Checked)
            {
                m_oAxis.Clear();
                m_oAxis.MdxOverride = new StringVariable(txtMdx.Text);
            }
            else if (rdMdxRange.Checked)
            {
                m_oAxis.Clear();
                m_oAxis.MdxOverride = new StringRangeVariable(rngMdx.SelectionRange);
            }
            else //Auto MDX
            {
                m_oAxis.MdxOverride = null;
            }
        }

        /// <summary>
        /// butCancel's DialogResult already ends a modal dialog; Close also covers the case where
        /// the form was shown with Show.
        /// </summary>
        private void butCancel_Click(object sender, EventArgs e)
        {
            // Nothing is saved; the editors' changes are dropped with the form.
            Close();
        }
        #endregion

        /// <summary>
        /// Resolves the workbook set from the current service provider, takes its workbook, and
        /// lets the shorter overload choose the opening tab.
        /// </summary>
        public void SetupForm(Report report, Axis axis)
        {
            var serviceProvider = ServiceProvider.Current;
            var workbookSet = serviceProvider.GetInstance<WorkbookSet>();
            var workbook = workbookSet.GetWorkbook();

            InitAxisDesigner(report, axis, workbookSet, workbook);
        }

        /// <summary>
        /// Maps OK to true and every other result, including closing the window, to false, so this
        /// never returns null.
        /// </summary>
        bool? IForm.ShowDialog()
        {
            return ShowDialog() == DialogResult.OK;
        }

        /// <summary>
        /// Forwards subscriptions straight to the form's own Closed event.
        /// </summary>
        event EventHandler IForm.Closed
        {
            add { Closed += value; }
            remove { Closed -= value; }
        }

        void IForm.Close() => Close();
        void IForm.Hide() => Hide();
        void IForm.Show() => Show();


        #region Enums

        /// <summary>
        /// Enum describing which tab to open the designer on
        /// </summary>
        public enum OpeningTab
        {
            /// <summary>
            /// Open on the Set Function tab
            /// </summary>
            SetFunctions, 
            /// <summary>
            /// Open on the Excluded Tuples tab
            /// </summary>
            ExcludedTuples, 
            /// <summary>
            /// Open on the MDX tab
            /// </summary>
            Mdx,
        }


        #endregion

        #region Private variables (Models)

        /// <summary>
        /// All of these are null until InitAxisDesigner runs.
        /// </summary>
        private WorkbookSet m_oWorkbookSet;
        private Workbook m_oWorkbook;

        private Report m_oReport;
        private Axis m_oAxis;

        private string m_xml;

        #endregion

        /// <summary>
        /// Shared by all three MDX radio buttons. Choosing Auto disables both the range picker and
        /// the text box, matching rngMdx's initial disabled state.
        /// </summary>
        private void rdMdxSource_CheckedChanged(object sender, EventArgs e)
        {
            rngMdx.Enabled = rdMdxRange.Checked;
            txtMdx.Enabled = rdMdxText.Checked;
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The designer container is null when no components were registered, so it is disposed
            // only when present.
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
            this.butCancel = new System.Windows.Forms.Button();
            this.butOK = new System.Windows.Forms.Button();
            this.tupleExcluded = new TalmeVio.Excel.UserInterface.Controls.ExcludedTuplesControl();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabSetFunctions = new System.Windows.Forms.TabPage();
            this.setSelections = new TalmeVio.Excel.UserInterface.Controls.AdvancedMemberSelectorControl();
            this.tabExcluded = new System.Windows.Forms.TabPage();
            this.tabMdx = new System.Windows.Forms.TabPage();
            this.rdMdxText = new System.Windows.Forms.RadioButton();
            this.txtMdx = new TalmeVio.Excel.UserInterface.Controls.MDXTextBox();
            this.rngMdx = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
            this.rdMdxRange = new System.Windows.Forms.RadioButton();
            this.rdMdxAuto = new System.Windows.Forms.RadioButton();
            this.tabControl1.SuspendLayout();
            this.tabSetFunctions.SuspendLayout();
            this.tabExcluded.SuspendLayout();
            this.tabMdx.SuspendLayout();
            this.SuspendLayout();
            // 
            // butHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 345);
            // 
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(421, 337);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 2;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            this.butCancel.Click += new System.EventHandler(this.butCancel_Click);
            // 
            // butOK
            // 
            this.butOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Location = new System.Drawing.Point(340, 337);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 1;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // tupleExcluded
            // 
            this.tupleExcluded.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tupleExcluded.Location = new System.Drawing.Point(3, 3);
            this.tupleExcluded.Name = "tupleExcluded";
            this.tupleExcluded.Size = new System.Drawing.Size(483, 299);
            this.tupleExcluded.TabIndex = 0;
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabSetFunctions);
            this.tabControl1.Controls.Add(this.tabExcluded);
            this.tabControl1.Controls.Add(this.tabMdx);
            this.tabControl1.Location = new System.Drawing.Point(-1, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(497, 331);
            this.tabControl1.TabIndex = 0;
            // 
            // tabSetFunctions
            // 
            this.tabSetFunctions.Controls.Add(this.setSelections);
            this.tabSetFunctions.Location = new System.Drawing.Point(4, 22);
            this.tabSetFunctions.Name = "tabSetFunctions";
            this.tabSetFunctions.Padding = new System.Windows.Forms.Padding(3);
            this.tabSetFunctions.Size = new System.Drawing.Size(489, 305);
            this.tabSetFunctions.TabIndex = 0;
            this.tabSetFunctions.Text = "tabSetFunctions";
            this.tabSetFunctions.UseVisualStyleBackColor = true;
            // 
            // setSelections
            // 
            this.setSelections.Dock = System.Windows.Forms.DockStyle.Fill;
            this.setSelections.Initialised = false;
            this.setSelections.Location = new System.Drawing.Point(3, 3);
            this.setSelections.Name = "setSelections";
            this.setSelections.Size = new System.Drawing.Size(483, 299);
            this.setSelections.TabIndex = 0;
            // 
            // tabExcluded
            // 
            this.tabExcluded.Controls.Add(this.tupleExcluded);
            this.tabExcluded.Location = new System.Drawing.Point(4, 22);
            this.tabExcluded.Name = "tabExcluded";
            this.tabExcluded.Padding = new System.Windows.Forms.Padding(3);
            this.tabExcluded.Size = new System.Drawing.Size(489, 305);
            this.tabExcluded.TabIndex = 1;
            this.tabExcluded.Text = "tabExcludedSlices";
            this.tabExcluded.UseVisualStyleBackColor = true;
            // 
            // tabMdx
            // 
            this.tabMdx.Controls.Add(this.rdMdxText);
            this.tabMdx.Controls.Add(this.txtMdx);
            this.tabMdx.Controls.Add(this.rngMdx);
            this.tabMdx.Controls.Add(this.rdMdxRange);
            this.tabMdx.Controls.Add(this.rdMdxAuto);
            this.tabMdx.Location = new System.Drawing.Point(4, 22);
            this.tabMdx.Name = "tabMdx";
            this.tabMdx.Padding = new System.Windows.Forms.Padding(3);
            this.tabMdx.Size = new System.Drawing.Size(489, 305);
            this.tabMdx.TabIndex = 2;
            this.tabMdx.Text = "MDX";
            this.tabMdx.UseVisualStyleBackColor = true;
            // 
            // rdMdxText
            // 
            this.rdMdxText.AutoSize = true;
            this.rdMdxText.Location = new System.Drawing.Point(6, 79);
            this.rdMdxText.Name = "rdMdxText";
            this.rdMdxText.Size = new System.Drawing.Size(101, 17);
            this.rdMdxText.TabIndex = 4;
            this.rdMdxText.TabStop = true;
            this.rdMdxText.Text = "gridManualMDX";
            this.rdMdxText.UseVisualStyleBackColor = true;
            this.rdMdxText.CheckedChanged += new System.EventHandler(this.rdMdxSource_CheckedChanged);
            // 
            // txtMdx
            // 
            this.txtMdx.AcceptsTab = true;
            this.txtMdx.AllowDrop = true;
            this.txtMdx.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMdx.Location = new System.Drawing.Point(28, 102);
            this.txtMdx.Name = "txtMdx";
            this.txtMdx.Size = new System.Drawing.Size(455, 197);
            this.txtMdx.TabIndex = 3;
            this.txtMdx.Text = "";
            // 
            // rngMdx
            // 
            this.rngMdx.AllowResizeableControlSelection = false;
            this.rngMdx.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rngMdx.DialogPrompt = null;
            this.rngMdx.DialogTitle = null;
            this.rngMdx.Enabled = false;
            this.rngMdx.Location = new System.Drawing.Point(28, 52);
            this.rngMdx.Name = "rngMdx";
            this.rngMdx.ShowTextbox = true;
            this.rngMdx.Size = new System.Drawing.Size(455, 21);
            this.rngMdx.TabIndex = 2;
            // 
            // rdMdxRange
            // 
            this.rdMdxRange.AutoSize = true;
            this.rdMdxRange.Location = new System.Drawing.Point(6, 29);
            this.rdMdxRange.Name = "rdMdxRange";
            this.rdMdxRange.Size = new System.Drawing.Size(124, 17);
            this.rdMdxRange.TabIndex = 1;
            this.rdMdxRange.TabStop = true;
            this.rdMdxRange.Text = "gridExcelRangeMDX";
            this.rdMdxRange.UseVisualStyleBackColor = true;
            this.rdMdxRange.CheckedChanged += new System.EventHandler(this.rdMdxSource_CheckedChanged);
            // 
            // rdMdxAuto
            // 
            this.rdMdxAuto.AutoSize = true;
            this.rdMdxAuto.Location = new System.Drawing.Point(6, 6);
            this.rdMdxAuto.Name = "rdMdxAuto";
            this.rdMdxAuto.Size = new System.Drawing.Size(113, 17);
            this.rdMdxAuto.TabIndex = 0;
            this.rdMdxAuto.TabStop = true;
            this.rdMdxAuto.Text = "gridAutomaticMDX";
            this.rdMdxAuto.UseVisualStyleBackColor = true;
            this.rdMdxAuto.CheckedChanged += new System.EventHandler(this.rdMdxSource_CheckedChanged);
            // 
            // AxisDesigner
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(508, 372);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butCancel);
            this.Name = "AxisDesigner";
            this.Text = "AxisDesigner";
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.butCancel, 0);
            this.Controls.SetChildIndex(this.butOK, 0);
            this.Controls.SetChildIndex(this.tabControl1, 0);
            this.tabControl1.ResumeLayout(false);
            this.tabSetFunctions.ResumeLayout(false);
            this.tabExcluded.ResumeLayout(false);
            this.tabMdx.ResumeLayout(false);
            this.tabMdx.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private Button butCancel;
        private Button butOK;
        private ExcludedTuplesControl tupleExcluded;
        private TabControl tabControl1;
        private TabPage tabSetFunctions;
        private TabPage tabExcluded;
        private TabPage tabMdx;
        /// <summary>
        /// The three radio buttons share tabMdx as parent, so WinForms treats them as one mutually
        /// exclusive group.
        /// </summary>
        private RadioButton rdMdxText;
        private MDXTextBox txtMdx;
        private ExcelRangePicker rngMdx;
        private RadioButton rdMdxRange;
        private RadioButton rdMdxAuto;
        private AdvancedMemberSelectorControl setSelections;
    }
}
