/*
 * A dialog that edits a MemberSet in place by replacing all of its selections with one item built
 * in one of three modes: a named set picked from a list loaded from the data engine, a range
 * between two members, or a custom MDX string typed in or read from an Excel range. The
 * constructor fills the named-set list for the given dimension and preselects the set already in
 * the member set, if any, and then gives both member pickers and the MDX picker their workbook and
 * connection context. The radio buttons share one handler that enables only the active mode's
 * controls. OK and double-click validate the active mode and then call SelectSet; Cancel has no
 * handler, so the member set stays unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.SetFunctions
{
    public class NamedSetForm : BaseForm
    {
        #region Member variables
        private WorkbookSet m_oWorkbookSet;
        private Connection m_oConnection;
        /// <summary>
        /// The caller's member set; SelectSet clears and refills it directly, so the caller sees
        /// the result without any return value.
        /// </summary>
        private MemberSet m_oMemberSet;
        private Dimension m_oDimension;
        #endregion

        #region Windows Controls and Designer code
        private Button butCancel;
        private Button butOK;
        private ListBox listNamedSets;
        private ExcelRangeStringPicker customMdxSet;
        private System.Windows.Forms.RadioButton rdNamedSet;
        private System.Windows.Forms.RadioButton rdCustomMdx;
        private System.Windows.Forms.RadioButton rdBetween;
        private MemberDDLBWithRangePicker betweenFrom;
        private MemberDDLBWithRangePicker betweenTo;
        private Label label1;
        private Label label2;
        private TextBox txtCaption;
        protected override string HelpUrl { get { return "https://help.docs.example/advanced-row-and-column-selections-9000d23e-6dce-4b6f-baa2-cc6af1d47531"; } }

        private IContainer components = null;

        #endregion

        #region Constructors, etc.

        public NamedSetForm(MemberSet oMemberSet, Dimension oDim, WorkbookSet oWorkbookSet, Connection oConnection)
        {
            InitializeComponent();
            UpdateForm(this);

            m_oConnection = oConnection;
            m_oMemberSet = oMemberSet;
            m_oWorkbookSet = oWorkbookSet;
            m_oDimension = oDim;

            // Only the first NamedSet selection counts; if there is none, chosen stays null and no
            // list item is preselected.
            MemberSelection memsel = oMemberSet.MemberSelections.Find(delegate(MemberSelection ms1) { return ms1.Item is NamedSet; });

            String chosen = null;
            if (memsel != null)
            {
                chosen = ((NamedSet)memsel.Item).UniqueName;
            }

            listNamedSets.Items.Clear();
            foreach (Dictionary<string, string> namedSetData in m_oWorkbookSet.DataEngine.GetNamedSets(m_oConnection, oDim.UniqueName))
            {
                // Every row must have SET_NAME, because the indexer throws KeyNotFoundException
                // otherwise; SET_CAPTION is optional and falls back to the unique name.
                String uniqueName = namedSetData["SET_NAME"];
                String caption;
                if (!namedSetData.TryGetValue("SET_CAPTION", out caption))
                {
                    caption = uniqueName;
                }

                NamedSetListItem namedSetItem = new NamedSetListItem(uniqueName, caption);
                listNamedSets.Items.Add(namedSetItem);

                // Selection is matched on unique name, not caption, so two sets with the same
                // caption stay distinct.
                if (chosen == uniqueName)
                {
                    listNamedSets.SelectedItem = namedSetItem;
                }
            }

            this.customMdxSet.InitExcelRangePicker(oWorkbookSet);
            this.betweenFrom.SetOlapContext (oWorkbookSet, oConnection, oDim.UniqueName);
            this.betweenTo.SetOlapContext (oWorkbookSet, oConnection, oDim.UniqueName);
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Keeps the unique name for the model and returns the caption from ToString, which is the
        /// text the ListBox shows.
        /// </summary>
        private class NamedSetListItem
        {
            internal NamedSetListItem(String un, String cap)
            {
                UniqueName = un;
                Caption = cap;
            }

            internal String UniqueName { get; private set; }

            internal String Caption { get; private set; }

            public override string ToString()
            {
                return Caption;
            }
        }

        /// <summary>
        /// butOK's DialogResult is OK, so the form closes after this handler unless a branch resets
        /// it to None. For example, Between mode with an empty To picker keeps the dialog open and
        /// leaves the member set untouched.
        /// </summary>
        private void butOK_Click(object sender, EventArgs e)
        {
            if (this.rdNamedSet.Checked && this.listNamedSets.SelectedItem == null)
            {
                this.DialogResult = DialogResult.None;
            }
            else if (this.rdBetween.Checked && (!ValidateMemberDDLB(this.betweenFrom) || !ValidateMemberDDLB(this.betweenTo)))
            {
                this.DialogResult = DialogResult.None;
            }
            else if (this.rdCustomMdx.Checked && (this.customMdxSet.IsRange && this.customMdxSet.Range == null || !this.customMdxSet.IsRange && String.IsNullOrWhiteSpace(this.customMdxSet.Text)))
            {
                this.DialogResult = DialogResult.None;
            }
            else
            {
                // Reached only when the checked mode passed its check, so SelectSet can cast and
                // read the controls without null tests.
                SelectSet();
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a picker is invalid when range mode has no
        /// range, or when member mode has a null or empty unique name.
        /// </summary>
        private bool ValidateMemberDDLB(MemberDDLBWithRangePicker ddlb)
        {
            if (ddlb.IsRange && ddlb.Range == null || !ddlb.IsRange && String.IsNullOrEmpty (ddlb.UniqueName))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// No button is involved here, so the result must be set to OK explicitly before closing.
        /// SelectSet runs first so the member set is already updated when the caller checks the
        /// result.
        /// </summary>
        private void listNamedSets_DoubleClick(object sender, EventArgs e)
        {

            if (this.rdNamedSet.Checked && this.listNamedSets.SelectedItem != null)
            {
                SelectSet();
                this.DialogResult = DialogResult.OK;
                Close();
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Uses form settings to replace the selections of the current <see cref="MemberSet"/>.
        /// </summary>
        private void SelectSet()
        {
            // Clearing comes first, so every earlier selection is dropped, not only named sets; if
            // no radio were checked, the set would end up empty.
            m_oMemberSet.MemberSelections.Clear();
            MdxSelectionItem newMemberSetItem = null;

            if (this.rdNamedSet.Checked)
            {
                NamedSetListItem namedSetItem = (NamedSetListItem)this.listNamedSets.SelectedItem;
                NamedSet namedSet = new NamedSet();
                namedSet.UniqueName = namedSetItem.UniqueName;
                namedSet.Caption = namedSetItem.Caption;
                newMemberSetItem = namedSet;
            }
            else if (this.rdBetween.Checked)
            {
                BetweenSelectionItem betweenSet = new BetweenSelectionItem();
                betweenSet.Hierarchy = m_oDimension.UniqueName;
                betweenSet.FromItem = this.betweenFrom.GetSelectionItem();
                betweenSet.ToItem = this.betweenTo.GetSelectionItem();
                // The caption comes straight from the text box and may be empty, since validation
                // does not check it.
                betweenSet.Caption = this.txtCaption.Text;
                newMemberSetItem = betweenSet;
            }
            else if (this.rdCustomMdx.Checked)
            {
                newMemberSetItem = new MdxStringSelectionItem();
                newMemberSetItem.Caption = this.txtCaption.Text;
                // In range mode the range itself is stored as a variable; otherwise the typed text
                // is stored as a fixed string.
                if (this.customMdxSet.IsRange)
                {
                    ((MdxStringSelectionItem)newMemberSetItem).MdxVariable = new StringRangeVariable(this.customMdxSet.Range);
                }
                else
                {
                    ((MdxStringSelectionItem)newMemberSetItem).MdxVariable = new StringVariable(this.customMdxSet.Text);
                }
            }

            if (newMemberSetItem != null)
            {
                m_oMemberSet.MemberSelections.Add(new MemberSelection(newMemberSetItem));
            }
        }
        #endregion

        #region Dispose and Windows Designer code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            this.butCancel = new System.Windows.Forms.Button();
            this.butOK = new System.Windows.Forms.Button();
            this.listNamedSets = new System.Windows.Forms.ListBox();
            this.customMdxSet = new TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeStringPicker();
            this.rdNamedSet = new System.Windows.Forms.RadioButton();
            this.rdCustomMdx = new System.Windows.Forms.RadioButton();
            this.rdBetween = new System.Windows.Forms.RadioButton();
            this.betweenFrom = new MemberDDLBWithRangePicker();
            this.betweenTo = new MemberDDLBWithRangePicker();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txtCaption = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 325);
            this.butBaseHelp.TabIndex = 10;
            // 
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(287, 317);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 9;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // butOK
            // 
            this.butOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Location = new System.Drawing.Point(206, 317);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 8;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // listNamedSets
            // 
            this.listNamedSets.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listNamedSets.FormattingEnabled = true;
            this.listNamedSets.Location = new System.Drawing.Point(16, 35);
            this.listNamedSets.Name = "listNamedSets";
            this.listNamedSets.Size = new System.Drawing.Size(346, 95);
            this.listNamedSets.TabIndex = 1;
            this.listNamedSets.DoubleClick += new System.EventHandler(this.listNamedSets_DoubleClick);
            // 
            // customMdxSet
            // 
            this.customMdxSet.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.customMdxSet.Enabled = false;
            this.customMdxSet.Location = new System.Drawing.Point(16, 230);
            this.customMdxSet.Name = "customMdxSet";
            this.customMdxSet.PromptTitle = "gridManualMDX";
            this.customMdxSet.Range = null;
            this.customMdxSet.Size = new System.Drawing.Size(346, 21);
            this.customMdxSet.TabIndex = 7;
            this.customMdxSet.TextboxReadOnly = true;
            // 
            // rdNamedSet
            // 
            this.rdNamedSet.AutoSize = true;
            this.rdNamedSet.Checked = true;
            this.rdNamedSet.Location = new System.Drawing.Point(12, 12);
            this.rdNamedSet.Name = "rdNamedSet";
            this.rdNamedSet.Size = new System.Drawing.Size(75, 17);
            this.rdNamedSet.TabIndex = 0;
            this.rdNamedSet.TabStop = true;
            this.rdNamedSet.Text = "NamedSet";
            this.rdNamedSet.UseVisualStyleBackColor = true;
            this.rdNamedSet.CheckedChanged += new System.EventHandler(this.rdSetType_CheckedChanged);
            // 
            // rdCustomMdx
            // 
            this.rdCustomMdx.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.rdCustomMdx.AutoSize = true;
            this.rdCustomMdx.Location = new System.Drawing.Point(12, 207);
            this.rdCustomMdx.Name = "rdCustomMdx";
            this.rdCustomMdx.Size = new System.Drawing.Size(101, 17);
            this.rdCustomMdx.TabIndex = 6;
            this.rdCustomMdx.TabStop = true;
            this.rdCustomMdx.Text = "gridManualMDX";
            this.rdCustomMdx.UseVisualStyleBackColor = true;
            this.rdCustomMdx.CheckedChanged += new System.EventHandler(this.rdSetType_CheckedChanged);
            // 
            // rdBetween
            // 
            this.rdBetween.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.rdBetween.AutoSize = true;
            this.rdBetween.Location = new System.Drawing.Point(12, 144);
            this.rdBetween.Name = "rdBetween";
            this.rdBetween.Size = new System.Drawing.Size(67, 17);
            this.rdBetween.TabIndex = 2;
            this.rdBetween.TabStop = true;
            this.rdBetween.Text = "Between";
            this.rdBetween.UseVisualStyleBackColor = true;
            this.rdBetween.CheckedChanged += new System.EventHandler(this.rdSetType_CheckedChanged);
            // 
            // betweenFrom
            // 
            this.betweenFrom.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.betweenFrom.AutoCompleteCustomSource = null;
            this.betweenFrom.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.None;
            this.betweenFrom.Enabled = false;
            this.betweenFrom.Location = new System.Drawing.Point(16, 167);
            this.betweenFrom.MaximumSize = new System.Drawing.Size(30000, 21);
            this.betweenFrom.MinimumSize = new System.Drawing.Size(0, 21);
            this.betweenFrom.Name = "betweenFrom";
            this.betweenFrom.ShowKpis = false;
            this.betweenFrom.Size = new System.Drawing.Size(158, 21);
            this.betweenFrom.TabIndex = 3;
            // 
            // betweenTo
            // 
            this.betweenTo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.betweenTo.AutoCompleteCustomSource = null;
            this.betweenTo.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.None;
            this.betweenTo.Enabled = false;
            this.betweenTo.Location = new System.Drawing.Point(206, 167);
            this.betweenTo.MaximumSize = new System.Drawing.Size(30000, 21);
            this.betweenTo.MinimumSize = new System.Drawing.Size(0, 21);
            this.betweenTo.Name = "betweenTo";
            this.betweenTo.ShowKpis = false;
            this.betweenTo.Size = new System.Drawing.Size(156, 21);
            this.betweenTo.TabIndex = 5;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(177, 171);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(25, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "and";
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 263);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(43, 13);
            this.label2.TabIndex = 11;
            this.label2.Text = "Caption";
            // 
            // txtCaption
            // 
            this.txtCaption.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCaption.Enabled = false;
            this.txtCaption.Location = new System.Drawing.Point(16, 279);
            this.txtCaption.Name = "txtCaption";
            this.txtCaption.Size = new System.Drawing.Size(346, 20);
            this.txtCaption.TabIndex = 12;
            // 
            // NamedSetForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(374, 352);
            this.Controls.Add(this.txtCaption);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.rdBetween);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.betweenTo);
            this.Controls.Add(this.betweenFrom);
            this.Controls.Add(this.rdCustomMdx);
            this.Controls.Add(this.rdNamedSet);
            this.Controls.Add(this.customMdxSet);
            this.Controls.Add(this.listNamedSets);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butCancel);
            this.Name = "NamedSetForm";
            this.Text = "MemberSetForm";
            this.Controls.SetChildIndex(this.butCancel, 0);
            this.Controls.SetChildIndex(this.butOK, 0);
            this.Controls.SetChildIndex(this.listNamedSets, 0);
            this.Controls.SetChildIndex(this.customMdxSet, 0);
            this.Controls.SetChildIndex(this.rdNamedSet, 0);
            this.Controls.SetChildIndex(this.rdCustomMdx, 0);
            this.Controls.SetChildIndex(this.betweenFrom, 0);
            this.Controls.SetChildIndex(this.betweenTo, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.rdBetween, 0);
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.txtCaption, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// All three radios share this handler, and it fires for both the radio that is cleared and
        /// the one that is set. It rebuilds every Enabled state from the current Checked values, so
        /// the order of those events does not matter. The caption box is enabled only for Between
        /// and custom MDX, because named sets take their caption from the list.
        /// </summary>
        private void rdSetType_CheckedChanged(object sender, EventArgs e)
        {
            this.listNamedSets.Enabled = this.rdNamedSet.Checked;
            this.customMdxSet.Enabled = this.rdCustomMdx.Checked;
            this.betweenFrom.Enabled = this.betweenTo.Enabled = this.rdBetween.Checked;
            this.txtCaption.Enabled = this.rdBetween.Checked || this.rdCustomMdx.Checked;
        }
        #endregion
    }
}
