/*
 * Creates per-member copies of a worksheet and drives multi-sheet slicer runs over a workbook.
 * Grid and formula propagation loop over member names. Each pass copies the source sheet after the
 * sheet made in the previous pass, so the new sheets keep the member order. It then narrows a
 * copied grid, or writes a member formula, for that member, and can retarget data-source ranges
 * and active-cell links to the copies. Multisheet propagation builds sets of slicer-to-member
 * assignments, either as a cartesian product or as explicit custom sets, and raises events for
 * each set. Slicer filling, recalculation and refresh happen only through subscribers to
 * SlicerPopulationRequired, CalculateRequired and RefreshRequired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.Controller {
    public class PropagateController {
        private DataEngine _dataEngine;
        /// <summary>
        /// Called with the target workbook and the grid being copied to produce the name of each
        /// copy, once per copied grid.
        /// </summary>
        private Func<Workbook, Grid, String> _newGridNameCreatorMethod;
        private Serilog.ILogger _logger = Serilog.Log.Logger;

        public PropagateController(DataEngine de, Func<Workbook, Grid, String> newGridNameCreatorMethod) {
            _dataEngine = de;
            _newGridNameCreatorMethod = newGridNameCreatorMethod;
        }
        #region Propagate Grid

        /// <summary>
        /// For each member, copies the source sheet, copies sourceGrid onto it and limits the
        /// propagateDimension of that copy to the member alone. It optionally copies the sheet's
        /// other grids and retargets references, and raises sheet events around each new sheet.
        /// </summary>
        public void PropagateGridAcrossSheets(Grid sourceGrid, Worksheet propagateAfter, String propagateDimension, List<String> propagateMembers, 
            bool insertAsValues, bool keepGridsActive, bool moveGridReferences) {

            Worksheet sourceWorksheet = sourceGrid.Location.Worksheet;
            Data.Connection connection = sourceGrid.Report.Connection;
            Worksheet insertAfter = propagateAfter;
            GridController gc = new GridController(_dataEngine, sourceWorksheet.Workbook);
            // Maps each source grid Guid to its copy, and is shared across loop passes. Entries
            // are overwritten on every member, so after each pass it points at the newest sheet's
            // grids, which are the ones whose breakout links are rewritten.
            Dictionary<Guid, Guid> gridMap = new Dictionary<Guid, Guid>();
            // The two-argument SheetCompleteEventArgs constructor stores insertAsValues in
            // FormulasAsValues and leaves InsertAsValues false.
            OnBeforeSheetComplete(new SheetCompleteEventArgs(sourceWorksheet, insertAsValues));
            foreach (String member in propagateMembers) {
                Worksheet newSheet = CreatePropagateSheet(sourceWorksheet, insertAfter, connection, member);
                // Drops any grids that came with the sheet copy, so that only the grids copied
                // below through GridController exist on the new sheet.
                newSheet.Grids.Clear();
                // Position.Y is used as the row index and Position.X as the column, so the copy
                // lands on the same cell as the source grid.
                Grid newGrid = gc.CopyGrid(sourceGrid, newSheet.Cells[sourceGrid.Position.Y, sourceGrid.Position.X],
                    _newGridNameCreatorMethod(newSheet.Workbook, sourceGrid), moveGridReferences, true);
                gridMap[sourceGrid.Guid] = newGrid.Guid;
                Dimension d = newGrid.Report.FindDimension(propagateDimension);
                // All selections are replaced by one Include selection, so for member "North" the
                // copied grid shows only North on that dimension.
                d.MemberSelections.Clear();
                d.MemberSelections.Add(new MemberSelection(_dataEngine.InitMember(sourceGrid.Report.Connection, member), MemberSelectionType.Include, 0));
                propagateAfter.Workbook.RefreshGrid(newGrid);
                if (keepGridsActive) {
                    // sourceGrid is skipped here because it was already copied above. Only these
                    // extra copies join gridMap for keepGridsActive.
                    foreach (Grid g in sourceWorksheet.Grids) {
                        if (g != sourceGrid) {
                            Grid nGrid = gc.CopyGrid(g, newSheet.Cells[g.Position.Y, g.Position.X],
                                _newGridNameCreatorMethod(newSheet.Workbook, g), moveGridReferences, true);
                            gridMap[g.Guid] = nGrid.Guid;
                            propagateAfter.Workbook.RefreshGrid(nGrid);
                        }
                    }
                }
                // Ranges are retargeted before links are rewritten. Breakout rewriting needs
                // gridMap, and it is only filled for grids copied in this pass.
                if (moveGridReferences) {
                    UpdateSourceRanges(sourceWorksheet, newSheet);
                    UpdateBreakoutReferencesAfterCopy(newSheet, gridMap);
                }
                OnRefreshRequired(EventArgs.Empty);
                // Only the propagated grid is detached, after the refresh has filled it. Grids
                // copied for keepGridsActive stay attached.
                if (insertAsValues) {
                    newSheet.Grids.Remove(newGrid);
                }
                // newGrid is passed as RemovedGrid whether or not it was removed, so subscribers
                // must check InsertAsValues.
                OnAfterSheetComplete(new SheetCompleteEventArgs(newSheet, insertAsValues, newGrid));
                // Chains insertion so the next member's sheet goes after this one and not after
                // propagateAfter.
                insertAfter = newSheet;
            }
        }

        /// <summary>
        /// Walks the custom selections and selection items of each grid on the new sheet.
        /// ReportLinkController rebuilds custom selection links only for grids where the iterator
        /// actually rewrote a selection.
        /// </summary>
        private void UpdateBreakoutReferencesAfterCopy(Worksheet newSheet, Dictionary<Guid, Guid> gridMap) {
            Workbook book = newSheet.Workbook;
            foreach (Grid grid in newSheet.Grids) {
                var iterator = new PropagateIterator(grid.Report, book, gridMap);
                iterator.FindObjects(ReportObjectIterator.ObjectTypes.CustomSelection | ReportObjectIterator.ObjectTypes.SelectionItem);
                if (iterator.UpdatedLinks) {
                    ReportLinkController linkController = new ReportLinkController(book);
                    linkController.UpdateCustomSelectionLinks(grid);
                }
            }
        }

        /// <summary>
        /// Report walker that points active-cell selections at the copies of the grids they read
        /// from. UpdatedLinks becomes true once any selection is replaced and is never reset.
        /// </summary>
        class PropagateIterator : ReportObjectIterator {
            Workbook book;

            Dictionary<Guid, Guid> gridMap;
            public bool UpdatedLinks { get; private set; }

            public PropagateIterator(Report report, Workbook book, Dictionary<Guid, Guid> gridMap) : base(report) {
                this.book = book;
                this.gridMap = gridMap;
            }

            protected override void OnDimension(Dimension dim) {
                base.OnDimension(dim);
                // Also visits the selection items inside the dimension's member sets, not only its
                // direct selections.
                GetSelectionItems(dim.MemberSets);
            }

            protected override void OnMemberSelection(MemberSelection sel) {
                // Only an ActiveCellSelectionItem whose source grid has a copy in gridMap is
                // replaced. The new item references the copy found by Guid and keeps the same
                // hierarchy name, and other items are left as they are.
                if (sel.Item is ActiveCellSelectionItem ai && gridMap.TryGetValue(ai.SrcGrid, out var newGridGuid)) {
                    var newGrid = book.FindGrid(newGridGuid);
                    sel.Item = new ActiveCellSelectionItem(book, newGrid, ai.HierarchyUniqueName);
                    UpdatedLinks = true;
                }
                // The base call runs after the replacement, so the rest of the walk sees the new
                // item.
                base.OnMemberSelection(sel);
            }
        }

        /// <summary>
        /// Points the driving ranges of every table and query generator on the new sheet from the
        /// source sheet to the new sheet, then refreshes those objects together.
        /// </summary>
        private static void UpdateSourceRanges(Worksheet sourceWorksheet, Worksheet newSheet) {
            IEnumerable<IDataSourcedObject> objs = newSheet.Tables.Cast<IDataSourcedObject>().Concat(newSheet.QueryGenerators);
            foreach (IDataSourcedObject obj in objs) {
                obj.Query.UpdateDrivingRanges(sourceWorksheet, newSheet);
            }
            newSheet.Workbook.RefreshObjects(objs);
        }
        #endregion

        #region Propagate Formula
        /// <summary>
        /// Same per-member sheet loop as grid propagation, but instead of narrowing a grid it
        /// writes a member-lookup formula into one cell of each new sheet.
        /// </summary>
        public void PropagateFormulaAcrossSheets(Range sourceRange, Data.Connection sourceConnection, Worksheet propagateAfter, String propagateDimension, List<String> propagateMembers,
            bool insertAsValues, bool keepGridsActive, bool moveGridReferences) {

            Worksheet sourceWorksheet = sourceRange.Worksheet;
            Worksheet insertAfter = propagateAfter;
            // A GridController is created only when keepGridsActive is set, and gc is used only
            // inside that branch.
            GridController gc = null;
            if (keepGridsActive) {
                gc = new GridController(_dataEngine, sourceWorksheet.Workbook);
            }
            OnBeforeSheetComplete(new SheetCompleteEventArgs(sourceWorksheet, insertAsValues));
            foreach (String member in propagateMembers) {
                Worksheet newSheet = CreatePropagateSheet(sourceWorksheet, insertAfter, sourceConnection, member);
                newSheet.Grids.Clear();
                // Uses sourceRange's top-left row and column for both corners, so newRange is
                // always a single cell.
                Range newRange = newSheet.RangeFromRectangle(sourceRange.Row, sourceRange.Column, sourceRange.Row, sourceRange.Column);
                // With connection Id 7, dimension "Region" and member "North" the cell gets
                // =XL3Member(7,"Region","North").
                newRange.Formula = "=XL3Member(" + sourceConnection.Id.ToString() + ",\"" + propagateDimension + "\",\"" + member + "\")";
                OnCalculateRequired(EventArgs.Empty);
                if (keepGridsActive) {
                    // No grid is excluded here because there is no source grid. Nothing is
                    // recorded in a grid map, so breakout links are not rewritten on this path.
                    foreach (Grid g in sourceWorksheet.Grids) {
                        Grid nGrid = gc.CopyGrid(g, newSheet.Cells[g.Position.Y, g.Position.X],
                            _newGridNameCreatorMethod(newSheet.Workbook, g), moveGridReferences, true);
                        propagateAfter.Workbook.RefreshGrid(nGrid);
                    }
                }
                if (moveGridReferences) {
                    UpdateSourceRanges(sourceWorksheet, newSheet);
                }
                OnRefreshRequired(EventArgs.Empty);
                if (insertAsValues) {
                    // Assigning Value to itself replaces the formula with the result it showed
                    // after the refresh.
                    newRange.Value = newRange.Value;
                }
                // The two-argument constructor sets FormulasAsValues and leaves RemovedGrid null.
                OnAfterSheetComplete(new SheetCompleteEventArgs(newSheet, insertAsValues));
                insertAfter = newSheet;
            }
        }
        #endregion

        #region Individual Sheet Controls

        /// <summary>
        /// Names the sheet from the members' MEMBER_CAPTION values joined by ", ". For captions
        /// "North" and "Retail" that gives "North, Retail", which the workbook may adjust to a
        /// usable sheet name.
        /// </summary>
        private Worksheet CreatePropagateSheet(Worksheet sourceWorksheet, Worksheet insertAfter, IEnumerable<Tuple<Data.Connection, String>> members) {
            String sheetName = StringExtensions.Join(members.Select(member => _dataEngine.GetMemberProp(member.Item1, member.Item2, "MEMBER_CAPTION")), ", ");
            Worksheet newSheet = sourceWorksheet.CopyAfter(insertAfter, insertAfter.Workbook.GetUserFriendlySheetName(sheetName), true);
            newSheet.RemoveSheetUserControls(false, true);
            WorkbookController wc = new WorkbookController(newSheet.Workbook, _dataEngine);
            wc.UpdateNewDuplicatedSheet(newSheet);
            // Reports of cube-sourced objects on the copy are rebuilt so they no longer share
            // state set up for the source sheet.
            foreach (IDataSourcedObject dso in newSheet.DataSourcedObjects.Where(o => o.DataSourceType == DataSourceTypes.Cube)) {
                _dataEngine.RebuildReport(dso.Report);
            }
            return newSheet;
        }

        /// <summary>
        /// Single-member form that wraps the connection and member in a one-element sequence.
        /// </summary>
        private Worksheet CreatePropagateSheet(Worksheet sourceWorksheet, Worksheet insertAfter, Data.Connection connection, String member) {
            return CreatePropagateSheet(sourceWorksheet, insertAfter, new Tuple<Data.Connection, String>[] { new Tuple<Data.Connection, String>(connection, member) });
        }

        #endregion

        /// <summary>
        /// Every event below has a protected virtual raiser that invokes it only when handlers are
        /// attached. With no handler, the requested slicer fill, recalculation or refresh does not
        /// happen.
        /// </summary>
        public event EventHandler<SlicerPopulateEventArgs> SlicerPopulationRequired;
        protected virtual void OnSlicerPopulationRequired(SlicerPopulateEventArgs e) {
            SlicerPopulationRequired?.Invoke(this, e);
        }

        public event EventHandler RefreshRequired;
        protected virtual void OnRefreshRequired(EventArgs e) {
            RefreshRequired?.Invoke(this, e);
        }

        public event EventHandler CalculateRequired;
        protected virtual void OnCalculateRequired(EventArgs e) {
            CalculateRequired?.Invoke(this, e);
        }

        public event EventHandler<SheetCompleteEventArgs> BeforeSheetComplete;
        protected virtual void OnBeforeSheetComplete(SheetCompleteEventArgs e) {
            BeforeSheetComplete?.Invoke(this, e);
        }

        public event EventHandler<SheetCompleteEventArgs> AfterSheetComplete;
        protected virtual void OnAfterSheetComplete(SheetCompleteEventArgs e) {
            AfterSheetComplete?.Invoke(this, e);
        }

        public event EventHandler<MultiSheetSetEventArgs> AfterMultiSheetSetComplete;
        protected virtual void OnAfterMultiSheetSetComplete(MultiSheetSetEventArgs e) {
            AfterMultiSheetSetComplete?.Invoke(this, e);
        }

        #region Propagate Multisheet

        /// <summary>
        /// Splits the propagate worksheets into runs of consecutive sheets mapped to the same
        /// slicer Guids, then runs the member sets for each run and passes along that run's sheet
        /// names.
        /// </summary>
        private void PropagateMultisheetUsingSlicerToSheet(Workbook workbook, Dictionary<Guid, List<String>> multisheetMembers) {
            var sheetMemberList = new List<Dictionary<Worksheet, List<Guid>>>();
            List<Guid> currentDims = null;
            var currentMap = new Dictionary<Worksheet, List<Guid>>();
            foreach (var sh in workbook.PublicationOptions.MultisheetPropagateWorksheets) {
                var fullSlicerReferences = workbook.PublicationOptions.MultiSheetSlicerToSheet.Where(kv => kv.Value.Contains(sh.Name)).Select(kv => kv.Key).ToList();
                // The comparison is order-sensitive and covers only neighbours. Sheets A,B with
                // [s1] followed by C with [s1,s2] give groups {A,B} and {C}, and a later sheet
                // with [s1] again would start a new group.
                if (currentDims != null && !fullSlicerReferences.SequenceEqual(currentDims)) {
                    sheetMemberList.Add(currentMap);
                    currentMap = new Dictionary<Worksheet, List<Guid>>();
                }
                currentMap[sh] = fullSlicerReferences;
                currentDims = fullSlicerReferences;
            }
            // The last group is added after the loop. With no propagate worksheets this adds one
            // empty map, which still yields one run with an empty set.
            sheetMemberList.Add(currentMap);
            foreach (Dictionary<Worksheet, List<Guid>> map in sheetMemberList) {
                List<string> sheets = new List<string>();
                Dictionary<Guid, List<string>> members = new Dictionary<Guid, List<string>>();
                foreach (var kv in map) {
                    sheets.Add(kv.Key.Name);
                    foreach (Guid gid in kv.Value) {
                        // Slicers that have no entry in multisheetMembers are left out of the
                        // group's product.
                        if (!members.ContainsKey(gid) && multisheetMembers.ContainsKey(gid)) {
                            var dm = multisheetMembers[gid];
                            members.Add(gid, dm);
                        }
                    }
                }
                var allsets = GetSetsForMultisheet(workbook, members).ToList();
                // Only the final group may mark its last set as the last one overall.
                RunMultisheet(allsets, map == sheetMemberList.Last(), sheets.ToArray());
            }
        }

        /// <summary>
        /// Slicer-to-sheet mode returns early and ignores customMultiSheetMembers. Otherwise a
        /// non-empty custom list is used as given, and in all other cases the cartesian product of
        /// multisheetMembers is used.
        /// </summary>
        public void PropagateMultisheet(Workbook workbook, Dictionary<Guid, List<string>> multisheetMembers, List<Dictionary<Guid, string>> customMultiSheetMembers) {
            if (workbook.PublicationOptions.UseMultiSheetSlicerToSheet) {
                PropagateMultisheetUsingSlicerToSheet(workbook, multisheetMembers);
                return;
            }
            List<Dictionary<DimensionSlicer, String>> allsets = new List<Dictionary<DimensionSlicer, string>>();
            if (customMultiSheetMembers != null && customMultiSheetMembers.Count > 0) {
                allsets = GetCustomSetsForMultiSheet(workbook, customMultiSheetMembers).ToList();
            } else {
                allsets = GetSetsForMultisheet(workbook, multisheetMembers).ToList();
            }
            RunMultisheet(allsets, true);
        }

        /// <summary>
        /// For each set, every slicer is populated with exactly one member, then calculation and
        /// refresh are requested, then completion is reported with the set and the optional sheet
        /// names.
        /// </summary>
        private void RunMultisheet(List<Dictionary<DimensionSlicer, String>> allsets, bool canbeLast, string[] sheets = null) {
            foreach (var set in allsets) {
                foreach (KeyValuePair<DimensionSlicer, String> kv in set) {
                    OnSlicerPopulationRequired(new SlicerPopulateEventArgs(kv.Key, new String[] { kv.Value }));
                }
                OnCalculateRequired(EventArgs.Empty);
                OnRefreshRequired(EventArgs.Empty);
                // IsLastSet needs both canbeLast and reference equality with the list's final set.
                OnAfterMultiSheetSetComplete(new MultiSheetSetEventArgs(set, canbeLast && allsets.LastOrDefault() == set, sheets));
            }
        }

        /// <summary>
        /// Builds the cartesian product of each slicer's member list. For s1:[a,b] and s2:[x] it
        /// returns {s1:a,s2:x} and {s1:b,s2:x}. A slicer with an empty list gives no sets, and an
        /// empty dictionary gives one empty set.
        /// </summary>
        private IEnumerable<Dictionary<DimensionSlicer, String>> GetSetsForMultisheet(Workbook workbook, Dictionary<Guid, List<String>> multisheetMembers) {
            // First throws InvalidOperationException when a Guid matches no slicer in the
            // workbook, and the query is deferred until the caller enumerates it.
            var allslicermembers = multisheetMembers.Select(tuple => tuple.Value.Select(s => new Tuple<DimensionSlicer, string>(workbook.AllDimensionSlicers.First(ds => ds.Guid == tuple.Key), s)));
            IEnumerable<List<Tuple<DimensionSlicer, String>>> result = new List<Tuple<DimensionSlicer, String>>[] { new List<Tuple<DimensionSlicer, String>>() };
            foreach (var slicerMembers in allslicermembers) {
                // Each pass extends every partial combination with each member of the next slicer.
                // Two combinations times three members gives six.
                result = result.SelectMany(seq => slicerMembers, (seq, item) => seq.Concat(new[] { item }).ToList());
            }

            // Each combination becomes one dictionary from slicer to its chosen member.
            return result.Select(l => l.ToDictionary(x => x.Item1, x => x.Item2));
        }

        /// <summary>
        /// Turns each Guid-to-member dictionary into one set without combining them. First throws
        /// when a Guid matches no slicer.
        /// </summary>
        private IEnumerable<Dictionary<DimensionSlicer, string>> GetCustomSetsForMultiSheet(Workbook workbook, List<Dictionary<Guid, string>> multisheetMembers) {
            List<Dictionary<DimensionSlicer, string>> result = new List<Dictionary<DimensionSlicer, string>>();
            foreach (var slicerList in multisheetMembers) {
                var dict = new Dictionary<DimensionSlicer, string>();
                foreach (var pair in slicerList) {
                    var slicer = workbook.AllDimensionSlicers.First(ds => ds.Guid == pair.Key);
                    dict.Add(slicer, pair.Value);
                }
                result.Add(dict);
            }
            return result;
        }

        #endregion

        #region Utility Functions

        /// <summary>
        /// Carries one slicer-to-member set. Worksheets is set only in slicer-to-sheet mode and is
        /// null otherwise.
        /// </summary>
        public class MultiSheetSetEventArgs : EventArgs {
            public Dictionary<DimensionSlicer, String> MultiSheetSet { get; private set; }
            public bool IsLastSet { get; private set; }
            public string[] Worksheets { get; private set; }

            public MultiSheetSetEventArgs(Dictionary<DimensionSlicer, String> multiSheetSet, bool isLastSet, string[] worksheets = null) {
                MultiSheetSet = multiSheetSet;
                IsLastSet = isLastSet;
                Worksheets = worksheets;
            }
        }

        public class SlicerPopulateEventArgs : EventArgs {
            public DimensionSlicer Slicer { get; private set; }
            public IList<String> Members { get; private set; }

            public SlicerPopulateEventArgs(DimensionSlicer slicer, IList<String> members) {
                Slicer = slicer;
                Members = members;
            }
        }

        /// <summary>
        /// Sheet event data. RemovedGrid is set only by grid propagation's completion event.
        /// </summary>
        public class SheetCompleteEventArgs : EventArgs {
            public Worksheet Worksheet { get; private set; }
            public bool InsertAsValues { get; private set; }
            public bool FormulasAsValues { get; private set; }
            public Grid RemovedGrid { get; private set; }
            public SheetCompleteEventArgs(Worksheet worksheet, bool insertAsValues, Grid removedGrid) {
                Worksheet = worksheet;
                InsertAsValues = insertAsValues;
                RemovedGrid = removedGrid;
                FormulasAsValues = false;
            }
            /// <summary>
            /// Stores the flag in FormulasAsValues, with InsertAsValues false and RemovedGrid null.
            /// Both propagation paths use this form for the before-event and formula propagation
            /// uses it after each sheet.
            /// </summary>
            public SheetCompleteEventArgs(Worksheet worksheet, bool formulasAsValues) : this(worksheet, false, null) {
                FormulasAsValues = formulasAsValues;
            }
        }

        #endregion
    }
}
