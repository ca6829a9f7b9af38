using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Controls.WorkbookExplorer;
using TalmeVio.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Shows the workbook's structure as tiles: the workbook, its sheets beside it, and each sheet's grids and
    /// slicers below the sheet. Hovering a grid or slicer tile shows its preview popup.
    /// </summary>
    public partial class WorkbookExplorer : BaseForm
    {
        public WorkbookExplorer(Workbook book)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            var root = new WorkbookItemCollection(new WorkbookItem(book), TableLayoutPanelGrowStyle.AddColumns, book);
            foreach (Worksheet sheet in book.Worksheets)
            {
                var sheetItems = root.AddItem(new WorkbookItem(sheet));
                foreach (Grid grid in sheet.Grids)
                    sheetItems.AddItem(new WorkbookItem(grid)).FinalLayout();
                foreach (DimensionSlicer slicer in sheet.DimensionSlicers)
                    sheetItems.AddItem(new WorkbookItem(slicer)).FinalLayout();
                sheetItems.FinalLayout();
            }
            root.FinalLayout();
            panelItems.Controls.Add(root);
        }
    }
}
