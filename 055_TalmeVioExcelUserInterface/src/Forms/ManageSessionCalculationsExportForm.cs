/*
 * Lets the user export either every calculation script or only the ones they tick. Assigning
 * ScriptNames fills the list with one numbered, ticked row per name; the list stays disabled until
 * the "selected" radio button is checked. Once the dialog closes, the caller reads ExportAll and,
 * if it is false, ExportIndexes.
 */
namespace TalmeVio.Excel.UserInterface.Forms
{
    using System.Collections.Generic;
    using System.Windows.Forms;

    public partial class ManageSessionCalculationsExportForm : TalmeVio.Excel.UserInterface.Forms.BaseForm
    {
        private List<string> _scripts;

        public List<string> ScriptNames
        {
            get => _scripts;
            set
            {
                _scripts = value;
                // Setting the property rebuilds the rows at once, so it must not be set to null.
                PopulateList();
            }
        }

        public bool ExportAll => rdExportAll.Checked;

        /// <summary>
        /// Yields zero-based positions of the ticked rows, read lazily at enumeration time. Because
        /// PopulateList adds rows in name order, position 2 refers to ScriptNames[2], shown as "3".
        /// </summary>
        public IEnumerable<int> ExportIndexes
        {
            get
            {
                for (var i = 0; i < listView1.Items.Count; i++)
                {
                    var l = listView1.Items[i];
                    if (l.Checked)
                    {
                        yield return i;
                    }
                }
            }
        }

        public ManageSessionCalculationsExportForm()
        {
            InitializeComponent();
            TalmeVio.Excel.UserInterface.Forms.BaseForm.UpdateForm(this);
            SizeLastColumn(listView1);
        }

        private void PopulateList()
        {
            listView1.Items.Clear();
            for (int i = 0; i < ScriptNames.Count; i++)
            {
                ListViewItem item = listView1.Items.Add((i + 1).ToString());
                item.SubItems.Add(ScriptNames[i]);
                item.Checked = true;
            }
        }

        private void listView1_Resize(object sender, System.EventArgs e) => SizeLastColumn((ListView)sender);

        /// <summary>
        /// A width of -2 makes the last column stretch to fill the list view's remaining width.
        /// </summary>
        private void SizeLastColumn(ListView lv) => lv.Columns[lv.Columns.Count - 1].Width = -2;

        private void rdExport_CheckedChanged(object sender, System.EventArgs e) => listView1.Enabled = rdExportSelected.Checked;
    }
}
