using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.View
{
    public abstract class GridSerialiserDataOnly : GridSerialiser
    {
        public GridSerialiserDataOnly(DataEngine de, Workbook book, Worksheet sheet, Grid grd)
            : base(de, book, sheet, grd, Grid.RefreshMode.ReplaceAll)
        {
        }

        /// <summary>
        /// The grid must be moved and its filters hidden before the base serialises, so the output
        /// reflects the compact layout.
        /// </summary>
        public override void Serialise()
        {
            MoveGridToCorner();
            base.Serialise();
        }

        /// <summary>
        /// Move grid to corner to that following grid isn't jammed right up against it
        /// Turn off the filters for the same reason
        /// </summary>
        protected void MoveGridToCorner()
        {
            grid.Position = new System.Drawing.Point(0, 0);
            grid.GapBetweenFiltersAndData = 0;
            grid.AllowNoFiltersCell = false;
            grid.FiltersHidden = true;
        }

        

        /// <summary>
        /// Clearing cell properties leaves only the data in the output.
        /// </summary>
        protected override void PrepareCellProperties()
        {
            grid.Report.CellProperties.Clear();
        }
    }
}
