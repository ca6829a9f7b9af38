/*
 * Keeps a book's sheets of layout controls together with a Workbook that holds the worksheets,
 * connections and session calculations those controls use. EnsureSheets gives each control a
 * worksheet named from its Guid. UpdateConnections points each report at the workbook's connection
 * with the same Id and then copies the collection's session ID to every connection. Refresh asks
 * the Workbook to refresh every slicer and control. WriteXml writes its children in a fixed order,
 * ReadXml accepts them in any order and binds sheets to the Workbook at the closing element, and
 * the extension methods pull reports out of controls, sheets or books.
 */
using System;
using TalmeVio.Collections;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;
using System.Xml;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Model.Analytics
{
    public abstract class Book : SerialisableObject
    {
        public const string SlicerSheetName = "@@TALMEVIOSLICERS@@";

        /// <summary>
        /// Position of the active sheet in Sheets; the ActiveSheet getter treats any value outside
        /// 0 to Count-1 as a fallback case.
        /// </summary>
        private int _activeSheetIndex;

        /// <summary>
        /// Sheets and Workbook stay null here and are assigned through their protected setters;
        /// until then members that dereference them throw.
        /// </summary>
        public Book()
        {
            PublicationInfo = new PublishInfo();
            TaskPane = new TaskPane();
            _activeSheetIndex = 0;
        }

        public System.Drawing.SizeF ViewSize { get; set; }

        public string FilePath { get; set; }

        public PublishInfo PublicationInfo
        {
            get;
            private set;
        }

        public TaskPane TaskPane
        {
            get;
            private set;
        }

        /// <summary>
        /// Connections and SessionCalculations read straight through to Workbook, so they reflect
        /// whatever Workbook currently holds.
        /// </summary>
        public ConnectionCollection Connections { 
            get { return Workbook.Connections; }
        }

        public TalmeVio.Data.ReportDefinition.SessionCalculationCollectionByConnection SessionCalculations
        {
            get { return Workbook.SessionCalculations; }
        }

        public SheetCollection Sheets
        {
            get;
            protected set;
        }

        public Workbook Workbook
        {
            get;
            protected set;
        }

        public Sheet ActiveSheet
        {
            get
            {
                // With three sheets and an index of 5 or -1 this returns Sheets[0]; with no sheets
                // it returns null.
                if ((_activeSheetIndex <= -1) || (_activeSheetIndex >= Sheets.Count))
                {
                    if (Sheets.Count > 0)
                    {
                        return Sheets[0];
                    }

                    return null;
                }

                return Sheets[_activeSheetIndex];
            }
            set
            {
                // Stores whatever IndexOf returns, so a sheet that is not in Sheets leaves an
                // index the getter then falls back from.
                _activeSheetIndex = Sheets.IndexOf(value);
            }
        }

        public static string GetSheetName(IGuidObject obj)
        {
            return GetSheetName(obj.Guid);
        }

        /// <summary>
        /// Worksheet names depend only on the Guid, so EnsureSheets and any lookup by name agree
        /// when both go through this method.
        /// </summary>
        public static string GetSheetName(Guid guid)
        {
            return guid.ToShortString();
        }

        public void EnsureSheets()
        {
            foreach (Sheet sheet in Sheets)
            {
                foreach (IGuidObject child in sheet.Layout.Controls)
                {
                    // Null entries in the layout are skipped rather than given a worksheet.
                    if (child != null)
                    {
                        string sheetName = GetSheetName(child);

                        // A name that already resolves to a worksheet is left alone, so only
                        // controls without one get a new sheet.
                        if (Workbook.Worksheets[sheetName] == null)
                        {
                            Worksheet sheetOut = Workbook.CreateSheet(sheetName);
                            // Each handler places the control itself into the new worksheet's
                            // collection for its kind.
                            child.ForControl(
                                grd => sheetOut.Grids.Add(grd),
                                tbl => sheetOut.Tables.Add(tbl),
                                sli => sheetOut.DimensionSlicers.Add(sli),
                                smc => sheetOut.SmallMultipleCharts.Add(smc),
                                tm => sheetOut.Treemaps.Add(tm));
                        }
                    }
                }
            }
        }

        public virtual void UpdateConnections(DataEngine de, bool blnCanUseOwnData, Connection oSampleConn, bool rebuildReports)
        {
            foreach (Sheet sheet in Sheets)
            {
                // Slicers are walked together with the layout controls, so slicer reports are
                // reconnected as well.
                sheet.Slicers.Concat(sheet.Layout.Controls).ForEachControl(
                    grd => UpdateReportConnection(de, grd.Report, rebuildReports),
                    tbl => UpdateConnection(de, tbl.Query, rebuildReports),
                    sli =>
                    {
                        // Slicers whose data source type is neither Cube nor TableQuery get no
                        // connection update.
                        if (sli.DataSourceType == DataSourceTypes.Cube)
                        {
                            UpdateReportConnection(de, sli.Report, rebuildReports);
                        }
                        else if (sli.DataSourceType == DataSourceTypes.TableQuery)
                        {
                            UpdateConnection(de, sli.Query, rebuildReports);
                        }
                    },
                    smc => UpdateReportConnection(de, smc.Report, rebuildReports),
                    tm => UpdateReportConnection(de, tm.Report, rebuildReports)
                    );
            }
            
            // Runs once after every sheet is processed, whether or not reports were rebuilt.
            UpdateConnectionSessionIDs();
        }

        private void UpdateConnectionSessionIDs()
        {
            foreach (var oCredentialCollection in Connections)
            {
                oCredentialCollection.SessionID = Connections.SessionID;
            }
        }

        private void UpdateConnection(DataEngine de, ITableQuery query, bool rebuild)
        {
            // Report is tested before TabularReport; a query of neither type keeps its connection
            // unchanged.
            if (query is Report)
            {
                UpdateReportConnection(de, (Report)query, rebuild);
            }
            else if (query is TabularReport)
            {
                UpdateReportConnection((TabularReport)query);
            }
        }

        private void UpdateReportConnection(DataEngine de, Report report, bool rebuild)
        {
            // The connection is swapped before the rebuild, so it stays swapped even when
            // RebuildReport throws.
            report.Connection = GetUpdatedConnection(report.Connection);

            if(rebuild)
            {
                // An exception from one rebuild is caught here, so the loop in UpdateConnections
                // carries on with the remaining controls.
                try
                {
                    de.RebuildReport(report);
                }
                catch
                {
                }
            }
        }

        private void UpdateReportConnection(TabularReport report)
        {
            report.Connection = GetUpdatedConnection(report.Connection);
        }

        private Connection GetUpdatedConnection(Connection connection)
        {
            // Matches on Id alone. If the report's connection has Id 7 and the book holds a
            // connection with Id 7, that instance is returned; with no match the report keeps its
            // own object.
            return Connections.FirstOrDefault(conn => conn.Id == connection.Id)
                ?? connection;
        }

        public void Refresh()
        {
            // Note that this may refresh a report multiple times
            // Some reports may have come from the same base

            foreach (Sheet sheet in Sheets)
            {
                Refresh(sheet);
            }
        }

        public void Refresh(Sheet sheet)
        {
            // Passes an eighth handler after two nulls, so maps are refreshed here as well as the
            // five kinds that EnsureSheets handles.
            sheet.Slicers.Concat(sheet.Layout.Controls).ForEachControl(
                grd => Workbook.RefreshGrid(grd),
                tbl => Workbook.RefreshTable(tbl),
                sli => Workbook.RefreshDimensionSlicer(sli),
                smc => Workbook.RefreshSmallMultipleChart(smc, SmallMultipleChart.RefreshMode.Refresh),
                tm => Workbook.RefreshTreemap(tm),
                null, null,
                map => Workbook.RefreshMap(map)
                );
        }

        /// <summary>
        /// Called only from ReadXml once the closing element is reached, after sheets and workbook
        /// have both been read, so sheets can bind to the loaded Workbook.
        /// </summary>
        private void AttachReadObjects()
        {
            foreach (Sheet sheet in Sheets)
            {
                sheet.AttachReadObjects(Workbook);
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("analyticsbook");

            PublicationInfo.WriteXml(writer);

            TaskPane.WriteXml(writer);

            // Sheets are written before the Workbook, and connections are not written at book
            // level.
            Sheets.WriteXml(writer);

            Workbook.WriteXml(writer);

            writer.WriteEndElement();
        }
        public override void ReadXml(XmlReader reader)
        {
            // The reader must be positioned on the analyticsbook start element.
            if (reader.LocalName != "analyticsbook")
            {
                throw (new Exception("Unexpected Node"));
            }

            if (reader.IsEmptyElement)
            {
                // An empty element is only stepped over, so AttachReadObjects is not called and no
                // connection is added.
                reader.Read(); 
            }
            else
            {
                reader.Read(); // Read the node

                ConnectionCollection oOldConnections = null;

                // The loop exits only on reaching analyticsbook again, which is its end tag, and
                // relies on each case moving the reader past the element it handles.
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "analyticsbook":
                            {
                                // The end tag is consumed first, so the caller's reader is left
                                // just after the book.
                                reader.Read();
                                AttachReadObjects();

                                // A single legacy connection is carried into the Workbook's
                                // collection; zero or several read ones are discarded.
                                if (oOldConnections != null && oOldConnections.Count == 1)
                                {
                                    // Older books have one connection on the analyticsbook node
                                    Connections.Add(oOldConnections[0]);
                                }

                                return;
                            }

                        case "publishinfo":
                            {
                                PublicationInfo.ReadXml(reader);

                                break;
                            }
                        case "taskpane":
                            {
                                TaskPane.ReadXml(reader);

                                break;
                            }
                        case "connections":
                            {
                                oOldConnections = new ConnectionCollection(); //Set up a temporary collection to store the old connection.
                                oOldConnections.ReadXml(reader);

                                break;
                            }
                        case "sheets":
                            {
                                Sheets.ReadXml(reader);

                                break;
                            }
                        case "book":
                            {
                                Workbook.ReadXml(reader);
                                break;
                            }
                        default:
                            {
                                // Unknown child elements are skipped whole, including their
                                // content.
                                reader.Skip();
                                break;
                            }
                    }
                }
            }
        }

        public Object ReadCustomXml(ISerialisableObject sender, XmlReader reader)
        {
            // Custom elements are handed on to the Workbook unchanged.
            return Workbook.ReadCustomXml(sender, reader); 
        }
       
    }

    public static class ExtensionMethods
    {
        public static Report GetReport(this IGuidObject ctrl)
        {
            // Uses the same handler positions as Refresh, reading the Report of each control kind.
            return ctrl.ForControl(
                    grd => grd.Report,
                    tbl => tbl.Report,
                    sli => sli.Report,
                    smc => smc.Report,
                    tm => tm.Report,
                    null, null,
                    map => map.Report);
        }

        public static Report GetFirstReport(this Sheet sheet)
        {
            // Controls whose report is null are passed over, and the result is null if no control
            // yields one; Select is lazy, so mapping stops at the first hit.
            return sheet.Layout.Controls
                .Select(ctrl => GetReport(ctrl))
                .FirstOrDefault(rep => rep != null);
        }

        public static Report GetFirstReport(this Book book)
        {
            // Looks only at the active sheet and needs at least one sheet, because ActiveSheet
            // returns null otherwise.
            return book.ActiveSheet.GetFirstReport();
        }
    }
}
