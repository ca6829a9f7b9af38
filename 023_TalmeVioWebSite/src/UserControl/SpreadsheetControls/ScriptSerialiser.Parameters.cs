/*
 * Turns workbook state into plain lists, dictionaries, anonymous and expando objects for the
 * script serialiser: Dorrilia parameter bindings, parameter values, aspects, the last click
 * action, slicer panes and sheet tabs. Each method reads this.Book, and GetDorriliaParameters also
 * uses DataEngine; several return null when there is nothing to write. WriteChangedParameters has
 * a side effect: it clears each emitted parameter's change flag, so only the first call after a
 * change reports it. Slicer writers pass each slicer and its index to WriteSlicer or
 * WriteSlicerList.
 */
namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Script.Serialization;
    using TalmeVio.Collections;
    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.Repository;
    using TalmeVio.View.DimensionSlice;
    using TalmeVio.Web.Core;
    using TalmeVio.Web.Mvc.Model;
    using TalmeVio.Web.Mvc.View;
    using TalmeVio.Web.SpreadsheetFunctions;
    using ConnectionType = TalmeVio.Data.ConnectionType;

    public partial class ScriptSerialiser : ScriptSerialiserBase {

        /// <summary>
        /// Returns one anonymous object per cell parameter bound to a Dorrilia connection whose
        /// hierarchy lookup yields an ANA_ID. Parameters failing any check are skipped, and an
        /// exception outside the per-hierarchy lookup discards everything gathered and returns an
        /// empty list.
        /// </summary>
        private object GetDorriliaParameters() {
            List<object> dorriliaParameters = new List<object>();

            try {
                DataEngine de = this.DataEngine;

                // A missing book, parameter list or connection list gives an empty list rather
                // than null.
                if (this.Book?.Parameters == null || this.Book.Connections == null) {
                    return dorriliaParameters;
                }

                // ToDictionary throws on duplicate connection Ids; the outer catch then turns the
                // whole result into an empty list.
                var connectionLookup = this.Book.Connections.ToDictionary(c => c.Id);

                foreach (TalmeVio.Model.CellParameter cellParam in this.Book.Parameters.OfType<TalmeVio.Model.CellParameter>()) {
                    int connId = cellParam.ConnectionId;

                    // Id 0 means the parameter has no connection; unknown Ids and null entries are
                    // skipped as well.
                    if (connId == 0 || !connectionLookup.TryGetValue(connId, out Connection conn) || conn == null)
                        continue;

                    if (conn.Type != ConnectionType.Dorrilia) continue;

                    // Database and Cube become WorkspaceId and ModelId below, so both must be
                    // non-empty.
                    if (string.IsNullOrEmpty(conn.Database?.Value) || string.IsNullOrEmpty(conn.Cube?.Value)) {
                        this._logger.Information($"Connection {connId} has no valid Database/Cube value. Skipping.");
                        continue;
                    }

                    string workspaceId = conn.Database.Value;
                    string modelId = conn.Cube.Value;

                    string anaId = null;
                    string wdsDimId = null;

                    // Without a data engine or hierarchy name anaId stays null, and the check
                    // below drops the parameter.
                    if (de != null && !string.IsNullOrEmpty(cellParam.HierarchyUniqueName)) {
                        try {
                            // The hierProps indexer throws if ANA_ID or DIMENSION_TYPE is absent.
                            // Exceptions from GetWdsDimIdFromCdaDimId, including a short
                            // identifier or an unparsable DIMENSION_TYPE, are also raised inside
                            // this try.
                            var hierProps = de.GetHierProps(conn, cellParam.HierarchyUniqueName);
                            anaId = hierProps["ANA_ID"];
                            wdsDimId = this.GetWdsDimIdFromCdaDimId(anaId, hierProps);
                        }
                        catch (Exception ex) {
                            // If GetHierProps failed, anaId is still null and the parameter is
                            // skipped. If the failure came from GetWdsDimIdFromCdaDimId, anaId is
                            // already set, so the parameter is still added with a null WdsDimId.
                            this._logger.Information(ex, $"Failed to get HierProp for hierarchy '{cellParam.HierarchyUniqueName}' in connection {connId}. Falling back to unique name.");
                        }
                    }

                    // These property names become the serialised keys, so renaming them changes
                    // the output.
                    if (!string.IsNullOrEmpty(anaId)) {
                        dorriliaParameters.Add(new {
                            Name = cellParam.Name,
                            ConnectionId = connId,
                            WorkspaceId = workspaceId,
                            ModelId = modelId,
                            UniqueName = cellParam.HierarchyUniqueName,
                            AnaID = anaId,
                            WdsDimId = wdsDimId
                        });
                    }
                }

                this._logger.Debug($"GetDorriliaParameters completed: Retrieved {dorriliaParameters.Count} Dorrilia parameters for workbook '{this.Book?.Name ?? "Unknown"}'.");
            }
            catch (Exception ex) {
                this._logger.Error(ex, "GetDorriliaParameters failed. Returning empty list.");
                return new List<object>();
            }

            return dorriliaParameters;
        }

        /// <summary>
        /// Returns a fixed numeric string for DIMENSION_TYPE 1 whose sixth character is '3' or '4',
        /// and for DIMENSION_TYPE 2. Every other case returns cdaDimensionId unchanged. Example:
        /// type "1" with sixth character '4' gives "20000000004", while type "1" with '7' returns
        /// the identifier as is.
        /// </summary>
        private string GetWdsDimIdFromCdaDimId(string cdaDimensionId, Dictionary<string, string> hierProps) {

            //Default to the pass through value 
            string wdsDimId = cdaDimensionId;
            // Zero marks "no mapping" and is tested before returning.
            long wdsDimIdLong = 0;
            // hierProps now has all the details we need to determine the WDS dimension ID.

            // DIMENSION_TYPE for system lists is "1" and the sixth character of the dimension id is mapped as follows:
            // 3 -> 20000000003
            // 4 -> 20000000004
            // DIMENSION_TYPE "2" maps to 20000000012

            if (int.Parse(hierProps["DIMENSION_TYPE"]) == 1) {
                // Only the sixth character of the identifier picks the system-list value; an
                // identifier shorter than six characters throws here, and GetDorriliaParameters
                // catches that and returns an empty list for the whole workbook.
                switch (cdaDimensionId[5]) {
                    case '3':
                        wdsDimIdLong = 20000000003;
                        break;
                    case '4':
                        wdsDimIdLong = 20000000004;
                        break;
                    default:
                        break;
                }
            }
            // Types 1 and 2 are exclusive, so at most one block sets the value.
            if (int.Parse(hierProps["DIMENSION_TYPE"]) == 2) {
                wdsDimIdLong = 20000000012;
            }

            if (wdsDimIdLong != 0) {
                // Invariant culture keeps the digits free of locale formatting.
                wdsDimId = wdsDimIdLong.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return wdsDimId;
        }

        /// <summary>
        /// The flag requires both a configured SQL repository connection string and
        /// AllowUserAspects. The list stays empty when the book has no aspects and disallows user
        /// aspects. Otherwise it starts with a synthetic default entry whose Guid is Guid.Empty.
        /// </summary>
        private (bool hasWorkbookAspects, object aspectObj) WriteBookAspects() {
            bool hasWorkbookAspects = !string.IsNullOrEmpty(AppSettings.SQLRepositoryConnectionString) && this.Book.AllowUserAspects;
            object aspectListObj = new List<object>();
            // Union drops duplicates by default equality, so an aspect present in both collections
            // is listed once.
            List<WorkbookAspect> aspList = this.Book.WorkbookAspects.Union(this.Book.UserAspects).ToList();

            if (aspList.Count > 0 || this.Book.AllowUserAspects) {
                // Inserted at index 0 so the default entry is listed first.
                aspList.Insert(0, new WorkbookAspect() { Guid = Guid.Empty, Name = TalmeVio.Resources.TextResources.GetString("defaultAspect") });

                // We use a different method for retrieving the default aspect because book.DefaultAspect may be custom and not available to display to the user
                Guid defaultGuid = (this.Book.UserAspects.DefaultAspect != Guid.Empty) ? this.Book.UserAspects.DefaultAspect : this.Book.WorkbookAspects.DefaultAspect;

                foreach (WorkbookAspect aspect in aspList) {
                    dynamic aspObj = new System.Dynamic.ExpandoObject();
                    aspObj.guid = aspect.Guid.ToString();
                    aspObj.name = aspect.Name;
                    // Flags are written as 1 or 0 integers, not booleans.
                    aspObj.isSelected = this.Book.ActiveAspect == aspect ? 1 : 0;
                    aspObj.isUserAspect = this.Book.UserAspects.Contains(aspect) ? 1 : 0;
                    // When neither collection has a default Guid, defaultGuid is Guid.Empty, so
                    // the synthetic entry is the one marked default.
                    aspObj.isDefault = defaultGuid == aspect.Guid ? 1 : 0;
                    ((List<object>)aspectListObj).Add(aspObj);
                }
            }

            return (hasWorkbookAspects, aspectListObj);
        }

        /// <summary>
        /// Returns null here; a subclass can override it to supply dashboard data.
        /// </summary>
        protected virtual object WriteDashboardInit() {
            return null;
        }


        /// <summary>
        /// Picks one action type from the book's last action info in a fixed priority, XL3 link
        /// first. Only the XL3 link case fills args; the others send null args, and with no click
        /// info the method returns null.
        /// </summary>
        private object WriteLastAction() {
            string actionType = null;
            object[] args = null;

            if (this.Book.LastActionInfo.XL3LinkClickInfo != null) {
                ActionInfo.XL3LinkInfo cmi = this.Book.LastActionInfo.XL3LinkClickInfo;
                actionType = "PostActivateXL3Link";
                Dictionary<string, object> dict = new Dictionary<string, object>();

                if (cmi.Link.Cells != null && cmi.Link.Values != null) {
                    // Pairs cells with values up to the shorter array, so 3 cells and 2 values
                    // give two entries. A repeated cell name keeps its later value.
                    for (int i = 0; i < cmi.Link.Cells.Length && i < cmi.Link.Values.Length; i++) {
                        object val = cmi.Link.Values[i];
                        dict[cmi.Link.Cells[i]] = val;
                    }
                }

                // The arguments are positional, in order: link location address, link target, link
                // type as int, then the cell-to-value map.
                args =
                    new object[] {
                        cmi.LinkLocation.GetAddress(true, true, true),
                        cmi.Link.LinkTo,
                        (int)cmi.Link.LinkType,
                        dict
                    };
            }
 else if (this.Book.LastActionInfo.MapLayerClickInfo != null) {
                actionType = "PostActivateMapLink";
            }
 else if (this.Book.LastActionInfo.GridClickInfo != null) {
                actionType = "PostActivateGridLink";
            }
 else if (this.Book.LastActionInfo.SmallMultipleClickInfo != null) {
                actionType = "PostActivateSmallmultipleLink";
            }
 else if (this.Book.LastActionInfo.TreemapClickInfo != null) {
                actionType = "PostActivateTreemapLink";
            }
 else if (this.Book.LastActionInfo.LinkInfo != null) {
                actionType = "PostActivateLink";
            }

            if (actionType == null) {
                return null;
            }

            return new Dictionary<string, object> { { "type", actionType }, { "args", args } };
        }

        /// <summary>
        /// Emits only changed cell parameters and resets each flag right after reading it. It
        /// returns null rather than an empty dictionary when nothing changed.
        /// </summary>
        private object WriteChangedParameters() {
            Dictionary<string, object> changedParams = new Dictionary<string, object>();
            foreach (Parameter p in this.Book.Parameters) {
                // Uses the Mvc CellParameter type, not the Model one used in
                // GetDorriliaParameters; parameters of other types are skipped.
                TalmeVio.Web.Mvc.Model.CellParameter cp = p as TalmeVio.Web.Mvc.Model.CellParameter;
                if (cp != null && cp.Changed) {
                    changedParams[cp.Name] = this.WriteParameterValue(cp);
                    cp.ResetChangeState();
                }
            }
            return changedParams.Any() ? changedParams : null;
        }

        /// <summary>
        /// Writes every cell parameter, leaves change flags untouched, and returns an empty
        /// dictionary rather than null.
        /// </summary>
        private object WriteParameterValues() {
            Dictionary<string, object> paramVals = new Dictionary<string, object>();
            foreach (Parameter p in this.Book.Parameters) {
                TalmeVio.Web.Mvc.Model.CellParameter cp = p as TalmeVio.Web.Mvc.Model.CellParameter;
                if (cp != null) {
                    paramVals[cp.Name] = this.WriteParameterValue(cp);
                }
            }

            return paramVals;
        }

        /// <summary>
        /// Collapses to a scalar only for exactly one value on a valid single-cell range. One value
        /// on a two-cell range still returns the array, and a null value array is returned as null.
        /// </summary>
        private object WriteParameterValue(TalmeVio.Web.Mvc.Model.CellParameter cp) {
            object[] vals = cp.CurrentValue;
            if (vals != null && vals.Length == 1 && cp.Range != null && cp.Range.IsValid && cp.Range.Count == 1) {
                return vals[0];
            }
            else {
                return vals;
            }

        }

        private object WriteWorkbookDimensionSlicersVisibleInit(Worksheet sheet) {
            // Returns null, not an empty dictionary, when the workbook has no slicers.
            if (this.Book.DimensionSlicers.Count == 0) {
                return null;
            }
            // Keys are slicer Guid strings, and ToDictionary throws if two slicers share one.
            return this.Book.DimensionSlicers.ToDictionary(wbds => wbds.Slicer.Guid.ToString(), wbds => wbds.IsVisibleOnSheet(sheet.Name));
        }

        /// <summary>
        /// Builds the workbook slicer pane: its visibility, dock position, pixel size and one entry
        /// per workbook slicer.
        /// </summary>
        private object WriteWorkbookDimensionSlicersInit(Worksheet sheet) {
            WorkbookDimensionSlicerBuilder workbookSlicerBuilder = new WorkbookDimensionSlicerBuilder(this.Book);
            TalmeVio.Web.Mvc.Model.WorkbookDimensionSlicerCollection slicers = (TalmeVio.Web.Mvc.Model.WorkbookDimensionSlicerCollection)this.Book.DimensionSlicers;

            // need to define a default size for the slicer pane too, in case the pane contains no slicers
            // Use the sizes pushed into the workbook settings
            slicers.SetDpi(this.Book.WindowInfo.Dpi);
            // The default size and Right dock are used when the dock position is Unknown.
            System.Drawing.Size size = TalmeVio.Model.WorkbookDimensionSlicerCollection.DefaultSize;
            DockPositions dockPosition = DockPositions.Right;

            if (this.Book.DimensionSlicers.DockPosition != DockPositions.Unknown) {
                dockPosition = this.Book.DimensionSlicers.DockPosition;
                System.Drawing.Size rawsize = slicers.SizeWithoutAdornments;
                // The stored size is in points and is converted to pixels; the int cast truncates,
                // so 150.7 becomes 150.
                size = new System.Drawing.Size((int)this.Book.WindowInfo.PointToPixel(rawsize.Width), (int)this.Book.WindowInfo.PointToPixel(rawsize.Height));
            }

            bool slicerPaneIsVisible = workbookSlicerBuilder.IsVisibleOnSheet(sheet.Name);
            // An original parameter named xl3slicerpanevisible, in any case, overrides the
            // builder's visibility. Any value other than "true", ignoring case, hides the pane.
            Parameter paneVisibleParam = this.Book.OriginalParameters.FirstOrDefault(p => p.Name.ToLower() == "xl3slicerpanevisible");
            if (paneVisibleParam != null) {
                slicerPaneIsVisible = paneVisibleParam.Value.ToLower() == "true";
            }
            List<object> slicerList;
            // slicerList is assigned inline, so the loop below fills the same list held in the
            // dictionary.
            Dictionary<string, object> slicerPane = new Dictionary<string, object> { { "visible", slicerPaneIsVisible }, { "dockPosition", (int)dockPosition }, { "size", TalmeVio.JavaScript.ToJavaScript(size) }, { "Slicers", slicerList = new List<object>() } };

            for (int i = 0; i < this.Book.DimensionSlicers.Count; i++) {
                // Each workbook slicer is cast to the Mvc DimensionSlicer type, and i is its
                // position in the workbook collection.
                TalmeVio.Web.Mvc.Model.DimensionSlicer slicer = (TalmeVio.Web.Mvc.Model.DimensionSlicer)this.Book.DimensionSlicers[i].Slicer;
                slicerList.Add(this.WriteSlicer(slicer, i));
            }

            return slicerPane;
        }

        private List<object> WriteDimensionSlicersInit(Worksheet sheet) {
            List<object> sliceObjs = new List<object>();
            // Indexes restart at zero for each sheet.
            for (int i = 0; i < sheet.DimensionSlicers.Count; i++) {
                TalmeVio.Web.Mvc.Model.DimensionSlicer ws = (TalmeVio.Web.Mvc.Model.DimensionSlicer)sheet.DimensionSlicers[i];
                sliceObjs.Add(this.WriteSlicer(ws, i));
            }
            return sliceObjs;
        }

        private List<object> WriteDimensionSlicerListsInit(Worksheet sheet) {
            List<object> slicerListObjs = new List<object>();
            for (int i = 0; i < sheet.DimensionSlicerLists.Count; i++) {
                TalmeVio.Web.Mvc.Model.DimensionSlicerList ws = (TalmeVio.Web.Mvc.Model.DimensionSlicerList)sheet.DimensionSlicerLists[i];
                slicerListObjs.Add(this.WriteSlicerList(ws, i));
            }
            return slicerListObjs;
        }

        /// <summary>
        /// Writes one entry per WebSheet, whose index matches its position in Book.WebSheets.
        /// </summary>
        private object WriteSheetsArray() {
            List<object> sheetsList = new List<object>();
            for (int i = 0; i < this.Book.WebSheets.Count; i++) {
                WebSheet ws = this.Book.WebSheets[i];
                // The SpreadsheetGear sheet is looked up by the web sheet's name.
                SpreadsheetGear.ISheet igSheet = this.Book.Workbook.Sheets[ws.Name];
                string sheetTabColor = System.Drawing.ColorTranslator.ToHtml(igSheet.Tab.Color.ToNetColor());
                // The text colour is white or black, chosen by GetTabUseWhiteTextFromIndex from
                // the tab colour index plus one.
                string fontTabColor = TalmeVio.Web.ExcelConstants.GetTabUseWhiteTextFromIndex(igSheet.Tab.ColorIndex + 1) ? "#FFFFFF" : "#000000";
                // Sheets rejected by IsAllowableSheet are treated as hidden whatever their own
                // setting. Only SheetVisibility.Visible makes visible true below.
                SpreadsheetGear.SheetVisibility vis = WebRendererWS.IsAllowableSheet(ws.Name) ? igSheet.Visible : SpreadsheetGear.SheetVisibility.Hidden;

                dynamic sheetObj = new System.Dynamic.ExpandoObject();
                sheetObj.index = i;
                sheetObj.name = ws.Name;
                sheetObj.visible = vis == SpreadsheetGear.SheetVisibility.Visible;
                sheetObj.bgcolor = sheetTabColor;
                sheetObj.color = fontTabColor;
                sheetObj.isdashboard = ws.IsDashboard;

                sheetsList.Add(sheetObj);
            }

            return sheetsList;
        }
    }
}
