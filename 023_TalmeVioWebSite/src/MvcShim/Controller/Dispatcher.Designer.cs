using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Model;
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using System.IO.Compression;
using TalmeVio.Model.Charting;
using Newtonsoft.Json;
using TalmeVio.Data;
using TalmeVio.Web.Core;
using TalmeVio.Web.SpreadsheetFunctions;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
using Treemap = TalmeVio.Web.Mvc.Model.Treemap;
using Range = TalmeVio.Model.Range;
using Axis = TalmeVio.Data.ReportDefinition.Axis;
using Tuple = System.Tuple;
using ParameterCollection = TalmeVio.Web.Mvc.Model.ParameterCollection;

namespace TalmeVio.Web.Site.MvcShim.Controller
{
	public static class Dispatcher
	{
        public static void DispatchEventToController(IDispatcherParameters param)
        {
            param.Controller.Book.LastActionInfo.Clear();
            param.Controller.Book.LastActionInfo.ServerEvent = param.ServerEvent;
            switch (param.ServerEvent)
            {
                case "ActionDrillthrough":
                    ActionDrillthrough(param);
                    break;
                case "AddCalculatedMember":
                    AddCalculatedMember(param);
                    break;
                case "AddClientCalculation":
                    AddClientCalculation(param);
                    break;
                case "CubeCommentAdd":
                    CubeCommentAdd(param);
                    break;
                case "CubeCommentEdit":
                    CubeCommentEdit(param);
                    break;
                case "CubeCommentDelete":
                    CubeCommentDelete(param);
                    break;
                case "CubeCommentReply":
                    CubeCommentReply(param);
                    break;
                case "ApplyParameters":
                    ApplyParameters(param);
                    break;
                case "BookCommentAdd":
                    BookCommentAdd(param);
                    break;
                case "BookCommentActivate":
                    BookCommentActivate(param);
                    break;
                case "DataEntrySave":
                    DataEntrySave(param);
                    break;
                case "DataEntryCancel":
                    DataEntryCancel(param);
                    break;
                case "GridActionItem":
                    GridActionItem(param);
                    break;
                case "CellsEdited":
                    CellsEdited(param);
                    break;
                case "MultipleCellEdited":
                    MultipleCellEdited(param);
                    break;
                case "MultipleGridCellEdited":
                    MultipleGridCellEdited(param);
                    break;
                case "ChartArea":
                    ChartArea(param);
                    break;
                case "ChartChangeSeriesType":
                    ChartChangeSeriesType(param);
                    break;
                case "ChartToggle3D":
                    ChartToggle3D(param);
                    break;
                case "ChartToggleValueLabels":
                    ChartToggleValueLabels(param);
                    break;
                case "ChartsShowAll":
                    ChartsShowAll(param);
                    break;
                case "ChartChangeLegendType":
                    ChartChangeLegendType(param);
                    break;
                case "ChangeSheet":
                    ChangeSheet(param);
                    break;
                case "Comment":
                    SetComment(param);
                    break;
                case "ChangeAspect":
                    ChangeAspect(param);
                    break;
                case "AddAspect":
                    AddAspect(param);
                    break;
                case "DeleteAspect":
                    DeleteAspect(param);
                    break;
                case "SetDefaultAspect":
                    SetDefaultAspect(param);
                    break;
                case "ClientEvent":
                    ClientEvent(param);
                    break;
                case "DeleteChart":
                    DeleteChart(param);
                    break;
                case "DesignGrid":
                    DesignReport_Grid(param);
                    break;
                case "DimensionSlicerChanged":
                    DimensionSlicerChanged(param);
                    break;
                case "DimensionSlicerToggleEnabled":
                    DimensionSlicerToggleEnabled(param);
                    break;
                case "DimensionSlicerListSlicersVisibleChanged":
                    DimensionSlicerListSlicersVisibleChanged(param);
                    break;
                case "DragDim":
                    DragDimension(param);
                    break;
                case "DrillMem":
                    DrillMembers(param);
                    break;
                case "Drillthrough":
                    Drillthrough(param);
                    break;
                case "ExcludeMem":
                    ExcludeMembers(param);
                    break;
                case "DrillAcross":
                    DrillAcross(param);
                    break;
                case "FormatMember":
                    FormatMember(param);
                    break;
                case "FormatData":
                    FormatData(param);
                    break;
                case "FormulaDrillthrough":
                    FormulaDrillthrough(param);
                    break;
                case "FormulaDrill":
                    DrillFormulaMemberLookup(param);
                    break;
                case "FormulaEdit":
                    EditFormulae(param);
                    break;
                case "FormulaSelectMem":
                    SelectFormulaMembers(param);
                    break;
                case "FormulaFlexExpand":
                    FormulaFlexExpand(param);
                    break;
                case "FormulaFlexDrill":
                    FormulaFlexDrill(param);
                    break;
                case "GridActiveCellTracking":
                    GridActiveCellTracking(param);
                    break;
                case "GridBreakout":
                    BreakoutGrid(param);
                    break;
                case "SmallMultipleQuickBreakout":
                    BreakoutSmallMultipleQuick(param);
                    break;
                case "SmallMultipleCustomBreakout":
                    BreakoutSmallMultipleCustom(param);
                    break;
                case "GridOptions":
                    ShowGridOptions(param);
                    break;
                case "GridOptionsOK":
                    SetGridOptions(param);
                    break;
                case "GridSort":
                    GridSort(param);
                    break;
                case "GridRank":
                    GridRank(param);
                    break;
                case "GridFilter":
                    GridFilter(param);
                    break;
                case "GridClearSetFunctions":
                    GridClearSetFunctions(param);
                    break;
                case "GridSubtotal":
                    GridSubtotal(param);
                    break;
                case "HideDim":
                    HideDimension(param);
                    break;
                case "ActivatePictureLink":
                    ActivatePictureLink(param);
                    break;
                case "ImageClick":
                    ImageClick(param);
                    break;
                case "ImageClickWithSlicers":
                    ImageClickWithSlicers(param);
                    break;
                case "ImageClickWithChanges":
                    ImageClickWithChanges(param);
                    break;
                case "KeepOnly":
                    KeepOnly(param);
                    break;
                case "KeepAllExcept":
                    KeepAllExcept(param);
                    break;
                case "LinkActivate":
                    LinkActivate(param);
                    break;
                case "LinkActivateWithChanges":
                    LinkActivateWithChanges(param);
                    break;
                case "LinkActivateWithSlicers":
                    LinkActivateWithSlicers(param);
                    break;
                case "LinkActivateWithSlicersAndChanges":
                    LinkActivateWithSlicersAndChanges(param);
                    break;
                case "LinkExecuteScript":
                    LinkExecuteScript(param);
                    break;  
                case "LinkActivateDashboardTitleButton":
                    LinkActivateDashboardTitleButton(param);
                    break;
                case "LinkActivateDashboardLabel":
                    LinkActivateDashboardLabel(param);
                    break;
                case "ButtonExecuteScript":
                    ButtonExecuteScript(param);
                    break;  
                case "MapMarkerClick":
                    MapMarkerClick(param);
                    break;
                case "MapPolygonClick":
                    MapPolygonClick(param);
                    break;
                case "MapClearSelections":
                    MapClearSelections(param);
                    break;
                case "MapLatLngsClick":
                    MapLatLngsClick(param);
                    break;
                case "MemberProps":
                    ShowMemberPropertySelector(param);
                    break;
                case "MemberPropsOK":
                    SelectMemberProperties(param);
                    break;
                case "MemberPropRemove":
                    RemoveMemberProperty(param);
                    break;
                case "MoveDim":
                    MoveDimension(param);
                    break;
                case "RecalculateAll":
                    RecalculateAll(param);
                    break;
                case "Redo":
                    Redo(param);
                    break;
                case "RefreshPage":
                    RefreshPage(param);
                    break;
                case "RepeaterDrillDown":
                    RepeaterDrillDown(param);
                    break;
                case "RepeaterUndo":
                    RepeaterUndo(param);
                    break;
                case "RepeaterRedo":
                    RepeaterRedo(param);
                    break;
                case "DeleteClientCalculation":
                    DeleteClientCalculation(param);
                    break;
                case "PrintPdf":
                    PrintPdf(param);
                    break;
                case "SaveToExcel":
                    RenderExcelXml(param);
                    break;
                case "SaveToExcelFixedSheet":
                    RenderFixedSheetExcelXml(param);
                    break;
                case "SaveToPowerPoint":
                    RenderPowerPoint(param);
                    break;
                case "SaveToRepository":
                    SaveToRepository(param);
                    break;
                case "GenerateTemplateWorkbook":
                    GenerateTemplateWorkbook(param);
                    break;
                case "SelectMem":
                    ShowMemberSelector(param);
                    break;
                case "SelectMemOK":
                    SelectMembers(param);
                    break;
                case "SmallMultiplePointClick":
                    SmallMultiplePointClick(param);
                    break;
                case "SmallMultipleDragSelect":
                    SmallMultipleDragSelect(param);
                    break;
                case "SmallMultipleAreaClick":
                    SmallMultipleAreaClick(param);
                    break;
                case "SmallMultipleLegendClick":
                    SmallMultipleLegendClick(param);
                    break;
                case "SmallMultipleBackgroundClick":
                    SmallMultipleBackgroundClick(param);
                    break;
                case "SmallMultipleAreaDrillInto":
                    SmallMultipleAreaDrillInto(param);
                    break;
                case "SmallMultiplePointDrillInto":
                    SmallMultiplePointDrillInto(param);
                    break;
                case "SmallMultipleCategoryDrillInto":
                    SmallMultipleCategoryDrillInto(param);
                    break;
                case "SmallMultipleTitleDrillInto":
                    SmallMultipleTitleDrillInto(param);
                    break;
                case "SmallMultipleSeriesDrillInto":
                    SmallMultipleSeriesDrillInto(param);
                    break;
                case "SmallMultipleClearDrills":
                    SmallMultipleClearDrills(param);
                    break;
                case "SmallMultipleAreaKeepOnly":
                    SmallMultipleAreaKeepOnly(param);
                    break;
                case "SmallMultipleTitleKeepOnly":
                    SmallMultipleTitleKeepOnly(param);
                    break;
                case "SmallMultipleSeriesKeepOnly":
                    SmallMultipleSeriesKeepOnly(param);
                    break;
                case "SmallMultipleCategoryKeepOnly":
                    SmallMultipleCategoryKeepOnly(param);
                    break;
                case "SmallMultipleAreaKeepAllExcept":
                    SmallMultipleAreaKeepAllExcept(param);
                    break;
                case "SmallMultipleTitleKeepAllExcept":
                    SmallMultipleTitleKeepAllExcept(param);
                    break;
                case "SmallMultipleSeriesKeepAllExcept":
                    SmallMultipleSeriesKeepAllExcept(param);
                    break;
                case "SmallMultipleCategoryKeepAllExcept":
                    SmallMultipleCategoryKeepAllExcept(param);
                    break;
                case "SmallMultipleSelectMemOK":
                    SmallMultipleSelectMemOK(param);
                    break;
                case "SmallMultipleUndo":
                    SmallMultipleUndo(param);
                    break;
                case "SmallMultipleRedo":
                    SmallMultipleRedo(param);
                    break;
                case "SmallMultipleClearSelections":
                    SmallMultipleClearSelections(param);
                    break;
                case "TreemapDrill":
                    TreemapDrill(param);
                    break;
                case "TreemapAreaClick":
                    TreemapAreaClick(param);
                    break;
                case "TreemapUndo":
                    TreemapUndo(param);
                    break;
                case "TreemapRedo":
                    TreemapRedo(param);
                    break;
                case "TreemapClearSelections":
                    TreemapClearSelections(param);
                    break;
                case "EnterConnectionPasswords":
                    SetConnectionsPasswords(param);
                    break;
                case "EnterDBConnectionPasswords":
                    SetDBConnectionsPasswords(param);
                    break;
                case "QueryTableRefresh":
                    QueryTableRefresh(param);
                    break;
                case "Undo":
                    Undo(param);
                    break;
                case "ValidationChange":
                    ChangeValidationIndex(param);
                    break;
                case "FormControlChange":
                    FormControlChange(param);
                    break;
                case "UserEventClick":
                    UserEventClick(param);
                    break;
                case "UserEventDoubleClick":
                    UserEventDoubleClick(param);
                    break;
                case "TableSort":
                    TableSort(param);
                    break;
                case "TablePivot":
                case "TableUnpivot":
                    TablePivot(param);
                    break;
                case "SelectTableMemOK":
                    SelectTableMembers(param);
                    break;
                case "AddTableCalculation":
                    AddTableCalculation(param);
                    break;
                case "DeleteTableCalculation":
                    DeleteTableCalculation(param);
                    break;
                case "DrillTableDown":
                    DrillTableDown(param);
                    break;
                case "DrillTableUp":
                    DrillTableUp(param);
                    break;
                case "PagerChanged":
                    PagerChanged(param);
                    break;
                case "UpdateManualSlicers":
                    UpdateManualSlicers(param);
                    break;
                case "GroupingClicked":
                    GroupingClicked(param);
                    break;
                case "GroupingLevelClicked":
                    GroupingLevelClicked(param);
                    break;
                case "ExtensionUIButtonClicked":
                    ExtensionUIButtonClicked(param);
                    break;
                case "ExtensionDialogOK":
                    ExtensionDialogOK(param);
                    break;
                case "PageViewportOverlayClick":
                    PageViewportOverlayClick(param);
                    break;
                case "PowerBIOutputChanged":
                    PowerBIOutputChanged(param);
                    break;
                case "WidgetChanged":
                    WidgetChanged(param);
                    break;
                case "EditSUBNM":
                    EditSUBNM(param);
                    break;
                case "EditableTableAddRow":
                case "EditableTableDeleteRow":
                    EditableTableRowAction(param, param.ServerEvent == "EditableTableAddRow");
                    break;
                case "RefreshGrids":
                    RefreshGrids(param);
                    break;
                case "RefreshFreestyleReports":
                    RefreshFreestyleReports(param);
                    break;

                case "Annotation":
                case "HighlightSlice":         //catch the old highlight event
                case "HighlightSliceOK":        //catch the server event we fire after a highlight occurs
                case "ConditionalFormatting":
                case "ConditionalFormattingOK":
                    break;
                default:
                    throw new Exception("Unknown server event");
            }
        }

        private static void RefreshGrids(IDispatcherParameters param)
        {
            foreach (var gridId in JsonConvert.DeserializeObject<List<Guid>>(param.Json))
            {
                var grid = param.Renderer.Book.GetGrid(gridId);
                param.Renderer.Book.GridChanged(grid);
            }
        }

        private static void RefreshFreestyleReports(IDispatcherParameters param)
        {
            foreach (var fsrId in JsonConvert.DeserializeObject<List<Guid>>(param.Json))
            {
                var fsr = param.Renderer.Book.FindFreestyleReport(fsrId);
                param.Renderer.Book.FreestyleReportChanged(fsr);
            }
        }

        private static void ChangeAspect(IDispatcherParameters param)
        {
            param.Controller.ChangeAspect(param.Guid);
        }

        private static void AddAspect(IDispatcherParameters param)
        {
            param.Controller.AddAspect(param.Name, param.IsDefault);
        }

        private static void DeleteAspect(IDispatcherParameters param)
        {
            param.Controller.DeleteAspect(param.Guid);
        }

        private static void SetDefaultAspect(IDispatcherParameters param)
        {
            param.Controller.SetDefaultAspect(param.Guid);
        }


        private static string GetViewportOrActiveSheetName(IDispatcherParameters param) { return GetViewportOrActiveSheetName(param, param.ViewportSheet); }

        private static string GetViewportOrActiveSheetName(IDispatcherParameters param, string vpSheetName)
        {
            if (!string.IsNullOrEmpty(vpSheetName)) return vpSheetName;
            return param.Controller.Book.ActiveWorksheet.Name;
        }

        #region AddDrillDrillthroughComment
        private static TalmeVio.Web.Mvc.Model.CubeComments.Attachment[] GetAttachments(IDispatcherParameters param)
        {
            if (param.Items.IsNullOrEmpty()) return null; 
            var attachments = new List<TalmeVio.Web.Mvc.Model.CubeComments.Attachment>();
            foreach (var key in param.Items.Split(','))
            {
                attachments.Add((TalmeVio.Web.Mvc.Model.CubeComments.Attachment)param.Context.Session[key]);
            }
            return attachments.ToArray();
        }

        private static void DeleteUploadedAttachments(IDispatcherParameters param)
        {
            if (param.Items.IsNullOrEmpty()) return;
            foreach (var key in param.Items.Split(','))
            {
                param.Context.Session.Remove(key);
            }
        }

        private static int[] GetDeletedAttachments(IDispatcherParameters param)
        {
            if (param.EditedCells.IsNullOrEmpty()) return null;
            var ids = new List<int>();
            foreach (var id in param.EditedCells.Split(','))
            {
                ids.Add(int.Parse(id, System.Globalization.CultureInfo.InvariantCulture));
            }
            return ids.ToArray();
        }

        private static void CubeCommentAdd(IDispatcherParameters param)
        {
            var guid = param.Mode == "Grid" ? param.Guid : Guid.Empty;
            var point = new System.Drawing.Point(param.X, param.Y);
            var attachments = GetAttachments(param);
            param.Controller.CubeCommentAdd(param.Mode, point, guid, param.Comment, attachments, "");
            DeleteUploadedAttachments(param);
        }

        private static void CubeCommentEdit(IDispatcherParameters param)
        {
            var guid = param.Mode == "Grid" ? param.Guid : Guid.Empty;
            var point = new System.Drawing.Point(param.X, param.Y);
            var deletedAttachments = GetDeletedAttachments(param);
            var attachments = GetAttachments(param);
            param.Controller.CubeCommentEdit(param.Mode, param.ID, point, guid, param.Comment, deletedAttachments, attachments, "");
            DeleteUploadedAttachments(param);
        }

        private static void CubeCommentDelete(IDispatcherParameters param)
        {
            var guid = param.Mode == "Grid" ? param.Guid : Guid.Empty;
            var point = new System.Drawing.Point(param.X, param.Y);
            param.Controller.CubeCommentDelete(param.Mode, param.ID, point, guid);
        }

        private static void CubeCommentReply(IDispatcherParameters param)
        {
            var guid = param.Mode == "Grid" ? param.Guid : Guid.Empty;
            var point = new System.Drawing.Point(param.X, param.Y);
            var attachments = GetAttachments(param);
            param.Controller.CubeCommentReply(param.Mode, param.ID, point, guid, param.Comment, attachments, "");
            DeleteUploadedAttachments(param);
        }

        private static void BookCommentAdd(IDispatcherParameters param)
        {
            param.Controller.BookCommentAdd(param.Mode, param.Comment);
        }

        private static void BookCommentActivate(IDispatcherParameters param)
        {
            param.Controller.BookCommentActivate(int.Parse(param.Comment, System.Globalization.CultureInfo.InvariantCulture));
        }
        #endregion

        private static void GroupingClicked(IDispatcherParameters param)
        {
            Axes axis = Axis.AxisFromInt(param.Axis);
            param.Controller.ToggleGrouping(axis, param.Member);
        }
        private static void GroupingLevelClicked(IDispatcherParameters param)
        {
            Axes axis = Axis.AxisFromInt(param.Axis);
            param.Controller.ShowGroupingLevel(axis, param.Member);
        }

        private static void DimensionSlicerChanged(IDispatcherParameters param)
        {
            var slicer = (DimensionSlicer)param.Controller.Book.FindDimensionSlicer(param.Guid);
            var memberNames = param.MemberUniqueNames;
            var pubDesc = param.PubDesc;
            if (TalmeVio.Web.Mvc.View.DimensionSlicers.HtmlViewExtensions.RequiresNullUniqueNameReplacement(slicer))
            {
                for (int i = 0; i < memberNames.Length; i++)
                {
                    if (memberNames[i] == "__XL3_BLANK__") memberNames[i] = null;
                }
            }
            param.Controller.DimensionSlicerChanged(slicer, memberNames, pubDesc);
        }

        private static void DimensionSlicerToggleEnabled(IDispatcherParameters param)
        {
            param.Controller.DimensionSlicerToggleEnabled((DimensionSlicer)param.Controller.Book.FindDimensionSlicer(param.Guid));
        }

        private static void DimensionSlicerListSlicersVisibleChanged(IDispatcherParameters param)
        {
            var list = (TalmeVio.Web.Mvc.Model.DimensionSlicerList)param.Controller.Book.FindDimensionSlicerList(param.Guid);
            int[] visibleChildGuids = param.Items.IsNullOrEmpty() ? new int[0] : param.Items.Split(',').Select(s => { return int.Parse(s); }).ToArray();
            param.Controller.DimensionSlicerListSlicersVisibleChanged(list, visibleChildGuids);
        }

        /// <summary>
        /// Client side parameter format: "paramName1\x02val1A\x03val1B\x01paramName2\x02val2A\x03val2B" In the above example "\x02" 
        /// is a "START OF TEXT" char and is used to delimit the parameterName from its value(s).
        /// if the parameterName has been published on more than one sheet and they had different values set (on publish) then the client and server
        /// will expect more than one set of values ... in the above string "\x03" is used to delimit the different values
        /// </summary>
        private static void ApplyParameters(IDispatcherParameters param)
        {   
            if (param.Items.IsNullOrEmpty()) return;

            ParameterCollection parameters = new ParameterCollection();
            foreach (string paramString in param.Items.Split(System.Convert.ToChar(1))) // parameter value pairs are split with "Start of Heading" chars 
            {
                string[] keyValues = paramString.Split(System.Convert.ToChar(2)); // param name and its val(s) are split with "Start of Text" chars
                Parameter p = new Parameter(keyValues[0]);
                object[] values = keyValues[1].Split(System.Convert.ToChar(3)).Select(s => JavaScript.ReadObject(s)).ToArray();//param values are split with "End of Text" chars

                p.Values = values;
                parameters.Add(p);
            }
            param.Controller.MatchAndApplyParameters(parameters, false);
        }

        public static void DrillFormulaMemberLookup(IDispatcherParameters param)
        {
            param.Controller.DrillFormulaMemberLookup(GetViewportOrActiveSheetName(param), param.X, param.Y);
        }

        public static Grid FormulaBreakout(DataEngine de, IWebBookController controller, int x, int y, BreakoutDefinition def)
        {
            int connId;
            string[] cubes, members;

            //Get connection based on info from the link formula ...
            if (controller.Book.ArgumentSniffer.EvaluateXL3LookupArguments(controller.Book.ActiveWorksheet.Cells[y, x], out connId, out cubes, out members) == false) return null;
            Connection conn = controller.Book.Connections[connId];
            if (conn == null) return null;

            // convert type "WITH" members ...
            var actualMembers = ConvertFormulaMembers(controller.Book, members, conn);
            return controller.FormulaBreakout(conn, cubes, actualMembers, def.HierarchyUniqueName, def.MemberSelections, def.DoTop, def.ExcludeZero, def.Count);
        }

        private static string[][] ConvertFormulaMembers(WebBook book, string[] members, Connection connection)
        {
            var actualMembers = new string[members.Length][];
            for (int i = 0; i < members.Length; i++)
            {
                string member = members[i];
                string[] with;
                if (book.FuncRuntime.Queries.TryGetWithMember(connection, member, out with))
                {
                    actualMembers[i] = with;
                }
                else
                {
                    actualMembers[i] = new string[] { member };
                }
            }
            return actualMembers;
        }

        public static void FormulaDrillthrough(IDispatcherParameters param)
        {
            int connId;
            string[] cubes, members;
            if (param.Controller.Book.ArgumentSniffer.EvaluateXL3LookupArguments(param.Controller.Book.ActiveWorksheet.Cells[param.Y, param.X], out connId, out cubes, out members) == false) return;

            Connection conn = param.Controller.Book.Connections[connId];

            if (conn == null) return;

            // convert type "WITH" members ...
            var actualMembers = ConvertFormulaMembers(param.Controller.Book, members, conn);

            Grid grid = param.Controller.GridSetupForLookupFormula(conn, cubes, actualMembers);
            Drillthrough(param, grid);

        }

        public static void ActionDrillthrough(IDispatcherParameters param)
        {
            var conn = param.Controller.Book.Connections[param.ID];
            var actions = param.Items.Split(System.Convert.ToChar(1));
            Drillthrough(param, conn, actions);
        }

        /// <summary>
        /// Convert a client side index number (because client side has its hidden dimensions
        /// as part of the total list or dimensions) into a server side index number
        /// </summary>
        private static int DimensionIndex_ClientToServer(int Axis, int DimensionIndex, Grid grd)
        {
            if (Axis == 0)
            {
                int serverColIndex = -1;
                int clientColIndex = 0;
                foreach (Dimension dim in grd.Report.Axes[Axes.Filters].Dimensions)
                {
                    if (dim.Visible) serverColIndex++;
                    if (serverColIndex == DimensionIndex) break;
                    clientColIndex++;
                }
                return clientColIndex;
            }
            return DimensionIndex;
        }

        private static void LogFileRender(WebBook book, DateTime dtStartTime, DateTime dtEndTime, RangeRenderType type)
        {
            string t = "";
            switch (type)
            {
                case RangeRenderType.ExcelFixed:
                    t = "excelfixed";
                    break;
                case RangeRenderType.ExcelLive:
                    t = "excellive";
                    break;
                default:
                    t = type.ToString();
                    break;
            }
            LogFileRender(book, dtStartTime, dtEndTime, t);
        }
        private static void LogFileRender(WebBook book, DateTime dtStartTime, DateTime dtEndTime, string fileType)
        {
            Web.Repository.Repository rep = new Web.Repository.Repository();
            rep.OnFileRender(book.FilePath, dtStartTime, dtEndTime, fileType);
        }

        private static void PrintPdf(IDispatcherParameters param)
        {
            DateTime dtStartTime = DateTime.Now;

            if (param.Controller.Book.Permissions.IsPermissionAllowed(BookPermissions.Print, true) == false) throw new Exception("Printing is not allowed.");
            UpdateChartPositions(param);

            var printArea = param.PrintArea;
            if(printArea == "multisheet")
            {
                if (!param.Controller.Book.PublicationOptions.MultisheetEnablePrint) printArea = "activesheet";
            }

            PdfRenderer.PdfRenderers pdfRenderer;

            switch (AppSettings.PdfRenderer.ToLower())
            {
                case "spreadsheetgear":
                    pdfRenderer = PdfRenderer.PdfRenderers.SpreadsheetGear;
                    break;
                case "fastpdf":
                    pdfRenderer = PdfRenderer.PdfRenderers.FastPdf;
                    break;
                case "abcpdf":
                    pdfRenderer = PdfRenderer.PdfRenderers.AbcPdf;
                    break;
                default:
                    pdfRenderer = PdfRenderer.PdfRenderers.SpreadsheetGear;
                    break;
            }

            MvcWorkbook propagateBook = null;
            try
            {
                byte[] pdfBytes;
                string fileName;
                var mimeType = "application/pdf";
                var fileExtension = ".pdf";
                var ctx = System.Web.HttpContext.Current; // I am trying to remove Propagate code 'references' to a web request, but pdf rendering is more awkward as it is both server side and blasted into an iframe

                EventHandler<EventArgsWithReturnValue<System.Web.HttpContext>> ctxRequired = (s, e) =>
                {
                    e.Value = ctx; // Bit of annoying syntax but should avoid errors in future
                };

                if (printArea == "multisheet")
                {
                    pdfBytes = GetMultisheetPdf(param, out fileName, out propagateBook);
                    
                    if (pdfBytes == null) return;

                    if (param.OfflinePdf)
                    {
                        mimeType = "application/zip";
                        fileExtension = "";
                    }
                }
                else
                {         
                    try
                    {
                        param.Controller.Book.ContextRequired += ctxRequired;
                        pdfBytes = PdfRenderer.RenderPdf(param.Controller.Context, Path.GetApplicationUrl(param.Context.Request), param.OpenWorkbooks, DateTime.Now, printArea, param.PrintImgQuality, param.TabID, pdfRenderer, out fileName);
                    }
                    finally
                    {
                        param.Controller.Book.ContextRequired -= ctxRequired;
                    }
                }

                LogFileRender(param.Controller.Book, dtStartTime, DateTime.Now, "pdf");

                if (param.Context.Request.QueryString["vue"] == "Y")
                {
                    WriteVueDownloadResponse(param.Context.Response, fileName, fileExtension, pdfBytes); return;
                }
                
                Response.WriteAttachment(param.Context.Response, mimeType, fileName, fileExtension, pdfBytes);
            }
            finally
            {
                if (propagateBook != null)
                {
                    param.OpenWorkbooks.Remove(propagateBook.Book.Guid);

                    if (!String.IsNullOrWhiteSpace(propagateBook.Book.XmlFilePath))
                        new Web.Repository.Repository().DeleteFile(TalmeVio.Model.PublishedFiles.FileFormats.Workbook, propagateBook.Book.XmlFilePath);
                }
            }
        }


        private static void UpdateChartPositions(IDispatcherParameters param)
        {
            param.Renderer.UpdateChartProps(param.ChartProps);
            //make sure the charts on all sheets match the .NET view that is available
            foreach (WebSheet sheet in param.Controller.Book.Worksheets)
            {
                foreach (var webChart in sheet.Charts)
                {
                    var shape = sheet.Worksheet.Shapes[webChart.Name];
                    if (shape != null)
                    {
                        shape.Left = webChart.Left;
                        shape.Top = webChart.Top;
                        shape.Width = webChart.Width;
                        shape.Height = webChart.Height;
                    }
                }
            }
        }

        public static void WriteVueDownloadResponse(System.Web.HttpResponse response, string filename, string extension, byte[] file)
        {
            var obj = new {filename = filename, base64 = Convert.ToBase64String(file), extension = extension };
            
            string data = JsonConvert.SerializeObject(obj);

            response.Write(data);
            response.Flush();
            response.SuppressContent = true;
            System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        private static byte[] GetMultisheetFile(IDispatcherParameters param, out string name, out MvcWorkbook propagateBook, bool isPdf, bool isExcel, Func<Dictionary<Guid, List<string>>, PropagateState, byte[]> getFile, Action<MvcWorkbook> afterMultiSheet = null)
        {
            byte[] newFile = null;
            name = "";
            propagateBook = null;
            var ctx = param.Context;
            EventHandler<EventArgsWithReturnValue<System.Web.HttpContext>> ctxRequired = (s, e) =>
            {
                e.Value = ctx; // Bit of annoying syntax but should avoid errors in future
            };

            var multisheetMembers = new Dictionary<Guid, List<string>>();
            List<Dictionary<Guid, string>> customMultisheetMembers;
            if (!TryGetCustomMultiSheetMembers(param, out customMultisheetMembers) &&
            !TryGetMultisheetMembers(param, out multisheetMembers))
            {
                return newFile;
            }

            WebRenderer renderer;
            var propBook = propagateBook = CloneWebBookForPropagate(param, param.Controller.Book, RangeRenderType.ExcelFixed, out renderer);
            PropagateState state = new PropagateState(param, propBook, renderer, isPdf, isExcel);

            var calculator = new PropagateController(param.DataEngine, TalmeVio.View.WorkbookExtensions.CreateNewGridTitle);
            calculator.SlicerPopulationRequired += (sender, e) => Propagate_SlicerPopulationRequired(state, e);
            calculator.AfterMultiSheetSetComplete += (sender, e) =>
            {
                Propagate_AfterMultiSheetSetComplete(state, e);
                if(afterMultiSheet != null) afterMultiSheet(propBook);
            };

            EventHandler recalculate = (s, e) =>
            {
                if (renderer.Book.FastPdf)
                    renderer.Book.DirtyFormulae();
                else
                    renderer.Book.DirtyAll();
            };
            EventHandler refresh = (s, e) => (renderer as WebRendererWS).PrepareReport(new HashSet<string>(param.Controller.Book.PublicationOptions.MultisheetPropagateWorksheets.Select(ws => ws.Name)));

            try
            {
                calculator.CalculateRequired += recalculate;
                calculator.RefreshRequired += refresh;
                propagateBook.Book.ContextRequired += ctxRequired;
                calculator.PropagateMultisheet(propagateBook.Book, multisheetMembers, customMultisheetMembers);

            }
            finally
            {
                calculator.CalculateRequired -= recalculate;
                calculator.RefreshRequired -= refresh;
                propagateBook.Book.ContextRequired -= ctxRequired;
            }

            name = propagateBook.Book.PublicationInfo.Name;

            try
            {
                return getFile(multisheetMembers, state);
            }
            finally
            {
                state.ReleaseBookForSaveToExcel();
            }
        }

        public static byte[] GetMultisheetPdf(IDispatcherParameters param, out string name, out MvcWorkbook propagateBook)
        {
            return GetMultisheetFile(param, out name, out propagateBook, true, false, (multisheetMembers, state) =>
            {
                if (param.OfflinePdf)
                {
                    return GetOfflinePDF(param, multisheetMembers, state);
                }

                if (param.Controller.Book.FastPdf)
                {
                    return TalmeVio.Web.Site.FileRenderers.FastPdfRenderer.MergePdfsAndWritePageNumbers(state.PdfsForPdf, state.PageCount);
                }

                var pdfClosure = PdfRenderer.ConvertXpsToPdf(state.XpsesForPdf.SelectMany(s => s));
                return pdfClosure;
            });
        }

        public static byte[] GetMultisheetExcel(IDispatcherParameters param, out string name, out MvcWorkbook propagateBook)
        {
            return GetMultisheetFile(param, out name, out propagateBook, false, true, (multisheetMembers, state) =>
            {
                var workbook = state.GetWorkbookForSaveToExcel();
                workbook.Worksheets[0].Select();
                return workbook.SaveToMemory(param.Controller.Book.Workbook.FileFormat);
            });
        }

        public static byte[] GetMultisheetPowerPoint(IDispatcherParameters param, out string name, out MvcWorkbook propagateBook)
        {
            // We need to render the fileoutput at the end of each multisheet batch, hence the render and file seperated actions

            PowerPointRenderer render = new PowerPointRenderer(param.Controller.Context);

            var x = GetMultisheetFile(param, out name, out propagateBook, false, true, (multisheetMembers, state) =>
            {
                return render.GetFile();
            },
            // Render after each multisheet
            (propBook) => render.RenderPowerPoint(param.OpenWorkbooks, propBook.Book.Guid));
            
            name = render.Name;
            return x;
        }

        

        private static byte[] GetOfflinePDF(IDispatcherParameters param, Dictionary<Guid, List<string>> multisheetMembers, PropagateState state)
        {
            TalmeVio.Model.Mobile.OfflinePDF closureFile = new TalmeVio.Model.Mobile.OfflinePDF();
            foreach (var kv in multisheetMembers)
            {
                var slicer = (param.Controller.Book.AllDimensionSlicers.FirstOrDefault(s => s.Guid == kv.Key));
                var members = new List<TalmeVio.Model.Mobile.SlicerMember>();
                foreach (var m in kv.Value)
                {
                    string prop = null;
                    if (slicer.Report != null)
                        prop = param.DataEngine.GetMemberProp(slicer.Report.Connection, m, "MEMBER_CAPTION");
                    else
                    {
                        var tempSlicerHack = slicer as TalmeVio.Extensions.ISlicer;
                        if (tempSlicerHack.AvailableMembers.Any())
                        {
                            var matchingMember = tempSlicerHack.AvailableMembers.FirstOrDefault(mem => mem.UniqueName == m);
                            if (matchingMember != null)
                                prop = matchingMember.Caption;
                        }
                    }
                    members.Add(new TalmeVio.Model.Mobile.SlicerMember(m, prop ?? m));
                }
                closureFile.SlicerMembers.Add(members);
            }

            closureFile.FileKeys.AddRange(state.FileKeys);
            if (param.Controller.Book.FastPdf)
            {
                closureFile.Files.AddRange(state.PdfsForPdf);
            }
            else
            {
                foreach (var multiSheetSet in state.XpsesForPdf)
                {
                    var pdfSheetset = PdfRenderer.ConvertXpsToPdf(multiSheetSet);
                    closureFile.Files.Add(pdfSheetset);
                }
            }

            byte[] file = System.Text.Encoding.UTF8.GetBytes(closureFile.Xml);

            using (System.IO.MemoryStream outFile = new System.IO.MemoryStream())
            {
                using (System.IO.BufferedStream gZipStream = new System.IO.BufferedStream(new GZipStream(outFile, CompressionMode.Compress), 65536))
                {
                    gZipStream.Write(file, 0, file.Length);
                }
                return outFile.ToArray();
            }
        }

        private static MvcWorkbook CloneWebBookForPropagate(IDispatcherParameters param, WebBook book, RangeRenderType rt, out WebRenderer renderer)
        {
            var guid = Guid.NewGuid();

            var repository = new Web.Repository.Repository();
            string tmpWorkbookPath = null;
            // get a copy of the original book
            var bookxml = new UTF8Encoding().GetBytes(book.Xml);

            // get a copy of the original spreadsheet and add it to the repository
            byte[] excelXls = book.Workbook.SaveToMemory(book.Workbook.FileFormat);
            byte[] css = null;
            if (book.SupportFiles != null){
                if (book.SupportFiles.ContainsKey("workbook.css"))
                {
                    css = book.SupportFiles["workbook.css"];
                }
            }else if(!String.IsNullOrEmpty(book.CssFilePath)){
                css = System.IO.File.ReadAllBytes(repository.MapPath(book.CssFilePath));
            }
            
            tmpWorkbookPath = repository.AddReport(repository.PreviewDirectory, guid.ToString(), false, excelXls, bookxml, css);

            // Get the renderer
            renderer = new WebRenderer(param.Controller.Context);
            renderer.RenderType = rt;
            renderer.LoadReport(tmpWorkbookPath, param.ExtensionContext, false);
            renderer.Book.Guid = guid;
            renderer.Book.HasBeenPrepared = true;
            MvcWorkbook propagateBook = new MvcWorkbook(new WebBookController(renderer.Book));
            param.OpenWorkbooks.Add(guid, propagateBook);

            (renderer as WebRendererWS).ForceIgnorePagers = true;
            (renderer as WebRendererWS).UpdatePasswords();

            return propagateBook;
        }
        private static void Propagate_SlicerPopulationRequired(PropagateState state, TalmeVio.Controller.PropagateController.SlicerPopulateEventArgs e)
        {
            if (e.Slicer is DimensionSlicer)
            {
                var slicer = e.Slicer as DimensionSlicer;

                var origSlicer = state.Param.Renderer.Book.FindDimensionSlicer(slicer.Guid);
                if (origSlicer != null) slicer.SourceKeyType = origSlicer.SourceKeyType; //SSAS
                using (RendererEventHelper.AttachRendererEventHelper(state.Book, state.Renderer, state.Param.Controller.Context))// fire into orig context .. need't use orig context, just orig renderer
                {
                    state.Book.Controller.DimensionSlicerChanged(slicer, e.Members, e.Slicer.MembersSelectedCaptionOverride);
                }
            }
        }

        private static void Propagate_AfterMultiSheetSetComplete(PropagateState state, TalmeVio.Controller.PropagateController.MultiSheetSetEventArgs e)
        {
            List<WebSheet> sheets = new List<WebSheet>();
            List<WebSheet> forceNewWorksheets = new List<WebSheet>();
            if (state.FirstSheet)
            {
                var startSheets = state.Book.Book.PublicationOptions.MultisheetPropagateStartWorksheets.Select(sh => sh as WebSheet);
                forceNewWorksheets.AddRange(startSheets);
                sheets.AddRange(startSheets);
                state.FirstSheet = false;
            }
            if (e.Worksheets == null)
            {
                sheets.AddRange(state.Book.Book.PublicationOptions.MultisheetPropagateWorksheets.Select(sh => sh as WebSheet));
            }
            else
            {
                sheets.AddRange(state.Book.Book.WebSheets.Where(sh => e.Worksheets.Contains(sh.Name)).Select(sh => sh as WebSheet));
            }
            if (e.IsLastSet)
            {
                var sh = state.Book.Book.PublicationOptions.MultisheetPropagateEndWorksheets.Select(_sh => _sh as WebSheet);
                sheets.AddRange(sh);
                forceNewWorksheets.AddRange(sh);
            }

            if (state.ForPdf)
            {
                int pageCount;
                var sheetList = "sheets:" + string.Join(":", sheets.Select(ws => ws.Name));
                state.AddFileKey(string.Join("~", e.MultiSheetSet.Select(m => m.Value)));
                string filename;

                if (state.Book.Book.FastPdf)
                {
                    state.AddPdfForPdf(TalmeVio.Web.Site.FileRenderers.FastPdfRenderer.RenderPdf(state.Param.Controller.Context, Path.GetApplicationUrl(state.Param.Context.Request), state.Param.OpenWorkbooks, DateTime.Now, state.Book, sheetList, state.Param.PrintImgQuality, false, state.Param.TabID, out filename, state.PageCount, out pageCount));
                }
                else
                {
                    state.AddXpsForPdf(XpsRenderer.RenderXps(state.Param.Controller.Context, Path.GetApplicationUrl(state.Param.Context.Request), state.Param.OpenWorkbooks, DateTime.Now, state.Book, sheetList, state.Param.PrintImgQuality, false, state.Param.TabID, out filename, state.PageCount, out pageCount));
                }

                state.PageCount += pageCount;
            }
            if (state.ForSaveToExcel)
            {
                state.CurrentIndex++;
                foreach (var sheet in sheets)
                {
                    var sheetName = string.Join(", ", e.MultiSheetSet.Where(slicer => slicer.Key is DimensionSlicer).SelectMany(slicer => ((DimensionSlicer)slicer.Key).MembersSelectedCaptions));
                    // Initially check for captions, if no caption selected, use uniquenames if a report is assigned.
                    if (string.IsNullOrEmpty(sheetName))
                    {
                        sheetName = string.Join(", ", e.MultiSheetSet.Where(slicer => slicer.Key.Report != null)
                            .Select(slicer => state.Renderer.DataEngine.GetMemberProp(slicer.Key.Report.Connection, slicer.Value, "MEMBER_CAPTION")));
                    }
                    if(string.IsNullOrEmpty(sheetName) || forceNewWorksheets.Contains(sheet))
                    {
                        sheetName = sheet.Name;
                    }
                    state.AddWorksheetForSaveToExcel(sheet, sheetName);
                }
            }
        }

        private static void ReplaceRefErrors(Web.Mvc.Model.WebSheet existingSheet, Web.Mvc.Model.WebSheet newSheet)
        {
            newSheet.Workbook.Workbook.WorkbookSet.Calculate();
            foreach (var r in newSheet.Cells.FindAll("#REF!", null, FindLookIn.Formulas, TalmeVio.Model.LookAt.Whole, SearchOrder.ByRows, SearchDirection.Next, true))
            {
                if (((SpreadsheetGear.ValueError)(4)).Equals(r.Value))
                {
                    r.Value = existingSheet.Cells[r.Location].Value;
                }
            }
        }

        private static void RenderFixedSheetExcelXml(IDispatcherParameters param)
        {
            Model.Worksheet oldSheet = null;
            Model.PermissionAllowed oldPermission = (Model.PermissionAllowed)(-1);
            try
            {
                List<string> sheetsToRender = null;
                oldSheet = param.Controller.Book.ActiveWorksheet;
                oldPermission = param.Controller.Book.Permissions.IsAllowed[BookPermissions.SaveToExcel];
                if (param.X > -1 && param.Y > -1)
                {
                    Model.SpreadsheetFunctions.Link link;
                    if (!param.Controller.Book.FuncRuntime.TryGetLink(GetViewportOrActiveSheetName(param), param.X, param.Y, out link)) throw new ArgumentException("Could not find associated link information");
                    if (link?.Values != null) sheetsToRender = link.Values.Select(v => v.ToString()).ToList();
                }
                
                //for fixed it is a lot easier to hack the permissions on the book
                param.Controller.Book.Permissions.IsAllowed[BookPermissions.SaveToExcel] = PermissionAllowed.SaveToExcelFixed;

                RenderExcelXml(param, sheetsToRender);
            }
            finally
            {
                param.Controller.Book.Permissions.IsAllowed[BookPermissions.SaveToExcel] = oldPermission;
                param.Controller.Book.ActiveWorksheet = oldSheet;
            }
        }

        private static void RenderExcelXml(IDispatcherParameters param, IEnumerable<string> sheetsToRender = null)
        {
            DateTime dtStartTime = DateTime.Now;
            if (param.Controller.Book.Permissions.IsPermissionAllowed(BookPermissions.SaveToExcel, true) == false)
                throw new Exception("Save to Excel is not allowed.");

            RangeRenderType rangeType = RangeRenderType.ExcelLive;
            bool multisheet = false;

            UpdateChartPositions(param);

            switch (param.SaveMode.ToUpper())
            {
                case "FORMULAANDGRID":
                case "GRIDONLY":
                    {
                        if (param.Controller.Book.Permissions.IsPermissionAllowed(BookPermissions.SaveToExcelLive, true))
                        {
                            rangeType = RangeRenderType.ExcelLive;
                        }
                        else
                        {
                            rangeType = RangeRenderType.ExcelFixed;
                        }
                        break;
                    }
                case "MULTISHEET":
                    if (param.Controller.Book.PublicationOptions.MultisheetEnableSaveToExcel)
                    {
                        rangeType = RangeRenderType.ExcelFixed;
                        multisheet = true;
                    }
                    else
                    {
                        rangeType = RangeRenderType.ExcelFixed;
                    }
                    break;
                default:
                    rangeType = RangeRenderType.ExcelFixed;
                    break;
            }

            string fileName;

            byte[] excelXls;
            MvcWorkbook propagateBook = null;
            PropagateState state = null;

            var ctx = param.Context;
            EventHandler<EventArgsWithReturnValue<System.Web.HttpContext>> ctxRequired = (s, e) =>
            {
                e.Value = ctx; // Bit of annoying syntax but should avoid errors in future
            };

            try
            {
                if (multisheet)
                {
                    WebRenderer renderer;

                    var multisheetMembers = new Dictionary<Guid, List<string>>();
                    List<Dictionary<Guid, string>> customMultisheetMembers;
                    if (!TryGetCustomMultiSheetMembers(param, out customMultisheetMembers) &&
                    !TryGetMultisheetMembers(param, out multisheetMembers))
                    {
                        return;
                    }

                    propagateBook = CloneWebBookForPropagate(param, param.Controller.Book, rangeType, out renderer);

                    state = new PropagateState(param, propagateBook, renderer, false, true);

                    var calculator = new PropagateController(param.DataEngine, TalmeVio.View.WorkbookExtensions.CreateNewGridTitle);
                    calculator.SlicerPopulationRequired += (sender, e) => Propagate_SlicerPopulationRequired(state, e);
                    calculator.AfterMultiSheetSetComplete += (sender, e) =>
                    {
                        Propagate_AfterMultiSheetSetComplete(state, e);
                    };

                    EventHandler recalculate = (s,e) => renderer.Book.DirtyAll();
                    EventHandler refresh = (s, e) => (renderer as WebRendererWS).PrepareReport(new HashSet<string>(param.Controller.Book.PublicationOptions.MultisheetPropagateWorksheets.Select(ws => ws.Name)));
                    try
                    {
                        calculator.CalculateRequired += recalculate;
                        calculator.RefreshRequired += refresh;
                        propagateBook.Book.ContextRequired += ctxRequired;
                        calculator.PropagateMultisheet(propagateBook.Book, multisheetMembers, customMultisheetMembers);
                    }
                    finally
                    {
                        calculator.CalculateRequired -= recalculate;
                        calculator.RefreshRequired -= refresh;
                        propagateBook.Book.ContextRequired -= ctxRequired;
                    }

                    var workbook = state.GetWorkbookForSaveToExcel();
                    workbook.Worksheets[0].Select();
                    excelXls = workbook.SaveToMemory(param.Controller.Book.Workbook.FileFormat);             
                }
                else
                {
                    try
                    {
                        param.Controller.Book.ContextRequired += ctxRequired;
                        excelXls = param.Renderer.GetExcelXls(rangeType, sheetsToRender);
                    }
                    finally
                    {
                        param.Controller.Book.ContextRequired -= ctxRequired;
                    }
                }
            }
            finally
            {
                if (state != null) state.ReleaseBookForSaveToExcel();
                if (propagateBook != null)
                {
                    param.OpenWorkbooks.Remove(propagateBook.Book.Guid);

                    if (!String.IsNullOrWhiteSpace(propagateBook.Book.XmlFilePath))
                        new Web.Repository.Repository().DeleteFile(TalmeVio.Model.PublishedFiles.FileFormats.Workbook, propagateBook.Book.XmlFilePath);
                }
            }

            if (param.Controller.Book.WebDownloadFilename == null || string.IsNullOrEmpty(param.Controller.Book.WebDownloadFilename.Value))
            {
                if (param.Controller.Book.PublicationInfo != null && !string.IsNullOrEmpty(param.Controller.Book.PublicationInfo.Name))
                    fileName = param.Controller.Book.PublicationInfo.Name;
                else
                    fileName = "My Report";
            }
            else
            {
                if (param.Controller.Book.WebDownloadFilename.Value == "0")
                {
                    param.Controller.Book.Calculate();
                }
                fileName = param.Controller.Book.WebDownloadFilename.Value;
            }
            string extension = param.Controller.Book.Workbook.FileFormat.GetFileExtension();

            LogFileRender(param.Controller.Book, dtStartTime, DateTime.Now, rangeType);

            if (param.Context.Request.QueryString["vue"] == "Y")
            {
                WriteVueDownloadResponse(param.Context.Response, fileName, extension, excelXls); return;
            }

            Response.WriteAttachment(param.Context.Response, MimeTypes.GetMimeType(extension), fileName, extension, excelXls);
        }

        private static bool TryGetMultisheetMembers(IDispatcherParameters param, out Dictionary<Guid, List<string>> multisheetMembers)
        {
            return TryGetMultisheetMembers(param.MultisheetMembers, out multisheetMembers);
        }
        public static bool TryGetMultisheetMembers(string value, out Dictionary<Guid, List<string>> multisheetMembers)
        {
            multisheetMembers = new Dictionary<Guid, List<string>>();

            if (value == null) return false;

            foreach (var s in value.Split(System.Convert.ToChar(1)))
            {
                var members = s.Split(new[] { System.Convert.ToChar(2) }, StringSplitOptions.RemoveEmptyEntries);
                if (members.Length >= 2)
                {
                    Guid id;
                    if (!Guid.TryParse(members[0], out id)) return false;
                    multisheetMembers[id] = members.Skip(1).ToList();
                }
            }
            if (!multisheetMembers.Any(s => s.Value.Count > 0)) return false;
            return true;
        }

        private static bool TryGetCustomMultiSheetMembers(IDispatcherParameters param, out List<Dictionary<Guid, string>> multisheetMembers)
        {
            return TryGetCustomMultiSheetMembers(param.MultisheetMembers, out multisheetMembers);
        }
        public static bool TryGetCustomMultiSheetMembers(string value, out List<Dictionary<Guid, string>> multisheetMembers)
        {
            multisheetMembers = new List<Dictionary<Guid, string>>();

            if (value == null) return false;

            var sets = value.Split(System.Convert.ToChar(3));
            if (sets.Length == 0) return false;
            foreach (var set in sets)
            {
                var members = new Dictionary<Guid, string>();
                foreach (var item in set.Split(new[] { System.Convert.ToChar(1) }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = item.Split(new[] { System.Convert.ToChar(2) }, StringSplitOptions.RemoveEmptyEntries);
                    if (kv.Length != 2) return false;
                    var key = kv[0];
                    var value2 = kv[1];
                    Guid id;
                    if (!Guid.TryParse(key, out id)) return false;
                    members.Add(id, value2);
                }
                multisheetMembers.Add(members);
            }
            return true;
        }

        private static void RenderPowerPoint(IDispatcherParameters param)
        {
            DateTime dtStartTime = DateTime.Now;
            if (param.Controller.Book.Permissions.IsPermissionAllowed(BookPermissions.SaveToPowerPoint, false) == false) throw new Exception("Save to PowerPoint is not allowed.");
            var ctx = System.Web.HttpContext.Current; // I am trying to remove Propagate code 'references' to a web request, but pdf rendering is more awkward as it is both server side and blasted into an iframe

            EventHandler<EventArgsWithReturnValue<System.Web.HttpContext>> ctxRequired = (s, e) =>
            {
                e.Value = ctx; // Bit of annoying syntax but should avoid errors in future
            };

            MvcWorkbook propagateBook = null;
            string ppFilename;
            byte[] ppFile;

            try
            {

                param.Controller.Book.ContextRequired += ctxRequired;
                PowerPointRenderer render = new PowerPointRenderer(param.Controller.Context);
                if (!String.IsNullOrEmpty(param.MultisheetMembers))
                {
                    var multisheetMembers = new Dictionary<Guid, List<string>>();
                    List<Dictionary<Guid, string>> customMultisheetMembers;
                    if (!TryGetCustomMultiSheetMembers(param, out customMultisheetMembers) &&
                    !TryGetMultisheetMembers(param, out multisheetMembers))
                    {
                        return;
                    }

                    WebRenderer renderer;
                    propagateBook = CloneWebBookForPropagate(param, param.Controller.Book, RangeRenderType.None, out renderer);

                    PropagateState state = new PropagateState(param, propagateBook, renderer, false, true);

                    var calculator = new PropagateController(param.DataEngine, TalmeVio.View.WorkbookExtensions.CreateNewGridTitle);
                    calculator.SlicerPopulationRequired += (sender, e) => Propagate_SlicerPopulationRequired(state, e);
                    calculator.AfterMultiSheetSetComplete += (sender, e) =>
                    {
                        render.RenderPowerPointMultisheet(param.OpenWorkbooks, propagateBook.Book.Guid, e, state.FirstSheet);
                        state.FirstSheet = false;
                    };

                    EventHandler recalculate = (s, e) => renderer.Book.DirtyFormulae();
                    EventHandler refresh = (s, e) => (renderer as WebRendererWS).PrepareReport(new HashSet<string>(param.Controller.Book.PublicationOptions.MultisheetPropagateWorksheets.Select(ws => ws.Name)));

                    try
                    {
                        calculator.CalculateRequired += recalculate;
                        calculator.RefreshRequired += refresh;

                        propagateBook.Book.ContextRequired += ctxRequired;
                        calculator.PropagateMultisheet(propagateBook.Book, multisheetMembers, customMultisheetMembers);
                    }
                    finally
                    {
                        calculator.CalculateRequired -= recalculate;
                        calculator.RefreshRequired -= refresh;
                        propagateBook.Book.ContextRequired -= ctxRequired;
                    }
                }
                else
                {
                    render.RenderPowerPoint(param.OpenWorkbooks, param.TabID);
                }
                ppFile = render.GetFile();
                ppFilename = render.Name;
            }
            finally
            {
                param.Controller.Book.ContextRequired -= ctxRequired;
                if (propagateBook != null)
                {
                    param.OpenWorkbooks.Remove(propagateBook.Book.Guid);

                    if (!String.IsNullOrWhiteSpace(propagateBook.Book.XmlFilePath))
                        new Web.Repository.Repository().DeleteFile(TalmeVio.Model.PublishedFiles.FileFormats.Workbook, propagateBook.Book.XmlFilePath);
                }
            }

            LogFileRender(param.Controller.Book, dtStartTime, DateTime.Now, "powerpoint");
            
            if (param.Context.Request.QueryString["vue"] == "Y")
            {
                WriteVueDownloadResponse(param.Context.Response, ppFilename, ".pptx", ppFile); return;
            }

            Response.WriteAttachment(param.Context.Response, TalmeVio.MimeTypes.GetMimeType(".pptx"), ppFilename, ".pptx", ppFile);
        }

        private static void ActivatePictureLink(IDispatcherParameters param)
        {
            param.Controller.ActivatePictureLink(GetViewportOrActiveSheetName(param), param.MapName);
        }

        private static void ImageClick(IDispatcherParameters param)
        {
            var sheetName = GetViewportOrActiveSheetName(param);
            param.Controller.ImageClick(sheetName, param.IndexFrom);

        }
        private static void ImageClickWithSlicers(IDispatcherParameters param)
        {
            UpdateManualSlicers(param);
            ImageClick(param);

        }
        private static void ImageClickWithChanges(IDispatcherParameters param)
        {
            CellsEdited(param);
            ImageClick(param);

        }
        private static void LinkActivateDashboardLabel(IDispatcherParameters param)
        {
            param.Controller.HyperLinkActivate(param.Guid);
        }
        private static void LinkActivateDashboardTitleButton(IDispatcherParameters param)
        {
            var item = param.Controller.Book.ActiveWorksheet.Dashboard.Items[param.Guid];
            var btn = param.isFooter ? item.Footer.Buttons[param.X] : item.Title.Buttons[param.X];
            param.Controller.DashboardTitleButtonActivate(item, btn);
        }
        private static void LinkActivate(IDispatcherParameters param)
        {
            if (param.Recalc)
            {
                param.Controller.Book.Calculate();
            }
            param.Controller.HyperLinkActivate(GetViewportOrActiveSheetName(param), param.X, param.Y);
        }

        private static List<(Model.Range, string)> GetLinkUpdatedCellUndos(IDispatcherParameters param)
        {
            var cellwrites = GetCellWrites(param);
            return param.Controller.GetLinkUpdatedCellUndos(GetViewportOrActiveSheetName(param), param.X, param.Y, cellwrites);
        }

        private static void ExecuteLinkUpdatedCellUndos(IDispatcherParameters param, List<(Model.Range, string)> undos)
        {
            param.Controller.ExecuteLinkUpdatedCellUndos(undos);
        }

        private static void LinkActivateWithSlicersAndChanges(IDispatcherParameters param)
        {
            var undos = GetLinkUpdatedCellUndos(param);

            UpdateManualSlicers(param);
            CellsEdited(param);

            LinkActivate(param);

            ExecuteLinkUpdatedCellUndos(param, undos);
        }

        private static void LinkActivateWithSlicers(IDispatcherParameters param)
        {
            UpdateManualSlicers(param);

            LinkActivate(param);
        }

        private static void LinkExecuteScript(IDispatcherParameters param)
        {
            param.Controller.LinkExecuteScript(GetViewportOrActiveSheetName(param), param.X, param.Y, param.DataEngine);
        }

        private static void ButtonExecuteScript(IDispatcherParameters param)
        {
            var ctrlValues = param.FormControls.Split(Convert.ToChar(2));
            int ctrlId = Int32.Parse(ctrlValues[1]);
            var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(param.Formula);
            param.Controller.ButtonExecuteScript(GetViewportOrActiveSheetName(param), ctrlId, dict, param.DataEngine);
        }

        private static void UpdateManualSlicers(IDispatcherParameters param)
        {
            if (!String.IsNullOrEmpty(param.GuidString) && !String.IsNullOrEmpty(param.MemberUniqueNamesString))
            {
                var slicerGuids = param.GuidString.Split(Convert.ToChar(1));
                var membersStrings = param.MemberUniqueNamesString.Split(Convert.ToChar(1));
                var pubDescs = param.PubDesc.Split(Convert.ToChar(1));

                if (slicerGuids.Length > 0 && membersStrings.Length > 0)
                {
                    param.Controller.BeginCompositeAction("UpdateSlicers");
                    for (int sliceridx = 0; sliceridx < slicerGuids.Length; sliceridx++)
                    {
                        var slicerGuid = new Guid(slicerGuids[sliceridx]);
                        var members = membersStrings[sliceridx].Split(Convert.ToChar(2));
                        var pubDesc = pubDescs[sliceridx];
                        param.Controller.DimensionSlicerChanged((DimensionSlicer)param.Controller.Book.FindDimensionSlicer(slicerGuid), members, pubDesc);
                    }
                    param.Controller.EndCompositeAction();
                }
            }
        }

        private static void LinkActivateWithChanges(IDispatcherParameters param)
        {
            var cellwrites = GetLinkUpdatedCellUndos(param);

            CellsEdited(param);

            LinkActivate(param);

            ExecuteLinkUpdatedCellUndos(param, cellwrites);
        }

        private static void ChangeValidationIndex(IDispatcherParameters param)
        {
            param.Controller.ValidationSetOutput(GetViewportOrActiveSheetName(param), param.X, param.Y, Convert.ToInt32(param.FormControls));
        }

        private static void FormControlChange(IDispatcherParameters param)
        {
            CellsEdited(param);
            ChangeFormControls(param);
        }
        private static void ChangeFormControls(IDispatcherParameters param)
        {
            param.Controller.BeginCompositeAction("Button Clicked");
            try
            {
                string[] FormControlValueList = param.FormControls.Split(Convert.ToChar(1));
                foreach (var FormControlValues in FormControlValueList)
                {
                    string[] ControlValues = FormControlValues.Split(Convert.ToChar(2));
                    switch (ControlValues[0])
                    {
                        case "BTN":
                            ButtonClick(param, ControlValues);
                            break;

                        case "CB":
                            ChangeComboIndex(param, ControlValues);
                            break;

                        case "CHK":
                            ChangeCheckboxChecked(param, ControlValues);
                            break;

                        case "RDO":
                            ChangeRadioButtonChecked(param, ControlValues);
                            break;                      
                    }
                }
            }
            finally
            {
                param.Controller.EndCompositeAction();
            }
        }

        private static void ChangeComboIndex(IDispatcherParameters param, string[] ControlValues)
        {
            param.Controller.ComboBoxSetOutput(GetViewportOrActiveSheetName(param), Convert.ToInt32(ControlValues[1]), Convert.ToInt32(ControlValues[2]));
        }

        private static void ChangeCheckboxChecked(IDispatcherParameters param, string[] ControlValues)
        {
            param.Controller.CheckBoxSetChecked(GetViewportOrActiveSheetName(param), Convert.ToInt32(ControlValues[1]), ControlValues[2] == "1");
        }

        private static void ChangeRadioButtonChecked(IDispatcherParameters param, string[] ControlValues)
        {
            param.Controller.RadioButtonSetChecked(GetViewportOrActiveSheetName(param), Convert.ToInt32(ControlValues[1]), ControlValues[2] == "1");
        }

        private static void ButtonClick(IDispatcherParameters param, string[] ControlValues)
        {
            param.Controller.ButtonClick(GetViewportOrActiveSheetName(param), Convert.ToInt32(ControlValues[1]));
        }

        private static void UserEventClick(IDispatcherParameters param)
        {
            param.Controller.SheetClick(GetViewportOrActiveSheetName(param), param.X, param.Y);
        }

        private static void UserEventDoubleClick(IDispatcherParameters param)
        {
            param.Controller.SheetDoubleClick(GetViewportOrActiveSheetName(param), param.X, param.Y);
        }

        private static void DragDimension(IDispatcherParameters param)
        {
            var id = param.Guid;
            var grd = param.Controller.Book.GetGrid(id);
            int AxisFrom = param.AxisFrom, AxisTo = param.AxisTo, IndexFrom = param.IndexFrom, IndexTo = param.IndexTo;

            TalmeVio.Data.ReportDefinition.Axes axisFrom = Axis.AxisFromInt(AxisFrom);
            TalmeVio.Data.ReportDefinition.Axes axisTo = Axis.AxisFromInt(AxisTo);
            IndexFrom = DimensionIndex_ClientToServer(AxisFrom, IndexFrom, grd);
            IndexTo = DimensionIndex_ClientToServer(AxisTo, IndexTo, grd);
            if (param.DragAction == "swap")
            {
                param.Controller.GridSwapDimension(grd, axisFrom, axisTo, IndexFrom, IndexTo);
            }
            else
            {
                param.Controller.GridMoveDimension(grd, axisFrom, axisTo, IndexFrom, IndexTo);
            }
        }

        private static void MoveDimension(IDispatcherParameters param)
        {
            var id = param.Guid;
            var grd = param.Controller.Book.GetGrid(id);
            int AxisFrom = param.AxisFrom, AxisTo = param.AxisTo, IndexFrom = param.IndexFrom;

            TalmeVio.Data.ReportDefinition.Axes axisFrom = Axis.AxisFromInt(AxisFrom);
            TalmeVio.Data.ReportDefinition.Axes axisTo = Axis.AxisFromInt(AxisTo);
            IndexFrom = DimensionIndex_ClientToServer(AxisFrom, IndexFrom, grd);
            param.Controller.GridMoveDimension(grd, grd.Report.Axes[axisFrom].Dimensions[IndexFrom], axisTo);
        }

        private static void DrillMembers(IDispatcherParameters param)
        {
            var id = param.Guid;

            var grd = param.Controller.Book.GetGrid(id);

            bool expandLowestOnly;
            if (grd.Report.DrillMode == DrillModes.Expand)
                expandLowestOnly = false;
            else
                expandLowestOnly = true;

            List<GridMemberCell> selectedCells;

            using (var decoder = new DispatcherBase.GridUiViewDecoder(param, grd))
                selectedCells = decoder.GetSelectedMembers(expandLowestOnly);

            param.Controller.GridDrillMembers(grd, selectedCells);
        }

        private static void ExcludeMembers(IDispatcherParameters param)
        {
            var id = param.Guid;

            WebSheet sheet;
            Grid grd = param.Controller.Book.GetGrid(id, out sheet);
            var selectionRange = GetSelectedCells(param, sheet, grd);
            param.Controller.GridExcludeMembers(grd, selectionRange);
        }

        private static void DrillAcross(IDispatcherParameters param)
        {
            var id = param.Guid;

            WebSheet sheet;
            Grid grd = param.Controller.Book.GetGrid(id, out sheet);

            int AxisOppositeToSelectedMember = param.Axis,
                    DimensionIndex = param.Dimension,
                    MemberIndex = param.Member;

            DimensionIndex = DimensionIndex_ClientToServer(AxisOppositeToSelectedMember, DimensionIndex, grd);

            Axes axisOfSelectedMember = AxisOppositeToSelectedMember == 0 ? Axes.Y : Axes.X;

            string member, dimHier, levelUniqueName;
            using (var td = new DispatcherBase.GridUiViewDecoder(param, grd))
            {
                MemberInfo meminfo = td.GetMember(axisOfSelectedMember, ref DimensionIndex, MemberIndex);
                member = meminfo.UniqueName;
            }

            dimHier = param.Name;

            // if drillacross on root member the Level will not be set ...
            int lvlNo = param.Offset;
            if (lvlNo == -1)
                levelUniqueName = null;
            else
            {
                // ... there could be many Hier Levels that match 'lvlNo' but only the top most one is required
                var levels = param.DataEngine.GetHierLevels(grd.Report.Connection, dimHier);
                levelUniqueName = levels.First(l => int.Parse(l["LEVEL_NUMBER"], System.Globalization.CultureInfo.InvariantCulture) == lvlNo)["LEVEL_UNIQUE_NAME"];
            }
            param.Controller.GridDrillAcross(grd, dimHier, levelUniqueName, new string[] { member });
        }

        private static Range GetSelectedCells(IDispatcherParameters param, Model.Worksheet sheet, Grid grd)
        {
            Range selectionRange = null;
            using (var td = new DispatcherBase.GridUiViewDecoder(param, grd))
            {
                foreach (var p in td.GetSelectedCells())
                {
                    var r = sheet.Cells[p.Y, p.X];
                    if (r.IsInMerge) r = r.MergeArea;
                    if (selectionRange == null)
                        selectionRange = r;
                    else
                        selectionRange = selectionRange.Union(r);
                }
            }
            return selectionRange;
        }


        private static void ShowMemberSelector(IDispatcherParameters param)
        {
            var id = param.Guid;
            var grd = param.Controller.Book.ActiveWorksheet.Grids[id];

            int axis = param.Axis,
                DimIndex = param.Dimension;

            TalmeVio.Data.ReportDefinition.Axes axis1 = Axis.AxisFromInt(axis);

            DimIndex = DimensionIndex_ClientToServer(axis, DimIndex, grd);

            string Dimension = grd.Report.Axes[axis1].Dimensions[DimIndex].UniqueName;

            param.Context.Items["grid"] = grd;
            param.Context.Items["Populate"] = "Dimension";
            param.Context.Items["Dimension"] = Dimension;
            param.Context.Items["Sort"] = "Y";
            param.Context.Items["AggFunc"] = "Y"; // Should be gleamed from the thing itself ... this is legacy html checkbox value

            string transferTo = "MemberSelectPopUp.aspx?UseContext=Y";

            param.Context.Server.Transfer(transferTo, false);
        }

        private static void SelectMembers(IDispatcherParameters param)
        {
            var id = param.Guid;
            var grd = param.Controller.Book.GetGrid(id);
            int axis = param.Axis, dim = param.Dimension;

            TalmeVio.Data.ReportDefinition.Axes axis1 = Axis.AxisFromInt(axis);

            dim = DimensionIndex_ClientToServer(axis, dim, grd);
            Dimension newDim;
            using (var td = new DispatcherBase.GridUiViewDecoder(param, grd))
            {
                newDim = Web.Mvc.Model.Reporting.DimensionHelper.GetNewDimensionSelection(param.AllValues, param.DataEngine, param.Controller.Book, grd, grd.Report.Connection, grd.Report.Axes[axis1].Dimensions[dim]);
            }
            param.Controller.GridSelectMembers(grd, newDim);
        }

        private static void KeepOnly(IDispatcherParameters param)
        {
            var id = param.Guid;
            var grd = param.Controller.Book.GetGrid(id);
            List<GridMemberCell> cells;
            using (var td = new DispatcherBase.GridUiViewDecoder(param, grd))
            {
                cells = td.GetSelectedMembers();
            }
            param.Controller.GridKeepOnly(grd, cells);
        }

        private static void KeepAllExcept(IDispatcherParameters param)
        {
            var id = param.Guid;

            var grd = param.Controller.Book.GetGrid(id);
            List<GridMemberCell> cells;
            using (var td = new DispatcherBase.GridUiViewDecoder(param, grd))
            {
                cells = td.GetSelectedMembers();
            }
            param.Controller.GridKeepAllExcept(grd, cells);
        }

        private static void Drillthrough(IDispatcherParameters param)
        {
            var id = param.Guid;

            WebSheet ws;
            var grd = param.Controller.Book.GetGrid(id, out ws);
            var X = param.X;
            var Y = param.Y;

            var def = param.Controller.GridSetupForSelectedCell(grd, X, Y);

            Drillthrough(param, def);
        }

        private static void Drillthrough(IDispatcherParameters param, Grid grid)
        {
            Drillthrough(param,
                (book, sheet, p) => new TalmeVio.Web.Mvc.View.Tabular.WebDrillthroughSerialiser(param.DataEngine, grid, book, sheet, p));
        }

        private static void Drillthrough(IDispatcherParameters param, Connection conn, string[] Instructions)

        {
            var custinstructions = Instructions.Select(instr => param.DataEngine.CreateInstruction(conn, instr));
            Drillthrough(param,
                (book, sheet, p) => new TalmeVio.Web.Mvc.View.Tabular.WebDrillthroughSerialiser(param.DataEngine, conn, custinstructions.ToArray(), book, sheet, p));
        }

        private static void Drillthrough(
            IDispatcherParameters param,
            Func<WebBook, TalmeVio.Model.Worksheet, System.Drawing.Point, TalmeVio.Web.Mvc.View.Tabular.WebDrillthroughSerialiser> creator)
        {
            var book = WorkbookCreator.CreateNewBook(param.ExtensionContext, param.Renderer.Book.WindowInfo.Dpi);

            var ws = book.ActiveWorksheet;
            book.GetFormatSheet().Delete();

            var currentWorkbook = param.Renderer.Book;
            book.DefaultDrillthroughType = currentWorkbook.DefaultDrillthroughType;
            var oldFmtSheet = currentWorkbook.GetFormatSheet();
            oldFmtSheet.CopyAfter(ws, oldFmtSheet.Name, true);

            book.UpdateFormats();

            book.ActiveWorksheet = ws;

            if (param.Renderer.Book.CssFilePath != null)
                book.CssFilePathOverride = param.Renderer.Book.CssFilePath;
            byte[] bytes;
            //Quick fix to get css from current book
            if (param.Renderer.Book.SupportFiles != null && param.Renderer.Book.SupportFiles.TryGetValue("workbook.css", out bytes))
            {
                if (book.SupportFiles == null) book.SupportFiles = new Dictionary<string, byte[]>();

                if (!book.SupportFiles.ContainsKey("workbook.css"))
                    book.SupportFiles["workbook.css"] = bytes;
            }

            var serialiser = creator(book, ws, new System.Drawing.Point(0, 2));
            if (param.Count < 1)
                serialiser.MaxRows = AppSettings.DrillthroughDefaultMaxRows;
            else
                serialiser.MaxRows = param.Count;
            bool useApoInFront;
            if (!bool.TryParse(param.TopBottom, out useApoInFront))
                useApoInFront = false;
            serialiser.Table.UseApostropheInFrontOfStrings = useApoInFront;
            ws.Cells[0, 0].Value = "Drillthrough on " + serialiser.Connection.Cube.Value;

            serialiser.Serialise();

            if (param.Context.Request["isv9app"] == "true")
            {
                book.Workbook.Worksheets[ws.Name].UsedRange.Columns.AutoFit();
                param.Context.Response.Write(GetSheetXMLForApp(ws, 2, 0)); return;
            }

            MvcWorkbook mvcBook = new MvcWorkbook(new WebBookController(book));
            mvcBook.RenderMode = Browser.RenderModes.NoToolbar;
            param.OpenWorkbooks.Add(book.Guid, mvcBook);

            book.WindowInfo.DisplayToolbar = true;
            string transferTo = "../WebForm/WorkbookMain.aspx?tab=" + book.Guid.ToString() + "&inmainapp=false";

            param.Context.Server.Transfer(transferTo, false);

        }

        private static string GetSheetXMLForApp(Model.Worksheet sheet, int startrow, int startcol)
        {
            var grid = new TalmeVio.Model.Mobile.DataGrid();
            int RowCount = sheet.UsedRange.RowCount;
            int ColCount = sheet.UsedRange.ColumnCount;
            for (int i = startrow; i < RowCount; i++)
            {
                var mobileRow = new TalmeVio.Model.Mobile.DataRow();
                for (int j = startcol; j < ColCount; j++)
                {
                    var range = sheet.Cells[i, j];
                    var rangeVal = range.Value;
                    if (i == startrow)
                    {
                        var col = new TalmeVio.Model.Mobile.Column(((rangeVal == null) ? null : rangeVal.ToString()));
                        col.Width = (int)(range.Width);
                        grid.Columns.Add(col);
                    }
                    else
                    {
                        TalmeVio.Model.Mobile.DataCell dataCell = new TalmeVio.Model.Mobile.DataCell(rangeVal);
                        mobileRow.Cells.Add(dataCell);
                    }
                }
                if (mobileRow.Cells.Count > 0)
                    grid.Rows.Add(mobileRow);
            }
            return grid.Xml;
        }

        

        private static void ShowMemberPropertySelector(IDispatcherParameters param)
        {
            var id = param.Guid;

            Grid grd = param.Controller.Book.GetGrid(id);
            int Axis = param.Axis,
                    DimensionIndex = param.Dimension,
                    MemberIndex = param.Member;

            DimensionIndex = DimensionIndex_ClientToServer(Axis, DimensionIndex, grd);

            string transferTo = "MemberPropertiesPopUp.aspx";

            param.Context.Items["a"] = Axis.ToString();
            param.Context.Items["d"] = DimensionIndex.ToString();
            param.Context.Items["m"] = MemberIndex.ToString();
            param.Context.Items["grid"] = grd;

            param.Context.Server.Transfer(transferTo, false);
        }

        private static void SelectMemberProperties(IDispatcherParameters param)
        {
            var id = param.Guid;
            var grd = param.Controller.Book.GetGrid(id);
            TalmeVio.Data.ReportDefinition.Axes ax;
            int Axis = param.Axis,
                    DimensionIndex = param.Dimension,
                    MemberIndex = param.Member;

            DimensionIndex = DimensionIndex_ClientToServer(Axis, DimensionIndex, grd);

            ax = Axis == 0 ? Axes.Y : Axes.X;

            string[] memberProps = null;
            if (!String.IsNullOrEmpty(param.MemberProps))
                memberProps = param.MemberProps.Split(Convert.ToChar(1));

            string member;
            using (var td = new DispatcherBase.GridUiViewDecoder(param, grd))
            {
                member = td.GetMember(ax, ref DimensionIndex, MemberIndex).UniqueName;
            }
            TalmeVio.Data.ReportDefinition.Dimension dim = grd.Report.Axes[ax].Dimensions[DimensionIndex];

            string levelUniqueName = param.DataEngine.GetMemberProp(grd.Report.Connection, member, "LEVEL_UNIQUE_NAME");

            param.Controller.GridSelectMemberProperties(grd, dim, levelUniqueName, memberProps);
        }

        private static void RemoveMemberProperty(IDispatcherParameters param)
        {
            var id = param.Guid;
            var grd = param.Controller.Book.GetGrid(id);
            Axes ax;
            int Axis = param.Axis,
                    DimensionIndex = param.Dimension,
                    MemberIndex = param.Member;

            DimensionIndex = DimensionIndex_ClientToServer(Axis, DimensionIndex, grd);

            ax = Axis == 0 ? Axes.Y : Axes.X;

            Dimension dim = grd.Report.Axes[ax].Dimensions[DimensionIndex];

            param.Controller.GridRemoveMemberProperty(grd, dim, MemberIndex);
        }

        public static void GridActiveCellTracking(IDispatcherParameters param)
        {
            int X = param.X;
            int Y = param.Y;

            TalmeVio.Model.Grid grid = param.Controller.Book.GetGrid(param.Guid);

            param.Controller.GridSetActiveCellTracking(grid, X, Y);

            if (grid.ActiveCellApplyFormat)
            {
                param.Controller.Book.GridRefreshModes[grid] = Grid.RefreshMode.FormatRanges;
            }
        }

        public static void BreakoutGrid(IDispatcherParameters param)
        {
            var grd = param.Controller.Book.GetGrid(param.Guid);
            string Dimension = param.DimensionName;
            int SelectionType = param.SelectionType,
                Count = param.Count,
                MemberOffset = param.Offset;

            int X = param.X;
            int Y = param.Y;
            bool topbottom = param.TopBottom == "true",
                mode = param.Mode == "true";

            var obj = new CurrentMember();
            var sel = new MemberSelection(obj, (MemberSelectionType)SelectionType , MemberOffset);

            var selections = new MemberSelectionCollection("selections");
            selections.Add(sel);

            Grid newGrid = BreakoutGridAction(param.DataEngine, param.Controller, grd, Dimension, selections, topbottom, mode, Count, X, Y);

            WebBook newBook = WorkbookCreator.CreateNewBookWithGrid(param.ExtensionContext, param.Renderer.Book.WindowInfo.Dpi, newGrid);
            MvcWorkbook mvcBook = new MvcWorkbook(new WebBookController(newBook));
            mvcBook.RenderMode = Browser.RenderModes.NoToolbar;
            param.OpenWorkbooks.Add(newBook.Guid, mvcBook);

            newBook.WindowInfo.DisplayToolbar = true;    //with the V2 client we always enable the toolbar as we have more options than just the design toolbar
            string transferTo = "../WebForm/WorkbookMain.aspx?tab=" + newBook.Guid.ToString() + "&inmainapp=false";

            param.Context.Server.Transfer(transferTo, false);
        }

        public static Grid BreakoutGridQuick(DataEngine de, IWebBookController controller, Guid GridID, int X, int Y)
        {
            var grid = controller.Book.GetGrid(GridID);
            return BreakoutGridQuick(de, controller, grid, X, Y, grid.QuickBreakoutDef);
        }


        public static Grid BreakoutGridQuick(DataEngine de, IWebBookController controller, Guid GridID, int X, int Y, BreakoutDefinition BreakoutDef)
        {
            var grid = controller.Book.GetGrid(GridID);
            return BreakoutGridQuick(de, controller, grid, X, Y, BreakoutDef);
        }

        private static Grid BreakoutGridQuick(DataEngine de, IWebBookController controller, Grid grid, int X, int Y, BreakoutDefinition BreakoutDef)
        {
            if (BreakoutDef.IsValid == false) return null;
            
            return BreakoutGridAction(de, controller, grid, BreakoutDef.HierarchyUniqueName, BreakoutDef.MemberSelections, BreakoutDef.DoTop, BreakoutDef.ExcludeZero, BreakoutDef.Count, X, Y);

        }

        private static Grid BreakoutGridAction(DataEngine de, IWebBookController controller, Grid grid, string Hierarchy, MemberSelectionCollection selections, bool DoTop, bool ExcludeZero, int Count, int X, int Y)
        {
            Grid newGrid = grid.Clone(de, controller.Book);

            //explicitly want to do this before breakout so no rows/cols present
            controller.Book.UpdateConnection(newGrid.Report);

            controller.GridBreakout(newGrid, Hierarchy, selections, DoTop, ExcludeZero, Count, X, Y);

            newGrid.AutoFitColumns = true;
            newGrid.Position = new System.Drawing.Point(0, 0);

            //change the display of the new grid so that it does not include client side attributes (which won't be null ie. breakout wont be active)
            newGrid.HideColumnMembers = false;
            newGrid.HideRowMembers = false;
            newGrid.Report.ClientCalculatedMembers.Clear();
            newGrid.WritebackOptions.AllowWriteback = false;

            return newGrid;
        }

        private static Grid BreakoutSmallMultipleQuick(IDispatcherParameters param)
        {
            var smallMultipleChart = param.Controller.Book.FindSmallMultipleChart(param.Guid);
            return param.Controller.SmallMultipleBreakoutToSheet(smallMultipleChart, param.MemberList, null);
        }

        private static Grid BreakoutSmallMultipleCustom(IDispatcherParameters param)
        {
            var pos = param.Offset;

            var obj = new CurrentMember();
            var sel = new MemberSelection(obj, (MemberSelectionType)param.SelectionType, pos);

            var selections = new MemberSelectionCollection("selections");
            selections.Add(sel);

            var BreakoutDef = new BreakoutDefinition()
            {
                HierarchyUniqueName = param.DimensionName,
                DoTop = param.TopBottom == "true",
                ExcludeZero = param.Mode == "true",
                Count = param.Count }; 
            BreakoutDef.MemberSelections.AddRange(selections);

            var smallMultipleChart = param.Controller.Book.FindSmallMultipleChart(param.Guid);

            return param.Controller.SmallMultipleBreakoutToSheet(smallMultipleChart, param.MemberList, BreakoutDef);
        }

        private static void SmallMultiplePointClick(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int page = param.X, section = param.Y;
            var axis = param.Axis;
            var dim = param.Dimension;
            bool append = param.Mode == "toggle";

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            CheckSmallMultipleChartArea(chart, ref page, ref section);
            param.Controller.SmallMultiplePointClick(chart, append, page, section, axis, dim);
        }

        private static void SmallMultipleDragSelect(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int page = param.X, section = param.Y;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            CheckSmallMultipleChartArea(chart, ref page, ref section);

            bool append;
            IEnumerable<DataPointInfo> points;
            if (param.Mode == "reset")
            {
                append = false;
                points = Enumerable.Empty<DataPointInfo>();
            }
            else
            {
                append = param.Mode == "toggle";

                var vs = param.Values;
                points = param.Controller.SmallMultipleGetPoints(chart, page, section, vs[0], vs[1], vs[2], vs[3]);
            }

            param.Controller.SmallMultipleDragSelect(chart, append, points);
        }
        private static void SmallMultipleAreaClick(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int page = param.X, section = param.Y;

            var append = param.Mode == "toggle";

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            CheckSmallMultipleChartArea(chart, ref page, ref section);
            param.Controller.SmallMultipleAreaClick(chart, append, page, section);
        }

        private static void SmallMultipleLegendClick(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            var series = param.XList;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            param.Controller.SmallMultipleLegendClick(chart, series);
        }

        private static void SmallMultipleBackgroundClick(IDispatcherParameters param)
        {
            var chartId = param.Guid;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            param.Controller.SmallMultipleBackgroundClick(chart);
        }

        private static void SmallMultipleAreaDrillInto(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int page = param.X, section = param.Y;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            CheckSmallMultipleChartArea(chart, ref page, ref section);

            param.Controller.SmallMultipleAreaDrillInto(chart, page, section);
        }

        private static void SmallMultiplePointDrillInto(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int member = param.Member;
            int dimension = param.Dimension;
            int page = param.X, section = param.Y;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            CheckSmallMultipleChartArea(chart, ref page, ref section);

            param.Controller.SmallMultiplePointDrillInto(chart, member, dimension, page, section);
        }

        private static void SmallMultipleCategoryDrillInto(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int pageIndex = param.X;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            param.Controller.SmallMultipleCategoryDrillInto(chart, pageIndex);
        }

        private static void SmallMultipleTitleDrillInto(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            var axis = Axis.AxisFromInt(param.Axis);
            int memberIndex = param.Member;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            param.Controller.SmallMultipleTitleDrillInto(chart, axis, memberIndex);
        }

        private static void SmallMultipleSeriesDrillInto(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int memberIndex = param.Member;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            param.Controller.SmallMultipleSeriesDrillInto(chart, memberIndex);
        }

        private static void SmallMultipleClearDrills(IDispatcherParameters param)
        {
            var chartId = param.Guid;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            param.Controller.SmallMultipleClearDrills(chart);
        }

        private static void SmallMultipleAreaKeepOnly(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int page = param.X, section = param.Y;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            CheckSmallMultipleChartArea(chart, ref page, ref section);

            param.Controller.SmallMultipleAreaKeepOnly(chart, page, section);
        }

        private static void SmallMultipleTitleKeepOnly(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            var axis = Axis.AxisFromInt(param.Axis);
            int memberIndex = param.Member;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            param.Controller.SmallMultipleTitleKeepOnly(chart, axis, memberIndex);
        }

        private static void SmallMultipleSeriesKeepOnly(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int memberIndex = param.Member;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            param.Controller.SmallMultipleSeriesKeepOnly(chart, memberIndex);
        }

        private static void SmallMultipleCategoryKeepOnly(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int memberIndex = param.Member;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            param.Controller.SmallMultipleCategoryKeepOnly(chart, memberIndex);
        }

        private static void SmallMultipleAreaKeepAllExcept(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int page = param.X, section = param.Y;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            CheckSmallMultipleChartArea(chart, ref page, ref section);

            param.Controller.SmallMultipleAreaKeepAllExcept(chart, page, section);
        }

        private static void SmallMultipleTitleKeepAllExcept(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            var axis = Axis.AxisFromInt(param.Axis);
            int memberIndex = param.Member;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            param.Controller.SmallMultipleTitleKeepAllExcept(chart, axis, memberIndex);
        }

        private static void SmallMultipleSeriesKeepAllExcept(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int memberIndex = param.Member;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            param.Controller.SmallMultipleSeriesKeepAllExcept(chart, memberIndex);
        }

        private static void SmallMultipleCategoryKeepAllExcept(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            int memberIndex = param.Member;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);
            if (chart.DataSourceType != DataSourceTypes.Cube) return;

            param.Controller.SmallMultipleCategoryKeepAllExcept(chart, memberIndex);
        }

        private static void SmallMultipleUndo(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);

            param.Controller.SmallMultipleUndo(chart);
        }

        private static void SmallMultipleRedo(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);

            param.Controller.SmallMultipleRedo(chart);
        }

        private static void SmallMultipleClearSelections(IDispatcherParameters param)
        {
            var chartId = param.Guid;
            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(chartId);

            param.Controller.SmallMultipleClearSelections(chart);
        }

        /// <summary>
        /// If the 'slicer members' in a small multiple has been changed from the client-server publish version
        /// and there is less members in the new version then it is possible for the small multiple to have an old (notionally out of
        /// range) value for page selection ... this can happen (for instance if the client has marked page as '-1' [ALL] and then
        /// the slicer member count (which forms the pages) is reduced so that we now have 2 pages ... the client has marked page
        /// as ALL: technically it is now OUT OF RANGE because there is now only 2 pages: 0 and 1 so we just attempt to rectify things
        /// by setting page to '-1' (ALL) ... this obviously is just a preventative mechanism and the preferred method would be for the client
        /// to send less members during the drag select.
        /// </summary>
        private static void CheckSmallMultipleChartArea(SmallMultipleChart chart, ref int page, ref int section)
        {
            if (chart.IsWrappingOn
                    && chart.RetrievedMembers != null
                    && chart.RetrievedMembers.Count > 2
                    && chart.RetrievedMembers[2] != null
                    && chart.RetrievedMembers[2].Count > 0
                    && chart.RetrievedMembers[2][0] != null
                    && page >= chart.RetrievedMembers[2][0].Count)
            {
                page = section = -1;
            }
        }

        private static void SmallMultipleSelectMemOK(IDispatcherParameters param)
        {
            var id = param.Guid;

            var chart = (SmallMultipleChart)param.Controller.Book.FindSmallMultipleChart(id);

            int AxisWithDimension = param.Axis, Dimension = param.Dimension;
            Axes axis = Axis.AxisFromInt(AxisWithDimension);            

            TalmeVio.Data.ReportDefinition.Dimension newDim = Web.Mvc.Model.Reporting.DimensionHelper.GetNewDimensionSelection(param.AllValues, param.DataEngine, param.Controller.Book, chart, chart.Report.Connection, chart.Report.Axes[axis].Dimensions[Dimension]);

            param.Controller.SmallMultipleChartSelectMembers(chart, newDim);
        }

        private static void TreemapDrill(IDispatcherParameters param)
        {
            var id = param.Guid;

            var treemap = (Treemap)param.Controller.Book.FindTreemap(id);
            var members = param.MemberList;

            param.Controller.TreemapDrillInto(treemap, members);
        }

        private static void TreemapAreaClick(IDispatcherParameters param)
        {
            var id = param.Guid;

            var treemap = (Treemap)param.Controller.Book.FindTreemap(id);
            var members = param.MemberList;

            param.Controller.TreemapAreaClick(treemap, members);
        }

        private static void TreemapUndo(IDispatcherParameters param)
        {
            var id = param.Guid;
            var treemap = (Treemap)param.Controller.Book.FindTreemap(id);

            param.Controller.TreemapUndo(treemap);
        }

        private static void TreemapRedo(IDispatcherParameters param)
        {
            var id = param.Guid;
            var treemap = (Treemap)param.Controller.Book.FindTreemap(id);

            param.Controller.TreemapRedo(treemap);
        }

        private static void TreemapClearSelections(IDispatcherParameters param)
        {
            var id = param.Guid;
            var treemap = (Treemap)param.Controller.Book.FindTreemap(id);

            param.Controller.TreemapClearSelections(treemap);
        }

        private static void SelectFormulaMembers(IDispatcherParameters param)
        {
            var Xs = param.XList;
            var Ys = param.YList;
            var dataEngineKeys = param.GuidString.Split(Convert.ToChar(1));
            var Dimensions = param.DimensionName.Split(Convert.ToChar(1));

            var sheetname = GetViewportOrActiveSheetName(param);
            for (int i = 0; i < Xs.Length; i++)
            {
                int x = Xs[i], y = Ys[i];
                string dataEngineKey = dataEngineKeys[i];
                string Dimension = Dimensions[i];

                Dimension dim = new Dimension();
                dim.UniqueName = Dimension + Convert.ToChar(1).ToString() + i.ToString();

                TalmeVio.Web.Mvc.Model.Reporting.DimensionHelper.RecreateDimension(param.AllValues, param.DataEngine, param.Controller.Book, null, param.Controller.Book.Connections[Convert.ToInt32(dataEngineKey)], dim);

                List<string> mems = new List<string>();
                foreach (var mem in dim.MemberSelections)
                {
                    mems.Add(mem.Item.UniqueName);
                }

                param.Controller.CellSetFormulaMemberLookup(sheetname, x, y, mems);
            }
        }

        private static void FormulaFlexExpand(IDispatcherParameters param)
        {
            int X = param.X,
                Y = param.Y;
            int DimensionIndex = param.Member;
            string sheetName = GetViewportOrActiveSheetName(param);

            param.Controller.FormulaFlexExpand(sheetName, X, Y, DimensionIndex);
        }

        private static void FormulaFlexDrill(IDispatcherParameters param)
        {
            int X = param.X,
                Y = param.Y;
            string Dimension = param.DimensionName;
            string sheetName = GetViewportOrActiveSheetName(param);

            param.Controller.FormulaFlexDrill(sheetName, X, Y, Dimension);
        }

        private static void EditFormulae(IDispatcherParameters param)
        {
            var Xs = param.XList;
            var Ys = param.YList;
            var Formulae = param.Formula.Split(Convert.ToChar(1));

            var sheetname = GetViewportOrActiveSheetName(param);
            for (int i = 0; i < Xs.Length; i++)
            {
                int x = Xs[i], y = Ys[i];
                string formula = Formulae[i];

                param.Controller.CellSetFormula(sheetname, x, y, formula);
            }
        }

        private static void ShowGridOptions(IDispatcherParameters param)
        {
            var id = param.Guid;

            string transferTo = "../Webform/GridPropertiesPopUp.aspx";
            param.Context.Items["grid"] = param.Controller.Book.ActiveWorksheet.Grids[id];
            param.Context.Server.Transfer(transferTo, false);
        }

        private static void SetGridOptions(IDispatcherParameters param)
        {
            var id = param.Guid;
            TalmeVio.Model.Grid grd = param.Controller.Book.ActiveWorksheet.Grids[id];
            string options = param.GridOptions;

            param.Controller.GridSetOptions(grd, options);
        }

        private static void GridSort(IDispatcherParameters param)
        {
            var id = param.Guid;

            TalmeVio.Model.Grid grd = param.Controller.Book.ActiveWorksheet.Grids[id];
            TalmeVio.Data.ReportDefinition.Axes axis = Axis.AxisFromInt(param.Axis);
            bool sortAscending, SortByMeasure;
            string mode = param.Mode;
            switch (mode)
            {
                case "Asc":
                default:
                    sortAscending = true;
                    SortByMeasure = true;
                    break;
                case "Desc":
                    sortAscending = false;
                    SortByMeasure = true;
                    break;
                case "AscBrk":
                    sortAscending = true;
                    SortByMeasure = false;
                    break;
                case "DescBrk":
                    sortAscending = false;
                    SortByMeasure = false;
                    break;
            }

            param.Controller.GridSort(grd, axis, param.Member, sortAscending, SortByMeasure);
        }

        private static void GridRank(IDispatcherParameters param)
        {
            var id = param.Guid;

            TalmeVio.Model.Grid grd = param.Controller.Book.ActiveWorksheet.Grids[id];
            TalmeVio.Data.ReportDefinition.Axes axis = Axis.AxisFromInt(param.Axis);

            param.Controller.GridRank(grd, axis, param.Member, param.TopBottom == "top", param.Count);
        }

        private static void GridFilter(IDispatcherParameters param)
        {
            var id = param.Guid;

            TalmeVio.Model.Grid grd = param.Controller.Book.ActiveWorksheet.Grids[id];
            TalmeVio.Data.ReportDefinition.Axes axis = Axis.AxisFromInt(param.Axis);

            param.Controller.GridFilter(grd, axis, param.Member, GetOperator(param.Mode), param.Value);
        }

        internal static TalmeVio.ComparisonOperators GetOperator(string op)
        {
            switch (op)
            {
                case "e":
                    return ComparisonOperators.EqualTo;
                case "lt":
                    return ComparisonOperators.LessThan;
                case "lte":
                    return ComparisonOperators.LessThanOrEqualTo;
                case "gt":
                    return ComparisonOperators.GreaterThan;
                case "gte":
                    return ComparisonOperators.GreaterThanOrEqualTo;
                case "ne":
                    return ComparisonOperators.NotEqualTo;
                default:
                    throw new ArgumentException("ComparisonOperators GetOperator");
            }
        }

        private static void GridClearSetFunctions(IDispatcherParameters param)
        {
            var id = param.Guid;

            TalmeVio.Model.Grid grd = param.Controller.Book.ActiveWorksheet.Grids[id];
            TalmeVio.Data.ReportDefinition.Axes axis = Axis.AxisFromInt(param.Axis);

            param.Controller.GridClearSetFunctions(grd, axis, param.Member);
        }

        private static void GridSubtotal(IDispatcherParameters param)
        {
            var id = param.Guid;
            var grd = param.Controller.Book.GetGrid(id);

            var axis = param.Axis;
            var dimension = param.Dimension;
            var aggFuncString = param.Mode;

            dimension = DimensionIndex_ClientToServer(axis, dimension, grd);

            Axes ax;
            if (axis == 0) ax = Axes.Y;
            else ax = Axes.X;

            AggregateTypes aggFunc;
            switch (aggFuncString)
            {
                case "Sum":
                    aggFunc = AggregateTypes.Sum;
                    break;
                case "Avg":
                    aggFunc = AggregateTypes.Average;
                    break;
                case "Max":
                    aggFunc = AggregateTypes.Max;
                    break;
                case "Min":
                    aggFunc = AggregateTypes.Min;
                    break;
                case "None":
                    aggFunc = AggregateTypes.None;
                    break;
                case "Aggregate":
                    aggFunc = AggregateTypes.Default;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            param.Controller.GridSetSubtotal(grd, ax, dimension, aggFunc);
        }

        private static void DesignReport_Grid(IDispatcherParameters param)
        {
            DesignReport(param, "DesignReport.aspx");
        }
        private static void DesignReport_Layout(IDispatcherParameters param)
        {
            DesignReport(param, "DesignReportLayout.aspx");
        }
        private static void DesignReport_Link(IDispatcherParameters param)
        {
            DesignReport(param, "DesignReportLink.aspx");
        }
        private static void DesignReport(IDispatcherParameters param, string Url)
        {
            var id = param.Guid;
            TalmeVio.Model.Grid grid = param.Controller.Book.GetGrid(id);
            if (grid != null)
            {
                param.Controller.Book.GridChanged(grid);

                var mode = param.Mode == "GRID" ? "DESIGN_GRID" : "DESIGN_SHEET";
                param.SetDesignVariables(true, param.TabID, id, mode, "", "");
                param.Context.Server.Transfer(Url,false);
            }
        }

        private static void HideDimension(IDispatcherParameters param)
        {
            var id = param.Guid;
            var grd = param.Controller.Book.GetGrid(id);

            var axis = param.Axis;
            var dimension = param.Dimension;
            Axes ax = Axis.AxisFromInt(axis);
            dimension = DimensionIndex_ClientToServer(axis, dimension, grd);

            param.Controller.GridHideDimesion(grd, ax, dimension, true);
        }

        private static void ChartChangeSeriesType(IDispatcherParameters param)
        {
            var ix = param.ID;
            var newType = TalmeVio.Enum.ParseEnum<System.Web.UI.DataVisualization.Charting.SeriesChartType>(param.ChartType);
            param.Controller.ChartChangeType(GetViewportOrActiveSheetName(param), ix, newType);

        }

        private static void DeleteChart(IDispatcherParameters param)
        {
            var ix = param.ID;
            var sheetName = GetViewportOrActiveSheetName(param);
            param.Controller.ChartDelete(sheetName, ix);
        }

        private static void ChartToggle3D(IDispatcherParameters param)
        {
            var ix = param.ID;
            var sheetName = GetViewportOrActiveSheetName(param);
            param.Controller.ChartToggle3D(sheetName, ix);
        }

        private static void ChartToggleValueLabels(IDispatcherParameters param)
        {
            var ix = param.ID;
            var sheetName = GetViewportOrActiveSheetName(param);
            param.Controller.ChartToggleValueLabels(sheetName, ix);
        }

        private static void ChartsShowAll(IDispatcherParameters param)
        {
            var sheetName = GetViewportOrActiveSheetName(param);
            param.Controller.ChartShowAll(sheetName);
        }

        private static void ChartChangeLegendType(IDispatcherParameters param)
        {
            var sheetName = GetViewportOrActiveSheetName(param);
            var ix = param.ID;
            var newType = TalmeVio.Enum.ParseEnum<TalmeVio.Web.Mvc.Model.WebChart.LegendTypes>(param.LegendType);
            param.Controller.ChartChangeLegendType(sheetName, ix, newType);
        }

        private static void ChartArea(IDispatcherParameters param)
        {
            var chartdesc = param.ChartArea.Split(Convert.ToChar(1));

            Guid gridId = param.Guid;

            Grid grd = param.Controller.Book.GetGrid(gridId);
            switch (chartdesc[0])
            {
                case "ALL": //All
                    param.Controller.GridChartAddAll(grd);
                    break;
                case "LEVEL": //LevelX
                    {
                        var levels = new Dictionary<string, int>();

                        for (int idx = 1; idx < chartdesc.Length; idx++)
                        {
                            var levelValues = chartdesc[idx].Split(Convert.ToChar(2));
                            var hierarchy = levelValues[0];
                            var level = Convert.ToInt32(levelValues[1]);
                            if (level > -1) levels.Add(hierarchy, level);
                        }

                        param.Controller.GridChartAddLevel(grd, levels);
                        break;
                    }

                case "LOWEST": //Lowest
                    param.Controller.GridChartAddLowest(grd);
                    break;
                case "HIGHEST": //Highest
                    param.Controller.GridChartAddHighest(grd);
                    break;
                default:
                    throw new Exception("Unknown chart area type.");
            }

            grd.Charts[grd.Charts.Count - 1].MaxSeries = AppSettings.MaxChartSeries;
        }

        private static void ChangeSheet(IDispatcherParameters param)
        {
            param.Controller.SheetActivate(param.SheetIndex);
        }

        public static byte[] CreateForRepository(IDispatcherParameters param)
        {
            return (byte[])SaveToRepository(param, true);
        }

        private static void SaveToRepository(IDispatcherParameters param)
        {
            SaveToRepository(param, false);
        }

        
        private static object SaveToRepository(IDispatcherParameters param, bool readFile)
        {
            object returnValue;
            string tempFilePath = param.Context.Server.MapPath(Web.Path.CombinePath("/temp/" + Guid.NewGuid().ToString() + ".xls"));
            try
            {
                var book = param.Controller.Book;
                var reportName = param.PubName;
                var reportDesc = param.PubDesc;
                var path = param.PubPath;
                var mode = param.Mode;
                book.PublicationInfo.Name = reportName;
                book.PublicationInfo.Description = reportDesc;
                book.PublicationInfo.DatePublished = DateTime.Now;
                book.PublicationInfo.PublishedBy = param.UserData == null ? "" : param.UserData.DisplayName;

                byte[] bookxml;

                UTF8Encoding ue = new UTF8Encoding();
                using (TalmeVio.Xml.Serialization.SerialisableObject.BeginPersisting())
                {
                    bookxml = ue.GetBytes(book.Xml);
                }

                book.Workbook.SaveAs(tempFilePath, book.Workbook.FileFormat);
                byte[] excelXls = System.IO.File.ReadAllBytes(tempFilePath);

                if (mode == "SharePoint")
                {
                    // save onto sharepoint
                                        
                    byte[] css;
                    if (book.SupportFiles == null){
                        var repository = new Web.Repository.Repository();
                        css = System.IO.File.ReadAllBytes(repository.MapPath(repository.TalmeVioDirectory + "/FormatSheet.css"));
                    }else book.SupportFiles.TryGetValue("workbook.css", out css);

                    var supportFiles = book.SupportFiles == null ? null : book.SupportFiles.Where(file => file.Key != "workbook.css").Select(file => Tuple.Create(file.Key, file.Value));
                    string extension = book.Workbook.FileFormat.GetFileExtension();
                    var spClient = new TalmeVio.Controller.SharepointController(System.Web.HttpContext.Current.Server.MapPath(Web.Path.CombinePath("/temp")));

                    if (System.Web.VirtualPathUtility.GetExtension(path).ToLower() == ".xl3wbz")
                    {
                        // the path ends a file name
                        path = path.Substring(0, path.LastIndexOf('/'));
                    }

                    if (readFile)
                    {
                        returnValue = spClient.CreateWorkbook(Web.Core.AppSettings.SharePointServerUrl, reportName, path, excelXls, bookxml, css, supportFiles, reportDesc, extension);
                    }
                    else
                    {
                        spClient.UploadWorkbook(Web.Core.AppSettings.SharePointServerUrl, reportName, path, excelXls, bookxml, css, supportFiles, reportDesc, extension);
                        returnValue = null;
                    }
                }
                else
                {
                    // save to repository
                    var repository = new TalmeVio.Web.Repository.Repository();

                    byte[] css = null;
                    if (book.SupportFiles != null && book.SupportFiles.ContainsKey("workbook.css"))
                    {
                        css = book.SupportFiles["workbook.css"];
                    }else if(!String.IsNullOrEmpty(book.CssFilePath)){
                        css = System.IO.File.ReadAllBytes(repository.MapPath(book.CssFilePath));
                    }
                    if ((System.Web.VirtualPathUtility.GetExtension(path).ToLower() == ".xml"))
                    {
                        // the path ends a file name
                        path = path.Substring(0, path.LastIndexOf('/'));
                    }

                    string repositoryPath = repository.AddReport(path, reportName, false, excelXls, bookxml, css);
                    book.SetFilePath(repositoryPath);
                    returnValue = null;
                }
                book.ReadOnly = false;
            }
            finally
            {
                if (System.IO.File.Exists(tempFilePath)) System.IO.File.Delete(tempFilePath);
            }

            return returnValue;
        }

        private static void AddCalculatedMember(IDispatcherParameters param)
        {

        }

        private static void AddClientCalculation(IDispatcherParameters param)
        {
            var grdId = param.Guid;
            var grd = param.Controller.Book.GetGrid(grdId);

            var axis = Axis.AxisFromInt(param.Axis);
            var phIndex = param.phIndex;
            var phBeforeAfter = param.phBeforeAfter == "true";
            var phTitle = param.phTitle;
            var phFormatString = param.phFormatString;
            string phFormula = param.phFormula;
            var pinMember = param.phPinMem.Split(Convert.ToChar(1));

            using (var dec = new DispatcherBase.GridUiViewDecoder(param, grd))
            {
                phFormula = DispatcherBase.ResolveFormula(param.DataEngine, phFormula, grd, axis, pinMember);
            }

            if (phIndex == -1)
            {
                param.Controller.GridAddPlaceholder(grd, pinMember, phBeforeAfter, phTitle, phFormula);
            }
            else
            {
                param.Controller.GridUpdatePlaceholder(grd, phIndex, phBeforeAfter, phTitle, phFormula);
            }

            if (!String.IsNullOrEmpty(phFormatString))
            {
                var hierarchies = new List<string>();
                var members = new List<string>();
                var fmt = new TalmeVio.Model.CellFormat();
                fmt.NumberFormat = phFormatString;
                hierarchies.Add("TalmeVioCalculation");
                members.Add(phTitle);
                param.Controller.AddSliceHighlight(hierarchies, members, null, fmt);
            }
        }

        private static void DeleteClientCalculation(IDispatcherParameters param)
        {
            var grdId = param.Guid;
            var grd = param.Controller.Book.GetGrid(grdId);

            var phIndex = param.phIndex;

            param.Controller.GridRemovePlaceHolder(grd, grd.Report.ClientCalculatedMembers[phIndex].UniqueName);
        }

        private static void FormatData(IDispatcherParameters param)
        {
            var id = param.Guid;
            var formatString = param.phFormatString;

            param.Controller.Book.GetGrid(id);
            param.Controller.SetDataNumberFormat(formatString);
        }

        private static void FormatMember(IDispatcherParameters param)
        {
            var id = param.Guid;
            var axis = Axis.AxisFromInt(param.Axis);
            var dimensions = param.DimensionList;
            var memberIndex = param.Member;
            var formatString = param.phFormatString;

            var grd = param.Controller.Book.GetGrid(id);
            var hierarchies = new List<string>();
            var members = new List<string>();

            using (var td = new DispatcherBase.GridUiViewDecoder(param, grd))
            {
                var reportAxis = grd.Report.Axes[axis];
                foreach (var dimension in dimensions)
                {
                    int dimensionIndex = dimension;
                    var member = td.GetMember(axis, ref dimensionIndex, memberIndex);
                    hierarchies.Add(reportAxis.Dimensions[dimensionIndex].UniqueName);
                    if (member.MemberType == TalmeVio.Data.MemberInfo.MemberTypes.ClientCalculation)
                        members.Add(member.UniqueName);
                    else
                        members.Add(member.Caption);

                    if (member.MemberType != TalmeVio.Data.MemberInfo.MemberTypes.Member) break;
                }
            }

            FormatMember(param, grd, hierarchies, members, formatString);
        }

        private static void FormatMember(IDispatcherParameters param, Grid grd, List<string> Hierarchies, List<string> Members, string Format)
        {
            var fmt = new TalmeVio.Model.CellFormat();
            fmt.NumberFormat = Format;
            param.Controller.AddSliceHighlight(Hierarchies, Members, null, fmt);
        }

        private static void ClientEvent(IDispatcherParameters param)
        {
            var sender = param.Context.Request.QueryString["xl3_ajax_sender"];
            param.Controller.FireClientEvent(sender);
        }

        private static void SetComment(IDispatcherParameters param)
        {
            var sheetName = GetViewportOrActiveSheetName(param);
            int x = param.X, y = param.Y;
            var comment = param.Context.Server.UrlDecode(param.Comment);
            param.Controller.CellAddComment(sheetName, x, y, comment);
        }

        private static void QueryTableRefresh(IDispatcherParameters param)
        {
            var sheetName = GetViewportOrActiveSheetName(param);
            int x = param.X, y = param.Y;
            param.Controller.QueryTableRefresh(sheetName, x, y);
        }

        private static void SetConnectionsPasswords(IDispatcherParameters param)
        {
            if (String.IsNullOrEmpty(param.NamePasswords)) return;

            foreach (var namePassword in param.NamePasswords.Split(Convert.ToChar(1)))
            {
                var values = namePassword.Split(Convert.ToChar(2));
                int id = Convert.ToInt32(values[0]);
                var conn = param.Controller.Book.Connections.Find(c => c.Id == id);
                UserPassword.SetStoredPassword(param.UserPasswords, conn, values[1], values[2]);
            }
            param.Renderer.UpdatePasswords(false, false);
        }

        private static void SetDBConnectionsPasswords(IDispatcherParameters param)
        {
            if (String.IsNullOrEmpty(param.NamePasswords)) return;

            foreach (var namePassword in param.NamePasswords.Split(Convert.ToChar(1)))
            {
                var values = namePassword.Split(Convert.ToChar(2));
                var connectionId = new Guid(values[0]);
                foreach (WebSheet sheet in param.Controller.Book.WebSheets)
                {
                    foreach (TalmeVio.Web.Mvc.Model.QueryTable queryTable in sheet.QueryTables)
                    {
                        if (queryTable.DbConnection.Guid == connectionId)
                        {
                            UserPassword.SetStoredPassword(param.DBUserPasswords, queryTable.DbConnection.ToRelationalConnection(), values[1], values[2]);
                        }
                    }
                }
                param.Renderer.UpdatePasswords(false, false);
            }
        }

        internal static void CellsEdited(IDispatcherParameters param)
        {
            var cellwrites = GetCellWrites(param);
            var gridwrites = GetGridWrites(param);
            PerformEdits(param, cellwrites, gridwrites);
        }

        private static List<Tuple<string, int, int, string>> GetCellWrites(IDispatcherParameters param)
        {
            var cellwrites = new List<Tuple<string, int, int, string>>();
            var editedCells = param.EditedCells;
            if (!String.IsNullOrEmpty(editedCells))
            {
                foreach (var edit in editedCells.Split(Convert.ToChar(1)))
                {
                    var parts = edit.Split(Convert.ToChar(2));
                    var address = parts[0].Split('?');
                    var coordinates = address[1].Split(',');
                    var value = parts[1];
                    int x = Convert.ToInt32(coordinates[0]);
                    int y = Convert.ToInt32(coordinates[1]);
                    cellwrites.Add(Tuple.Create(address[0], x, y, value));
                }
            }
            return cellwrites;
        }

        private static List<Tuple<Grid, int, int, string>> GetGridWrites(IDispatcherParameters param)
        {
            var gridwrites = new List<Tuple<Grid, int, int, string>>();
            var writes = param.GridWrites;
            if (!String.IsNullOrEmpty(writes))
            {
                foreach (var write in writes.Split(Convert.ToChar(1)))
                {
                    var parts = write.Split(Convert.ToChar(2));
                    var indexes = parts[0].Split(',');
                    int sheetIndex = Convert.ToInt32(indexes[0]);
                    int gridIndex = Convert.ToInt32(indexes[1]);
                    var grid = param.Controller.Book.Worksheets[sheetIndex].Grids[gridIndex];
                    int x = Convert.ToInt32(indexes[2]);
                    int y = Convert.ToInt32(indexes[3]);
                    var value = parts[1];
                    gridwrites.Add(Tuple.Create(grid, x, y, value));
                }
            }
            return gridwrites;
        }

        private static void MultipleCellEdited(IDispatcherParameters param)
        {
            var rows = SplitPastedText(param.EditedCells);
            var cellwrites = new List<Tuple<string, int, int, string>>();
            var gridwrites = new List<Tuple<Grid, int, int, string>>();
            var sheetName = GetViewportOrActiveSheetName(param);

            for (int row = 0; row < rows.Length; row++)
            {
                var cells = rows[row];
                for (int col = 0; col < cells.Length; col++)
                {
                    int x = param.X + col;
                    int y = param.Y + row;
                    var value = cells[col];
                    Grid grid;
                    if (param.Controller.Book.ActiveWorksheet.TryGetGrid(new System.Drawing.Point(x, y), out grid))
                    {
                        gridwrites.Add(Tuple.Create(grid, x, y, value));
                    }
                    else if (!param.Controller.Book.ActiveWorksheet.Cells[y, x].Locked)
                    {
                        cellwrites.Add(Tuple.Create(sheetName, x, y, value));
                    }
                }
            }
            PerformEdits(param, cellwrites, gridwrites);
        }

        private static void MultipleGridCellEdited(IDispatcherParameters param)
        {
            var rows = SplitPastedText(param.EditedCells);
            var cellwrites = new List<Tuple<string, int, int, string>>();
            var gridwrites = new List<Tuple<Grid, int, int, string>>();
            var grid = param.Controller.Book.ActiveWorksheet.Grids[param.Guid];

            for (int row = 0; row < rows.Length; row++)
            {
                var cells = rows[row];
                for (int col = 0; col < cells.Length; col++)
                {
                    int x = param.X + col;
                    int y = param.Y + row;
                    gridwrites.Add(Tuple.Create(grid, x, y, cells[col]));
                }
            }
            PerformEdits(param, cellwrites, gridwrites);
        }

        private static string[][] SplitPastedText(string txt)
        {
            return txt.TrimEnd('\n').Split('\n').Select(line => line.Split('\t')).ToArray();
        }

        private static void PerformEdits(IDispatcherParameters param, List<Tuple<string, int, int, string>> cellwrites, List<Tuple<Grid, int, int, string>> gridwrites)
        {
            bool cellWritebackCreated;
            StandardCellsEdited(param, cellwrites, gridwrites, out cellWritebackCreated);
            bool gridWritebackCreated;
            WritebackGrid(param, gridwrites, out gridWritebackCreated);

            if (cellWritebackCreated || gridWritebackCreated)
            {
                bool writesCompleted = param.Controller.Book.WritebackManager.HasOutstandingWrites ? TryWaitForWrites(param) : true;
                if (writesCompleted)
                {
                    param.Controller.Book.DirtyAll(false);
                }
            }
        }

        private static void GridActionItem(IDispatcherParameters param)
        {
            var id = param.Guid;
            var grd = param.Controller.Book.GetGrid(id);
            if (grd.ActiveCellTracking)
            {
                GridActiveCellTracking(param);
                param.Controller.Book.Calculate();
            }

            int actionIndex = int.Parse(param.Action.Replace("GridActionItem", ""));
            if (actionIndex < grd.ActionList.RowCount)
            {
                var actionCell = grd.ActionList[actionIndex, 0];
                var value = actionCell.Value;
                bool hasAction = value != null && !value.ToString().IsNullOrEmpty();
                if (hasAction)
                {
                    param.Controller.HyperLinkActivate(actionCell.Worksheet.Name, actionCell.Column, actionCell.Row);
                }
            }
        }

        private static void DataEntryCancel(IDispatcherParameters param)
        {
            foreach (Model.Worksheet sheet in param.Controller.Book.Worksheets)
            {
                foreach (var grid in sheet.Grids)
                {
                    if (grid.OfflineWrites.Any())
                    {
                        grid.OfflineWrites.Clear();
                        grid.WrittenCells.Clear();
                    }
                }
                foreach (var table in sheet.Tables)
                {
                    if (table.DataEntryOptions.PendingChanges.Any())
                    {
                        table.DataEntryOptions.PendingChanges.Clear();
                    }
                }
            }
            param.Controller.Book.DirtyAll(false);
        }

        private static void DataEntrySave(IDispatcherParameters param)
        {
            var dataEntryController = new TalmeVio.Controller.WorkbookDataEntryController(param.Controller.Book);
            var warnings = new List<string>();
            var errors = new List<string>();
            dataEntryController.IsWorkbookValid(warnings, errors);

            if (string.Equals(param.Action, "SoftOK", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Clear();
            }

            var messages = warnings.Concat(errors).ToList();
            if (messages.Any())
            {
                foreach (var message in messages)
                {
                    param.Controller.AddMessage(new UIMessage(LoggedException.ExceptionSeverity.Warning, message));
                }
                return;
            }

            if (dataEntryController.OnBeforeSave())
            {
                param.Controller.Book.Calculate();
            }

            bool written = param.Controller.WriteBackOfflineChanges();
            DataEntryTablesCommitChanges(param);

            if (written)
            {
                bool writesCompleted = param.Controller.Book.WritebackManager.HasOutstandingWrites ? TryWaitForWrites(param) : true;
                if (writesCompleted)
                {
                    if (dataEntryController.OnAfterSave())
                    {
                        param.Controller.Book.Calculate();
                    }
                    param.Controller.Book.DirtyAll(false);
                }
            }
        }

        private static void DataEntryTablesCommitChanges(IDispatcherParameters param)
        {
            var tables = param.Controller.Book.WebSheets
                .SelectMany(ws => ws.Tables)
                .Where(tbl => tbl.EnableDataEntry && tbl.DataEntryOptions.PendingChanges.Any());

            if (!tables.Any()) return;

            var messages = new List<string>();
            foreach (var tbl in tables)
            {
                var sheet = param.Controller.Book.WebSheets.First(ws => ws.Tables.Contains(tbl));
                new TalmeVio.Web.Mvc.Controller.TableDataEntryController(tbl, param.DataEngine, sheet).CommitChanges(messages);
                param.Controller.Book.TableChanged(tbl);
            }

            foreach (var message in messages)
            {
                param.Controller.AddMessage(new UIMessage(LoggedException.ExceptionSeverity.Warning, message));
            }
        }

        private static bool TryWaitForWrites(IDispatcherParameters param)
        {
            int remaining = TalmeVio.Model.WritebackManager.WritebackTimeout;
            foreach (var write in param.Controller.Book.WritebackManager.Writes)
            {
                if (write.Result != null && !write.Result.IsCompleted)
                {
                    var stopwatch = new System.Diagnostics.Stopwatch();
                    stopwatch.Start();
                    bool completed = write.Result.AsyncWaitHandle.WaitOne(remaining, false);
                    stopwatch.Stop();
                    remaining -= (int)stopwatch.ElapsedMilliseconds;
                    if (!completed) return false;
                }
                if (remaining <= 0) return false;
            }
            return true;
        }

        private static void StandardCellsEdited(IDispatcherParameters param, List<Tuple<string, int, int, string>> CellDefs, List<Tuple<Grid, int, int, string>> gridwrites, out bool WritebackCreated)
        {
            WritebackCreated = false;
            if (CellDefs.Count == 0 && gridwrites.Count == 0) return;

            var sheetNames = new List<string>();
            var xs = new List<int>();
            var ys = new List<int>();
            var values = new List<object>();
            var spreadMethods = new List<string>();
            var weightExpressions = new List<string>();
            IFormatProvider culture = param.Controller.Book.CurrentCulture;

            foreach (var cellDef in CellDefs)
            {
                var sheetName = GetViewportOrActiveSheetName(param, cellDef.Item1);
                int x = cellDef.Item2;
                int y = cellDef.Item3;
                var value = cellDef.Item4;

                var webSheet = param.Controller.Book.WebSheets[sheetName];
                bool isLookupRw = webSheet.Worksheet.Cells[y, x].Formula.IndexOf("xl3lookuprw", StringComparison.InvariantCultureIgnoreCase) > -1;
                bool isWriteback = false;
                WebCellInfo cellInfo;
                if (CellGrid.TryGetValue(webSheet.CellGrid, y, x, out cellInfo))
                {
                    isWriteback = cellInfo.CellContentType.HasFlag(WebCellInfo.CellContentTypes.Writeback);
                }

                if (isLookupRw || isWriteback)
                {
                    double number;
                    object writeValue = value;
                    if (double.TryParse(value, System.Globalization.NumberStyles.Any, culture, out number))
                    {
                        writeValue = number;
                    }
                    sheetNames.Add(sheetName);
                    xs.Add(x);
                    ys.Add(y);
                    values.Add(writeValue);
                    spreadMethods.Add(param.Controller.Book.WritebackOptions.SpreadMethod);
                    weightExpressions.Add(param.Controller.Book.WritebackOptions.WeightExpression);
                }
                else
                {
                    param.Controller.CellSetFormulaOrDataValidationValue(sheetName, x, y, value);
                }
            }

            if (param.Controller.Book.DataEntryOptions.EnableDataEntry)
            {
                foreach (var gridwrite in gridwrites)
                {
                    var grid = gridwrite.Item1;
                    if (grid.WritebackOptions.EntryMode == WritebackEntryMode.OffGrid)
                    {
                        var sheet = grid.Location.Worksheet;
                        var origin = grid.GetDataOrigin();
                        param.Controller.CellSetFormulaOrDataValidationValue(sheet.Name, origin.X + gridwrite.Item2, origin.Y + gridwrite.Item3, gridwrite.Item4);
                    }
                }
            }

            if (sheetNames.Count > 0)
            {
                param.Controller.WriteBackFormulae(sheetNames, xs, ys, values, spreadMethods, weightExpressions);
                WritebackCreated = true;
            }
        }

        private static void WritebackGrid(IDispatcherParameters param, List<Tuple<Grid, int, int, string>> GridDefs, out bool WritebackCreated)
        {
            WritebackCreated = false;
            if (GridDefs.Count == 0) return;

            var grids = new List<Grid>();
            var xs = new List<int>();
            var ys = new List<int>();
            var values = new List<object>();
            var spreadMethods = new List<string>();
            var weightExpressions = new List<string>();
            IFormatProvider culture = param.Controller.Book.CurrentCulture;

            foreach (var gridDef in GridDefs)
            {
                double number;
                object value = null;
                if (double.TryParse(gridDef.Item4, System.Globalization.NumberStyles.Any, culture, out number))
                {
                    value = number;
                }
                else if (DatabaseCapabilities.Enabled(param.DataEngine, gridDef.Item1.Report.Connection, DatabaseCapabilities.Capabilities.WritebackText))
                {
                    value = gridDef.Item4;
                }
                grids.Add(gridDef.Item1);
                xs.Add(gridDef.Item2);
                ys.Add(gridDef.Item3);
                values.Add(value);
                spreadMethods.Add(gridDef.Item1.WritebackOptions.SpreadMethod);
                weightExpressions.Add(gridDef.Item1.WritebackOptions.WeightExpression);
            }

            if (grids.Count > 0)
            {
                using (new DispatcherBase.GridUiMultiViewDecoder(param, grids))
                {
                    param.Controller.WriteBackGrids(grids, xs, ys, values, spreadMethods, weightExpressions);
                }

                IEnumerable<Grid> writtenGrids = grids.Distinct();
                if (param.Controller.Book.DataEntryOptions.EnableDataEntry)
                {
                    writtenGrids = writtenGrids.Where(g => g.WritebackOptions.EntryMode == WritebackEntryMode.OnGrid);
                }
                WritebackCreated = writtenGrids.Any();
                foreach (var grid in writtenGrids)
                {
                    param.Controller.Book.GridRefreshModes[grid] = Grid.RefreshMode.UpdateNumbers;
                }
            }
        }

        private static void MapMarkerClick(IDispatcherParameters param)
        {
            var id = param.Guid;
            var mapName = param.MapName;
            var uniqueName = param.UniqueName;
            var map = param.Controller.Book.GetMap(id);
            param.Controller.MapMarkerClick(map, mapName, uniqueName);
        }

        private static void MapPolygonClick(IDispatcherParameters param)
        {
            var id = param.Guid;
            var mapName = param.MapName;
            var uniqueName = param.UniqueName;
            var map = param.Controller.Book.GetMap(id);
            param.Controller.MapPolygonClick(map, mapName, uniqueName);
        }

        private static void MapClearSelections(IDispatcherParameters param)
        {
            var id = param.Guid;
            var map = param.Controller.Book.GetMap(id);
            param.Controller.MapClearSelections(map);
        }

        private static void MapLatLngsClick(IDispatcherParameters param)
        {
            var id = param.Guid;
            var mapName = param.MapName;
            var latLngsJson = param.UniqueName;
            var map = param.Controller.Book.GetMap(id);
            var latLngs = JsonConvert.DeserializeObject<TalmeVio.Model.Map.LatLng[]>(latLngsJson);
            param.Controller.MapLatLngsClick(map, mapName, latLngs);
        }

        private static void TableSort(IDispatcherParameters param)
        {
            var id = param.Guid;
            var table = param.Controller.Book.ActiveWorksheet.Tables[id];
            if (param.Mode == "clear")
            {
                param.Controller.TableSortClear(table);
                return;
            }
            int column = param.Dimension;
            var direction = param.Mode == "asc" ? SortingDirection.Ascending : SortingDirection.Descending;
            param.Controller.TableSort(table, column, direction);
        }

        private static void TablePivot(IDispatcherParameters param)
        {
            var id = param.Guid;
            var table = param.Controller.Book.ActiveWorksheet.Tables[id];
            int column = param.Dimension;
            param.Controller.TableTogglePivot(table, column);
        }

        private static void SelectTableMembers(IDispatcherParameters param)
        {
            var id = param.Guid;
            var table = param.Controller.Book.ActiveWorksheet.Tables[id];

            if (table.Query is TalmeVio.Data.ReportDefinition.Report)
            {
                int axis = param.Axis, dim = param.Dimension;
                Axes axis1 = Axis.AxisFromInt(axis);
                Dimension newDim = Web.Mvc.Model.Reporting.DimensionHelper.GetNewDimensionSelection(param.AllValues, param.DataEngine, param.Controller.Book, table, table.Report.Connection, table.Report.Axes[axis1].Dimensions[dim]);
                param.Controller.TableSelectMembers(table, newDim);
                return;
            }

            if (table.Query is TalmeVio.Data.TabularDefinition.TabularReport)
            {
                var names = param.DimensionName.Split(Convert.ToChar(1));
                var tableName = names[0];
                var columnName = names[1];
                var tabularReport = (TalmeVio.Data.TabularDefinition.TabularReport)table.Query;

                if (param.Mode == "hierarchy")
                {
                    var hierarchySelection = Web.Mvc.Model.Reporting.TabularHelper.GetNewHierarchyColumnSelection(param.AllValues, param.DataEngine, param.Controller.Book, tabularReport, tableName, columnName);
                    param.Controller.HierarchySelectMembers(table, tableName, columnName, hierarchySelection);
                    return;
                }

                var columnSelection = Web.Mvc.Model.Reporting.TabularHelper.GetNewTableColumnSelection(param.AllValues, param.DataEngine, param.Controller.Book, tabularReport, tableName, columnName);
                param.Controller.TableSelectMembers(table, tableName, columnName, columnSelection);
            }
        }

        private static void AddTableCalculation(IDispatcherParameters param)
        {
            var id = param.Guid;
            var table = param.Controller.Book.GetTable(id);

            var phIndex = param.phIndex;
            var phBeforeAfter = param.phBeforeAfter == "true";
            var phTitle = param.phTitle;
            string phFormula = param.phFormula;

            phFormula = DispatcherBase.ResolveFormula(param.DataEngine, phFormula, table);

            if (phIndex == -1)
            {
                int columnIndex = int.Parse(param.phPinMem, System.Globalization.CultureInfo.InvariantCulture);
                var fieldName = table.SpreadsheetColumns[columnIndex].FieldName;
                param.Controller.TableAddPlaceholder(table, fieldName, phBeforeAfter, phTitle, phFormula);
                return;
            }

            param.Controller.TableUpdatePlaceholder(table, phIndex, phBeforeAfter, phTitle, phFormula);
        }

        private static void DeleteTableCalculation(IDispatcherParameters param)
        {
            var id = param.Guid;
            var table = param.Controller.Book.GetTable(id);
            var phIndex = param.phIndex;

            var column = table.SpreadsheetColumns[phIndex] as TalmeVio.Model.Table.CalculatedRowsetColumn;
            if (column != null)
            {
                param.Controller.TableRemovePlaceHolder(table, column.CalculationGuid);
            }
        }

        private static void DrillTableDown(IDispatcherParameters param)
        {
            var id = param.Guid;
            var table = param.Controller.Book.GetTable(id);
            int x = param.X, y = param.Y;
            param.Controller.TableDrillDown(table, x, y);
        }

        private static void DrillTableUp(IDispatcherParameters param)
        {
            var id = param.Guid;
            var table = param.Controller.Book.GetTable(id);
            int x = param.X;
            param.Controller.TableDrillUp(table, x);
        }

        private static void PagerChanged(IDispatcherParameters param)
        {
            var id = param.Guid;
            var pager = param.Controller.Book.FindPager(id);
            var mode = param.Mode;

            int page;
            if (int.TryParse(mode, out page))
            {
                param.Controller.SetPagerPage(pager, page);
                return;
            }
            param.Controller.ShiftPagerPage(pager, mode);
        }

        private static void EditableTableRowAction(IDispatcherParameters param, bool add)
        {
            var sheetName = GetViewportOrActiveSheetName(param);
            var sheet = param.Controller.Book.WebSheets[sheetName];
            var pt = new System.Drawing.Point(param.X, param.Y);

            var table = sheet.Tables.First(t => t.Areas.Any(a => a.Contains(pt)));
            var controller = new TalmeVio.Web.Mvc.Controller.TableDataEntryController(table, param.DataEngine, sheet);
            if (add)
            {
                controller.HandleAddRow();
                return;
            }
            controller.HandleDeleteRow(sheet.Cells[pt]);
        }

        private static void ExtensionUIButtonClicked(IDispatcherParameters param)
        {
            param.Renderer.Book.FireIWorkbookToolbarButtonClick(param.Guid, param.UniqueName);
        }

        private static void ExtensionDialogOK(IDispatcherParameters param)
        {
            param.Renderer.Book.FireIWorkbookDialogClose(param.Mode, param.Formula);
        }

        private static void PageViewportOverlayClick(IDispatcherParameters param)
        {
            var viewport = param.Controller.Book.ActiveWorksheet.PagedViewports[param.Guid];
            param.Controller.PageViewportOverlayActivate(viewport, viewport.Overlays[param.X]);
        }

        private static void PowerBIOutputChanged(IDispatcherParameters param)
        {
            var powerBI = param.Controller.Book.FindPowerBI(param.Guid);
            var filters = JsonConvert.DeserializeObject<TalmeVio.Model.PowerBI.Json.Filter[]>(param.Items);
            param.Controller.PowerBIOutputChanged(powerBI, filters);
        }

        private static void WidgetChanged(IDispatcherParameters param)
        {
            var widgetContainer = param.Controller.Book.FindWidgetContainer(param.Guid);
            var value = param.Formula;
            param.Controller.WidgetChanged(widgetContainer, value);
        }

        private static void RepeaterDrillDown(IDispatcherParameters param)
        {
            var repeater = param.Controller.Book.ActiveWorksheet.Repeaters[param.Guid];
            Model.SpreadsheetFunctions.Link link;
            param.Controller.Book.QueryClient.TryGetLink(repeater.GetWorksheetName(), param.X, param.Y, out link);
            param.Controller.RepeaterDrillDown(repeater, param.phIndex, link);
        }

        private static void RepeaterUndo(IDispatcherParameters param)
        {
            var id = param.Guid;
            var repeater = (WebRepeater)param.Controller.Book.FindRepeater(id);
            param.Controller.RepeaterUndo(repeater);
        }

        private static void RepeaterRedo(IDispatcherParameters param)
        {
            var id = param.Guid;
            var repeater = (WebRepeater)param.Controller.Book.FindRepeater(id);
            param.Controller.RepeaterRedo(repeater);
        }

        private static void EditSUBNM(IDispatcherParameters param)
        {
            param.Controller.EditSUBNM(GetViewportOrActiveSheetName(param), param.X, param.Y, param.MemberUniqueNamesString);
        }

        internal static void RefreshPage(IDispatcherParameters param)
        {
        }

        internal static void RecalculateAll(IDispatcherParameters param)
        {
            param.Controller.Book.DirtyAll();
        }

        internal static void Undo(IDispatcherParameters param)
        {
            param.Controller.Undo(param.Count);
        }

        internal static void Redo(IDispatcherParameters param)
        {
            param.Controller.Redo(param.Count);
        }

        private static void GenerateTemplateWorkbook(IDispatcherParameters param)
        {
            var dtStartTime = DateTime.Now;
            if(!String.IsNullOrEmpty(param.Items))
            {
                TalmeVio.Model.ParameterCollection p = TalmeVio.Model.ParameterCollection.FromJson(param.Items);
                param.Controller.MatchAndApplyParameters(p, false);
                param.Controller.Book.Calculate();
            }

            RangeRenderType rangeType = RangeRenderType.ExcelFixed;

            Web.Mvc.View.MultisheetTemplateSerialiser serialiser = new Web.Mvc.View.MultisheetTemplateSerialiser(param.Controller.Context, param.Controller.Book);
            serialiser.GenerateWorkbook();
            byte[] excelXls = ((TalmeVio.Web.Mvc.Model.WebBook)serialiser.TargetBook).Workbook.SaveToMemory(param.Controller.Book.Workbook.FileFormat);

            string fileName;
            if (param.Controller.Book.WebDownloadFilename == null || string.IsNullOrEmpty(param.Controller.Book.WebDownloadFilename.Value))
            {
                if (param.Controller.Book.PublicationInfo != null && !string.IsNullOrEmpty(param.Controller.Book.PublicationInfo.Name))
                    fileName = param.Controller.Book.PublicationInfo.Name;
                else
                    fileName = "My Report";
            }
            else
            {
                if(param.Controller.Book.WebDownloadFilename.Value == "0"){
                    param.Controller.Book.Calculate();
                }
                fileName = param.Controller.Book.WebDownloadFilename.Value;
            }
            string extension = param.Controller.Book.Workbook.FileFormat.GetFileExtension();

            LogFileRender(param.Controller.Book, dtStartTime, DateTime.Now, rangeType);

            if (param.Context.Request.QueryString["vue"] == "Y")
            {
                WriteVueDownloadResponse(param.Context.Response, fileName, extension, excelXls); return;
            }

            Response.WriteAttachment(param.Context.Response, MimeTypes.GetMimeType(extension), fileName, extension, excelXls);
        }

        private class PropagateState
        {
            private WebBook _bookForSaveToExcel = null;

            public IDispatcherParameters Param { get; private set; }
            public MvcWorkbook Book { get; private set; }
            public WebRenderer Renderer { get; private set; }
            public bool ForPdf { get; private set; }
            public bool ForSaveToExcel { get; private set; }

            public int CurrentIndex { get; set; }
            public PropagateState(IDispatcherParameters param, MvcWorkbook book, WebRenderer renderer, bool forPdf, bool forSaveToExcel)
            {
                this.Param = param;
                this.Book = book;
                this.Renderer = renderer;
                this.ForPdf = forPdf;
                this.ForSaveToExcel = forSaveToExcel;
                FirstSheet = true;
            }

            public List<byte[]> PdfsForPdf { get; private set; }
            public void AddPdfForPdf(byte[] pdfFile)
            {
                if (PdfsForPdf == null)
                    PdfsForPdf = new List<byte[]>();
                PdfsForPdf.Add(pdfFile);
            }

            public List<string[]> XpsesForPdf { get; private set; }
            public void AddXpsForPdf(string[] xpsFiles)
            {
                if (XpsesForPdf == null)
                    XpsesForPdf = new List<string[]>();
                XpsesForPdf.Add(xpsFiles);
            }

            public List<string> FileKeys { get; private set; }
            public int PageCount { get; internal set; }
            public bool FirstSheet { get; internal set; }

            public void AddFileKey(string filekey)
            {
                if (FileKeys == null)
                    FileKeys = new List<string>();
                FileKeys.Add(filekey);
            }

            public void AddWorksheetForSaveToExcel(WebSheet sheet, string baseSheetName)
            {
                // if old book is null create a new book from the existing one (minus all of the worksheets)

                bool firstSheetReset = false; // First workbook copy, leave it blank
                if (this._bookForSaveToExcel == null)
                {
                    WebRenderer renderer;
                    _bookForSaveToExcel = Dispatcher.CloneWebBookForPropagate(Param, this.Book.Book, RangeRenderType.ExcelFixed, out renderer).Book;

                    for (int index = this._bookForSaveToExcel.Workbook.Worksheets.Count - 1; index >= 0; index--)
                    {
                        if (this._bookForSaveToExcel.ActiveWebSheet != this._bookForSaveToExcel.Worksheets[index])
                        {
                            this._bookForSaveToExcel.Workbook.Worksheets[index].Delete();
                        }
                    }
                    firstSheetReset = true;
                }

                //re-prepare the report
                using (Renderer.PrepareStaticWorkbook(false, false, false, Param.ConvertFormulasToValues, false, false, true))
                {
                    SpreadsheetGear.IWorksheet newSheet = (SpreadsheetGear.IWorksheet)sheet.Worksheet.CopyAfter(_bookForSaveToExcel.Workbook.Worksheets[this._bookForSaveToExcel.Workbook.Worksheets.Count - 1]);
                    // note : WebSheet.get_Workbook isn't set here, so we used the newly created webSheet
                    Web.Mvc.Model.WebSheet sh = new Web.Mvc.Model.WebSheet(_bookForSaveToExcel, newSheet);
                    _bookForSaveToExcel.Worksheets.Add(sh);
                    

                    sh.Name = _bookForSaveToExcel.GetUserFriendlySheetName(baseSheetName);
                    
                    ReplaceRefErrors(sheet, sh);
                }
                if (firstSheetReset)
                {
                    this._bookForSaveToExcel.Workbook.Worksheets[0].Delete();
                }
            }

           

            public void ReleaseBookForSaveToExcel()
            {
                if (this._bookForSaveToExcel == null) return;
                Param.OpenWorkbooks.Remove(this._bookForSaveToExcel.Guid);
                if (!String.IsNullOrWhiteSpace(this._bookForSaveToExcel.XmlFilePath))
                    new Web.Repository.Repository().DeleteFile(TalmeVio.Model.PublishedFiles.FileFormats.Workbook, this._bookForSaveToExcel.XmlFilePath);
                this._bookForSaveToExcel = null;
            }

            public SpreadsheetGear.IWorkbook GetWorkbookForSaveToExcel()
            {
                if (this._bookForSaveToExcel == null)
                {
                    SpreadsheetGear.IWorkbookSet set = SpreadsheetGear.Factory.GetWorkbookSet(System.Globalization.CultureInfo.CurrentCulture);
                    set.SheetsInNewWorkbook = 1;
                    return set.Workbooks.Add();
                }
                return this._bookForSaveToExcel.Workbook;
            }
        }
	}
}
