using System.Collections.Generic;
using System.Windows.Forms;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Readers;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Resources;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// A form that allows a dimension to be put on the columns and measures on the rows so that it can be propagated to other sheets in the workbook.
    /// </summary>
    public partial class PropagateAcrossSheets : BaseForm
    {
        ///<summary>
        /// Override help url
        ///</summary>
        protected override string HelpUrl => "https://help.example/propagate-across-sheets-2477df0e-c520-404f-9c62-b4ae6e664a3a";

        /// <summary>
        /// Workbookset
        /// </summary>
        private WorkbookSet m_oWorkbookSet;
        private Workbook m_oWorkbook;
        private Report m_oReport;
        private List<Report> m_oReportList;
        private List<string> m_oMemberList;
        private Grid m_oGrid;

        /// <summary>
        /// List of members returned, that the user can then update if they
        /// want to.
        /// </summary>
        public List<string> MemberList
        {
            get { return m_oMemberList; }
        }

        /// <summary>
        /// List of reports to form the propagation set
        /// </summary>
        public List<Report> ReportList
        {
            get { return m_oReportList; }
        }

        /// <summary>
        /// Returns the selected dimension.
        /// </summary>
        public string Dimension
        {
            get { return ddlbDimension.UniqueName; }
        }

        /// <summary>
        /// Flag indicating as to whether they want to insert numbers
        /// as text
        /// </summary>
        public bool AsValues
        {
            get { return chkInsertText.Checked; }
        }

        /// <summary>
        /// Flag indicating as to whether they want to keep non grid controlled
        /// grids active.
        /// </summary>
        public bool KeepGridsActive
        {
            get { return chkKeepGridsActive.Checked; }
        }

        /// <summary>
        /// Flag indiciating whether they want to move the grid ranges
        /// on the sheets that are being copied to.
        /// </summary>
        public bool MoveGridRanges
        {
            get { return chkUpdateGridRanges.Checked; }
        }

        /// <summary>
        /// Whether or not the copied content should be pasted into a new workbook
        /// </summary>
        public bool NewWorkbook
        {
            get { return chkNewWorkbook.Checked; }
        }

        /// <summary>
        /// Creates a new PropagateAcrossSheets object.
        /// </summary>
        public PropagateAcrossSheets()
        {
            InitializeComponent();

            // Created once and exposed through MemberList, so callers see the same instance that
            // PrepareResults refills.
            m_oMemberList = new List<string>();
            BaseForm.UpdateForm(this);

            ddlbDimension.CloseOnFirstClick = true;
        }

        ///<summary>
        /// Initialises the form using the given workbook/report and a given dimension.
        /// This is used if the user has performed a Propagate menu option or used
        /// the wizard to create the report query.
        ///</summary>
        ///<param name="oWorkbookset">The workbookset.</param>
        ///<param name="oWorkbook">The workbook.</param>
        ///<param name="oReport">The report.</param>
        ///<param name="oDefaultDim">The dimension that should be the default to be propagated.</param>
        public void InitPropagateAcrossSheets(WorkbookSet oWorkbookset, Workbook oWorkbook, Report oReport, Dimension oDefaultDim)
        {
            m_oWorkbookSet = oWorkbookset;
            m_oWorkbook = oWorkbook;

            // The form works on a report built from the connection, not on the report passed in,
            // and every axis move below is made on that report.
            m_oReport = m_oWorkbookSet.DataEngine.BuildReport(oReport.Connection, false);

            UpdateDimensionDDLB(oDefaultDim);
            // The hierarchy is fixed only for this overload. The grid overload leaves the combo
            // box enabled.
            ddlbDimension.Enabled = false;
        }

        ///<summary>
        /// Initialises the form using the given workbook/grid and a given dimension.
        /// This is used if the user has performed a Propagate on the current grid and
        /// possibly some other selected grids.
        ///</summary>
        ///<param name="oWorkbookSet">The workbookset.</param>
        ///<param name="oWorkbook">The workbook.</param>
        ///<param name="oGrid">The grid to propagate</param>
        ///<param name="oDefaultDim">The dimension that should be the default to be propagated.</param>
        public void InitPropagateAcrossSheets(WorkbookSet oWorkbookSet, Workbook oWorkbook, Grid oGrid, Dimension oDefaultDim)
        {
            m_oWorkbookSet = oWorkbookSet;
            m_oWorkbook = oWorkbook;
            m_oGrid = oGrid;

            // Built from the grid's own report connection.
            m_oReport = m_oWorkbookSet.DataEngine.BuildReport(oGrid.Report.Connection, false);

            UpdateDimensionDDLB(oDefaultDim);
        }

        ///<summary>
        /// Sets the context of the dimension treeview combo box and initialises it with the given default dimension.
        ///</summary>
        ///<param name="oDefaultDim">The default dimension.</param>
        private void UpdateDimensionDDLB(Dimension oDefaultDim)
        {
            ddlbDimension.SetOlapContext(m_oWorkbookSet.DataEngine, m_oReport.Connection, m_oWorkbookSet.UserSettings);
            // oDefaultDim must not be null because its unique name is read straight away.
            ddlbDimension.UniqueName = oDefaultDim.UniqueName;

            UpdateDimensionUI();
        }

        ///<summary>
        /// Updates the UI for the dimension selected in the combo box.
        ///</summary>
        private void UpdateDimensionUI()
        {
            // With no hierarchy selected, the dimension control is left as it was.
            if (!string.IsNullOrEmpty(ddlbDimension.UniqueName))
            {
                oDimUI.InitDimension(m_oWorkbookSet, m_oWorkbook, m_oReport.Connection, m_oReport.FindDimension(ddlbDimension.UniqueName), m_oReport);
            }
        }

        ///<summary>
        /// Handles a change of the selected item in the combo box.
        ///</summary>
        ///<param name="sender"></param>
        ///<param name="e"></param>
        private void ddlbDimension_SelectedIndexChanged(object sender, System.EventArgs e)
        {
        }

        ///<summary>
        /// Parses the dimension selected and stores a list of of members from that dimension.
        ///</summary>
        private void PrepareResults()
        {
            if (m_oReport != null)
            {
                MemberReader oReader = new MemberReader();
                m_oWorkbookSet.DataEngine.ExecuteQueryReader(m_oReport, oReader);

                // Cleared on each run so a second OK or Advanced pass replaces the members rather
                // than appending to them.
                m_oMemberList.Clear();

                List<List<string>> oList;
                if (oReader.AxisDimensions.TryGetValue(Axes.Columns, out oList) &&
                    oList.Count > 0)
                {
                    // Only the first list on the column axis is taken. If the query returns no
                    // column axis, the member list stays empty after the clear above.
                    m_oMemberList.AddRange(oList[0]);
                }

                // A confirmation is asked only above 10 members, one sheet per member. With 10 or
                // fewer the dialog closes without asking.
                if (m_oMemberList.Count > 10)
                {
                    var sMsg = string.Format(TextResources.GetString("propWarning"), m_oMemberList.Count);
                    DialogResult oResult = MessageBox.Show(sMsg, Text, MessageBoxButtons.YesNoCancel);
                    // butOK carries DialogResult.OK, so the form would close after this click;
                    // setting None on "No" keeps it open so the user can narrow the selection.
                    // "Yes" leaves OK, and "Cancel" closes the form as cancelled.
                    if (oResult == DialogResult.No) DialogResult = DialogResult.None;
                    if (oResult == DialogResult.Cancel) DialogResult = DialogResult.Cancel;
                }
            }
        }

        ///<summary>
        /// Ensures the selected dimension is in the columns and calls PrepareResults.
        ///</summary>
        ///<param name="sender"></param>
        ///<param name="e"></param>
        private void butOK_Click(object sender, System.EventArgs e)
        {
            if (m_oReport != null && !string.IsNullOrEmpty(ddlbDimension.UniqueName))
            {
                // The selected dimension must be on the columns before PrepareResults runs,
                // because the members are read from the column axis only. If no dimension is
                // chosen, nothing is queried and the form still closes with OK.
                m_oReport.FindDimension(ddlbDimension.UniqueName).Move(Axes.Columns);
                PrepareResults();
            }
        }

        ///<summary>
        /// Calls UpdateDimensionUI.
        ///</summary>
        ///<param name="sender"></param>
        ///<param name="e"></param>
        private void ddlbDimension_SelectionChanged(object sender, System.EventArgs e)
        {
            UpdateDimensionUI();
        }

        ///<summary>
        /// Ensures the selected dimension is in the columns, all other dimensions are in
        /// filters and position the columns at the top.
        ///</summary>
        ///<param name="sender"></param>
        ///<param name="e"></param>
        private void butAdvanced_Click(object sender, System.EventArgs e)
        {
            if (m_oReport != null)
            {
                if (!string.IsNullOrEmpty(ddlbDimension.UniqueName))
                {
                    m_oReport.FindDimension(ddlbDimension.UniqueName).Move(Axes.Columns);
                }

                DimensionCollection oDims = m_oReport.Axes[Axes.Rows].Dimensions;
                // Walked from the last index down so that, if Move takes a dimension out of this
                // collection, the indexes not yet visited stay valid.
                for (int iIndex = oDims.Count - 1; iIndex >= 0; iIndex--)
                {
                    oDims[iIndex].Move(Axes.Filters);
                }

                m_oReport.Axes[Axes.Columns].NonEmpty = true;

                using (var oAdvanced = new PropagateAdvanced(m_oWorkbookSet, m_oWorkbook, m_oReport))
                {
                    oAdvanced.AsValues = AsValues;
                    oAdvanced.KeepGridsActive = KeepGridsActive;
                    oAdvanced.MoveGridRanges = MoveGridRanges;
                    oAdvanced.NewWorkbook = NewWorkbook;

                    // The main form is hidden while the advanced dialog is shown modally.
                    // Assigning DialogResult here closes it unless a later step resets it.
                    Visible = false;
                    DialogResult oResult = oAdvanced.ShowDialog();
                    DialogResult = oResult;

                    if (oResult == DialogResult.OK)
                    {
                        // Options are copied back from the advanced dialog only on OK, so
                        // cancelling keeps the checkbox states that were passed in.
                        chkKeepGridsActive.Checked = oAdvanced.KeepGridsActive;
                        chkInsertText.Checked = oAdvanced.AsValues;
                        chkUpdateGridRanges.Checked = oAdvanced.MoveGridRanges;
                        chkNewWorkbook.Checked = oAdvanced.NewWorkbook;

                        DialogResult = DialogResult.OK;
                        PrepareResults();
                        if (DialogResult == DialogResult.None) Visible = true;
                    }
                    else
                    {
                        // The main form is shown again, and None keeps it open after the advanced
                        // dialog is dismissed without OK.
                        Visible = true;
                        DialogResult = DialogResult.None;
                    }
                }
            }
        }

        ///<summary>
        /// Auto select or unselect update grid ranges when the insert new workbook checkbox
        /// is ticked or un-ticked.
        ///</summary>
        ///<param name="sender"></param>
        ///<param name="e"></param>
        private void chkNewWorkbook_CheckedChanged(object sender, System.EventArgs e)
        {
            if (chkNewWorkbook.Checked)
            {
                // A new workbook always implies moving grid ranges, so the box is ticked and
                // locked. Unticking the new workbook option unlocks it but leaves it ticked.
                chkUpdateGridRanges.Checked = true;
                chkUpdateGridRanges.Enabled = false;
            }
            else
            {
                chkUpdateGridRanges.Enabled = true;
            }
        }
    }
}
