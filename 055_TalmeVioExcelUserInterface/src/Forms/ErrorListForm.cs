/*
 * Builds a dialog entirely in code. It lists errors in a two-column list and shows the full detail
 * of the selected error in a read-only box below. Each row keeps its ErrorInfo in Tag, and the
 * selection handler reads it back from there. Selecting the first row at the end fills the detail
 * box as soon as the dialog opens.
 */
namespace TalmeVio.Excel.UserInterface.Forms
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using TalmeVio.Resources;

    /// <summary>
    /// Lists the errors of a batch job (the V5 import): one row per error with its title and summary; the
    /// selected row's detail shows below.
    /// </summary>
    public class ErrorListForm : Form
    {
        /// <summary>One error: what it concerns (a file or folder name), a one-line summary and the full detail.</summary>
        public class ErrorInfo
        {
            public ErrorInfo(string title, string summary, string detail)
            {
                Title = title;
                Summary = summary;
                Detail = detail;
            }

            /// <summary>
            /// For an exception, the summary is its message and the detail is its ToString(), which
            /// also carries the exception type and stack trace.
            /// </summary>
            public ErrorInfo(string title, Exception ex) : this(title, ex.Message, ex.ToString())
            {
            }

            public string Title { get; private set; }
            public string Summary { get; private set; }
            public string Detail { get; private set; }
        }

        private readonly ListView _list = new ListView();
        private readonly TextBox _detail = new TextBox();

        public ErrorListForm(IEnumerable<ErrorInfo> errors)
        {
            Text = TextResources.GetString("v5ImportGeneralErrorTitle");
            ClientSize = new Size(600, 400);
            StartPosition = FormStartPosition.CenterParent;

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.MultiSelect = false;
            _list.Dock = DockStyle.Fill;
            // The headers are left blank; the widths set the title column to 180 pixels and the
            // summary column to 400.
            _list.Columns.Add("", 180);
            _list.Columns.Add("", 400);
            foreach (var error in errors)
                _list.Items.Add(new ListViewItem(new[] { error.Title, error.Summary }) { Tag = error });
            // Clearing the selection blanks the detail. MultiSelect is off, so at most one item is
            // selected and index 0 is that row.
            _list.SelectedIndexChanged += (s, e) =>
                _detail.Text = _list.SelectedItems.Count == 0 ? "" : ((ErrorInfo)_list.SelectedItems[0].Tag).Detail;

            _detail.Multiline = true;
            _detail.ReadOnly = true;
            _detail.ScrollBars = ScrollBars.Both;
            _detail.Dock = DockStyle.Bottom;
            _detail.Height = 150;

            // The same button is both the accept and the cancel button, so Enter and Escape both
            // close the dialog with OK.
            var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            AcceptButton = ok;
            CancelButton = ok;

            Controls.Add(_list);
            Controls.Add(_detail);
            Controls.Add(ok);
            // This runs after the selection handler is attached, so the first error's detail shows
            // on opening. An empty list leaves the detail box blank.
            if (_list.Items.Count > 0)
                _list.Items[0].Selected = true;
        }
    }
}
