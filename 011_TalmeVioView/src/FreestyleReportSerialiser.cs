/*
 * Finds a free-form report laid out on a worksheet from a starting cell, turns its hierarchy
 * labels, member cells and header filters into a query, runs it, and writes members, data and
 * formulae back to the sheet. Serialise resolves the report and runs TryFindAreas, which scans
 * outward over text cells to mark the hierarchy, member, header and data areas. The inner
 * SerialiseRange then builds the query with EvaluateHeaders, SetupAxis and CheckAxisFormulae and
 * runs it into the nested FreestyleQueryReaderHandler, which fills a row-by-column data array.
 * After that it writes members, data and formulae, deletes suppressed lines and keeps the
 * read-back data. Fields carry state between these steps, so _sheet and _book must be set from the
 * cell before any lookup, and StoreOriginalProperties must run before the ranges change so that a
 * failure can restore them.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Text;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Access;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using TalmeVio.Logging;

namespace TalmeVio.View
{
    /// <summary>
    /// Each public entry point (Serialise, TryFindExistingReport, FindAreas) first sets _sheet and
    /// _book from the cell it is given, and the private steps then read these fields, the current
    /// _freestyleRep and the trace state instead of taking parameters.
    /// </summary>
    public class FreestyleReportSerialiser
    {
        protected TalmeVioLogger _logger;
        protected TalmeVio.Data.DataEngine _de;
        /// <summary>
        /// The workbook and worksheet of the cell being refreshed; FindExistingReport, GetNextCell
        /// and the area search all read _sheet, so it must be set before any of them run.
        /// </summary>
        protected TalmeVio.Model.Workbook _book;
        protected TalmeVio.Model.Worksheet _sheet;
        /// <summary>
        /// These three overrides are filled by EvaluateHeaders from specially named header rows and
        /// take precedence over the report's own connection and replacement settings wherever
        /// Connection, GetNullReplacement and GetInvalidReplacement are read.
        /// </summary>
        private TalmeVio.Data.Connection _connOverride = null;
        private object _nullReplaceOveride = null;
        private object _invalidMemReplaceOveride = null;
        private FreestyleReportController _controller;

        /// <summary>
        /// Header labels with these names are read as settings instead of hierarchies;
        /// EvaluateHeaders compares them ignoring case and takes the value from the header member
        /// cell on the same row.
        /// </summary>
        private const string ConnectionOverrideHeaderName = "XL3ConnectionID";
        private const string NullReplacementOverrideHeaderName = "XL3NullReplacement";
        private const string InvalidMemberReplacementOverrideHeaderName = "XL3InvalidMemberReplacement";

        /// <summary>
        /// Offsets of a refreshed rectangle from the start of the column and row member areas, set
        /// only on a rectangle refresh and used again by MergeRectangleIntoLastRead;
        /// _rectMembersRebuilt records whether UpdateMembers replaced the held member lists instead
        /// of splicing into them.
        /// </summary>
        private int _rectColOffset;
        private int _rectRowOffset;
        private bool _rectMembersRebuilt = false;

        /// <summary>
        /// _fullRefreshHandler holds the handler of the latest full refresh so that Serialise can
        /// align members after every area has been processed; _readData is the latest read-back
        /// data that Serialise passes to the controller.
        /// </summary>
        private FreestyleQueryReaderHandler _fullRefreshHandler;
        private object[,] _readData;

        /// <summary>
        /// Bit flags that can be combined: Static keeps the report off the sheet's report list,
        /// writes no refresh formula and stores no member text, while PreserveFormulae leaves the
        /// sheet's formulae untouched after the query.
        /// </summary>
        [Flags]
        internal enum SerialisationModes
        {
            Standard = 0,
            Static = 1,
            PreserveFormulae = 2
        }

        internal SerialisationModes SerialisationMode { get; set; } = SerialisationModes.Standard;
        protected bool IsStatic { get { return SerialisationMode.HasFlag(SerialisationModes.Static); } }
        protected bool IsPreserveFormulae { get { return SerialisationMode.HasFlag(SerialisationModes.PreserveFormulae); } }

        /// <summary>
        /// Set at the start of each inner SerialiseRange from whether a rectangle was given; the
        /// suppression checks and SetupAxis read it.
        /// </summary>
        public bool IsRefreshingRectangle { get; private set; }
        public bool IsDrillingColumns { get; set; } = false;
        public bool IsDrillingRows { get; set; } = false;

        /// <summary>
        /// Columns are checked for suppression when drilling columns, or on a full refresh that is
        /// not drilling rows, and only if the column axis asks for suppression on refresh. For
        /// example, a rectangle refresh with neither drilling flag gives (false || (false
        /// &amp;&amp; true)), so neither axis is checked.
        /// </summary>
        protected internal bool CheckForSuppressedColumns { get { return (IsDrillingColumns || (!IsRefreshingRectangle && !IsDrillingRows)) && _freestyleRep.Columns.HasSuppressionOnRefresh; } }
        protected internal bool CheckForSuppressedRows { get { return (IsDrillingRows || (!IsRefreshingRectangle && !IsDrillingColumns)) && _freestyleRep.Rows.HasSuppressionOnRefresh; } }
        protected internal bool CheckForSuppression { get { return CheckForSuppressedColumns || CheckForSuppressedRows; } }

        /// <summary>
        /// Turns a replacement setting into a cell value: null or empty gives null, anything that
        /// parses as a number in the invariant culture becomes a double so it lands on the sheet as
        /// a number, and other text stays text. For example, "0" gives 0.0 and "n/a" stays "n/a".
        /// </summary>
        private object ReplacementFromString(string str)
        {
            if (str.IsNullOrEmpty()) { return null; }
            if (double.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double dbl)) { return dbl; }
            return str;
        }

        /// <summary>
        /// A header override is used as read from its cell, without parsing; only the report's own
        /// string setting goes through ReplacementFromString.
        /// </summary>
        protected object GetNullReplacement() { return _nullReplaceOveride ?? ReplacementFromString(_freestyleRep.NullReplacement); }
        protected object GetInvalidReplacement() { return _invalidMemReplaceOveride ?? ReplacementFromString(_freestyleRep.InvalidMemberReplacement); }

        /// <summary>
        /// When the report's TraceLayout flag is set, cells visited by the area search and the
        /// areas it finds are coloured with TraceColour so the search can be followed on the sheet;
        /// a missing report counts as not tracing.
        /// </summary>
        private bool TraceLayout { get { return _freestyleRep?.TraceLayout == true; } }
        private bool IsAxes(TalmeVio.Data.ReportDefinition.Axes axis) { return axis == TalmeVio.Data.ReportDefinition.Axes.Columns || axis == TalmeVio.Data.ReportDefinition.Axes.Rows; }

        /// <summary>
        /// Stages of the area search; TraceMode and TraceAxis together choose the trace colour, and
        /// they are only read when TraceLayout is on.
        /// </summary>
        private enum TraceModes
        {
            None,
            FindAxes,
            FindFirstHierarchy,
            FindLastHierarchy,
            HierarchyAreas,
            FirstMemInLastDim,
            LastMemInLastDim,
            MemberAreas,
            MemberSelectionAreas,
            FindFilters,
            FilterHierarchies,
            FilterMembers,
        }

        private TraceModes TraceMode = TraceModes.None;
        private TalmeVio.Data.ReportDefinition.Axes TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Filters;
      
        /// <summary>
        /// Picks a fixed colour per search stage, using a different shade for the row axis than for
        /// the column axis where the stage applies to both; None gives Color.Empty.
        /// </summary>
        private Color TraceColour
        {
            get
            {
                switch (TraceMode)
                {
                    case TraceModes.FindAxes: return Color.Silver;
                    case TraceModes.FindFirstHierarchy: return TraceAxis == TalmeVio.Data.ReportDefinition.Axes.Rows ? ColorTranslator.FromHtml("#E2EFDA") : ColorTranslator.FromHtml("#DDEBF7");
                    case TraceModes.FindLastHierarchy: return TraceAxis == TalmeVio.Data.ReportDefinition.Axes.Rows ? ColorTranslator.FromHtml("#CFE5C1") : ColorTranslator.FromHtml("#BCD7EF");
                    case TraceModes.HierarchyAreas: return TraceAxis == TalmeVio.Data.ReportDefinition.Axes.Rows ? ColorTranslator.FromHtml("#A9D08E") : ColorTranslator.FromHtml("#9BC2E6");
                    case TraceModes.FirstMemInLastDim: return TraceAxis == TalmeVio.Data.ReportDefinition.Axes.Rows ? ColorTranslator.FromHtml("#D0DDC7") : ColorTranslator.FromHtml("#D5E2ED");
                    case TraceModes.LastMemInLastDim: return ColorTranslator.FromHtml("#FF3300");
                    case TraceModes.MemberAreas: return TraceAxis == TalmeVio.Data.ReportDefinition.Axes.Rows ? ColorTranslator.FromHtml("#C6E0B4") : ColorTranslator.FromHtml("#BDD7EE");
                    case TraceModes.MemberSelectionAreas: return TraceAxis == TalmeVio.Data.ReportDefinition.Axes.Rows ? ColorTranslator.FromHtml("#AADD85") : ColorTranslator.FromHtml("#8EC0ED");
                    case TraceModes.FindFilters: return ColorTranslator.FromHtml("#FFF2CC");
                    case TraceModes.FilterHierarchies: return ColorTranslator.FromHtml("#FFD966");
                    case TraceModes.FilterMembers: return ColorTranslator.FromHtml("#FFE699");
                    default: // TraceModes.None:
                        return Color.Empty;
                }
            }
        }

        protected FreestyleReport _freestyleRep;
        /// <summary>
        /// Returns whatever report the serialiser currently holds, which after FindAreas is the
        /// temporary copy built there, not the stored report.
        /// </summary>
        public FreestyleReport Report { get { return _freestyleRep; } }

        /// <summary>
        /// The connection from an XL3ConnectionID header wins over the report's own connection, so
        /// EvaluateHeaders has to run before anything that reads this property.
        /// </summary>
        protected TalmeVio.Data.Connection Connection { get { return _connOverride ?? _freestyleRep.Connection; } }
        protected FreestyleReportController Controller
        {
            get
            {
                // The controller is looked up once from the collection for the current engine,
                // book and report, then kept in _controller, so later changes to _freestyleRep do
                // not change which controller is returned.
                if (_controller == null) { _controller = FreestyleReportControllerCollection.Get(_de, _book, Report); }
                return _controller;
            }
        }

        /// <summary>
        /// Strings written by the previous refresh (null replacement, invalid-member replacement
        /// and text measure values), so that IsTextCell can treat cells holding them as data rather
        /// than labels; _lastTextMeasureValues is only read while _hasLastSerialiseInfo is true,
        /// and PopulateLastUsedStrings fills it before that flag is set.
        /// </summary>
        private bool _hasLastSerialiseInfo = false;
        private string _lastNullReplacement;
        private string _lastInvalidMemberReplacement;
        private HashSet<string> _lastTextMeasureValues;

        /// <summary>
        /// True if any of the three stored values is present, meaning the report has been written
        /// before.
        /// </summary>
        private bool HasLastUsedStrings()
        {
            return _freestyleRep.SerialisedNullReplacement != null || 
                _freestyleRep.SerialisedInvalidMemberReplacement != null || 
                _freestyleRep.SerialisedTextMeasureValues.Any();
        }

        /// <summary>
        /// Takes a separate HashSet, so clearing the report's SerialisedTextMeasureValues in
        /// SerialiseRange does not empty the set the area search is still using.
        /// </summary>
        private void PopulateLastUsedStrings()
        {
            _lastNullReplacement = _freestyleRep.SerialisedNullReplacement;
            _lastInvalidMemberReplacement = _freestyleRep.SerialisedInvalidMemberReplacement;
            _lastTextMeasureValues = new HashSet<string>(_freestyleRep.SerialisedTextMeasureValues);
        }

        /// <summary>
        /// When false the query still runs and member state is updated, but nothing is written to
        /// the sheet and no read-back data is stored.
        /// </summary>
        public bool SerialiseToSpreadsheet { get; set; } = true;

        public FreestyleReportSerialiser(TalmeVio.Data.DataEngine de)
        {
            // Only the logger and data engine are set here; the sheet, book and report come from
            // the cell passed to each later call.
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            _de = de;
        }

        #region Cancellation

        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Passes the caller's name to SerialiserBase.ThrowIfCancelled; it is checked once per
        /// dimension and once per indent group while indenting.
        /// </summary>
        private void CheckForCancellation([CallerMemberName] string caller = null)
        {
            SerialiserBase.ThrowIfCancelled(CancellationToken, caller);
        }

        #endregion

        /// <summary>
        /// Public delegate raised by OnNewReport when a report is created, before the last-used
        /// strings are read from it.
        /// </summary>
        public EventHandler<EventArgs<FreestyleReport>> NewReport;

        protected void OnNewReport(FreestyleReport rep)
        {
            NewReport?.Invoke(this, new EventArgs<FreestyleReport>(rep));
        }

        /// <summary>
        /// Without a selection the whole report is refreshed once. With one, each area of a
        /// multi-area selection is refreshed on its own as a rectangle, unless
        /// ValidateSerialiseRange rejects it, in which case that pass becomes a full refresh. The
        /// aligned member lists are stored only after all passes.
        /// </summary>
        public virtual void Serialise(TalmeVio.Model.Range cell, TalmeVio.Model.Range selection = null, TalmeVio.Data.Connection conn = null)
        {
            _logger.Debug("Begining refresh of freeform report at {cellAddress}", cell.GetAddress());
            using (var totalTimer = _logger.DebugTimer("Refresh of freeform report at {cellAddress}", cell.GetAddress()).WithCallerName())
            {
                _sheet = cell.Worksheet;
                _book = _sheet.Workbook;

                if (selection == null)
                {
                    SerialiseRange(cell, null, conn);
                }
                else
                {
                    // Each rectangular area is a separate pass through SerialiseRange, so the
                    // report is looked up and its areas found again for every area.
                    foreach(var areaRect in selection.GetAreas())
                    {
                        var areaRange = selection.Worksheet.Cells[areaRect];

                        // If this report was the last selection they've worked on, then in theory
                        // could still be asking is to select an area around it. 
                        // However, if the area is exactly the same as the existing report then don't
                        // take any notice.
                        if (!this.ValidateSerialiseRange(cell, areaRange)) { areaRange = null; }

                        SerialiseRange(cell, areaRange , conn);
                    }
                }

                // Only a full refresh sets _fullRefreshHandler; aligning here pads the member
                // lists at invalid positions with blank members so that their length matches the
                // data width and height.
                if (_fullRefreshHandler != null)
                {
                    _freestyleRep.MembersOnColumns = AlignedColumnMembers(_fullRefreshHandler);
                    _freestyleRep.MembersOnRows = AlignedRowMembers(_fullRefreshHandler);
                }

                // _readData is null until a refresh with deferred scanning stores it.
                Controller.StoreLastReadData(_readData);
            }
        }

        /// <summary>
        /// A rectangle is accepted only when a report already exists at the cell and the report's
        /// IsMemberCell does not claim the area; otherwise the caller drops the rectangle and
        /// refreshes the whole report.
        /// </summary>
        private bool ValidateSerialiseRange(TalmeVio.Model.Range cell, TalmeVio.Model.Range rect)
        {
            var rep = FindExistingReport(cell);
            if (rep is null) { return false; }
            if (rep.IsMemberCell(rect)) { return false; }
            return true;
        }

        /// <summary>
        /// Resolves the report at the cell or creates one, which needs a connection. It copies the
        /// user's default settings and raises NewReport, then loads the strings from the last
        /// refresh. It records the member and data rectangles before TryFindAreas moves them, so
        /// FillFormats can extend formats into any growth. After the query it records the duration
        /// and whether the pass was partial.
        /// </summary>
        private void SerialiseRange(TalmeVio.Model.Range cell, TalmeVio.Model.Range rect, TalmeVio.Data.Connection conn)
        {
            // Timestamp for the whole pass, including the area search and the formatting, stored
            // as the serialise duration.
            var suppressionStart = DateTime.Now;
            _freestyleRep = FindExistingReport(cell);
            // The search starts at the existing report's data origin if there is one, otherwise at
            // the given cell.
            var dataOrigin = _freestyleRep?.DataOrigin ?? cell;

            if (_freestyleRep is null)
            {
                if (conn is null) { throw new InvalidOperationException("Cannot create a new freestyle report without a connection."); }
                _hasLastSerialiseInfo = false;
                _freestyleRep = new FreestyleReport { Connection = conn };

                var userSettings = ServiceProvider.Current.GetInstance<TalmeVio.Model.IUserSettings>();
                if (userSettings.DefaultFreestyleReport != null)
                {
                    _freestyleRep.CopySettings(userSettings.DefaultFreestyleReport);
                }

                OnNewReport(_freestyleRep);

                if (HasLastUsedStrings()) // Must be called after OnNewReport, so that WFR is populated.
                {
                    _hasLastSerialiseInfo = true;
                    this.PopulateLastUsedStrings();
                }
            }
            else
            {
                _hasLastSerialiseInfo = true;
                // An existing report has been written before, so its stored strings are always
                // loaded and IsTextCell skips cells that hold them.
                this.PopulateLastUsedStrings();
            }
            // Snapshot taken before TryFindAreas reassigns the ranges, so the inner SerialiseRange
            // can put the old ranges back if it throws.
            StoreOriginalProperties();

            // A report without areas yet gives Rectangle.Empty, and FillFormats then copies no
            // formats for that area.
            Rectangle colMems = _freestyleRep.ColumnMembers?.Area ?? Rectangle.Empty;
            Rectangle rowMems = _freestyleRep.RowMembers?.Area ?? Rectangle.Empty;
            Rectangle dataArea = _freestyleRep.DataArea?.Area ?? Rectangle.Empty;

            // The failure text is a localised message naming which axis or stage could not be
            // found.
            if (!TryFindAreas(dataOrigin, out var msg)) { throw new FreestyleAreaException(msg); }
            SerialiseRange(rect);
            FillFormats(colMems, rowMems, dataArea);

            _freestyleRep.StoreLastSerialiseInfo();
            _freestyleRep.LastSerialiseInfo.Duration = DateTime.Now - suppressionStart;
            // Partial when a rectangle was given and it differs from the data area; only a full
            // pass clears the outstanding-refresh flag.
            _freestyleRep.LastSerialiseInfo.Partial = rect != null && rect != _freestyleRep.DataArea;
            if (rect is null)
            {
                _freestyleRep.HasOutstandingRefresh = false;
            }
        }

        /// <summary>
        /// Re-runs a known report as a full refresh using the ranges it already holds, with no area
        /// search; the report must have ColumnMembers set because the sheet is taken from it.
        /// </summary>
        internal void Serialise(FreestyleReport rep)
        {
            _freestyleRep = rep;
            _sheet = _freestyleRep.ColumnMembers.Worksheet;
            _book = _sheet.Workbook;

            StoreOriginalProperties();
            SerialiseRange(null);
        }

        /// <summary>
        /// First asks the query client whether the cell holds a member formula for the hierarchy,
        /// which gives a one-member list. Otherwise, if the cell holds text, the caption is
        /// converted to a unique name and expanded through TryGetWithMember. A MetadataException or
        /// no match returns false, and the caller then selects by the cell range itself.
        /// </summary>
        private bool TryGetSelectionForMemberFormula(TalmeVio.Model.Range cell, string hierUn, out TalmeVio.Data.ReportDefinition.SelectionItem selItem)
        {
            if (_book.QueryClient.TryGetFormulaMember(cell.Worksheet.Name, cell.Location, cell.Value, out var memUn, hierUn))
            {
                var listSelection = new ListSelectionItem();
                listSelection.Items.Add(memUn);
                selItem = listSelection;
                return true;
            }
            else if (cell.Value is string str)
            {
                try
                {
                    var uniqueName = _book.QueryClient.CaptionToUniqueName(Connection, hierUn, str);
                    if (uniqueName != null && _book.QueryClient.TryGetWithMember(Connection, uniqueName, out var mems))
                    {
                        var listSelection = new ListSelectionItem();
                        listSelection.Items.AddRange(mems);
                        selItem = listSelection;
                        return true;
                    }
                }
                catch (MetadataException) { }
            }

            selItem = null;
            return false;
        }

        /// <summary>
        /// Copy of the report's settings and ranges taken before a pass changes them.
        /// </summary>
        private FreestyleReport _originalFreeRepProps;

        private void StoreOriginalProperties()
        {
            if (_freestyleRep is not null)
            {
                _originalFreeRepProps = new FreestyleReport();
                _originalFreeRepProps.CopySettings(_freestyleRep);
                _originalFreeRepProps.CopyRanges(_freestyleRep);
            }
        }

        /// <summary>
        /// Only the ranges are restored, and only when the snapshot had any, so a new report that
        /// had no ranges before keeps whatever the failed pass set.
        /// </summary>
        private void RestorePropertiesAfterException()
        {
            if (_originalFreeRepProps != null && _freestyleRep != null)
            {
                if (_originalFreeRepProps.Ranges.Any())
                {
                    _freestyleRep.CopyRanges(_originalFreeRepProps);
                }
            }
        }

        /// <summary>
        /// Runs one query pass. It narrows the areas to the rectangle, turns header filters and
        /// both axes into a query, and pulls formula lines out of the query for refilling later. It
        /// registers the report on the sheet, runs the query into a handler and updates the held
        /// members. It then writes members, headers, data and formulae, deletes suppressed lines
        /// and stores read-back data. Any exception restores the ranges and is rethrown.
        /// </summary>
        private void SerialiseRange(TalmeVio.Model.Range rect)
        {
            // Returns true when suppression is checked on the axis and the query returned either
            // no dimensions or an empty first dimension; the caller turns that into a no-data
            // error.
            bool IsNonEmptyAxis(List<MemberInfoList> axMems, bool hasSuppression)
            {
                return hasSuppression && (axMems.Count == 0 || axMems[0].Count == 0);
            }

            TalmeVio.Model.Range colMems, rowMems, dataOrigin, dataArea;
            List<(string hier, TalmeVio.Model.Range rng)> headers;
            TalmeVio.Data.ReportDefinition.Report rep;
            TupleArray colTuples, rowTuples;
            List<HierarchyInfo> colHierInfos, rowHierInfos;
            List<int> colFormulae, rowFormulae;
            object nullReplacement, invalidReplacement;
            // Only one of these lists is filled, chosen by CalculationsAreIndependent, and the
            // same flag later chooses the matching fill method, so the other list stays null.
            List<(TalmeVio.Data.ReportDefinition.Axes axis, int idx, string[] formula)> formulaeToFill = null;
            List<(TalmeVio.Data.ReportDefinition.Axes axis, int idx, string formula)> originalFormulaeToFill = null;

            try
            {
                using (var prepTimer = _logger.VerboseTimer("Preparing freeform report"))
                {
                    // Set first because AdjustAreasForSelection, SetupAxis and the suppression
                    // properties depend on it.
                    IsRefreshingRectangle = rect != null;

                    AdjustAreasForSelection(rect, out colMems, out rowMems, out dataOrigin, out dataArea);

                    // EvaluateHeaders also sets the connection and replacement overrides, so it
                    // must run before GetHierarchyCaptions and BuildReport read Connection.
                    headers = EvaluateHeaders();

                    var hierarchyCaptions = GetHierarchyCaptions();

                    rep = _de.BuildReport(Connection, true);
                    rep.CustomSelectionItemMemberMode = _freestyleRep.MemberMode;
                    // Any member mode other than Default forces warnings on invalid members.
                    rep.WarnOnInvalidMembers = rep.CustomSelectionItemMemberMode == CustomSelectionItem.MemberModes.Default ? _freestyleRep.WarnOnInvalidMembers : true;
                    rep.ConvertToNullOperator = new ComparisonOperatorVariable(_freestyleRep.ConvertToNullOperator.Value);
                    rep.ConvertToNullValue = new DoubleVariable(_freestyleRep.ConvertToNullValue.Value);

                    // Each header label, matched by caption or unique name ignoring case, becomes
                    // a filter on that hierarchy. A label that matches no hierarchy throws, and
                    // the member cell is selected as a member formula or by its range.
                    foreach (var header in headers)
                    {
                        if (!hierarchyCaptions.TryGetValue(header.hier, out var hierUn))
                        {
                            throw new ArgumentException($"Cound not find hierarchy {header.hier}.");
                        }
                        if (!TryGetSelectionForMemberFormula(header.rng, hierUn, out var selItem))
                        {
                            selItem = new RangeSelectionItem(header.rng);
                        }
                        var hSelect = rep.FindDimension(hierUn);
                        hSelect.MemberSelections.Add(new MemberSelection(selItem));
                        hSelect.Move(TalmeVio.Data.ReportDefinition.Axes.Filters);
                    }

                    (colTuples, colHierInfos) = SetupAxis(rep, TalmeVio.Data.ReportDefinition.Axes.Columns, _freestyleRep.ColumnHierarchies, colMems, _freestyleRep.ColumnMembers);
                    (rowTuples, rowHierInfos) = SetupAxis(rep, TalmeVio.Data.ReportDefinition.Axes.Rows, _freestyleRep.RowHierarchies, rowMems, _freestyleRep.RowMembers);

                    // Runs after SetupAxis because it reads the tuple texts that SetupAxis may
                    // have stripped of property lines, and it may blank the texts at formula
                    // positions again.
                    colFormulae = CheckAxisFormulae(TalmeVio.Data.ReportDefinition.Axes.Columns, colTuples, dataOrigin, dataArea);
                    rowFormulae = CheckAxisFormulae(TalmeVio.Data.ReportDefinition.Axes.Rows, rowTuples, dataOrigin, dataArea);

                    // Reset only after CheckAxisFormulae has read it through
                    // CheckForBlankFirstCell.
                    _freestyleRep.IndependentCalcsHasBeenTurnedOn = false;

                    // Independent calculations capture every cell's formula along each line, while
                    // the shared mode keeps one R1C1 formula per line taken from its first cell;
                    // either way the line positions are saved as CalculationLocations.
                    if (_freestyleRep.CalculationsAreIndependent)
                    {
                        formulaeToFill = GetIndependentFormulaeToFill(colFormulae, rowFormulae);
                        _freestyleRep.CalculationLocations = formulaeToFill.Select(f => (f.axis, f.idx)).ToList();
                    }
                    else
                    {
                        originalFormulaeToFill = GetFormulaeToFill(colFormulae, rowFormulae);
                        _freestyleRep.CalculationLocations = originalFormulaeToFill.Select(f => (f.axis, f.idx)).ToList();
                    }

                    // A numeric replacement is a double, so the 'as string' casts below store null
                    // for it; for example a null replacement of "0" leaves
                    // SerialisedNullReplacement null, and IsTextCell has nothing to skip since
                    // such cells are not text.
                    nullReplacement = GetNullReplacement();
                    invalidReplacement = GetInvalidReplacement();

                    _freestyleRep.SerialisedNullReplacement = nullReplacement as string;
                    _freestyleRep.SerialisedInvalidMemberReplacement = invalidReplacement as string;
                    // Cleared here and refilled by the handler as text cells arrive, so it only
                    // holds values from this query.
                    _freestyleRep.SerialisedTextMeasureValues.Clear();

                    if (!IsStatic)
                    {
                        // Any report on the sheet that overlaps this one is dropped before this
                        // one is added, so overlapping areas are held by a single report.
                        _sheet.FreestyleReports.RemoveAll(x => x.Intersects(_freestyleRep));
                        _sheet.FreestyleReports.Add(_freestyleRep);
                    }
                }

                // Data is sized rows by columns from the possibly narrowed data area, and the
                // handler maps query positions into it while skipping invalid tuples.
                var handler = new FreestyleQueryReaderHandler(this, new Size(dataArea.ColumnCount, dataArea.RowCount), nullReplacement, invalidReplacement, colTuples, rowTuples, colFormulae, rowFormulae);

                _freestyleRep.Report = rep;
                try
                {
                    // The engine drives the handler's callbacks: axis information, then axis
                    // members, then cells.
                    _de.ExecuteQueryReader(rep, handler);
                }
                catch (Exception ex)
                {
                    // Gathers every text used as a header member or tuple entry; if any exception
                    // in the chain mentions one of them, ValidateMembers checks each member and
                    // throws a detailed member error wrapping the original, otherwise the original
                    // exception is rethrown unchanged.
                    var hierCaps = headers.Select(h => (object)h.rng.Value).OfType<string>().Concat(colTuples.Tuples.Value.Cast<string>()).Concat(rowTuples.Tuples.Value.Cast<string>()).Where(s => s != null);
                    var allCaptions = hierCaps.Distinct().ToArray();
                    var originalEx = ex.FindException<Exception>(e => allCaptions.Any(cap => e.Message.Contains(cap)));
                    if (originalEx != null)
                    {
                        ValidateMembers(headers, colMems, colTuples, rowMems, rowTuples, ex);
                    }
                    throw;
                }

                // Stops with a localised no-data error when a suppressed axis came back empty.
                if (IsNonEmptyAxis(handler.ColumnMembers, CheckForSuppressedColumns) || IsNonEmptyAxis(handler.RowMembers, CheckForSuppressedRows))
                {
                    throw new Exception(TalmeVio.Resources.TextResources.GetString("FreeformNoDataError", _book.LangID));
                }

                // On a rectangle refresh the offsets are measured in cells from the start of the
                // member areas; for example column members starting at column 3 and a rectangle at
                // column 7 give an offset of 4, and the new members are spliced into the held
                // lists at that offset.
                if (IsRefreshingRectangle)
                {
                    _rectColOffset = rect.Column - _freestyleRep.ColumnMembers.Column;
                    _rectRowOffset = rect.Row - _freestyleRep.RowMembers.Row;

                    if (_freestyleRep.MembersOnColumns == null) { _freestyleRep.MembersOnColumns = new List<MemberInfoList>(); }
                    if (_freestyleRep.MembersOnRows == null) { _freestyleRep.MembersOnRows = new List<MemberInfoList>(); }

                    var colRebuilt = UpdateMembers(_freestyleRep.MembersOnColumns, AlignedColumnMembers(handler), _rectColOffset);
                    var rowRebuilt = UpdateMembers(_freestyleRep.MembersOnRows, AlignedRowMembers(handler), _rectRowOffset);
                    // Either axis being rebuilt tells MergeRectangle that the held data no longer
                    // lines up with the old members.
                    _rectMembersRebuilt = colRebuilt || rowRebuilt;
                }
                else
                {
                    // A full refresh keeps the handler so that Serialise can align members after
                    // all passes.
                    _fullRefreshHandler = handler;
                }

                // Subscribers can redirect where members and data are written; with no subscribers
                // the method returns null and the current ranges are kept.
                var eventArgs = OnBeforeSerialiseToSheet(colMems, rowMems, dataArea);
                if (eventArgs != null)
                {
                    colMems = eventArgs.ColumnMembers;
                    rowMems = eventArgs.RowMembers;
                    dataArea = eventArgs.DataArea;
                }

                // Subscribers receive the data array before it is written to the sheet.
                OnBeforeInsertData(handler.Data);

                // The order matters: members and headers, then data, then formulae so data does
                // not overwrite them, then deletion of suppressed lines, which shifts cells and so
                // comes after all writes.
                if (SerialiseToSpreadsheet)
                {
                    using (var serialiseTimer = _logger.VerboseTimer("Serialising freeform report"))
                    {
                        using (var serialiseMemberTimer = _logger.VerboseTimer("Serialising freeform report members"))
                        {
                            SerialiseMembers(handler, colMems, colHierInfos, rowMems, rowHierInfos);
                            SerialiseHeaders(headers);
                        }

                        using (var serialiseDataTimer = _logger.VerboseTimer("Serialising freeform report data"))
                        {
                            // A hidden data area is not written, but formula lines are still
                            // refilled.
                            if (!Report.HideDataArea)
                            {
                                SerialiseData(handler, dataArea);
                            }
                        }

                        using (var serialiseFormulaeTimer = _logger.VerboseTimer("Serialising freeform report formulae"))
                        {
                            // In PreserveFormulae mode the sheet's formulae are left as they are.
                            if (!IsPreserveFormulae)
                            {
                                if (_freestyleRep.CalculationsAreIndependent)
                                {
                                    FillIndependentFormulae(formulaeToFill);
                                }
                                else
                                {
                                    FillFormulae(originalFormulaeToFill);
                                }
                            }
                        }

                        if (CheckForSuppression)
                        {
                            DeleteSuppressedRanges(dataArea, handler.VisibleColumns, handler.VisibleRows);
                        }

                        // Only a report that is kept on the sheet gets a refresh formula
                        // registered for it.
                        if (!IsStatic)
                        {
                            _book.SetRefreshFormula("freestyleReport", _freestyleRep);
                        }
                        StoreLastReadData(handler, dataArea);
                    }
                }
            }
            catch
            {
                RestorePropertiesAfterException();
                throw;
            }
        }

        private void StoreLastReadData(FreestyleQueryReaderHandler handler, TalmeVio.Model.Range dataArea)
        {
            // Read-back data is only kept when writeback defers its scan.
            if (!_freestyleRep.WritebackOptions.DoDeferScan) { return; }

            var readData = ReadRefreshedData(handler, dataArea);
            // A rectangle's values are merged into the held full-area array; a full refresh
            // replaces it.
            _readData = IsRefreshingRectangle ? MergeRectangleIntoLastRead(readData) : readData;
        }

        // Reads the refreshed values back from the sheet, so that formulae in the data area are taken into account.
        // Falls back to the query data when the sheet area doesn't match the query's shape.
        private object[,] ReadRefreshedData(FreestyleQueryReaderHandler handler, TalmeVio.Model.Range dataArea)
        {
            // Without a data area the query data is used as is.
            if (dataArea is null) { return handler.Data; }
            if (dataArea.HasFormulaInAnyCell) { dataArea.Calculate(); }

            var values = dataArea.ValueArray;
            var expectedRows = handler.Data.GetLength(0);
            var expectedCols = handler.Data.GetLength(1);
            // If the sheet area no longer has the query's shape, for example after suppressed
            // lines were deleted, the query data is used instead.
            if (values.GetLength(0) != expectedRows || values.GetLength(1) != expectedCols) { return handler.Data; }

            var lb0 = values.GetLowerBound(0);
            var lb1 = values.GetLowerBound(1);
            // Sheet value arrays can start at 1; they are copied into a zero-based array, so for
            // example values[1,1] becomes normalised[0,0].
            if (lb0 == 0 && lb1 == 0) { return values; }

            var normalised = new object[expectedRows, expectedCols];
            for (var r = 0; r < expectedRows; r++)
            {
                for (var c = 0; c < expectedCols; c++)
                {
                    normalised[r, c] = values[lb0 + r, lb1 + c];
                }
            }

            return normalised;
        }

        /// <summary>
        /// Placeholder member used to pad member lists at invalid positions and in front of a
        /// rectangle's offset.
        /// </summary>
        internal static MemberInfo GetBlankMember()
        {
            return FreestyleReportController.GetBlankMemberInfo();
        }

        /// <summary>
        /// Passes the column members, the invalid column positions and the data width to
        /// LastReadData.AlignToData with a blank member to pad with; the row version below uses the
        /// data height.
        /// </summary>
        private static List<MemberInfoList> AlignedColumnMembers(FreestyleQueryReaderHandler handler)
        {
            return LastReadData.AlignToData(
                handler.ColumnMembers,
                handler.InvalidColumnIndexes,
                handler.Data.GetLength(1),
                FreestyleReportController.GetBlankMemberInfo());
        }

        private static List<MemberInfoList> AlignedRowMembers(FreestyleQueryReaderHandler handler)
        {
            return LastReadData.AlignToData(
                handler.RowMembers,
                handler.InvalidRowIndexes,
                handler.Data.GetLength(0),
                FreestyleReportController.GetBlankMemberInfo());
        }

        // Rebuilds a refreshed rectangle into the report's held 2D array at its offset
        // within the area, preserving cells the rectangle didn't cover.
        private object[,] MergeRectangleIntoLastRead(object[,] rectangle)
        {
            // The member counts of the first held dimension on each axis give the full extents of
            // the held array; an axis with no held members gives 0.
            var colMembers = _freestyleRep.MembersOnColumns;
            var rowMembers = _freestyleRep.MembersOnRows;
            var axisColCount = colMembers != null && colMembers.Count > 0 ? colMembers[0].Count : 0;
            var axisRowCount = rowMembers != null && rowMembers.Count > 0 ? rowMembers[0].Count : 0;
            return LastReadData.MergeRectangle(
                (object[,])_freestyleRep.LastReadData.Data,
                rectangle,
                _rectRowOffset,
                _rectColOffset,
                axisRowCount,
                axisColCount,
                _rectMembersRebuilt);
        }

        private void SerialiseMembers(FreestyleQueryReaderHandler handler, TalmeVio.Model.Range colMems, List<HierarchyInfo> colHierInfos, TalmeVio.Model.Range rowMems, List<HierarchyInfo> rowHierInfos)
        {
            // With a reversed indent the depth depends on the deepest level across the whole axis,
            // which the rectangle's own members do not show, so after a rectangle refresh the rows
            // are indented again from the full held lists.
            SerialiseMembers(handler, colMems, colHierInfos, TalmeVio.Data.ReportDefinition.Axes.Columns);
            SerialiseMembers(handler, rowMems, rowHierInfos, TalmeVio.Data.ReportDefinition.Axes.Rows);
            if (IsRefreshingRectangle && _freestyleRep.IndentReversed)
            {
                IndentMembers(TalmeVio.Data.ReportDefinition.Axes.Rows);
            }
        }

        /// <summary>
        /// In a non-default member mode only the property that the mode itself resolves by can
        /// replace the cell text, so that the next query reads back the same kind of text it wrote.
        /// </summary>
        private bool CanUpdateMemberText(string propName)
        {
            return _freestyleRep.MemberMode == CustomSelectionItem.MemberModes.Caption && propName == "MEMBER_CAPTION" ||
                _freestyleRep.MemberMode == CustomSelectionItem.MemberModes.Key && propName == "MEMBER_KEY" ||
                _freestyleRep.MemberMode == CustomSelectionItem.MemberModes.UniqueName && propName == "MEMBER_UNIQUE_NAME";
        }

        /// <summary>
        /// For each dimension returned on the axis it reads that member line from the sheet. It
        /// rewrites the text as a property value where one is configured and fills any property
        /// label lines, then writes both back while keeping formulae at invalid positions. Unless
        /// static, it records the text shown for each member, and row members are indented when the
        /// report asks for it.
        /// </summary>
        private void SerialiseMembers(FreestyleQueryReaderHandler handler, TalmeVio.Model.Range axisRng, List<HierarchyInfo> hierInfos, TalmeVio.Data.ReportDefinition.Axes axis)
        {
            var isCols = axis == TalmeVio.Data.ReportDefinition.Axes.Columns;
            var sheet = axisRng.Worksheet;
            var startPos = axisRng.Location;


            var allMems = (isCols ? handler.ColumnMembers : handler.RowMembers);
            // Maps a query member position to its position on the sheet, skipping invalid tuples.
            Func<int, int> getOutput = isCols ? handler.GetOutputColumn : handler.GetOutputRow;

            for (var dimIdx = 0; dimIdx < allMems.Count; dimIdx++)
            {
                var dimMems = allMems[dimIdx];
                // hierInfos lines up with the returned dimensions; its index is the line within
                // the member area, with property label lines counted, so hierarchies can sit at
                // non-consecutive lines.
                var hierInfo = hierInfos[dimIdx];

                // A hierarchy listed in MemberPropertiesToRenderAsCaptions has its member text
                // replaced by that property, unless the member mode forbids it.
                var isText = _freestyleRep.MemberPropertiesToRenderAsCaptions.TryGetValue(dimMems.UniqueName, out var propName);
                if (isText && _freestyleRep.MemberMode != CustomSelectionItem.MemberModes.Default)
                {
                    isText = CanUpdateMemberText(propName);
                    if (!isText)
                    {
                        _logger.Warning("Cannot update text as member mode is {memberMode} and propName is {propName}", _freestyleRep.MemberMode, propName);
                    }
                }

                var writeProps = hierInfo.properties.Count > 0;
                var doIndent = axis == TalmeVio.Data.ReportDefinition.Axes.Rows && _freestyleRep.IndentMembers;
                var axisIdx = hierInfo.index;
                var memStart = isCols ? new Point(startPos.X, startPos.Y + axisIdx) : new Point(startPos.X + axisIdx, startPos.Y);
                var invalidIndexes = new HashSet<int>(isCols ? handler.InvalidColumnIndexes : handler.InvalidRowIndexes);
                var lastMemOffset = getOutput(dimMems.Count - 1); // Member values returned in the query are usually dense, but there are certain anomalies (Attribute Suppression for example) where we do get sparse members.
                var memEnd = isCols ? new Point(memStart.X + lastMemOffset, memStart.Y) : new Point(memStart.X, memStart.Y + lastMemOffset);
                var memRng = sheet.Cells[memStart, memEnd];
                // The current cell values are read first so that positions not rewritten keep what
                // they hold.
                var memValues = memRng.ValueArray;

                // Write values as formulas vs caption
                var propAreas = new List<(TalmeVio.Model.Range rng, object[,] values, HierarchyPropInfo propInfo, Point startCell)>();
                if (writeProps)
                { //-- Ensure CheckForMemberProperties has been called to retreive props correctly
                    foreach (var prop in hierInfo.properties)
                    {
                        var propAxisIdx = prop.index;
                        var memStart_property = isCols ? new Point(startPos.X, startPos.Y + propAxisIdx) : new Point(startPos.X + propAxisIdx, startPos.Y);
                        var memEnd_property = isCols ? new Point(memStart_property.X + lastMemOffset, memStart_property.Y) : new Point(memStart_property.X, memStart_property.Y + lastMemOffset);
                        var memRng_property = sheet.Cells[memStart_property, memEnd_property];
                        var memValues_property = memRng_property.ValueArray;
                        propAreas.Add((rng: memRng_property, values: memValues_property, prop, memStart_property));
                    }
                }

                // memIdx adds the array's lower bound because the sheet's value array may not be
                // zero-based.
                for (int num = 0; num < dimMems.Count; num++)
                {
                    var offset = getOutput(num);
                    var memIdx = isCols ? memValues.GetLowerBound(1) + offset : memValues.GetLowerBound(0) + offset;
                    var val = isCols ? memValues[memValues.GetLowerBound(0), memIdx] : memValues[memIdx, memValues.GetLowerBound(1)];
                    // Empty cells are left alone, so blank positions get neither text nor
                    // properties.
                    if (val != null)
                    {
                        var mem = dimMems[num];
                        string outputText;
                        if (isText)
                        {
                            outputText = GetMemberText(mem, propName);
                            if (isCols)
                            {
                                // The leading apostrophe makes the sheet keep the text as text,
                                // for example a numeric key.
                                memValues[memValues.GetLowerBound(0), memIdx] = "'" + outputText;
                            }
                            else
                            {
                                memValues[memIdx, memValues.GetLowerBound(1)] = "'" + outputText;
                            }
                        }
                        else
                        {
                            // When the text is not rewritten, the member's shown text is what the
                            // cell already holds.
                            outputText = val as string ?? val.ToString();
                        }

                        if (writeProps)
                        {
                            foreach (var (rng, values, propInfo, startCell) in propAreas)
                            {
                                var lastProp = default(string);
                                if (mem.Props != null)
                                {
                                    // The property is looked up by its exact name, then by any key
                                    // ending in "[name]" for names that carry a level prefix.
                                    if (!mem.Props.TryGetValue(propInfo.name, out lastProp))
                                    {
                                        lastProp = mem.Props.FirstOrDefault(p => p.Key.EndsWith("[" + propInfo.name + "]")).Value;
                                    }
                                }
                                // Property arrays are indexed with the member array's bounds,
                                // since both were read from ranges of the same shape.
                                if (isCols) { values[memValues.GetLowerBound(0), memIdx] = "'" + lastProp; }
                                else { values[memIdx, memValues.GetLowerBound(1)] = "'" + lastProp; }
                            }
                        }

                        if (!IsStatic)
                        {
                            // A member without properties is replaced by a copy with an empty
                            // property collection and stored back into the list, so the text
                            // recorded below stays with the member.
                            if (mem.Props == null)
                            {
                                mem = new MemberInfo(mem.UniqueName, mem.Caption, mem.LevelNumber, mem.LevelName, mem.DisplayInfo, new TalmeVio.Data.Access.PropertyCollection(), mem.MemberType);
                                dimMems[num] = mem;
                            }
                            mem.Props["XL3_Freestyle_MemberText"] = outputText;
                        }
                    }
                }

                // The sheet is only rewritten for lines whose values were changed; otherwise the
                // cells keep what they hold.
                if (isText)
                {
                    UpdateTextPreserveFormulae(memRng, memValues, invalidIndexes, memStart, isCols);
                }

                if (writeProps)
                {
                    foreach (var (rng, values, propInfo, startCell) in propAreas)
                    {
                        UpdateTextPreserveFormulae(rng, values, invalidIndexes, startCell, isCols);
                    }
                }

                if (doIndent)
                {
                    IndentMembers(axis, memStart, dimMems, invalidIndexes);
                }
            }
        }

        /// <summary>
        /// Writing the whole value array would replace formulae at invalid positions with their
        /// values, so those formulae are saved first and written back afterwards.
        /// </summary>
        private void UpdateTextPreserveFormulae(TalmeVio.Model.Range rng, object[,] values, IEnumerable<int> invalidIndexes, Point startCell, bool isCols)
        {
            var forumaValues = new List<(TalmeVio.Model.Range Range, string Formula)>();
            foreach (var idx in invalidIndexes)
            {
                // The cell is at the invalid position along the line from startCell, taken from
                // _sheet.
                var memRng = isCols ? _sheet.Cells[startCell.Y, startCell.X + idx] : _sheet.Cells[startCell.Y + idx, startCell.X];

                if (memRng.HasFormula)
                {
                    forumaValues.Add((memRng, memRng.Formula)); // Store the foruma, otherwise readonly formulas (starting with =) will throw an exception
                }
            }

            rng.Value = values;

            foreach (var (Range, Formula) in forumaValues)
            {
                Range.Formula = Formula;
            }
        }

        /// <summary>
        /// MEMBER_CAPTION and MEMBER_UNIQUE_NAME come straight from the member; other properties
        /// are looked up by a key ending in ".[name]", and the caption is used when none is found.
        /// </summary>
        private string GetMemberText(MemberInfo mem, string propName)
        {
            if (propName == "MEMBER_CAPTION") { return mem.Caption; }
            if (propName == "MEMBER_UNIQUE_NAME") { return mem.UniqueName; }
            if (mem.Props != null)
            {
                var propVal = mem.Props.FirstOrDefault(x => x.Key.EndsWith(".[" + propName + "]")).Value;
                if (propVal != null) { return propVal; }
            }
            return mem.Caption; // If no property then revert back to member caption
        }

        /// <summary>
        /// Only for connections that support "MEM_FROM_ALIAS": each header cell that holds no
        /// formula and that the controller resolves to a member of a hierarchy with a configured
        /// property has its text replaced by that property's value.
        /// </summary>
        private void SerialiseHeaders(List<(string hier, TalmeVio.Model.Range rng)> headers)
        {
            if (!_de.GetConnectionSupportsProp(Connection, "MEM_FROM_ALIAS")) { return; }

            var axis = default(TalmeVio.Data.ReportDefinition.Axes);
            var index = default(int);
            var hierUn = default(string);
            var memUn = default(string);
            foreach (var (hier, rng) in headers)
            {
                if (rng.HasFormula) { continue; }
                if (Controller.GetMemberInfo(rng, out axis, out index, out hierUn, out memUn) &&
                    _freestyleRep.MemberPropertiesToRenderAsCaptions.TryGetValue(hierUn, out var propName))
                {
                    if (_freestyleRep.MemberMode != CustomSelectionItem.MemberModes.Default && !CanUpdateMemberText(propName)) { continue; }
                    try
                    {
                        var val = _de.GetMemberProp(Connection, memUn, propName);
                        // An empty property value leaves the cell as it is; failures are logged
                        // and the cell is kept too.
                        if (!string.IsNullOrEmpty(val)) { rng.Value = val; }
                    }
                    catch (Exception ex)
                    {
                        _logger.Verbose(ex, "Error getting property {propName} for member {memUn}", propName, memUn);
                        //Do nothing, leave "bad" rng.
                    }
                }
            }
        }

        private void SerialiseData(FreestyleQueryReaderHandler handler, TalmeVio.Model.Range dataArea)
        {
            // One bulk write of the whole array into the data area.
            dataArea.Value = handler.Data;
        }

        /// <summary>
        /// If the dimensions differ in count or unique names, the held lists are replaced by the
        /// query's, each padded at the front with offset blanks, and true is returned. Otherwise
        /// each held dimension is padded up to the offset and the query members overwrite positions
        /// from there on. For example, 10 held members at offset 4 with 3 new ones gives positions
        /// 4 to 6 overwritten and 10 kept, while 2 held gives 2 blanks added and 3 appended, for 7.
        /// </summary>
        private bool UpdateMembers(List<MemberInfoList> reportMembers, List<MemberInfoList> queryMembers, int offset)
        {
            if (reportMembers.Count != queryMembers.Count || !reportMembers.Select(x => x.UniqueName).SequenceEqual(queryMembers.Select(x => x.UniqueName)))
            {
                reportMembers.Clear();
                reportMembers.AddRange(queryMembers);
                foreach(var dim in reportMembers)
                {
                    dim.InsertRange(0, Enumerable.Repeat(GetBlankMember(), offset));
                }
                return true;
            }
            else
            {
                for (var dimIdx = 0; dimIdx < reportMembers.Count; dimIdx++)
                {
                    var reportDim = reportMembers[dimIdx];
                    var queryDim = queryMembers[dimIdx];

                    if (reportDim.Count < offset)
                    {
                        reportDim.AddRange(Enumerable.Repeat(GetBlankMember(), offset - reportDim.Count));
                    }

                    var idx = offset;
                    foreach (var queryMem in queryDim)
                    {
                        if (idx < reportDim.Count)
                        {
                            reportDim[idx] = queryMem;
                        }
                        else
                        {
                            reportDim.Add(queryMem);
                        }
                        idx++;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Raised before anything is written, so handlers can swap the ranges used for members and
        /// data.
        /// </summary>
        public event EventHandler<BeforeSerialiseToSheetEventArgs> BeforeSerialiseToSheet;
        public class BeforeSerialiseToSheetEventArgs : EventArgs
        {
            public Range ColumnMembers { get; set; }
            public Range RowMembers { get; set; }
            public Range DataArea { get; set; }
        }

        protected virtual BeforeSerialiseToSheetEventArgs OnBeforeSerialiseToSheet(Range colMems, Range rowMems, Range dataArea)
        {
            // With no subscribers null is returned and the caller keeps its own ranges.
            if (BeforeSerialiseToSheet is null) { return null; }

            var eventArgs = new BeforeSerialiseToSheetEventArgs
            {
                ColumnMembers = colMems,
                RowMembers = rowMems,
                DataArea = dataArea
            };

            BeforeSerialiseToSheet?.Invoke(this, eventArgs);
            return eventArgs;
        }

        public event EventHandler<EventArgs<object[,]>> BeforeInsertData;

        protected void OnBeforeInsertData(object[,] data)
        {
            BeforeInsertData?.Invoke(this, new EventArgs<object[,]>(data));
        }

        /// <summary>
        /// Deletes the data columns and rows that the handler saw no unsuppressed value in,
        /// together with their member cells, then reports the deleted indexes to the controller.
        /// Lines are visited from the last to the first so that each deletion does not move lines
        /// still to be checked.
        /// </summary>
        private void DeleteSuppressedRanges(Range dataArea, HashSet<int> visibleColumns, HashSet<int> visibleRows)
        {
            // If every column or every row would go, nothing is deleted.
            if (visibleColumns?.Count == 0 || visibleRows?.Count == 0) 
            {
                _logger.Warning("Suppress freeform cancelled as it would remove all members.");
                return; 
            }
            var suppressedCols = new List<int>();
            var suppressedRows = new List<int>();

            if (CheckForSuppressedColumns)
            {
                // A column deletion spans from the top of the column member area to the bottom of
                // the data area, and Math.Max keeps at least one row in the span.
                var colFrom = _freestyleRep.ColumnMembers.Row;
                var colTo = dataArea.Row + dataArea.RowCount - 1;
                colTo -= suppressedRows.Count;
                colTo = Math.Max(colFrom, colTo);

                var colFromIdx = dataArea.Column;
                var colCount = dataArea.ColumnCount;

                if (visibleColumns.Count < colCount)
                {
                    for (var colIdx = colCount - 1; colIdx >= 0; colIdx--)
                    {
                        if (!visibleColumns.Contains(colIdx))
                        {
                            dataArea.Worksheet.DeleteCells(colFrom, colFromIdx + colIdx, colTo, colFromIdx + colIdx, DeleteShiftDirection.Left);
                            suppressedCols.Add(colIdx);
                        }
                    }
                }
            }

            if (CheckForSuppressedRows)
            {
                var rowFrom = _freestyleRep.RowMembers.Column;
                var rowTo = dataArea.Column + dataArea.ColumnCount - 1;
                // Row deletions run from the row member area to the data area's right edge, less
                // the columns already deleted because those shifted the data left; for example
                // data columns 5 to 14 with 3 deleted end at column 11.
                rowTo -= suppressedCols.Count;
                rowTo = Math.Max(rowFrom, rowTo);

                var rowFromIdx = dataArea.Row;
                var rowCount = dataArea.RowCount;

                if (visibleRows.Count < rowCount)
                {
                    for (var rowIdx = rowCount - 1; rowIdx >= 0; rowIdx--)
                    {
                        if (!visibleRows.Contains(rowIdx))
                        {
                            dataArea.Worksheet.DeleteCells(rowFromIdx + rowIdx, rowFrom, rowFromIdx + rowIdx, rowTo, DeleteShiftDirection.Up);
                            suppressedRows.Add(rowIdx);
                        }
                    }
                }
            }

            if ((suppressedCols.Count > 0) || (suppressedRows.Count > 0))
            {
                Controller.MembersSuppressed(IsDrillingColumns, suppressedCols, IsDrillingRows, suppressedRows, dataArea);
            }
        }

        /// <summary>
        /// Without a rectangle the stored ranges are used. With one, the column members are cut to
        /// the rectangle's columns at full height, the row members to its rows at full width, and
        /// the data origin and area are taken at their crossing. For example a 3 by 3 rectangle
        /// gives a 3 by 3 data area at its top-left.
        /// </summary>
        private void AdjustAreasForSelection(Range rect, out Range colMems, out Range rowMems, out Range dataOrigin, out Range dataArea)
        {
            // Adjust offsets if there is a selection.
            colMems = _freestyleRep.ColumnMembers;
            rowMems = _freestyleRep.RowMembers;
            dataOrigin = _freestyleRep.DataOrigin;
            dataArea = _freestyleRep.DataArea;

            if (rect != null)
            {
                TraceMode = TraceModes.MemberSelectionAreas;

                colMems = _sheet.Cells[colMems.Row, rect.Column, colMems.Row + colMems.RowCount - 1, rect.Column + rect.ColumnCount - 1];
                rowMems = _sheet.Cells[rect.Row, rowMems.Column, rect.Row + rect.RowCount - 1, rowMems.Column + rowMems.ColumnCount - 1];

                if (TraceLayout)
                {
                    _freestyleRep.ColumnHierarchies.BackColor = TraceColour;
                    _freestyleRep.RowHierarchies.BackColor = TraceColour;
                }
                dataOrigin = _sheet.Cells[rowMems.Row, colMems.Column];
                dataArea = _sheet.Cells[dataOrigin.Location, new Size(colMems.ColumnCount, rowMems.RowCount)];
            }
        }

        public bool TryFindExistingReport(TalmeVio.Model.Range cell, out FreestyleReport report)
        {
            // FindExistingReport reads _sheet, so the sheet and book are taken from the cell
            // first.
            _sheet = cell.Worksheet;
            _book = _sheet.Workbook;
            report = FindExistingReport(cell);
            return report != null;
        }

        /// <summary>
        /// A report registered at the cell's location wins. Otherwise it walks up looking for a row
        /// member area, then left for a column member area, then up for header members, so a cell
        /// just past a report's edge still finds it.
        /// </summary>
        private FreestyleReport FindExistingReport(TalmeVio.Model.Range cell)
        {
            if (_sheet.TryGetFreestyleReport(cell.Location, out var existRep))
            {
                return existRep;
            }
            else
            {
                existRep = LookForMemberArea(Directions.Vertical, x => x.RowMembers);
                if (existRep != null) { return existRep; }

                existRep = LookForMemberArea(Directions.Horizontal, x => x.ColumnMembers);
                if (existRep != null) { return existRep; }

                existRep = LookForMemberArea(Directions.Vertical, x => x.HeaderMembers);
                if (existRep is not null) { return existRep; }
            }

            FreestyleReport LookForMemberArea(Directions dir, Func<FreestyleReport, Range> getRange)
            {
                var prevCell = GetNextCell(cell, dir, -1);
                while (prevCell != null)
                {
                    // Each cell is checked against the reports before the text test, so the first
                    // non-text cell is still matched; the walk continues only across text cells.
                    var rep = _sheet.FreestyleReports.FirstOrDefault(x => getRange(x)?.Intersect(prevCell) != null);
                    if (rep != null) { return rep; }
                    else if (!IsTextCell(prevCell, true)) { break; }
                    else { prevCell = GetNextCell(prevCell, dir, -1); }
                }
                return null;
            }

            return null;
        }

        /// <summary>
        /// index is the hierarchy's line within the axis's label block, uniqueName is the resolved
        /// hierarchy, or the raw text when it could not be resolved, and properties lists the
        /// property label lines that belong to it.
        /// </summary>
        private class HierarchyInfo
        {
            public int index;
            public string uniqueName;
            public List<HierarchyPropInfo> properties;
        }

        private class HierarchyPropInfo
        {
            public int index;
            public string name;
        }

        /// <summary>
        /// Builds one query axis from the sheet: hierarchy labels give the dimensionality and
        /// member cells give the tuples. It asks for the member properties the provider, the member
        /// mode and any property label lines need, and fills blank tuple entries on a rectangle
        /// refresh. The tuples become the axis's member set, and the hierarchy info it returns is
        /// used later to write members.
        /// </summary>
        private (TupleArray Tuples, List<HierarchyInfo> HierarchyInfos) SetupAxis(TalmeVio.Data.ReportDefinition.Report rep, TalmeVio.Data.ReportDefinition.Axes axis, TalmeVio.Model.Range hiers, TalmeVio.Model.Range mems, TalmeVio.Model.Range allMems)
        {
            var repAx = rep.Axes[axis];
            if (_de.GetProviderSupportsProp(rep.Connection, "PUN_IN_QRY"))
            {
                // The parent unique name is requested when the provider supports "PUN_IN_QRY".
                repAx.MemberProperties.Add(new MemberProperty(null, "PARENT_UNIQUE_NAME"));
            }
            if (_freestyleRep.MemberMode == CustomSelectionItem.MemberModes.Key)
            {
                // Key mode needs each member's key to match cell text against.
                repAx.MemberProperties.Add(new MemberProperty(null, "MEMBER_KEY"));
            }

            // Dimensionality and tuples are bound to the sheet ranges, so they carry the labels
            // and member texts as they stand on the sheet.
            var tuples = new TupleArray
            {
                Orientation = axis,
                BlankHandling = _freestyleRep.BlankHandling,
                Dimensionality = new StringRangeVariableArray(hiers),
                Tuples = new StringRangeVariable2DArray(mems),
            };

            // For each hierarchy in the set that renders a property other than MEMBER_CAPTION in
            // place of its caption, adds the property with that name.
            void AddMemberProperties()
            {
                var dims = _de.GetSetDimensionality(Connection, tuples);
                foreach (var dim in dims)
                {
                    if (_freestyleRep.MemberPropertiesToRenderAsCaptions.TryGetValue(dim, out var propNameOrCap))
                    {
                        if (propNameOrCap != "MEMBER_CAPTION")
                        {
                            var mpropArray = _de.GetMemberPropertiesByHierarchy(Connection, dim, false, false);
                            foreach (var mp in mpropArray)
                            {
                                if (mp["PROPERTY_NAME"] == propNameOrCap) { AddMemberProperty(new MemberProperty(mp)); }
                            }
                        }
                    }
                }
            }

            // Skips a property already on the axis with the same level and name, since several
            // sources can ask for the same one.
            void AddMemberProperty(MemberProperty prop)
            {
                if (!repAx.MemberProperties.Any(mp => mp.LevelUniqueName == prop.LevelUniqueName && mp.Name == prop.Name))
                {
                    repAx.MemberProperties.Add(prop);
                }
            }

            // Must run before the member set is built because it can replace the tuples'
            // dimensionality and texts.
            var hierInfos = CheckForMemberProperties(tuples);

            foreach (var hierProp in hierInfos)
            {
                foreach (var propInfo in hierProp.properties)
                {
                    // A system property is requested without a level; any other property is
                    // requested once for each level of the hierarchy that defines it.
                    if (MemberProperty.IsSystemProperty(propInfo.name))
                    {
                        AddMemberProperty(new MemberProperty(null, propInfo.name));
                    }
                    else
                    {
                        var mpropArray = _de.GetMemberPropertiesByHierarchy(Connection, hierProp.uniqueName, true, true);
                        var matchedProps = mpropArray.Where(x => x["PROPERTY_NAME"] == propInfo.name);
                        foreach (var mp in matchedProps)
                        {
                            AddMemberProperty(new MemberProperty(mp["LEVEL_UNIQUE_NAME"], mp["PROPERTY_NAME"]));
                        }
                    }
                }
            }

            // If blank handling is set to display when a member is selected, and the tuple is blank then add in a blank space so blank headings don't appear if their particular member isn't selected
            if (IsRefreshingRectangle && tuples.BlankHandling == CustomSelectionItem.BlankHandling.WhenSelected && CheckRectSelections(axis, tuples.Tuples.Value, mems, allMems, out var tupleReplacements))
            {
                tuples.Tuples = tupleReplacements;
            }

            // Always show members that are selected on zero state.
            var zeroState = new MemberSelection(tuples);
            var set = new MemberSet();
            set.MemberSelections.Add(zeroState);
            repAx.MemberSets.Add(set);

            // Caption-replacing properties are added last, after the axis has its member set.
            if (_freestyleRep.MemberPropertiesToRenderAsCaptions.Count > 0)
            {
                AddMemberProperties();
            }
            return (tuples, hierInfos);
        }

        /// <summary>
        /// Resolves each label text as a hierarchy. If that fails, it reads a "hierarchy:property"
        /// text, where the part before the colon is resolved to a hierarchy and the property is
        /// matched by name, then by caption, ignoring case, and records it as a property line of
        /// that hierarchy. Text that is neither is kept as a hierarchy with its raw text. When
        /// property lines were found, the dimensionality and tuples are rebuilt without them.
        /// </summary>
        private List<HierarchyInfo> CheckForMemberProperties(TupleArray tuples)
        {
            var dims = _de.GetSetDimensionality(Connection, tuples);

            var hierInfos = new List<HierarchyInfo>();
            var props = new Dictionary<string, List<HierarchyPropInfo>>();

            // Populate the hierarchy unique names
            // if the hierarchy unique name is passed into the query and validate it.
            // Store the the dim text as a property if we don't recongise the hierarchy.

            var allProps = _de.GetMemberProperties(Connection, true, true);

            for (var i = 0; i < dims.Length; i++)
            {
                var dim = dims[i];
                try
                {
                    // Check it's a hierarchy, from the Unique Name. If not, check for properties and then resulting as a hierarchy itself.
                    var uniqueName = _de.GetHierProp(Connection, dim, "HIERARCHY_UNIQUE_NAME");
                    // A resolved label becomes a hierarchy at its line index.
                    hierInfos.Add(new HierarchyInfo { index = i, uniqueName = uniqueName });
                }
                catch (Exception ex)
                {
                    _logger.Information(ex, "Freeform couldn't validate {dimText}, checking for property.", dim);
                    // Is it a property?
                    try
                    {
                        var colonIndex = dim.IndexOf(':');
                        // Text without a colon cannot be a property label, so it falls through to
                        // be kept as raw hierarchy text.
                        if (colonIndex == -1)
                        {
                            throw new Exception("Text is not a hierarchy or property");
                        }

                        var hierScope = dim.Substring(0, colonIndex);

                        // A one-entry, member-less tuple array used only to resolve the text
                        // before the colon to a hierarchy.
                        var tupOne = new TupleArray
                        {
                            Orientation = tuples.Orientation,
                            BlankHandling = _freestyleRep.BlankHandling,
                            Dimensionality = new StringArrayVariable(new[] { hierScope }),
                            Tuples = new StringVariableArray2D(new string[0, 0])
                        };
                        var realHierDim = _de.GetSetDimensionality(Connection, tupOne)[0];

                        var tempHierUn = _de.GetHierProp(Connection, realHierDim, "HIERARCHY_UNIQUE_NAME");

                        var propNameOrCap = dim.Substring(colonIndex + 1);
                        var matchedProp = allProps.FirstOrDefault(mp => mp["HIERARCHY_UNIQUE_NAME"] == tempHierUn && string.Equals(mp["PROPERTY_NAME"], propNameOrCap, StringComparison.CurrentCultureIgnoreCase)) ??
                            allProps.FirstOrDefault(mp => mp["HIERARCHY_UNIQUE_NAME"] == tempHierUn && string.Equals(mp["PROPERTY_CAPTION"], propNameOrCap, StringComparison.CurrentCultureIgnoreCase));
                        if (matchedProp is null) { throw new Exception($"Could not find property {propNameOrCap} in hierarchy {tempHierUn}."); }

                        // Properties are grouped by the resolved hierarchy unique name and
                        // attached to the matching hierarchy afterwards.
                        if (!props.TryGetValue(tempHierUn, out var propList)) { props.Add(tempHierUn, propList = new List<HierarchyPropInfo>()); }

                        propList.Add(new HierarchyPropInfo { index = i, name = matchedProp["PROPERTY_NAME"] });
                    }
                    catch (Exception ex2)
                    {
                        _logger.Warning(ex2, "Freeform couldn't validate {dimText} property.", dim);

                        // Kept as a hierarchy under its raw text, so the query itself reports it.
                        hierInfos.Add(new HierarchyInfo { index = i, uniqueName = dim });
                    }
                }
            }

            foreach (var hier in hierInfos)
            {
                // Every hierarchy ends up with a list of properties, empty when it has none.
                if (props.TryGetValue(hier.uniqueName, out var propInfos))
                {
                    hier.properties = propInfos;
                }
                else
                {
                    hier.properties = new List<HierarchyPropInfo>();
                }
            }

            // Remove the property labels, so that only hierarchies are queried
            if (hierInfos.Count != dims.Length)
            {
                var hierUns = new string[hierInfos.Count];
                for (var row = 0; row < hierInfos.Count; row++)
                {
                    hierUns[row] = hierInfos[row].uniqueName;
                }
                // The new dimensionality lists only the hierarchies, in their original order.
                tuples.Dimensionality = new StringArrayVariable(hierUns);

                // Strip out hierarchy properties
                var hiersAsCols = tuples.Orientation == TalmeVio.Data.ReportDefinition.Axes.Columns;
                var ogTupArray = tuples.Tuples.Value;
                var mIdx = hiersAsCols ? 1 : 0;
                var from = ogTupArray.GetLowerBound(mIdx);
                var to = ogTupArray.GetUpperBound(mIdx);
                var mems = ogTupArray.GetLength(mIdx);

                var strippedTupArray = hiersAsCols ? new string[hierInfos.Count, mems] : new string[mems, hierInfos.Count];
                for (var mem = from; mem <= to; mem++)
                {
                    for (var h = 0; h < hierInfos.Count; h++)
                    {
                        if (hiersAsCols)
                        {
                            var uName = ogTupArray[hierInfos[h].index, mem];
                            strippedTupArray[h, mem - from] = uName;
                        }
                        else
                        {
                            var uName = ogTupArray[mem, hierInfos[h].index];
                            strippedTupArray[mem - from, h] = uName;
                        }
                    }
                }
                tuples.Tuples = new StringVariableArray2D(strippedTupArray);
            }
            return hierInfos;
        }

        /// <summary>
        /// The ="" formula makes the cell count as a formula line, so a calculation that was blank
        /// at a recorded location stays a calculation line and a plain blank cell does not pick one
        /// up.
        /// </summary>
        private void CheckForBlankFirstCell(TalmeVio.Data.ReportDefinition.Axes axis, int index, Range cell)
        {
            if (_freestyleRep.CalculationsAreIndependent && _freestyleRep.IndependentCalcsHasBeenTurnedOn && _freestyleRep.CalculationLocations.Contains((axis, index)) && cell.Value is null)
            {
                // If the calcs are going to be fixed and one of our calcs was blank last time and the cell at the calc location is now blank, put in the formulas =""
                // This will prevent a blank cell getting a fixed calc when it hasn't previously had one in it. 
                cell.Formula = @"=""""";
            }
        }

        /// <summary>
        /// Walks the first data line along the axis and records each position whose cell holds a
        /// formula. Those positions are blanked in the tuples so the query does not read them as
        /// members, and the indexes are returned for refilling after the query.
        /// </summary>
        private List<int> CheckAxisFormulae(TalmeVio.Data.ReportDefinition.Axes axis, TupleArray tuples, Range dataOrigin, Range dataArea)
        {
            // For columns the walk runs along the report's first data row, starting at the
            // possibly narrowed data origin's column; for rows it runs down the report's first
            // data column.
            var offRng = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? _sheet.Cells[_freestyleRep.DataOrigin.Row, dataOrigin.Column] : _sheet.Cells[dataOrigin.Row, _freestyleRep.DataOrigin.Column];
            var axisTraverseDir = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? Directions.Horizontal : Directions.Vertical;
            var tupArray = tuples.Tuples.Value;
            var colLen = tupArray.GetLength(1);
            var rowLen = tupArray.GetLength(0);
            var axisSize = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? colLen : rowLen;
            var formulae = new List<int>();

            var idx = 0;
            foreach (var cell in AxisCells.Walk(offRng, axisTraverseDir, axisSize))
            {
                // Each cell is checked for the blank-calculation case before the formula test, so
                // a ="" written there is counted.
                CheckForBlankFirstCell(axis, idx, cell);

                if (cell.HasFormula)
                {
                    formulae.Add(idx);
                }
                idx++;
            }

            // Only check for mixed, data rows or columns if this is the case, and the formulae exist in the row / label column as they'll also show up
            if (formulae.Count == axisSize)
            {
                // When every position had a formula, a line is kept only if every cell across the
                // data area holds one; for example with 3 positions where column 1 holds a
                // constant somewhere, the result is [0, 2].
                var axisPerpDir = axisTraverseDir == Directions.Horizontal ? Directions.Vertical : Directions.Horizontal;
                var perpSize = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? dataArea.Area.Height : dataArea.Area.Width;
                var idx2 = 0;
                foreach (var cell in AxisCells.Walk(offRng, axisTraverseDir, axisSize))
                {
                    if (AxisCells.Walk(cell, axisPerpDir, perpSize).Any(c => !c.HasFormula)) { formulae.Remove(idx2); }
                    idx2++;
                }
            }

            if (formulae.Count > 0)
            {
                // Putting the formulae in was taking ages, so we're going to remove them now and put them in after the query has been run.
                var strippedValues = new string[rowLen, colLen];
                var fromCol = tupArray.GetLowerBound(1);
                var fromRow = tupArray.GetLowerBound(0);
                for (var r = fromRow; r < rowLen; r++)
                {
                    for (var c = fromCol; c < colLen; c++)
                    {
                        // A cell is copied unless its line is a formula line, which stays null in
                        // the tuple texts sent to the query.
                        var idx2 = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? c : r;
                        if (!formulae.Contains(idx2))
                        {
                            strippedValues[r, c] = tupArray[fromRow + r, fromCol + c];
                        }
                    }
                }

                tuples.Tuples = new StringVariableArray2D(strippedValues);
            }

            return formulae;
        }

        /// <summary>
        /// One R1C1 formula per line, read from the line's first data cell, is enough to refill the
        /// whole line because R1C1 keeps references relative. Lines on one axis are sorted by
        /// index. A column and a row line are ordered by their crossing cell: if it holds the
        /// column's formula the row goes first, otherwise the column does.
        /// </summary>
        private List<(TalmeVio.Data.ReportDefinition.Axes axis, int idx, string formula)> GetFormulaeToFill(List<int> colFormulae, List<int> rowFormulae)
        {
            var formulae = new List<(TalmeVio.Data.ReportDefinition.Axes axis, int idx, string formula)>();
            var origin = _freestyleRep.DataOrigin;
            foreach (var col in colFormulae)
            {
                formulae.Add((TalmeVio.Data.ReportDefinition.Axes.Columns, col, origin.Offset(col, Directions.Horizontal).FormulaR1C1));
            }
            foreach (var row in rowFormulae)
            {
                formulae.Add((TalmeVio.Data.ReportDefinition.Axes.Rows, row, origin.Offset(row, Directions.Vertical).FormulaR1C1));
            }

            // Order the formulae, so that a formula is applied before the formulae that depend on it.
            formulae.Sort((x, y) =>
            {
                if (x.axis == y.axis)
                {
                    return x.idx.CompareTo(y.idx);
                }
                else
                {
                    var firstFormula = x.axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? x : y; // Formula on columns
                    var secondFormula = x.axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? y : x; // Formula on rows
                    // The cell where the row line and the column line cross, offset from the
                    // report's data origin.
                    var secondFormulaSelf = origin.Offset(secondFormula.idx, firstFormula.idx).FormulaR1C1;
                    if (secondFormulaSelf == firstFormula.formula) // The intersecting cell holds the column formula, so apply the rows first
                    {
                        return x.axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? 1 : -1;
                    }
                    else // else apply the columns first
                    {
                        return x.axis == TalmeVio.Data.ReportDefinition.Axes.Rows ? 1 : -1;
                    }
                }
            });

            return formulae;
        }

        /// <summary>
        /// Each cell's own R1C1 formula is read along every formula line, across the full data
        /// area, so independent calculations can be written back cell by cell.
        /// </summary>
        private List<(TalmeVio.Data.ReportDefinition.Axes axis, int idx, string[] formula)> GetIndependentFormulaeToFill(List<int> colFormulae, List<int> rowFormulae)
        {
            var formulae = new List<(TalmeVio.Data.ReportDefinition.Axes axis, int idx, string[] formula)>();
            var origin = _freestyleRep.DataOrigin;
            foreach (var col in colFormulae)
            {
                var colLength = _freestyleRep.DataArea.RowCount;
                var colFormula = new string[colLength];

                var firstCell = origin.Offset(col, Directions.Horizontal);
                for (int i = 0; i < colLength; i++)
                {
                    colFormula[i] = firstCell.FormulaR1C1;
                    firstCell = firstCell.Offset(1, Directions.Vertical);
                }

                formulae.Add((TalmeVio.Data.ReportDefinition.Axes.Columns, col, colFormula));
            }
            foreach (var row in rowFormulae)
            {
                var rowLength = _freestyleRep.DataArea.ColumnCount;
                var rowFormula = new string[rowLength];
                var firstCell = origin.Offset(row, Directions.Vertical);
                for (int i = 0; i < rowLength; i++)
                {
                    rowFormula[i] = firstCell.FormulaR1C1;
                    firstCell = firstCell.Offset(1, Directions.Horizontal);
                }

                formulae.Add((TalmeVio.Data.ReportDefinition.Axes.Rows, row, rowFormula));
            }

            return formulae;
        }

        /// <summary>
        /// The whole data column or row at the index; for example with the origin at (4,9), 5 data
        /// rows and column index 2, it is column 6 from row 9 to row 13.
        /// </summary>
        private Range GetFormulaArea(TalmeVio.Data.ReportDefinition.Axes axis, int idx)
        {
            var sheet = _freestyleRep.DataArea.Worksheet;
            var startPos = _freestyleRep.DataOrigin.Location;
            var colCount = _freestyleRep.DataArea.ColumnCount;
            var rowCount = _freestyleRep.DataArea.RowCount;

            return axis == TalmeVio.Data.ReportDefinition.Axes.Columns
                ? sheet.Cells[startPos.Y, startPos.X + idx, startPos.Y + rowCount - 1, startPos.X + idx]
                : sheet.Cells[startPos.Y + idx, startPos.X, startPos.Y + idx, startPos.X + colCount - 1];
        }

        private void FillFormulae(List<(TalmeVio.Data.ReportDefinition.Axes axis, int idx, string formula)> reportFormulae)
        {
            // These formulae should be preordered as when put these back in, a change in one cell may change another cell's calc.
            if (reportFormulae.Count == 0) { return;  }


            foreach (var (axis, idx, formula) in reportFormulae)
            {
                // One R1C1 assignment fills the whole line, in the sorted order.
                GetFormulaArea(axis, idx).FormulaR1C1 = formula;
            }
        }

        private void FillIndependentFormulae(List<(TalmeVio.Data.ReportDefinition.Axes axis, int idx, string[] formula)> reportFormulae)
        {
            if (reportFormulae.Count == 0) { return; }

            foreach (var (axis, idx, formula) in reportFormulae)
            {
                var range = GetFormulaArea(axis, idx);
                for (var i = 0; i < formula.Length; i++)
                {
                    // Set the "inner" range's descriptor based on direction of walk over range
                    // Cols are member x data
                    // Rows are data x member. 
                    var cell = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? range[i, 0] : range[0, i];

                    // Set each cell from the array.
                    cell.FormulaR1C1 = formula[i];
                }
            }
        }

        /// <summary>
        /// Used on rectangle refreshes with WhenSelected blank handling. For each hierarchy line,
        /// if the rectangle's first tuple entry is blank, the nearest text cell before it on the
        /// sheet is used: to the left for columns, above for rows, not past the start of the full
        /// member area. Returns the changed texts, or false and null when nothing changed.
        /// </summary>
        private bool CheckRectSelections(TalmeVio.Data.ReportDefinition.Axes axis, string[,] memTexts, TalmeVio.Model.Range mems, TalmeVio.Model.Range allMems, out IVariable<string[,]> tuples)
        {
            var replaced = false;
            if (axis == TalmeVio.Data.ReportDefinition.Axes.Columns)
            {
                var hierIdx = memTexts.GetLowerBound(1);
                var memFrom = memTexts.GetLowerBound(0);
                var memLen = memTexts.GetUpperBound(0);

                var fromCol = allMems.Column;
                for (var memIdx = memFrom; memIdx <= memLen; memIdx++)
                {
                    if (memTexts[memIdx, hierIdx].IsNullOrEmpty())
                    {
                        // The sheet row of this hierarchy line in the column member area.
                        var topRow = mems.Row + memIdx - memFrom;
                        // Step back to find the closest non-blank header cell.
                        for (var colIdx = mems.Column - 1; colIdx >= fromCol; colIdx--)
                        {
                            var cell = _sheet.Cells[topRow, colIdx];
                            if (IsTextCell(cell, true))
                            {
                                memTexts[memIdx, hierIdx] = cell.Value?.ToString();
                                replaced = true;
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                var memIdx = memTexts.GetLowerBound(0);
                var hierFrom = memTexts.GetLowerBound(1);
                var hierLen = memTexts.GetUpperBound(1);

                var fromRow = allMems.Row;
                for (var hierIdx = hierFrom; hierIdx <= hierLen; hierIdx++)
                {
                    if (memTexts[memIdx, hierIdx].IsNullOrEmpty())
                    {
                        // The sheet column of this hierarchy line in the row member area.
                        var leftCol = mems.Column + hierIdx - hierFrom;
                        // Step back to find the closest non-blank header cell.
                        for (var rowIdx = mems.Row - 1; rowIdx >= fromRow; rowIdx--)
                        {
                            var cell = _sheet.Cells[rowIdx, leftCol];
                            if (IsTextCell(cell, true))
                            {
                                memTexts[memIdx, hierIdx] = cell.Value?.ToString();
                                replaced = true;
                                break;
                            }
                        }
                    }
                }
            }
            if (replaced)
            {
                tuples = new StringVariableArray2D(memTexts);
            }
            else
            {
                tuples = null;
            }
            return tuples is not null;
        }

        private Dictionary<string, string> GetHierarchyCaptions()
        {
            // Sorted by unique name so that when two hierarchies share a caption, the one first in
            // that order keeps it.
            var dimensions = _de.GetHierarchies(Connection).OrderBy(h => h["HIERARCHY_UNIQUE_NAME"]);

            // Keys are both unique names and captions, ignoring case, and both map to the unique
            // name.
            var hierNameIds = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var dim in dimensions)
            {
                var uniqueName = dim["HIERARCHY_UNIQUE_NAME"];
                var caption = dim["HIERARCHY_CAPTION"];
                hierNameIds.Add(uniqueName, uniqueName);
                if (!hierNameIds.ContainsKey(caption)) { hierNameIds.Add(caption, uniqueName); }
            }
            return hierNameIds;
        }

        /// <summary>
        /// Reads the header labels down the header column and takes each member from the same row
        /// of HeaderMembers. The three special labels set the connection and replacement overrides
        /// instead, and any other non-empty label becomes a filter header.
        /// </summary>
        private List<(string hier, TalmeVio.Model.Range rng)> EvaluateHeaders()
        {
            var headers = new List<(string hier, TalmeVio.Model.Range rng)>();
            if (_freestyleRep.HeaderHierarchies != null)
            {
                var vals = _freestyleRep.HeaderHierarchies.ValueArray;
                var lftDim = vals.GetLowerBound(0);
                var topDim = vals.GetUpperBound(0);
                var fxdInx = vals.GetLowerBound(1);

                for (var dim = lftDim; dim <= topDim; dim++)
                {
                    var hier = vals[dim, fxdInx] as string;
                    var rng = _freestyleRep.HeaderMembers[dim - lftDim, 0];
                    if (string.Equals(hier, ConnectionOverrideHeaderName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // A connection id that does not convert or is not found is logged, and
                            // no override is set.
                            var connId = Convert.ToInt32(rng.Value);
                            _connOverride = _book.Connections[connId];
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, $"Could not get connection id {rng.Value}");
                        }
                    }
                    else if (string.Equals(hier, NullReplacementOverrideHeaderName, StringComparison.OrdinalIgnoreCase))
                    {
                        _nullReplaceOveride = rng.Value;
                    }
                    else if (string.Equals(hier, InvalidMemberReplacementOverrideHeaderName, StringComparison.OrdinalIgnoreCase))
                    {
                        _invalidMemReplaceOveride = rng.Value;
                    }
                    else if (!string.IsNullOrEmpty(hier)) { headers.Add((hier, rng)); }
                }
            }
            return headers;
        }

        /// <summary>
        /// Finds the areas around the cell and evaluates the headers so the connection override
        /// applies, then picks the hierarchy label for whichever area holds the cell, row members
        /// winning over column members and those over headers. It returns the connection and
        /// hierarchy unique name, or nulls when the label is not a known hierarchy.
        /// </summary>
        public (TalmeVio.Data.Connection conn, string hierUn) GetMemberPickerInfo(TalmeVio.Model.Range cell)
        {
            var rep = FindAreas(cell);
            var headers = EvaluateHeaders();
            Range memRng = null;
            if (rep.HeaderMembers?.Intersect(cell) != null) { memRng = rep.HeaderHierarchies[cell.Row - rep.HeaderMembers.Row, 0]; }
            if (rep.ColumnMembers?.Intersect(cell) != null) { memRng = rep.ColumnHierarchies[0, cell.Row - rep.ColumnMembers.Row]; }
            if (rep.RowMembers?.Intersect(cell) != null) { memRng = rep.RowHierarchies[0, cell.Column - rep.RowMembers.Column]; }

            if (memRng != null && memRng.ValueType == CellValueTypes.Text && GetHierarchyCaptions().TryGetValue(memRng.Value as string, out var hierUn))
            {
                return (Connection, hierUn);
            }
            return (null, null);
        }

        /// <summary>
        /// Runs the area search into a fresh report that carries only the found report's settings
        /// and connection, so the stored report's ranges are not changed; the copy becomes the
        /// current report and is returned.
        /// </summary>
        public FreestyleReport FindAreas(TalmeVio.Model.Range cell)
        {
            _sheet = cell.Worksheet;
            _book = _sheet.Workbook;
            _freestyleRep = FindExistingReport(cell);

            var dataOrigin = _freestyleRep?.DataOrigin ?? cell;

            if (_freestyleRep is null)
            {
                _hasLastSerialiseInfo = false;
            }
            else
            {
                _hasLastSerialiseInfo = true;
                this.PopulateLastUsedStrings();
            }

            var tempRep = new FreestyleReport { Connection = _freestyleRep?.Connection };
            tempRep.CopySettings(_freestyleRep);
            _freestyleRep = tempRep;

            if (!TryFindAreas(dataOrigin, out var msg)) { throw new FreestyleAreaException(msg); }

            return _freestyleRep;
        }

        private string GetMessage(string msg)
        {
            return TalmeVio.Resources.TextResources.GetString(msg, _book.LangID);
        }

        private string GetMessage(string msg, TalmeVio.Data.ReportDefinition.Axes axis)
        {
            // The localised axis name is put into the message's placeholder.
            var axString = TalmeVio.Resources.TextResources.GetString(axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? "repColumns" : "repRows");
            return string.Format(TalmeVio.Resources.TextResources.GetString(msg, _book.LangID), axString);
        }

        /// <summary>
        /// Finds the report's areas from its data origin, which must not be text. It walks up and
        /// left to the nearest member cells, extends over connected labels to the hierarchy label
        /// blocks, then measures the member runs, allowing each axis's configured blanks and any
        /// trailing property label lines. After that it looks above for header filters and sets the
        /// data area where the member areas cross. Each failure returns a localised message.
        /// </summary>
        private bool TryFindAreas(TalmeVio.Model.Range cell, out string message)
        {
            if (IsTextCell(cell))
            {
                message = GetMessage("Freeform_FindAreas_InvalidStartCell");
                return false;
            }

            TraceMode = TraceModes.FindAxes;
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Filters;

            // Find the closest cells and get the area.
            var firstRowCell = this.FirstTextCell(cell, Directions.Vertical, -1);
            var firstColCell = this.FirstTextCell(cell, Directions.Horizontal, -1);

            if (firstRowCell is null) { message = GetMessage("Freeform_FindAreas_CouldNotFindMembers", TalmeVio.Data.ReportDefinition.Axes.Columns); return false; }
            if (firstColCell is null) { message = GetMessage("Freeform_FindAreas_CouldNotFindMembers", TalmeVio.Data.ReportDefinition.Axes.Rows); return false; }

            TraceMode = TraceModes.FindFirstHierarchy;
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Columns;
            // Caps the leftward walk at the number of columns between the two nearest text cells;
            // for example columns 6 and 2 give at most 3 steps.
            var blankAllowed = firstRowCell.Column - firstColCell.Column - 1;

            var lastColHier = LastTextCell(firstRowCell, Directions.Horizontal, -1, blankAllowed);
            lastColHier = LastTextCell(lastColHier, Directions.Vertical, -1);

            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Rows;
            var lastRowHier = LastTextCell(firstColCell, Directions.Vertical, -1);
            lastRowHier = LastTextCell(lastRowHier, Directions.Horizontal, -1);

            if (lastColHier is null) { message = GetMessage("Freeform_FindAreas_CouldNotFindHierarchies", TalmeVio.Data.ReportDefinition.Axes.Columns); return false; }
            if (lastRowHier is null) { message = GetMessage("Freeform_FindAreas_CouldNotFindHierarchies", TalmeVio.Data.ReportDefinition.Axes.Rows); return false; }

            TraceMode = TraceModes.FindLastHierarchy;
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Columns;
            var lastColDim = LastTextCell(lastColHier, Directions.Horizontal, 1);
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Rows;
            // Caps the rightward walk along the row hierarchy labels at the columns before the
            // column hierarchy labels start.
            var allowedBlanks = lastColHier.Column - lastRowHier.Column - 1;
            var lastRowDim = LastTextCell(lastRowHier, Directions.Horizontal, 1, allowedBlanks);

            TraceMode = TraceModes.HierarchyAreas;
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Columns;
            _freestyleRep.ColumnHierarchies = _sheet.Cells[lastColHier.Row, lastColHier.Column, lastColDim.Row, lastColDim.Column];
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Rows;
            _freestyleRep.RowHierarchies = _sheet.Cells[lastRowHier.Row, lastRowHier.Column, lastRowDim.Row, lastRowDim.Column];

            if (TraceLayout)
            {
                TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Columns;
                _freestyleRep.ColumnHierarchies.BackColor = TraceColour;
                TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Rows;
                _freestyleRep.RowHierarchies.BackColor = TraceColour;
            }

            var colHierDims = _freestyleRep.ColumnHierarchies.ColumnCount;
            var rowHierDims = _freestyleRep.RowHierarchies.ColumnCount;

            TraceMode = TraceModes.FirstMemInLastDim;
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Columns;
            var firstColMem = lastColHier.Offset(colHierDims, Directions.Vertical);
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Rows;
            var firstRowMem = lastRowDim.Offset(1, Directions.Vertical);
            if (TraceLayout)
            {
                TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Columns;
                firstColMem.BackColor = TraceColour;
                TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Rows;
                firstRowMem.BackColor = TraceColour;
            }

            var hierCaptions = GetHierarchyCaptions();
            // Trailing "hierarchy:property" labels are counted so that the member scan starts from
            // the last real hierarchy line and the property lines are added back to the area
            // afterwards.
            var colMemPropLabels = EndMemPropLabelCount(_freestyleRep.ColumnHierarchies.LastCell, hierCaptions);
            var lastColHierStartCell = firstColMem.Offset(-colMemPropLabels, Directions.Vertical);
            var rowMemPropLabels = EndMemPropLabelCount(_freestyleRep.RowHierarchies.LastCell, hierCaptions);
            var lastRowHierStartCell = firstRowMem.Offset(-rowMemPropLabels, Directions.Horizontal);

            TraceMode = TraceModes.LastMemInLastDim;
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Columns;
            // Member runs allow the axis's configured blanks before they end, and text measure
            // values from the last refresh still count as member text here.
            var lastColMem = LastTextCell(lastColHierStartCell, Directions.Horizontal, 1, int.MaxValue, _freestyleRep.Columns.MaxBlanksAllowedBeforeBreak, false);
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Rows;
            var lastRowMem = LastTextCell(lastRowHierStartCell, Directions.Vertical, 1, int.MaxValue, _freestyleRep.Rows.MaxBlanksAllowedBeforeBreak, false);

            if (lastColMem is null) { message = GetMessage("Freeform_FindAreas_CouldNotFindLastMember", TalmeVio.Data.ReportDefinition.Axes.Columns); return false; }
            if (lastRowMem is null) { message = GetMessage("Freeform_FindAreas_CouldNotFindLastMember", TalmeVio.Data.ReportDefinition.Axes.Rows); return false; }

            var lastColMemWithProps = lastColMem.Offset(colMemPropLabels, Directions.Vertical);
            var lastRowMemWithProps = lastRowMem.Offset(rowMemPropLabels, Directions.Horizontal);

            if (TraceLayout)
            {
                TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Columns;
                firstColMem.BackColor = TraceColour;
                TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Rows;
                firstRowMem.BackColor = TraceColour;
            }

            TraceMode = TraceModes.MemberAreas;
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Columns;
            _freestyleRep.ColumnMembers = _sheet.Cells[firstColMem.Row - colHierDims + 1, firstColMem.Column, lastColMemWithProps.Row, lastColMemWithProps.Column];
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Rows;
            _freestyleRep.RowMembers = _sheet.Cells[firstRowMem.Row, firstRowMem.Column - rowHierDims + 1, lastRowMemWithProps.Row, lastRowMemWithProps.Column];

            if (TraceLayout)
            {
                TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Columns;
                _freestyleRep.ColumnMembers.BackColor = TraceColour;
                TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Rows;
                _freestyleRep.RowMembers.BackColor = TraceColour;
            }

            // Find the filters
            TraceMode = TraceModes.FindFilters;
            TraceAxis = TalmeVio.Data.ReportDefinition.Axes.Filters;
            // Header labels are searched for above the row hierarchy labels, up to the column
            // label depth plus 3 cells, then above the column hierarchy labels, up to 3; finding
            // none means the report has no header filters.
            var maxLookBack = colHierDims + 3;
            var rowLabel = FirstTextCell(_freestyleRep.RowHierarchies[0, 0], Directions.Vertical, -1, maxLookBack);
            if (rowLabel == null)
            {
                maxLookBack = 3;
                rowLabel = FirstTextCell(_freestyleRep.ColumnHierarchies[0, 0], Directions.Vertical, -1, maxLookBack);
            }
            if (rowLabel == null)
            {
                _freestyleRep.HeaderMembers = _freestyleRep.HeaderHierarchies = null;
            }
            else
            {
                // The header labels run from the topmost connected text cell down to the found
                // one, and their members sit one column to the right.
                var filterStart = LastTextCell(rowLabel, Directions.Vertical, -1);
                var filterEnd = rowLabel;

                // Get Hierarchies only - could be there could be multiple hierarchies as well, having headers on multiple rows.
                TraceMode = TraceModes.FilterHierarchies;
                _freestyleRep.HeaderHierarchies = _sheet.Cells[filterStart.Row, filterStart.Column, filterEnd.Row, filterEnd.Column];

                // Get Members only
                TraceMode = TraceModes.FilterMembers;
                _freestyleRep.HeaderMembers = _freestyleRep.HeaderHierarchies.Offset(1, Directions.Horizontal);
                if (TraceLayout)
                {
                    TraceMode = TraceModes.FilterHierarchies;
                    _freestyleRep.HeaderHierarchies.BackColor = TraceColour;
                    TraceMode = TraceModes.FilterMembers;
                    _freestyleRep.HeaderMembers.BackColor = TraceColour;
                }
            }

            // The data area starts at the first column member column and the first row member row,
            // and takes its size from their counts.
            var dataHackTopLeft = new Point(_freestyleRep.ColumnMembers.Column, _freestyleRep.RowMembers.Row);
            _freestyleRep.DataArea = _sheet.Cells[dataHackTopLeft, new Size(_freestyleRep.ColumnMembers.ColumnCount, _freestyleRep.RowMembers.RowCount)];

            message = null;
            return true;
        }

        /// <summary>
        /// Counts cells upward whose text has a colon and whose part before the first colon is a
        /// known hierarchy caption or unique name; for example "Product:Colour", then
        /// "Product:Size", then "Date" counts 2.
        /// </summary>
        private int EndMemPropLabelCount(TalmeVio.Model.Range startCell, Dictionary<string, string> hierCaps)
        {
            var count = 0;
            while (startCell.Value is string str && str != null && str.IndexOf(':') > -1 && hierCaps.ContainsKey(str.Split(':')[0]))
            {
                startCell = startCell.Offset(-1, Directions.Vertical);
                count++;
            }

            return count;
        }

        /// <summary>
        /// Returns null at the sheet's edges, with rows and columns counted from 0, so every walk
        /// stops there; the edge test only covers steps of 1 and -1. Visited cells are coloured
        /// when tracing.
        /// </summary>
        private Range GetNextCell(Range cell, Directions dir, int offset)
        {
            if (cell == null) { return null; }
            // Don't look beyond the range of the spreadsheet
            if (dir == Directions.Horizontal)
            {
                if ((offset == -1 && cell.Column == 0) || (offset == 1 && cell.Column == _sheet.MaxColumns - 1)) { return null; }
            }
            if (dir == Directions.Vertical)
            {
                if ((offset == -1 && cell.Row == 0) || (offset == 1 && cell.Row == _sheet.MaxRows - 1))
                {
                    return null;
                }
            }

            var newCell = cell.Offset(offset, dir);
            if (TraceLayout) { newCell.BackColor = TraceColour; }
            return newCell;
        }

        /// <summary>
        /// Steps at least once and returns the first text cell, or null at an edge or once maxCount
        /// cells have been checked without text; for example maxCount 3 checks 3 cells.
        /// </summary>
        private Range FirstTextCell(Range cell, Directions dir, int offset, int maxCount = int.MaxValue)
        {
            if (cell is null) { return null; }

            var count = 0;
            do
            {
                if (count == maxCount)
                {
                    cell = null;
                    break;
                }
                cell = GetNextCell(cell, dir, offset);
                count++;
            }
            while (cell != null && !IsTextCell(cell)); // Returns the first text cell found
            return cell;
        }

        /// <summary>
        /// Walks from the cell and remembers the last text cell. Blanks are allowed up to maxBlanks
        /// in a row, with each text cell resetting the count, and the walk stops at any other cell,
        /// at an edge or after maxCount steps. Returns the start cell if nothing further qualifies.
        /// For example, with maxBlanks 1, the run text, blank, text, blank, blank returns the third
        /// cell.
        /// </summary>
        private Range LastTextCell(Range cell, Directions dir, int offset, int maxCount = int.MaxValue, int maxBlanks = 0, bool treatTextMeasuresAsValues = true)
        {
            if (cell is null) { return null; }

            var count = 0;
            Range last = cell;
            int blankCount = 0;

            bool isAllowableCell(Range cellToCheck)
            {
                if (isAllowableTextCell(cellToCheck))
                {
                    last = cellToCheck;
                    return true;
                }
                else if (isAllowableBlankCell(cellToCheck))
                {
                    return true;
                }

                return false;
            }

            bool isAllowableTextCell(Range cellToCheck)
            {
                var isTextCell = IsTextCell(cellToCheck, treatTextMeasuresAsValues);
                if (isTextCell)
                {
                    blankCount = 0;
                }
                return isTextCell;
            }

            bool isAllowableBlankCell(Range cellToCheck)
            {
                if (maxBlanks == 0)
                {
                    return false;
                }

                var cellValueType = cellToCheck.ValueType;
                if (cellValueType == CellValueTypes.Empty || (cellValueType == CellValueTypes.Text && (cellToCheck.Value as string) == ""))
                {
                    blankCount++;
                    return blankCount <= maxBlanks;
                }
                else
                {
                    return false;
                }
            }

            do
            {
                if (count == maxCount)
                {
                    break;
                }
                cell = GetNextCell(cell, dir, offset);
                count++;
            }
            while (cell != null && isAllowableCell(cell)); // Returns the last cell with text
            return last;
        }

        private bool IsTextCell(Range cell, bool treatTextMeasuresAsValues = true)
        {
            // Only check text cells, as they'll normally be freestyle headings.
            if (cell.ValueType == CellValueTypes.Text)
            {
                var txt = (string)cell.Value;

                // Cells that hold the last refresh's null or invalid replacement, or a text
                // measure value when asked, are data rather than labels.
                if (_hasLastSerialiseInfo)
                {
                    // If this is a cell that is just a freestyle special value
                    if (txt == _lastNullReplacement || txt == _lastInvalidMemberReplacement || (treatTextMeasuresAsValues && _lastTextMeasureValues.Contains(txt)))
                    {
                        return false;
                    }
                }

                // If this is a blank formula, return false as it's common to use formulae to place blanks instead of "" text, particularly on independents.
                if (txt == "" && cell.HasFormula)
                {
                    return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Thrown by ValidateMembers with a message listing the unknown members, wrapping the
        /// query's exception.
        /// </summary>
        public class FreestyleMemberValidateException : Exception
        {
            public FreestyleMemberValidateException(string message) : base(message)
            {
            }

            public FreestyleMemberValidateException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Thrown when the area search cannot find the report's layout, with a localised message.
        /// </summary>
        public class FreestyleAreaException : Exception
        {
            public FreestyleAreaException(string message) : base(message)
            {
            }

            public FreestyleAreaException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Checks each header member and every tuple entry against the server to find the texts it
        /// does not know, recording hierarchy, cell and text. If any are found it throws a message
        /// grouped by hierarchy in the order found, wrapping the original exception; otherwise it
        /// returns and the caller rethrows the original.
        /// </summary>
        private void ValidateMembers(List<(string hier, Range rng)> headers, TalmeVio.Model.Range colMems, TalmeVio.Data.ReportDefinition.TupleArray colTuples, TalmeVio.Model.Range rowMems, TalmeVio.Data.ReportDefinition.TupleArray rowTuples, Exception originalEx)
        {
            var invalidMems = new List<(string hierUn, Point cell, string mem)>();

            void checkHeaderMems()
            {
                if (headers.Count == 0) { return; }
                var hierCaps = GetHierarchyCaptions();
                foreach (var header in headers)
                {
                    // Headers were already matched to hierarchies when the query was built, so the
                    // lookup finds the key.
                    var hierUn = hierCaps[header.hier];
                    var mem = header.rng.Value as string;
                    if (mem != null)
                    {
                        try
                        {
                            var memUn = _de.GetMemberUniqueNameFromCaptionOrKey(Connection, hierUn, mem);
                            // The caption lookup only confirms the member resolves; a
                            // MetadataException marks it invalid.
                            _de.GetMemberProp(Connection, memUn, "MEMBER_CAPTION");
                        }
                        catch (MetadataException)
                        {
                            invalidMems.Add((hierUn, header.rng.Location, mem));
                        }
                    }
                }
            }

            void checkTupleMems(TalmeVio.Model.Range memRng, TupleArray tuples, TalmeVio.Data.ReportDefinition.Axes axis)
            {
                var dims = _de.GetSetDimensionality(Connection, tuples);
                for (var i = 0; i < dims.Length; i++)
                {
                    checkHierMems(memRng, dims[i], tuples, axis, i);
                }
            }

            void checkHierMems(TalmeVio.Model.Range memRng, string hierUn, TupleArray tuples, TalmeVio.Data.ReportDefinition.Axes axis, int hierIdx)
            {
                var tempTupleArray = tuples.Tuples.Value;
                var startPos = memRng.Location;
                var tupHierDim = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? 0 : 1;
                var tupFrom = tempTupleArray.GetLowerBound(tupHierDim);
                var tupMemDim = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? 1 : 0;
                var tempTupleFrom = tempTupleArray.GetLowerBound(tupMemDim);
                var tempTupleTo = tempTupleArray.GetUpperBound(tupMemDim);
                for (var memIdx = tempTupleFrom; memIdx <= tempTupleTo; memIdx++)
                {
                    if (!tuples.InvalidTupleIndexes.Contains(memIdx))
                    {
                        var trueHierIdx = tupFrom + hierIdx;
                        var tempMem = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? tempTupleArray[trueHierIdx, memIdx] : tempTupleArray[memIdx, trueHierIdx];

                        // Non-blank entries are always checked; a blank entry is checked only when
                        // blank handling is not Preserve and, under WhenSelected, only at the
                        // first position.
                        if (!string.IsNullOrEmpty(tempMem) || _freestyleRep.BlankHandling != CustomSelectionItem.BlankHandling.Preserve && (_freestyleRep.BlankHandling != CustomSelectionItem.BlankHandling.WhenSelected || memIdx <= tempTupleFrom))
                        {
                            try
                            {
                                var uniqueName = _de.GetMemberUniqueNameFromCaptionOrKey(Connection, hierUn, tempMem);
                                if (uniqueName == null) { throw new MetadataException("Invalid member, could not find " + tempMem + " in " + hierUn + "."); }
                            }
                            catch (MetadataException)
                            {
                                // Column tuples run across by member and down by hierarchy line,
                                // row tuples the other way round.
                                var pt = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? new Point(startPos.X + memIdx, startPos.Y + hierIdx) : new Point(startPos.X + hierIdx, startPos.Y + memIdx);
                                invalidMems.Add((hierUn, pt, tempMem));
                            }
                        }
                    }
                }
            }

            checkHeaderMems();
            checkTupleMems(colMems, colTuples, TalmeVio.Data.ReportDefinition.Axes.Columns);
            checkTupleMems(rowMems, rowTuples, TalmeVio.Data.ReportDefinition.Axes.Rows);

            if (invalidMems.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine(TalmeVio.Resources.TextResources.GetString("FreeformInvalidMembersError"));

                var lastHier = default(string);

                foreach (var (hierUn, cell, invalidMem) in invalidMems)
                {
                    if (hierUn != lastHier)
                    {
                        sb.AppendLine();
                        sb.AppendLine(_de.GetHierProp(Connection, hierUn, "HIERARCHY_CAPTION"));
                        lastHier = hierUn;
                    }
                    sb.AppendLine(invalidMem + " in cell " + SpreadsheetCommon.CellAddress(cell));
                }

                throw new FreestyleMemberValidateException(sb.ToString(), originalEx);
            }
        }

        /// <summary>
        /// When the report applies formats and an area grew, formats of the last original column
        /// are copied right into the new columns and those of the last original row down into the
        /// new rows. For example, data that was 4 columns wide at X=5 and is now 6 copies column 8
        /// into columns 9 and 10; an empty original rectangle copies nothing.
        /// </summary>
        protected virtual void FillFormats(Rectangle originalColRect, Rectangle originalRowRect, Rectangle originalDataRect)
        {
            if (!_freestyleRep.ApplyFormats) { return; }

            var colRect = _freestyleRep.ColumnMembers.Area;
            var rowRect = _freestyleRep.RowMembers.Area;
            var dataRect = _freestyleRep.DataArea.Area;
            var sheet = _freestyleRep.DataArea.Worksheet;

            // Copy the formats of the last original column across the new columns.
            void CopyRight(Rectangle originalRect, Rectangle newRect)
            {
                if (originalRect != Rectangle.Empty && newRect.Right > originalRect.Right)
                {
                    var sourceRect = new Rectangle(new Point(originalRect.Right - 1, newRect.Y), new Size(1, newRect.Height));
                    var source = sheet.Cells[sourceRect];
                    var targetRect = new Rectangle(new Point(originalRect.Right, newRect.Y), new Size(newRect.Width - originalRect.Width, newRect.Height));
                    var target = sheet.Cells[targetRect];
                    source.Copy(target, PasteType.Formats, PasteOperation.None, false, false);
                }
            }

            // Copy the formats of the last original row down the new rows.
            void CopyDown(Rectangle originalRect, Rectangle newRect)
            {
                if (originalRect != Rectangle.Empty && newRect.Bottom > originalRect.Bottom)
                {
                    var sourceRect = new Rectangle(new Point(newRect.X, originalRect.Bottom - 1), new Size(newRect.Width, 1));
                    var source = sheet.Cells[sourceRect];
                    var targetRect = new Rectangle(new Point(newRect.X, originalRect.Bottom), new Size(newRect.Width, newRect.Height - originalRect.Height));
                    var target = sheet.Cells[targetRect];
                    source.Copy(target, PasteType.Formats, PasteOperation.None, false, false);
                }
            }

            CopyRight(originalColRect, colRect);
            CopyDown(originalRowRect, rowRect);
            CopyRight(originalDataRect, dataRect);
            CopyDown(originalDataRect, dataRect);
        }

        /// <summary>
        /// Recomputes indentation over the whole held axis: for each dimension it reads every cell
        /// of the member area, identifies its member through a separate controller and looks it up
        /// in the held list; cells that do not resolve are marked invalid and not indented.
        /// </summary>
        public void IndentMembers(TalmeVio.Data.ReportDefinition.Axes axis)
        {
            var axisMembers = _freestyleRep.MembersOnAxis(axis);
            var memRng = axis == TalmeVio.Data.ReportDefinition.Axes.Rows ? _freestyleRep.RowMembers : _freestyleRep.ColumnMembers;
            var memCount = axis == TalmeVio.Data.ReportDefinition.Axes.Rows ? memRng.RowCount : memRng.ColumnCount;
            var dimDir = axis == TalmeVio.Data.ReportDefinition.Axes.Rows ? Directions.Horizontal : Directions.Vertical;
            var memDir = axis == TalmeVio.Data.ReportDefinition.Axes.Rows ? Directions.Vertical : Directions.Horizontal;
            var ctrl = new FreestyleReportController(_de, _book, _freestyleRep);

            for (var dimIdx = 0; dimIdx < axisMembers.Count; dimIdx++)
            {
                CheckForCancellation();
                var dimMems = axisMembers[dimIdx];
                var firstMemCell = memRng[0, 0].Offset(dimIdx, dimDir);
                var invalidIndexes = new HashSet<int>();

                var members = Enumerable.Range(0, memCount).Select(memIdx =>
                {
                    var memCell = firstMemCell.Offset(memIdx, memDir);
                    var memAxis = default(TalmeVio.Data.ReportDefinition.Axes);
                    var index = default(int);
                    var hierUn = default(string);
                    var memUn = default(string);
                    var memInfo = ctrl.GetMemberInfo(memCell, out memAxis, out index, out hierUn, out memUn)
                        ? dimMems.FirstOrDefault(mi => mi.UniqueName == memUn)
                        : default(MemberInfo);
                    // An unresolved cell gives a default member with no unique name, which marks
                    // the position invalid.
                    if (memInfo.UniqueName == null) { invalidIndexes.Add(memIdx); }
                    return memInfo;
                }).Where(mi => mi.UniqueName != null).ToList();

                IndentMembers(TalmeVio.Data.ReportDefinition.Axes.Rows, firstMemCell.Location, members, invalidIndexes);
            }
        }

        /// <summary>
        /// Groups consecutive members on the same level and sets the indent once per group, clamped
        /// to 0 to 15; invalid positions break groups and are not indented. A reversed indent uses
        /// the deepest level minus the member's level. For example levels 0, 1, 1, 2 give indents
        /// 0, 1, 1, 2, or 2, 1, 1, 0 when reversed.
        /// </summary>
        private void IndentMembers(TalmeVio.Data.ReportDefinition.Axes axis, Point startPos, List<MemberInfo> members, HashSet<int> invalidIndexes)
        {
            using (var indentTimer = _logger.VerboseTimer("Serialising freeform report members indent"))
            {
                var levelRange = (min: 0, max: 0);
                if (_freestyleRep.IndentReversed)
                {
                    var minLevel = int.MaxValue;
                    var maxLevel = int.MinValue;
                    for (var memIdx = 0; memIdx < members.Count; memIdx++)
                    {
                        var level = members[memIdx].LevelNumber;
                        minLevel = Math.Min(minLevel, level);
                        maxLevel = Math.Max(maxLevel, level);
                    }
                    levelRange = (minLevel, maxLevel);
                }

                var sheet = _freestyleRep.DataArea.Worksheet;
                var currentLevel = members[0].LevelNumber;
                var runLength = 1;
                var nextMem = 1;
                var cellCount = members.Count + invalidIndexes.Count;

                // Group consecutive members on the same level, and indent each group in one go.
                for (var cellIdx = 1; cellIdx <= cellCount; cellIdx++)
                {
                    int level;
                    // The position past the end, and each invalid position, take level
                    // int.MinValue, which ends the current group; a group at that level is never
                    // indented, so runs of invalid cells are skipped.
                    if (cellIdx == cellCount || invalidIndexes.Contains(cellIdx))
                    {
                        level = int.MinValue;
                    }
                    else
                    {
                        level = members[nextMem].LevelNumber;
                        nextMem++;
                    }

                    if (level == currentLevel)
                    {
                        runLength++;
                    }
                    else
                    {
                        if (currentLevel != int.MinValue)
                        {
                            CheckForCancellation();
                            // The group ends just before cellIdx, so it starts runLength cells
                            // earlier; for example levels 0, 1, 1, 2 end the level-1 group at cell
                            // 3, starting at cell 1.
                            var groupStart = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? new Point(startPos.X + cellIdx - runLength, startPos.Y) : new Point(startPos.X, startPos.Y + cellIdx - runLength);
                            var groupSize = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? new Size(runLength, 1) : new Size(1, runLength);
                            var groupRng = sheet.Cells[groupStart, groupSize];
                            var indent = _freestyleRep.IndentReversed ? levelRange.max - currentLevel : currentLevel;
                            groupRng.IndentLevel = indent.Clamp(0, 15);
                        }
                        currentLevel = level;
                        runLength = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Clears values in the data area but keeps its formulae; an area with no formulae is
        /// cleared in one call, others cell by cell. Nothing happens if the data area is missing or
        /// not valid.
        /// </summary>
        public void ClearValues(FreestyleReport report)
        {
            if (report.DataArea == null || !report.DataArea.IsValid) { return; }

            var sheet = report.DataArea.Worksheet;
            foreach (var areaRect in report.DataArea.GetAreas())
            {
                var areaRange = sheet.Cells[areaRect];
                if (!areaRange.HasFormulaInAnyCell)
                {
                    areaRange.ClearContents();
                }
                else
                {
                    // Keep any formulae in the data area.
                    foreach (Range cell in areaRange)
                    {
                        if (!cell.HasFormula)
                        {
                            cell.Value = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Receives query callbacks in order: axis information, axis members, then cells. It builds
        /// one member list per hierarchy on each axis and writes each cell into Data at a position
        /// that skips invalid tuples. Gaps get the null replacement and invalid lines the invalid
        /// replacement, and it records which columns and rows hold an unsuppressed value.
        /// </summary>
        private class FreestyleQueryReaderHandler : QueryReaderHandler
        {
            /// <summary>
            /// _axisSizes counts tuples per axis, counting only on the first dimension;
            /// _axisTotalSizes, from the base class, converts a linear cell index into coordinates.
            /// </summary>
            private int[] _axisSizes;
            private int[] _axisTotalSizes;
            private readonly object _nullReplacement;
            private readonly object _invalidReplace;
            private readonly FreestyleReportSerialiser _serialiser;

            private readonly TupleArray _colTuples;
            private readonly TupleArray _rowTuples;
            private readonly List<int> _colFormulae;
            private readonly List<int> _rowFormulae;
            private bool SuppressNullsOnColumns;
            private bool SuppressZerosOnColumns;
            private bool SuppressNullsOnRows;
            private bool SuppressZerosOnRows;
            private int[] _colIndexMap;
            private int[] _rowIndexMap;

            /// <summary>
            /// Index of the last cell written, starting at -1 so a gap from the first cell is
            /// filled too.
            /// </summary>
            private int _lastCell;

            internal object[,] Data { get; private set; }

            private FreestyleReport Report { get { return _serialiser.Report; } }

            internal List<MemberInfoList> ColumnMembers { get; private set; }
            internal List<MemberInfoList> RowMembers { get; private set; }
            internal HashSet<int> VisibleColumns { get; private set; }
            internal HashSet<int> VisibleRows { get; private set; }

            /// <summary>
            /// Maps a query column to a data column; without invalid tuples they are the same.
            /// </summary>
            internal int GetOutputColumn(int col)
            {
                return _colIndexMap == null ? col : _colIndexMap[col];
            }
            internal int GetOutputRow(int row)
            {
                return _rowIndexMap == null ? row : _rowIndexMap[row];
            }

            internal IEnumerable<int> InvalidColumnIndexes { get { return _colTuples.InvalidTupleIndexes; } }
            internal IEnumerable<int> InvalidRowIndexes { get { return _rowTuples.InvalidTupleIndexes; } }

            internal FreestyleQueryReaderHandler(FreestyleReportSerialiser serialiser, Size sz, object nullReplacement, object invalidReplace, TupleArray colTuples, TupleArray rowTuples, List<int> colFormulae, List<int> rowFormulae)
            {
                _serialiser = serialiser;
                Data = new object[sz.Height, sz.Width];
                _nullReplacement = nullReplacement;
                _invalidReplace = invalidReplace;

                _colTuples = colTuples;
                _rowTuples = rowTuples;
                _colFormulae = colFormulae;
                _rowFormulae = rowFormulae;

                ColumnMembers = new List<MemberInfoList>();
                RowMembers = new List<MemberInfoList>();

                _lastCell = -1;
            }

            public override bool ReadAxesInfo { get { return true; } }
            public override bool ReadAxes { get { return true; } }
            public override bool ReadCellData { get { return true; } }

            public override void OnBeforeAxesInfo()
            {
                // Builds the map from query positions to data positions that skips invalid
                // indexes; for example a data width of 5 with invalid {1, 3} gives [0, 2, 4], so
                // query column 1 lands in data column 2.
                int[] GetOutputMap(TupleArray tuples, int axis)
                {
                    // No map is needed if there are no invalid tuples
                    if (!tuples.InvalidTupleIndexes.Any()) { return null; }

                    var invalidIndexes = new HashSet<int>(tuples.InvalidTupleIndexes);

                    // Axis 0 is columns, the data's second dimension; rows are its first.
                    var dataSize = Data.GetLength(axis == 0 ? 1 : 0);
                    var dataMap = new int[dataSize - tuples.InvalidTupleIndexes.Count];

                    var i = 0;
                    var j = 0;

                    while (j < dataMap.Length)
                    {
                        while (invalidIndexes.Contains(i)) { i++; }
                        dataMap[j] = i;
                        i++;
                        j++;
                    }

                    return dataMap;
                }

                _colIndexMap = GetOutputMap(_colTuples, 0);
                _rowIndexMap = GetOutputMap(_rowTuples, 1);
            }

            public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
            {
                // One list per hierarchy on each axis, in arrival order; a repeated unique name
                // reuses its list.
                var axisList = Axis == 0 ? ColumnMembers : RowMembers;
                var memberInfoList = axisList.FirstOrDefault(list => list.UniqueName == UniqueName);
                if (memberInfoList == null)
                {
                    memberInfoList = new MemberInfoList(UniqueName, Properties);
                    axisList.Add(memberInfoList);
                }
            }

            public override void OnBeforeAxes()
            {
                _axisSizes = new int[2];
            }

            /// <summary>
            /// Appends the member to its dimension's list by index, which relies on OnAxesInfo
            /// having registered that dimension.
            /// </summary>
            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                if (DimensionIndex == 0)
                {
                    _axisSizes[Axis]++;
                }

                var axisList = Axis == 0 ? ColumnMembers : RowMembers;
                var dimensionInfo = axisList[DimensionIndex];

                var memberInfo = new MemberInfo(UniqueName, Caption, LevelNumber, DisplayInfo, Properties);
                dimensionInfo.Add(memberInfo);
            }

            public override void OnAfterAxes()
            {
                _axisTotalSizes = GetTotalSizes(_axisSizes);
            }

            /// <summary>
            /// Invalid positions start out visible so suppression never deletes them; other lines
            /// become visible when a cell on them is not suppressed.
            /// </summary>
            public override void OnBeforeCells()
            {
                if (_serialiser.CheckForSuppression)
                {
                    (SuppressNullsOnColumns, SuppressZerosOnColumns) = GetSuppression(TalmeVio.Data.ReportDefinition.Axes.Columns, _serialiser.CheckForSuppressedColumns);
                    (SuppressNullsOnRows, SuppressZerosOnRows) = GetSuppression(TalmeVio.Data.ReportDefinition.Axes.Rows, _serialiser.CheckForSuppressedRows);

                    VisibleColumns = new HashSet<int>(_colTuples.InvalidTupleIndexes);
                    VisibleRows = new HashSet<int>(_rowTuples.InvalidTupleIndexes);
                }
            }

            public override void OnCell(int CellIndex, bool? Value, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
            {
                OnCell(CellIndex, Value);
            }

            public override void OnCell(int CellIndex, double? Value, string FormatString, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
            {
                OnCell(CellIndex, Value);
            }

            public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
            {
                // An error cell is written as its number followed by its description.
                OnCell(CellIndex, ErrorNumber.ToString() + ErrorDescription);
            }

            public override void OnCell(int CellIndex, string Text, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
            {
                // Text values are recorded so the next area search can tell them apart from member
                // labels.
                if (Text != null) { Report.SerialisedTextMeasureValues.Add(Text); }
                OnCell(CellIndex, Text);
            }

            /// <summary>
            /// Cells can arrive sparse; skipped indexes get the null replacement, so for example
            /// after cell 4, cell 7 first fills 5 and 6. A null value also becomes the null
            /// replacement.
            /// </summary>
            private void OnCell(int CellIndex, object value)
            {
                if (CellIndex > (_lastCell + 1))
                {
                    ReplaceNulls(CellIndex);
                }

                var (col, row) = GetCoords(CellIndex);

                CheckCellForSuppression(col, row, value);
                Data[row, col] = value ?? _nullReplacement;

                _lastCell = CellIndex;
            }

            private void CheckCellForSuppression(int col, int row, object value)
            {
                if (_serialiser.CheckForSuppression)
                {
                    if (!IsSuppressed(value, SuppressNullsOnColumns, SuppressZerosOnColumns)) { VisibleColumns.Add(col); }
                    if (!IsSuppressed(value, SuppressNullsOnRows, SuppressZerosOnRows)) { VisibleRows.Add(row); }
                }
            }

            /// <summary>
            /// Only a null counts as a null, and only a double equal to 0 counts as a zero.
            /// </summary>
            private bool IsSuppressed(object value, bool suppressNulls, bool suppressZeros)
            {
                if (suppressNulls && value is null) { return true; }
                if (suppressZeros && value is double dblVal && dblVal == 0) { return true; }
                return false;
            }

            /// <summary>
            /// Fills any trailing gap up to the total cell count, then the invalid lines.
            /// </summary>
            public override void OnAfterCells()
            {
                var cellCount = GetCellCountFromAxisSizes(_axisSizes);
                ReplaceNulls(cellCount);
                ReplaceInvalid();
            }

            /// <summary>
            /// The base class gives [column, row], and both are mapped to data positions.
            /// </summary>
            private (int colOutput, int rowOutput) GetCoords(int CellIndex)
            {
                var coords = GetCoordinatesFromTotalSizes(_axisTotalSizes, CellIndex);
                var col = coords[0];
                var row = coords[1];
                col = GetOutputColumn(col);
                row = GetOutputRow(row);
                return (col, row);
            }

            private void ReplaceNulls(int CellIndex)
            {
                for (var i = _lastCell + 1; i < CellIndex; i++)
                {
                    var (col, row) = GetCoords(i);
                    CheckCellForSuppression(col, row, null);
                    Data[row, col] = _nullReplacement;
                }
            }

            /// <summary>
            /// Fills each invalid column or row of Data with the invalid replacement. Formula lines
            /// are skipped, and so are fully blank tuples when the axis allows blanks before a
            /// break. With no replacement set, these positions are left null because the query
            /// never writes them.
            /// </summary>
            private void ReplaceInvalid()
            {
                if (_invalidReplace is null) { return; }

                if (_colTuples.InvalidTupleIndexes.Any())
                {
                    var tuples = _colTuples.Tuples.Value;
                    var tupFrom = tuples.GetLowerBound(1);
                    var dimFrom = tuples.GetLowerBound(0);
                    var dimCount = tuples.GetLength(0);
                    var dataRows = Data.GetLength(0);
                    foreach (var colIdx in _colTuples.InvalidTupleIndexes)
                    {
                        // Don't put in the formulae in
                        if (_colFormulae.Contains(colIdx)) { continue; }
                        // Don't put in invalid members when there are blanks allowed before break and the tuple is blank
                        if (Report.Columns.MaxBlanksAllowedBeforeBreak > 0 && Enumerable.Range(0, dimCount).All(r => tuples[dimFrom + r, tupFrom + colIdx].IsNullOrEmpty())) { continue; }

                        for (var row = 0; row < dataRows; row++)
                        {
                            Data[row, colIdx] = _invalidReplace;
                        }
                    }
                }

                if (_rowTuples.InvalidTupleIndexes.Any())
                {
                    var tuples = _rowTuples.Tuples.Value;
                    var tupFrom = tuples.GetLowerBound(0);
                    var dimFrom = tuples.GetLowerBound(1);
                    var dimCount = tuples.GetLength(1);
                    var dataCols = Data.GetLength(1);
                    foreach (var rowIdx in _rowTuples.InvalidTupleIndexes)
                    {
                        // Don't put in the formulae in
                        if (_rowFormulae.Contains(rowIdx)) { continue; }
                        // Don't put in invalid members when there are blanks allowed before break and the tuple is blank
                        if (Report.Rows.MaxBlanksAllowedBeforeBreak > 0 && Enumerable.Range(0, dimCount).All(c => tuples[tupFrom + rowIdx, dimFrom + c].IsNullOrEmpty())) { continue; }

                        for (var col = 0; col < dataCols; col++)
                        {
                            Data[rowIdx, col] = _invalidReplace;
                        }
                    }
                }
            }

            /// <summary>
            /// An axis that is not being checked suppresses nothing; otherwise it takes the axis's
            /// refresh settings.
            /// </summary>
            private (bool nulls, bool zeros) GetSuppression(TalmeVio.Data.ReportDefinition.Axes axis, bool suppressThisAxis)
            {
                if (!suppressThisAxis) { return (false, false); }

                var repAx = Report.GetAxis(axis);
                var nulls = repAx.SuppressNullsOnRefresh;
                var zeros = repAx.SuppressZerosOnRefresh;
                return (nulls, zeros);
            }
        }
    

        /// <summary>Walks the cells of a row or column of the report's axis.</summary>
        private static class AxisCells
        {
            /// <summary>The <paramref name="count"/> cells from <paramref name="start"/> on in the direction given.</summary>
            internal static IEnumerable<Range> Walk(Range start, Directions direction, int count)
            {
                // Lazy: each cell is produced as the caller enumerates, and each call starts again
                // from start.
                for (int i = 0; i < count; i++)
                    yield return start.Offset(i, direction);
            }
        }
    }
}
