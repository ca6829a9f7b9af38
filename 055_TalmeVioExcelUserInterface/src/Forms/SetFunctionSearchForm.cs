/*
 * Dialog that edits a Search object through an embedded MemberSearchCriteria control. The
 * constructor stores the search, workbook set and connection, then initializes the criteria
 * control with the base dimension and the search. When OK is clicked and the child controls
 * validate, the criteria are copied back into the same Search instance. If validation fails,
 * DialogResult is reset so the dialog stays open.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public class SetFunctionSearchForm : BaseForm
    {
        #region members

        private Search m_oSearch;
        private WorkbookSet m_oWorkbookSet;
        private DataEngine m_oDataEngine;
        private Connection m_oConnection;
        private Button butCancel;
        private Button butOK;
        private GroupBox groupBox1;
        private MemberSearchCriteria searchCriteria;
        private IContainer components = null;

        #endregion

        public SetFunctionSearchForm(Search oSearch, WorkbookSet oWorkbookSet, Connection oConnection, Report oBaseReport, Dimension oBaseDim)
        {
            InitializeComponent();

            m_oSearch = oSearch;
            m_oWorkbookSet = oWorkbookSet;
            m_oConnection = oConnection;
            // The data engine is read from the workbook set, so oWorkbookSet must not be null.
            m_oDataEngine = oWorkbookSet.DataEngine;

            UpdateForm(this);

            // Receives the Search so the criteria control can start from its current values.
            searchCriteria.InitMemberSearchCriteria(oWorkbookSet, oConnection, oBaseDim, oSearch);

            UpdateLayout();
        }


        #region private methods

        private void UpdateLayout()
        {

        }

        public override bool ValidateChildren()
        {
            return base.ValidateChildren();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// butOK carries DialogResult OK, so the form closes after this handler unless the result
        /// is set back to None.
        /// </summary>
        private void butOK_Click(object sender, EventArgs e)
        {
            if (!ValidateChildren())
            {
                // Keep form open:
                this.DialogResult = DialogResult.None;
            }
            else
            {
                // A range variable whose range is valid and holds more than one cell goes into
                // Texts, and Text is cleared. Anything else, including a one-cell range, goes into
                // Text, and Texts is cleared. So a three-cell range sets only Texts, and a single
                // value sets only Text.
                if (searchCriteria.SearchTextValue is IRangeVariable &&
                    ((IRangeContainer)searchCriteria.SearchTextValue).RangeIsOK &&
                    ((IRangeContainer)searchCriteria.SearchTextValue).Range.Count > 1L)
                {
                    m_oSearch.Text = null;
                    m_oSearch.Texts = new StringRangeVariableArray(((IRangeContainer)searchCriteria.SearchTextValue).Range);
                }
                else
                {
                    m_oSearch.Text = searchCriteria.SearchTextValue;
                    m_oSearch.Texts = null;
                }
                // Search type, property and case sensitivity are copied in both branches.
                m_oSearch.SearchStringType = searchCriteria.SearchType;
                m_oSearch.Property = searchCriteria.SearchProperty;
                m_oSearch.CaseSensitivity = searchCriteria.CaseSensitivity;
            }
        }

        private void ddlbOption_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateLayout();
        }

        private void flowOption_ClientSizeChanged(object sender, EventArgs e)
        {
            UpdateLayout();
        }

        private void ddlbMeasure_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the criteria control inside groupBox1, with OK and Cancel anchored at the bottom
        /// right. AcceptButton and CancelButton make Enter act as OK and Escape as Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.butCancel = new System.Windows.Forms.Button();
            this.butOK = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.searchCriteria = new TalmeVio.Excel.UserInterface.Controls.MemberSearchCriteria();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 304);
            // 
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(516, 304);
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
            this.butOK.Location = new System.Drawing.Point(435, 304);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 1;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.searchCriteria);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(579, 286);
            this.groupBox1.TabIndex = 100000;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "searchSetFunc";
            // 
            // searchCriteria
            // 
            this.searchCriteria.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.searchCriteria.Location = new System.Drawing.Point(6, 19);
            this.searchCriteria.Name = "searchCriteria";
            this.searchCriteria.SearchText = "";
            this.searchCriteria.Size = new System.Drawing.Size(567, 261);
            this.searchCriteria.TabIndex = 0;
            // 
            // SetFunctionSearchForm
            // 
            this.AcceptButton = this.butOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(603, 339);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butCancel);
            this.Name = "SetFunctionSearchForm";
            this.Text = "SetFunctionSearchForm";
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.butCancel, 0);
            this.Controls.SetChildIndex(this.butOK, 0);
            this.Controls.SetChildIndex(this.groupBox1, 0);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
