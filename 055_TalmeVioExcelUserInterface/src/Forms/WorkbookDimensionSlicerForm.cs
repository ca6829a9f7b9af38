/*
 * Lets the user reorder the workbook's dimension slicers and choose, for each slicer, either all
 * sheets or a ticked set of sheets. It also sets the side the slicers pane docks to. The
 * constructor copies each slicer's settings into an Entry held in the list box, and the event
 * handlers edit only those entries. butOK_Click writes the entries back and rebuilds the
 * workbook's slicer collection in list order, so cancelling leaves the workbook as it was. The
 * _loading flag stops the check handlers from writing into an entry while UpdateSheets reloads the
 * controls for the selected slicer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Edits the layout of the workbook slicers pane: the order of the slicers, the sheets each one shows on and
    /// where the pane docks. Nothing changes until OK.
    /// </summary>
    public partial class WorkbookDimensionSlicerForm : BaseForm
    {
        private readonly Workbook _workbook;
        /// <summary>
        /// The CheckedChanged and ItemCheck handlers return early while this is true, so checks set
        /// from code are not read back as user edits.
        /// </summary>
        private bool _loading;

        /// <summary>The working copy of one slicer's layout.</summary>
        private class Entry
        {
            public WorkbookDimensionSlicer Item;
            public bool AllSheets;
            /// <summary>
            /// Filled with ToList, so ticking sheets does not reach the slicer's own
            /// AvailableSheets before OK.
            /// </summary>
            public List<string> Sheets;
            /// <summary>
            /// The list box displays each entry by this text, which is its slicer's name.
            /// </summary>
            public override string ToString() => Item.Slicer.Name;
        }

        public WorkbookDimensionSlicerForm(WorkbookSet workbookSet, Workbook workbook)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            _workbook = workbook;
            foreach (var item in workbook.DimensionSlicers)
                lstSlicers.Items.Add(new Entry { Item = item, AllSheets = item.AvailableOnAllSheets, Sheets = item.AvailableSheets.ToList() });
            foreach (Worksheet sheet in workbook.Worksheets)
                clbSheets.Items.Add(sheet.Name);
            ddlbDock.Items.AddRange(new object[] { DockPositions.Left, DockPositions.Top, DockPositions.Right, DockPositions.Bottom });
            // If the current position is not one of the four listed, nothing is selected, and OK
            // keeps the existing position.
            ddlbDock.SelectedItem = workbook.DimensionSlicers.DockPosition;
            if (lstSlicers.Items.Count > 0)
                lstSlicers.SelectedIndex = 0;
            UpdateSheets();
        }

        private Entry Selected => lstSlicers.SelectedItem as Entry;

        private void lstSlicers_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateSheets();
        }

        /// <summary>Shows the selected slicer's sheets.</summary>
        private void UpdateSheets()
        {
            _loading = true;
            var entry = Selected;
            chkAllSheets.Enabled = entry != null;
            chkAllSheets.Checked = entry != null && entry.AllSheets;
            clbSheets.Enabled = entry != null && !entry.AllSheets;
            for (int i = 0; i < clbSheets.Items.Count; i++)
                clbSheets.SetItemChecked(i, entry != null && entry.Sheets.Contains((string)clbSheets.Items[i]));
            butUp.Enabled = lstSlicers.SelectedIndex > 0;
            // For example, with three slicers and the third one selected (index 2), Up is enabled
            // and Down is not, because 2 < 2 fails. With no selection, both buttons are disabled.
            butDown.Enabled = entry != null && lstSlicers.SelectedIndex < lstSlicers.Items.Count - 1;
            _loading = false;
        }

        private void chkAllSheets_CheckedChanged(object sender, EventArgs e)
        {
            if (_loading || Selected == null)
                return;
            Selected.AllSheets = chkAllSheets.Checked;
            clbSheets.Enabled = !chkAllSheets.Checked;
        }

        private void clbSheets_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (_loading || Selected == null)
                return;
            string sheet = (string)clbSheets.Items[e.Index];
            // Removing before re-adding keeps duplicates out of the list. e.NewValue is the state
            // about to apply, because ItemCheck fires before the check changes.
            Selected.Sheets.Remove(sheet);
            if (e.NewValue == CheckState.Checked)
                Selected.Sheets.Add(sheet);
        }

        private void butUp_Click(object sender, EventArgs e)
        {
            Move(-1);
        }

        private void butDown_Click(object sender, EventArgs e)
        {
            Move(1);
        }

        /// <summary>
        /// Runs only from an enabled button, so index + offset stays within the list. For example,
        /// moving index 1 down removes the entry and reinserts it at 2. Selecting it again then
        /// refreshes the sheets and buttons through UpdateSheets.
        /// </summary>
        private void Move(int offset)
        {
            int index = lstSlicers.SelectedIndex;
            var entry = Selected;
            lstSlicers.Items.RemoveAt(index);
            lstSlicers.Items.Insert(index + offset, entry);
            lstSlicers.SelectedIndex = index + offset;
        }

        private void butOK_Click(object sender, EventArgs e)
        {
            var slicers = _workbook.DimensionSlicers;
            // The same slicer objects are added back in the order shown, with their settings
            // overwritten from the entries.
            slicers.Clear();
            foreach (Entry entry in lstSlicers.Items)
            {
                entry.Item.AvailableOnAllSheets = entry.AllSheets;
                entry.Item.AvailableSheets.Clear();
                entry.Item.AvailableSheets.AddRange(entry.Sheets);
                slicers.Add(entry.Item);
            }
            if (ddlbDock.SelectedItem != null)
                slicers.DockPosition = (DockPositions)ddlbDock.SelectedItem;
        }
    }
}
