/*
 * Builds the client-side state for a workbook view as a dynamic ExpandoObject. It has a root
 * `script` object and a nested `props` object, filled from the book, its active sheet and the
 * serialiser's saved state. Book-level settings such as title, culture separators, permissions,
 * refresh timing and multisheet options are written only when WriteBookLevelScript is set.
 * Otherwise only the sheet list is rewritten, in "UpdateSheetTabs" mode. Charts, treemaps and
 * repeaters are gathered from the active sheet plus every sheet reached through a valid visible
 * viewport. Grids, tables, pagers and slicers come from the active sheet or m_ssvState.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Runtime;

using TalmeVio;
using TalmeVio.Controller;
using static TalmeVio.Data.Connection;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Collections;
using Newtonsoft.Json;
using TalmeVio.Resources;
using TalmeVio.Web.Extensions;
using TalmeVio.Model.Charting;
using System.Dynamic;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    public partial class ScriptSerialiser : ScriptSerialiserBase
    {
        #region Protected Methods

        /// <summary>
        /// Each call also takes any pending Messages and clears them, so a second call for the same
        /// state returns no messages.
        /// </summary>
        protected object WriteScript()
        {
            dynamic script = new ExpandoObject();
            dynamic props = new ExpandoObject();
            // props is attached before it is filled, so every later assignment to props appears
            // under script.props through the same reference.
            script.props = props;

            // Used only for the unread comment count further down.
            TalmeVio.Web.Repository.Repository repository = new TalmeVio.Web.Repository.Repository();

            //Preset the Active sheet
            var activeSheet = Book.ActiveWebSheet;
            // The active sheet goes in first so it is always represented, even when no viewport
            // points back to it.
            var representedWebSheets = new List<WebSheet> {Book.ActiveWebSheet};

            // Make sure we serialise the sheets that we want to draw based on the viewports which have been created
            foreach (var viewport in Book.ActiveWebSheet.VisibleViewports)
            {
                // This check ensures we only ever serialise a sheet once
                if (viewport.Range != null && viewport.Range.IsValid &&  !representedWebSheets.Contains(viewport.Range.Worksheet))
                {
                    // Range must be non-null and valid, and a sheet already in the list is
                    // skipped, so a sheet reached by two viewports is added once.
                    representedWebSheets.Add((WebSheet)viewport.Range.Worksheet);
                }
            }

            if (WriteBookLevelScript)
            {
                // The display name is resolved for the workbook's current culture, with
                // PublicationInfo.Name passed alongside it.
                var bookName = ((Workbook)Book).PublicationDetails.GetName(((Workbook)Book).CurrentCulture, Book.PublicationInfo.Name);

                // Book level script tags
                props.ReportTitle = bookName;
                props.ReportDescription = Book.PublicationInfo.Description;

                // When FilePath is null, ReportPath is not set at all, so the client sees a
                // missing property rather than a null.
                if (((Workbook)Book).FilePath != null)
                {
                    props.ReportPath = ((Workbook)Book).FilePath;
                }
                // Published only for a non-null, non-empty path, so an empty path still sets
                // ReportPath to "" but reports unpublished.
                props.ReportPublished = !String.IsNullOrEmpty(((Workbook)Book).FilePath);

                props.ReportHasCharts = Book.ActiveWebSheet.Charts.Count > 0;

                props.RenderMode = (int)this.RenderMode;
                props.ReadOnly = Book.ReadOnly;
                props.CloseCopies = Book.WindowInfo.CloseCopiesWhenOpened;
                props.Target = Book.WindowInfo.Target;
                props.Tenant = ((Workbook)Book).Tenant;

                props.Permissions = this.WriteBookPermissions();

                // ChangeColour is left out entirely when no writeback colour is set.
                if (((Workbook)Book).WritebackOptions.ChangedColour != Color.Empty)
                {
                    props.ChangeColour = ColorTranslator.ToHtml(((Workbook)Book).WritebackOptions.ChangedColour);
                }

                // Separators come from the workbook's culture, not the server thread's. For de-DE
                // that gives "." for thousands and "," for decimals.
                NumberFormatInfo nfi = ((Workbook)Book).CurrentCulture.NumberFormat;
                props.CurrencySymbol          = nfi.CurrencySymbol;
                props.ThousandSeparator       = nfi.NumberGroupSeparator;
                props.DecimalPoint            = nfi.NumberDecimalSeparator;

                script.Connections  = this.GetConnectionStrings();

                props.TabID         = Book.Guid.ToString();

                props.SlicerHideBorder = ((Workbook)Book).DimensionSlicers.HideBorder;

                props.AutoRefreshFrequency         = ((Workbook)Book).PublicationOptions.AutoRefreshFrequency;
                // Seconds maps to a multiplier of 1 and any other unit to 60. A frequency of 5
                // with a non-seconds unit therefore pairs 5 with 60.
                props.RefreshFrequencyMultiplier   = ((Workbook)Book).PublicationOptions.RefreshFrequencyUnit == DateTimeIntervalType.Seconds ? 1 : 60; 

                //MULTISHEET functionality
                props.MultisheetEnablePrint = ((Workbook)Book).PublicationOptions.MultisheetEnablePrint;
                props.MultisheetEnableSaveToExcel = ((Workbook)Book).PublicationOptions.MultisheetEnableSaveToExcel;

                string multisheetName = ((Workbook)Book).PublicationOptions.MultisheetNameOverride;
                // An override made only of whitespace counts as unset and falls back to the
                // resource string.
                if (String.IsNullOrWhiteSpace(multisheetName))
                {
                    multisheetName = TextResources.GetString("MultisheetDefaultName");
                }

                props.MultisheetName = multisheetName;

                {
                    //Workbook has 1 single list of sheets                
                    props.Sheets      = this.WriteSheetsArray();
                    // A full book write asks the client to create tabs; the else branch only
                    // updates them.
                    script.SheetsMode  = "CreateSheetTabs";

                    bool workbookHasGrids = false;
                    // Scanning stops at the first sheet with at least one grid.
                    foreach (WebSheet eachSheet in Book.WebSheets)
                    {
                        if (eachSheet.Grids.Count > 0)
                        {
                            workbookHasGrids = true;
                            break;
                        }
                    }
                    props.BookHasGrids = workbookHasGrids;

                    script.WorkbookDimensionSlicerBackgroundColor = ((Workbook)Book).DimensionSlicers.BackgroundColor.ToHtml();
                }
            }
            else
            {
                // Without book-level script, only the sheet list and update mode are sent.
                props.Sheets = this.WriteSheetsArray();
                script.SheetsMode  = "UpdateSheetTabs";
            }

            // This should be done even if the tabs are not displayed ( the user might just not want the tabs until running again :) )
            script.WebStyles       = this.WriteWebStyles();

            // When saving parameters is not allowed, null is written explicitly rather than
            // leaving the property out.
            if (((Workbook)Book).Permissions.IsPermissionAllowed(BookPermissions.SaveParameters, false))
            {
                props.ReportPathWithParameters = Book.GetReportUrlPathWithParameters();
            }
            else
            {
                props.ReportPathWithParameters = null;
            }

            // The first tuple item controls whether users may set aspects; the second is the
            // aspect list itself.
            var (setAspects, aspects) = WriteBookAspects();
            props.Aspects       = aspects;
            props.AllowUserAspects = setAspects;

            //Report Comments
            props.BookComments = new Dictionary<String, Object>()
            {
                { "unreadcount", repository.GetWorkbookUnreadComments(((Workbook)Book).FilePath).Count }
            };
            props.DataEntryEnabled = ((Workbook)Book).DataEntryOptions.EnableDataEntry;
            // Both validation flags are forced false whenever data entry is disabled, whatever the
            // stored flags say.
            props.IsWorkbookValidated = ((Workbook)Book).DataEntryOptions.EnableDataEntry && ((Workbook)Book).DataEntryOptions.IsWorkbookValidated;
            props.IsWorkbookSoftValidated = ((Workbook)Book).DataEntryOptions.EnableDataEntry && ((Workbook)Book).DataEntryOptions.IsWorkbookSoftValidated;
            // Undo/redo state is written only when the controller is a WebBookController;
            // otherwise CanUndo and CanRedo are absent.
            if (_mvcBook.Controller is WebBookController controller)
            {
                controller.GetCanDos(out bool canUndo, out bool canRedo);
                props.CanUndo = canUndo;
                props.CanRedo = canRedo;
            }

            // Server event trigger
            props.ServerEvent = new Dictionary<String, Object>()
            {
                { "name", Book.LastActionInfo.ServerEvent },
            };

            // Unlike ServerEvent above, this passes the whole LastActionInfo object.
            props.LastActionInfo = Book.LastActionInfo;
            script.StateID = StateID;

            // IndexOf returns -1 if the active sheet is not in WebSheets.
            script.ActiveSheetIndex = Book.WebSheets.IndexOf(Book.ActiveWebSheet);

            props.DisplayWorkbookTabs = Book.Workbook.WindowInfo.DisplayWorkbookTabs;
            props.DisplayHorizontalScrollBar = Book.Workbook.WindowInfo.DisplayHorizontalScrollBar;
            props.DisplayVerticalScrollBar = Book.Workbook.WindowInfo.DisplayVerticalScrollBar;

            // activeSheet was captured at the start, so every per-sheet value below refers to that
            // same sheet.
            props.SheetBackColor = ColorTranslator.ToHtml(activeSheet.BackColor);
            
            //Extract full formula, link, hyperlink, and comment sets from grids on page
            var (fff, vlc, vc) = WriteSpecialCellJS(activeSheet);
            script.FormulaCells = fff;
            script.LinkCells = vlc;
            script.CommentCells = vc;

            // Grids and tables come from the saved state m_ssvState, not directly from the sheet.
            script.Grids = this.WriteGridInit(m_ssvState.Grids);
            script.Tables = this.WriteTableInit(m_ssvState.Tables);
            script.Maps = this.WriteMapsInit(activeSheet.Maps);
            
            if (WriteBookLevelSlicers)
            {
                // Workbook slicers are written only when WriteBookLevelSlicers is set, but their
                // visibility is always rewritten below.
                script.WorkbookSlicers = this.WriteWorkbookDimensionSlicersInit(activeSheet);
            }

            //this slicer setup needs to be done every time the active sheet changes
            script.WorkbookDimensionSlicersVisibleInit = this.WriteWorkbookDimensionSlicersVisibleInit(activeSheet);
            script.Slicers = this.WriteDimensionSlicersInit(activeSheet);
            script.SlicerLists = this.WriteDimensionSlicerListsInit(activeSheet);


            // Extract and write out all the small multiples, businesscharts and treemaps on the current worksheets
            var allSmallMultiples = representedWebSheets.SelectMany(s => ((Worksheet)s).SmallMultipleCharts.Concat(WebRenderer.GetViewportSmallMultipleCharts(s)), (s, smc) => smc).Distinct();
            var smallMulitples    = allSmallMultiples.Where(smc => !smc.UseNewSmallMultiples);
            var newSmallMultiples = allSmallMultiples.Where(smc => smc.UseNewSmallMultiples);

            // Business charts and treemaps follow the same sheet-plus-viewport gathering and
            // de-duplication as small multiples.
            var businessCharts = representedWebSheets.SelectMany(s => s.BusinessCharts.Concat(WebRenderer.GetViewportBusinessCharts(s)), (s, smc) => smc).Distinct();
            var treemaps       = representedWebSheets.SelectMany(s => s.Treemaps.Concat(WebRenderer.GetViewportTreemaps(s)), (s, tree) => tree).Distinct();
            // Repeaters are taken only from each sheet's own collection, without viewport lookup
            // or Distinct.
            var repeaters      = representedWebSheets.SelectMany(s => s.Repeaters, (s, repeat) => repeat);

            // Power BI reports, dashboards and tiles are combined as DisplayObject and come from
            // the active sheet only.
            var powerbis       = activeSheet.PowerBIReports.Cast<DisplayObject>()
                                .Concat(activeSheet.PowerBIDashboards)
                                .Concat(activeSheet.PowerBITiles);

            script.SmallMultiples    = WriteSmallMultiplesInit(smallMulitples);
            script.NewSmallMultiples = WriteNewSmallMultiplesInit(newSmallMultiples);

            script.BusinessCharts = WriteBusinessChartsInit(businessCharts);
            script.Treemaps       = WriteTreemapsInit(treemaps);
            script.Repeaters      = WriteRepeatersInit(repeaters);

            // One call returns both the token and the per-object info.
            var (pbiToken, pbiInfo) = WritePowerBIInit(powerbis);
            script.PbiToken = pbiToken;
            script.PowerBIs = pbiInfo;

            // Union already removes duplicates between sheet pagers and saved-state pagers.
            script.Pagers = this.WritePagersInit(activeSheet.Pagers.Union(m_ssvState.Pagers).Distinct());
            
            script.ViewportsWithTriggers = this.WriteViewportsWithTriggerInit(GetVisibleViewportWithTriggers(activeSheet));

            script.Dashboard = this.WriteDashboardInit();

            script.LastAction = this.WriteLastAction();
            script.ChangedParameters = this.WriteChangedParameters();
            props.ParametersAndValues = this.WriteParameterValues();
            props.DorriliaParameters = this.GetDorriliaParameters();

            // The null-conditional check treats a null Messages like an empty one. After handing
            // them over, the field is nulled so they are sent only once.
            if (Messages?.Count > 0)
            {
                props.Messages = Messages;
                Messages = null;
            }

            // The virtualized grid state is attached only when it holds at least one grid.
            if (m_ssvState.VirtualizedGrid.Grids.Count > 0)
            {
                script.VirtualizedGrid = m_ssvState.VirtualizedGrid;
            }

            return script;
        }

        #endregion
    }
}
