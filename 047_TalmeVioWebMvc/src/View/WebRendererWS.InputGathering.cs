using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using SpreadsheetGear;
using SpreadsheetGear.Drawing;
using SpreadsheetGear.Shapes;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.Freestyle;
using TalmeVio.Model.Widgets;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Xml.Serialization;
using Action = System.Action;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
using Pager = TalmeVio.Model.Pager;
using QueryTable = TalmeVio.Web.Mvc.Model.QueryTable;
using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
using ReportDefinition = TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Web.Mvc.View {
    /// <summary>
    /// WebRendererWS has broad capabilities for rendering a WebBook in
    /// a number of different ways determined by its Render methods. The concrete
    /// implementations of this class will declare some of these methods. WebRendererWS
    /// has some functionality that is not purely order-dependent and thus methods here
    /// can be called when a rendering is in progress, but otherwise effect is dependent
    /// on the rendering order.
    /// </summary>
    public partial class WebRendererWS : IRendererWS {

        public struct LoadOptions {
            /// <summary>
            /// Default allows data access and limits the used range; Rescue does the opposite,
            /// loading without data access but allowing a large used range.
            /// </summary>
            public static LoadOptions Default = new LoadOptions(true, false);
            public static LoadOptions Rescue = new LoadOptions(false, true);

            readonly bool _allowDataAccess;
            readonly bool _allowLargeUsedRange;

            public bool AllowDataAccess { get { return _allowDataAccess; } }
            public bool AllowLargeUsedRange { get { return _allowLargeUsedRange; } }

            public LoadOptions(bool allowDataAccess, bool allowLargeUsedRange) {
                _allowDataAccess = allowDataAccess;
                _allowLargeUsedRange = allowLargeUsedRange;
            }
        }

        public static Padding DefaultCssCellPadding = new Padding(0, 2, 0, 2);

        protected void GatherInputs(WidgetContainer wc) {
            ReportInputTypes inputTypes = HasInputs(wc);
            if (inputTypes == ReportInputTypes.None) {
                return;
            }
            if (inputTypes.HasFlag(ReportInputTypes.DrivenRange)) {
                // The workbook is recalculated before comparing so that the driving cells hold
                // current values.
                CalculateIfRequired(null, ReportInputTypes.DrivenRange);

                WidgetParameter driven = null;
                IVariable driver = null;
                // The callback reads the driven and driver fields as they are when it fires, so it
                // acts on the pair being checked in the current loop iteration.
                VariableComparer vc = new VariableComparer(Book, wc, () => {
                    //Actually update the widget, this is going to happen if the user
                    //changes the properties of a widget on their dashboard or if the value
                    //of the appropriate cell inside the widget changes.
                    WidgetController.GetValues(driver.BoxedValue, out object value, out object[] values);
                    // Multi-value parameters receive the whole array and single-value parameters
                    // receive the single value.
                    if (driven.MultiValue) {
                        wc.Widget.SetInput(driven.Name, values);
                    } else {
                        wc.Widget.SetInput(driven.Name, value);
                    }
                });
                foreach (KeyValuePair<string, IVariable> kvp in wc.Inputs) {
                    // Inputs with no matching widget parameter, or with a null variable, are
                    // skipped and never trigger an update.
                    driven = wc.Widget.Inputs.FirstOrDefault(x => x.Name == kvp.Key);
                    driver = kvp.Value;
                    if (driven != null && driver != null) {
                        vc.CheckForChange(driver);
                    }
                }
            }           
        }

        protected void GatherInputs(IRangeDrivenReport rep, DependentItem item, ReportInputTypes inputTypes, Action OnUpdate, params ReportDefinition.Axes[] axes) {
            GatherInputs(rep, rep.Report, item, inputTypes, OnUpdate, axes);
        }

        protected void GatherInputs(IRangeDrivenObject obj, Report rep, DependentItem item, ReportInputTypes inputTypes, Action OnUpdate, params ReportDefinition.Axes[] axes) {
            CalculateIfRequired(item, inputTypes);
            //Gather DrivenRange inputs - everything that is associated with something driving the item's range goes here
            if (inputTypes.HasFlag(ReportInputTypes.DrivenRange)) {
                // Variables are excluded from the object walk; the iterator still visits variables
                // reached through axes, filters, sortings and the other report parts.
                new GatherReportInputsIterator(Book, obj, rep, OnUpdate)
                    .FindObjects(ReportObjectIterator.ObjectTypes.All & ~ReportObjectIterator.ObjectTypes.Variables, axes);
            }
        }

        protected void GatherInputs(IRangeDrivenObject obj, Report rep, DependentItem item, ReportInputTypes inputTypes, Action OnUpdate, IEnumerable<object> objects) {
            CalculateIfRequired(item, inputTypes);
            //Gather DrivenRange inputs - everything that is associated with something driving the item's range goes here
            if (inputTypes.HasFlag(ReportInputTypes.DrivenRange)) {
                new GatherReportInputsIterator(Book, obj, rep, OnUpdate)
                .FindObjects(ReportObjectIterator.ObjectTypes.All & ~ReportObjectIterator.ObjectTypes.Variables, objects);
            }
        }
        //Necessary for Azure relational connections defined in the report, but could be generalised to all Iterators
        protected void GatherInputs(IRangeDrivenObject obj, SqlQuery rep, DependentItem item, ReportInputTypes inputTypes, Action OnUpdate) {
            CalculateIfRequired(item, inputTypes);
            //Gather DrivenRange inputs - everything that is associated with something driving the item's range goes here
            if (inputTypes.HasFlag(ReportInputTypes.DrivenRange)) {
                VariableComparer vc = new VariableComparer(Book, obj, OnUpdate);
                // Cloud connection can be sometimes defined with a parameter. This leads to problem during refresh, because relational connection used a outdated value.
                if(rep.RelationalConnection != null) {
                    // The connection string can itself come from a parameter, so it is compared as
                    // well; otherwise a refresh would run against an outdated connection.
                    vc.CheckForChange(rep.RelationalConnection.ConnectionString);
                }
                foreach (var p in rep.Parameters) {
                    var var = p.Variable;
                    vc.CheckForChange(var);
                }
            }
        }
        protected void GatherInputs(IRangeDrivenObject obj, ODataQuery rep, DependentItem item, ReportInputTypes inputTypes, Action OnUpdate) {
            CalculateIfRequired(item, inputTypes);
            //Gather DrivenRange inputs - everything that is associated with something driving the item's range goes here
            if (inputTypes.HasFlag(ReportInputTypes.DrivenRange)) {
                VariableComparer vc = new VariableComparer(Book, obj, OnUpdate);
                foreach (var var in rep.GetAllParameters()) {
                    vc.CheckForChange(var);
                }
            }
        }

        protected void GatherInputs(IRangeDrivenObject obj, RestQuery rep, DependentItem item, ReportInputTypes inputTypes, Action OnUpdate) {
            CalculateIfRequired(item, inputTypes);
            //Gather DrivenRange inputs - everything that is associated with something driving the item's range goes here
            if (inputTypes.HasFlag(ReportInputTypes.DrivenRange)) {
                VariableComparer vc = new VariableComparer(Book, obj, OnUpdate);
                vc.CheckForChange(rep.Url);
                vc.CheckForChange(rep.Parameters);
            }
        }

        protected void GatherInputs(IRangeDrivenObject obj, TabularReport rep, DependentItem item, ReportInputTypes inputTypes, Action OnUpdate) {
            CalculateIfRequired(item, inputTypes);
            //Gather DrivenRange inputs - everything that is associated with something driving the item's range goes here
            if (inputTypes.HasFlag(ReportInputTypes.DrivenRange)) {
                new GatherTabularInputsIterator(Book, obj, rep, OnUpdate)
                .FindObjects();
            }
        }

        protected void GatherInputs(IRangeDrivenObject obj, RangeTable rng, DependentItem item, ReportInputTypes inputTypes, Action OnUpdate) {
            CalculateIfRequired(item, inputTypes);
            //NOTE: This always collects DrivenRange inputs - everything that is associated with something driving the item's range goes here
            VariableComparer vc = new VariableComparer(Book, obj, OnUpdate);
            vc.CheckForChange(rng);
        }

        protected void GatherInputs(Pager pager, ReportInputTypes inputTypes, Action OnUpdate) {
            CalculateIfRequired(null, inputTypes);
            //Gather DrivenRange inputs - everything that is associated with something driving the item's range goes here
            if (inputTypes.HasFlag(ReportInputTypes.DrivenRange)) {
                VariableComparer vc = new VariableComparer(Book, pager, OnUpdate);
                vc.CheckForChange(pager.PageSize);
            }
        }

        protected void GatherInputs(FreestyleReport freeRep, DependentItem item, ReportInputTypes inputTypes, Action OnUpdate) {
            CalculateIfRequired(item, inputTypes);
            if (inputTypes.HasFlag(ReportInputTypes.DrivenRange)) {
                VariableComparer vc = new VariableComparer(Book, freeRep, OnUpdate);
                // The header variable is only compared when header members are set.
                if (freeRep.HeaderMembers != null) {
                    vc.CheckForChange(freeRep.HeaderMembersVariable);
                }
            }
        }

        protected void GatherNamedRangeInputs<TLinkType>(IRangeDrivenObject obj, LinkedNamedRangeCollection<TLinkType> namedRanges)
            where TLinkType : struct, IFormattable, IConvertible, IComparable {
            ReportInputTypes inputTypes = HasInputs(namedRanges);
            if (inputTypes == ReportInputTypes.None) {
                return;
            }
            CalculateIfRequired(null, inputTypes);

            if (inputTypes.HasFlag(ReportInputTypes.DrivenRange)) {
                // A change in any option refreshes all the named ranges of the object instead of
                // only the one that changed.
                VariableComparer vc = new VariableComparer(Book, obj, () => {
                    //Dirty this item, but this would have missed any changes
                    Book.RefreshObjectNamedRanges(obj);
                });
                foreach (LinkedNamedRange<TLinkType> namedRange in namedRanges) { 
                    foreach (IVariable option in namedRange.Options) {
                        vc.CheckForChange(option);
                    }
                }
            }
        }

        protected void GatherInputs(WebComboBox combo, ISheet sheet, DependentItem item, out bool ItemChangedSheet) {
            ItemChangedSheet = false;
            if (!combo.IsFilledFromBook) return;

            // A null list means the fill range could not be read, and the combo is left untouched.
            List<string> items = GatherStrings(item, sheet, combo.ListFillRangeAddress, false);
            if (items == null) return;

            // Nothing below runs when the list contents are unchanged, so an existing selection is
            // only rechecked after the fill range produces a different list.
            if (!TalmeVio.Collections.IList.Equals<string>(items, combo.Items)) {
                combo.Items = items;
                //Check that the letter selected value is valid, if not select the first item
                IRange selCell = sheet.EvaluateRange(combo.LinkedCellAddress);
                //selCell will be null if the cell is not on the sheet e.g. in the chart sheet or a freestyle sheet
                if (selCell != null) {
                    switch (combo.OutputType) {
                        // The linked cell holds a 1-based index, so it is shifted to 0-based
                        // before the bounds check; a non-numeric or empty cell counts as index 0.
                        // Example: cell value 4 gives index 3, which is out of range for a 3-item
                        // list and resets the selection to "1".
                        case "indexbase1": {
                                //Check the index is valid for the list
                                int selectedIndex = 0;
                                if (selCell.ValueType == SpreadsheetGear.ValueType.Number) {
                                    selectedIndex = (int)(double)selCell.Value;
                                    selectedIndex--;
                                }
                                // Only an index past the end resets the selection; an index of
                                // zero or below is left as it is. An empty list writes null
                                // instead of "1".
                                if (selectedIndex >= items.Count) {
                                    string newValue = items.Count == 0 ? null : "1";
                                    OnChangeComboSelection(combo, newValue);
                                    ItemChangedSheet = true;
                                }
                            }
                            break;
                        case "text": {
                                // The displayed text is compared first so that formatted values
                                // match the list strings; the raw value is only used when the text
                                // is empty.
                                string currentValue = selCell.Text;
                                // try to get as a number as well incase this is a number
                                if (string.IsNullOrEmpty(currentValue) && selCell.Value != null) {
                                    currentValue = selCell.Value.ToString();
                                }
                                // A missing current value falls back to the first item, or to null
                                // when the list is empty, and the caller is told the sheet changed
                                // so it can recalculate.
                                if (!items.Contains(currentValue)) {
                                    string newValue = items.Count == 0 ? null : items[0];
                                    OnChangeComboSelection(combo, newValue);
                                    ItemChangedSheet = true;
                                }
                            }
                            break;
                    }
                }
            }
        }

        protected void GatherInputs(QueryTable qt, DependentItem item) {
            //Nothing driving the query table, we just want it to recalc
            if (qt.DrivenByFormula) {
                CalculateIfRequired(item, ReportInputTypes.DrivenRange);
            }
        }

        protected virtual void PrepareGridRelationships() { }

        protected virtual void CreateGridCharts(Grid grd) { }

        protected virtual void CreateChangedGridCharts() {
        }

        protected virtual void OnRepeaterRendered(WebRepeater repeater) { }

        protected SmallMultipleChartBuilder.ReportFinalState SmallMultLayout { get; set; }

        protected virtual void PrepareCharts(HashSet<string> sheetsToRender) {
            //this method shall be overridden on derived classes such as WebRenderer to improve performance
            CreateChangedGridCharts();
        }

        protected virtual void PrepareComments(HashSet<string> sheetsToRender) {
            // Changed frames are queued first so that the retrieval step below picks them up in
            // the same pass.
            CheckChangedCommentFrames(sheetsToRender);
            RetrieveChangedCommentFrames(sheetsToRender);
        }

        private void CheckChangedCommentFrames(HashSet<string> sheetsToRender) {
            foreach (string sheetName in sheetsToRender) {
                var wsSheet = Book.Worksheets[sheetName];
                var sheetCommentFrames = wsSheet.CommentFrames.Where(c => c.SourceRange != null);
                foreach(TalmeVio.Web.Mvc.Model.CommentFrame commentFrame in sheetCommentFrames) {
                    // A frame with no stored parameters has never been retrieved and is always
                    // refreshed; otherwise it is refreshed only when the source range values
                    // differ from those stored at the last retrieval.
                    if (commentFrame.RetrievedRangeParameters == null || 
                        !commentFrame.SourceRange.ValuesEqual(commentFrame.RetrievedRangeParameters)) {
                        Book.RefreshCommentFrame(commentFrame);
                        // The current values are stored after queuing the refresh, so the next
                        // render compares against them and does not refresh again while the range
                        // stays the same.
                        commentFrame.RetrievedRangeParameters = commentFrame.SourceRange.ValueArray;
                    }
                }
            }
        }

        private void RetrieveChangedCommentFrames(HashSet<string> sheetsToRender) {
            // Iterates backwards because matching entries are removed from the list inside the
            // loop; frames on sheets not being rendered stay queued for a later render.
            for (int i = Book.CommentFramesToRefresh.Count - 1; i >= 0; i--) {
                TalmeVio.Model.CommentFrame cf = Book.CommentFramesToRefresh[i];
                // First throws if no worksheet owns the frame, so every queued frame must belong
                // to a sheet in the book.
                Worksheet sheet = Book.Worksheets.First(ws => ws.CommentFrames.Contains(cf));
                if (sheetsToRender.Contains(sheet.Name)) {
                    Book.CommentFramesToRefresh.RemoveAt(i);
                    TalmeVio.Data.Connection connection;
                    CubeCommentController commentController = new CubeCommentController(DataEngine, Book);
                    IEnumerable<CubeComment> comments = commentController.GetCommentFrameComments(cf, out connection);
                    // The order setting decides whether the newest or the oldest comment comes
                    // first.
                    if (AppSettings.CommentReverseChronology) {
                        comments = comments.OrderByDescending(c => c.Created);
                    } else {
                        comments = comments.OrderBy(c => c.Created);
                    }
                    ((TalmeVio.Web.Mvc.Model.CommentFrame)cf).RetrievedComments = comments.ToArray();
                }
            }
        }

        protected virtual void PrepareExcel14Visualisations(HashSet<string> sheetsToRender) { }

        protected virtual void PrepareSlicer(DimensionSlicer slicer, DependentItem item, out bool SheetChanged) {
            SheetChanged = false;
        }

        protected virtual void PrepareSmallMultipleChart(WebSheet sheet, SmallMultipleChart smallmult, DependentItem item) { }

        protected virtual void PrepareSmallMultipleChartIfVisible(WebSheet sheet, SmallMultipleChart smallmult, DependentItem item, HashSet<string> sheetsToRender) { }

        private Report BuildReport(TalmeVio.Data.Connection connection) {
            return DataEngine.BuildReport(connection, false);
        }

        #region Excel Export
        /// <summary>
        /// State for this Excel file export
        /// At some point we should probably pass this through member functions instead but there seems to be no catch
        /// in adding messy things like this here. We can transplant it to somewhere in the processing pipeline once
        /// the code is stable. Its inclusion to this class is historical and possibly erroneous.
        /// </summary>
        public class ExcelFileExportSettings {
            internal Worksheet.Visibility? formatSheetVisibility = null;

            /// <summary>
            /// list of formulas that have been replaced with parameter free versions for export
            /// </summary>
            internal List<ReplacedFormula> replacedformulae;

            /// <summary>
            /// a list of the graphic shapes that we replaced with "live" charts on the workbook export
            /// </summary>
            internal List<IShape> replacedImages;

            /// <summary>
            /// a list of the charts that we have replaced with static snapshots on the workbook
            /// </summary>
            internal List<Tuple<IShape, string>> replacedCharts = null;

            /// <summary>
            /// a list of the charts that that we have hidden on the workbook
            /// </summary>
            public List<IShape> HiddenCharts { get; internal set; } = null;

            /// <summary>
            /// This list gets Action's that we have to use to undo autofitting of column sizes, to make the code neater
            /// </summary>
            public List<Action> UndoColumnSizes { get; internal set; }

            /// <summary>
            /// Formula options to be used for the file export
            /// </summary>
            internal FormulaOptions formulaOptions = null;

            public ExcelFileExportSettings() {
                // Starts empty so that callers can add undo actions without a null check.
                UndoColumnSizes = new List<Action>();
            }

            internal bool ForPrinting { get; set; } = false;
            /// <summary>
            /// Every export that is not for printing is treated as an export to Excel.
            /// </summary>
            internal bool ForExcel => !ForPrinting;
        }

        //Applied while we do a Spreadsheetgear SaveAs into Excel
        private class WorkbookProtectionHandler : IDisposable {
            readonly WebBook _book;
            public WorkbookProtectionHandler(WebBook book) {
                _book = book;
                // Sheets flagged for protected download are protected only while this handler is
                // alive; disposing it unprotects them again, so the save must happen inside a
                // using block.
                foreach (WebSheet ws in _book.Worksheets.Where(ws => ws.ProtectDownload)) {
                    ws.Worksheet.Protect(_book.SheetPassword);
                }
            }

            public void Dispose() {
                foreach (WebSheet ws in _book.Worksheets.Where(ws => ws.ProtectDownload)) {
                    ws.Worksheet.Unprotect(_book.SheetPassword);
                }
            }
        }

        // the restorer is an object that will restore the book's settings at the time it is disposed,
        // so that any early return will always restore the workbook.
#pragma warning disable CA1001 //Type '...' owns
	    class StaticWorkbookRestorer : IDisposable {
#pragma warning restore CA1001 //Type '...' owns

            readonly WebRendererWS _webRenderer;
            readonly ExcelFileExportSettings _wbSettings;

            public StaticWorkbookRestorer(WebRendererWS webRenderer, ExcelFileExportSettings wbSettings) {
                _webRenderer = webRenderer;
                _wbSettings = wbSettings;
            }

            public void Dispose() {
                // Restoring happens on dispose, so the workbook is put back even when the export
                // returns early or throws.
                _webRenderer.RestoreStaticWorkbook(_wbSettings);
            }
        }

        protected internal struct ReplacedFormula {
            public bool IsArray;
            public string Formula;
            public string CellAddress;
            public string Worksheet;
            public ReplacedFormula(IRange cell, char Sep) {
                Worksheet = cell.Worksheet.Name;
                IsArray = cell.HasArray;
                // For an array formula the address of the whole array is stored, so it can be
                // written back over the same range.
                CellAddress = IsArray ? cell.CurrentArray.Address : cell.Address;
                Formula = IsArray ? cell.FormulaArray : cell.Formula;
                // With a comma separator the formula is kept unchanged. Otherwise commas inside
                // each braced array constant are swapped for the separator, e.g. {1,2} becomes
                // {1;2} when Sep is ';'.
                if (Sep != ',') {
                    Formula = System.Text.RegularExpressions.Regex.Replace(Formula, @"\{.+?\}", m => {
                        // Braced sections that contain bracketed names, such as [A].[B] or
                        // [A]&[B], are left as they are so that commas inside member names are not
                        // changed.
                        if (System.Text.RegularExpressions.Regex.IsMatch(m.Value, @"\[[^\]]*\]((\.|\.&|&)\[[^\]]*\])*")) return m.Value;
                        return m.Value.Replace(',', Sep);
                    });
                }
            }
        }

        #endregion

        #region Model Updating Objects

        #region GatherReportInputsIterator
        class GatherReportInputsIterator : ReportObjectIterator {
            readonly WebBook _book;
            readonly IRangeDrivenObject _obj;
            readonly Action _onUpdate;
            readonly VariableComparer _vComp;

            public GatherReportInputsIterator(WebBook Book, IRangeDrivenReport rep, Action OnUpdate) : this(Book, rep, rep.Report, OnUpdate) { }

            public GatherReportInputsIterator(WebBook Book, IRangeDrivenObject obj, Report rep, Action OnUpdate) : base(rep) {
                _book = Book;
                _obj = obj;
                _onUpdate = OnUpdate;
                _vComp = new VariableComparer(Book, obj, OnUpdate);
            }



            public override void FindObjects(ObjectTypes types, params Axes[] axes) {
                base.FindObjects(types, axes);
                // Data-sourced objects also have their own selection items and variables walked,
                // reusing this iterator's change checks.
                if (_obj is IDataSourcedObject) (new DSOVarIter(this, (IDataSourcedObject)_obj)).FindObjects();
            }

            class DSOVarIter : DataSourcedObjectIterator {
                readonly GatherReportInputsIterator _parentIter;
                public DSOVarIter(GatherReportInputsIterator parentIter, IDataSourcedObject obj) : base(obj) { _parentIter = parentIter; }

                protected override void OnSelectionItem(SelectionItem item) {
                    // Only custom selection items are passed on, because the parent cast in
                    // OnSelectionItem needs a CustomSelectionItem.
                    if (item is CustomSelectionItem) _parentIter.OnSelectionItem(item);
                }

                protected override void OnVariable(IVariable v) {
                    _parentIter.OnVariable(v);
                }
            }

            protected override void OnReport(Report rep) {
                // Excluded tuples are checked too, so a change in a custom selection used to
                // exclude members also refreshes the report.
                if (rep.ExcludedTuples != null && rep.ExcludedTuples.Count > 0) {
                    foreach (var t in rep.ExcludedTuples) {
                        foreach (SelectionItem sel in t.Selections) {
                            if (sel is CustomSelectionItem) {
                                CustomSelectionItem selitem = (CustomSelectionItem)sel;
                                CheckCustomSelectionChanged(selitem);
                            }
                        }
                    }
                }
            }

            protected override void OnAxis(Axis axis) {
                OnVariable(axis.MdxOverride);
                OnMemberSets(axis.MemberSets);
            }

            protected override void OnDimension(Dimension dim) {
                OnMemberSets(dim.MemberSets);
            }

            private void OnMemberSets(MemberSetCollection sets) {
                GetSelectionItems<CustomSelectionItem, IVariable>(sets);
            }

            protected override void OnMemberSelection(MemberSelection sel) {
                bool usesOffset = sel.UsesOffset();
                // The offset variables only take part when the selection uses an offset, so
                // changes to them are otherwise ignored.
                if (usesOffset) {
                    OnVariable(sel.Offset);
                    OnVariable(sel.Offset2);
                }
            }

            protected override void OnSelectionItem(SelectionItem item) {
                CheckCustomSelectionChanged((CustomSelectionItem)item);
            }

            protected override void OnVariable(IVariable v) {
                _vComp.CheckForChange(v);
            }

            private void CheckCustomSelectionChanged(CustomSelectionItem selitem) {
                IList<string> memberkeys;
                if (selitem.UseSelections)
                    memberkeys = selitem.GetSelections().Select(s => s.Xml).ToList();
                else
                    memberkeys = selitem.GetMembers();

                //See if the members have changed and store the new values if so
                IList<string> prevval;
                // The first sight of an item counts as a change: its members are recorded and the
                // update fires.
                if (!_book.CustomSelectionItems.TryGetValue(selitem, out prevval) || !TalmeVio.Collections.IList.Equals<string>(memberkeys, prevval)) {
                    _book.CustomSelectionItems[selitem] = memberkeys;
                    // The new members are stored before this check, so a change that is suppressed
                    // by the refresh settings is not reported again on the next pass.
                    if ((selitem is IRangeContainer && !_vComp.RefreshOnDrivingCellChange) ||
                        (TalmeVio.Reflection.Type.IsInstanceOfGenericType(typeof(GuidObjectSelectionItem<>), selitem) && !_vComp.RefreshOnReportLinkChange))
                        return;
                    _onUpdate();
                }
            }

            protected override void OnOtherSetFunction(SetFunction setfunc) {
                if (setfunc is IVariableDrivenObject) {
                    foreach (IVariable v in ((IVariableDrivenObject)setfunc).GetDrivingVariables()) OnVariable(v);
                }
            }

            protected override void OnRanking(Ranking rank) {
                OnVariable(rank.Count);
                OnVariable(rank.IsTop);
            }

            protected override void OnFilter(Filter filt) {
                OnVariable(filt.Value);
                ComparisonOperatorRangeVariable compOp = filt.FilterOperation as ComparisonOperatorRangeVariable;
                if (compOp != null) {
                    // Operator, search type and sort direction are compared as integers against
                    // the values stored on the book; a missing entry counts as a change.
                    int newValue = (int)compOp.Value;
                    int oldVal;
                    if (!_book.IntRangeVariables.TryGetValue(compOp, out oldVal) || newValue != oldVal) {
                        _book.IntRangeVariables[compOp] = newValue;
                        _onUpdate();
                    }
                }
                OnVariable(filt.Texts);
                SearchStringTypeRangeVariable searchType = filt.SearchType as SearchStringTypeRangeVariable;
                if (searchType != null) {
                    int newValue = (int)searchType.Value;
                    int oldVal;
                    if (!_book.IntRangeVariables.TryGetValue(searchType, out oldVal) || newValue != oldVal) {
                        _book.IntRangeVariables[searchType] = newValue;
                        _onUpdate();
                    }
                }
            }

            protected override void OnSearch(Search search) {
                OnVariable(search.Text);
                OnVariable(search.Texts);
            }

            protected override void OnSorting(Sorting sort) {
                SortingDirectionRangeVariable sortVar = sort.Direction as SortingDirectionRangeVariable;
                if (sortVar != null) {
                    int newVal = (int)sortVar.Value;
                    int oldVal;
                    if (!_book.IntRangeVariables.TryGetValue(sortVar, out oldVal) || newVal != oldVal) {
                        _book.IntRangeVariables[sortVar] = newVal;
                        _onUpdate();
                    }
                }
                StringRangeVariable sortStrVar = sort.Property as StringRangeVariable;
                if (sortStrVar != null) {
                    string newVal = sortStrVar.Value;
                    string oldVal;
                    // Sort property strings are compared the same way, using the book's string
                    // store.
                    if (!_book.StringRangeVariables.TryGetValue(sortStrVar, out oldVal) || newVal != oldVal) {
                        _book.StringRangeVariables[sortStrVar] = newVal;
                        _onUpdate();
                    }
                }
            }

            protected override void OnSubset(Subset subset) {
                OnVariable(subset.Start);
                OnVariable(subset.Count);
            }
        }
        #endregion

        #region Variable Comparer
        partial class VariableComparer {
            readonly WebBook _book;
            readonly IRangeDrivenObject _obj;
            readonly ILinkDrivenObject _linkobj;
            readonly Action _onUpdate;
            readonly bool _checkRefreshSetting;

            internal VariableComparer(WebBook book, IRangeDrivenObject obj, Action onUpdate) {
                _book = book;
                _obj = obj;
                _linkobj = _obj as ILinkDrivenObject;
                _onUpdate = onUpdate;
                // The refresh option permission is read once when the comparer is built, so a
                // change to it only applies to comparers created afterwards.
                _checkRefreshSetting = book.Permissions.IsPermissionAllowed(BookPermissions.UseRefreshOnDrivingCellChangeOnWeb, false);
            }

            internal void CheckForChange(IEnumerable<IVariable> vars) {
                foreach (var v in vars) {
                    CheckForChange(v);
                }
            }

            /// <summary>
            /// A range variable's value is compared with the one the book holds for it in the store of its type;
            /// a new or changed value is stored and, when refresh on driving-cell change is on, the update fires.
            /// Other variables cannot change between renders and are ignored. T is the value's (element) type.
            /// </summary>
            private void CheckForChange<T, TRangeVariable>(IVariable v, System.Collections.IDictionary store) where TRangeVariable : IVariable {
                if (!(v is TRangeVariable)) {
                    return;
                }
                object value = v.BoxedValue is System.Enum ? Convert.ToInt32(v.BoxedValue) : v.BoxedValue;
                if (!store.Contains(v) || !SameValue(store[v], value)) {
                    store[v] = value;
                    if (RefreshOnDrivingCellChange) {
                        _onUpdate();
                    }
                }
            }

            private static bool SameValue(object a, object b) {
                if (a is Array x && b is Array y) {
                    return x.Rank == y.Rank && x.Length == y.Length && x.Cast<object>().SequenceEqual(y.Cast<object>());
                }
                return Equals(a, b);
            }
        }
        #endregion
        #endregion

    }
}
