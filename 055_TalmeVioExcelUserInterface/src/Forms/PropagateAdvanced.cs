using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// The advanced step of propagating across sheets: shows the query whose column members become the sheets (the
    /// propagated hierarchy on the columns, the rest in the filters) and the propagation options.
    /// </summary>
    public partial class PropagateAdvanced : BaseForm
    {
        public PropagateAdvanced(WorkbookSet oWorkbookSet, Workbook oWorkbook, Report oReport)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            txtQuery.Text = oWorkbookSet.DataEngine.GetCommandText(oReport);
        }

        /// <summary>Insert the numbers as values rather than formulae.</summary>
        public bool AsValues
        {
            get { return chkInsertText.Checked; }
            set { chkInsertText.Checked = value; }
        }

        /// <summary>Keep the grids that are not driven by the propagated member active.</summary>
        public bool KeepGridsActive
        {
            get { return chkKeepGridsActive.Checked; }
            set { chkKeepGridsActive.Checked = value; }
        }

        /// <summary>Move the grid ranges on the sheets copied to.</summary>
        public bool MoveGridRanges
        {
            get { return chkUpdateGridRanges.Checked; }
            set { chkUpdateGridRanges.Checked = value; }
        }

        /// <summary>Paste the copied sheets into a new workbook.</summary>
        public bool NewWorkbook
        {
            get { return chkNewWorkbook.Checked; }
            set { chkNewWorkbook.Checked = value; }
        }

        private void chkNewWorkbook_CheckedChanged(object sender, System.EventArgs e)
        {
            // As on the main form: a new workbook always moves the grid ranges.
            if (chkNewWorkbook.Checked)
                chkUpdateGridRanges.Checked = true;
            chkUpdateGridRanges.Enabled = !chkNewWorkbook.Checked;
        }
    }
}
