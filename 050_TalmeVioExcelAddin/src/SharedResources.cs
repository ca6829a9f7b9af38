namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// Messages the add-in shows when a grid's charts cannot be handled.
    /// </summary>
    internal static class SharedResources
    {
        internal const string UI_ERROR_CURRENT_CELL_NOT_ASSOCIATED_WITH_GRID = "The current cell is not part of a grid.";
        internal const string UI_ERROR_SOME_CHARTS_FAILED_ARE_YOU_SURE = "Some of the grid's charts were not created correctly.";
        internal const string UI_ERROR_CHART_NOT_CREATED_CORRECTLY = "Chart not created correctly";
    }
}
