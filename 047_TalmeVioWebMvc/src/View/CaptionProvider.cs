/*
 * Builds display captions for report items. Only dimension slicers get a derived caption, which
 * GetSlicerCaption builds from a user-set caption or from the slicer's data source.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.Web.Mvc.View
{
    public class CaptionProvider : ICaptionProvider
    {
        public string GetCaption(IGuidObject item)
        {
            // The as cast gives null for any item that is not a DimensionSlicer, so such items
            // skip the slicer path.
            DimensionSlicer ds = item as DimensionSlicer;

            if (ds != null)
            {
                return GetSlicerCaption(ds);
            }
            return "to do";
        }

        public string GetCaption(LinkedNamedRange<Grid.NamedRangeTypes> linkedNamedRange, DataEngine de, Connection conn)
        {
            return "to do";
        }

        public string GetCaption(LinkedNamedRange<Table.NamedRangeTypes> linkedNamedRange, DataEngine de, Connection conn, Table table)
        {
            return "to do";
        }

        public string GetCaption(Object vm)
        {
            return "to do";
        }

        private string GetSlicerCaption(DimensionSlicer slicer)
        {
            if (slicer == null)
                return "#SLICER!";


            // A user-defined caption is returned as it is, with no Slicer prefix.
            if (slicer.HasUserDefinedCaption)
                return slicer.Caption;

            string caption = "Slicer";
            switch (slicer.DataSourceType)
            {
                case DataSourceTypes.Cube:
                    // Cube slicers use the caption of the first dimension on the filters axis, so
                    // a Region filter gives "Slicer - Region". With no filter dimension the
                    // caption stays "Slicer".
                    if (slicer.Report.Axes[Axes.Filters].Dimensions.Count > 0)
                    {
                        caption += " - " + slicer.Report.Axes[Axes.Filters].Dimensions[0].Caption;
                    }
                    break;
                case DataSourceTypes.Tabular:


                    // Tabular slicers need a TabularReport query with at least one selected
                    // column. Otherwise, as for any other data source type, the caption stays
                    // "Slicer".
                    if (slicer.Query is TabularReport && ((TabularReport)slicer.Query).SelectColumns.Count > 0)
                    {
                        TabularReport tabularReport = (TabularReport)slicer.Query;
                        // Uses the last selected column.
                        Column column = tabularReport.SelectColumns[tabularReport.SelectColumns.Count - 1];
                        caption += " - " + column.Caption;
                    }
                    break;
            }


            return caption;
        }
    }
}
