/*
 * Declares the controller contract that wraps a WebBook and carries the actions a web front end
 * invokes on it. These include grid pivoting, drilling, sorting and filtering, cell and formula
 * edits, form controls, charts, cube comments, write-back, maps, slicers, small multiples,
 * treemaps, tables, pagers, repeaters and aspects. Every member is declared without a body, and
 * implementers must also satisfy IBookController and IDisposable. Many actions address a sheet by
 * name and a cell by X and Y. Others take the model object itself, such as a Grid, Table, Map or
 * chart.
 */
using GemBox.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web;
using System.Web.UI.DataVisualization.Charting;
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.ExternalSource;
using static TalmeVio.Model.TM1.TI;
using TalmeVio.Model.Widgets;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.PowerBI;
using static TalmeVio.Model.Map;
using static TalmeVio.Web.Mvc.Model.WebChart;
using ReportDefinition = TalmeVio.Data.ReportDefinition;
using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
using Grid = TalmeVio.Model.Grid;
using Range = TalmeVio.Model.Range;
using Map = TalmeVio.Model.Map;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
using DimensionSlicerList = TalmeVio.Web.Mvc.Model.DimensionSlicerList;
using Treemap = TalmeVio.Web.Mvc.Model.Treemap;
using ParameterCollection = TalmeVio.Model.ParameterCollection;

namespace TalmeVio.Web.Mvc.Controller
{
    /// <summary>
    /// Inheriting IDisposable means any implementer supplies Dispose, so code that creates a
    /// controller should dispose it when finished.
    /// </summary>
    public interface IWebBookController : IBookController, IDisposable
    {
        /// <summary>
        /// Context has a setter, so the host context can be assigned after construction. It is the
        /// IContext in this document that exposes the request, session, user and data engine.
        /// </summary>
        IContext Context
        {
            get;
            set;
        }

        /// <summary>
        /// Get the web book this controller is wrapping
        /// </summary>
        WebBook Book
        {
            get;
            // Book is settable as well as readable, so the wrapped workbook can be replaced on an
            // existing controller.
            set;
        }

        /// <summary>
        /// DataEngine and FormulaController are get-only, so callers cannot replace them through
        /// this interface.
        /// </summary>
        TalmeVio.Data.DataEngine DataEngine
        {
            get;
        }

        FormulaController FormulaController
        {
            get;
        }

        /// <summary>
        /// Undo and Redo each have a parameterless form and a form taking a Steps count.
        /// </summary>
        void Undo();
        void Undo(int Steps);
        void Redo();
        void Redo(int Steps);
        /// <summary>
        /// StateID is a read-only integer of the same type that DoTo and the second
        /// GetActionDescriptions overload take, so a value read here can be passed back to them
        /// later.
        /// </summary>
        int StateID
        {
            get;
        }
        void DoTo(int StateID);
        /// <summary>
        /// Both overloads return their results through two out string arrays rather than a return
        /// value; the second adds a StateID argument.
        /// </summary>
        void GetActionDescriptions(out string[] Undos, out string[] Redos);
        void GetActionDescriptions(int StateID, out string[] Undos, out string[] Redos);
        /// <summary>
        /// BeginCompositeAction and EndCompositeAction share no handle, so matching each Begin with
        /// an End depends only on the caller's call order.
        /// </summary>
        void BeginCompositeAction(string Title);
        void EndCompositeAction();
        void ConnectionsReady();


        /// <summary>
        /// Subscribers attach to Message, while AddMessage accepts a UIMessage of the same type
        /// from callers.
        /// </summary>
        event EventHandler<UIMessage> Message;
        void AddMessage(UIMessage message);

        /// <summary>
        /// GridMoveDimensions names dimensions by string and gives only a target axis. The
        /// GridMoveDimension overloads take either a Dimension object or a source axis and index
        /// plus a target axis and index; GridSwapDimension uses the index form.
        /// </summary>
        void GridMoveDimensions(Grid grd, ReportDefinition.Axes AxisTo, string[] Dimensions);
        void GridMoveDimension(Grid grd, ReportDefinition.Dimension dim, ReportDefinition.Axes AxisTo);
        void GridMoveDimension(Grid grd, ReportDefinition.Axes AxisFrom, ReportDefinition.Axes AxisTo, int FromIndex, int ToIndex);
        void GridSwapDimension(Grid grd, ReportDefinition.Axes AxisFrom, ReportDefinition.Axes AxisTo, int FromIndex, int ToIndex);
        /// <summary>
        /// The first overload works from a list of GridMemberCell on one grid. The second takes a
        /// target grid, a target dimension and a DrilledMemberCollection.
        /// </summary>
        void GridDrillMembers(Grid grd, List<GridMemberCell> cells);
        void GridDrillMembers(Grid ToGrid, ReportDefinition.Dimension DimTo, DrilledMemberCollection drilledMembers);
        void GridExcludeMembers(Grid grd, TalmeVio.Model.Range cells);
        void GridDrillAcross(Grid grd, string hier, string level, string[] members);
        /// <summary>
        /// The first overload takes a whole replacement Dimension. The second takes a dimension,
        /// member names and a MemberSelectionType.
        /// </summary>
        void GridSelectMembers(Grid grd, ReportDefinition.Dimension NewDimensionSelection);
        void GridSelectMembers(Grid grd, ReportDefinition.Dimension dim, IEnumerable<string> MemberNames, MemberSelectionType Type);
        void TableSelectMembers(Table tbl, ReportDefinition.Dimension NewDimensionSelection);
        void GridKeepOnly(Grid grd, List<GridMemberCell> cells);
        void GridKeepAllExcept(Grid grd, List<GridMemberCell> cells);
        /// <summary>
        /// GridSelectAxisItem returns a string array for the item at Pos on the given axis.
        /// </summary>
        string[] GridSelectAxisItem(Grid grd, int Pos, ReportDefinition.Axes Axis);
        void GridAddDefaultMember(Grid grd, TalmeVio.Data.ReportDefinition.Axes Axis, int DimensionIndex);
        void GridHideDimesion(Grid grd, TalmeVio.Data.ReportDefinition.Axes Axis, int DimensionIndex, bool Hide);
        /// <summary>
        /// Both GridBreakout overloads share the dimension name, member selection, rank direction,
        /// ExcludeZero flag and Count. This one locates the breakout by cell X and Y and returns a
        /// jagged string array; the next takes lists of breakout hierarchies and members and
        /// returns nothing.
        /// </summary>
        string[][] GridBreakout(Grid grd, string DimensionUniqueName, TalmeVio.Data.ReportDefinition.MemberSelectionCollection Members, bool RankTop, bool ExcludeZero, int Count, int X, int Y);
        void GridBreakout(Grid grd, string DimensionUniqueName, TalmeVio.Data.ReportDefinition.MemberSelectionCollection Members, bool RankTop, bool ExcludeZero, int Count, IList<string> BreakoutHierarchies, IList<string> BreakoutMembers);
        /// <summary>
        /// coords is an int array rather than separate X and Y. breakoutDef defaults to null, so
        /// callers may omit it.
        /// </summary>
        TalmeVio.Model.Grid SmallMultipleBreakoutToSheet(TalmeVio.Model.SmallMultipleChart chart, int[] coords, TalmeVio.Model.BreakoutDefinition breakoutDef = null);
        /// <summary>
        /// GridSort, GridRank, GridFilter and GridClearSetFunctions all address a member by axis
        /// plus integer index. Sort adds Asc and Preserve flags, Rank adds a Top flag and Count,
        /// and Filter adds a comparison operator and a double threshold.
        /// </summary>
        void GridSort(Grid grd, ReportDefinition.Axes axis, int Member, bool Asc, bool Preserve);
        void GridRank(Grid grd, ReportDefinition.Axes axis, int Member, bool Top, int Count);
        void GridFilter(Grid grd, ReportDefinition.Axes axis, int Member, ComparisonOperators Operator, double Value);
        void GridClearSetFunctions(Grid grd, ReportDefinition.Axes axis, int Member);
        /// <summary>
        /// Unlike the calls above, GridSetSubtotal takes a dimension index rather than a member
        /// index, together with an AggregateTypes value.
        /// </summary>
        void GridSetSubtotal(Grid grd, Data.ReportDefinition.Axes axis, int Dimension, TalmeVio.AggregateTypes aggType);

        /// <summary>
        /// The openingWorkbook flag lets callers tell parameter matching during a workbook open
        /// apart from later calls. SheetActivate can address a sheet by index or by name.
        /// </summary>
        void MatchAndApplyParameters(ParameterCollection Params, bool openingWorkbook);
        void SheetActivate(int SheetIndex);
        void SheetActivate(string SheetName);

        /// <summary>
        /// Both setup methods return a Grid. The first works from a cell on an existing grid; the
        /// second builds one from a connection, a hierarchy array and an array of member sequences.
        /// </summary>
        Grid GridSetupForSelectedCell(Grid grd, int X, int Y);
        Grid GridSetupForLookupFormula(TalmeVio.Data.Connection connection, string[] hierarchies, IEnumerable<string>[] members);
        void GridSelectMemberProperties(Grid grd, ReportDefinition.Dimension dim, string Level, string[] Properties);
        void GridRemoveMemberProperty(Grid grd, ReportDefinition.Dimension dim, int PropertyIndex);

        /// <summary>
        /// The formula operations address a cell by sheet name plus X and Y. FormulaFlexExpand
        /// takes its Level as an int, while FormulaFlexDrill takes it as a string.
        /// </summary>
        void CellSetFormulaMemberLookup(string SheetName, int X, int Y, List<string> Members);
        void FormulaFlexExpand(string SheetName, int X, int Y, int Level);
        void FormulaFlexDrill(string SheetName, int X, int Y, string Level);
        void DrillFormulaMemberLookup(string sheetName, int x, int y);
        /// <summary>
        /// FormulaBreakout takes the same connection, hierarchy and member arrays as
        /// GridSetupForLookupFormula, plus breakout options, and returns a Grid.
        /// </summary>
        Grid FormulaBreakout(TalmeVio.Data.Connection connection, string[] hierarchies, IEnumerable<string>[] members, string Hierarchy, TalmeVio.Data.ReportDefinition.MemberSelectionCollection Selections, bool DoTop, bool ExcludeZero, int Count);

        /// <summary>
        /// CellSetFormula takes one formula string. CellSetFormulae takes a jagged array of
        /// formulae with a single X and Y pair.
        /// </summary>
        void CellSetFormula(string SheetName, int X, int Y, string Formula);
        void CellSetFormulae(string SheetName, int X, int Y, string[][] Formulae);
        void CellSetValue(string SheetName, int X, int Y, object Value);
        void CellSetFormulaOrDataValidationValue(string SheetName, int X, int Y, string Formula);

        /// <summary>
        /// The first overload picks a combo box by sheet name and index and passes a selected
        /// index. The second passes a WebComboBox object and a string value.
        /// </summary>
        void ComboBoxSetOutput(string SheetName, int ComboboxIndex, int SelectedIndex);
        void ComboBoxSetOutput(WebComboBox combo, string Value);
        void ValidationSetOutput(string SheetName, int X, int Y, int SelectedIndex);
        void CheckBoxSetChecked(string SheetName, int CheckBoxIndex, bool Checked);
        void RadioButtonSetChecked(string SheetName, int RadioButtonIndex, bool Checked);
        void ButtonClick(string SheetName, int ButtonIndex);

        /// <summary>
        /// The click handlers name their coordinates Column and Row instead of X and Y.
        /// </summary>
        void SheetClick(string SheetName, int Column, int Row);
        void SheetDoubleClick(string SheetName, int Column, int Row);

        void GridSetActiveCellTracking(TalmeVio.Model.Grid grd, int x, int y);
        void GridSetOptions(Grid grd, string Options);
        /// <summary>
        /// GridGetMembersAtPoint returns the member names as a list of strings for a grid
        /// coordinate.
        /// </summary>
        List<string> GridGetMembersAtPoint(Grid grd, int x, int y);

        /// <summary>
        /// Two CellFormat arguments are taken, one for members and one for data.
        /// </summary>
        void AddSliceHighlight(List<string> hierarchies, List<string> members, CellFormat MemberFormat, CellFormat DataFormat);
        void SetDataNumberFormat(string NumberFormat);

        /// <summary>
        /// Chart operations address a chart by sheet name and index. ChartShowAll takes only the
        /// sheet name.
        /// </summary>
        void ChartChangeType(string SheetName, int Index, SeriesChartType Type);
        void ChartDelete(string SheetName, int Index);
        void ChartToggle3D(string SheetName, int Index);
        void ChartToggleValueLabels(string SheetName, int Index);
        void ChartShowAll(string SheetName);
        void ChartChangeLegendType(string SheetName, int Index, LegendTypes LegendType);

        void GridChartAddAll(TalmeVio.Model.Grid grd);
        void GridChartAddLowest(TalmeVio.Model.Grid grd);
        void GridChartAddHighest(TalmeVio.Model.Grid grd);
        /// <summary>
        /// GridChartAddLevel takes a dictionary from string keys to int values rather than a single
        /// level.
        /// </summary>
        void GridChartAddLevel(TalmeVio.Model.Grid grd, Dictionary<string, int> Dimensions);

        /// <summary>
        /// Removal identifies a grid placeholder by a Guid carried as a string, while
        /// GridUpdatePlaceholder uses an int index. TableRemovePlaceHolder takes a Guid struct
        /// instead.
        /// </summary>
        void GridRemovePlaceHolder(TalmeVio.Model.Grid grd, string Guid);
        void GridAddPlaceholder(Grid grd, IList<string> PinnedSlice, bool InsertBefore, string Title, string Formula);
        void GridUpdatePlaceholder(Grid grd, int PlaceholderIndex, bool InsertBefore, string Title, string Formula);

        void CellAddComment(string SheetName, int X, int Y, string Xml);
        /// <summary>
        /// GetCommentTuple returns the same CubeCommentMemberCollection type that the
        /// connection-based CubeCommentAdd overload accepts.
        /// </summary>
        CubeCommentMemberCollection GetCommentTuple(string commentType, System.Drawing.Point location, Guid guid);
        /// <summary>
        /// Add, edit, delete and reply each have two overloads. One addresses the target by comment
        /// type, Point location and Guid; the other by connection, grid and cell range. Where
        /// present, context defaults to an empty string.
        /// </summary>
        void CubeCommentAdd(string commentType, System.Drawing.Point location, Guid guid, string commentHtml, Model.CubeComments.Attachment[] attachments, string context = "");
        void CubeCommentAdd(TalmeVio.Data.Connection conn, TalmeVio.Model.Grid grd, TalmeVio.Model.Range cell, TalmeVio.Model.CubeComments.CubeCommentMemberCollection mems, string commentHtml, Model.CubeComments.Attachment[] attachments, string context = "");
        /// <summary>
        /// Edit adds an int array of attachment IDs to delete, alongside the new attachments.
        /// </summary>
        void CubeCommentEdit(string commentType, int commentID, System.Drawing.Point location, Guid guid, string commentHtml, int[] deletedAttachments, Model.CubeComments.Attachment[] attachments, string context = "");
        void CubeCommentEdit(TalmeVio.Data.Connection conn, TalmeVio.Model.Grid grd, TalmeVio.Model.Range cell, int commentID, string commentHtml, int[] deletedAttachments, Model.CubeComments.Attachment[] attachments, string context = "");
        void CubeCommentDelete(string commentType, int commentID, System.Drawing.Point location, Guid guid);
        /// <summary>
        /// In this delete overload, commentID comes first, ahead of the connection, grid and cell.
        /// </summary>
        void CubeCommentDelete(int commentID, TalmeVio.Data.Connection conn, TalmeVio.Model.Grid grd, TalmeVio.Model.Range cell);
        void CubeCommentReply(string commentType, int commentID, System.Drawing.Point location, Guid guid, string commentHtml, Model.CubeComments.Attachment[] attachments, string context = "");
        void CubeCommentReply(TalmeVio.Data.Connection conn, TalmeVio.Model.Grid grd, TalmeVio.Model.Range cell, int commentID, string commentHtml, Model.CubeComments.Attachment[] attachments, string context = "");

        void QueryTableRefresh(string SheetName, int X, int Y);

        void ImageClick(string SheetName, int Index);
        void ActivatePictureLink(string SheetName, string imageName);

        /// <summary>
        /// Values, allocation methods and weight expressions are separate lists that sit beside the
        /// coordinate lists. WriteBackGrids has the same shape with grids in place of sheet names,
        /// but it requires List rather than IList.
        /// </summary>
        void WriteBackFormulae(IList<string> SheetNames, IList<int> Xs, IList<int> Ys, IList<object> Values, IList<string> AllocationMethods, IList<string> WeightExpressions);
        void WriteBackGrids(List<TalmeVio.Model.Grid> Grids, List<int> Xs, List<int> Ys, List<object> Values, List<string> AllocationMethods, List<string> WeightExpressions);

        /// <summary>
        /// The return type is TalmeVio.Data.ValueTuple, not System.ValueTuple. Both the new and
        /// initial values are passed as object.
        /// </summary>
        TalmeVio.Data.ValueTuple CreateValueTuple(Grid grd, int x, int y, object newValue, object initialValue, string allocMethod, string weightExpr);

        /// <summary>
        /// GetLinkUpdatedCellUndos returns a list of (Range, string) tuples, which is the exact
        /// type ExecuteLinkUpdatedCellUndos accepts. cellsEdited holds tuples of a string, two ints
        /// and a string.
        /// </summary>
        List<(Range, string)> GetLinkUpdatedCellUndos(string SheetName, int Column, int Row, List<Tuple<string, int, int, string>> cellsEdited);
        void ExecuteLinkUpdatedCellUndos(List<(Range, string)> undos);
        void HyperLinkActivate(string SheetName, int Column, int Row);
        /// <summary>
        /// This overload activates a link by item Guid instead of by sheet cell.
        /// </summary>
        void HyperLinkActivate(Guid itemGuid);
        /// <summary>
        /// In both script methods, the data engine parameter defaults to null, so callers may omit
        /// it.
        /// </summary>
        void LinkExecuteScript(string SheetName, int Column, int Row, TalmeVio.Data.DataEngine de = null);
        void ButtonExecuteScript(string SheetName, int btnIdx, System.Collections.Generic.Dictionary<string, object> parameters, TalmeVio.Data.DataEngine de = null);
        void HyperLinkToReport(string SheetName, int X, int Y, string Text, string ReportPath, Dictionary<string, string> Parameters);
        void PageViewportOverlayActivate(PagedViewport pvp, PagedViewportOverlay overlay);
        void DashboardTitleButtonActivate(DashboardItem dashItem, DashboardTitleButton btn);

        /// <summary>
        /// Power BI changes arrive as a model DisplayObject plus an array of JSON filters.
        /// </summary>
        void PowerBIOutputChanged(TalmeVio.Model.PowerBI.DisplayObject obj, TalmeVio.Model.PowerBI.Json.Filter[] filters);

        void WidgetChanged(WidgetContainer wc, string data);

        void FireClientEvent(string Sender);
        /// <summary>
        /// FireAjaxEvent receives the HttpResponse directly, unlike FireClientEvent, which takes
        /// only the sender name.
        /// </summary>
        void FireAjaxEvent(string Sender, HttpResponse Response);

        /// <summary>
        /// Map marker and polygon clicks identify the target by map name and unique name, while
        /// MapLatLngsClick passes an array of LatLng.
        /// </summary>
        void MapMarkerClick(Map map, string MapName, string UniqueName);
        void MapPolygonClick(Map map, string MapName, string UniqueName);
        void MapClearSelections(Map map);
        void MapLatLngsClick(Map map, string mapname, LatLng[] latlngs);

        /// <summary>
        /// The first overload passes the selected members and a caption override; the second passes
        /// only the slicer.
        /// </summary>
        void DimensionSlicerChanged(DimensionSlicer slicer, IList<string> SelectedMembers, string captionOverride);
        void DimensionSlicerChanged(DimensionSlicer slicer);
        void DimensionSlicerToggleEnabled(DimensionSlicer slicer);
        void DimensionSlicerListSlicersVisibleChanged(DimensionSlicerList slicerlist, int[] visibleIndexes);

        /// <summary>
        /// SmallMultipleUndoState, TreemapUndoState and RepeaterUndoState all report their state
        /// through two out bools, CanUndo and CanRedo.
        /// </summary>
        void SmallMultipleUndoState(SmallMultipleChart smc, out bool CanUndo, out bool CanRedo);
        /// <summary>
        /// Point clicks give column, row, page and section, while area clicks give only page and
        /// section.
        /// </summary>
        void SmallMultiplePointClick(SmallMultipleChart chart, bool toggle, int column, int row, int page, int section);
        void SmallMultipleAreaClick(SmallMultipleChart chart, bool toggle, int page, int section);
        void SmallMultipleLegendClick(SmallMultipleChart chart, IList<int> indexes);
        void SmallMultipleBackgroundClick(SmallMultipleChart chart);
        void SmallMultipleSetChartType(SmallMultipleChart _chart, TalmeVio.Model.Charting.SeriesChartType sct, TalmeVio.Model.Charting.MarkerStyle ms, TalmeVio.Model.Charting.MarkerStyleEx msx, TalmeVio.Model.SmallMultipleChart.CustomChartTypes cct);
        void SmallMultipleAreaDrillInto(SmallMultipleChart chart, int page, int section);
        void SmallMultiplePointDrillInto(SmallMultipleChart chart, int column, int row, int page, int section);
        void SmallMultipleCategoryDrillInto(SmallMultipleChart chart, int index);
        void SmallMultipleTitleDrillInto(SmallMultipleChart chart, Axes axis, int index);
        void SmallMultipleSeriesDrillInto(SmallMultipleChart chart, int index);
        void SmallMultipleClearDrills(SmallMultipleChart chart);
        void SmallMultipleTitleKeepOnly(SmallMultipleChart chart, Axes axis, int index);
        void SmallMultipleSeriesKeepOnly(SmallMultipleChart chart, int index);
        void SmallMultipleCategoryKeepOnly(SmallMultipleChart chart, int index);
        void SmallMultipleAreaKeepOnly(SmallMultipleChart chart, int page, int section);
        void SmallMultipleTitleKeepAllExcept(SmallMultipleChart chart, Axes axis, int index);
        void SmallMultipleSeriesKeepAllExcept(SmallMultipleChart chart, int index);
        void SmallMultipleCategoryKeepAllExcept(SmallMultipleChart chart, int index);
        void SmallMultipleAreaKeepAllExcept(SmallMultipleChart chart, int page, int section);
        void SmallMultipleChartSelectMembers(SmallMultipleChart chart, Dimension selections);
        /// <summary>
        /// SmallMultipleGetPoints returns DataPointInfo items for a page, a section and x and y
        /// bounds. SmallMultipleDragSelect takes a sequence of that same type, plus a ctrlKey flag.
        /// </summary>
        System.Collections.Generic.IEnumerable<TalmeVio.Model.Charting.DataPointInfo> SmallMultipleGetPoints(SmallMultipleChart chart, int page, int section, double xmin, double xmax, double ymin, double ymax);
        void SmallMultipleDragSelect(SmallMultipleChart chart, bool ctrlKey, System.Collections.Generic.IEnumerable<TalmeVio.Model.Charting.DataPointInfo> points);
        void SmallMultipleUndo(SmallMultipleChart chart);
        void SmallMultipleRedo(SmallMultipleChart chart);
        void SmallMultipleClearSelections(SmallMultipleChart chart);

        void TreemapUndoState(Treemap smc, out bool CanUndo, out bool CanRedo);
        /// <summary>
        /// Treemap areas are addressed by an int array rather than a single index.
        /// </summary>
        void TreemapDrillInto(Treemap tm, int[] area);
        void TreemapAreaClick(Treemap tm, int[] area);
        void TreemapUndo(Treemap tm);
        void TreemapRedo(Treemap tm);
        void TreemapClearSelections(Treemap tm);

        void TableSort(Table tbl, int column, SortingDirection dir);
        void TableSortClear(Table tbl);
        void TableTogglePivot(Table tbl, int column);
        /// <summary>
        /// This TableSelectMembers overload takes table and column names with a list of
        /// IFilterItem, unlike the Dimension-based one above.
        /// </summary>
        void TableSelectMembers(Table tbl, string tblName, string colName, List<TalmeVio.Data.TabularDefinition.IFilterItem> NewSelections);
        void HierarchySelectMembers(Table tbl, string tblName, string hierName, List<TalmeVio.Data.TabularDefinition.IFilterItem> NewSelections);
        void TableAddPlaceholder(Table tbl, string PinnedSlice, bool InsertBefore, string Title, string Formula);
        void TableUpdatePlaceholder(Table tbl, int PlaceholderIndex, bool InsertBefore, string Title, string Formula);
        void TableRemovePlaceHolder(Table tbl, Guid guid);
        /// <summary>
        /// TableDrillDown takes x and y, while TableDrillUp takes only x.
        /// </summary>
        void TableDrillDown(Table tbl, int x, int y);
        void TableDrillUp(Table tbl, int x);

        /// <summary>
        /// SetPagerPage takes an absolute page number, while ShiftPagerPage takes a string mode.
        /// </summary>
        void SetPagerPage(TalmeVio.Model.Pager pager, int page);
        void ShiftPagerPage(TalmeVio.Model.Pager pager, string mode);

        void ToggleGrouping(TalmeVio.Data.ReportDefinition.Axes axis, int index);
        void ShowGroupingLevel(TalmeVio.Data.ReportDefinition.Axes axis, int level);

        void BookCommentAdd(string type, string text);
        void BookCommentActivate(int commentId);

        /// <summary>
        /// RepeaterDrillDown takes a Repeater and a Link, while the undo and redo calls take a
        /// WebRepeater.
        /// </summary>
        void RepeaterDrillDown(Repeater repeater, int index, TalmeVio.Model.SpreadsheetFunctions.Link link);
        void RepeaterUndo(WebRepeater rep);
        void RepeaterRedo(WebRepeater rep);
        void RepeaterUndoState(WebRepeater smc, out bool CanUndo, out bool CanRedo);

        /// <summary>
        /// Aspects are addressed by Guid, except AddAspect, which takes a name and a default flag.
        /// </summary>
        void ChangeAspect(Guid guid);
        void AddAspect(string name, bool isDefault);
        void DeleteAspect(Guid guid);
        void SetDefaultAspect(Guid guid);
        /// <summary>
        /// MatchAndApplyScriptParameters takes a list of string dictionaries and returns the same
        /// type.
        /// </summary>
        List<Dictionary<string, string>> MatchAndApplyScriptParameters(List<Dictionary<string, string>> ret, List<TalmeVio.Model.TM1.TI.Parameter> parameterValues);
        /// <summary>
        /// The grid is identified by its Guid rather than by a Grid object.
        /// </summary>
        object[] GetGridPicklistValues(Guid gridID, int x, int y);

        void EditSUBNM(string sheetName, int x, int y, string member);
        /// <summary>
        /// WriteBackOfflineChanges is the only write-back call that returns a bool.
        /// </summary>
        bool WriteBackOfflineChanges();


    }
}
