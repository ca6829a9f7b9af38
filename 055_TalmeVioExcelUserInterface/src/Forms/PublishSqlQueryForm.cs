/*
 * Collects a relational connection and SQL text, wraps them as a published SQL query and hands it
 * to the publish form. The combo lists the workbook's relational connections and preselects the
 * first when any exist.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Model.PublishedFiles;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Publishes a SQL query on one of the workbook's relational connections to the repository: the connection and
    /// the SQL are given here and the publish form does the rest.
    /// </summary>
    public partial class PublishSqlQueryForm : BaseForm
    {
        private readonly WorkbookSet _workbookSet;

        public PublishSqlQueryForm(WorkbookSet workbookSet, Workbook workbook)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            _workbookSet = workbookSet;
            // Format only changes the shown text to server and database. The items stay the
            // connection objects that the click handler casts back.
            ddlbConnection.Format += (s, e) => e.Value = ((RelationalConnection)e.ListItem).Server + " - " + ((RelationalConnection)e.ListItem).Database;
            ddlbConnection.Items.AddRange(workbook.RelationalConnections.Cast<object>().ToArray());
            if (ddlbConnection.Items.Count > 0)
                ddlbConnection.SelectedIndex = 0;
        }

        private void butOK_Click(object sender, EventArgs e)
        {
            // Resetting stops the designer's OK result from closing the form. The form closes with
            // OK only after the publish form reports success; no selection, blank or
            // whitespace-only SQL, or a cancelled publish all leave it open.
            DialogResult = DialogResult.None;
            if (ddlbConnection.SelectedItem == null || string.IsNullOrWhiteSpace(txtSQL.Text))
                return;

            var file = new PublishedSqlQuery
            {
                Query = new SqlQuery((RelationalConnection)ddlbConnection.SelectedItem, txtSQL.Text),
                PublicationInfo = new PublishInfo(),
            };
            using (var publish = new PublishFile(_workbookSet, file))
            {
                if (publish.ShowDialog() == DialogResult.OK)
                    DialogResult = DialogResult.OK;
            }
        }
    }
}
