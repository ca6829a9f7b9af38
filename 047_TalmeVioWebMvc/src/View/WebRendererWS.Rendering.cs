/*
 * Runs one preparation pass of a web report before it is drawn. First it sets the default sheet on
 * a first load and prepares grid relationships. Then it gathers inputs and walks the book's
 * dependency tree, refreshing grids, tables, query tables, slicers, small multiples, query
 * generators and freestyle reports that sit on the sheets being rendered or that those sheets
 * need. After the tree it reruns flex reports, sets up named ranges driven by other objects and
 * prepares repeaters. Any of these can trigger a workbook calculation, which is followed by query
 * tables, charts, comments, parameters, autofit and visualisations. Fields such as m_InPrepare,
 * m_GridsRenderedInPrepare and m_DependencyItemsRunSinceCalculate are reset at the start and
 * cleared in a finally block, which also re-marks objects whose pagers were ignored and records
 * the render in the repository.
 */
using SpreadsheetGear;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Linq;
using TalmeVio.Data.Proxy;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using IWorksheet = SpreadsheetGear.IWorksheet;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.View;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using Pager = TalmeVio.Model.Pager;
using QueryTable = TalmeVio.Web.Mvc.Model.QueryTable;

namespace TalmeVio.Web.Mvc.View
{
    public partial class WebRendererWS : IRendererWS
    {
        /// <summary>
        /// Prepares every object the named sheets need; objects on other sheets are refreshed only
        /// when an Is...Required check says a rendered sheet depends on them. A failure in any
        /// dependency item is rethrown wrapped with a description of that item. The finally block
        /// still resets the pass state, restores unpaged objects and records the render.
        /// </summary>
        public virtual void PrepareReport(HashSet<string> sheetsToRender)
        {
            // Declared outside the try so the finally block can pass it to OnAfterRender; it is
            // still null if an exception happens before it is created, and OnAfterRender accepts
            // null.
            List<object> unpagedObjects = null;

            _logger.Debug("PrepareReport for {ReportPath} began", Book.ReportPath ?? Book.FilePath);

            using (_logger.InformationTimer("PrepareReport for {ReportPath}", Book.ReportPath ?? Book.FilePath).WithCallerName())
            {
                // Start time of the pass, handed to OnReportRender in the finally block together
                // with the time at which that block runs.
                var sw = DateTime.Now;
                try
                {
                    using (WebReportMetrics.PrepareReport(_logger))
                    {
                        // Marks that a prepare pass is under way; the finally block clears it even
                        // when an item throws.
                        m_InPrepare = true;

                        // A fresh collection for each pass; the finally block sets it back to
                        // null.
                        m_GridsRenderedInPrepare = new GridCollection();

                        // Query tables whose RunQueryTable call reported a change; they are
                        // rendered by PrepareQueryTables only after the calculation step.
                        List<QueryTable> queryTablesUpdated = new List<QueryTable>();
                        // Objects rerendered during the tree walk; UpdateNamedRanges drops them
                        // from the book's pending named-range list so their named ranges are not
                        // set up twice.
                        var nRanges = new List<IGuidObject>();


                        if (Context.IsPostBack == false && Book.ActiveWorksheet == null)
                        {   // If we are not in a post back for a new page load 
                            // and there is no active sheet set, then set it 
                            // to the default sheet (if one is specified).
                            SetDefaultSheet();
                        }

                        PrepareGridRelationships();

                        // Converts the renderer's RangeRenderType into the pager's render type.
                        // Any other value maps to None. The result is the flag that
                        // DirtyPagedObjects tests against IgnorePagerOnRenderType, and it is also
                        // handed to the serialisers.
                        var reportPagerType = RenderType switch
                        {
                            RangeRenderType.Local => Pager.PagerRenderTypes.Local,
                            RangeRenderType.Preview => Pager.PagerRenderTypes.Preview,
                            RangeRenderType.HTML => Pager.PagerRenderTypes.HTML5,
                            _ => Pager.PagerRenderTypes.None
                        };

                        // Created before the tree walk so that the finally block receives whatever
                        // objects were collected, even when an item throws part way through.
                        unpagedObjects = new List<object>();

                        // Both values feed the recalculation test after the tree. While the flag
                        // is false, Calculate runs whatever the other conditions are. Each item
                        // that reports work is added to the list.
                        m_DependenciesCalculated = false;
                        m_DependencyItemsRunSinceCalculate = new List<DependentItem>();
                        GatherIndependentInputs();

                        // Inputs for every pivot database are gathered before any dependency item
                        // runs.
                        if (Book.PivotDatabases.Count > 0)
                        {
                            foreach (var db in Book.PivotDatabases)
                            {
                                GatherInputs(db);
                            }
                        }

                        // When grid formats contain formulae, a driven-range calculation is
                        // requested before the slice highlights are updated, so the highlights are
                        // computed after that calculation.
                        if (Book.GridFormats.HasFormulae)
                        {
                            CalculateIfRequired(new DependentItem(), ReportInputTypes.DrivenRange);
                            Book.GridFormats.UpdateGridSliceHighlights();
                        }


                        // Items are handled one at a time in the tree's order. When the book has
                        // no tree, the pass goes straight on to the flex reruns.
                        if (Book.DependencyTree != null)
                        {
                            foreach (DependentItem di in Book.DependencyTree)
                            {
                                _logger.Verbose("DependencyTree item {ItemType} {SheetName} {ID} began", di.ItemType, di.SheetName, di.ID);

                                using (_logger.InformationTimer("DependencyTree item {ItemType} {SheetName} {ID}", di.ItemType, di.SheetName, di.ID).WithCallerStep("DependencyTreeItem"))
                                {
                                    try
                                    {
                                        // Set in every case; when it is true, the item joins
                                        // m_DependencyItemsRunSinceCalculate, which on its own is
                                        // enough to force a Calculate later in the pass.
                                        bool dependendWorkDone;
                                        // Placeholder for the verbose log, kept for item types
                                        // that never look up a caption, such as Cell or Repeater.
                                        String name = "{unknown}";
                                        switch (di.ItemType)
                                        {
                                            #region Grid
                                            case DependentItem.ItemTypes.Grid:
                                                {
                                                    // Grid IDs are parsed as GUIDs; the lookup also
                                                    // returns the sheet holding the grid, which decides
                                                    // whether the grid is in scope.
                                                    var grid = Book.GetGrid(new Guid(di.ID), out WebSheet sheetContainingGrid);
                                                    name = grid.Caption;
                                                    dependendWorkDone = false;

                                                    // Runs before the sheet check, so a grid whose
                                                    // column or row pager is ignored for this render
                                                    // type is marked changed even when its sheet is not
                                                    // being rendered.
                                                    DirtyPagedObjects(reportPagerType, grid, Book.GridChanged, unpagedObjects, Axes.Columns, Axes.Rows);

                                                    // A grid is processed when its own sheet is
                                                    // rendered, or when IsGridRequired reports that a
                                                    // rendered sheet depends on it.
                                                    if (sheetsToRender.Contains(sheetContainingGrid.Name) || IsGridRequired(sheetsToRender, grid))
                                                    {
                                                        _logger.Verbose("Considering {ItemType} {ID}", di.ItemType, di.ID);

                                                        GatherInputs(grid, sheetContainingGrid, di);

                                                        // Gathering inputs happens first because it can
                                                        // change whether the book considers the grid in need
                                                        // of rendering.
                                                        if (Book.GridRequiresRendering(grid))
                                                        {
                                                            _logger.Verbose("{ItemType} {ID} RequiresRendering", di.ItemType, di.ID);

                                                            dependendWorkDone = true;

                                                            // Grids without an entry in GridRefreshModes refresh
                                                            // numbers. The dictionary is cleared in the finally
                                                            // block, so a requested mode applies to one pass
                                                            // only.
                                                            if (Book.GridRefreshModes.TryGetValue(grid, out var gridRefreshMode) == false)
                                                                gridRefreshMode = Grid.RefreshMode.UpdateNumbers;

                                                            var refreshTwice = false;
                                                            // MaintainPagers is never handed to the serialiser.
                                                            // It becomes UpdateNumbers plus a second serialise
                                                            // routed through PagerPositionMaintainer.
                                                            if (gridRefreshMode == Grid.RefreshMode.MaintainPagers)
                                                            {
                                                                refreshTwice = true;
                                                                gridRefreshMode = Grid.RefreshMode.UpdateNumbers;
                                                            }

                                                            var serialiser = CreateGridSerialiser(sheetContainingGrid, grid, gridRefreshMode);
                                                            serialiser.IgnorePagers = ForceIgnorePagers;
                                                            serialiser.RenderType = reportPagerType;

                                                            using (WebReportMetrics.ReportObjectRefresh(_logger, ("object_type", "grid")))
                                                            using (_logger.InformationTimer("RefreshGrid {name} {guid}", grid.Caption, grid.Guid).WithCallerStep("RefreshGrid"))
                                                            {
                                                                if (refreshTwice)
                                                                {
                                                                    // The first serialise runs inside the using block.
                                                                    // The callback, which clears the grid and serialises
                                                                    // again, is given to PagerPositionMaintainer so the
                                                                    // grid can be rerun once pager positions are
                                                                    // restored.
                                                                    using (var pagerPositionMaintainer = new PagerPositionMaintainer(Book, grid, () =>
                                                                    {
                                                                        serialiser.ClearGrid(false);
                                                                        serialiser.Serialise();
                                                                    }))
                                                                    {
                                                                        serialiser.Serialise(); // Rerun PagerPositionMaintainer after doing a serialise   
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    serialiser.Serialise();
                                                                }
                                                            }

                                                            // The book is told the grid was rendered only after
                                                            // serialising has finished.
                                                            GridRendered(grid);

                                                            nRanges.Add(grid); // the named ranges may change due to calcing
                                                        }
                                                    }
                                                }
                                                break;
                                            #endregion
                                            #region Chart
                                            case DependentItem.ItemTypes.AnalysisComponent:
                                                {
                                                    // Analysis components are not supported here. The
                                                    // exception is wrapped by the catch below, so a tree
                                                    // containing one fails the whole prepare.
                                                    throw new NotSupportedException();
                                                }
                                            #endregion

                                            #region ComboBox
                                            case DependentItem.ItemTypes.Combobox:
                                                {
                                                    // Comboboxes are not filtered by sheetsToRender;
                                                    // GatherInputs decides through its out parameter
                                                    // whether this counts as work.
                                                    var cbox = Book.GetCombobox(new Guid(di.ID));

                                                    name = cbox.Name;

                                                    GatherInputs(cbox, Book.WebSheets[di.SheetName].Worksheet, di, out dependendWorkDone);

                                                    break;
                                                }
                                            #endregion

                                            #region VoidActions
                                            // These item types need no work in this pass and never
                                            // force a recalculation.
                                            case DependentItem.ItemTypes.Cell:
                                            case DependentItem.ItemTypes.PagerControl:
                                            case DependentItem.ItemTypes.Map:
                                                dependendWorkDone = false;
                                                break;
                                            #endregion

                                            #region QueryTable
                                            case DependentItem.ItemTypes.QueryTable:
                                                {
                                                    // Query tables are looked up by sheet name and
                                                    // string ID, not by GUID, and run whatever sheets
                                                    // are being rendered.
                                                    WebSheet sheetContainingQT = Book.WebSheets[di.SheetName];
                                                    IWorksheet ws = Book.Workbook.Worksheets[di.SheetName];
                                                    var tbl = sheetContainingQT.QueryTables[di.ID];
                                                    name = tbl.Name;

                                                    _logger.Verbose("Considering {ItemType} {ID}", di.ItemType, di.ID);

                                                    GatherInputs(tbl, di);

                                                    // A true result means the query table produced new
                                                    // data. Drawing it waits until PrepareQueryTables,
                                                    // after the calculation.
                                                    if (RunQueryTable(sheetContainingQT, ws, tbl))
                                                    {
                                                        _logger.Verbose("{ItemType} {ID} RequiresRendering", di.ItemType, di.ID);

                                                        queryTablesUpdated.Add(tbl);
                                                        dependendWorkDone = true;
                                                    }
                                                    else
                                                    {
                                                        dependendWorkDone = false;
                                                    }
                                                }
                                                break;
                                            #endregion

                                            #region DimensionSlicer
                                            case DependentItem.ItemTypes.DimensionSlicer:
                                                {
                                                    // Receives PrepareSlicer's out flag, which decides
                                                    // whether the slicer counts as work.
                                                    var rag = false;
                                                    var slicer = Book.GetDimensionSlicer(new Guid(di.ID));
                                                    name = slicer.Caption;

                                                    _logger.Verbose("Considering {ItemType} {ID}", di.ItemType, di.ID);

                                                    using (WebReportMetrics.ReportObjectRefresh(_logger, ("object_type", "dimension_slicer")))
                                                    using (_logger.InformationTimer("RefreshDimensionSlicer {name} {guid}", slicer.Caption, slicer.Guid).WithCallerStep("RefreshDimensionSlicer"))
                                                        PrepareSlicer(slicer, di, out rag);

                                                    dependendWorkDone = rag;
                                                }
                                                break;
                                            #endregion

                                            #region SmallMultipleChart
                                            case DependentItem.ItemTypes.SmallMultipleChart:
                                                {
                                                    var ws = Book.WebSheets[di.SheetName];
                                                    // The sheet collection's entry is cast to the model
                                                    // type. The visibility test against sheetsToRender
                                                    // happens inside PrepareSmallMultipleChartIfVisible,
                                                    // and a small multiple never forces recalculation by
                                                    // itself.
                                                    var smallMultiple = (Model.SmallMultipleChart)ws.SmallMultipleCharts[new Guid(di.ID)];
                                                    name = smallMultiple.Caption;

                                                    _logger.Verbose("Considering {ItemType} {ID}", di.ItemType, di.ID);

                                                    using (WebReportMetrics.ReportObjectRefresh(_logger, ("object_type", "small_multiple_chart")))
                                                    using (_logger.InformationTimer("RefreshSmallMultipleChart {name} {guid}", smallMultiple.Caption, smallMultiple.Guid).WithCallerStep("RefreshSmallMultipleChart"))
                                                        PrepareSmallMultipleChartIfVisible(ws, smallMultiple, di, sheetsToRender);

                                                    dependendWorkDone = false;
                                                }
                                                break;

                                            #endregion

                                            #region Table
                                            case DependentItem.ItemTypes.Table:
                                                {
                                                    var sheet = Book.WebSheets[di.SheetName];
                                                    var table = sheet.Tables[new Guid(di.ID)];
                                                    name = table.Caption;

                                                    dependendWorkDone = false;

                                                    // Tables have only a row pager, so only that axis is
                                                    // checked.
                                                    DirtyPagedObjects(reportPagerType, table, Book.TableChanged, unpagedObjects, Axes.Rows);

                                                    // Same scope rule as grids: the table's own sheet is
                                                    // rendered, or a rendered sheet requires it.
                                                    if (sheetsToRender.Contains(sheet.Name) || IsTableRequired(sheetsToRender, table))
                                                    {
                                                        _logger.Verbose("Considering {ItemType} {ID}", di.ItemType, di.ID);

                                                        GatherInputs(table, sheet, di);

                                                        // Only checked after GatherInputs, because gathered
                                                        // inputs can mark the table as needing rendering.
                                                        if (Book.TableRequiresRendering(table))
                                                        {
                                                            _logger.Verbose("{ItemType} {ID} RequiresRendering", di.ItemType, di.ID);

                                                            dependendWorkDone = true;

                                                            using (WebReportMetrics.ReportObjectRefresh(_logger, ("object_type", "table")))
                                                            using (_logger.InformationTimer("RefreshTable {name} {guid}", table.Caption, table.Guid).WithCallerStep("RefreshTable"))
                                                                RenderTable(table, reportPagerType);

                                                            nRanges.Add(table); // the named ranges may change due to calcing
                                                        }
                                                        else
                                                        {
                                                            dependendWorkDone = false;
                                                        }
                                                    }
                                                }
                                                break;
                                            #endregion

                                            #region QueryGenerator
                                            case DependentItem.ItemTypes.QueryGenerator:
                                                {
                                                    // Query generators are looked up by GUID within
                                                    // their sheet; they are skipped entirely when out of
                                                    // scope.
                                                    var sheet = Book.WebSheets[di.SheetName];
                                                    var tbl = sheet.QueryGenerators[new Guid(di.ID)];
                                                    dependendWorkDone = false;
                                                    name = tbl.Caption;

                                                    if (sheetsToRender.Contains(sheet.Name) || IsQueryGeneratorRequired(sheetsToRender, tbl))
                                                    {
                                                        _logger.Verbose("Considering {ItemType} {ID}", di.ItemType, di.ID);

                                                        GatherInputs(tbl, sheet, di);

                                                        // Once the book reports rendering is required, the
                                                        // generator is rendered and queued for named-range
                                                        // handling.
                                                        if (Book.QueryGeneratorRequiresRendering(tbl))
                                                        {
                                                            _logger.Verbose("{ItemType} {ID} RequiresRendering", di.ItemType, di.ID);

                                                            dependendWorkDone = RenderQueryGenerator(tbl);

                                                            nRanges.Add(tbl); // the named ranges may change due to calcing

                                                            dependendWorkDone = true;
                                                        }
                                                    }
                                                }
                                                break;
                                            #endregion

                                            #region Repeater
                                            case DependentItem.ItemTypes.Repeater:
                                                dependendWorkDone = false;
                                                break;
                                            #endregion

                                            #region FreestyleReport
                                            case DependentItem.ItemTypes.FreestyleReport:
                                                {
                                                    var sheet = Book.WebSheets[di.SheetName];
                                                    var fr = sheet.FreestyleReports[new Guid(di.ID)];
                                                    dependendWorkDone = false;
                                                    // The caption logged for a freestyle report is its
                                                    // location's address, or null when it has no
                                                    // location.
                                                    name = fr.Location?.GetAddress();

                                                    if (sheetsToRender.Contains(sheet.Name) || IsFreestyleReportRequired(sheetsToRender, fr))
                                                    {
                                                        _logger.Verbose("Considering {ItemType} {ID}", di.ItemType, di.ID);
                                                        GatherInputs(fr, sheet, di);

                                                        // Rendering happens only when the book reports the
                                                        // report is stale after its inputs were gathered.
                                                        if (Book.FreestyleReportRequiresRendering(fr))
                                                        {
                                                            _logger.Verbose("{ItemType} {ID} RequiresRendering", di.ItemType, di.ID);

                                                            using (WebReportMetrics.ReportObjectRefresh(_logger, ("object_type", "freestyle_report")))
                                                            using (_logger.InformationTimer("RefreshFreestyleReport {name} {guid}", fr.Caption, fr.Guid).WithCallerStep("RefreshFreestyleReport"))
                                                                RenderFreestyleReport(fr);

                                                            nRanges.Add(fr); // the named ranges may change due to calcing
                                                            dependendWorkDone = true;
                                                        }
                                                    }
                                                }
                                                break;
                                            #endregion
                                            default:
                                                // An unknown item type is logged rather than thrown,
                                                // so the walk continues with the next item.
                                                var ex = new Exception("Unknown DependentItem.ItemTypes");
                                                _logger.Error(ex, "Error in running dependencies in PrepareReport");
                                                dependendWorkDone = false;
                                                break;
                                        }

                                        // Items that did work are collected here; any entry forces
                                        // Calculate after the tree walk.
                                        if (dependendWorkDone)
                                            m_DependencyItemsRunSinceCalculate.Add(di);

                                        _logger.Verbose("DependencyTree item caption is {ItemCaption}", name);
                                    }
                                    catch (Exception exc)
                                    {
                                        // Include the dependency tree description along with the original error to help with diagnosing issues, as these just appear as 500 errors otherwise.
                                        string depTreeErrorDescription = GetDependentItemDescription(di);
                                        // The new message puts the item's description before the
                                        // original message, and the original exception is kept as
                                        // the inner exception.
                                        throw new Exception("Error running " + depTreeErrorDescription +
                                            Environment.NewLine + exc.Message, exc);
                                    }
                                }
                            }
                        }

                        // Flex reruns, named ranges and repeaters run after the tree because they
                        // depend on its output. Each returns true when it did something, and that
                        // alone forces Calculate.
                        bool rerun = TryRerunFlexReports();

                        bool nRangedirty = UpdateNamedRanges(nRanges);

                        bool repeaterDirty = PrepareRepeaters(sheetsToRender);

                        bool outputRefeshed = false;

                        int somethingChanged = 0;
                        bool somethingChangedInThisWorkbook = false;
                        // The before-calculate event fires whether or not Calculate runs below;
                        // the after-calculate event likewise fires in every completed pass.
                        Book.FireIWorkbookBeforeCalculate();
                        outputRefeshed = somethingChanged > 0 || somethingChangedInThisWorkbook;


                        // For example, if one grid was rerendered in the tree, the run list has
                        // one entry and Calculate runs. It also runs when row or column visibility
                        // changed during a calculation and the book has subtotals that ignore
                        // hidden values.
                        if ((!m_DependenciesCalculated
                             || outputRefeshed
                             || m_DependencyItemsRunSinceCalculate.Count > 0  // Recalc when running the dependency tree means drivers have changed
                            ) || nRangedirty || rerun || repeaterDirty
                         ||  (m_RowColumnVisibleChangedDuringCalculate && BookHasSubtotalsThatIgnoreHiddenValues)
                           )
                            Calculate();

                        // Post-calculation steps are performed once and then cleared, so they are
                        // not repeated on the next pass.
                        if (Book.FuncRuntime.Queries.FormulaController.HasPostCalculationSteps)
                        {
                            Book.FuncRuntime.Queries.FormulaController.PerformPostCalculationSteps();
                            Book.FuncRuntime.Queries.FormulaController.ClearPostCalculationSteps();
                        }

                        Book.FireIWorkbookAfterCalculate();

                        // Query tables updated during the tree walk are drawn now, against the
                        // calculated workbook, using the same pager render type.
                        PrepareQueryTables(reportPagerType, queryTablesUpdated);

                        // Charts, comments and visualisations are limited to the rendered sheets;
                        // UpdateParameters and AutoFit take no sheet list.
                        PrepareCharts(sheetsToRender);
                        PrepareComments(sheetsToRender);

                        UpdateParameters();

                        AutoFit();

                        PrepareExcel14Visualisations(sheetsToRender);

                        // Set only when every step completed; an exception anywhere leaves the
                        // flag unchanged.
                        Book.HasBeenPrepared = true;
                    }
                }
                finally
                {
                    // Pass state is reset here even after a failure, so a later pass starts
                    // without stale grids or refresh modes.
                    m_InPrepare = false;
                    m_GridsRenderedInPrepare = null;
                    Book.GridRefreshModes.Clear();
                    // Objects whose pagers were ignored are marked changed again after the pass.
                    OnAfterRender(unpagedObjects);

                    TalmeVio.Web.Repository.Repository r = new TalmeVio.Web.Repository.Repository();

                    // Stays empty when there is no active worksheet.
                    String activeSheetName = "";
                    if ((Book != null) && (Book.ActiveWorksheet != null))
                    {
                        activeSheetName = Book.ActiveWorksheet.Name;
                    }
                    // Records the render with the file path, the start time taken at the top, the
                    // end time and the active sheet name.
                    r.OnReportRender(Book.FilePath, sw, DateTime.Now, activeSheetName);
                }

            }
        }

        /// <summary>
        /// Marks an object changed and records it when its pagers are to be ignored. It returns at
        /// once when pagers are not forced off and the render type is None. For each axis, an
        /// object with no pager is skipped. Otherwise onchange runs when pagers are forced off or
        /// the pager ignores this render type, which is tested with HasFlag. A grid with ignored
        /// pagers on both axes is therefore recorded twice.
        /// </summary>
        private void DirtyPagedObjects<T>(Pager.PagerRenderTypes pagerRenderType, T obj, Action<T> onchange, List<object> unpagedObjects, params Axes[] axes) where T : IGuidObject
        {
            if (!ForceIgnorePagers && RenderType == RangeRenderType.None)
                return;

            foreach (var axis in axes)
            {
                var pager = Book.FindPagerForReport(obj, axis);
                if (pager == null)
                    continue;

                if (ForceIgnorePagers || pager.IgnorePagerOnRenderType.HasFlag(pagerRenderType))
                {
                    onchange(obj);
                    unpagedObjects.Add(obj);
                }
            }
        }

        /// <summary>
        /// Calls GridChanged or TableChanged for each recorded object. Duplicates get repeated
        /// calls, objects of other types are skipped, and a null or empty list does nothing.
        /// </summary>
        private void OnAfterRender(List<object> unpagedObjects)
        {
            if (unpagedObjects != null && unpagedObjects.Count > 0)
            {
                foreach (var obj in unpagedObjects)
                {
                    if (obj is Grid)
                        Book.GridChanged(obj as Grid);
                    else if (obj is Table)
                        Book.TableChanged(obj as Table);
                }
            }
        }

        /// <summary>
        /// Builds the text used in the wrapped exception. Grids, slicers, maps and tables are found
        /// by GUID and described by caption. Query tables use sheet name and ID without a lookup. A
        /// failed lookup or any other type falls back to the item type and ID.
        /// </summary>
        private String GetDependentItemDescription(DependentItem di)
        {
            switch (di.ItemType)
            {
                case DependentItem.ItemTypes.Grid:
                    // Uses Find rather than Get so that a missing object yields null and the
                    // generic description, instead of a further error inside the catch block.
                    var grid = Book.FindGrid(new Guid(di.ID));
                    if (grid != null)
                        return "Grid: " + grid.Caption;
                    break;
                case DependentItem.ItemTypes.QueryTable:
                    return "QueryTable: " + di.SheetName + " - " + di.ID;
                case DependentItem.ItemTypes.DimensionSlicer:
                    var dimSlicer = Book.FindDimensionSlicer(new Guid(di.ID));
                    if (dimSlicer != null)
                        return "DimensionSlicer: " + dimSlicer.Caption;
                    break;
                case DependentItem.ItemTypes.Map:
                    var map = Book.FindMap(new Guid(di.ID));
                    if (map != null)
                        return "Map: " + map.Caption;
                    break;
                case DependentItem.ItemTypes.Table:
                    var table = Book.FindTable(new Guid(di.ID));
                    if (table != null)
                        return "Table: " + table.Caption;
                    break;
                default:
                    break;
            }
            return di.ItemType.ToString() + ": " + di.ID;
        }

        /// <summary>
        /// Empties the book's list of flex paths to rerun, taking each from the end. Only paths
        /// with a valid filter area are rerun, starting from the area's top-left cell; the others
        /// are dropped silently. Count is re-read on every iteration, so the loop ends only when
        /// the list is empty. Returns true if at least one report was rerun.
        /// </summary>
        private bool TryRerunFlexReports()
        {
            bool somethingChanged = false;
            if (Book.FlexPaths.RerunFlexPaths.Count > 0)
            {
                var fm = new TalmeVio.Web.Mvc.Controller.FormulaController(DataEngine, Book);
                while (Book.FlexPaths.RerunFlexPaths.Count > 0)
                {
                    var fp = Book.FlexPaths.RerunFlexPaths.Last();
                    // Removed before the rerun, so a path is not picked up again on the next
                    // iteration.
                    Book.FlexPaths.RerunFlexPaths.Remove(fp);
                    if (fp.FilterArea != null && fp.FilterArea.IsValid)
                    {
                        fm.ReRunFlexReport(fp.FilterArea[0, 0]);
                        somethingChanged = true;
                    }
                }
            }
            return somethingChanged;
        }

        /// <summary>
        /// Gathers named-range inputs for the grids and tables on all worksheets, not only the
        /// rendered ones. It then sets up named ranges for the objects still queued on the book,
        /// skipping those passed in because they were rerendered. Returns true if any object was
        /// set up.
        /// </summary>
        private bool UpdateNamedRanges(List<IGuidObject> sheetObjectsRan)
        {
            bool nrDirty = false;

            // Fetch all the grids and tables from worksheets
            IEnumerable<Grid> grids = Book.Worksheets.SelectMany(s => s.Grids, (s, g) => g);
            IEnumerable<Table> tables = Book.Worksheets.SelectMany(s => s.Tables, (s, t) => t);

            // Gather any inputs on named ranges
            foreach (var row in grids)
                GatherNamedRangeInputs<Grid.NamedRangeTypes>(row, row.NamedRanges);

            foreach (var tbl in tables)
                GatherNamedRangeInputs<Table.NamedRangeTypes>(tbl, tbl.NamedRanges);

            // These sheet objects won't need rerunning, they have already been done
            foreach (var done in sheetObjectsRan)
            {
                // Objects already rendered in this pass set up their named ranges while
                // serialising, so they are taken out of the queue.
                Book.SheetObjectsNamedRangesToRefresh.Remove(done);
            }

            // Run through those sheet objects who need doing because they are driven by named ranges
            while (Book.SheetObjectsNamedRangesToRefresh.Count > 0)
            {
                // The queue is read from the front and each entry is removed before its setup, so
                // setup code that adds entries is picked up by the while test.
                var readyToRender = Book.SheetObjectsNamedRangesToRefresh[0];
                Book.SheetObjectsNamedRangesToRefresh.RemoveAt(0);

                if (readyToRender is Grid)
                {
                    var grid = (Grid)readyToRender;
                    var sheet = (WebSheet)Book.GetSheetForGrid(grid);
                    // Only named ranges are set up here, with an UpdateNumbers serialiser; the
                    // grid itself is not serialised again.
                    var serialiser = CreateGridSerialiser(sheet, grid, Grid.RefreshMode.UpdateNumbers);

                    serialiser.SetupNamedRanges();
                    nrDirty = true;
                }
                else if (readyToRender is Table)
                {
                    var table = (Table)readyToRender;
                    var serialiser = GetTableSerialiser(table);
                    serialiser.SetupNamedRanges();
                    nrDirty = true;
                }
                else
                    throw new NotSupportedException();
            }

            return nrDirty;
        }

        /// <summary>
        /// Runs repeater preparation for each web sheet whose name is in the set. The
        /// non-short-circuit |= makes sure every such sheet is processed, and the result is true if
        /// any sheet rendered a repeater.
        /// </summary>
        private bool PrepareRepeaters(HashSet<string> sheets)
        {
            bool hasRunRepeater = false;
            foreach (WebSheet sheet in Book.WebSheets)
            {
                if (sheets.Contains(sheet.Name))
                    hasRunRepeater |= PrepareRepeaters(sheet);
            }

            return hasRunRepeater;
        }

        /// <summary>
        /// Finds the repeaters in the sheet's used range, gathers inputs for each, and serialises
        /// only those the book reports as needing rendering. Each rendered repeater is then marked
        /// rendered and raised through OnRepeaterRendered.
        /// </summary>
        private bool PrepareRepeaters(WebSheet sheet)
        {
            bool hasRunRepeater = false;
            var objectFinder = new FloatingObjectFinder(Book, sheet.Worksheet.UsedRange, FloatingObjectFinder.ObjectsToFind.AllOnSheet);
            // Restricts the finder to repeaters, which is what makes the cast to WebRepeater below
            // hold.
            objectFinder.GetAll = false;
            objectFinder.GetRepeaters = true;
            List<FloatingObjectFinder.FoundObject> foundObjects = objectFinder.FindObjects();

            foreach (FloatingObjectFinder.FoundObject foundObject in foundObjects)
            {
                var rep = (WebRepeater)foundObject.Object;

                _logger.Verbose("Considering {ItemType} {ID}", "Repeater", rep.Guid);
                GatherInputs(rep);

                if (Book.RepeaterRequiresRendering(rep))
                {
                    _logger.Verbose("{ItemType} {ID} RequiresRendering", "Repeater", rep.Guid);

                    var repSerialiser = new RepeaterSerialiser(DataEngine, Book, rep);
                    repSerialiser.Serialise();
                    Book.RepeaterRendered(rep);
                    OnRepeaterRendered(rep);

                    hasRunRepeater = true;
                }
            }
            return hasRunRepeater;
        }

        /// <summary>
        /// Clears the table and serialises it again with the pass's pager settings, refreshes its
        /// row pager and marks it rendered. When data entry is enabled, every column restricted by
        /// a slicer has that slicer prepared with no dependent item, and PrepareSlicer's out flag
        /// is discarded.
        /// </summary>
        private void RenderTable(Table tbl, Pager.PagerRenderTypes pagerRenderType)
        {
            var rowSerialiser = GetTableSerialiser(tbl);
            rowSerialiser.IgnorePagers = this.ForceIgnorePagers;
            rowSerialiser.RenderType = pagerRenderType;
            // Clearing comes first so the new rows are not written over the previous output.
            rowSerialiser.ClearTable();
            rowSerialiser.Serialise();

            RefreshPager(tbl, Axes.Rows);

            Book.TableRendered(tbl);

            if (tbl.EnableDataEntry)
            {
                foreach (var settings in tbl.DataEntryOptions.ColumnSettings)
                {
                    if (settings.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer)
                    {
                        this.PrepareSlicer((Model.DimensionSlicer)settings.Slicer, null, out bool dummyBool);
                    }
                }
            }
        }
    }
}
