/*
 * Excel-side writeback controller built on the shared one. It writes values into sheet cells,
 * replays pending range writebacks through grid and freestyle report controllers, and clears spy
 * formulas before the base class removes offline writes. Cell writes and removals run inside
 * ExcelHideUpdate on WorkbookSet.Application, so WorkbookSet must be set before those calls. The
 * VueController passed to the base supplies the workbook lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    using Workbook = Model.Workbook;
    using ValueTuple = TalmeVio.Data.ValueTuple;
    using Range = TalmeVio.Model.Range;

    public class WritebackVueController : TalmeVio.ViewModel.VueControllers.WritebackVueController
    {
        // Excel-specific workbook operations
        public WritebackVueController(ApplicationContext ctx) : base(ctx, new VueController(ctx)) { }

        /// <summary>
        /// The Excel workbook set the writes go to; the pane sets it before asking for the writes.
        /// </summary>
        public TalmeVio.Excel.Model.WorkbookSet WorkbookSet { get; set; }

        protected override void UpdateValue(TalmeVio.Model.Worksheet sheet, ValueTuple tuple, object newValue)
        {
            // Tuples without a cell address have no target cell and are skipped.
            if (tuple.CellAddress == null) return;
            // The using block disposes ExcelHideUpdate after the write, even if the write throws.
            using (new ExcelHideUpdate(WorkbookSet.Application))
            {
                sheet.EvaluateRange(tuple.CellAddress).Value = newValue;
            }
        }

        protected override void RefreshRangeWritebacks(Dictionary<string, string> query)
        {
            var book = _ctrl.GetWorkbook(query);

            // Range based write-backs
            RefreshRangeBasedWritebacks(dhl.DataEngine, book);
        }

        /// <summary>
        /// Each grid or report with pending range writes is refreshed once using the union of its
        /// ranges. Its pending list is then emptied so that a later call does not replay it.
        /// </summary>
        public static void RefreshRangeBasedWritebacks(DataEngine de, TalmeVio.Model.Workbook book)
        {
            // Grids
            foreach (var grid in book.FindGrids(g => g.RangeWritesToRefresh.Count > 0))
            {
                var ctrl = new ExcelGridController(de, book, grid);
                Range range = Range.UnionAll(grid.RangeWritesToRefresh);
                // One call covers the whole union, so pending A1 and B2 produce a single
                // HandleCellChange rather than two.
                ctrl.HandleCellChange(range, null, false);
                grid.RangeWritesToRefresh.Clear();
            }
            // Freestyle reports
            foreach (var fr in from a in from ws in book.Worksheets from fr in ws.FreestyleReports select new {ws, fr}
                               where a.fr.WritebackOptions.AllowWriteback && a.fr.RangeWritesToRefresh.Count > 0
                               select a.fr)
            {
                var ctrl = new FreestyleReportController(de, book, fr);
                Range range = Range.UnionAll(fr.RangeWritesToRefresh);
                ctrl.Writeback(range, null, false);
                fr.RangeWritesToRefresh.Clear();
            }
        }

        protected override void RemoveGridWrites(int[] indices, TalmeVio.Model.Grid grid)
        {
            using (new ExcelHideUpdate(WorkbookSet.Application))
            {
                // Spy formulas are cleared before the base removal, while the indices still point
                // at the writes they were chosen from.
                ClearXL3SpyFormula(indices, grid, grid.OfflineWrites, "gridwriteback");

                base.RemoveGridWrites(indices, grid);
            }
        }

        protected override void RemoveFreestyleWrites(int[] indices, FreestyleReport freeRep)
        {
            using (new ExcelHideUpdate(WorkbookSet.Application))
            {
                ClearXL3SpyFormula(indices, freeRep, freeRep.OfflineWrites, "freestylewriteback");

                base.RemoveFreestyleWrites(indices, freeRep);
            }
        }

        private void ClearXL3SpyFormula(int[] indices, IRangeDrivenObject rep, List<ValueTuple> writes, string type)
        {
            // When every write is selected, the report's formulas are cleared in one call rather
            // than range by range. For example, 3 indices over 3 writes takes this path.
            if (indices.Length == writes.Count)
                ((Workbook)dhl.Workbook).ClearXL3SpyFormula(type, rep);
            else
            {
                for (var i = 0; i < indices.Length; i++)
                {
                    // Only range-based tuples carry a range to clear, so other selected tuples are
                    // passed over.
                    if (writes[indices[i]] is RangeBasedValueTuple rbvt)
                    {
                        var hRange = rbvt.Range;
                        ((Workbook)dhl.Workbook).ClearXL3SpyFormula(type, rep, hRange);
                    }
                }
            }
        }
    }
}
