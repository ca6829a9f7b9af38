/*
 * Lets the user edit, in one grid, the viewport-with-trigger entries of every worksheet in the
 * workbook, and writes the edited rows back when OK is clicked. The constructor loads one row per
 * entry, holding the viewport guid in a hidden column and showing ranges as formula addresses. On
 * OK, existing entries are indexed by guid and every worksheet's list is cleared. Each row is then
 * parsed back into ranges through the hidden range picker, and only rows whose trigger and
 * viewport both resolve are re-added.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Collections;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Properties;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Forms.Viewports
{
    /// <summary>
    /// A form that lists View with triggers
    /// </summary>
    public partial class ViewportWithTriggerManager : BaseForm
    {
        private Excel.Model.WorkbookSet _wbs;
        private Excel.Model.Workbook _wb;

        /// <summary>
        /// Creates an instance of <see cref="ViewportWithTriggerManager"/>.
        /// </summary>
        public ViewportWithTriggerManager(Excel.Model.WorkbookSet wbs, Excel.Model.Workbook wb)
        {
            _wbs = wbs;
            _wb = wb;

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            UpdateForm(this);
            _valueUpdatesGrid.Initialise(_wbs);
            rngValidate.InitExcelRangePicker(_wbs);
            PopulateGrid();
        }

        private void PopulateGrid()
        {
            foreach (var viewportWithTrigger in _wb.Worksheets.SelectMany(ws => ws.ViewportsWithTrigger, (ws, vpt) => vpt))
            {
                _valueUpdatesGrid.Rows.Add(new object[] { viewportWithTrigger.Viewport.Guid, RangeToString(viewportWithTrigger.TriggerRange), RangeToString(viewportWithTrigger.Viewport.Range), RangeToString(viewportWithTrigger.Title) });
            }
        }

        /// <summary>
        /// Returns null for a missing or invalid range, so the cell shows empty instead of a bad
        /// address.
        /// </summary>
        private string RangeToString(TalmeVio.Model.Range rng)
        {
            if (rng != null && rng.IsValid)
                return rng.AddressForFormula;
            return null;
        }

        /// <summary>
        /// A title may be linked to a range or be plain text; a null variable gives null.
        /// </summary>
        private string RangeToString(IVariable<string> v)
        {
            if (v is RangeVariable)
                return RangeToString(((RangeVariable)v).Range);
            return v?.Value;
        }

        /// <summary>
        /// The text is evaluated against the active worksheet and passed through the hidden,
        /// disabled picker, whose SelectionRange becomes the result. ok_Click treats a null result
        /// as an unusable cell.
        /// </summary>
        private TalmeVio.Model.Range StringToRange(string str)
        {
            var rng = _wb.ActiveWorksheet.EvaluateRange(str);
            rngValidate.SetSelection(rng, str);
            return rngValidate.SelectionRange;
        }

        private void _valueUpdatesGrid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {            
            // RowIndex is -1 for the column header, so header clicks are ignored.
            if (e.ColumnIndex == _deleteButtonColumn.Index && e.RowIndex >= 0)
            {
                //The last row has no data, can't be deleted anyway!
                DeleteRow(e.RowIndex);
            }
        }

        private void DeleteRow(int index)
        {
            // The new-row placeholder at the bottom holds no entry, and removing it from Rows
            // would fail.
            if (index == _valueUpdatesGrid.NewRowIndex)
                return;

            _valueUpdatesGrid.Rows.Remove(_valueUpdatesGrid.Rows[index]);
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // The existing entries are indexed before the lists are cleared so that rows keeping
            // their guid reuse the same object. Two entries sharing a guid would make ToDictionary
            // throw.
            var dict = _wb.Worksheets.SelectMany(ws => ws.ViewportsWithTrigger, (ws, vpt) => vpt).ToDictionary(vpt => vpt.Viewport.Guid);

            foreach (TalmeVio.Model.Worksheet ws in _wb.Worksheets)
            {
                ws.ViewportsWithTrigger.Clear();
            }

            foreach (DataGridViewRow row in _valueUpdatesGrid.Rows)
            {
                var g = row.Cells[guidColumn.Index].Value;
                // Rows typed in by the user have no guid, so they get a fresh one that never
                // matches the dictionary and always create a new entry.
                var guid = g is Guid? (Guid)g : Guid.NewGuid();

                // Get the ranges
                var trigger = StringToRange(row.Cells[_triggerColumn.Index].Value as string);
                var viewport = StringToRange(row.Cells[_viewportColumn.Index].Value as string);
                var t = StringToRange(row.Cells[_titleColumn.Index].Value as string);
                // A title that resolves as a range, such as "Sheet1!A1", is stored as a
                // range-linked variable. Text that doesn't resolve, such as "Sales", is kept as a
                // literal string.
                var title = t != null ? (IVariable<string>)new StringRangeVariable(t) : new StringVariable(row.Cells[_titleColumn.Index].Value as string);

                // If both ranges correct, then we are OK to create the link
                if (trigger != null && viewport != null)
                {
                    // We have found one, so reuse it
                    if (!dict.TryGetValue(guid, out TalmeVio.Model.ViewportWithTrigger vpt))
                    {
                        // Create it
                        vpt = new Excel.Model.ViewportWithTrigger();
                    }
                    vpt.TriggerRange = trigger;
                    vpt.Viewport.Range = viewport;
                    vpt.Title = title;
                    // The entry is added to the trigger's worksheet, so it can move to a different
                    // sheet than before. Rows failing the check are lost, because all lists were
                    // cleared above.
                    trigger.Worksheet.ViewportsWithTrigger.Add(vpt);
                }
            }            
        }

        protected override string HelpUrl
        {
            get { return @"https://help.vendor.example/create-popup-viewports-617e4b0e-e19a-45bd-b26e-51230053dc3d"; }
        }
    }
}
