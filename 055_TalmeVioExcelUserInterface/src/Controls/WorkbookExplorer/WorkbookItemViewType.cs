using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls.WorkbookExplorer
{
    /// <summary>
    /// How to show this sheet node
    /// </summary>
    public enum WorkbookItemViewType
    {
        /// <summary>
        /// Only one view type is defined, so every node shows as separate sheets.
        /// </summary>
        SheetView,      // Show as separate sheets

    }
}
