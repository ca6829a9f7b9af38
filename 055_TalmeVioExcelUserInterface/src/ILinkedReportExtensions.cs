/*
 * Builds display captions for linked reports and selection items in an Excel workbook. A caption
 * the user set always wins. Otherwise the report's concrete type chooses how a caption is derived
 * from its place in the workbook. Slicers, small multiple charts and treemaps are found by
 * scanning each worksheet's OLE objects for an ActiveX control with the same Guid, then by the
 * layout of the dashboard that holds them. Tables and query generators are named from their own
 * cell position. When nothing locates the report, its own Caption is returned.
 */
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Excel.Model;
using TalmeVio.Model;

using System;

using TalmeVio.Resources;

using System.Linq;
using TalmeVio.Data.ReportDefinition;
using _Excel = Microsoft.Office.Interop.Excel;

using System.Collections.Generic;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Collections;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Model.Worksheet;
using SmallMultipleChart = TalmeVio.Excel.Model.SmallMultipleChart;
using Tuple = System.Tuple;

namespace TalmeVio.Excel.UserInterface
{
    public static class ILinkedReportExtensions
    {
        /// <summary>
        /// Unrecognised report types also end up with Caption, through the location-based path.
        /// </summary>
        public static string GetCaption(this ILinkedReport linkedReport, Workbook workbook)
        {
            if (linkedReport.HasUserDefinedCaption)
                return linkedReport.Caption;

            return linkedReport.GetExcelLocationBasedCaption(workbook);
        }

        /// <summary>
        /// The item's caption; a slicer's selection is named after the slicer, as it is placed in the workbook.
        /// </summary>
        public static string GetCaption(this SelectionItem item, Workbook workbook)
        {
            // The pattern also guards against a null Slicer. Without a slicer, the item is
            // captioned by the general view-layer extension, which knows nothing of workbook
            // placement.
            if (item is DimensionSlicerSelectionItem dssi && dssi.Slicer != null)
                return dssi.Slicer.GetCaption(workbook);
            return TalmeVio.View.SelectionItemExtensions.GetCaption(item);
        }

        private static string GetExcelLocationBasedCaption(this ILinkedReport linkedReport, Workbook workbook)
        {
            // The checks run in order, so a report matching several of these types takes the first
            // branch that matches.
            if (linkedReport is DimensionSlicer ds)
            {
                return GetExcelLocationBasedCaptionForDimensionSlicer(ds, workbook);
            }
            else if (linkedReport is Grid grid)
            {
                return GetExcelLocationBasedCaptionForGrid(grid, workbook);
            }
            else if (linkedReport is SmallMultipleChart smc)
            {
                return GetExcelLocationBasedCaptionForSmallMultipleChart(smc, workbook);
            }
            else if(linkedReport is Treemap treemap)
            {
                return GetExcelLocationBasedCaptionForTreemap(treemap, workbook);
            }
            else if (linkedReport is Table table)
            {
                // Tables and query generators are captioned from their stored Position only,
                // without asking Excel where the object sits.
                return GetExcelLocationBasedCaptionForIEmbeddedObject(table, TextResources.GetString("TableCaptionFormat"));
            }
            else if (linkedReport is QueryGenerator qg)
            {
                return GetExcelLocationBasedCaptionForIEmbeddedObject(qg, TextResources.GetString("QueryGeneratorCaptionFormat"));
            }

            return linkedReport.Caption;
        }

        private static string GetExcelLocationBasedCaptionForDimensionSlicer(DimensionSlicer dimensionSlicer, Workbook workbook)
        {
            string location;
            // A slicer registered at workbook level is labelled with the localized "Workbook"
            // text, and the OLE search is skipped.
            if (workbook.DimensionSlicers.Any(ds => ds.Slicer == dimensionSlicer))
            {
                location = TextResources.GetString("Workbook");
            }
            else
            {
                location = GetExcelLocationBasedCaptionForOleObject<DimensionSlicer, IDimensionSlicer>(
                    dimensionSlicer,
                    Worksheet.GetSlicers,
                    IsThisDimensionSlicer,
                    workbook,
                    "DimensionSlicerCaptionFormat");
            }

            // Append the name of selected hierarchies (and measure in case of SQL)
            switch (dimensionSlicer.DataSourceType)
            {
                case DataSourceTypes.Cube:
                    // For cube sources, only the first dimension on the Filters axis names the
                    // slicer. If there is none, the literal "No hierarchy" is appended.
                    var dimension = dimensionSlicer.Report.Axes[TalmeVio.Data.ReportDefinition.Axes.Filters].Dimensions.FirstOrDefault();
                    return $"{location} - {dimension?.Caption ?? "No hierarchy"}";

                case DataSourceTypes.Tabular:
                    if (dimensionSlicer.Query is TabularReport report && report.SelectColumns.Count > 0)
                    {
                        // The last selected column is the one named in the caption.
                        Column col = report.SelectColumns[report.SelectColumns.Count - 1];
                        return $"{location} - {col.Caption}";
                    }
                    // A tabular slicer whose Query is not a TabularReport, or has no selected columns, keeps the bare location.
                    break;
            }

            return location;
        }

        /// <summary>
        /// Serves as the isThisOleObject predicate, matching an OLE control to the slicer by Guid.
        /// </summary>
        private static bool IsThisDimensionSlicer(ILinkedReport dimensionSlicer, IDimensionSlicer oleObjectObject) => oleObjectObject.Guid == dimensionSlicer.Guid;

        private static string GetExcelLocationBasedCaptionForGrid(Grid grid, Workbook workbook)
        {
            return grid.Caption;
        }

        private static string GetExcelLocationBasedCaptionForSmallMultipleChart(SmallMultipleChart smallMultipleChart, Workbook workbook)
        {
            return GetExcelLocationBasedCaptionForOleObject<TalmeVio.Model.SmallMultipleChart, ViewModel.Interfaces.ISmallMultipleChart>(
                smallMultipleChart, 
                Worksheet.GetSmallMultipleCharts, 
                IsSameReport, 
                workbook, 
                "SmallMultipleChartCaptionFormat");
        }

        private static string GetExcelLocationBasedCaptionForTreemap(Treemap treemap, Workbook workbook)
        {
            return GetExcelLocationBasedCaptionForOleObject<TalmeVio.Model.Treemap, ViewModel.Interfaces.ITreemap>(
                treemap, 
                Worksheet.GetTreemaps, 
                IsSameReport,
                workbook, 
                "TreemapCaptionFormat");
        }

        /// <summary>
        /// Both overloads compare Guids. Either can be passed as Func&lt;ILinkedReport, TControl,
        /// bool&gt; for the control interface the caller names as TControl.
        /// </summary>
        private static bool IsSameReport(ILinkedReport rep, IDataContainer oleObjectObject) => rep.Guid == oleObjectObject.Guid;
        private static bool IsSameReport(ILinkedReport rep, IFloatingUserControl oleObjectObject) => rep.Guid == oleObjectObject.Guid;



        private static string GetExcelLocationBasedCaptionForIEmbeddedObject(IEmbeddedObject embeddedObject, string captionFormat)
        {
            // Y is treated as zero-based: Y = 4 gives row 5, appended after the column letter that
            // ColumnLetter returns for X.
            var address = SpreadsheetCommon.ColumnLetter(embeddedObject.Position.X) + (embeddedObject.Position.Y + 1);

            // The format resource receives the address as its single argument {0}.
            return string.Format(captionFormat, address);
        }

        /// <summary>
        /// T is the model type looked up on worksheets in the fallback search. TControl is the
        /// ActiveX interface an OLE control must expose to be compared. The first match in
        /// worksheet order, then object order, decides the caption.
        /// </summary>
        private static string GetExcelLocationBasedCaptionForOleObject<T, TControl>(
            ILinkedReport linkedReport, 
            Func<Worksheet, IEnumerable<T>> getObjs, 
            Func<ILinkedReport, TControl, bool> isThisOleObject, 
            Workbook workbook, 
            string objectCaptionFormatName) 
            where T : IGuidObject
            where TControl : class
        {
            // Only the Excel COM calls run inside the safe-locale scope. It is disposed before the
            // model-based fallback below.
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                foreach (_Excel.Worksheet sheet in workbook.ExcelWorkbook.Worksheets)
                {
                    _Excel.OLEObjects oleObjects = (_Excel.OLEObjects)sheet.OLEObjects();
                    // Excel's OLEObjects collection is indexed from 1 through Count.
                    for (int i = 1; i <= oleObjects.Count; ++i)
                    {
                        _Excel.OLEObject oleQueryGenerator = (_Excel.OLEObject)oleObjects.Item(i);
                        TControl controlObject = default;
                        // Controls that do not expose TControl are skipped. The first control that
                        // matches ends the whole search.
                        if (oleQueryGenerator.TryGetActiveXControl(out controlObject) && isThisOleObject(linkedReport, controlObject))
                        {
                            return string.Format(
                                TextResources.GetString(objectCaptionFormatName), 
                                oleQueryGenerator.TopLeftCell.GetAddress(true, true, true, TalmeVio.Model.ReferenceStyles.A1));
                        }
                    }
                }
            }

            // Reached when no OLE control matched. Pairs the first model worksheet with the first
            // object of type T on it whose Guid equals the report's.
            var worksheetSearch = (from ws in workbook.Worksheets
                                   from obj in getObjs(ws)
                                   where obj.Guid == linkedReport.Guid
                                   select (ws, obj))
                                  .Select(a => Tuple.Create(a.ws, a.obj))
                                  .FirstOrDefault();

            // This might be a new QueryGenerator that hasn't even had the OLE objects created yet
            if (worksheetSearch != null && worksheetSearch.Item1.IsDashboard)
            {
                // Only the dashboard's first target is consulted. The item is looked up by
                // comparing LinkedReport with linkedReport using ==.
                var target = worksheetSearch.Item1.Dashboard.Targets.FirstOrDefault();
                var dashboardItem = worksheetSearch.Item1.Dashboard.Items.FirstOrDefault(di => di.LinkedReport == linkedReport);
                DashboardItemConfig config;
                // The caption uses the column and row that this target's config stores, qualified
                // with the worksheet name.
                if (target != null && dashboardItem != null && dashboardItem.Configs.TryGetConfig(target.TargetID, out config))
                {
                    return string.Format(
                        TextResources.GetString(objectCaptionFormatName),
                        SpreadsheetCommon.GetCellAddress(worksheetSearch.Item1.Name, config.Column, config.Row, false, false));
                }
            }

            // Reached for a non-dashboard sheet, for a missing target, item or config, or when no
            // object matched at all.
            return linkedReport.Caption;
        }
    }
}
