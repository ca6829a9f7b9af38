/*
 * Keeps the workbook's Warnings list up to date by running threshold and content checks and
 * replacing what those checks found before. Every Detect method returns false at once unless the
 * messages-pane feature flag is on. Most then remove the warnings they own, recompute a count or a
 * list, and append a WorkbookWarning when a limit is exceeded. Limits come from feature flags, a
 * user setting or constants, and the comparison is strictly greater-than, so a count equal to the
 * limit raises nothing. Warnings belong to a check through their icon string, and the two
 * formula-function checks also match on the localized header their message starts with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Reflection;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Features;

using Assembly = TalmeVio.Reflection.Assembly;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Works on a single workbook. Results appear in _book.Warnings, and the bool returns only say
    /// whether a warning was added or, for some Clear methods, removed.
    /// </summary>
    public class WorkbookWarningsController
    {
        

        /// <summary>
        /// May be null; most methods check for that and return false or do nothing.
        /// ClearGridWarnings, ClearWorkbookWarnings and AddWritebackWarning use it unchecked, so
        /// they need a non-null book.
        /// </summary>
        Workbook _book;

        /// <summary>
        /// Icon strings double as category keys, because each Clear method removes by icon.
        /// IconFormula is shared by the formula-count, volatile-function and unsupported-function
        /// checks, so the latter two also match on their message header.
        /// </summary>
        private const string IconConnection = "connect";
        private const string IconWorkbook = "file";
        private const string IconFormula = "formula";

        public WorkbookWarningsController(Workbook book)
        {
            _book = book;
        }

        /// <summary>
        /// The flag is read from the feature-flag service on every access, so its value can change
        /// between calls.
        /// </summary>
        private static bool AllowWarnings
        {
            get
            {
                return ServiceProvider.Current.GetInstance<ILaunchDarklyFeatureService>().GetBoolFeatureValue("xl3.ui.messagesPane");
            }
        }



        /// <summary>
        /// Detects and adds warnings for a grid.
        /// Returns true if any warning detected.
        /// </summary>
        public bool DetectGridWarnings(Grid grid)
        {
            if (!AllowWarnings)
                return false;

            // Both checks run even when the first finds something, so a grid-count warning does
            // not skip the calc attachment check.
            var anythingDetected = false;

            // The grid count covers the whole workbook; it does not use the grid argument.
            if (DetectGridCountWarnings())
                anythingDetected = true;
            if (DetectGridCalcAttachmentWarnings(grid))
                anythingDetected = true;

            return anythingDetected;
        }

        private const string IconCalcAttachment = "calc";

        /// <summary>
        /// Scans every grid in the workbook, not only the one passed, and adds one warning per grid
        /// whose client calculated members link to another calculated member of the same report.
        /// All calc attachment warnings are cleared first, so the result reflects the whole
        /// workbook afresh.
        /// </summary>
        public bool DetectGridCalcAttachmentWarnings(Grid grid)
        {
            if (!AllowWarnings || _book == null)
                return false;

            ClearGridCalcAttachmentWarnings();

            var anythingDetected = false;

            try
            {
                var allGrids = _book.FindGrids(g2 => true);
                foreach (var g1 in allGrids)
                {
                    // If a grid has no report or no calculated member collection, the chain yields
                    // null and the grid is skipped.
                    var calcs = g1.Report?.ClientCalculatedMembers?.OfType<ClientCalculatedMember>().ToList();
                    if (calcs == null || !calcs.Any())
                        continue;

                    var attached = new List<string>();
                    foreach (var cc in calcs)
                    {
                        // A member counts as attached when any of its linked unique names matches,
                        // ignoring case, the unique name of a calculated member in the same list;
                        // null LinkedMembers is treated as empty. Example: with calcs A and B,
                        // A.LinkedMembers = ["b"] and B.UniqueName = "B", A is listed; if A links
                        // only to a regular measure, nothing is added.
                        if ((cc.LinkedMembers ?? new List<string>()).Any(linkedUn => calcs.Any(cc2 => cc2.UniqueName.Equals(linkedUn,StringComparison.OrdinalIgnoreCase))))
                        {
                            // The label falls back from the grid title to the worksheet name, then
                            // to an empty string.
                            var gridName = g1.Title ?? g1.Location?.Worksheet?.Name ?? "";
                            attached.Add((cc.Caption ?? cc.UniqueName) + " - " + gridName);
                        }
                    }

                    if (attached.Any())
                    {
                        // Distinct drops repeated lines when members share a caption or unique
                        // name and the same grid label.
                        var distinct = attached.Distinct().ToList();
                        var headerTxt = TextResources.GetString("warningGridCalcAttachmentHeader");
                        var detailTxt = TextResources.GetString("warningGridCalcAttachmentDetail");
                        // The message is a header line, a detail line, a blank line, then one
                        // "caption - grid" line per attached member.
                        var message = headerTxt + Environment.NewLine + detailTxt + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, distinct);
                        _book.Warnings.Add(new WorkbookWarning(message, IconCalcAttachment, g1));
                        anythingDetected = true;
                    }
                }
            }
            catch
            {
                // Any exception ends the scan with false, but warnings already added for earlier
                // grids stay in the list.
                return false;
            }

            return anythingDetected;
        }

        public bool ClearGridCalcAttachmentWarnings()
        {
            if (_book == null)
                return false;
            // Returns true only if at least one warning was removed.
            return _book.Warnings.RemoveAll(w => w.Icon == IconCalcAttachment) > 0;
        }

        /// <summary>
        /// Clears warnings for a grid
        /// </summary>
        public bool ClearGridWarnings(Grid grid)
        {
            // Returns true whenever the flag is on, even if nothing matched.
            if (!AllowWarnings)
                return false;

            // Removes warnings of every category whose LinkedReport is this grid by reference.
            _book.Warnings.RemoveAll(w => w.LinkedReport == grid);

            return true;
        }

        /// <summary>
        /// Detects warnings at a workbook level and appends to _book.Warnings.
        /// </summary>
        public bool DetectFormulaWarnings()
        {
            if (_book == null || !AllowWarnings) return false;

            // Removes every IconFormula warning, which also takes out any volatile-function and
            // unsupported-function warnings because they share the icon. Run this check before
            // those two if all three are wanted.
            ClearFormulaWarnings();

            int threshold = GetFormulaThreshold();
            int calcCount = _book.GetCalculatedCellCount();

            // With the default threshold, 10001 calculated cells raise a warning and exactly 10000
            // do not.
            if (calcCount > threshold)
            {
                var message = string.Format(TextResources.GetString("warningFormulaCellCount"), calcCount, threshold);
                _book.Warnings.Add(new WorkbookWarning(message, IconFormula));
                return true;
            }
            return false;
        }

        private void ClearFormulaWarnings()
        {
            if (_book == null) return;
            _book.Warnings.RemoveAll(w => w.Icon == IconFormula);
        }

        /// <summary>
        /// Adds a workbook warning listing the cells that use volatile formula functions.
        /// Returns true if detected.
        /// </summary>
        public bool DetectVolatileFunctionWarnings()
        {
            // Needs both the master flag and this check's own flag.
            if (_book == null || !AllowWarnings || !AllowVolatileFunctionWarnings) return false;

            ClearVolatileFunctionWarnings();

            var matches = _book.GetVolatileFunctionCells().ToList();
            if (!matches.Any()) return false;

            // Each match is rendered as Item1 + "!" + Item2, and Distinct collapses matches that
            // render the same.
            var lines = matches.Select(m => m.Item1 + "!" + m.Item2).Distinct().ToList();
            var message = TextResources.GetString("warningVolatileFunctions") + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, lines);
            _book.Warnings.Add(new WorkbookWarning(message, IconFormula));
            return true;
        }

        private void ClearVolatileFunctionWarnings()
        {
            if (_book == null) return;
            var volatileHeader = TextResources.GetString("warningVolatileFunctions");
            // Only warnings whose message starts with the current localized header are removed, so
            // the formula-count and unsupported-function warnings that share the icon survive. The
            // ordinal comparison keeps the match exact.
            _book.Warnings.RemoveAll(w => w.Icon == IconFormula && w.Message != null && w.Message.StartsWith(volatileHeader, StringComparison.Ordinal));
        }

        private static bool AllowVolatileFunctionWarnings
        {
            get
            {
                return ServiceProvider.Current.GetInstance<ILaunchDarklyFeatureService>().GetBoolFeatureValue("xl3.warnings.volatileFunctions");
            }
        }

        public bool DetectUnsupportedFunctionWarnings()
        {
            if (_book == null || !AllowWarnings || !AllowUnsupportedFunctionWarnings) return false;

            ClearUnsupportedFunctionWarnings();

            var matches = _book.GetUnsupportedFunctionCells().ToList();
            if (!matches.Any()) return false;

            // Item3 is appended in parentheses, so matches that differ only in Item3 stay as
            // separate lines.
            var lines = matches.Select(m => m.Item1 + "!" + m.Item2 + " (" + m.Item3 + ")").Distinct().ToList();
            var message = TextResources.GetString("warningUnsupportedFunctions") + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, lines);
            _book.Warnings.Add(new WorkbookWarning(message, IconFormula));
            return true;
        }

        private void ClearUnsupportedFunctionWarnings()
        {
            if (_book == null) return;
            var unsupportedHeader = TextResources.GetString("warningUnsupportedFunctions");
            // Uses the same header-prefix matching as the volatile clear, with the
            // unsupported-function header.
            _book.Warnings.RemoveAll(w => w.Icon == IconFormula && w.Message != null && w.Message.StartsWith(unsupportedHeader, StringComparison.Ordinal));
        }

        private static bool AllowUnsupportedFunctionWarnings
        {
            get
            {
                return ServiceProvider.Current.GetInstance<ILaunchDarklyFeatureService>().GetBoolFeatureValue("xl3.warnings.unsupportedFunctions");
            }
        }

        /// <summary>
        /// Detects if too many connections are present in a workbook and warning added.
        /// Returns true if any warning detected.
        /// </summary>
        public bool DetectConnectionWarnings()
        {
            if (!AllowWarnings || _book == null) return false;

            // Get configured threshold (default 20)
            int threshold = GetConnectionThreshold();
            // Counts both connection collections; a null collection counts as zero. Example: 15 +
            // 6 = 21 exceeds the default 20.
            int connCount = (_book.Connections?.Count ?? 0) + (_book.RelationalConnections?.Count ?? 0);


            // Old connection warnings are removed whether or not the new count exceeds the
            // threshold.
            ClearConnectionWarnings();

            if (connCount > threshold)
            {
                var messageFormat = TextResources.GetString("warningConnectionsCount");
                var message = string.Format(messageFormat, connCount, threshold);

                message = string.Format(TextResources.GetString("ConnectionWarningsTooManyConnectionsFormat"), connCount, threshold);
                _book.Warnings.Add(new WorkbookWarning(message, IconConnection));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Detects if maximum writeback cell threshold met. returns true iff warning generated
        /// </summary>
        public bool DetectWritebackWarnings()
        {
            if (!AllowWarnings || _book == null) return false;

            // The limit here is a literal 10000, compared with the MaxWritebackCellCount user
            // setting; a value of exactly 10000 raises nothing.
            var maxWriteCellThreshold = 10000;
            var totalCellsWritten = ServiceProvider.Current.GetInstance<IUserSettings>().MaxWritebackCellCount;

            ClearWritebackWarnings();
            if (totalCellsWritten > maxWriteCellThreshold)
            {
                var message = string.Format(TextResources.GetString("warningWritebackCells"), totalCellsWritten, maxWriteCellThreshold);
                AddWritebackWarning(message);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Appends without clearing and without the flag or null-book checks, so several writeback
        /// warnings can build up until ClearWritebackWarnings removes them all by icon.
        /// </summary>
        public void AddWritebackWarning(string message)
        {
            _book.Warnings.Add(new WorkbookWarning(message, iconWriteback));
        }

        private const string iconCellsetSize = "database";

        /// <summary>
        /// Detects if the maximum cellset size threshold is breached. Returns true iff warning generated
        /// </summary>
        public bool DetectCellsetSizeWarnings()
        {
            if (!AllowWarnings || _book == null) return false;

            // The user's configured MaxCellsetSize is compared with the fixed 1,000,000 default; a
            // configured size of 1,000,001 raises the warning.
            var maxCellsetSize = DefaultCellsetSizeThreshold;
            var maxSetSize  = ServiceProvider.Current.GetInstance<IUserSettings>().DorriliaSettings.MaxCellsetSize;

            ClearCellsetSizeWarnings();
            if (maxSetSize > maxCellsetSize)
            {
                var message = string.Format(TextResources.GetString("warningCellsetSize"), maxSetSize,maxCellsetSize);
                _book.Warnings.Add(new WorkbookWarning(message, iconCellsetSize, null));
                return true;
            }
            else
                return false;
        }

        private void ClearCellsetSizeWarnings()
        {
            if (_book == null) return;
            _book.Warnings.RemoveAll(w => w.Icon == iconCellsetSize);
        }

        private void ClearConnectionWarnings()
        {
            if (_book == null) return;
            _book.Warnings.RemoveAll(w => w.Icon == IconConnection);
        }

        private const string iconConnection = "connect";
        /// <summary>
        /// The "edit" icon is the key that ClearWritebackWarnings uses to find writeback warnings.
        /// </summary>
        private const string iconWriteback = "edit";

        public void ClearWritebackWarnings()
        {
            if (_book == null) return;
            _book.Warnings.RemoveAll(w => w.Icon == iconWriteback);
        }

        private const int DefaultConnectionThreshold = 20;

        /// <summary>
        /// Any exception from the service lookup or the flag read falls back to 20; any number the
        /// flag returns is used as is.
        /// </summary>
        private int GetConnectionThreshold()
        {
            try
            {
                return ServiceProvider.Current.GetInstance<ILaunchDarklyFeatureService>().GetNumberFeatureValue("xl3.warnings.maxConnections", DefaultConnectionThreshold);
            }
            catch { return DefaultConnectionThreshold; }
        }

        private const int DefaultWritebackCellsThreshold = 10000;
        private const int DefaultCellsetSizeThreshold = 1000000;

        private const int DefaultFormulaCellThreshold = 10000;

        private int GetFormulaThreshold()
        {
            try
            {
                // Zero or negative flag values also fall back to the default, unlike the
                // connection, grid and sheet thresholds, which pass through whatever number the
                // flag returns.
                var val = ServiceProvider.Current.GetInstance<ILaunchDarklyFeatureService>().GetNumberFeatureValue("xl3.warnings.maxFormulae", DefaultFormulaCellThreshold);
                if (val <= 0)
                    return DefaultFormulaCellThreshold;
                return val;
            }
            catch { return DefaultFormulaCellThreshold; }
        }

        /// <summary>
        /// Check for workbook warnings
        /// </summary>
        public bool DetectWorkbookWarnings()
        {
            if (!AllowWarnings || _book == null) return false;

            // Compares the version recorded as having saved the workbook with this assembly's
            // version. Only when the workbook is newer are existing IconWorkbook warnings replaced
            // by one naming that version; otherwise the list is left untouched.
            if (_book.VersionSavedBy > Assembly.GetVersion())
            {
                ClearWorkbookWarnings();
                var warningFormat = TextResources.GetString("WorkbookWarningsNewerVersionFormat");
                var message = string.Format(warningFormat, _book.VersionSavedBy);
                _book.Warnings.Add(new WorkbookWarning(message, IconWorkbook));
                return true;
            }

            return false;
        }

        private const string iconGridCount = "grid";
        private const int DefaultGridCountThreshold = 30;

        /// <summary>
        /// Detects if excessive number of grids present and warning generated.
        /// Returns true if any warning detected.
        /// </summary>
        public bool DetectGridCountWarnings()
        {
            if (!AllowWarnings || _book == null) return false;

            // Get configured threshold (default 30)
            int threshold = GetGridCountThreshold();
            // Counts every grid, since the predicate accepts all of them.
            int gridCount = _book.FindGrids(grid => true).Count();

            ClearGridCountWarnings();

            if (gridCount > threshold)
            {
                var message = string.Format(TextResources.GetString("warningGridCount"), gridCount, threshold);
                _book.Warnings.Add(new WorkbookWarning(message, iconGridCount, null));
                return true;
            }

            return false;
        }

        public bool ClearGridCountWarnings()
        {
            if (_book == null)
                return false;
            return _book.Warnings.RemoveAll(w => w.Icon == iconGridCount) > 0;
        }

        private int GetGridCountThreshold()
        {
            try
            {
                return ServiceProvider.Current.GetInstance<ILaunchDarklyFeatureService>().GetNumberFeatureValue("xl3.warnings.maxGrids", DefaultGridCountThreshold);
            }
            catch { return DefaultGridCountThreshold; }
        }

        /// <summary>
        /// Detects if excessive number of sheets present and warning generated.
        /// Returns true if any warning detected.
        /// </summary>
        public bool DetectSheetCountWarnings()
        {
            if (!AllowWarnings || _book == null) return false;

            ClearSheetCountWarnings();

            // Get configured threshold (default 50)
            int threshold = GetSheetCountThreshold();
            // The workbook's own reserved worksheets, named in TalmeVioWorksheetNames, are excluded
            // from the count.
            int sheetCount = _book.Worksheets.Count(ws => !Workbook.TalmeVioWorksheetNames.Contains(ws.Name));

            // With the default of 50, a workbook with 51 non-reserved sheets raises a warning.
            if (sheetCount > threshold)
            {
                var message = string.Format(TextResources.GetString("warningSheetCount"), sheetCount, threshold);
                _book.Warnings.Add(new WorkbookWarning(message, iconSheetCount));
                return true;
            }

            return false;
        }

        private const string iconSheetCount = "sheet";
        private const int DefaultSheetCountThreshold = 50;

        private void ClearSheetCountWarnings()
        {
            if (_book == null) return;
            _book.Warnings.RemoveAll(w => w.Icon == iconSheetCount);
        }

        private int GetSheetCountThreshold()
        {
            try
            {
                // Any exception falls back to 50.
                return ServiceProvider.Current.GetInstance<ILaunchDarklyFeatureService>().GetNumberFeatureValue("xl3.warnings.maxSheets", DefaultSheetCountThreshold);
            }
            catch { return DefaultSheetCountThreshold; }
        }

        public bool ClearWorkbookWarnings()
        {
            if (!AllowWarnings)
                return false;
            // Returns true only if at least one workbook-level warning was removed.
            return _book.Warnings.RemoveAll(w => w.Icon == IconWorkbook) > 0;
        }
    }
}
