using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Web side names for a grid's drop areas.
    /// </summary>
    public static class WebGrid
    {
        /// <summary>
        /// Areas a dimension can be moved to from the grid's menu. The value is sent back as the
        /// target axis of the "MoveDim" command, so each equals its <see cref="Axes"/> value.
        /// </summary>
        public enum DropTopAreaIndex
        {
            Headers = Axes.Filters,
            Columns = Axes.Columns,
            Rows = Axes.Rows,
            NoType = Axes.Unused,
        }
    }
}
