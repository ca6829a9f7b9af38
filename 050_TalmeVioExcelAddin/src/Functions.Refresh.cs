/*
 * Acts as a hidden Excel-DNA worksheet function that refreshes one workbook object, picked by a
 * type string and a GUID, through the matching Workbook method or embedded control. The call first
 * resolves the calling workbook. It returns WorkingValue when no workbook is found, or when a save
 * is in progress under the conditions checked below. Otherwise it marks the workbook as
 * calculating while the switch runs. Each case looks the object up by id, mostly stops quietly
 * when it is absent, and refreshes it either through the Workbook model or through an OLE control
 * found with GetOleObject. The finally block clears IsCalculating whenever a workbook was found,
 * and a small helper tests when a chart should be refreshed after a calculation.
 */
using ExcelDna.Integration;
using Microsoft.Office.Core;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Sql;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Web.Security;
using TalmeVio.WebServiceClient;
using TalmeVio.ViewModel.Interfaces;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using TalmeVio.Model.Freestyle;
using TalmeVio.Excel.Extensions;
using Map = TalmeVio.Model.Map;
using SmallMultipleChart = TalmeVio.Excel.Model.SmallMultipleChart;

namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// Functions available to be used within Excel.
    /// </summary>
    static public partial class Functions
    {
        /// <summary>
        /// Excel-DNA registers this as a hidden, macro-type function, and IsExceptionSafe means
        /// Excel-DNA adds no exception wrapper, so the try/catch below is what turns failures into
        /// a cell result. The addr parameters are never read in the body. They only give the
        /// formula its cell references, and Excel recalculates a formula when the cells its
        /// arguments refer to change.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, IsHidden = true)]
        public static object XL3Refresh(
            // Type of refresh
            object strType,
            // GUID of object
            object strGuid,
            // Only applied if the item is in a dependency tree (list of names is updated for example)
            [Optional] object addr1, [Optional] object addr2, [Optional] object addr3, [Optional] object addr4, [Optional] object addr5,
            [Optional] object addr6, [Optional] object addr7, [Optional] object addr8, [Optional] object addr9, [Optional] object addr10,
            [Optional] object addr11, [Optional] object addr12, [Optional] object addr13, [Optional] object addr14, [Optional] object addr15,
            [Optional] object addr16, [Optional] object addr17, [Optional] object addr18, [Optional] object addr19, [Optional] object addr20,
            [Optional] object addr21, [Optional] object addr22, [Optional] object addr23, [Optional] object addr24, [Optional] object addr25,
            [Optional] object addr26, [Optional] object addr27, [Optional] object addr28, [Optional] object addr29, [Optional] object addr30,
            [Optional] object addr31, [Optional] object addr32, [Optional] object addr33, [Optional] object addr34, [Optional] object addr35,
            [Optional] object addr36, [Optional] object addr37, [Optional] object addr38, [Optional] object addr39, [Optional] object addr40,
            [Optional] object addr41, [Optional] object addr42, [Optional] object addr43, [Optional] object addr44, [Optional] object addr45,
            [Optional] object addr46, [Optional] object addr47, [Optional] object addr48, [Optional] object addr49, [Optional] object addr50,
            [Optional] object addr51, [Optional] object addr52, [Optional] object addr53, [Optional] object addr54, [Optional] object addr55,
            [Optional] object addr56, [Optional] object addr57, [Optional] object addr58, [Optional] object addr59, [Optional] object addr60,
            [Optional] object addr61, [Optional] object addr62, [Optional] object addr63, [Optional] object addr64, [Optional] object addr65,
            [Optional] object addr66, [Optional] object addr67, [Optional] object addr68, [Optional] object addr69, [Optional] object addr70,
            [Optional] object addr71, [Optional] object addr72, [Optional] object addr73, [Optional] object addr74, [Optional] object addr75,
            [Optional] object addr76, [Optional] object addr77, [Optional] object addr78, [Optional] object addr79, [Optional] object addr80,
            [Optional] object addr81, [Optional] object addr82, [Optional] object addr83, [Optional] object addr84, [Optional] object addr85,
            [Optional] object addr86, [Optional] object addr87, [Optional] object addr88, [Optional] object addr89, [Optional] object addr90,
            [Optional] object addr91, [Optional] object addr92, [Optional] object addr93, [Optional] object addr94, [Optional] object addr95,
            [Optional] object addr96, [Optional] object addr97, [Optional] object addr98, [Optional] object addr99, [Optional] object addr100,
            [Optional] object addr101, [Optional] object addr102, [Optional] object addr103, [Optional] object addr104, [Optional] object addr105,
            [Optional] object addr106, [Optional] object addr107, [Optional] object addr108, [Optional] object addr109, [Optional] object addr110,
            [Optional] object addr111, [Optional] object addr112, [Optional] object addr113, [Optional] object addr114, [Optional] object addr115,
            [Optional] object addr116, [Optional] object addr117, [Optional] object addr118, [Optional] object addr119, [Optional] object addr120,
            [Optional] object addr121, [Optional] object addr122, [Optional] object addr123, [Optional] object addr124, [Optional] object addr125,
            [Optional] object addr126, [Optional] object addr127, [Optional] object addr128, [Optional] object addr129, [Optional] object addr130,
            [Optional] object addr131, [Optional] object addr132, [Optional] object addr133, [Optional] object addr134, [Optional] object addr135,
            [Optional] object addr136, [Optional] object addr137, [Optional] object addr138, [Optional] object addr139, [Optional] object addr140,
            [Optional] object addr141, [Optional] object addr142, [Optional] object addr143, [Optional] object addr144, [Optional] object addr145,
            [Optional] object addr146, [Optional] object addr147, [Optional] object addr148, [Optional] object addr149, [Optional] object addr150,
            [Optional] object addr151, [Optional] object addr152, [Optional] object addr153, [Optional] object addr154, [Optional] object addr155,
            [Optional] object addr156, [Optional] object addr157, [Optional] object addr158, [Optional] object addr159, [Optional] object addr160,
            [Optional] object addr161, [Optional] object addr162, [Optional] object addr163, [Optional] object addr164, [Optional] object addr165,
            [Optional] object addr166, [Optional] object addr167, [Optional] object addr168, [Optional] object addr169, [Optional] object addr170,
            [Optional] object addr171, [Optional] object addr172, [Optional] object addr173, [Optional] object addr174, [Optional] object addr175,
            [Optional] object addr176, [Optional] object addr177, [Optional] object addr178, [Optional] object addr179, [Optional] object addr180,
            [Optional] object addr181, [Optional] object addr182, [Optional] object addr183, [Optional] object addr184, [Optional] object addr185,
            [Optional] object addr186, [Optional] object addr187, [Optional] object addr188, [Optional] object addr189, [Optional] object addr190,
            [Optional] object addr191, [Optional] object addr192, [Optional] object addr193, [Optional] object addr194, [Optional] object addr195,
            [Optional] object addr196, [Optional] object addr197, [Optional] object addr198, [Optional] object addr199, [Optional] object addr200)
        {
            // Declared outside the try so that finally can reach it. It stays null when the lookup
            // fails, and finally then skips the flag reset.
            Workbook workbook = null;
            
            try
            {
                ExcelReference caller;
                string workbookname, worksheetname;
                // Fills in the calling cell and the names of its workbook and worksheet. Only
                // workbookname is used below, to find the model Workbook and to compare against
                // NameBeforeSave.
                GetCallerInfo(out caller, out workbookname, out worksheetname);

                workbook = GetWorkbook(workbookname);

                // With no model workbook for the caller there is nothing to refresh, so the
                // placeholder WorkingValue is returned, and finally does nothing because workbook
                // is null.
                if (workbook == null)
                {
                    return WorkingValue;
                }

                // All three conditions must hold for the refresh to be skipped: a save is in
                // progress, the caller's workbook name differs from NameBeforeSave, and
                // ExcelVersion is below 14. On version 14 or above, for example, the refresh goes
                // ahead even during a save.
                if (WorkbookSet.IsSaving && workbookname != workbook.NameBeforeSave && (Model.WorkbookSet.ExcelVersion < 14))
                {
                    return WorkingValue;
                }

                {
                    //Record that this book is in calculation.
                    workbook.IsCalculating = true;
                    // Both parameters arrive as Excel values and are read as strings through
                    // GetStringParameter. new Guid throws FormatException when the id text is not
                    // a valid GUID, and that exception lands in the catch below.
                    string type = GetStringParameter(strType);
                    Guid id = new Guid(GetStringParameter(strGuid));

                    // Case labels are matched exactly, including letter case, so freestyleReport
                    // needs its capital R. A type with no matching label refreshes nothing and
                    // still reaches the normal return value.
                    switch (type)
                    {
                        case "incellobject":
                            {
                                // Nothing is refreshed while ExcelHideUpdate.InCellRefresh is set,
                                // which keeps this call from starting another in-cell refresh
                                // while one is flagged as running.
                                if (!ExcelHideUpdate.InCellRefresh)
                                    workbook.RefreshInCellChart(id);
                                break;
                            }
                        case "map":
                            {
                                // The model map is looked up first. The embedded control that
                                // shows it is then found by comparing each control's Map with it,
                                // and if either is missing the case ends without an error.
                                Map map = workbook.FindMap(id);
                                if (map == null) break;
                                IMap imap = workbook.GetOleObject<IMap>((o) =>
                                {
                                    return o.Map == map;
                                });

                                if (imap == null)
                                break;

                                imap.RefreshMap();
                                break;
                            }
                        case "grid":
                            {
                                // Passing bool parameter for calculation only if already calculating.
                                Grid grid = workbook.FindGrid(id);

                                // RefreshGrid is called even when FindGrid returned null. The null
                                // check on grid applies only to the warning step that follows.
                                workbook.RefreshGrid(grid, true);

                                // A warning is added only when the refresh left the grid's driving
                                // cell out of sync and the grid has warnings of this kind switched
                                // on. The serialiser is built just for this call, in UpdateNumbers
                                // mode, on the grid's own worksheet.
                                if (grid != null && grid.DrivingCellOutOfSync && grid.WarnOnDrivingCellOutOfSync)
                                {
                                    new ExcelGridSerialiser(WorkbookSet.DataEngine, WorkbookSet, workbook, grid.Location.Worksheet,
                                                                              grid, Grid.RefreshMode.UpdateNumbers,
                                                                              Core.LinkController).AddDrivingCellOutOfSyncWarning();
                                }
                                break;
                            }
                        case "objectnamedranges":
                            {
                                // The id is tried as a grid first, then as a table. Casting the
                                // table to IGuidObject gives both operands of ?? a common type,
                                // which the expression needs in order to compile. If neither
                                // lookup finds anything, null is passed on.
                                IGuidObject refreshObject = workbook.FindGrid(id) ?? (IGuidObject)workbook.FindTable(id);
                                workbook.RefreshObjectNamedRanges(refreshObject);
                                break;
                            }
                        case "table":
                            {
                                // Passing bool parameter for calculation only if already calculating.
                                Table table = workbook.FindTable(id);

                                workbook.RefreshTable(table, true);
                                
                                break;
                            }
                            case "querygenerator":
                            {
                                // Passing bool parameter for calculation only if already calculating.
                                QueryGenerator queryGenerator = workbook.FindQueryGenerator(id);

                                workbook.RefreshQueryGenerator(queryGenerator, true);

                                break;
                            }
                        case "commentframe":
                            {
                                CommentFrame frame = workbook.FindCommentFrame(id);
                                if (frame == null) break;
                                workbook.RefreshCommentFrame(frame);
                                break;
                            }

                        case "dimensionslicer":
                            {
                                DimensionSlicer slicer = workbook.FindDimensionSlicer(id);
                                if (slicer == null)
                                    break;

                                // The slicer's cells are refreshed through the workbook, and its
                                // control is not updated, when a grid refresh is running, when
                                // RowColumnVisibleController is executing, or when the slicer has
                                // an OutputRange. For example, a slicer with an OutputRange takes
                                // this path every time.
                                if (ExcelHideUpdate.InGridRefresh || Core.RowColumnVisibleController.Executing || slicer.OutputRange != null)
                                {
                                    // We only need to update the cell content if the output range is used.
                                    workbook.RefreshDimensionSlicer(slicer);
                                    break;
                                }

                                // Otherwise the slicer's on-sheet view is looked up by workbook
                                // and id, and only that view is refreshed. A missing view ends the
                                // case.
                                IDimensionSlicer view = DimensionSlicerView.GetSlicer(workbook, id);
                                if (view == null)
                                    break;

                                view.RefreshSlicer();
                                break;
                            }

                        case "smallmultiplechart":
                        case "smallmultiplechartoverlays":
                            {
                                var chart = workbook.FindSmallMultipleChart(id);
                                if (chart == null)
                                    break;

                                // Both case labels share this body and differ only in mode:
                                // smallmultiplechartoverlays uses Redraw and smallmultiplechart
                                // uses Refresh.
                                SmallMultipleChart.RefreshMode refreshMode = (type == "smallmultiplechartoverlays") ? SmallMultipleChart.RefreshMode.Redraw : SmallMultipleChart.RefreshMode.Refresh;
                                RefreshChart(workbook, chart, refreshMode);
                                break;
                            }

                        case "treemap":
                            {
                                var treemap = workbook.FindTreemap(id);
                                if (treemap == null)
                                    break;

                                // Same split as the dimension slicer: during a grid refresh, while
                                // row and column visibility is being changed, or when
                                // IsSourcedFromRamge is true, the workbook refreshes the treemap
                                // and the embedded chart control is left alone.
                                if (ExcelHideUpdate.InGridRefresh || Core.RowColumnVisibleController.Executing || treemap.IsSourcedFromRamge())
                                {
                                    // We only need to update the cell content if the output range is used.
                                    workbook.RefreshTreemap(treemap);
                                    break;
                                }

                                // The chart control is found by comparing its Treemap with the
                                // model object, and if no control matches the case ends.
                                ITreemap iTreemap = workbook.GetOleObject<ITreemap>((o) =>
                                {
                                    return o.Treemap == treemap;
                                });

                                if (iTreemap == null)
                                    break;

                                iTreemap.RefreshChart();
                                break;
                            }

                        case "repeater":
                            {
                                var repeater = workbook.FindRepeater(id);
                                // The repeater is refreshed only when it exists, the query engine
                                // is on its first pass, the calculation was not caused by
                                // InCellChartFormulae insertions, and no repeater refresh is
                                // already flagged. Failing any one of these skips it; a call
                                // during a later query pass, for example, does nothing.
                                if (repeater == null || !workbook.QueryEngine.FirstPass || workbook.InCellChartFormulae.CalculateCausedByInsertions || ExcelHideUpdate.InRepeaterRefresh) break;
                                workbook.RefreshRepeater(repeater);
                                break;
                            }

                        case "pager":
                            {
                                var pager = workbook.FindPager(id);
                                if (pager == null) break;

                                // A pager without a TotalSizeCell drives the report directly
                                // through RefreshReportFromPaging. A pager with one has its
                                // control refreshed instead, and the report is not refreshed from
                                // here.
                                if (pager.TotalSizeCell == null)
                                {
                                    workbook.RefreshReportFromPaging(pager);
                                    break;
                                }

                                IExcelPager iPager = workbook.GetOleObject<IExcelPager>((o) =>
                                {
                                    // The control is matched to the pager found above by its Guid.
                                    return o.Guid == pager.Guid;
                                });

                                if (iPager == null) break;
                                iPager.RefreshPager();

                                break;
                            }

                        case "comments":
                            {
                                // Unlike most cases there is no lookup or null check here; the id
                                // goes straight to HandleCommentsChange.
                                workbook.HandleCommentsChange(id);

                                break;
                            }

                        // The three viewport kinds share the same guard: none of them is refreshed
                        // while ExcelHideUpdate.InViewportRefresh is set.
                        case "pagedviewport":
                            {
                                if (!ExcelHideUpdate.InViewportRefresh)
                                    workbook.RefreshPagedViewport(id);
                                break;
                            }

                        case "viewport":
                            {
                                if (!ExcelHideUpdate.InViewportRefresh)
                                    workbook.RefreshViewport(id);
                                break;
                            }

                        case "annotatedviewport":
                            {
                                if (!ExcelHideUpdate.InViewportRefresh)
                                    workbook.RefreshAnnotatedViewport(id);
                                break;
                            }

                        case "pivotdatabase":
                            {
                                // Passing bool parameter for calculation only if already calculating.
                                var database = workbook.PivotDatabases[id];
                                // A null entry from PivotDatabases ends the case before
                                // RefreshPivotDatabase is called.
                                if (database == null) break;
                                workbook.RefreshPivotDatabase(database, true);
                                break;
                            }

                        case "label":
                            {
                                // The label control is chosen by the Guid of its Label, and
                                // ExcelReferenceChanged is called on it in place of a refresh
                                // method.
                                IDashboardLabel iLabel = workbook.GetOleObject<IDashboardLabel>((o) =>
                                {
                                    return o.Label.Guid == id;
                                });

                                if (iLabel == null) break;

                                iLabel.ExcelReferenceChanged();

                                break;
                            }
                        // Power BI reports and tiles share one body: ApplyFilters is called on the
                        // container control whose Guid equals id, and nothing happens if no such
                        // control exists.
                        case "powerbireport":
                        case "powerbitile":
                            {
                                IPowerBIDataContainer iPowerBIDataContainer = workbook.GetOleObject<IPowerBIDataContainer>((o) =>
                                {
                                    return o.Guid == id;
                                });

                                if (iPowerBIDataContainer == null) break;

                                iPowerBIDataContainer.ApplyFilters();

                                break;
                            }
                        case "businesschart":
                            {
                                var chart = workbook.FindBusinessChart(id);
                                if (chart == null) break;
                                RefreshChart(workbook, chart);
                                break;
                            }
                        case "businessrulemanager":
                            {
                                // Nothing happens unless the manager is set to refresh on
                                // driving-cell changes. The manager is refreshed before any chart.
                                // Then, on each worksheet, every small multiple chart with
                                // UseBusinessRules set is refreshed in Refresh mode and every
                                // business chart is refreshed. Small multiple charts without
                                // UseBusinessRules are not touched.
                                if (!workbook.BusinessRuleManager.RefreshOnDrivingCellChange)
                                    break;
                                workbook.BusinessRuleManager.Refresh();
                                foreach (var worksheet in workbook.Worksheets)
                                {
                                    foreach (var chart in worksheet.SmallMultipleCharts.Where(ch => ch.UseBusinessRules))
                                    {
                                        RefreshChart(workbook, chart, SmallMultipleChart.RefreshMode.Refresh);
                                    }
                                    foreach (var chart in worksheet.BusinessCharts)
                                    {
                                        RefreshChart(workbook, chart);
                                    }
                                }
                                break;
                            }
                        case "picturelink":
                            {
                                PictureLink link = null;
                                // Worksheets are searched in order for the first picture link with
                                // this Guid. The break inside the if ends the worksheet loop once
                                // a link is found, whether the tooltip update succeeds or throws,
                                // and the break after the loop leaves the switch.
                                foreach (var worksheet in workbook.Worksheets)
                                {
                                    link = ((Worksheet)worksheet).PictureLinks.FirstOrDefault(l => l.Guid == id);

                                    if (link != null)
                                    {
                                        try
                                        {
                                            // The Excel shape is found through interop by the
                                            // link's Name. Shapes.Item throws when no shape has
                                            // that name, and the catch then stops the search
                                            // without reporting anything.
                                            var shape = ((Microsoft.Office.Interop.Excel._Worksheet)((Worksheet)worksheet).ExcelWorksheet).Shapes.Item(link.Name);
                                            if (shape != null)
                                            {
                                                Core.UpdatePictureLinkTooltip(link, (Worksheet)worksheet, shape);
                                            }
                                            break;
                                        }
                                        catch
                                        {
                                            break;
                                        }
                                    }
                                }
                                break;
                            }
                        case "freestyleReport":
                            {
                                var report = workbook.FindFreestyleReport(id);
                                // The report found by id is handed to RefreshFreestyleReport with
                                // the calculating flag set to true, as in the grid and table
                                // cases.
                                workbook.RefreshFreestyleReport(report, true);
                                break;
                            }

                    }
                }
                // On success the result joins the two inputs with " - ", so a table refresh shows
                // text beginning "table - " followed by the GUID text as it was passed in. The
                // same text is returned for a type that no case handles.
                return strType + " - " + strGuid;
            }
            catch (Exception ex)
            {
                // The exception is reported through OnFunctionException, and the cell then
                // receives whatever FormulaExceptionThrown builds from it.
                OnFunctionException(ex);

                return FormulaExceptionThrown(ex);
            }
            finally
            {
                // Runs on every exit path, including the early WorkingValue returns and the catch,
                // so IsCalculating does not stay set after a failed refresh.
                if (workbook != null)
                {
                    workbook.IsCalculating = false;
                }
            }
        }

        /// <summary>
        /// Determines whether to refresh chart after refreshing in a calculate
        /// </summary>
        private static bool RefreshAfterCalculate(Workbook book, IDataSourcedObject chart)
        {
            // True when any one of these holds: a grid refresh is running,
            // RowColumnVisibleController is executing, the chart IsSourcedFromRamge, or the
            // workbook's GridFormats has formulae. For example, a chart not sourced from a range
            // still gets true when GridFormats.HasFormulae is set.
            return ExcelHideUpdate.InGridRefresh || Core.RowColumnVisibleController.Executing || chart.IsSourcedFromRamge() || book.GridFormats.HasFormulae;
        }
    }
}
