/*
 * Executes spreadsheet link cells and keeps Excel hyperlinks on those cells in step with the links
 * registered in each workbook's query engine. Initialise creates the single instance, which is
 * then reached through Instance. Callers queue hyperlink work with the Register methods.
 * FormatNewHyperlinks and RefreshHyperlinks later apply that queue through EditSingleHyperlink and
 * empty it, while RemoveNewHyperlinks drops queued entries for a given workbook or for invalid
 * ranges. ExecuteLink checks that a cell holds a link formula, finds or forces registration of its
 * Link, resolves its target and performs the action for its link type, returning the slicers,
 * grids, freestyle reports and old values it touched through out parameters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.Controller;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using System.Windows.Forms;
using TalmeVio.Resources;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using Range = TalmeVio.Excel.Model.Range;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.Controller
{
    /// <summary>
    /// Adds the Excel-specific work to the base link controller; the constructor is private, so the
    /// only instance comes from Initialise.
    /// </summary>
    public class LinkController : TalmeVio.Controller.LinkController
    {
        #region Fields

        /// <summary>
        /// The workbook set given to Initialise; it supplies the Excel application, the user
        /// settings, the active sheet and the workbook used to resolve sheet names, addresses and
        /// names.
        /// </summary>
        private WorkbookSet _workbookSet;
        /// <summary>
        /// Cells queued by RegisterNewHyperlink, created on first use; FormatNewHyperlinks applies
        /// those hit by a change and then empties the list.
        /// </summary>
        private List<Tuple<Range, Link>> _newHyperlinks;
        /// <summary>
        /// Pending add or remove actions in registration order, created on first use and emptied by
        /// RefreshHyperlinks, so an Add followed by a Remove for the same cell is replayed in that
        /// order.
        /// </summary>
        private List<Tuple<Range, Link, HyperlinkChangeType>> _changedHyperlinks;
        /// <summary>
        /// Upper bound on the generated screen tip, enforced in EditSingleHyperlink by trimming the
        /// link target.
        /// </summary>
        private const int HYPERLINK_TOOLTIP_MAX_LENGTH = 254;

        /// <summary>
        /// Tells RefreshHyperlinks whether to rebuild the cell's hyperlink or delete it.
        /// </summary>
        private enum HyperlinkChangeType
        {
            Add,
            Remove
        }

        #endregion Fields

        #region Properties

        /// <summary>
        /// Null until Initialise runs; calling Initialise again replaces the instance, and any
        /// hyperlinks queued on the old one are no longer reachable here.
        /// </summary>
        public static LinkController Instance { get; private set; }

        // Number of clicks required to execute each type of link.
        private readonly Dictionary<LinkType, int> _clickCount = new Dictionary<LinkType, int>
        {
            { LinkType.SlicerOption,    1 },
            { LinkType.WebReportLink,       2 },
            { LinkType.Parameter,       1 },
            { LinkType.PropertyLinks,   1 },
            { LinkType.NotApplicable,   1 },
            { LinkType.DrillDown,    1 },
            { LinkType.DrillUp,         1 },
            { LinkType.ExecuteScript,       1 },
            { LinkType.Hyperlink,       1 },
            { LinkType.ToggleBoolean,   1 },
        };

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Must run before Instance is used and fixes the workbook set that all later calls resolve
        /// against.
        /// </summary>
        public static void Initialise(WorkbookSet workbookSet)
        {
            LinkController.Instance = new LinkController(workbookSet);
        }

        private LinkController(WorkbookSet workbookSet)
        {
            this._workbookSet = workbookSet;
        }

        #endregion Constructors

        /// <summary>
        /// True when the user setting asks for the new grid task pane and Shift is not held, so
        /// holding Shift selects the other dialog; the value is read afresh on every use.
        /// </summary>
        private bool UseVueUI => _workbookSet.UserSettings.UseNewGridTaskPane && Control.ModifierKeys != Keys.Shift;

        /// <summary>
        /// Searches the formula text for any of four link function names, ignoring case; a cell
        /// without a formula gives false.
        /// </summary>
        private bool ContainsLinkFormula(TalmeVio.Model.Range range)
        {
            string[] linkFormulaInFormulaText = new string[] { "XL3Link", "XL3WebReportLink", "TGKLink", "TGKWebReportLink" };
            if (!range.HasFormula) return false;
            string cellFormulaText = range.Formula;
            foreach (string linkFormulaToCheck in linkFormulaInFormulaText)
            {
                if (cellFormulaText.Contains(linkFormulaToCheck, StringComparison.OrdinalIgnoreCase)) return true;
                else
                    continue;
            }
            return false;
        }

        /// <summary>
        /// Only queues the cell for FormatNewHyperlinks; nothing is written to Excel here, and
        /// duplicate entries are kept.
        /// </summary>
        public void RegisterNewHyperlink(Range cell, Link link)
        {
            if (_newHyperlinks == null)
                _newHyperlinks = new List<Tuple<Range, Link>>();
            _newHyperlinks.Add(Tuple.Create(cell, link));
        }

        /// <summary>
        /// Queues an Add, which RefreshHyperlinks replays through EditSingleHyperlink.
        /// </summary>
        public void RegisterHyperlinkToAdd(Range cell, Link link)
        {
            RegisterHyperlinkChange(cell, link, HyperlinkChangeType.Add);
        }

        /// <summary>
        /// Queues a Remove; RefreshHyperlinks then deletes every hyperlink on the cell, and the
        /// stored link plays no part in that.
        /// </summary>
        public void RegisterHyperlinkToRemove(Range cell, Link link)
        {
            RegisterHyperlinkChange(cell, link, HyperlinkChangeType.Remove);
        }

        /// <summary>
        /// Shared by both public register methods.
        /// </summary>
        private void RegisterHyperlinkChange(Range cell, Link link, HyperlinkChangeType changeType)
        {
            if (_changedHyperlinks == null)
                _changedHyperlinks = new List<Tuple<Range, Link, HyperlinkChangeType>>();
            _changedHyperlinks.Add(Tuple.Create(cell, link, changeType));
        }

        // add hyperlink through setting the underlying cell's hyperlink
        public void FormatNewHyperlinks(Range changedRange)
        {
            // A null range gives nothing to match against, so the queue is left for a later call.
            if (changedRange == null)
                return;

            // if there are no any new hyperlink, just return
            if (_newHyperlinks == null || _newHyperlinks.Count == 0)
                return;

            // Keeps entries whose link type counts as a hyperlink, whose range is still valid and
            // which overlap the changed range; for example, a queued B2 is applied when the change
            // covers A1:C3 and skipped when it covers only D1.
            List<Tuple<Range, Link>> newHyperlinksShouldApply = _newHyperlinks
                .Where(t => IsLinkTypeHyperLink(t.Item2.LinkType) && t.Item1.IsValid && changedRange.Intersect(t.Item1) != null)
                .ToList();
                
            // Entries filtered out above are not kept for another try, because the whole queue is
            // cleared after this loop.
            foreach (var t in newHyperlinksShouldApply)
                this.EditSingleHyperlink(hyperlinkCell: t.Item1, link: t.Item2);

            // assume it is applied!
            _newHyperlinks.Clear();
        }

        // to refresh the registered hyperlinks
        public void RefreshHyperlinks()
        {
            // With nothing queued, the method returns before screen updating is touched.
            if (_changedHyperlinks == null || _changedHyperlinks.Count == 0)
                return;
            // Screen updating is suspended for the whole batch inside this using block.
            using (var x = new ExcelHideUpdate(_workbookSet.Application, SuspendItems.ScreenUpdating))
            {
                foreach (var hyperlink in _changedHyperlinks)
                {
                    // if the range of Range cell is valid
                    if (hyperlink.Item1.IsValid)
                    {
                        // Entries whose range is no longer valid are skipped, but they are cleared
                        // along with the rest.
                        switch (hyperlink.Item3)
                        {
                            //only changed hyperlinks will be refreshed
                            case HyperlinkChangeType.Add:
                                this.EditSingleHyperlink(hyperlink.Item1, hyperlink.Item2);
                                break;
                            case HyperlinkChangeType.Remove:
                                // Deletes all hyperlinks on the cell range, not only one that was
                                // added from a link.
                                hyperlink.Item1.ExcelRange.Hyperlinks.Delete();
                                break;
                            default:
                                break;
                        }
                    }
                }
                // The clear sits after the loop, so an exception during an edit leaves the whole
                // queue in place, including entries already applied.
                _changedHyperlinks.Clear();
            }
        }

        /// <summary>
        /// Gives the cell one hyperlink with an empty address and sub-address and a screen tip
        /// taken from the link. The target text comes from the link registered for this cell in its
        /// workbook's query engine, and the cell is left unchanged when no such link exists.
        /// </summary>
        private void EditSingleHyperlink(Range hyperlinkCell, Link link)
        {
            Worksheet wsheet = hyperlinkCell.Worksheet;
            // The link passed in supplies the screen tip and link type, while the tooltip target
            // comes from the registered link found here.
            if (!wsheet.Workbook.QueryEngine.TryGetLink(wsheet.Name, hyperlinkCell.Column, hyperlinkCell.Row, out Link value))
                return;

            // An explicit screen tip is used as it is, without the length cap applied below.
            string linkToolTip = link.ScreenTip;
            if (string.IsNullOrEmpty(linkToolTip))
            {
                string hintString = " - " + TextResources.GetString("insertLinkTooltipHint");
                string targetString = string.IsNullOrEmpty(value.LinkTo) ? "" : value.LinkTo;
                // Trims the target so that the target plus the hint fits the cap; for example, a
                // 20-character hint and a 300-character target keep the first 254 - 20 - 3 = 231
                // characters plus "...", which makes 254 characters in all.
                if ((targetString.Length + hintString.Length) > LinkController.HYPERLINK_TOOLTIP_MAX_LENGTH)
                    targetString = targetString.Substring(0, LinkController.HYPERLINK_TOOLTIP_MAX_LENGTH - hintString.Length - 3) + "...";
                linkToolTip = targetString + hintString;
            }

            // With no existing hyperlink the code falls through to add one, a single hyperlink is
            // reused in place, and two or more are all deleted before a fresh one is added.
            switch (hyperlinkCell.ExcelRange.Hyperlinks.Count)
            {
                case 0:
                    break;
                case 1:
                    // Excel collections are indexed from 1, so this is the cell's only hyperlink.
                    Microsoft.Office.Interop.Excel.Hyperlink hyperlinkToUpdate = hyperlinkCell.ExcelRange.Hyperlinks[1];
                    // Address and sub-address are written only when they are set, which avoids
                    // needless writes to Excel.
                    if (!string.IsNullOrEmpty(hyperlinkToUpdate.Address))
                        hyperlinkToUpdate.Address = "";
                    if (!string.IsNullOrEmpty(hyperlinkToUpdate.SubAddress))
                        hyperlinkToUpdate.SubAddress = "";
                    // A failure while setting the screen tip is ignored, and the existing
                    // hyperlink is still kept.
                    try
                    {
                        if (hyperlinkToUpdate.ScreenTip != linkToolTip)
                            hyperlinkToUpdate.ScreenTip = linkToolTip;
                    }
                    catch { }
                    return;  //Done
                default:
                    hyperlinkCell.ExcelRange.Hyperlinks.Delete();
                    break;
            }
            // keep the font settings so they can be restored after the hyperlink is added
            object fontName = hyperlinkCell.ExcelRange.Font.Name;
            object fontSize = hyperlinkCell.ExcelRange.Font.Size;
            object fontColour = hyperlinkCell.ExcelRange.Font.Color;
            // Anchors the hyperlink on the whole cell range with an empty address and sub-address
            // and the computed tip.
            hyperlinkCell.ExcelRange.Hyperlinks.Add(hyperlinkCell.ExcelRange, "", "", linkToolTip);
            // Name and size are restored only when Excel returned one value; a null or DBNull
            // value, as for a range with mixed fonts, is not written back.
            if (fontName != null && fontName != System.DBNull.Value) hyperlinkCell.ExcelRange.Font.Name = fontName;
            if (fontSize != null && fontSize != System.DBNull.Value) hyperlinkCell.ExcelRange.Font.Size = fontSize;
            // Only toggle links also lose the underline and get their saved colour back; other
            // link types keep whatever colour and underline the new hyperlink gave them.
            if (link.LinkType == LinkType.ToggleBoolean)
            {
                // Remove underline and reformat it
                hyperlinkCell.Underline = CellFormat.DoFormatting.Automatic;
                // Uses the same null or DBNull guard as the font name and size.
                if (fontColour != null && fontColour != System.DBNull.Value) hyperlinkCell.ExcelRange.Font.Color = fontColour;
            }
        }

        /// <summary>
        ///  this will remove the new links which are on specified workbook
        ///  this, it is precaution to remove all unassociated links
        /// </summary>
        /// <param name="workbook"></param>
        public void RemoveNewHyperlinks(Workbook workbook)
        {
            // A null workbook leaves the queue unchanged.
            if (workbook == null)
                return;

            // if there are no new hyperlinks, just return
            if (_newHyperlinks == null || _newHyperlinks.Count == 0)
                return;

            // Matches are collected first and removed afterwards, because removing from
            // _newHyperlinks while enumerating it would throw.
            List<Tuple<Range, Link>> newHyperlinksToDelete = new List<Tuple<Range, Link>>();
            // this, it is precaution to remove all unassociated links
            foreach (var t in _newHyperlinks)
            {
                // Entries with a missing or invalid range are removed whatever their workbook,
                // since they can no longer be formatted.
                if (t.Item1 == null || !t.Item1.IsValid)
                {
                    newHyperlinksToDelete.Add(t);
                    continue;
                }

                // Entries whose worksheet belongs to another workbook stay queued.
                if (t.Item1.Worksheet.Workbook == workbook)
                {
                    newHyperlinksToDelete.Add(t);
                    continue;
                }
            }

            foreach (var t in newHyperlinksToDelete)
                _newHyperlinks.Remove(t);
        }

        /// <summary>
        /// Unregisters links that the query engine holds for cells inside the range when the cell's
        /// formula no longer contains a link function. A null range does nothing.
        /// </summary>
        public void RemoveOldLinksFromRange(Range range)
        {
            if (range == null)
                return;

            TalmeVio.SpreadsheetFunctions.Client.QueryEngine queryEngine = range.Worksheet.Workbook.QueryEngine;
            // Each point holds the column in X and the row in Y, as the Cells indexer and the
            // UnregisterLink call below use them.
            foreach (Point p in queryEngine.GetLinkLocationsOnWorksheet(range.Worksheet.Name))
            {
                // when a link location is within active range
                if (range.ContainsPoint(p))
                {
                    // Cells takes the row first, so Y comes before X.
                    TalmeVio.Model.Range cell = range.Worksheet.Cells[p.Y, p.X];
                    // Cells that still hold a link formula keep their registration.
                    if (!ContainsLinkFormula(cell))
                    {
                        queryEngine.UnregisterLink(range.Worksheet.Name, p.X, p.Y);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the link in linkCell and returns true when it was carried out. The out values start
        /// as null and are filled only by the default branch, through UpdateLinkValues. A null
        /// clicks skips the click check; otherwise clicks must equal the count in _clickCount for
        /// the link type, for example 2 for a web report link and 1 for the other listed types, and
        /// a type missing from that table is refused.
        /// </summary>
        public bool ExecuteLink(Range linkCell, int? clicks, out List<DimensionSlicer> SlicersUpdated, out Dictionary<Grid, List<TalmeVio.Model.Range>> GridsUpdated, out Dictionary<FreestyleReport, List<TalmeVio.Model.Range>> FreestylesUpdated, out List<(Rectangle rect, object oldValue)> rangeOldValues, TalmeVio.Controller.LinkController.CallingContext context = TalmeVio.Controller.LinkController.CallingContext.Undefined)
        {
            // We'll decide what to fill these with.
            SlicersUpdated = null;
            GridsUpdated = null;
            FreestylesUpdated = null;
            rangeOldValues = null;

            // only cells holding a link formula can be executed
            if (!ContainsLinkFormula(linkCell))
                return false;

            // get Link by its Range linkCell
            Link linkToExecute = null;
            Workbook workbook = linkCell.Worksheet.Workbook;
            TalmeVio.SpreadsheetFunctions.Client.QueryEngine queryEngine = workbook.QueryEngine;
            if (!queryEngine.TryGetLink(linkCell.Worksheet.Name, linkCell.Column, linkCell.Row, out linkToExecute))
            {
                // Screen updating is switched off while the formula is rewritten, and the finally
                // block writes back the earlier setting only if it differs, so the setting comes
                // back even when the recalculation throws.
                var wasUpdating = _workbookSet.Application.ScreenUpdating;
                _workbookSet.Application.SetScreenUpdating(false);
                try
                {
                    // Forces the cell to be recalculated so that its link gets registered.
                    linkCell.Formula = linkCell.Formula;

                }
                finally
                {
                    if (_workbookSet.Application.ScreenUpdating != wasUpdating)
                        _workbookSet.Application.ScreenUpdating = wasUpdating;
                }

                // if we still don't have it, give up.
                if (!queryEngine.TryGetLink(linkCell.Worksheet.Name, linkCell.Column, linkCell.Row, out linkToExecute))
                    return false;
            }

            // A lookup that succeeds but yields null is refused.
            if (linkToExecute == null)
                return false;


            // Clicks test
            if (!_clickCount.TryGetValue(linkToExecute.LinkType, out int clicksRequired) || clicks != null && clicks != clicksRequired)
                return false;

            // Property links are never executed here; drill through only from the right click menu.
            if ((linkToExecute.LinkType == LinkType.PropertyLinks) ||
                   (linkToExecute.LinkType == LinkType.DrillDown && context != CallingContext.RightClickMenu)
                )
                return false;

            // A non-empty confirm message first asks the user with OK and Cancel, and any answer
            // other than OK returns false before any target is touched.
            if (!linkToExecute.ConfirmMessage.IsNullOrEmpty() &&
                    MessageBox.Show(linkToExecute.ConfirmMessage, TextResources.GetString("TalmeVio"), MessageBoxButtons.OKCancel) != DialogResult.OK)
                return false;

            Range targetRange;
            Worksheet targetWorksheet;
            // LinkTo is tried as a range address, then as a sheet name; if neither resolves, it
            // must be an http or https address that opens, or the method returns false. After an
            // opened web link both targets stay null, so the type-specific action below still runs
            // but nothing is activated.
            if (linkToExecute.LinkToIsEmpty)
            {
                targetRange = null;
                targetWorksheet = null;
            }
            else
            {
                targetRange = GetRangeFromAddress(linkToExecute.LinkTo);
                if (targetRange != null)
                    targetWorksheet = targetRange.Worksheet;
                else
                    targetWorksheet = GetWorksheetFromAddress(linkToExecute.LinkTo);
                if (targetWorksheet == null)
                {
                    if (!TryExecuteWebLink(linkToExecute))
                        return false;
                }
            }

            // The type-specific action runs before any sheet or cell is activated.
            switch (linkToExecute.LinkType)
            {
                case LinkType.DrillUp:
                    string drillType, valueSource;
                    TalmeVio.Controller.LinkController.GetDrillUpParameters(linkToExecute, out drillType, out valueSource);
                    // A null drill type is handled as a repeater drill.
                    if (drillType == "repeater" || drillType == null)
                    {
                        IRepeater repeater = null;
                        if (!valueSource.IsNullOrEmpty())
                        {
                            // The value source is matched against repeater captions, ignoring
                            // case; failing that, the repeater on the link cell's own sheet is
                            // used, and when none is found nothing happens but the method still
                            // returns true.
                            repeater = workbook.GetOleObject<IRepeater>(r => String.Equals(r.Repeater.Caption, valueSource, StringComparison.CurrentCultureIgnoreCase));
                        }
                        if (repeater == null)
                        {
                            repeater = workbook.GetOleObject<IRepeater>(r => r.Repeater.GetWorksheetName() == linkCell.Worksheet.Name);
                        }
                        if (repeater != null)
                        {
                            repeater.ViewModel.DrillUp(linkCell, linkToExecute);
                        }
                    }
                    break;
                case LinkType.ExecuteScript:
                    {
                        Connection connection;
                        ExecutableScriptInstruction instr;
                        // is it running a script?
                        if (TalmeVio.Controller.LinkController.GetScriptInstruction(linkToExecute, workbook, out connection, out instr))
                        {
                            // The script runs from a progress dialog, with UseVueUI choosing
                            // between the two dialog interfaces, and the Execute task is not
                            // awaited; nothing runs when no script instruction is found.
                            this.UseVueUI.ShowDialog<IExecuteScriptProgress, IVueExecuteScriptProgress>(
                                f => TaskExtensions.FireAndForget(f.Execute(connection, instr)),
                                null,
                                null,
                                null
                            );
                        }
                    }
                    break;
                case LinkType.ToggleBoolean:
                    // The replacement formula is built from the first link value and written into
                    // the link cell itself.
                    string targetTogglingBooleanFormula = TalmeVio.Controller.LinkController.GetToggleBooleanFormula(linkToExecute.Values.FirstOrDefault());
                    linkCell.Formula = targetTogglingBooleanFormula;
                    break;
                default:
                    //refresh link cell's liked values
                    if ((linkToExecute.Values != null) && linkToExecute.Values.Length > 0)
                        UpdateLinkValues(linkToExecute, workbook, out SlicersUpdated, out GridsUpdated, out FreestylesUpdated, out rangeOldValues);
                    break;
            }
            // The sheet is activated before the cell, because a cell can only be activated on the
            // active sheet; a range target sets both from the same sheet.
            if (targetWorksheet != null)
                targetWorksheet.Activate();

            if (targetRange != null)
                targetRange.FirstCell.Activate();

            return true;
        }

        private bool IsWebAddress(string linkTo)
        {
            return linkTo.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) ||
                   linkTo.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase);
        }

        // opening the web link may throw, e.g. when no browser can be started
        private bool TryExecuteWebLink(Link linkToExecute)
        {
            // only handle web link
            if (IsWebAddress(linkToExecute.LinkTo))
            {
                try
                {
                    // Returns the result of TryOpenWebsite itself; a Win32Exception or
                    // FileNotFoundException is logged and gives false, while other exceptions are
                    // passed to the caller.
                    return linkToExecute.LinkTo.TryOpenWebsite();
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    _logger.Error(ex, "TryExecuteWebLink failed");
                }
                catch (System.IO.FileNotFoundException ex)
                {
                    _logger.Error(ex, "TryExecuteWebLink failed");
                }
            }
            return false;
        }

        /// <summary>
        /// Treats the address as a sheet name in the workbook from GetWorkbook; any failure,
        /// including a sheet that does not exist, gives null.
        /// </summary>
        public Worksheet GetWorksheetFromAddress(string address)
        {
            try
            {
                return _workbookSet.GetWorkbook().Worksheets[address] as Worksheet;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the address text into a Range and gives null on any failure. For example,
        /// "\"'Q''s'!A1:B2\"" loses its outer double quotes, is split at the first '!', has its
        /// sheet name unquoted to Q's, and then A1:B2 is evaluated on that sheet. Text without '!'
        /// is evaluated on the active sheet.
        /// </summary>
        public Range GetRangeFromAddress(string address)
        {
            try
            {
                // A leading double quote is taken to mean a quoted string, so both the first and
                // the last character are dropped.
                if (address.StartsWith("\""))
                    address = address.Substring(1, address.Length - 2);
                int i = address.IndexOf('!');
                if (i != -1)
                {
                    string sheetName = address.Substring(0, i).Trim();
                    // A quoted sheet name loses its surrounding single quotes, and each doubled
                    // quote becomes one.
                    if (sheetName.StartsWith("'"))
                        sheetName = sheetName.Substring(1, sheetName.Length - 2).Replace("''", "'");
                    string rangeAddress = address.Substring(i + 1).Trim();
                    // The cast gives null when the evaluated result is not a Range.
                    return _workbookSet.GetWorkbook().Worksheets[sheetName].EvaluateRange(rangeAddress) as Range;
                }

                return _workbookSet.ActiveSheet.EvaluateRange(address) as Range;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes each link value into its target and reports what changed. Cells[i] is paired with
        /// Values[i] by index, so Cells needs at least as many entries as Values. String values
        /// starting with "=" go to a workbook name, and all other values go to a range, through
        /// writeback where the range allows it and by direct assignment otherwise. slicersUpdated
        /// comes from refreshing the slicers that output into directly written ranges.
        /// </summary>
        private void UpdateLinkValues(Link linkToExecute, Workbook workbook, out List<DimensionSlicer> slicersUpdated, out Dictionary<Grid, List<TalmeVio.Model.Range>> gridsUpdated, out Dictionary<FreestyleReport, List<TalmeVio.Model.Range>> freestylesUpdated, out List<(Rectangle rect, object oldValue)> rangeOldValues)
        {
            // Every write happens inside both scopes, which are disposed in reverse order when the
            // block exits.
            using (var safeLocale = ExcelSafeLocale.BeginSafeLocale())
            using (var x = new ExcelHideUpdate(_workbookSet.Application))
            {
                // A new writeback controller is created for each call, so it only holds writebacks
                // from this link.
                WritebackController writebackCtrl = new WritebackController(_workbookSet.DataEngine);

                DimensionSlicerController sliceCtrl = new DimensionSlicerController(_workbookSet.DataEngine, workbook);
                List<DimensionSlicer> SlicersToRefresh = new List<DimensionSlicer>();

                gridsUpdated = new Dictionary<Grid, List<TalmeVio.Model.Range>>();
                freestylesUpdated = new Dictionary<FreestyleReport, List<TalmeVio.Model.Range>>();
                rangeOldValues = new List<(Rectangle, object oldValue)>();
                for (int i = 0; i < linkToExecute.Values.Length; i++)
                {
                    string targetRangeRef = linkToExecute.Cells[i];
                    object paramValue = linkToExecute.Values[i];

                    // For example, the value "=$B$2" for the target "Region" sets an existing name
                    // Region to "$B$2" without the "=", or adds the name with the full text when
                    // it does not exist.
                    if (paramValue is string paramValueString && paramValueString.StartsWith("="))
                    {
                        if (!TryGetNameFromAddress(targetRangeRef, out ExcelName name))
                        {
                            _workbookSet.GetWorkbook().Names.Add(targetRangeRef, paramValueString, ReferenceStyles.A1);
                        }
                        else
                        {
                            name.Value = paramValueString.Substring(1);
                        }
                    }
                    else
                    {
                        Range targetRange = GetRangeFromAddress(targetRangeRef);

                        if (targetRange != null)
                        {
                            var currentValue = targetRange.Value;
                            // Only differing values are written, and each one is recorded in
                            // rangeOldValues together with the target's area and its previous
                            // value.
                            if (currentValue != paramValue)
                            {
                                rangeOldValues.Add((targetRange.Area, currentValue));

                                // Ranges accepted for writeback are queued there instead of being
                                // written directly, so they add no grid, freestyle or slicer
                                // entries.
                                if (writebackCtrl.CanWritebackToRange(targetRange))
                                {
                                    writebackCtrl.AddWriteback(targetRange, paramValue);
                                }
                                else
                                {
                                    UpdateTargetRange(targetRange, paramValue, gridsUpdated, freestylesUpdated, sliceCtrl, SlicersToRefresh);
                                }
                            }
                        }
                    }
                }

                // Only the slicers collected from direct writes are refreshed.
                slicersUpdated = sliceCtrl.UpdateSlicers(SlicersToRefresh);
            }

        }

        /// <summary>
        /// Writes the value, then records what the write affects: every slicer outputting into the
        /// range, each added once, and the range itself under the grid or freestyle report at its
        /// location. A grid match returns early, so a location covered by both is filed only under
        /// the grid.
        /// </summary>
        private static void UpdateTargetRange(Range targetRange, object paramValue, Dictionary<Grid, List<TalmeVio.Model.Range>> gridsUpdated, Dictionary<FreestyleReport, List<TalmeVio.Model.Range>> freestylesUpdated, DimensionSlicerController sliceCtrl, List<DimensionSlicer> slicersWithIntersections)
        {
            targetRange.Value = paramValue;

            // collect the slicers outputting to the target range
            foreach (var sl in sliceCtrl.GetSlicersOutputtingAt(targetRange))
                if (!slicersWithIntersections.Contains(sl))
                    slicersWithIntersections.Add(sl);

            // Ranges are grouped per grid, and a grid's list is created on its first hit.
            if (targetRange.Worksheet.TryGetGrid(targetRange.Location, out Grid grid))
            {
                if (!gridsUpdated.TryGetValue(grid, out List<TalmeVio.Model.Range> list))
                {
                    list = new List<TalmeVio.Model.Range>();
                    gridsUpdated.Add(grid, list);
                }
                list.Add(targetRange);
                return;
            }

            if (targetRange.Worksheet.TryGetFreestyleReport(targetRange.Location, out FreestyleReport freestyle))
            {
                if (!freestylesUpdated.TryGetValue(freestyle, out List<TalmeVio.Model.Range> list))
                {
                    list = new List<TalmeVio.Model.Range>();
                    freestylesUpdated.Add(freestyle, list);
                }
                list.Add(targetRange);
                return;
            }
        }

        /// <summary>
        /// Any COM error from the name lookup is read as the name not existing; other exceptions, a
        /// failed cast among them, reach the caller.
        /// </summary>
        private bool TryGetNameFromAddress(string nameName, out ExcelName name)
        {
            try
            {
                name = (ExcelName)_workbookSet.GetWorkbook().Names[nameName];
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                name = null;
                return false;
            }
        }
    }
}
