using System;
using System.Windows.Forms;
using static TalmeVio.Excel.UserInterface.Forms.CubeCommentSearch;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Picks the date range of a date search term in the cube comment search: after, before or between dates.
    /// </summary>
    internal partial class CubeCommentDatePicker : BaseForm
    {
        public CubeCommentDatePicker(GridCommentSearchTerm term)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            ddlbComparer.DisplayMember = "DisplayMember";
            ddlbComparer.DataSource = GridCommentSearchCriteria.CreateItems(
                GridCommentSearchCriteriaType.Between,
                GridCommentSearchCriteriaType.GreaterThen,
                GridCommentSearchCriteriaType.LessThen);

            // A term that already has dates opens with them; a new one opens on today.
            if (term.DateSet)
            {
                dtFrom.Value = term.DateFrom;
                dtTo.Value = term.DateTo;
                if (term.Comparer != null)
                    ddlbComparer.SelectedItem = term.Comparer;
            }
            UpdateToDate();
        }

        /// <summary>The chosen comparison.</summary>
        public GridCommentSearchCriteriaType Comparer => ((GridCommentSearchCriteria)ddlbComparer.SelectedItem).CriteriaType;

        /// <summary>The first date (the only date for after and before).</summary>
        public DateTime FromDate => dtFrom.Value.Date;

        /// <summary>The second date of a between comparison; the first date otherwise.</summary>
        public DateTime ToDate => Comparer == GridCommentSearchCriteriaType.Between ? dtTo.Value.Date : FromDate;

        private void ddlbComparer_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateToDate();
        }

        private void UpdateToDate()
        {
            dtTo.Enabled = ddlbComparer.SelectedItem != null && Comparer == GridCommentSearchCriteriaType.Between;
        }

        private void butOK_Click(object sender, EventArgs e)
        {
            if (dtTo.Enabled && dtTo.Value.Date < dtFrom.Value.Date)
            {
                MessageBox.Show("The second date is before the first.", Text, MessageBoxButtons.OK);
                DialogResult = DialogResult.None;
            }
        }
    }
}
