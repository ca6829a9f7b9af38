namespace TalmeVio.Web.Mvc.Controller
{
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Repository;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.View;
using TalmeVio.View.Charting;
using TalmeVio.View.Treemaps;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.SpreadsheetFunctions;
using Action = TalmeVio.Controller.Action;
using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
using Treemap = TalmeVio.Web.Mvc.Model.Treemap;
using Range = TalmeVio.Model.Range;

/// <summary>
/// Controller for a web-based workbook
/// </summary>
public partial class WebBookController : UndoableController, IWebBookController
{
    #region Small multiple commands

    #region Click event handlers

    /// <summary>
    /// The page or section area of a chart was clicked
    /// </summary>
    /// <param name="chart">The chart clicked</param>
    /// <param name="toggle">Whether to toggle the highlight</param>
    /// <param name="page">The page of the area clicked</param>
    /// <param name="section">The section of the area clicked</param> 
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleAreaClick(SmallMultipleChart chart, bool toggle, int page, int section)
    {
        string undoDescription = "Clicked Chart area " + page + ", " + section;
        Action action = CreateAction(undoDescription);
        var ctrl = GetController(chart);
        // A page or section of -1 means no particular area, so the name stays null. A toggle click
        // then falls through to the replace branch, because toggling needs a concrete area name.
        string chartareaname = ((page == -1) || (section == -1)) ? null : TalmeVio.Model.SmallMultipleChart.GetChartAreaName(page, section);
        if (toggle && (chartareaname != null))
        {
            ctrl.HighlightAreasToggle(chartareaname);
        }
        else
        {
            // Passes null, not an empty array, when no area name was built.
            ctrl.HighlightAreas(chartareaname == null ? null : new[] { chartareaname });
        }

        List<GridMemberCell> involvedMemberCells = new List<GridMemberCell>();

        // pg and sn are declared outside the loop and initialised because they are passed by ref.
        // p and s are set back to -1 on every pass, so each highlighted area is looked up by page
        // and section only, with no column or row.
        int p, s, pg = 0, sn = 0;
        // Reads the chart's whole highlighted set after the change, not just the clicked area. A
        // toggle click therefore outputs every area still highlighted.
        foreach (string area in chart.HighlightedAreas)
        {
            p = s = -1;
            TalmeVio.Model.SmallMultipleChart.ParseChartAreaName(area, out pg, out sn);
            involvedMemberCells.AddRange(ctrl.GetChartAreaInfo(p, s, pg, sn));
        }

        SmallMultipleAfterHighlight(chart);
        SmallMultipleOutputCells(chart, involvedMemberCells, action);
    }

    /// <summary>
    /// A single data point was clicked
    /// </summary>
    /// <param name="chart">The chart clicked</param>
    /// <param name="toggle">Whether to toggle the highlight</param>
    /// <param name="column">The column of the data point</param>
    /// <param name="row">The row of the data point</param>
    /// <param name="page">The page of the data point</param>
    /// <param name="section">The section of the data point</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultiplePointClick(SmallMultipleChart chart, bool toggle, int column, int row, int page, int section)
    {
        string undoDescription = "Clicked Chart point " + column + ", " + row + ", " + page + ", " + section;
        Action action = CreateAction(undoDescription);
        var ctrl = GetController(chart);
        string seriesName = TalmeVio.Model.SmallMultipleChart.GetSeriesName(page, section, row);
        // clearExisting is the inverse of toggle: a plain click replaces the current highlight and
        // a toggle click keeps the others. removeIfDuplicate is always true here, so clicking an
        // already highlighted point can take it out of the set.
        ctrl.HighlightDataPoint(seriesName, column, !toggle, true);

        // Records the clicked row for linking. SmallMultipleOutputCells overwrites this with the
        // link cell when the chart has an output range and a LinkToCell.
        Book.LastActionInfo.SmallMultipleClickInfo = new ActionInfo.SmallMultipleLinkInfo(row);

        SmallMultipleHighlightAndOutputPoints(chart, ctrl, action);
    }

    /// <summary>
    /// Highlight the points with the provided indexes, assert highlight actions and output cells
    /// </summary>
    /// <param name="chart">The clicked chart</param>
    /// <param name="ctrl">The chart controller</param>
    /// <param name="action">The action object</param>
    private void SmallMultipleHighlightAndOutputPoints(SmallMultipleChart chart, SmallMultipleChartController ctrl, Action action)
    {
        List<GridMemberCell> involvedMemberCells = new List<GridMemberCell>();

        // row, page and section are initialised because they are passed by ref. The parse fills
        // them from each point's series name, while column comes from the point's index.
        int column, row = 0, page = 0, section = 0;
        // Walks every highlighted point, not only the newly clicked or dragged ones, so the output
        // cells receive the members of the whole highlighted set.
        foreach (DataPointInfo dataPointInfo in chart.HighlightedDataPoints)
        {
            column = dataPointInfo.Index;
            TalmeVio.Model.SmallMultipleChart.ParseSeriesName(dataPointInfo.Series, out page, out section, out row);
            involvedMemberCells.AddRange(ctrl.GetChartAreaInfo(column, row, page, section));
        }

        SmallMultipleAfterHighlight(chart);
        SmallMultipleOutputCells(chart, involvedMemberCells, action);
    }

    /// <summary>
    /// A legend entry was clicked
    /// </summary>
    /// <param name="chart">The chart</param>
    /// <param name="indexes">The 1-based indexes of the serie/group toggled</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleLegendClick(SmallMultipleChart chart, IList<int> indexes)
    {
        string undoDescription = "Clicked Chart series " + string.Join(",", indexes.Select(i => i.ToString()));
        Action action = CreateAction(undoDescription);

        var ctrl = GetController(chart);

        // When several legend entries are toggled at once, only the first index is recorded. An
        // empty list leaves the previous link info in place.
        if (indexes.Count > 0)
        {
            Book.LastActionInfo.SmallMultipleClickInfo = new ActionInfo.SmallMultipleLinkInfo(indexes[0]);
        }

        List<GridMemberCell> involvedMemberCells = new List<GridMemberCell>();

        // With colour-by-category the legend entries stand for categories. The indexes are then
        // highlighted as categories and passed in the first (column) position of the lookup.
        // Otherwise they are series and go in the second (row) position.
        if (chart.Template.ChartArea.AxisY.SeriesTemplate.UseColourByCategory)
        {
            ctrl.HighlightCategories(indexes);
            foreach (int ind in chart.HighlightedCategories)
            {
                int serie = -1, p = -1, section = -1;
                involvedMemberCells.AddRange(ctrl.GetChartAreaInfo(ind, serie, p, section));
            }
        }
        else
        {
            ctrl.HighlightSeries(indexes);
            foreach (int ind in chart.HighlightedSeries)
            {
                int category = -1, p = -1, section = -1;
                involvedMemberCells.AddRange(ctrl.GetChartAreaInfo(category, ind, p, section));
            }
        }

        SmallMultipleAfterHighlight(chart);
        SmallMultipleOutputCells(chart, involvedMemberCells, action);
    }

    /// <summary>
    /// The background of a chart was clicked
    /// </summary>
    /// <param name="chart">The chart</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleBackgroundClick(SmallMultipleChart chart)
    {
        string undoDescription = "Clicked Chart background";
        Action action = CreateAction(undoDescription);
        // ClearHighlights also runs the highlight follow-up, so member selection links see the
        // cleared state before the output step.
        ClearHighlights(chart);
        List<GridMemberCell> cells = new List<GridMemberCell>();

        // An empty list still goes through the output step, so each output cell is rewritten from
        // no members.
        SmallMultipleOutputCells(chart, cells, action);
    }

    /// <summary>
    /// Set the output cells after a click
    /// </summary>
    /// <param name="chart">The chart</param>
    /// <param name="cells">Members of the clicked item</param>
    /// <param name="action">The action</param>
    private void SmallMultipleOutputCells(SmallMultipleChart chart, List<GridMemberCell> cells, Action action)
    {
        // Without an output range the action is never executed or added, so nothing from this
        // click enters the undo history. The highlight changes made by the callers were applied
        // directly on the controller, not as commands on this action.
        if (chart.HasOutputRange)
        {
            // All four axes write through SetCellValue with the same action, so the output cells
            // undo together as one step.
            SetSmallMultipleOutput(chart, chart.ColumnOutputCell, action, cells, Axes.Columns);
            SetSmallMultipleOutput(chart, chart.RowOutputCell, action, cells, Axes.Rows);
            SetSmallMultipleOutput(chart, chart.PageOutputCell, action, cells, Axes.Pages);
            SetSmallMultipleOutput(chart, chart.SectionOutputCell, action, cells, Axes.Sections);

            if (chart.LinkToCell != null)
            {
                // Replaces any row index recorded by the point and legend handlers with the link
                // cell.
                Book.LastActionInfo.SmallMultipleClickInfo = new ActionInfo.SmallMultipleLinkInfo(chart.LinkToCell);

                // Sheet activation is put on the same action before it is executed.
                ActivateSheet(chart.LinkToCell.Worksheet.Name, action);
            }

            ExecuteAndAddAction(action);
        }
        // Runs whether or not the chart has an output range.
        ActivateRange(chart.ActivateRangeOnSelection);
    }

    private void SetSmallMultipleOutput(SmallMultipleChart chart, Range rng, Action a, List<GridMemberCell> cells, Axes axis)
    {
        var ctrl = GetController(chart);
        ctrl.OutputCells(rng, axis, cells, (r, s) => SetCellValue(r, s, a));
    }

    /// <summary>
    /// Drills into items for a title (i.e. axis or section header; insert hierarchy if possible, otherwise a new level below)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="axis">The axis of the title clicked</param>
    /// <param name="index">The index of the title clicked on</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleTitleDrillInto(SmallMultipleChart chart, Axes axis, int index)
    {
        var ctrl = GetController(chart);
        var cells = ctrl.GetChartAreaInfo(axis, index);
        SmallMultipleDrillInto(ctrl, chart, cells);
    }

    /// <summary>
    /// Drills into items for a legend (i.e. insert hierarchy if possible, otherwise a new level below)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="index">The index of the legend clicked on</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleSeriesDrillInto(SmallMultipleChart chart, int index)
    {
        var ctrl = GetController(chart);
        // The legend index goes in the row (series) position, matching the non-colour-by-category
        // branch of SmallMultipleLegendClick.
        var cells = ctrl.GetChartAreaInfo(-1, index, -1, -1);
        SmallMultipleDrillInto(ctrl, chart, cells);
    }

    /// <summary>
    /// Drills into items a page or section area (i.e. insert hierarchy if possible, otherwise a new level below)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="page">The page index of the area clicked on</param>
    /// <param name="section">The section index of the area clicked on</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleAreaDrillInto(SmallMultipleChart chart, int page, int section)
    {
        var ctrl = GetController(chart);
        var cells = ctrl.GetChartAreaInfo(page, section);
        SmallMultipleDrillInto(ctrl, chart, cells);
    }

    /// <summary>
    /// Drills a point (if the client says it can)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="column">The column of the point</param>
    /// <param name="row">The row of the point</param>
    /// <param name="page">The page of the point</param>
    /// <param name="section">The section of the point</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultiplePointDrillInto(SmallMultipleChart chart, int column, int row, int page, int section)
    {
        var ctrl = GetController(chart);
        // When the point cannot drill down, this falls back to drilling into its page and section
        // area, and column and row are discarded.
        if (ctrl.ShouldDrillDown(column, row, page, section))
        {
            var cells = ctrl.GetChartAreaInfo(column, row, page, section);
            SmallMultipleDrillDown(ctrl, cells);
        }
        else
        {
            SmallMultipleAreaDrillInto(chart, page, section);
        }
    }

    /// <summary>
    /// Drills into items a Category area (i.e. insert hierarchy if possible, otherwise a new level below)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="index">The index of the position on the category axis</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleCategoryDrillInto(SmallMultipleChart chart, int index)
    {
        var ctrl = GetController(chart);
        var cells = ctrl.GetChartAreaInfo(index, -1, -1, -1);

        // Drilling down is preferred. If neither check passes, nothing happens and no undo entry
        // is created.
        if (ctrl.ShouldDrillDown(cells))
        {
            SmallMultipleDrillDown(ctrl, cells);
        }
        else
        {
            if (ctrl.ShouldDrillInto(cells))
            {
                SmallMultipleDrillInto(ctrl, chart, cells);
            }
        }
    }

    /// <summary>
    /// Drills into the specified cells in a chart
    /// </summary>
    /// <param name="ctrl">The chart controller</param>
    /// <param name="chart">The chart clicked</param>
    /// <param name="cells">The member cells to drill into</param>
    public void SmallMultipleDrillInto(SmallMultipleChartController ctrl, SmallMultipleChart chart, List<GridMemberCell> cells)
    {
        // Drill, keep, clear and select commands share one shape: notify before, change, notify
        // after. The undo delegate calls the controller's own Undo rather than reversing these
        // cells, so it reverses the controller's most recent change. The book's undo order and the
        // controller's history must stay in step.
        Action action = CreateAction("Drill into SmallMultipleChart");

        Command cmd = new Command(
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.DrillIntoMembers(cells, false);
                OnAfterSmallMultipleChartChanged(chart);
            },
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.Undo();
                OnAfterSmallMultipleChartChanged(chart);
            });
        action.Commands.Add(cmd);

        ExecuteAndAddAction(action);
    }

    /// <summary>
    /// Drill down members in a chart
    /// </summary>
    /// <param name="ctrl">The chart controller</param>
    /// <param name="cells">The cells to drill down in the chart controller</param>
    public void SmallMultipleDrillDown(SmallMultipleChartController ctrl, List<GridMemberCell> cells)
    {
        Action action = CreateAction("Drill down SmallMultipleChart");

        // The chart is taken from the controller because callers pass only the controller and the
        // cells.
        var chart = (SmallMultipleChart)ctrl.Chart;

        Command cmd = new Command(
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.DrillDownMembers(cells);
                OnAfterSmallMultipleChartChanged(chart);
            },
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.Undo();
                OnAfterSmallMultipleChartChanged(chart);
            });
        action.Commands.Add(cmd);

        ExecuteAndAddAction(action);
    }

    /// <summary>
    /// Clears drills - but not axis expansions - on the provided chart
    /// </summary>
    /// <param name="chart">The chart to clear drills from</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleClearDrills(SmallMultipleChart chart)
    {
        var ctrl = GetController(chart);
        Action action = CreateAction("Clear Drills from SmallMultipleChart");

        Command cmd = new Command(
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.ClearDrills();
                OnAfterSmallMultipleChartChanged(chart);
            },
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.Undo();
                OnAfterSmallMultipleChartChanged(chart);
            });
        action.Commands.Add(cmd);

        ExecuteAndAddAction(action);
    }

    /// <summary>
    /// Keep only items for a title (i.e. filter)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="axis">The axis of the title clicked</param>
    /// <param name="index">The index of the title clicked on</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleTitleKeepOnly(SmallMultipleChart chart, Axes axis, int index)
    {
        var ctrl = GetController(chart);
        var cells = ctrl.GetChartAreaInfo(axis, index);
        SmallMultipleKeepOnly(ctrl, chart, cells);
    }

    /// <summary>
    /// Keep only items for a legend (i.e. filter)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="index">The index of the chart legend clicked</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleSeriesKeepOnly(SmallMultipleChart chart, int index)
    {
        var ctrl = GetController(chart);
        var cells = ctrl.GetChartAreaInfo(-1, index, -1, -1);
        SmallMultipleKeepOnly(ctrl, chart, cells);
    }

    /// <summary>
    /// Keep only items for a category (i.e. filter)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="index">The index of the Category</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleCategoryKeepOnly(SmallMultipleChart chart, int index)
    {
        var ctrl = GetController(chart);
        var cells = ctrl.GetChartAreaInfo(index, -1, -1, -1);
        SmallMultipleKeepOnly(ctrl, chart, cells);
    }

    /// <summary>
    /// Keep items for a page or section area (i.e. filter)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="page">The index of the page clicked within the chart</param>
    /// <param name="section">The index of the section clicked within the chart</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleAreaKeepOnly(SmallMultipleChart chart, int page, int section)
    {
        var ctrl = GetController(chart);
        var cells = ctrl.GetChartAreaInfo(page, section);
        SmallMultipleKeepOnly(ctrl, chart, cells);
    }

    /// <summary>
    /// Keeps only the specified cells in a chart
    /// </summary>
    /// <param name="ctrl">The chart controller</param>
    /// <param name="chart">The chart clicked</param>
    /// <param name="cells">The member cells to keep</param>
    public void SmallMultipleKeepOnly(SmallMultipleChartController ctrl, SmallMultipleChart chart, List<GridMemberCell> cells)
    {
        Action action = CreateAction("Keep only SmallMultipleChart");
        Command cmd = new Command(
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.KeepOnlyMembers(cells);
                OnAfterSmallMultipleChartChanged(chart);
            },
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.Undo();
                OnAfterSmallMultipleChartChanged(chart);
            });
        action.Commands.Add(cmd);

        ExecuteAndAddAction(action);
    }

    /// <summary>
    /// Keep all items for a title apart from the selected (i.e. filter)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="axis">The axis of the title clicked</param>
    /// <param name="index">The index of the title clicked on</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleTitleKeepAllExcept(SmallMultipleChart chart, Axes axis, int index)
    {
        var ctrl = GetController(chart);
        var cells = ctrl.GetChartAreaInfo(axis, index);
        SmallMultipleKeepAllExcept(ctrl, chart, cells);
    }

    /// <summary>
    /// Keep all items for a legend apart from the selected (i.e. filter)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="index">The index of the chart legend clicked</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleSeriesKeepAllExcept(SmallMultipleChart chart, int index)
    {
        var ctrl = GetController(chart);
        var cells = ctrl.GetChartAreaInfo(-1, index, -1, -1);
        SmallMultipleKeepAllExcept(ctrl, chart, cells);
    }

    /// <summary>
    /// Keep all items for a Category apart from the selected (i.e. filter)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="index">The index of the Category</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleCategoryKeepAllExcept(SmallMultipleChart chart, int index)
    {
        var ctrl = GetController(chart);
        var cells = ctrl.GetChartAreaInfo(index, -1, -1, -1);
        SmallMultipleKeepAllExcept(ctrl, chart, cells);
    }

    /// <summary>
    /// Keep all items for a page or section area apart from the selected (i.e. filter)
    /// </summary>
    /// <param name="chart">The chart clicked on</param>
    /// <param name="page">The index of the page clicked within the chart</param>
    /// <param name="section">The index of the section clicked within the chart</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleAreaKeepAllExcept(SmallMultipleChart chart, int page, int section)
    {
        var ctrl = GetController(chart);
        var cells = ctrl.GetChartAreaInfo(page, section);
        SmallMultipleKeepAllExcept(ctrl, chart, cells);
    }

    /// <summary>
    /// Keeps all of the workbook apart from the given member cells
    /// </summary>
    /// <param name="ctrl">The chart controller</param>
    /// <param name="chart">The chart</param>
    /// <param name="cells">The cells to remove from the chart</param>
    public void SmallMultipleKeepAllExcept(SmallMultipleChartController ctrl, SmallMultipleChart chart, List<GridMemberCell> cells)
    {
        Action action = CreateAction("Keep all except SmallMultipleChart");
        Command cmd = new Command(
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.KeepAllExcept(cells);
                OnAfterSmallMultipleChartChanged(chart);
            },
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.Undo();
                OnAfterSmallMultipleChartChanged(chart);
            });
        action.Commands.Add(cmd);

        ExecuteAndAddAction(action);
    }

    /// <summary>
    /// Selects items for a chart. (e.g. Dice by default chart member selections)
    /// </summary>
    /// <param name="chart">The chart to dice</param>
    /// <param name="selections">The selections for the dice</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleChartSelectMembers(SmallMultipleChart chart, Dimension selections)
    {
        Action action = CreateAction("SmallMultipleChart Select Members");
        var ctrl = this.GetController(chart);

        Command cmd = new Command(
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.SelectMembers(selections);
                OnAfterSmallMultipleChartChanged(chart);
            },
            delegate
            {
                OnBeforeSmallMultipleChartChanged(chart);
                ctrl.Undo();
                OnAfterSmallMultipleChartChanged(chart);
            });
        action.Commands.Add(cmd);

        ExecuteAndAddAction(action);
    }
    #endregion

    #region Drag select event handlers

    /// <summary>
    /// Gets the points within the given 'client' bounds
    /// </summary>
    /// <param name="chart">The chart the points are located in</param>
    /// <param name="page">The page the points are located in</param>
    /// <param name="section">The section the points are located in</param>
    /// <param name="xmin">The left hand bound by which to get the points</param>
    /// <param name="xmax">The right hand bound by which to get the points</param>
    /// <param name="ymin">The top bound by which to get the points</param>
    /// <param name="ymax">The bottom bound by which to get the points</param>
    /// <returns>A list of 'data point info' that fit the given bounds</returns>
    public IEnumerable<DataPointInfo> SmallMultipleGetPoints(SmallMultipleChart chart, int page, int section, double xmin, double xmax, double ymin, double ymax)
    {
        return GetController(chart).GetPoints(page, section, xmin, xmax, ymin, ymax);
    }

    /// <summary>
    /// Performs the drag selection for the given chart
    /// </summary>
    /// <param name="chart">The chart the selection was made in</param>
    /// <param name="ctrlKey">Whether or not the Ctrl key was pressed when the selection was made, which allows for more than one selection</param>
    /// <param name="points">The list of 'data point info' on which to select</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void SmallMultipleDragSelect(SmallMultipleChart chart, bool ctrlKey, IEnumerable<DataPointInfo> points)
    {
        string undoDescription = "Dragged Chart area " + chart.Title;

        var ctrl = GetController(chart);

        // Without Ctrl a drag replaces the previous highlights; with Ctrl it adds to them.
        bool clearExisting = !ctrlKey;
        ctrl.HighlightDataPoint(points, clearExisting, out bool anyselected);
        // An action is created only when at least one point was selected. An empty drag leaves no
        // undo entry and writes no output cells.
        if (anyselected)
        {
            // At least one point is selected
            Action action = CreateAction(undoDescription);
            SmallMultipleHighlightAndOutputPoints(chart, ctrl, action);
        }
    }

    /// <summary>
    /// Clear highlighted points
    /// </summary>
    /// <param name="chart">Clear point highlights on this chart</param>
    public void ClearHighlights(TalmeVio.Model.SmallMultipleChart chart)
    {
        // The cast turns the model chart into the web chart type. A model chart of any other
        // runtime type throws InvalidCastException here, and the same holds in the highlight
        // methods below.
        SmallMultipleChart c = (SmallMultipleChart)chart;
        var ctrl = GetController(c);
        ctrl.ClearHighlightDataPoints();
        SmallMultipleAfterHighlight(chart);
    }

    /// <summary>
    /// Highlights series
    /// </summary>
    /// <param name="chart">The chart</param>
    /// <param name="indexes">Indexes of series to highlight, 1-based</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void HighlightSeries(TalmeVio.Model.SmallMultipleChart chart, int[] indexes)
    {
        SmallMultipleChart c = (SmallMultipleChart)chart;
        var ctrl = GetController(c);
        ctrl.HighlightSeries(indexes);
        SmallMultipleAfterHighlight(chart);
    }

    /// <summary>
    /// Highlights categories
    /// </summary>
    /// <param name="chart">The chart</param>
    /// <param name="indexes">Indexes of categories to highlight, 1-based</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void HighlightCategories(TalmeVio.Model.SmallMultipleChart chart, int[] indexes)
    {
        SmallMultipleChart c = (SmallMultipleChart)chart;
        var ctrl = GetController(c);
        ctrl.HighlightCategories(indexes);
        SmallMultipleAfterHighlight(chart);
    }

    /// <summary>
    /// Highlight a data point of a chart
    /// </summary>
    /// <param name="chart">The chart of the datapoint</param>
    /// <param name="seriesName">The name of the series of the highlighted data point</param>
    /// <param name="dpIndex">The index of the data point</param>
    /// <param name="clearExisting">Whether to clear any existing highlights</param>
    /// <param name="removeIfDuplicate">Whether to remove the highlight if it's a duplicate</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void HighlightDataPoint(TalmeVio.Model.SmallMultipleChart chart, string seriesName, int dpIndex, bool clearExisting, bool removeIfDuplicate)
    {
        SmallMultipleChart c = (SmallMultipleChart)chart;
        var ctrl = GetController(c);
        ctrl.HighlightDataPoint(seriesName, dpIndex, clearExisting, removeIfDuplicate);
        SmallMultipleAfterHighlight(chart);
    }

    /// <summary>
    /// Highlight an area of a chart
    /// </summary>
    /// <param name="chart">The chart to highlight</param>
    /// <param name="areaName">Name of area to highlight</param>
    /// <param name="toggle">Whether to toggle the highlight for this area or cancel any existing highlights first</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "chart" })]
    public void HighlightArea(TalmeVio.Model.SmallMultipleChart chart, string areaName, bool toggle)
    {
        SmallMultipleChart c = (SmallMultipleChart)chart;
        var ctrl = GetController(c);

        if (toggle)
        {
            ctrl.HighlightAreasToggle(areaName);
        }
        else
        {
            ctrl.HighlightAreas(new[] { areaName });
        }
        SmallMultipleAfterHighlight(chart);
    }

    private void SmallMultipleAfterHighlight(TalmeVio.Model.SmallMultipleChart chart)
    {
        // Every chart reaching this point must implement ILinkedReport, or the cast throws. Member
        // selection links are applied before the selection-changed notification goes out.
        Book.ApplyCustomMemberSelectionLinks((ILinkedReport)chart);
        ObjectSelectionChanged(chart);
    }

    #endregion

    #endregion

    #region Treemap commands
    /// <summary>
    /// Gets the controller for the given treemap, creating one if need be
    /// </summary>
    /// <param name="tm">Get the controller for this treemap</param>
    /// <returns>A treemap controller</returns>
    private TreemapController GetController(Treemap tm)
    {
        // Created lazily on first use. Controllers are cached per treemap so that their undo and
        // redo history lasts across calls.
        if (_treemapControllers == null)
        {
            _treemapControllers = new Dictionary<Treemap, TreemapController>();
        }

        if (!_treemapControllers.TryGetValue(tm, out TreemapController ctrl))
        {
            ctrl = new TreemapController(DataEngine, Book, tm);
            _treemapControllers.Add(tm, ctrl);
        }

        return ctrl;
    }

    /// <summary>
    /// Retrieves the 'undo state' of a treemap
    /// </summary>
    /// <param name="tm">The treemap object in the data model</param>
    /// <param name="CanUndo">Whether or not you can perform an 'undo'</param>
    /// <param name="CanRedo">Whether or not you can perform a 'redo'</param>
    public void TreemapUndoState(Treemap tm, out bool CanUndo, out bool CanRedo)
    {
        // Deliberately does not create a controller: a treemap that has never been operated on
        // reports neither undo nor redo.
        if ((_treemapControllers == null) || !_treemapControllers.TryGetValue(tm, out TreemapController ctrl))
        {
            CanUndo = CanRedo = false;
            return;
        }

        ctrl.GetActionDescriptions(out string[] undo, out string[] redo);
        // A null description array counts the same as an empty one.
        CanUndo = (undo != null) && (undo.Length != 0);
        CanRedo = (redo != null) && (redo.Length != 0);
    }

    /// <summary>
    /// Called before a treemap has been changed
    /// </summary>
    /// <param name="tm">The treemap we're changing</param>
    protected void OnBeforeTreemapChanged(Treemap tm)
    {
    }

    /// <summary>
    /// Called after a treemap has been changed
    /// </summary>
    /// <param name="tm">The treemap we're changing</param>
    protected void OnAfterTreemapChanged(Treemap tm)
    {
        Book.TreemapChanged(tm);
    }

    /// <summary>
    /// Undoes a treemap change
    /// </summary>
    /// <param name="tm">Undo the last change on this treemap</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "tm" })]
    public void TreemapUndo(Treemap tm)
    {
        var ctrl = GetController(tm);

        // The delegates are swapped: executing runs the controller's Undo and undoing runs its
        // Redo. Undoing this book action therefore reapplies the treemap change.
        Action action = CreateAction("Unod Treemap");

        Command cmd = new Command(
            delegate
            {
                OnBeforeTreemapChanged(tm);
                ctrl.Undo();
                OnAfterTreemapChanged(tm);
            },
            delegate
            {
                OnBeforeTreemapChanged(tm);
                ctrl.Redo();
                OnAfterTreemapChanged(tm);
            });
        action.Commands.Add(cmd);

        ExecuteAndAddAction(action);
    }

    /// <summary>
    /// Redoes a treemap change
    /// </summary>
    /// <param name="tm">Redo the last change on this treemap</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "tm" })]
    public void TreemapRedo(Treemap tm)
    {
        var ctrl = GetController(tm);

        Action action = CreateAction("Redo Treemap");

        // Mirror of TreemapUndo: undoing this book action calls the controller's Undo.
        Command cmd = new Command(
            delegate
            {
                OnBeforeTreemapChanged(tm);
                ctrl.Redo();
                OnAfterTreemapChanged(tm);
            },
            delegate
            {
                OnBeforeTreemapChanged(tm);
                ctrl.Undo();
                OnAfterTreemapChanged(tm);
            });
        action.Commands.Add(cmd);

        ExecuteAndAddAction(action);
    }

    /// <summary>
    /// Clears the selections in the given treemap
    /// </summary>
    /// <param name="tm">Clear the selections in this treemap</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "tm" })]
    public void TreemapClearSelections(Treemap tm)
    {
        ClearSelections(tm);
    }

    /// <summary>
    /// Builds the display values for the given workbook and treemap
    /// </summary>
    /// <param name="wb">The workbook to build the values from</param>
    /// <param name="tm">The treemap whose values should be built</param>
    /// <returns>The built values</returns>
    private static List<TreemapValue> GetTreemapValues(WebBook wb, Treemap tm)
    {
        List<TreemapValue> treeVals = tm.Rectangles;

        // OLD_REPORT treemaps, and treemaps with an empty drill path, use the stored rectangles as
        // they are.
        if ((tm.DataSourceType != DataSourceTypes.Range) && (tm.DrillPath.Count > 0))
        {
            // Drill through to show this treemap's drilled values
            var treeBuilder = new TreemapBuilder(wb, tm);
            treeVals = treeBuilder.FindDrilledValues(treeVals, 0);
        }

        return treeVals;
    }

    /// <summary>
    /// Iterates the given folder structure of treemap values and gets the denoted child value at each 'area' index
    /// </summary>
    /// <param name="vals">The treemap values</param>
    /// <param name="area">A list of indexes into the treemap values that denote an area</param>
    /// <returns>An enumerable of the treemap values at each area index</returns>
    private static IEnumerable<TreemapValue> GetValues(List<TreemapValue> vals, int[] area)
    {
        // A negative or out-of-range index, or a level with no children, is skipped rather than
        // thrown. After a skip, the next index is applied to the same level. For example, area {0,
        // 5, 1} against a first child list of three yields vals[0] and then vals[0].Children[1],
        // so the result can hold fewer values than area.
        var cur = vals;
        foreach (var i in area)
        {
            if ((cur != null) && (i > -1) && (i < cur.Count))
            {
                var val = cur[i];
                yield return val;
                cur = val.Children;
            }
        }
    }

    /// <summary>
    /// Drill into an area of the given treemap
    /// </summary>
    /// <param name="tm">The treemap to drill in</param>
    /// <param name="area">Areas to drill into</param>
    [Veracode.Attributes.TalmeVioLogging(Veracode.Attributes.LogLevel.Info, new[] { "tm" })]
    public void TreemapDrillInto(Treemap tm, int[] area)
    {
        var ctrl = GetController(tm);
        Action action = CreateAction("Drill into Treemap");

        var vals = GetTreemapValues(Book, tm);

        TreemapValue treeVal = null;

        // Walks down one level per index. For example, area {2, 0} picks the third top-level value
        // and then its first child.
        foreach (var i in area)
        {
            treeVal = vals[i];
            vals = treeVal.Children;
        }

        // An empty area leaves treeVal null. The action created above is then dropped without
        // being executed or added.
        if (treeVal == null)
        {
            return;
        }

        System.Action drill = null;
        if (tm.DataSourceType == DataSourceTypes.Range)
        {
            // OLD_REPORT treemaps drill by unique names. A top-level value has no parent and
            // passes an empty parent list.
            drill = () => ctrl.DrillArea(treeVal.Parent?.UniqueNames ?? Enumerable.Empty<string>(), treeVal.UniqueNames);
        }
        else
        {
            // Evaluated once, when the command is built, so a redo uses the children and parent
            // seen at click time.
            bool hasChildren = (treeVal.Children != null) && (treeVal.Children.Count > 0);
            // Only the first caption of the value and of its parent is used. A top-level value
            // passes a null parent.
            string parent = (treeVal.Parent == null) ? null : treeVal.Parent.Captions[0];

            drill = () => { ctrl.DrillArea(treeVal.Captions[0], treeVal.Depth, hasChildren, parent); };
        }

        if (drill != null)
        {
            Command cmd = new Command(
                delegate
                {
                    OnBeforeTreemapChanged(tm);
                    drill();
                    OnAfterTreemapChanged(tm);
                },
                delegate
                {
                    OnBeforeTreemapChanged(tm);
                    ctrl.Undo();
                    OnAfterTreemapChanged(tm);
                });
            action.Commands.Add(cmd);
        }

        ExecuteAndAddAction(action);
    }
    #endregion
}
}
