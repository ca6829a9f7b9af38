using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Reflection;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Checks a book's version history information when the book is loaded and modifies it with feature upgrades when there are new versions
    /// </summary>
    public class VersionController
    {
        private TalmeVioLogger _logger;
        private Workbook _book;

        public VersionController(Workbook book)
        {
            this._logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            this._book = book;
        }
        /// <summary>
        /// A newer book only logs a warning and still runs through every feature check, whose
        /// fixers apply only to books older than their version.
        /// </summary>
        public void CheckForUpgrade()
        {
            Version v = Assembly.GetVersion();
            _logger.Debug("VersionController.CheckForUpgrade called for book of version {bookVersion}, current version is {currentVersion}", _book.VersionSavedBy, v);
            if (v < _book.VersionSavedBy)
            {
                _logger.Warning("Loading workbook in a previous version. Book version is {bookVersion}, current version is {currentVersion}.", _book.VersionSavedBy, v);
            }

            CheckFeature(CheckTemplateTablesClientCalculations, new Version(10, 0, 158, 0));
            CheckFeature(CheckAddCalculatedMembersForTalmeVioMdxReportObjects, new Version(10, 0, 158, 0));
            CheckFeature(CheckGridWritebackFormatting, new Version(2305, 0, 0, 0));
            CheckFeature(CheckTemplateTablesFilterAggregationFunction, new Version(2307, 0, 0, 0)); // 2307.0.0.0 - Only allow a single member selection for PLW Template Paging Filters
            CheckFeature(CheckGridBoolRendering, new Version(2409, 0, 0, 0));
            CheckFeature(CheckFcrDefaultMemberForEmptySelections, new Version(2603, 0, 0, 0));

            // A version of int.MaxValue makes this fixer run on every load, so template tables
            // always have data entry switched off.
            CheckFeature(CheckTemplateTablesDataEntry, new Version(int.MaxValue, 0, 0, 0));

            // Apply changes that do not depend on version or configuration
            WorkbookWarningsController warningsController = new WorkbookWarningsController(_book);
            warningsController.DetectWorkbookWarnings();

        }
        /// <summary>
        /// The fixer runs only when the book was saved by a version strictly below the required
        /// one. Books saved at or above that version are left unchanged.
        /// </summary>
        private void CheckFeature(System.Action featureFixer, Version requiredVersion)
        {
            _logger.Debug("CheckFeature {feature}, requires version {currentVersion}", featureFixer.Method.Name, requiredVersion);
            if (_book.VersionSavedBy < requiredVersion)
            {
                _logger.Debug("Running {feature}", featureFixer.Method.Name);
                featureFixer();
            }
        }

        // 10.0.158.0 PLW templates - Need to remove client calculations from workbooks because they are inappropriate and potentially harmful to future PLW design
        private void CheckTemplateTablesClientCalculations()
        {
            foreach (Table table in _book.FindTables(_ => true))
            {
                if (table.HasBusinessTableTemplate)
                {
                    table.ClientCalculations.Clear();
                }
            }
        }

        // 10.0.158.0 Add calculated members to Reports (TalmeVio MDX)
        private void CheckAddCalculatedMembersForTalmeVioMdxReportObjects()
        {
            // These are the connection IDs that have at least one non-empty session calculation
            // set.
            HashSet<int> connsWithCalcs = _book.SessionCalculations
                .Where(calcs => calcs.Any())
                .Select(calcs => calcs.ConnectionID)
                .ToHashSet();


            // Only MDX reports on connections with session calculations get calculated members
            // excluded on all axes.
            foreach (var report in _book.ReportObjects.Where(r => IsTalmeVioMdx(r.Connection)))
            {
                report.Axes.ForEach(ax => ax.ExcludeCalcMembers = true);
            }

            // This assumes every report has a non-null Connection.
            bool IsTalmeVioMdx(Connection conn) => conn.Type.IsTalmeVioMultidimensional() &&
                    connsWithCalcs.Contains(conn.Id);
        }

        // 2305.0.0.0 Add setting to report object properties to optionally – cell highlight writeback members
        private void CheckGridWritebackFormatting()
        {
            var grids = _book.Worksheets.SelectMany(ws => ws.Grids);
            foreach (var grid in grids)
            {
                if (grid.WritebackOptions.AllowWriteback)
                    grid.WritebackOptions.HighlightMembers = true;
            }
        }

        // PLW Templates - Disable data entry for tables which have a business table template
        private void CheckTemplateTablesDataEntry()
        {
            foreach (Table table in _book.FindTables(_ => true))
            {
                if (table.HasBusinessTableTemplate)
                {
                    // New Table Template check - Data entry should be false for existing Templates when user loads in a WB of an older version  
                    table.EnableDataEntry = false;
                }
            }
        }

        // 2307.0.0.0 PLW Templates - Only allow a single member selection for PLW Template Paging Filters
        private void CheckTemplateTablesFilterAggregationFunction()
        {
            foreach (Table table in _book.FindTables(_ => true))
            {
                if (table.HasBusinessTableTemplate)
                {
                    foreach (var dimension in table.Report.Axes[Axes.Filters].Dimensions)
                    {
                        dimension.AggregateFunction = AggregateTypes.None;
                    }
                }
            }
        }

        // 2409.0.0.0 Include Boolean as a rendering engine option - Set up existing reports for LordanorCR
        private void CheckGridBoolRendering()
        {
            // This overwrites any existing boolean render type on every grid in the book, and each
            // grid's Report.Connection must be non-null.
            foreach (Grid grid in _book.FindGrids(_ => true))
            {
                Grid.BooleanRenderTypes booleanRenderType;
                if (grid.Report.Connection.Type == ConnectionType.SessionCalcsLordanorCRMeasuresOnly)
                {
                    // For LordanorCR connections, default to GridBool
                    booleanRenderType = Grid.BooleanRenderTypes.Boolean;
                }
                else
                {
                    // For all other connections, use the default rendering
                    booleanRenderType = Grid.BooleanRenderTypes.Int;
                }

                grid.BooleanRenderType = booleanRenderType;
            }
        }

        // 2603.0.0.0 Add option to use default member or empty selection handling for LordanorCR
        private void CheckFcrDefaultMemberForEmptySelections()
        {
            // Existing Lordanor reports keep the old empty-selection behaviour by explicitly
            // turning the new option off.
            foreach (var rep in _book.ReportObjects.Where(r => r.Connection.Type.IsLordanor()))
            {
                rep.UseDefaultMemberForEmptySelections = false;
            }
        }
    }
}
