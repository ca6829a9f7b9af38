using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Lists every report object of the workbook by sheet, type and name, so that stray or hidden objects can be
    /// found and deleted. Deleting raises DeleteObject with the object as sender; the row goes only if the handler
    /// does not cancel.
    /// </summary>
    public partial class WorkbookObjectAudit : BaseForm
    {
        public event CancelEventHandler DeleteObject;

        public WorkbookObjectAudit(WorkbookSet workbookSet, Workbook workbook)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            foreach (Worksheet sheet in workbook.Worksheets)
            {
                AddObjects(sheet, sheet.Grids);
                AddObjects(sheet, sheet.Tables);
                AddObjects(sheet, sheet.DimensionSlicers);
                AddObjects(sheet, sheet.SmallMultipleCharts);
                AddObjects(sheet, sheet.Treemaps);
                AddObjects(sheet, sheet.Maps);
                AddObjects(sheet, sheet.Pagers);
                AddObjects(sheet, sheet.Viewports);
                AddObjects(sheet, sheet.PagedViewports);
                AddObjects(sheet, sheet.QueryGenerators);
                AddObjects(sheet, sheet.FreestyleReports);
            }
        }

        private void AddObjects(Worksheet sheet, IEnumerable objects)
        {
            foreach (object obj in objects)
            {
                int row = gridObjects.Rows.Add(sheet.Name, obj.GetType().Name, obj.ToString());
                gridObjects.Rows[row].Tag = obj;
            }
        }

        private void butDelete_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in gridObjects.SelectedRows.Cast<DataGridViewRow>().ToList())
            {
                var args = new CancelEventArgs();
                DeleteObject?.Invoke(row.Tag, args);
                if (!args.Cancel)
                    gridObjects.Rows.Remove(row);
            }
        }
    }
}
