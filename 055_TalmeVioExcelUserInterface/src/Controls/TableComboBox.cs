using System.Collections.Generic;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A combobox the enumerates the tables in a workbook.
    /// </summary>
    public class TableComboBox : WorkbookObjectComboBox<TalmeVio.Model.Table>
    {
        protected override IEnumerable<TalmeVio.Model.Table> GetWorksheetObjects(TalmeVio.Excel.Model.Worksheet sheet)
        {
            // Each sheet must be a TalmeVio.Model.Worksheet; only then does this cast give a sheet
            // with Tables.
            return (sheet as Worksheet).Tables;
        }

        public TalmeVio.Model.Table SelectedTable
        {
            get { return base.SelectedObject; }
            set { base.SelectedObject = value; }
        }
    }
}
