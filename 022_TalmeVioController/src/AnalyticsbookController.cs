/*
 * Turns user requests on an analytics book into changes on its sheets, panels and reports: adding
 * sheets and placing grids, small multiple charts and treemaps in panels, sorting, ranking,
 * filtering, drill mode, slicer selections and chart settings. Most public operations follow one
 * pattern: create an Action, let a private overload add Commands whose execute and undo delegates
 * capture the prior state, then hand the Action to ExecuteAndAddAction. Exec methods then raise
 * the virtual hooks AxisChanged, HierarchiesMoved, HierarchyChanged or ControlChanged so
 * subclasses can refresh what they display. For small multiple charts, AxisChanged and
 * HierarchiesMoved also copy report axis state into the chart's own four axes. Subclasses supply
 * the concrete Sheet, SmallMultipleChart and Treemap objects, and a "bookstate" XML fragment can
 * be read back into the book's task pane settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Xml;
using GemBox.Spreadsheet;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.Model.Analytics;
using TalmeVio.Xml.Serialization;


namespace TalmeVio.Controller
{
    // Handle the whole workbook
    public abstract class AnalyticsbookController : UndoableController, IDisposable
    {
        /// <summary>
        /// Data engine used to build new reports, rebuild dimensions after selection changes, and
        /// create the dimensions and members that make up sort, rank and filter slices.
        /// </summary>
        protected DataEngine _de;
        /// <summary>
        /// The book every operation works on. Dispose sets it to null, so no other member may be
        /// called after Dispose.
        /// </summary>
        protected Book _book;

        /// <summary>
        /// Created on first use by the BookController property and reused after that.
        /// </summary>
        private WorkbookController _bookController;

        /// <summary>
        /// Factory hooks used by AddSheet, AddSmallMultiple and AddTreemap, so a subclass decides
        /// the concrete type of each new sheet, chart or treemap.
        /// </summary>
        protected abstract Sheet CreateSheet();

        protected abstract SmallMultipleChart CreateSmallMultipleChart();

        protected abstract Treemap CreateTreemap();

        /// <summary>
        /// Both arguments are stored as given, so the data engine and book stay shared with the
        /// caller.
        /// </summary>
        public AnalyticsbookController(DataEngine de, Book book)
        {
            _de = de;
            _book = book;
        }

        public Book Book
        {
            get
            {
                return _book;
            }
        }

        public WorkbookController BookController
        {
            get
                {
                // A WorkbookController is built around Book.Workbook on the first read only, and
                // the same instance is returned on every later read.
                if (_bookController == null)
                    _bookController = new WorkbookController(Book.Workbook);
                return _bookController;
                }
        }

        /// <summary>Called when a controls properties have changed. Use so changed controls can be refreshed.</summary>
        protected virtual void ControlChanged(IGuidObject ctrl) { }

        /// <summary>Called when a controls hierarchy has changed. Use so changed controls can be refreshed.</summary>
        protected virtual void HierarchyChanged(string uniquename) { }

        /// <summary>Called when a controls hierarchies have been moved in axes.</summary>
        protected virtual void HierarchiesMoved(IGuidObject ctrl, Report rep)
        {
            // Copies the unique names of each report axis's dimensions into the chart's category,
            // series, chart-area column and chart-area row axes, in that order of the mapping.
            // With multiple values, the four axes take ColumnLevel, RowLevel, Pages and Chapters.
            // Otherwise they take Values, ColumnLevel, RowLevel and Pages.
            if (ctrl is SmallMultipleChart)
            {
                SmallMultipleChart smc = (SmallMultipleChart)ctrl;
                Axes[] mapping = GetSmallMultipleAxisMapping(rep, smc);
                SetupSmallMultipleAxisHierarchies(smc.CategoryAxis, rep.Axes[mapping[0]]);
                SetupSmallMultipleAxisHierarchies(smc.SeriesAxis, rep.Axes[mapping[1]]);
                SetupSmallMultipleAxisHierarchies(smc.ChartAreaColumnAxis, rep.Axes[mapping[2]]);
                SetupSmallMultipleAxisHierarchies(smc.ChartAreaRowAxis, rep.Axes[mapping[3]]);
            }
            else if (ctrl is Treemap)
            {
                // For a treemap, the Summary axis keeps at most one dimension here: when it holds
                // more than one, its last dimension is moved to AreaLevel1.
                Treemap tm = (Treemap)ctrl;
                // If we are moving areas out make sure it isnt padded out to not be in the list
                if (tm.Report.Axes[Axes.Summary].Dimensions.Count > 1)
                    tm.Report.Axes[Axes.Summary].Dimensions.Last().Move(Axes.AreaLevel1);
                // This check has to come after the move above, since that move can be what puts
                // the first dimension on AreaLevel1. One or more AreaLevel1 dimensions gives
                // RowAndDescendants; none gives Row.
                tm.Layout = tm.Report.Axes[Axes.AreaLevel1].Dimensions.Count > 0 ? Treemap.ReportLayoutTypes.RowAndDescendants : Treemap.ReportLayoutTypes.Row;
            }
        }

        /// <summary>Called when a controls axis has changed. Use so changed controls can be refreshed.</summary>
        protected virtual void AxisChanged(IGuidObject ctrl, Report rep)
        {
            // Only small multiple charts are updated here. Each chart axis gets the NonEmpty flag
            // and the set functions of its mapped report axis, using the same mapping as
            // HierarchiesMoved.
            if (ctrl is SmallMultipleChart)
            {
                SmallMultipleChart smc = (SmallMultipleChart)ctrl;
                Axes[] mapping = GetSmallMultipleAxisMapping(rep, smc);
                SetupSmallMultipleAxisSetFunctions(smc.CategoryAxis, rep.Axes[mapping[0]]);
                SetupSmallMultipleAxisSetFunctions(smc.SeriesAxis, rep.Axes[mapping[1]]);
                SetupSmallMultipleAxisSetFunctions(smc.ChartAreaColumnAxis, rep.Axes[mapping[2]]);
                SetupSmallMultipleAxisSetFunctions(smc.ChartAreaRowAxis, rep.Axes[mapping[3]]);
            }
        }

        /// <summary>
        /// Besides returning the mapping, this sets smc.XYZHierarchy as a side effect. It becomes
        /// the first Values dimension's unique name when the chart has multiple values and that
        /// axis is not empty. Otherwise it becomes null. Both hooks call this, so XYZHierarchy is
        /// refreshed on every axis or hierarchy change.
        /// </summary>
        private static Axes[] GetSmallMultipleAxisMapping(Report rep, SmallMultipleChart smc)
        {
            Axes[] mapping;
            if (smc.HasMultipleValues)
            {
                smc.XYZHierarchy = rep.Axes[Axes.Values].Dimensions.Count == 0 ? null : rep.Axes[Axes.Values].Dimensions[0].UniqueName;
                mapping = new Axes[] { Axes.ColumnLevel, Axes.RowLevel, Axes.Pages, Axes.Chapters };
            }
            else
            {
                smc.XYZHierarchy = null;
                mapping = new Axes[] { Axes.Values, Axes.ColumnLevel, Axes.RowLevel, Axes.Pages };
            }
            return mapping;
        }

        private void SetupSmallMultipleAxisHierarchies(SmallMultipleChart.Axis smAxis, Axis repAxis)
        {
            // An empty report axis gives the chart axis null, not an empty list.
            smAxis.Hierarchies = repAxis.Dimensions.Count == 0 ? null : repAxis.Dimensions.Select(dim => dim.UniqueName).ToList();
        }

        private void SetupSmallMultipleAxisSetFunctions(SmallMultipleChart.Axis smAxis, Axis repAxis)
        {
            smAxis.NonEmpty = repAxis.NonEmpty;
            // The chart axis is cleared first, so a report axis with no set functions leaves the
            // chart axis with none too.
            smAxis.SetFunctions.Clear();
            if (repAxis.SetFunctions.Count > 0)
            {
                // The XML is assigned inside an UnknownElementReader scope built from
                // Book.ReadCustomXml. The same scope wraps every set function or member selection
                // XML load in this class.
                using (new UnknownElementReader(Book.ReadCustomXml))
                    smAxis.SetFunctions.Xml = repAxis.SetFunctions.Xml;
            }
        }

        /// <summary>Activate a new sheet by index.</summary>
        public void ActivateSheet(int SheetIndex)
        {
            // The index becomes the sheet's name before anything is recorded, so the undo command
            // refers to the sheet by name rather than by position.
            ActivateSheet(_book.Sheets[SheetIndex].Name);
        }

        /// <summary>Activate a new sheet by name.</summary>
        public void ActivateSheet(string SheetName)
        {
            // The action title carries the target sheet name.
            Action a = CreateAction("Change to '" + SheetName + "'");
            ActivateSheet(SheetName, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>Activate a new sheet by name, adding commands to change the sheet to the given action object.</summary>
        private void ActivateSheet(string SheetName, Action action)
        {
            string NewSheet = SheetName;
            // The current sheet name is read when the command is built, not when it is undone.
            // Undo therefore returns to the sheet that was active before this change.
            string OldSheet = _book.ActiveSheet.Name;
            Command cmd = new Command(
                delegate() { ActivateSheetExec(NewSheet); }, //execute
                delegate() { ActivateSheetExec(OldSheet); }  //undo
                );
            action.Commands.Add(cmd);
        }

        /// <summary>Actually activate the sheet. Used by Command objects.</summary>
        private void ActivateSheetExec(string SheetName)
        {
            Sheet ws = _book.Sheets[SheetName];
            // If the name no longer resolves to a sheet (the lookup gives null), the active sheet
            // is left as it is rather than set to null.
            if (ws != null)
                _book.ActiveSheet = ws;
        }

        public virtual Sheet AddSheet(string name, Layout layout)
        {
            // Makes the name unique through GetNextUniqueOrdinal. A candidate is accepted only
            // when no existing sheet matches it, ignoring case under the current culture.
            name = name.GetNextUniqueOrdinal(null, ws => !_book.Sheets.Any(ws2 =>
                ws2.Name.Equals(ws, StringComparison.CurrentCultureIgnoreCase)));

            // The sheet is added to the book directly and is not recorded as an undoable action.
            Sheet s = CreateSheet();
            s.Name = name;
            s.Layout = layout;
            _book.Sheets.Add(s);
            return s;
        }

        /// <summary>
        /// Add a grid to a panel
        /// </summary>
        public virtual Grid AddGrid(Data.Connection conn, LayoutPanel pnl)
        {
            // Unlike charts and treemaps, the grid is created here directly instead of through a
            // factory hook.
            Grid grd = new Grid();
            grd.Report = _de.BuildReport(conn);
            // New controls start with drilling turned off; SetDrillMode or UpdateLayout can change
            // this later.
            grd.Report.DrillMode = DrillModes.NoDrill;
            // give the report default report settings for new grids
            GridController.InitGridAndReportDefaults(_book.Workbook, grd, null, null, true);

            // Hide all the descriptions
            grd.FiltersHidden = grd.HideColumnLabels = grd.HideRowLabels = grd.HideDimensionLabels = grd.HideDimensionLabelIndicators = true;
            // All label areas above are hidden, and with no gap the data sits directly under the
            // hidden filter area.
            grd.GapBetweenFiltersAndData = 0;
            // Set all the axes to suppress empty sets by default.
            SetNonEmpty(grd.Report, true);

            // The grid replaces whatever control the panel held. EnsureSheets runs only after the
            // panel holds the new control. None of this is undoable.
            pnl.Control = grd;
            _book.EnsureSheets();

            return grd;
        }

        /// <summary>
        ///  Add a Small Multiple to a panel
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="pnl"></param>
        /// <returns></returns>
        public virtual SmallMultipleChart AddSmallMultiple(Data.Connection conn, LayoutPanel pnl)
        {
            // Same steps as AddGrid, but with a subclass-supplied chart and without the grid
            // defaults or hidden labels.
            SmallMultipleChart smc = CreateSmallMultipleChart();
            smc.Report = _de.BuildReport(conn);
            smc.Report.DrillMode = DrillModes.NoDrill;
            SetNonEmpty(smc.Report, true);

            pnl.Control = smc;

            _book.EnsureSheets();

            return smc;
        }

        /// <summary>
        /// Add a Treemap to a panel
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="pnl"></param>
        /// <returns></returns>
        public virtual Treemap AddTreemap(Data.Connection conn, LayoutPanel pnl)
        {
            // Same steps as AddSmallMultiple, with a subclass-supplied treemap.
            Treemap tm = CreateTreemap();
            tm.Report = _de.BuildReport(conn);
            tm.Report.DrillMode = DrillModes.NoDrill;
            SetNonEmpty(tm.Report, true);

            pnl.Control = tm;

            _book.EnsureSheets();

            return tm;
        }

        /// <summary>
        /// Set whether all the axes of a report suppress empty sets.
        /// </summary>
        private static void SetNonEmpty(Report rep, bool nonEmpty)
        {
            // Applies to every axis the report enumerates, not only the four in ReportAxes.
            foreach (Axis ax in rep.Axes)
                ax.NonEmpty = nonEmpty;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // The book is disposed only when it implements IDisposable. The cached
            // WorkbookController and the small multiple controllers are left as they are.
            if (_book is IDisposable)
                ((IDisposable)_book).Dispose();
            _book = null;
        }
        #endregion

        public void SetSlicerSelections(DimensionSlicer slicer, string[] members)
        {
            // One undoable step per call; the action runs as soon as it is built.
            Action a = CreateAction("Change Slicer");
            SetSlicerSelections(slicer, members, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>Select a set of members from a slicer, adding the commands to the given action</summary>
        private void SetSlicerSelections(DimensionSlicer slicer, string[] members, Action action)
        {
            // The current selection is copied into a new array now, so undo restores the members
            // selected before this change. The new members array is captured by reference, not
            // copied.
            string[] oldMems = slicer.MembersSelected.ToArray();
            Command cmd = new Command(
                delegate() { SetSlicerSelectionsExec(slicer, members); }, //execute
                delegate() { SetSlicerSelectionsExec(slicer, oldMems); }  //undo
                );
            action.Commands.Add(cmd);
        }

        /// <summary>Select a set of members from a slicer. Used by Command objects.</summary>
        private void SetSlicerSelectionsExec(DimensionSlicer slicer, string[] members)
        {
            // The slicer's own selection is set first, and only then are the workbook's custom
            // member selection links applied from that slicer.
            slicer.SetMembersSelected(members);
            _book.Workbook.ApplyCustomMemberSelectionLinks(slicer);
        }

        /// <summary>
        /// Searches the axes in the dictionary's enumeration order and each list from the start,
        /// returning the first entry whose unique name matches exactly (ordinal, case-sensitive).
        /// When nothing matches, axis is Filters and index is -1.
        /// </summary>
        protected bool TryFindHierarchy(
            Dictionary<Axes, List<HierarchyInfo>> axesInfo, string un,
            out Axes axis, out int index)
        {
            foreach (var kvp in axesInfo)
            {
                for (int i = 0; i < kvp.Value.Count; ++i)
                {
                    if (kvp.Value[i].UniqueName == un)
                    {
                        axis = kvp.Key;
                        index = i;
                        return true;
                    }
                }
            }
            axis = Axes.Filters; index = -1;
            return false;
        }

        /// <summary>
        /// Read-only snapshot of one hierarchy taken from a report axis. The default struct value
        /// has a null name and no selections.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{UniqueName}")]
        public struct HierarchyInfo
        {
            private string _uniqueName;
            private bool _requiresSlicer;
            private MemberSelectionCollection _selections;

            public HierarchyInfo(string un, bool slicer)
            {
                _uniqueName = un;
                _requiresSlicer = slicer;
                _selections = null;
            }

            /// <summary>
            /// HasSelections tests only for a non-null collection. A collection that is empty still
            /// counts as having selections, and GatherExistingLayout always passes one.
            /// </summary>
            public HierarchyInfo(string un, bool slicer, MemberSelectionCollection selections)
            {
                _uniqueName = un;
                _requiresSlicer = slicer;
                _selections = selections;
            }

            public string UniqueName { get { return _uniqueName; } }
            public bool RequiresSlicer { get { return _requiresSlicer; } }
            public MemberSelectionCollection Selections { get { return _selections; } }
            public bool HasSelections { get { return _selections != null; } }
        }

        /// <summary>
        /// Takes its snapshot from the first report on the active sheet, and returns an empty
        /// dictionary when that sheet has no report. Each requested axis maps to a list in
        /// dimension order. Listing an axis twice makes Dictionary.Add throw.
        /// </summary>
        protected Dictionary<Axes, List<HierarchyInfo>> GatherExistingLayout(IEnumerable<Axes> axes)
        {
            var axesInfo = new Dictionary<Axes, List<HierarchyInfo>>();

            Report rep = _book.ActiveSheet.GetFirstReport();
            if (rep != null)
            {
                foreach (Axes axis in axes)
                {
                    Axis a = rep.Axes[axis];
                    List<HierarchyInfo> infos = new List<HierarchyInfo>(a.Dimensions.Count);
                    for (int i = 0; i < a.Dimensions.Count; ++i)
                    {
                        // A fresh collection per dimension, so snapshots of different hierarchies
                        // never share selection objects.
                        MemberSelectionCollection selections = new MemberSelectionCollection("");
                        bool requiresSlicer = false;
                        var dim = a.Dimensions[i];
                        AddSelections(dim, selections, ref requiresSlicer);
                        infos.Add(new HierarchyInfo(dim.UniqueName, requiresSlicer, selections));
                    }
                    axesInfo.Add(axis, infos);
                }
            }

            return axesInfo;
        }

        /// <summary>
        /// Flattens a dimension's member selections into one collection. Plain selections are
        /// copied with CopyFrom, so the snapshot does not share objects with the report. A
        /// slicer-backed selection is replaced, recursively, by the selections of the first Values
        /// dimension of the slicer's own report. For example, one plain selection plus one slicer
        /// item whose slicer has SelectAll false yields the plain copy plus the slicer's
        /// selections, with the flag set to true.
        /// </summary>
        protected void AddSelections(Dimension hier, MemberSelectionCollection selections,
            ref bool hasAdjustableSlicer)
        {
            for (int mi = 0; mi < hier.MemberSelections.Count; ++mi)
            {
                MemberSelection ms = hier.MemberSelections[mi];
                if (ms.Item is DimensionSlicerSelectionItem)
                {
                    // If the slicer isnt set to "all" then this isnt an easily reversable item.
                    DimensionSlicer ds = ((DimensionSlicerSelectionItem)ms.Item).Slicer;
                    // The flag is OR-ed, so it stays true once any slicer along the chain is not
                    // set to select all.
                    hasAdjustableSlicer |= !ds.SelectAll;
                    // Assumes the slicer's report has at least one dimension on its Values axis.
                    AddSelections(ds.Report.Axes[Axes.Values].Dimensions[0], selections, ref hasAdjustableSlicer);
                }
                else
                {
                    MemberSelection ms2 = new MemberSelection();
                    ms2.CopyFrom(ms);
                    selections.Add(ms2);
                }
            }
        }

        /// <summary>
        /// Maps each dimension unique name to its member selection XML, taking the dimension from
        /// each cell's axis and dimension index. When several cells point at the same dimension,
        /// only the first one is recorded.
        /// </summary>
        protected static Dictionary<string, string> GetDimensionMemberSelectionXml(Report rep, List<GridMemberCell> cells)
        {
            Dictionary<string, string> currentSelectionsByDimension = new Dictionary<string, string>(cells.Count);
            foreach (var cell in cells)
            {
                Dimension dim = rep.Axes[cell.Axis].Dimensions[cell.Dimension];
                if (!currentSelectionsByDimension.ContainsKey(dim.UniqueName))
                    currentSelectionsByDimension.Add(dim.UniqueName, dim.MemberSelections.Xml);
            }
            return currentSelectionsByDimension;
        }

        protected static string GetDimensionMemberSelectionXml(Report rep, string hierarchy)
        {
            // The result is read back by the requested name, which relies on the found dimension's
            // UniqueName being exactly that string.
            return GetDimensionMemberSelectionXml(rep, new string[] { hierarchy })[hierarchy];
        }

        /// <summary>
        /// Record the members selections of the given hierarchy.
        /// </summary>
        /// <returns>A string to be fed into the SetDimensionMemberSelections function.</returns>
        protected static Dictionary<string, string> GetDimensionMemberSelectionXml(Report rep, IEnumerable<string> hierarchies)
        {
            Dictionary<string, string> currentSelectionsByDimension = new Dictionary<string, string>();
            foreach (var hier in hierarchies)
            {
                // The dimension is found by name in the report and used without a null check, so
                // every name passed in must exist in the report.
                Dimension dim = rep.FindDimension(hier);
                if (!currentSelectionsByDimension.ContainsKey(dim.UniqueName))
                    currentSelectionsByDimension.Add(dim.UniqueName, dim.MemberSelections.Xml);
            }
            return currentSelectionsByDimension;
        }

        /// <summary>
        /// Set the member selection of the hierarchy.
        /// </summary>
        protected void SetDimensionMemberSelections(IGuidObject ctrl, Report rep, string hierarchy, string selections)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add(hierarchy, selections);
            // Wraps the single hierarchy in a dictionary so both overloads share one path.
            SetDimensionMemberSelections(ctrl, rep, dict);
        }

        protected void SetDimensionMemberSelections(IGuidObject ctrl, Report rep, Dictionary<string, string> selections)
        {
            // Works as the reverse of GetDimensionMemberSelectionXml. A null or empty string
            // clears the selections; any other value is loaded as XML. Each dimension is then
            // rebuilt by the data engine against the report's connection, and HierarchyChanged
            // fires once per dimension. ControlChanged fires once at the end, after the XML reader
            // scope has closed.
            using (new UnknownElementReader(Book.ReadCustomXml))
            {
                foreach (var kvp in selections)
                {
                    Dimension dim = rep.FindDimension(kvp.Key);
                    if (string.IsNullOrEmpty(kvp.Value))
                        dim.MemberSelections.Clear();
                    else
                        dim.MemberSelections.Xml = kvp.Value;
                    _de.RebuildDimension(rep.Connection, dim);

                    // Raise the event saying the control has changed
                    HierarchyChanged(dim.UniqueName);
                }
            }

            // Raise the event saying the control has changed
            ControlChanged(ctrl);
        }

        /// <summary>
        /// Records dimension order only for the four ReportAxes. Dimensions on Filters, RowLabel or
        /// Chapters are not part of the result.
        /// </summary>
        protected Dictionary<Axes, List<string>> GetDimensionPositions(Report rep)
        {
            Dictionary<Axes, List<string>> positions = new Dictionary<Axes, List<string>>();
            foreach (Axes axis in ReportAxes)
            {
                Axis a = rep.Axes[axis];
                List<string> dims = new List<string>();
                foreach (Dimension dim in a.Dimensions)
                    dims.Add(dim.UniqueName);
                positions.Add(axis, dims);
            }
            return positions;
        }

        /// <summary>
        /// Restores a layout saved by GetDimensionPositions. For each of the ReportAxes in turn,
        /// every dimension is first moved onto RowLabel, then the saved names are moved back in
        /// list order, so the final order matches the list. The dictionary must hold a key for each
        /// of the ReportAxes, and every name must resolve through FindDimension.
        /// </summary>
        protected void SetDimensionPositions(IGuidObject ctrl, Report rep, Dictionary<Axes, List<string>> positions)
        {
            // Move all the dims to the end of rows
            foreach (Axes axis in ReportAxes)
            {
                Axis a = rep.Axes[axis];
                // The loop always takes index 0, relying on Move to take the dimension off this
                // axis so the count falls each time.
                while (a.Dimensions.Count > 0)
                    a.Dimensions[0].Move(Axes.RowLabel);
                foreach (var un in positions[axis])
                    rep.FindDimension(un).Move(axis);
            }
            // Chart and treemap axes are refreshed before ControlChanged fires, so any refresh
            // sees the new layout.
            HierarchiesMoved(ctrl, rep);
            // Raise the event saying the control has changed
            ControlChanged(ctrl);
        }



        /// <summary>
        /// Renames in place, outside the undo system and without the uniqueness step AddSheet uses.
        /// </summary>
        public void RenameSheetTab(int index, string name)
        {
            _book.Sheets[index].Name = name;
        }

        public void ReorderSheetTabs(int[] newIndexes)
        {
            // The active sheet is kept by reference and set again after sorting, so reordering
            // tabs never changes which sheet is active.
            Sheet oldws = _book.ActiveSheet;
            _book.Sheets.Sort(new SortByIndexComparer<Sheet>(_book.Sheets, newIndexes));
            _book.ActiveSheet = oldws;
        }

        public void DeleteSheetTab(int index)
        {
            // Deleting is silently refused when the book has fewer than two sheets, so a book
            // never loses its last sheet here.
            if(_book.Sheets.Count < 2)
                return;

            string activesheet = _book.ActiveSheet.Name;
            var ws = _book.Sheets[index];
            // Every slicer on the sheet is cast to DimensionSlicer, and empty panels are skipped,
            // before both lists go to DeleteControls.
            var slicersToRemove = ws.Slicers.Select(slicer => (DimensionSlicer)slicer).ToArray();
            var controlsToRemove = ws.Layout.Controls.Where(ctrl => ctrl != null).ToArray();
            DeleteControls(slicersToRemove, controlsToRemove);
            
            // Linked reports and backing worksheets are removed before the sheet itself. The
            // removal is not a command, so the undo history is cleared so that older commands
            // cannot refer to missing objects.
            _book.Sheets.RemoveAt(index);
            // After deleting the whole sheet dont support undo
            ClearUndoStack();

            // The previously active sheet is looked up again by name, since indexes shift after
            // removal. If that was the deleted sheet, the lookup gives null and the first sheet
            // becomes active.
            Sheet actsheet = _book.Sheets[activesheet];
            if(actsheet == null)
                _book.ActiveSheet = _book.Sheets[0];
            else
                _book.ActiveSheet = actsheet;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="slicersToRemove"></param>
        /// <param name="controlsToRemove"></param>
        protected virtual void DeleteControls(DimensionSlicer[] slicersToRemove, IGuidObject[] controlsToRemove)
        {
            // Works in two phases. First the linked reports of the slicers, and of any controls
            // that implement ILinkedReport, are deleted through a ReportLinkController. Then the
            // slicers are removed by Guid from the workbook sheet that holds dimension slicers,
            // and each control's backing workbook worksheet, named by Book.GetSheetName, is
            // removed when it exists.
            ReportLinkController reportLinkController = new ReportLinkController(_book.Workbook);
            // First Dispose of removed controls
            foreach (var slicer in slicersToRemove)
                reportLinkController.DeleteLinkedReport(slicer);
            foreach (var ctrl in controlsToRemove.OfType<ILinkedReport>()) // Select out only ILinkedReports.
                reportLinkController.DeleteLinkedReport(ctrl);

            // Then remove the from the worksheet
            TalmeVio.Model.Worksheet sheet = _book.Workbook.Worksheets["@@TALMEVIOSLICERS@@"];
            foreach (var slicer in slicersToRemove)
                sheet.DimensionSlicers.Remove(sheet.DimensionSlicers[slicer.Guid]);

            foreach (var ctrl in controlsToRemove)
            {
                // Remove the worksheet from the book
                string sheetname = Book.GetSheetName(ctrl);

                TalmeVio.Model.Worksheet ws = _book.Workbook.Worksheets[sheetname];
                if (ws != null)
                    _book.Workbook.Worksheets.Remove(ws);
            }
        }

        /// <summary>Change the <paramref name="layout"/> of the supplied <paramref name="sheet"/> using the other supplied parameters.</summary>
        public virtual void UpdateLayout(Sheet sheet, Layout layout, Directions orient, int[] newOrder,
            DrillModes drillMode, int pagemems, int sectionmems, bool wrapchartareas)
        {
            // Only a split panel layout takes the orientation and panel order. Drill mode and
            // paging below apply to every layout type. None of this is undoable.
            if (layout is SplitPanelLayout)
            {
                SplitPanelLayout split = (SplitPanelLayout)layout;
                split.SplitOrientation = orient;
                SortByIndexComparer<LayoutPanel> comparer = new SortByIndexComparer<LayoutPanel>(split.Panels, newOrder);
                split.Panels.Sort(comparer);
            }

            // Every non-empty panel's report gets the new drill mode. For small multiple charts,
            // pagemems sets the page size of the chart-area column axis and sectionmems that of
            // the row axis. ControlChanged fires only for these charts.
            foreach (IGuidObject ctrl in layout.Controls)
            {
                if (ctrl != null)
                {
                    var report = ctrl.GetReport();
                    if (report != null)
                        report.DrillMode = drillMode;
                    if (ctrl is SmallMultipleChart)
                    {
                        SmallMultipleChart chart = ((SmallMultipleChart)ctrl);
                        chart.ChartAreaColumnAxis.Paging.PageSize = new IntVariable(pagemems);
                        chart.ChartAreaRowAxis.Paging.PageSize = new IntVariable(sectionmems);
                        chart.WrapChartAreas = wrapchartareas;
                        ControlChanged(chart);
                    }
                }
            }
        }

        public void SortAxis(Axes axis, string sortType, string[] slice)
        {
            // One action covers every control with a report on the active sheet. Each gets its own
            // command, and the action runs only when at least one command was added.
            Action a = CreateAction("Sort Axis");
            // Add commands to all the charts
            foreach (var ctrl in _book.ActiveSheet.Layout.Controls)
            {
                var rep = ctrl.GetReport();
                if (rep != null)
                    SortAxis(ctrl, rep, axis, sortType, slice, a);
            }
            if (a.Commands.Count > 0)
                ExecuteAndAddAction(a);
        }

        private void SortAxis(IGuidObject ctrl, Report rep, Axes axis, string sortType, string[] slice, Action a)
        {
            Axis ax = rep.Axes[axis];
            // The axis's whole set-function XML is saved when the command is built. Undo loads it
            // back in full, which also removes whatever the execute step appended.
            string oldXml = ax.SetFunctions.Xml;
            Command cmd = new Command(
                delegate() { SortAxisExec(ctrl, rep, ax, sortType, slice); }, //execute
                delegate() { RestoreAxisSetFuncsExec(ctrl, rep, ax, oldXml); }  //undo
                );
            a.Commands.Add(cmd);
        }

        /// <summary>
        /// Accepts ASC, DESC, ASCNOBRK, DESCNOBRK, ALPHA and TOGGLE. With TOGGLE, the deepest
        /// existing function is checked. If it is a Sorting and the slice check matches, that
        /// sort's direction is flipped in place and nothing new is added. Otherwise TOGGLE falls
        /// through as a new DESC sort, so a first TOGGLE on an unsorted axis adds a descending
        /// sort.
        /// </summary>
        private void SortAxisExec(IGuidObject ctrl, Report rep, Axis ax, string sortType, string[] slice)
        {
            bool updateSorting = true;

            // Toggle should be ASC then DESC when repeated on same axis.
            if (sortType == "TOGGLE")
            {
                Sorting lastsort = GetLastAxisSet(ax) as Sorting;
                if (lastsort != null)
                {
                    var oldslice = new List<string>();
                    foreach (var dim in lastsort.Slice)
                    {
                        if (dim.MemberSelections.Count == 1)
                            oldslice.Add(dim.MemberSelections[0].Item.UniqueName);
                    }
                    var cellmems = oldslice.ToArray();
                    var newmems = slice.ToArray();

                    Array.Sort(cellmems);
                    Array.Sort(newmems);
                    if (IList.Equals(cellmems, newmems))
                    {
                        var dir = lastsort.Direction.Value;
                        // The existing Sorting object is changed directly, so the nesting of set
                        // functions on the axis stays as it was.
                        lastsort.Direction = new SortingDirectionVariable(dir == SortingDirection.Ascending ? SortingDirection.Descending : SortingDirection.Ascending);
                        updateSorting = false;
                    }
                }
                if (updateSorting)
                    sortType = "DESC";
            }

            if (updateSorting)
            {
                // ASC and DESC break hierarchies (PreserveHierarchy false), while the NOBRK
                // variants keep them; all four sort by value with the given slice. ALPHA sorts
                // ascending by caption and uses no slice. Any other value throws before anything
                // is added, so the axis is unchanged.
                Sorting s = new Sorting();
                s.PreserveHierarchy = false;
                bool addslice = false;
                switch (sortType)
                {
                    case "ASC":
                        s.Direction = new SortingDirectionVariable(SortingDirection.Ascending);
                        s.PreserveHierarchy = false;
                        s.Type = SortingType.RetainHierarchiesWithSlice;
                        addslice = true;
                        break;
                    case "DESC":
                        s.Direction = new SortingDirectionVariable(SortingDirection.Descending);
                        s.PreserveHierarchy = false;
                        s.Type = SortingType.RetainHierarchiesWithSlice;
                        addslice = true;
                        break;
                    case "ASCNOBRK":
                        s.Direction = new SortingDirectionVariable(SortingDirection.Ascending);
                        s.PreserveHierarchy = true;
                        s.Type = SortingType.RetainHierarchiesWithSlice;
                        addslice = true;
                        break;
                    case "DESCNOBRK":
                        s.Direction = new SortingDirectionVariable(SortingDirection.Descending);
                        s.PreserveHierarchy = true;
                        s.Type = SortingType.RetainHierarchiesWithSlice;
                        addslice = true;
                        break;
                    case "ALPHA":
                        s.Direction = new SortingDirectionVariable(SortingDirection.Ascending);
                        s.Type = SortingType.Caption;
                        break;
                    default:
                        throw new NotImplementedException("'" + sortType + "' is not a recognised sortType.");
                }

                if (addslice)
                {
                    // Each slice member becomes its own dimension holding one selection. The
                    // hierarchy comes from the member's HIERARCHY_UNIQUE_NAME property, and both
                    // dimension and member are created through the data engine on the report's
                    // connection.
                    foreach (string member in slice)
                    {
                        string hier = _de.GetMemberProp(rep.Connection, member, "HIERARCHY_UNIQUE_NAME");
                        var dim = _de.InitDimension(rep.Connection, hier);
                        var mem = _de.InitMember(rep.Connection, member);
                        dim.MemberSelections.Add(new MemberSelection(mem));
                        s.Slice.Add(dim);
                    }
                }

                // The new sort is nested beneath the deepest existing set function instead of
                // replacing it.
                GetAxisSetToAddTo(ax).Add(s);
            }

            // These run even when TOGGLE only flipped a direction, so charts still pick up the
            // change.
            AxisChanged(ctrl, rep);
            // Raise the event saying the control has changed
            ControlChanged(ctrl);
        }

        public void RankAxis(Axes axis, bool top, int count, string[] slice)
        {
            // Same pattern as SortAxis: one command per report on the active sheet, run only if
            // any were added.
            Action a = CreateAction("Rank Axis");
            // Add commands to all the charts
            foreach (var ctrl in _book.ActiveSheet.Layout.Controls)
            {
                var rep = ctrl.GetReport();
                if (rep != null)
                    RankAxis(ctrl, rep, axis, top, count, slice, a);
            }
            if (a.Commands.Count > 0)
                ExecuteAndAddAction(a);
        }

        private void RankAxis(IGuidObject ctrl, Report rep, Axes axis, bool top, int count, string[] slice, Action a)
        {
            Axis ax = rep.Axes[axis];
            string oldXml = ax.SetFunctions.Xml;
            Command cmd = new Command(
                delegate() { RankAxisExec(ctrl, rep, ax, top, count, slice); }, //execute
                delegate() { RestoreAxisSetFuncsExec(ctrl, rep, ax, oldXml); }  //undo
                );
            a.Commands.Add(cmd);
        }

        /// <summary>
        /// Always adds a new ranking, keeping the top or bottom count of items as measured on the
        /// slice, nested under the deepest existing function. Unlike sorting, there is no toggle or
        /// reuse of an existing entry.
        /// </summary>
        private void RankAxisExec(IGuidObject ctrl, Report rep, Axis ax, bool top, int count, string[] slice)
        {
            Ranking r = new Ranking();
            r.IsTop = new BoolVariable(top);
            r.Count = new IntVariable(count);
            foreach (string member in slice)
            {
                string hier = _de.GetMemberProp(rep.Connection, member, "HIERARCHY_UNIQUE_NAME");
                var dim = _de.InitDimension(rep.Connection, hier);
                var mem = _de.InitMember(rep.Connection, member);
                dim.MemberSelections.Add(new MemberSelection(mem));
                r.Slice.Add(dim);
            }
            GetAxisSetToAddTo(ax).Add(r);
            AxisChanged(ctrl, rep);
            // Raise the event saying the control has changed
            ControlChanged(ctrl);
        }

        public void FilterAxis(Axes axis, ComparisonOperators op, double value, string[] slice)
        {
            // Same pattern as SortAxis and RankAxis, with undo restoring the saved set-function
            // XML.
            Action a = CreateAction("Filter Axis");
            // Add commands to all the charts
            foreach (var ctrl in _book.ActiveSheet.Layout.Controls)
            {
                var rep = ctrl.GetReport();
                if (rep != null)
                    FilterAxis(ctrl, rep, axis, op, value, slice, a);
            }
            if (a.Commands.Count > 0)
                ExecuteAndAddAction(a);
        }

        private void FilterAxis(IGuidObject ctrl, Report rep, Axes axis, 
            ComparisonOperators op, double value, string[] slice, Action a)
        {
            Axis ax = rep.Axes[axis];
            string oldXml = ax.SetFunctions.Xml;
            Command cmd = new Command(
                delegate() { FilterAxisExec(ctrl, rep, ax, op, value, slice); }, //execute
                delegate() { RestoreAxisSetFuncsExec(ctrl, rep, ax, oldXml); }  //undo
                );
            a.Commands.Add(cmd);
        }

        private void FilterAxisExec(IGuidObject ctrl, Report rep, Axis ax, 
            ComparisonOperators op, double value, string[] slice)
        {
            // Compares each item against the value using the operator. The slice members are
            // placed in LeftDimensions, built the same way as the sort and rank slices.
            Filter f = new Filter();
            f.FilterOperation = new ComparisonOperatorVariable(op);
            f.Value = new DoubleVariable(value);
            foreach (string member in slice)
            {
                string hier = _de.GetMemberProp(rep.Connection, member, "HIERARCHY_UNIQUE_NAME");
                var dim = _de.InitDimension(rep.Connection, hier);
                var mem = _de.InitMember(rep.Connection, member);
                dim.MemberSelections.Add(new MemberSelection(mem));
                f.LeftDimensions.Add(dim);
            }
            GetAxisSetToAddTo(ax).Add(f);
            AxisChanged(ctrl, rep);
            // Raise the event saying the control has changed
            ControlChanged(ctrl);
        }

        public SetFunction GetLastAxisSet(Axes axis)
        {
            // Reads the first report on the active sheet only, and gives null when the sheet has
            // no report.
            Report rep = _book.ActiveSheet.GetFirstReport();
            if (rep == null)
                return null;
            return GetLastAxisSet(rep.Axes[axis]);
        }

        /// <summary>Go down the set functions hierarchy to the lowest level.</summary>
        private static SetFunction GetLastAxisSet(Axis ax)
        {
            // Follows the first child at each level, ignoring siblings. For example, an axis
            // holding a Sorting whose first child is a Ranking with no children returns that
            // Ranking. An axis with no set functions returns null.
            if (ax.SetFunctions.Count == 0)
                return null;
            SetFunction s = ax.SetFunctions[0];
            while (s.SetFunctions.Count > 0)
                s = s.SetFunctions[0];
            return s;
        }

        /// <summary>Get the lowest level set function collection to add new functions to.</summary>
        private static SetFunctionCollection GetAxisSetToAddTo(Axis ax)
        {
            // Walks down through first elements until it reaches an empty collection. An empty
            // axis returns the axis's own collection. An axis holding one childless Sorting
            // returns that Sorting's child collection, so each new function is nested one level
            // below the last.
            SetFunctionCollection l = ax.SetFunctions;
            while (l.Count > 0)
                l = l[0].SetFunctions;
            // We return the last collection as modifications 
            // order the functions to have the last at the top.
            return l;
        }

        /// <summary>Remove all the set functions of an axis.</summary>
        public void ClearAxisSetFuncs(Axes axis)
        {
            // Builds one command per report on the active sheet that actually has set functions on
            // this axis.
            Action a = CreateAction("Clear Set Functions");
            // Add commands to all the charts
            foreach (var ctrl in _book.ActiveSheet.Layout.Controls)
            {
                var rep = ctrl.GetReport();
                if (rep != null)
                    ClearAxisSetFuncs(ctrl, rep, axis, a);
            }
            if (a.Commands.Count > 0) // Dont bother adding/executing whole action if we didnt have to change anything.
                ExecuteAndAddAction(a);
        }

        private void ClearAxisSetFuncs(IGuidObject ctrl, Report rep, Axes axis, Action a)
        {
            Axis ax = rep.Axes[axis];
            // Nothing to clear here, so no command is added; the action may end up empty and is
            // then not run.
            if (ax.SetFunctions.Count == 0)
                return; // No need to add anything as nothing changed.
            string oldXml = ax.SetFunctions.Xml;
            Command cmd = new Command(
                delegate() { ClearAxisSetFuncsExec(ctrl, rep, ax); }, //execute
                delegate() { RestoreAxisSetFuncsExec(ctrl, rep, ax, oldXml); }  //undo
                );
            a.Commands.Add(cmd);
        }

        private void ClearAxisSetFuncsExec(IGuidObject ctrl, Report rep, Axis ax)
        {
            ax.SetFunctions.Clear();
            AxisChanged(ctrl, rep);
            // Raise the event saying the control has changed
            ControlChanged(ctrl);
        }

        private void RestoreAxisSetFuncsExec(IGuidObject ctrl, Report rep, Axis ax, string xml)
        {
            // Undo path shared by sort, rank, filter and clear. An empty saved XML means the axis
            // had no set functions, so it is simply cleared.
            if (string.IsNullOrEmpty(xml))
                ax.SetFunctions.Clear();
            else
            {
                using (new UnknownElementReader(Book.ReadCustomXml))
                    ax.SetFunctions.Xml = xml;
            }
            AxisChanged(ctrl, rep);
            // Raise the event saying the control has changed
            ControlChanged(ctrl);
        }

        public void SetDrillMode(DrillModes mode)
        {
            // Builds one command per report on the active sheet, even where the mode already
            // matches.
            Action a = CreateAction("Set Drill Mode");
            // Add commands to all the charts
            foreach (var ctrl in _book.ActiveSheet.Layout.Controls)
            {
                var rep = ctrl.GetReport();
                if (rep != null)
                    SetDrillMode(ctrl, rep, mode, a);
            }
            if (a.Commands.Count > 0)
                ExecuteAndAddAction(a);
        }

        private void SetDrillMode(IGuidObject ctrl, Report rep, DrillModes mode, Action a)
        {
            // The report's previous mode is captured now, so undo restores each report to its own
            // earlier value.
            DrillModes oldMode = rep.DrillMode;
            Command cmd = new Command(
                delegate() { SetDrillModeExec(ctrl, rep, mode); }, //execute
                delegate() { SetDrillModeExec(ctrl, rep, oldMode); }  //undo
                );
            a.Commands.Add(cmd);
        }

        private void SetDrillModeExec(IGuidObject ctrl, Report rep, DrillModes mode)
        {
            // Only ControlChanged is raised, since drill mode changes no axis or hierarchy.
            rep.DrillMode = mode;
            ControlChanged(ctrl);
        }

        public void GridAddPlaceholder(Grid grd, IList<string> PinnedSlice, bool InsertBefore, string Title, string Formula)
        {
            // The title carries the placeholder's title. The work is done by the overload that
            // takes the action, a null argument and ControlChanged as its change callback.
            var action = CreateAction("Add " + Title);
            this.GridAddPlaceholder(action, grd, PinnedSlice, InsertBefore, Title, Formula, null, ControlChanged);
            ExecuteAndAddAction(action);
        }

        public void GridUpdatePlaceholder(Grid grd, int PlaceholderIndex, bool InsertBefore, string Title, string Formula)
        {
            var action = CreateAction("Edit " + Title);
            this.GridUpdatePlaceholder(action, grd, PlaceholderIndex, InsertBefore, Title, Formula, null, ControlChanged);
            ExecuteAndAddAction(action);
        }

        public void GridRemovePlaceHolder(Grid grd, string UniqueName)
        {
            // The placeholder's caption is read before removal, for the action title.
            var ccm = (ClientCalculatedMember)grd.Report.ClientCalculatedMembers[UniqueName];
            var action = CreateAction("Edit " + ccm.Caption);
            this.GridRemovePlaceHolder(action, grd, UniqueName, null, ControlChanged);
            ExecuteAndAddAction(action);
        }

        public void AddSliceHighlight(List<String> hierarchies, List<String> members, CellFormat MemberFormat, CellFormat DataFormat)
        {
            string actionTitle = "Add SliceHighlight";
            // The highlight commands are added to the action by the WorkbookController and run
            // here as a single undoable step.
            Action act = CreateAction(actionTitle);
            BookController.AddSliceHighlight(hierarchies, members, MemberFormat, DataFormat, act);
            ExecuteAndAddAction(act);
        }

        #region Read State

        public void UpdateBookState(string xml)
        {
            // Parses the string with the default read settings of SerialisableObject, and moves to
            // the root element before handing over.
            using (StringReader sr = new StringReader(xml))
            using (XmlReader r = XmlReader.Create(sr, SerialisableObject.GetDefaultReadSettings()))
            {
                r.MoveToContent();
                UpdateBookState(r);
            }
        }

        private void UpdateBookState(XmlReader reader)
        {
            // The root must be named bookstate, or an exception is thrown.
            if (reader.LocalName != "bookstate")
                throw new Exception("Unexpected Node");

            // An empty bookstate element is consumed and changes nothing.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            // Reads children until the bookstate end tag. Only taskpane is handled; any other
            // element is skipped whole along with its contents.
            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "bookstate":
                        reader.Read();
                        return;
                    case "taskpane":
                        UpdateTaskPaneState(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        private void UpdateTaskPaneState(XmlReader reader)
        {
            // Only the enabled and expanded attributes are read; any other attribute is ignored.
            if (reader.LocalName != "taskpane")
                throw new Exception("Unexpected Node");

            // Saved before the attribute loop, since once the reader sits on an attribute node
            // IsEmptyElement no longer describes the element.
            bool isEmptyElement = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "enabled":
                        _book.TaskPane.Enabled = SerialisableObject.IsTrue(reader.Value);
                        break;
                    case "expanded":
                        _book.TaskPane.Expanded = SerialisableObject.IsTrue(reader.Value);
                        break;
                }
            }
            if (isEmptyElement)
            {
                // Read moves from the attribute position past the empty taskpane element to the
                // next node.
                reader.Read();
                return;
            }

            // Child content of taskpane is skipped until its end tag, which is consumed before
            // returning.
            reader.Read();
            while (true)
            {
                if (reader.LocalName == "taskpane")
                {
                    reader.Read();
                    return;
                }
                else
                    reader.Skip();
            }
        }
        #endregion

        // Dictionary to link controllers to the chart
        private Dictionary<SmallMultipleChart, SmallMultipleChartController> _smallmultipleControllers;

        /// <summary>Get SmallMultipleChart controller linked to the given chart.</summary>
        private SmallMultipleChartController GetController(SmallMultipleChart smc)
        {
            // The dictionary is created on first use. One SmallMultipleChartController is kept per
            // chart object and never removed, so the Undo calls in the chart-type and legend
            // commands reach the same controller that made the change.
            if (_smallmultipleControllers == null)
                _smallmultipleControllers = new Dictionary<SmallMultipleChart, SmallMultipleChartController>();

            SmallMultipleChartController ctrl;
            if (!_smallmultipleControllers.TryGetValue(smc, out ctrl))
            {
                ctrl = new SmallMultipleChartController(_de, _book.Workbook, smc);
                _smallmultipleControllers.Add(smc, ctrl);
            }
            return ctrl;
        }

        public void ClearHighlights(SmallMultipleChart chart)
        {
            // Highlight calls go straight to the chart's controller and are not recorded as
            // undoable actions.
            GetController(chart).ClearHighlightDataPoints();
        }

        public void HighlightSeries(SmallMultipleChart chart, int[] indexes)
        {
            GetController(chart).HighlightSeries(indexes);
        }

        public void HighlightCategories(SmallMultipleChart chart, int[] indexes)
        {
            GetController(chart).HighlightCategories(indexes);
        }

        public void HighlightDataPoint(SmallMultipleChart chart, string seriesName, int dpIndex, bool clearExisting, bool removeIfDuplicate)
        {
            GetController(chart).HighlightDataPoint(seriesName, dpIndex, clearExisting, removeIfDuplicate);
        }

        public void HighlightArea(SmallMultipleChart chart, string areaName, bool toggle)
        {
            var ctrl = GetController(chart);
            // With toggle set, the named area is toggled. Otherwise the areas are set to just this
            // one.
            if (toggle)
                ctrl.HighlightAreasToggle(areaName);
            else
                ctrl.HighlightAreas(new string[] { areaName });
        }

        public void SetSmallMultipleChartType(SmallMultipleChart chart, SmallMultipleChart.CustomChartTypes custType,
            Model.Charting.SeriesChartType sertype, Model.Charting.MarkerStyle markerStyle, Model.Charting.MarkerStyleEx markerStyleEx)
        {
            // One undoable step that changes the chart type, and for XY charts also the Z-value
            // flag and XYZ member selections.
            Action a = CreateAction("Set Chart Type");
            SetSmallMultipleChartType(chart, custType, sertype, markerStyle, markerStyleEx, a);
            ExecuteAndAddAction(a);
        }

        private void SetSmallMultipleChartType(SmallMultipleChart chart, SmallMultipleChart.CustomChartTypes custType,
            Model.Charting.SeriesChartType sertype, Model.Charting.MarkerStyle markerStyle, Model.Charting.MarkerStyleEx markerStyleEx, Action action)
        {
            // The controller and the old HasZValues value are taken when the command is built. The
            // old XYZ selection XML is filled in only during execute, and only if members are
            // trimmed, and undo reads it through the shared captured variable.
            SmallMultipleChartController ctrl = GetController(chart);
            bool oldZ = chart.HasZValues;
            string oldXYZMembers = null;
            Command cmd = new Command(
                delegate()
                {
                    // The chart type is always set on the primary axis.
                    ctrl.SetChartType(custType, sertype, markerStyle, markerStyleEx, TalmeVio.Model.Charting.AxisType.Primary);

                    if (chart.IsXYChart)
                    {
                        // For XY charts, Z values are turned on only for the bubble marker style.
                        chart.HasZValues = (markerStyleEx == Model.Charting.MarkerStyleEx.Bubble);
                        if (!string.IsNullOrEmpty(chart.XYZHierarchy))
                        {
                            Dimension dim = chart.Report.FindDimension(chart.XYZHierarchy);
                            // Surplus XYZ selections are removed from the end after saving their
                            // XML. For example, 4 selections with RequiredXYZMemberCount 3 removes
                            // the last one.
                            if (dim.MemberSelections.Count > chart.RequiredXYZMemberCount)
                            {
                                oldXYZMembers = GetDimensionMemberSelectionXml(chart.Report, chart.XYZHierarchy);
                                while (dim.MemberSelections.Count > chart.RequiredXYZMemberCount)
                                    dim.MemberSelections.RemoveAt(dim.MemberSelections.Count - 1);
                            }
                        }
                    }
                    ControlChanged(chart);
                }, //execute
                delegate()
                {
                    // The steps run in reverse: the Z flag comes back first, then any trimmed
                    // selections are restored through SetDimensionMemberSelections, which rebuilds
                    // the dimension and raises its events. Only then does the controller undo its
                    // own chart type change.
                    chart.HasZValues = oldZ;
                    if (oldXYZMembers != null)
                        SetDimensionMemberSelections(chart, chart.Report, chart.XYZHierarchy, oldXYZMembers);
                    ctrl.Undo();
                    ControlChanged(chart);
                }  //undo
                );
            action.Commands.Add(cmd);
        }

        public void SetSmallMultipleLegendPosition(SmallMultipleChart chart, string LegendType)
        {
            Action a = CreateAction("Set Legend Type");
            SetSmallMultipleLegendPosition(chart, LegendType, a);
            ExecuteAndAddAction(a);
        }

        private void SetSmallMultipleLegendPosition(SmallMultipleChart chart, string LegendType, Action action)
        {
            // Undo relies on the chart controller's own Undo, so commands for a chart have to be
            // undone in the reverse of the order they ran.
            SmallMultipleChartController ctrl = GetController(chart);
            Command cmd = new Command(
                delegate()
                {
                    ctrl.SetLegendType(LegendType);
                    ControlChanged(chart);
                }, //execute
                delegate()
                {
                    ctrl.Undo();
                    ControlChanged(chart);
                }  //undo
                );
            action.Commands.Add(cmd);
        }

        // These are every axis
        public static Axes[] AllAxes = new Axes[] { Axes.Filters, Axes.RowLabel, Axes.Values,
                Axes.ColumnLevel, Axes.RowLevel, Axes.Pages, Axes.Chapters };

        /// <summary>
        /// The axes GetDimensionPositions and SetDimensionPositions work over. Filters, RowLabel
        /// and Chapters are not among them, so dimensions there are neither saved nor restored by
        /// those methods.
        /// </summary>
        public static Axes[] ReportAxes = new Axes[] { Axes.Values, Axes.ColumnLevel,
                Axes.RowLevel, Axes.Pages };
    }
}
