using System.Linq;
using TalmeVio.Data;
using System;
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.ViewModels.LinkedGrids
{
    public class AddLinkedGridViewModel : ViewModelBase
    {
        public override string HelpUrl => "https://help.docs.example/link-grids";

        public AddLinkedGridViewModel(ApplicationContext ctx, Grid grid)
            : base(ctx)
        {
            Grid = grid;
        }

        public override void AcceptEdit()
        {
            base.AcceptEdit();

            // Duplcate grid
            var gridController = new GridController(DataEngine, Workbook);
            var ws = Workbook.ActiveWorksheet;
            var loc = Grid.Location;
            var area = Grid.GetDataArea();

            if (InsertRight)
            {
                // Skips the data width, plus the row-member columns when they are hidden from the
                // original grid and shown in the copy.
                loc = Grid.Location.Offset(0, area.Width + (HideNewGridAxis ? Grid.MembersOnRows.Count : 0));

                // There will only be any filters to hide if the original grid doesn't have everything hidden already,
                // in which case leave a blank line above.
                if(HideHeaders && !Grid.FiltersHidden)
                    loc = loc.Offset(Math.Max(1, Grid.Report.Axes[Axes.Filters].Dimensions.Count) + 1, 0);
            }
            else
            {
                // Below: placed on the original's data-area bottom row, in the same column.
                loc = ws.Cells[area.Bottom, Grid.Location.Column];
            }

            var newGrid = gridController.CopyGrid(Grid, loc, "");
            NewGrid = newGrid;

            if(HideHeaders)
            {
                NewGrid.FiltersHidden = true;
                NewGrid.GapBetweenFiltersAndData = 1;
            }

            // Whichever grid keeps the visible axis drives the member link, and the other follows
            // it.
            var gridToHide = HideNewGridAxis ? Grid : newGrid;
            var gridToShow = HideNewGridAxis ? newGrid : Grid;

            if(InsertRight)
            {
                // Display row members in the new grid, and hide in the original grid
                newGrid.HideRowMembers = HideNewGridAxis;
                Grid.HideRowMembers = !HideNewGridAxis;
                gridToShow.HideRowLabels = true;

                // Ensure any data grids below this one to move as well
                Grid.ShiftColumns = ShiftCells.Down;
            }
            else
            {
                newGrid.UseTitle = false;

                gridToShow.HideColumnLabels = true;

                // Display column members in the new grid
                newGrid.HideColumnMembers = HideNewGridAxis;
            }

            // The rows are linked when inserting right and the columns when inserting below, one
            // link per dimension.
            foreach(var dim in gridToShow.Report.Axes[InsertRight ? Axes.Rows : Axes.Columns].Dimensions)
            {
                // This was not copied from the original, need to make all fly-out in the new axis
                dim.ClearDrills();

                // Shouldn't be any member selection errors on these grids - all could have been recalculated earlier anyway
                Workbook.ReportLinks.AddMemberResultsLink(gridToHide, gridToShow, dim.UniqueName);
            }
        }

        private bool _insertRight = true;
        public bool InsertRight
        {
            get { return _insertRight; }
            set
            {
                if (_insertRight != value)
                {
                    _insertRight = value;
                    OnPropertyChanged("InsertRight");
                    OnPropertyChanged("HideHeaders");
                }
            }
        }

        private bool _hideHeaders = true;
        public bool HideHeaders
        {
            // Headers are always hidden when inserting below; the stored flag only applies to
            // insert right.
            get { return _hideHeaders || !InsertRight; }
            set
            {
                if (HideHeaders != value)
                {
                    _hideHeaders = value;
                    OnPropertyChanged("HideHeaders");
                }
            }
        }

        private bool _hideNewGridAxis = true;
        public bool HideNewGridAxis
        {
            get { return _hideNewGridAxis; }

            set
            {
                if (HideNewGridAxis != value)
                {
                    _hideNewGridAxis = value;
                    OnPropertyChanged("HideNewGridAxis");
                }
            }
        }

        public Grid Grid { get; private set; }

        public Grid NewGrid { get; private set; }
    }
}
