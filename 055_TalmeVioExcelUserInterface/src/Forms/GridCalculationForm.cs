/*
 * Edits one client calculated member of a grid, for either the row or the column axis.
 * InitGridCalculation copies the member's caption, formula, insert position, title placement and
 * attached members into the controls, and butOK_Click writes the control states back into the same
 * object. The stored R1C1 formula is shown in A1 style, relative to a start cell moved onto the
 * grid's data origin. radioInsert_CheckedChanged and RefreshAttachList keep the attach options and
 * list captions in step with the chosen insert mode. InitGridCalculation has to run before the
 * form is shown, because the handlers use the fields it sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Resources;
using XlReferenceStyle = Microsoft.Office.Interop.Excel.XlReferenceStyle;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// A form reused for adding both row and column Calculations.
    /// </summary>
    public class GridCalculationForm : BaseForm
    {
        private WorkbookSet m_oWorkbookSet;
        private TalmeVio.Model.Grid m_oGrid;
        private ClientCalculatedMember m_oCalc;
        /// <summary>
        /// Anchor cell for formula conversion; InitGridCalculation moves it onto the data-origin
        /// row or column, depending on m_blnOnCols.
        /// </summary>
        private TalmeVio.Excel.Model.Range m_oStartRange;
        /// <summary>
        /// True when the calculation sits on the column axis; it selects the attach axis written in
        /// butOK_Click and the direction in which m_oStartRange is moved.
        /// </summary>
        private bool m_blnOnCols;
        private SplitContainer splitContainer1;
        private TextBox txtTitle;
        private Label label2;
        private Label label1;
        private GroupBox pinningGroupBox;
        private Button butCancel;
        private Button butOK;
        private TalmeVio.Excel.UserInterface.Controls.GridCalcTextBox txtValue;
        private Button butBrowseFormat;
        private CheckedListBox listAttached;
        private RadioButton radioInsertBefore;
        private RadioButton radioInsertAtEnd;
        private RadioButton radioInsertAfter;
        private NumericUpDown numInsertAt;
        private RadioButton radioInsertAt;
        private Panel pnlBeforeAfter;
        private RadioButton radioInsertMember;
        private RadioButton rdAttachAxis;
        private RadioButton rdAttachDims;
        private RadioButton rdoTitleInner;
        private RadioButton rdoTitleOuter;
        private Panel panel1;

        /// <inheritdoc />
        protected override string HelpUrl
        {
            get => "https://help.example/grid-calculations-3d4323dd-10e2-4d53-9bba-cc5d9562d54a";
        }

        /// <summary>
        /// Designer container; it is disposed in Dispose only when it is not null.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public GridCalculationForm()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so the created controls exist when the form is
            // passed in.
            UpdateForm(this);
        }

        /// <summary>
        /// Converts a formula between R1C1 and A1 style relative to m_oStartRange; blnToA1 true
        /// converts R1C1 to A1. Brace tokens are wrapped in quotes so ConvertFormula reads them as
        /// string literals, e.g. ={X}+R1C1 becomes ="{X}"+R1C1, and are unwrapped afterwards.
        /// </summary>
        private string GetFormula(String strFormula, Boolean blnToA1)
        {
            // Replace the curly brackets with quotes so the ConvertFormula function understands the formula
            string strNewForm = strFormula.Replace("{", "\"{").Replace("}", "}\"");

            // Any exception, including the one thrown for an int result, leaves this method; the
            // finally block still runs, but its result is not returned. InitGridCalculation
            // catches it.
            try
            {
                // Call convert formula to translate to and from the A1/R1C1 style depending on the blnToA1.
                object objForm;

                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    // The from and to styles swap on blnToA1, and relative references are resolved
                    // against the Excel range behind m_oStartRange.
                    objForm = m_oWorkbookSet.Application.ConvertFormula(
                        strNewForm,
                        blnToA1 ? XlReferenceStyle.xlR1C1 : XlReferenceStyle.xlA1,
                        blnToA1 ? XlReferenceStyle.xlA1 : XlReferenceStyle.xlR1C1,
                        false,
                        this.m_oStartRange.ExcelRange);
                }

                if (objForm is int)
                {
                    // If there is an error then ConvertFormula returns an int so throw exception for the catch below.
                    throw new Exception("Invalid formula");
                }

                strNewForm = objForm.ToString();

                // Remove the book name that is prepended to the formula.
                var caption = this.m_oWorkbookSet.GetWorkbook();
                // The converted text carries the workbook name, which is stripped using the
                // current workbook's name.
                strNewForm = caption.QueryEngine.SpreadsheetCommon.ParseFormulaRemoveBookName(strNewForm, caption.Name);
            }
            finally
            {
                // Replace the quotes with curly brackets.
                strNewForm = strNewForm.Replace("\"{", "{").Replace("}\"", "}");
            }

            return strNewForm;
        }

        /// <summary>
        /// Initialize the forms.
        /// </summary>
        /// <param name="oWorkbookSet">Current workbook set.</param>
        /// <param name="oGrid">Calculation's grid.</param>
        /// <param name="oCalcMem">Current calculaton.</param>
        /// <param name="oStartRange">Calculation's position on worksheet.</param>
        /// <param name="blnOnCols">True if the calculaiton is on the column's axis.</param>
        /// <param name="oCurSlice">Current selected dimensions on the cube.</param>
        public void InitGridCalculation(
            WorkbookSet oWorkbookSet,
            TalmeVio.Model.Grid oGrid,
            ClientCalculatedMember oCalcMem,
            Microsoft.Office.Interop.Excel.Range oStartRange,
            bool blnOnCols,
            List<Data.MemberInfo> oCurSlice)
        {
            this.m_oWorkbookSet = oWorkbookSet;
            this.m_oGrid = oGrid;
            this.m_oCalc = oCalcMem;
            // Wraps the interop range in the workbook set's model Range, which supplies Offset,
            // Row and Column below.
            this.m_oStartRange = oWorkbookSet.GetRange(oStartRange);
            this.m_blnOnCols = blnOnCols;

            this.txtTitle.Text = oCalcMem.Caption;

            // Work out the insert types.
            switch (m_oCalc.LinkedMemberType)
            {
                // The designer checks none of the three insert radios, so a LinkedMemberType
                // outside these cases leaves all of them unchecked.
                case LinkedMemberType.Member:
                    this.radioInsertMember.Checked = true;
                    break;
                case LinkedMemberType.EndPosition:
                    this.radioInsertAtEnd.Checked = true;
                    break;
                case LinkedMemberType.FixedPosition:
                    this.radioInsertAt.Checked = true;
                    break;
            }

            if (oCalcMem.TitleOnOuterDimension)
            {
                rdoTitleOuter.Checked = true;
            }
            else
            {
                rdoTitleInner.Checked = true;
            }

            // Set in every mode because numInsertAt below also derives its value from
            // InsertBefore.
            if (oCalcMem.InsertBefore)
            {
                this.radioInsertBefore.Checked = true;
            }
            else
            {
                this.radioInsertAfter.Checked = true;
            }

            if (this.m_blnOnCols)
            {
                // Moves the anchor vertically to the data origin row while keeping its column;
                // e.g. start row 3 and origin Y 10 give an offset of 7, so the anchor lands on row
                // 10.
                int intRow = this.m_oGrid.GetDataOrigin().Y;
                m_oStartRange = (Excel.Model.Range)this.m_oStartRange.Offset(intRow - this.m_oStartRange.Row, TalmeVio.Model.Directions.Vertical);
            }
            else
            {
                // Same for row calculations: the column shifts to the origin's X and the row
                // stays.
                int intCol = this.m_oGrid.GetDataOrigin().X;
                m_oStartRange = (Excel.Model.Range)this.m_oStartRange.Offset(intCol - this.m_oStartRange.Column, TalmeVio.Model.Directions.Horizontal);
            }

            // If conversion fails for any reason, the stored formula is shown unchanged.
            try
            {
                // Convert the formula to A1 from R1C1
                this.txtValue.Text = this.GetFormula(oCalcMem.Formula, true);
            }
            catch
            {
                this.txtValue.Text = oCalcMem.Formula;
            }

            // Inverse of the mapping in butOK_Click: InsertBefore at position 0 shows 1, and
            // otherwise LinkedPosition + 2 is shown; e.g. position 3 after gives 5, and 5 - 2 = 3
            // on save. The value must fall within the designer's 1 to 10000 range.
            this.numInsertAt.Value = this.m_oCalc.LinkedPosition + (oCalcMem.InsertBefore ? 1 : 2);

            // List all attached axis!
            this.listAttached.Items.Clear();
            // Collects hierarchy names of dimension members from the slice, so the second loop
            // below does not re-add linked members whose hierarchy is already listed.
            var attachedHiers = new HashSet<string>();


            // Add all the dimensions and calculation but only check them if they are in the m_oCalc object
            foreach (var attach in oCurSlice)
            {
                // Each slice entry becomes one list item, checked when its own name is linked or,
                // for members and measures, when its hierarchy is in LinkedDimensions.
                switch (attach.MemberType)
                {
                    case Data.MemberInfo.MemberTypes.Member:
                        try
                        {
                            var attObj = this.m_oWorkbookSet.DataEngine.InitMember(this.m_oGrid.Report.Connection, attach.UniqueName);
                            string strHierName = this.m_oWorkbookSet.DataEngine.GetMemberProp(this.m_oGrid.Report.Connection, attach.UniqueName, "HIERARCHY_UNIQUE_NAME");
                            attachedHiers.Add(strHierName);

                            this.listAttached.Items.Add(attObj, this.m_oCalc.LinkedMembers.Contains(attach.UniqueName) || this.m_oCalc.LinkedDimensions.Contains(strHierName));
                        }
                        catch (Data.Access.MetadataException)
                        {
                            // A member whose metadata lookup fails is treated as a measure and
                            // shown as a KPI under the measures hierarchy; its hierarchy is not
                            // added to attachedHiers.
                            Data.ReportDefinition.Kpi attObj;

                            // Otherwise the name is a measure
                            attObj = this.m_oWorkbookSet.DataEngine.InitKpiFromMeasureUniqueName(this.m_oGrid.Report.Connection, attach.UniqueName);
                            // Keeps the slice's unique name on the KPI, because butOK_Click saves
                            // exactly this name.
                            attObj.UniqueName = attach.UniqueName;

                            string strHierName = this.m_oGrid.Report.MeasuresHierarchyUniqueName;
                            this.listAttached.Items.Add(attObj, this.m_oCalc.LinkedMembers.Contains(attach.UniqueName) || this.m_oCalc.LinkedDimensions.Contains(strHierName));
                        }

                        break;
                    case Data.MemberInfo.MemberTypes.ClientCalculation:
                        // Client calculations are checked only by LinkedMembers, never by
                        // LinkedDimensions.
                        var calc = oGrid.Report.ClientCalculatedMembers[attach.UniqueName];
                        this.listAttached.Items.Add(calc, this.m_oCalc.LinkedMembers.Contains(attach.UniqueName));
                        break;
                    default:
                        try
                        {
                            var attObj = this.m_oWorkbookSet.DataEngine.InitKpiFromMeasureUniqueName(this.m_oGrid.Report.Connection, attach.UniqueName);
                            attObj.UniqueName = attach.UniqueName;
                            string strHierName = this.m_oGrid.Report.MeasuresHierarchyUniqueName;
                            this.listAttached.Items.Add(attObj, this.m_oCalc.LinkedMembers.Contains(attach.UniqueName) || this.m_oCalc.LinkedDimensions.Contains(strHierName));
                        }
                        catch (Data.Access.MetadataException)
                        {
                            // A non-member entry that cannot be loaded as a KPI is left out of the
                            // list.
                            continue;
                        }

                        break;
                }
            }

            // Linked members that are absent from the current slice are appended already checked,
            // so saved links survive reopening the form and pressing OK. Lookup order is client
            // calculation, then member, then KPI.
            foreach (var strMem in this.m_oCalc.LinkedMembers)
            {
                string dimensionName;

                try
                {
                    dimensionName = this.m_oWorkbookSet.DataEngine.GetMemberProp(
                        this.m_oGrid.Report.Connection,
                        strMem,
                        "HIERARCHY_UNIQUE_NAME");
                }
                catch (Data.Access.MetadataException)
                {
                    // A null name is not in attachedHiers, so the member is then judged only by
                    // its presence in the slice.
                    dimensionName = null;
                }

                // If not in the list of items.
                if (!attachedHiers.Contains(dimensionName) && !oCurSlice.Exists(mem => mem.UniqueName == strMem))
                {
                    var clientCalc = oGrid.Report.ClientCalculatedMembers[strMem];
                    if (clientCalc != null)
                    {
                        this.listAttached.Items.Add(clientCalc, true);
                        continue;
                    }

                    SelectionItem oItem;

                    try
                    {
                        oItem = this.m_oWorkbookSet.DataEngine.InitMember(this.m_oGrid.Report.Connection, strMem);
                    }
                    catch (Data.Access.MetadataException)
                    {
                        oItem = this.m_oWorkbookSet.DataEngine.InitKpiFromMeasureUniqueName(this.m_oGrid.Report.Connection, strMem);
                    }

                    this.listAttached.Items.Add(oItem, true);
                }
            }

            // Only an explicit Columns or Rows axis selects axis attachment; any other value
            // selects the list.
            if (
                this.m_oCalc.LinkedAxis == Data.ReportDefinition.Axes.Columns
                || this.m_oCalc.LinkedAxis == Data.ReportDefinition.Axes.Rows)
            {
                this.rdAttachAxis.Checked = true;
            }
            else
            {
                this.rdAttachDims.Checked = true;
            }

            // Called directly so the enabled states and captions match the loaded values even when
            // no CheckedChanged fired; member mode here also forces rdAttachDims on.
            radioInsert_CheckedChanged(this, EventArgs.Empty);
            radioAttachDimHier_CheckedChanged(this, EventArgs.Empty);
        }

        private void butOK_Click(object sender, EventArgs e)
        {
            // Remember all the settings.
            this.m_oCalc.LinkedMembers.Clear();
            this.m_oCalc.LinkedDimensions.Clear();
            this.m_oCalc.LinkedPosition = 0;
            this.m_oCalc.LinkedAxis = Data.ReportDefinition.Axes.Unknown;

            m_oCalc.TitleOnOuterDimension = rdoTitleOuter.Checked;

            if (this.radioInsertAtEnd.Checked)
            {
                this.m_oCalc.LinkedMemberType = LinkedMemberType.EndPosition;
            }
            else if (this.radioInsertAt.Checked)
            {
                this.m_oCalc.LinkedMemberType = LinkedMemberType.FixedPosition;

                // Position 1 means before index 0, and n of 2 or more means after index n - 2;
                // e.g. 4 saves InsertBefore false with position 2.
                int intIndex = (int)this.numInsertAt.Value;

                if (intIndex == 1)
                {
                    this.m_oCalc.InsertBefore = true;
                    this.m_oCalc.LinkedPosition = 0;
                }
                else
                {
                    this.m_oCalc.InsertBefore = false;
                    this.m_oCalc.LinkedPosition = intIndex - 2;
                }
            }
            else
            {
                this.m_oCalc.LinkedMemberType = LinkedMemberType.Member;
                this.m_oCalc.InsertBefore = this.radioInsertBefore.Checked;
            }

            if (this.rdAttachDims.Checked)
            {
                // Only LinkedMembers is filled from the checked items; LinkedDimensions stays
                // empty after saving.
                foreach (var oAttachMem in this.listAttached.CheckedItems.Cast<OlapObject>())
                {
                    this.m_oCalc.LinkedMembers.Add(oAttachMem.UniqueName);
                }

                // With a non-empty list and nothing checked, DialogResult is reset to None, which
                // keeps the form open despite butOK's OK result; the settings written above remain
                // on m_oCalc.
                if (listAttached.Items.Count > 0 && listAttached.CheckedItems.Count == 0)
                {
                    MessageBox.Show(TextResources.GetString("calcNoAttached"));

                    // Cancel the event.
                    this.DialogResult = DialogResult.None;
                }
            }
            else
            {
                // Axis attachment stores only the axis that matches m_blnOnCols.
                this.m_oCalc.LinkedAxis = this.m_blnOnCols ? Data.ReportDefinition.Axes.Columns : Data.ReportDefinition.Axes.Rows;
            }

            // Update the caption in case a new one was created from a clicked member
            this.m_oCalc.Caption = this.txtTitle.Text;
        }

        private void butBrowseFormat_Click(object sender, EventArgs e)
        {
            // Uses the calculation's stored caption, not the unsaved text in txtTitle.
            FormatMemberForm.ShowFormatForm("TalmeVioCalculation", this.m_oCalc.Caption, this.m_oWorkbookSet, false, true);
        }

        /// <summary>
        /// Wired to all three insert radios, so it runs for both the radio being unchecked and the
        /// one being checked.
        /// </summary>
        private void radioInsert_CheckedChanged(object sender, EventArgs e)
        {
            this.numInsertAt.Enabled = this.radioInsertAt.Checked;
            this.pnlBeforeAfter.Enabled = this.radioInsertMember.Checked;

            // Member insertion can only attach to listed members, so the axis option is forced off
            // and disabled.
            if (this.radioInsertMember.Checked)
            {
                rdAttachDims.Checked = true;
                this.rdAttachAxis.Enabled = false;
            }
            else
            {
                this.rdAttachAxis.Enabled = true;
            }

            this.RefreshAttachList();
        }

        private void radioAttachDimHier_CheckedChanged(object sender, EventArgs e)
        {
            this.listAttached.Enabled = rdAttachDims.Checked;
        }

        /// <summary>
        /// Recomputes item captions for the current insert mode, then rebuilds the list so the new
        /// captions are displayed, restoring checks by index because AddRange keeps the order.
        /// </summary>
        private void RefreshAttachList()
        {
            var oldList = this.listAttached.Items.Cast<IOlapObject>().ToArray();
            var oldCheckedItems = this.listAttached.CheckedIndices.Cast<int>().ToArray();

            // Fixed and end positions attach to hierarchies, so hierarchy captions are shown;
            // member insertion shows member captions.
            bool blnToDim = radioInsertAt.Checked || radioInsertAtEnd.Checked;

            this.rdAttachDims.Text = TextResources.GetString(blnToDim ? "Hierarchies" : "Members");

            foreach (var item in oldList.OfType<OlapObject>())
            {
                string caption = null;

                if (item is Member m)
                {
                    if (blnToDim)
                    {
                        var strHier = this.m_oWorkbookSet.DataEngine.GetMemberProp(this.m_oGrid.Report.Connection, item.UniqueName, "HIERARCHY_UNIQUE_NAME");
                        caption = this.m_oWorkbookSet.DataEngine.GetHierProp(this.m_oGrid.Report.Connection, strHier, "HIERARCHY_CAPTION");
                    }
                    else
                    {
                        caption = this.m_oWorkbookSet.DataEngine.GetMemberProp(this.m_oGrid.Report.Connection, item.UniqueName, "MEMBER_CAPTION");
                    }
                }
                else if (item is Kpi kpi)
                {
                    if (blnToDim)
                    {
                        // Every KPI shows the measures dimension's caption in hierarchy mode.
                        caption = this.m_oGrid.Report.MeasuresDimension.Caption;
                    }
                    else
                    {
                        try
                        {
                            var kpi2 = this.m_oWorkbookSet.DataEngine.InitKpi(
                                this.m_oGrid.Report.Connection,
                                item.UniqueName);

                            // Carries the old KPI's part onto the freshly loaded one so the
                            // caption names the same part; if the lookup fails, the existing KPI
                            // is used.
                            kpi2.Part = kpi.Part;

                            kpi = kpi2;
                        }
                        catch (Data.Access.MetadataException)
                        {
                        }

                        caption = kpi.GetCaptionIncludingPart();
                    }
                }

                // A null caption, as for items that are neither Member nor Kpi, leaves the item's
                // caption unchanged.
                if (caption != null)
                {
                    item.Caption = caption;
                }
            }

            this.listAttached.Items.Clear();

            this.listAttached.Items.AddRange(oldList);

            foreach (var i in oldCheckedItems)
            {
                this.listAttached.SetItemCheckState(i, CheckState.Checked);
            }
        }

        #region Boilerplate

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing && (components != null) )
                components.Dispose();
            // Base disposal runs in every case, including when disposing is false.
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.rdoTitleInner = new System.Windows.Forms.RadioButton();
            this.rdoTitleOuter = new System.Windows.Forms.RadioButton();
            this.txtValue = new TalmeVio.Excel.UserInterface.Controls.GridCalcTextBox();
            this.butBrowseFormat = new System.Windows.Forms.Button();
            this.txtTitle = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.pnlBeforeAfter = new System.Windows.Forms.Panel();
            this.radioInsertBefore = new System.Windows.Forms.RadioButton();
            this.radioInsertAfter = new System.Windows.Forms.RadioButton();
            this.radioInsertMember = new System.Windows.Forms.RadioButton();
            this.numInsertAt = new System.Windows.Forms.NumericUpDown();
            this.radioInsertAt = new System.Windows.Forms.RadioButton();
            this.radioInsertAtEnd = new System.Windows.Forms.RadioButton();
            this.pinningGroupBox = new System.Windows.Forms.GroupBox();
            this.rdAttachAxis = new System.Windows.Forms.RadioButton();
            this.rdAttachDims = new System.Windows.Forms.RadioButton();
            this.listAttached = new System.Windows.Forms.CheckedListBox();
            this.butCancel = new System.Windows.Forms.Button();
            this.butOK = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.pnlBeforeAfter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numInsertAt)).BeginInit();
            this.pinningGroupBox.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 379);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer1.Location = new System.Drawing.Point(12, 12);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.txtValue);
            this.splitContainer1.Panel1.Controls.Add(this.butBrowseFormat);
            this.splitContainer1.Panel1.Controls.Add(this.txtTitle);
            this.splitContainer1.Panel1.Controls.Add(this.label2);
            this.splitContainer1.Panel1.Controls.Add(this.label1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.pnlBeforeAfter);
            this.splitContainer1.Panel2.Controls.Add(this.radioInsertMember);
            this.splitContainer1.Panel2.Controls.Add(this.numInsertAt);
            this.splitContainer1.Panel2.Controls.Add(this.radioInsertAt);
            this.splitContainer1.Panel2.Controls.Add(this.radioInsertAtEnd);
            this.splitContainer1.Panel2.Controls.Add(this.pinningGroupBox);
            this.splitContainer1.Size = new System.Drawing.Size(585, 360);
            this.splitContainer1.SplitterDistance = 148;
            this.splitContainer1.TabIndex = 0;
            // 
            // rdoTitleInner
            // 
            this.rdoTitleInner.AutoSize = true;
            this.rdoTitleInner.Location = new System.Drawing.Point(3, 24);
            this.rdoTitleInner.Name = "rdoTitleInner";
            this.rdoTitleInner.Size = new System.Drawing.Size(84, 17);
            this.rdoTitleInner.TabIndex = 6;
            this.rdoTitleInner.TabStop = true;
            this.rdoTitleInner.Text = "rdoTitleInner";
            this.rdoTitleInner.UseVisualStyleBackColor = true;
            // 
            // rdoTitleOuter
            // 
            this.rdoTitleOuter.AutoSize = true;
            this.rdoTitleOuter.Location = new System.Drawing.Point(3, 7);
            this.rdoTitleOuter.Name = "rdoTitleOuter";
            this.rdoTitleOuter.Size = new System.Drawing.Size(86, 17);
            this.rdoTitleOuter.TabIndex = 5;
            this.rdoTitleOuter.TabStop = true;
            this.rdoTitleOuter.Text = "rdoTitleOuter";
            this.rdoTitleOuter.UseVisualStyleBackColor = true;
            // 
            // txtValue
            // 
            this.txtValue.AcceptsTab = true;
            this.txtValue.AllowDrop = true;
            this.txtValue.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtValue.Location = new System.Drawing.Point(0, 62);
            this.txtValue.Name = "txtValue";
            this.txtValue.ReadOnly = true;
            this.txtValue.Size = new System.Drawing.Size(585, 56);
            this.txtValue.TabIndex = 3;
            this.txtValue.Text = "";
            // 
            // butBrowseFormat
            // 
            this.butBrowseFormat.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.butBrowseFormat.Location = new System.Drawing.Point(0, 119);
            this.butBrowseFormat.Name = "butBrowseFormat";
            this.butBrowseFormat.Size = new System.Drawing.Size(137, 23);
            this.butBrowseFormat.TabIndex = 4;
            this.butBrowseFormat.Text = "Number Format";
            this.butBrowseFormat.UseVisualStyleBackColor = true;
            this.butBrowseFormat.Click += new System.EventHandler(this.butBrowseFormat_Click);
            // 
            // txtTitle
            // 
            this.txtTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtTitle.Location = new System.Drawing.Point(0, 16);
            this.txtTitle.Name = "txtTitle";
            this.txtTitle.Size = new System.Drawing.Size(399, 20);
            this.txtTitle.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(0, 42);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(34, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Value";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(-3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(27, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Title";
            // 
            // pnlBeforeAfter
            // 
            this.pnlBeforeAfter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlBeforeAfter.Controls.Add(this.radioInsertBefore);
            this.pnlBeforeAfter.Controls.Add(this.radioInsertAfter);
            this.pnlBeforeAfter.Location = new System.Drawing.Point(160, 3);
            this.pnlBeforeAfter.Name = "pnlBeforeAfter";
            this.pnlBeforeAfter.Size = new System.Drawing.Size(422, 40);
            this.pnlBeforeAfter.TabIndex = 7;
            // 
            // radioInsertBefore
            // 
            this.radioInsertBefore.AutoSize = true;
            this.radioInsertBefore.Location = new System.Drawing.Point(0, 0);
            this.radioInsertBefore.Name = "radioInsertBefore";
            this.radioInsertBefore.Size = new System.Drawing.Size(114, 17);
            this.radioInsertBefore.TabIndex = 0;
            this.radioInsertBefore.Text = "gridColInsertBefore";
            this.radioInsertBefore.UseVisualStyleBackColor = true;
            // 
            // radioInsertAfter
            // 
            this.radioInsertAfter.AutoSize = true;
            this.radioInsertAfter.Checked = true;
            this.radioInsertAfter.Location = new System.Drawing.Point(0, 20);
            this.radioInsertAfter.Name = "radioInsertAfter";
            this.radioInsertAfter.Size = new System.Drawing.Size(105, 17);
            this.radioInsertAfter.TabIndex = 1;
            this.radioInsertAfter.TabStop = true;
            this.radioInsertAfter.Text = "gridColInsertAfter";
            this.radioInsertAfter.UseVisualStyleBackColor = true;
            // 
            // radioInsertMember
            // 
            this.radioInsertMember.AutoSize = true;
            this.radioInsertMember.Location = new System.Drawing.Point(3, 3);
            this.radioInsertMember.Name = "radioInsertMember";
            this.radioInsertMember.Size = new System.Drawing.Size(121, 17);
            this.radioInsertMember.TabIndex = 6;
            this.radioInsertMember.TabStop = true;
            this.radioInsertMember.Text = "gridColInsertMember";
            this.radioInsertMember.UseVisualStyleBackColor = true;
            this.radioInsertMember.CheckedChanged += new System.EventHandler(this.radioInsert_CheckedChanged);
            // 
            // numInsertAt
            // 
            this.numInsertAt.Location = new System.Drawing.Point(160, 49);
            this.numInsertAt.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.numInsertAt.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numInsertAt.Name = "numInsertAt";
            this.numInsertAt.Size = new System.Drawing.Size(120, 20);
            this.numInsertAt.TabIndex = 5;
            this.numInsertAt.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // radioInsertAt
            // 
            this.radioInsertAt.AutoSize = true;
            this.radioInsertAt.Location = new System.Drawing.Point(3, 49);
            this.radioInsertAt.Name = "radioInsertAt";
            this.radioInsertAt.Size = new System.Drawing.Size(93, 17);
            this.radioInsertAt.TabIndex = 4;
            this.radioInsertAt.TabStop = true;
            this.radioInsertAt.Text = "gridColInsertAt";
            this.radioInsertAt.UseVisualStyleBackColor = true;
            this.radioInsertAt.CheckedChanged += new System.EventHandler(this.radioInsert_CheckedChanged);
            // 
            // radioInsertAtEnd
            // 
            this.radioInsertAtEnd.AutoSize = true;
            this.radioInsertAtEnd.Location = new System.Drawing.Point(3, 72);
            this.radioInsertAtEnd.Name = "radioInsertAtEnd";
            this.radioInsertAtEnd.Size = new System.Drawing.Size(112, 17);
            this.radioInsertAtEnd.TabIndex = 2;
            this.radioInsertAtEnd.Text = "gridColInsertAtEnd";
            this.radioInsertAtEnd.UseVisualStyleBackColor = true;
            this.radioInsertAtEnd.CheckedChanged += new System.EventHandler(this.radioInsert_CheckedChanged);
            // 
            // pinningGroupBox
            // 
            this.pinningGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.pinningGroupBox.Controls.Add(this.rdAttachAxis);
            this.pinningGroupBox.Controls.Add(this.rdAttachDims);
            this.pinningGroupBox.Controls.Add(this.listAttached);
            this.pinningGroupBox.Location = new System.Drawing.Point(0, 95);
            this.pinningGroupBox.Name = "pinningGroupBox";
            this.pinningGroupBox.Size = new System.Drawing.Size(585, 114);
            this.pinningGroupBox.TabIndex = 3;
            this.pinningGroupBox.TabStop = false;
            this.pinningGroupBox.Text = "AttachedTo";
            // 
            // rdAttachAxis
            // 
            this.rdAttachAxis.AutoSize = true;
            this.rdAttachAxis.Location = new System.Drawing.Point(160, 20);
            this.rdAttachAxis.Name = "rdAttachAxis";
            this.rdAttachAxis.Size = new System.Drawing.Size(44, 17);
            this.rdAttachAxis.TabIndex = 2;
            this.rdAttachAxis.Text = "Axis";
            this.rdAttachAxis.UseVisualStyleBackColor = true;
            this.rdAttachAxis.CheckedChanged += new System.EventHandler(this.radioAttachDimHier_CheckedChanged);
            // 
            // rdAttachDims
            // 
            this.rdAttachDims.AutoSize = true;
            this.rdAttachDims.Checked = true;
            this.rdAttachDims.Location = new System.Drawing.Point(3, 20);
            this.rdAttachDims.Name = "rdAttachDims";
            this.rdAttachDims.Size = new System.Drawing.Size(68, 17);
            this.rdAttachDims.TabIndex = 1;
            this.rdAttachDims.TabStop = true;
            this.rdAttachDims.Text = "Members";
            this.rdAttachDims.UseVisualStyleBackColor = true;
            this.rdAttachDims.CheckedChanged += new System.EventHandler(this.radioAttachDimHier_CheckedChanged);
            // 
            // listAttached
            // 
            this.listAttached.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listAttached.CheckOnClick = true;
            this.listAttached.FormattingEnabled = true;
            this.listAttached.IntegralHeight = false;
            this.listAttached.Location = new System.Drawing.Point(3, 44);
            this.listAttached.Name = "listAttached";
            this.listAttached.Size = new System.Drawing.Size(582, 67);
            this.listAttached.TabIndex = 0;
            // 
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(522, 379);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 2;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // butOK
            // 
            this.butOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Location = new System.Drawing.Point(441, 379);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 1;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.rdoTitleOuter);
            this.panel1.Controls.Add(this.rdoTitleInner);
            this.panel1.Location = new System.Drawing.Point(441, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(153, 56);
            this.panel1.TabIndex = 7;
            // 
            // GridCalculationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(609, 406);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.splitContainer1);
            this.Name = "GridCalculationForm";
            this.Text = "GridCalculationForm";
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.splitContainer1, 0);
            this.Controls.SetChildIndex(this.butCancel, 0);
            this.Controls.SetChildIndex(this.butOK, 0);
            this.Controls.SetChildIndex(this.panel1, 0);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.pnlBeforeAfter.ResumeLayout(false);
            this.pnlBeforeAfter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numInsertAt)).EndInit();
            this.pinningGroupBox.ResumeLayout(false);
            this.pinningGroupBox.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
        #endregion
    }
}
