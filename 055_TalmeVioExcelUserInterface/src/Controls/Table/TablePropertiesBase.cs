using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Forms;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.Table
{
    /// <summary>
    /// The body of the table properties form: the table's refresh, general and formatting settings
    /// in a property grid. Edits are held until TryAcceptChanges writes them to the table.
    /// </summary>
    public class TablePropertiesBase : UserControl
    {
        private readonly PropertyGrid _grid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };
        private TableBulkProperties _properties;

        public TablePropertiesBase()
        {
            Controls.Add(_grid);
        }

        public void Init(WorkbookSet wbs, Workbook wb, TalmeVio.Model.Table tbl)
        {
            _properties = new TableBulkProperties(tbl);
            _grid.SelectedObject = _properties;
        }

        /// <summary>Writes the edited settings to the table; false when nothing was loaded.</summary>
        public bool TryAcceptChanges()
        {
            if (_properties == null)
                return false;
            _properties.ApplyProperties();
            return true;
        }
    }
}
