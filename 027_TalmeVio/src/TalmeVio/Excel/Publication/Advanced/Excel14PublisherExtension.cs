/*
 * Adds sparkline data from a live Excel workbook to an XML document during publishing.
 * AddExtensionXml keeps the application, workbook and models in fields, then walks the worksheets
 * and activates each one in turn. For each, it finds the model sheet with the same name and passes
 * both to AddSparklines, which appends a sparklines element to that sheet's node from sheetNodes.
 * AddRangeElement, AddPoint and AddAxis write the child elements for ranges, marker points and
 * axes. The sheet that was active at the start is activated again afterwards, even when the walk
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using TalmeVio.Excel.Model;
using TalmeVio.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

// ReSharper disable CheckNamespace
namespace TalmeVio.Excel.Publication.Advanced
// ReSharper restore CheckNamespace
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class Excel14PublisherExtension : IPublisherExtension
    {
        /// <summary>
        /// These fields hold the arguments of the latest AddExtensionXml call and are overwritten
        /// by each call.
        /// </summary>
        private Excel.Application m_Excel;
        private Excel.Workbook m_Workbook;
        private WorkbookSet m_Bookset;
        private TalmeVio.Excel.Model.Workbook m_Book;

        public void AddExtensionXml(object app, object wb, WorkbookSet bookset, TalmeVio.Excel.Model.Workbook book, XmlDocument doc, Dictionary<string, XmlElement> sheetNodes)
        {
            m_Excel = app as Excel.Application;
            m_Workbook = wb as Excel.Workbook;
            m_Bookset = bookset;
            m_Book = book;


            // If either argument is not an Excel object, the method returns without touching doc,
            // although the fields have already been set.
            if( m_Excel == null || m_Workbook == null )
            {
                return;
            }

            //We need to restore the active sheet when we are saving
            Excel.Worksheet sheetActive = m_Workbook.ActiveSheet as Excel.Worksheet;
            // The whole walk runs inside the safe-locale scope, which is disposed at its end, so
            // the numbers the helpers format with ToString are produced inside it.
            using( ExcelSafeLocale.BeginSafeLocale() )
            {
                try
                {
                    foreach( Excel.Worksheet sheet in m_Workbook.Worksheets )
                    {
                        sheet.Activate(); //Force XLSpreadsheetGear names to be updated
                        // The model sheet is looked up by name; if the cast gives null,
                        // AddSparklines writes nothing for that sheet.
                        TalmeVio.Excel.Model.Worksheet xlcSheet = m_Book.Worksheets[sheet.Name] as TalmeVio.Excel.Model.Worksheet;
                        AddSparklines(doc, sheetNodes, sheet, xlcSheet);
                    }
                }
                finally
                {
                    // ActiveSheet gives null through the cast when the active sheet is not a
                    // Worksheet, and then no sheet is reactivated.
                    if( sheetActive != null )
                    {
                        sheetActive.Activate();
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the address string to a model range with EvaluateRange, then writes it through
        /// the overload below.
        /// </summary>
        private void AddRangeElement(XmlElement parent, string Name, TalmeVio.Excel.Model.Worksheet sheet, string Address)
        {
            TalmeVio.Model.Range rng = sheet.EvaluateRange(Address);
            AddRangeElement(parent, Name, rng);
        }

        private void AddRangeElement(XmlElement parent, string Name, TalmeVio.Model.Range rng)
        {
            // A null range writes nothing. Otherwise a range on sheet Data yields <Name><range
            // worksheet="Data" address="..."/></Name> appended to parent.
            if( rng != null )
            {
                XmlElement el = parent.OwnerDocument.CreateElement( Name );
                XmlElement rangeEl = parent.OwnerDocument.CreateElement("range");
                rangeEl.SetAttribute("worksheet", rng.Worksheet.Name);
                rangeEl.SetAttribute("address", rng.GetAddress(true, true, true));
                el.AppendChild(rangeEl);
                parent.AppendChild(el);
            }
        }

        private void AddRangeElement(XmlElement parent, string Name, Excel.Range rng)
        {
            if( rng != null )
            {
                XmlElement el = parent.OwnerDocument.CreateElement(Name);
                XmlElement rangeEl = parent.OwnerDocument.CreateElement("range");
                rangeEl.SetAttribute("worksheet", rng.Worksheet.Name);
                // The Excel range is written as an absolute A1 address, for example $B$2:$D$2.
                rangeEl.SetAttribute("address", rng.get_Address(true, true, Excel.XlReferenceStyle.xlA1));
                el.AppendChild(rangeEl);
                parent.AppendChild(el);
            }
        }

        private void AddAxis(Excel.SparkHorizontalAxis axis, XmlDocument doc, XmlElement axesEl)
        {
            XmlElement axisEl = doc.CreateElement("axishorizontal");

            // The boolean is written as "1" or "0".
            axisEl.SetAttribute("righttoleft", axis.RightToLeftPlotOrder ? "1" : "0");

            axesEl.AppendChild(axisEl);
        }

        private void AddAxis(Excel.SparkVerticalAxis axis, XmlDocument doc, XmlElement axesEl)
        {
            XmlElement axisEl = doc.CreateElement("axisvertical");

            // Scale types are written as their integer enum codes. The custom values are cast to
            // double and formatted with ToString, so their text follows the thread culture at the
            // time of the call.
            axisEl.SetAttribute("mintype", ((int)axis.MinScaleType).ToString());
            axisEl.SetAttribute("minvalue", ((double)axis.CustomMinScaleValue).ToString());

            axisEl.SetAttribute("maxtype", ((int)axis.MaxScaleType).ToString());
            axisEl.SetAttribute("maxvalue", ((double)axis.CustomMaxScaleValue).ToString());

            axesEl.AppendChild(axisEl);
        }

        private void AddPoint(Excel.SparkColor sparkColor, string pointType, XmlDocument doc, XmlElement parent)
        {
            // Points that are not shown produce no element, so the points element can end up
            // empty.
            if( !sparkColor.Visible )
            {
                return;
            }

            XmlElement pointEl = doc.CreateElement("point");
            pointEl.SetAttribute("type", pointType);
            // The color value is cast to int and written as decimal text.
            pointEl.SetAttribute("color", ((int)sparkColor.Color.Color).ToString());

            parent.AppendChild(pointEl);
        }

        /// <summary>
        /// Writes the sheet's sparkline groups (Excel 2010 and later) under its node as &lt;sparklines&gt;, in the form the
        /// web sheet reads: each group's settings, source data, sparklines, the marker points shown and the axes.
        /// </summary>
        private void AddSparklines(XmlDocument doc, Dictionary<string, XmlElement> sheetNodes, Excel.Worksheet sheet, TalmeVio.Excel.Model.Worksheet xlcSheet)
        {
            Excel.SparklineGroups groups = sheet.Cells.SparklineGroups;
            // Returns without output when there is no model sheet, the sheet has no sparkline
            // groups, or sheetNodes has no node under the sheet's name.
            if( xlcSheet == null || groups.Count == 0 || !sheetNodes.TryGetValue(sheet.Name, out XmlElement sheetEl) )
            {
                return;
            }

            XmlElement groupsEl = doc.CreateElement("sparklines");
            // Groups and sparklines are COM collections, indexed here from 1 to Count inclusive.
            for( int i = 1; i <= groups.Count; i++ )
            {
                Excel.SparklineGroup group = groups.Item(i);
                XmlElement groupEl = doc.CreateElement("sparklinegroup");
                groupEl.SetAttribute("displayblanksas", ((int)group.DisplayBlanksAs).ToString());
                groupEl.SetAttribute("displayhidden", group.DisplayHidden ? "1" : "0");
                groupEl.SetAttribute("lineweight", group.LineWeight.ToString());
                groupEl.SetAttribute("location", group.Location.get_Address(true, true, Excel.XlReferenceStyle.xlA1));
                groupEl.SetAttribute("plotby", ((int)group.PlotBy).ToString());
                groupEl.SetAttribute("type", ((int)group.Type).ToString());
                groupEl.SetAttribute("seriescolor", ((int)group.SeriesColor.Color).ToString());
                // The group's source data is an address string resolved through the model sheet,
                // whereas each sparkline's location is an Excel range written directly.
                AddRangeElement(groupEl, "sourcedata", xlcSheet, group.SourceData);

                for( int j = 1; j <= group.Count; j++ )
                {
                    Excel.Sparkline sparkline = group.Item(j);
                    XmlElement sparklineEl = doc.CreateElement("sparkline");
                    AddRangeElement(sparklineEl, "location", sparkline.Location);
                    AddRangeElement(sparklineEl, "sourcedata", xlcSheet, sparkline.SourceData);
                    groupEl.AppendChild(sparklineEl);
                }

                // The points element is appended even when every point is hidden.
                XmlElement pointsEl = doc.CreateElement("points");
                AddPoint(group.Points.Firstpoint, "first", doc, pointsEl);
                AddPoint(group.Points.Lastpoint, "last", doc, pointsEl);
                AddPoint(group.Points.Lowpoint, "low", doc, pointsEl);
                AddPoint(group.Points.Highpoint, "high", doc, pointsEl);
                AddPoint(group.Points.Markers, "marker", doc, pointsEl);
                AddPoint(group.Points.Negative, "negative", doc, pointsEl);
                groupEl.AppendChild(pointsEl);

                XmlElement axesEl = doc.CreateElement("axes");
                AddAxis(group.Axes.Horizontal, doc, axesEl);
                AddAxis(group.Axes.Vertical, doc, axesEl);
                groupEl.AppendChild(axesEl);

                groupsEl.AppendChild(groupEl);
            }
            // The sparklines element is attached to the sheet node only once, after every group
            // has been built.
            sheetEl.AppendChild(groupsEl);
        }
    }
}
