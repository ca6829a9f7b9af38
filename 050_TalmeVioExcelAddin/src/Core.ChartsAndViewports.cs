/*
 * Inserts TalmeVio objects into the active worksheet and duplicates existing viewports and pagers.
 * These objects are comment frames, treemaps, business charts, and paged and scrollable viewports.
 * Most insert paths run the same way: check the active cell, show a dialog, and add the model
 * object to the sheet's collection. They then create its on-sheet control through the matching
 * Add*Control method, using a rectangle anchored at a cell. Finally they look the control up by
 * Guid to enable moving and sizing. The copy handlers pass CopyControls_WPF two callbacks. One
 * clones the model with fresh Guids. The other refreshes the reports the target workbook needs.
 */
using ExcelDna.Integration;
using Google.Apis.Json;
using Google.Apis.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Common;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.CubeBuilder;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Forms.Viewports;
using TalmeVio.Extensions;
using TalmeVio.Model;
using static TalmeVio.Model.BusinessChart;
using TalmeVio.Model.Charting;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.WebServiceClient;
using TalmeVio.Xml.Serialization;

using TALMEVIO = TalmeVio.Excel.Model;
using IConnection = TalmeVio.Data.IConnection;

namespace TalmeVio.Excel.Addin
{
    public partial class Core
    {
        /// <summary>
        /// Does nothing unless the workbook has a comment web server address. The new frame is
        /// linked to the first grid on the active sheet, or to Guid.Empty when there is none.
        /// </summary>
        internal void InsertCommentFrame()
        {

            TALMEVIO.Workbook xlsWorkbook = WorkbookSet.GetWorkbook();
            // Get the website address which has been added to the workbook
            if (!string.IsNullOrEmpty(CubeCommentController.GetCommentWebServer(xlsWorkbook)))
            {
                CommentFrame frame = new CommentFrame();
                // The comment frame, treemap, business chart and scrollable viewport inserts all
                // request this same hidden sheet name before storing their model.
                xlsWorkbook.CreateHiddenSheet("@@TALMEVIODEFS@@");
                TALMEVIO.Worksheet activeSheet = WorkbookSet.ActiveSheet;
                activeSheet.CommentFrames.Add(frame);
                TALMEVIO.Range cell = WorkbookSet.ActiveCell;
                // Get first report in sheet that can be found
                Guid guidToFind;
                // FirstOrDefault gives null on a sheet with no grids, and the type pattern fails
                // on null, so that case falls through to Guid.Empty.
                if (activeSheet.Grids.FirstOrDefault() is TalmeVio.Model.Grid gridToFind)
                {
                    // Found the report
                    guidToFind = gridToFind.Guid;
                }
                else
                {
                    // Could not find report
                    guidToFind = Guid.Empty;
                }
                frame.ReportGuid = guidToFind;
                // Display the comment frame at its default size
                SizeF defaultCommentFrameSize = new SizeF(500, 300);

                // The frame's top-left corner sits at the active cell's position, and the frame
                // takes the 500 by 300 default size.
                RectangleF boundsToUse = new RectangleF(cell.Position, defaultCommentFrameSize);
                AddCommentFrameControl(xlsWorkbook, activeSheet, frame, boundsToUse);
                // The control is found by the Guid of the frame just added. If it is not found,
                // the resize, move/size enabling and comment refresh are skipped, but the frame
                // stays in CommentFrames.
                ICommentFrame commentFrameControl = activeSheet.GetOleObject<ICommentFrame>(c => c.Guid == frame.Guid);
                if (commentFrameControl != null)
                {
                    commentFrameControl.OnResize(defaultCommentFrameSize);
                    commentFrameControl.IsMoveSizeEnabled = true;
                    commentFrameControl.RefreshComments();
                }
            }
        }


        /// <summary>
        /// The Cube value here is only a starting value, because passing true makes the type
        /// selector replace it.
        /// </summary>
        internal void InsertTreemap()
        {
            InsertTreemap(true, DataSourceTypes.Cube);
        }

        /// <summary>
        /// With blnChooseType false the caller's dst is used as given. A cancelled selector, a
        /// missing connection or a cancelled form returns before anything is added to the sheet.
        /// </summary>
        internal void InsertTreemap(bool blnChooseType, DataSourceTypes dst)
        {
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            IConnection connection;
            if (blnChooseType)
            {
                using (TreemapTypeSelector f = new TreemapTypeSelector(WorkbookSet))
                {
                    if (f.ShowDialog() != DialogResult.OK)
                    { return; }

                    dst = f.DataSourceType;
                }
            }

            connection = null;
            bool NeedsConn = false;

            // Only cube and table-query sources need a connection. Range sources go on with
            // connection left null.
            if (dst == DataSourceTypes.Cube || dst == DataSourceTypes.TableQuery)
            {
                NeedsConn = true;
                TryGetConnection(out connection);
            }

            if (NeedsConn && connection == null)
            { return; }

            TALMEVIO.Workbook wb = WorkbookSet.GetWorkbook();

            Treemap tree = new Treemap();
            TreemapController tc = new TreemapController(WorkbookSet.DataEngine, wb, tree);

            // The treemap's default appearance uses the first entry of
            // ChartBuilder.AltColorGradients.
            tc.SetupDefaultAppearance(ChartBuilder.AltColorGradients[0]);

            tree.DataSourceType = dst;

            bool blnInsert = false;

            if (tree.DataSourceType == DataSourceTypes.Cube)
            {
                // open up the cube form for the axes/members
                tree.Report = WorkbookSet.DataEngine.BuildReport((Connection)connection, false);

                // The loop ends only because each Move takes the dimension off the Columns axis,
                // so index 0 is always the next one. The measures dimension then follows them onto
                // Rows.
                while (tree.Report.Axes[Axes.Columns].Dimensions.Count > 0)
                {
                    tree.Report.Axes[Axes.Columns].Dimensions[0].Move(Axes.Rows);
                }
                tree.Report.MeasuresDimension.Move(Axes.Rows);

                using (TreemapCubeForm f = new TreemapCubeForm(WorkbookSet, wb))
                {
                    f.Init(tree);
                    if (f.ShowDialog() == DialogResult.OK)
                    {
                        blnInsert = true;
                    }
                }
            }
            else
            {
                bool ready = false;
                if (tree.DataSourceType == DataSourceTypes.TableQuery)
                {
                    // A cancelled or empty picker returns null. That leaves ready false, so no
                    // table form is shown and nothing is inserted.
                    ITableQuery tq = TableQueryTypePicker.NewQuery(WorkbookSet, wb, connection, -1, null, tree.Guid);

                    if (tq != null)
                    {
                        tree.Query = tq;
                        ready = true;
                    }
                }
                else if (tree.DataSourceType == DataSourceTypes.Range)
                {
                    // A range source needs no query. Any source type other than TableQuery or
                    // Range leaves ready false.
                    ready = true;
                }

                if (ready)
                {
                    using (TreemapTableForm f = new TreemapTableForm(WorkbookSet, wb))
                    {
                        f.Init(tree);
                        if (f.ShowDialog() == DialogResult.OK)
                        {
                            blnInsert = true;
                        }
                    }
                }
            }

            // The treemap is added to the sheet only after a form returns OK, so cancelling leaves
            // the sheet's Treemaps collection untouched.
            if (blnInsert)
            {
                wb.CreateHiddenSheet("@@TALMEVIODEFS@@");
                TALMEVIO.Worksheet sheet = WorkbookSet.ActiveSheet;
                sheet.Treemaps.Add(tree);

                TALMEVIO.Range cell = WorkbookSet.ActiveCell;
                SizeF newSize = new SizeF(500, 300);
                RectangleF boundsToUse = new RectangleF(cell.Position, newSize);

                AddTreemapControl(wb, sheet, tree, boundsToUse);

                ITreemap ctl = sheet.GetOleObject<ITreemap>(c => c.Guid == tree.Guid);
                if (ctl != null)
                {
                    ctl.OnResize(newSize);
                    ctl.IsMoveSizeEnabled = true;
                }
            }
        }

        /// <summary>
        /// The file dialog opens on the folder and file name of the current business rule file path
        /// and lists only .xlsx files. On OK the chosen path replaces the rules through
        /// UpdateBusinessRuleSheet under the sheet name TalmeVioBusinessRules. Cancelling changes
        /// nothing.
        /// </summary>
        internal void ImportBusinessRuleSheet()
        {
            TALMEVIO.Workbook wb = WorkbookSet.GetWorkbook();

            string fileLocation = WorkbookSet.GetBusinessRuleFileName();
            using (var open = new OpenFileDialog())
            {
                open.InitialDirectory = Path.GetDirectoryName(fileLocation);
                open.FileName = Path.GetFileName(fileLocation);
                open.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
                if (open.ShowDialog() == DialogResult.OK)
                {
                    fileLocation = open.FileName;
                    WorkbookSet.UpdateBusinessRuleSheet(wb, "TalmeVioBusinessRules", fileLocation);
                }
            }
        }

        /// <summary>
        /// option is matched against fixed menu id strings. An unrecognised id keeps the defaults,
        /// a plain Values chart with Bar series. The ids are distinct, so at most one branch
        /// applies.
        /// </summary>
        internal void InsertBusinessChart(string option, int valueColumns, SeriesChartType type)
        {
            TALMEVIO.Range cell = WorkbookSet.ActiveCell;
            if (cell == null)
            {
                return;
            }

            TALMEVIO.Workbook wb = WorkbookSet.GetWorkbook();

            SeriesChartType serType = SeriesChartType.Bar;
            ChartDefs chartDef = ChartDefs.Values;

            if (option == "mnuinsertbusinesschartwaterfall")
            {
                chartDef = ChartDefs.Waterfall;
            }

            if (option == "mnuinsertbusinesschartcomparevalues")
            {
                chartDef = ChartDefs.ValuesCompare;
            }

            if (option == "mnuinsertbusinesschartvalueswithvarianceoffset")
            {
                chartDef = ChartDefs.ValuesWithVarianceOffsetBar;
            }

            if (option == "mnuinsertbusinesschartvalueswithforecast")
            {
                chartDef = ChartDefs.ValuesWithForecast;
                serType = SeriesChartType.Column;
            }

            if (option == "mnuinsertbusinesschartvalueswithforecasttwocolumns")
            {
                chartDef = ChartDefs.ValuesWithForecastTwoColumns;
                serType = SeriesChartType.Column;
            }

            if (option == "mnuinsertbusinesschartclusteredcolumns")
            {
                chartDef = ChartDefs.ClusteredColumns;
                serType = SeriesChartType.Column;
            }

            // The stacked and 100% stacked options reuse the ClusteredColumns definition and
            // differ only in their series chart type.
            if (option == "mnuinsertbusinesschartstackedcolumns")
            {
                chartDef = ChartDefs.ClusteredColumns;
                serType = SeriesChartType.StackedColumn;
            }
            if (option == "mnuinsertbusinesschartstackedcolumns100")
            {
                chartDef = ChartDefs.ClusteredColumns;
                serType = SeriesChartType.StackedColumn100;
            }
            // work out the data around the current cell
            BusinessChartController.GuessData(cell, chartDef, out TalmeVio.Model.Range _Data, out bool hasColHeader, out bool hasRowHeader);
            InsertBusinessChart(wb, chartDef, serType, _Data, hasColHeader, hasRowHeader);
        }
        /// <summary>
        /// The chart always uses a table-query source that wraps the given range in a RangeTable.
        /// Its colors come from the palette for def. It is placed beside the data and sized to the
        /// data's height.
        /// </summary>
        private void InsertBusinessChart(TALMEVIO.Workbook wb, ChartDefs def, SeriesChartType chartType, TalmeVio.Model.Range data, bool hasHeaders, bool colsAreVertical)
        {
            wb.CreateHiddenSheet("@@TALMEVIODEFS@@");

            TALMEVIO.BusinessChart chart = new TALMEVIO.BusinessChart();
            chart.DataSourceType = DataSourceTypes.TableQuery;
            chart.Query = new RangeTable { Range = data, DataRangeHasHeaders = hasHeaders, DataColumnsAreVertical = colsAreVertical };

            BusinessChartController cc = new BusinessChartController(WorkbookSet.DataEngine, wb, chart);

            Color[] colors = ChartBuilder.GetColorPalette(def);

            cc.SetupParts(def, chartType, colors, ChartBuilder.AxisLineColor, ChartBuilder.GridLineColor);

            TALMEVIO.Worksheet sheet = WorkbookSet.ActiveSheet;
            sheet.BusinessCharts.Add(chart);


            // Worked cases: headers with vertical columns give headRowOffset 1 and headColOffset
            // 0, so the header row is skipped. Headers with horizontal columns give 0 and 1, so
            // the header column is skipped. No headers gives 0 and 0.
            int dataHeaderOffset = hasHeaders ? 1 : 0;
            int headRowOffset = colsAreVertical ? dataHeaderOffset : 0;
            int headColOffset = colsAreVertical ? 0 : dataHeaderOffset;

            // get the row offset to where we want the text and calculate
            // the height required so the chart fits all the data in.
            TalmeVio.Model.Range dataRange = data.Worksheet.Cells[data.Row + headRowOffset, data.Column + headColOffset, data.Row + data.RowCount - 1, data.Column + data.ColumnCount - 1];

            // we start the chart after the end of the table, also move down if header then height is 1 less
            PointF pos = data[headRowOffset, data.ColumnCount].Position;
            SizeF size = new SizeF(500, (float)dataRange.Height);

            // With headers the chart moves down by one unit and loses one unit of height, so it
            // stays level with the data rows.
            if (hasHeaders)
            {
                pos.Y += 1;
                size.Height -= 1;
            }

            RectangleF boundsToUse = new RectangleF(pos, size);

            AddBusinessChartControl(wb, sheet, chart, boundsToUse);

            sheet.GetOleObject<IBusinessChart>(c => c.Guid == chart.Guid);

        }

        /// <summary>
        /// A picker dialog, seeded with the active cell, chooses a position, sample data and a
        /// chart definition. The sample is written into the worksheet and then charted with headers
        /// and vertical columns. A cancel, a null dialog result, a missing position or data, or a
        /// definition left as Custom returns without writing anything.
        /// </summary>
        internal void InsertExcelBusinessChartSample()
        {
            TalmeVio.Model.Range dataPos = null;
            object[,] sampleData = null;
            ChartDefs chartDef = ChartDefs.Custom;
            SeriesChartType chartType = SeriesChartType.Column;

            // GetValueOrDefault turns a null dialog result into false, which is handled like a
            // cancel.
            if (!FormExtensions.ShowDialog<IExcelBusinessChartSamplePicker>(s =>
            {
                s.DataPosition = WorkbookSet.ActiveCell;
            },
            f =>
            {
                dataPos = f.DataPosition;
                sampleData = f.SampleData;
                chartDef = f.ChartDef;
                chartType = f.SeriesChartType;
            }).GetValueOrDefault())
            {
                return;
            }
    
            if (dataPos == null || sampleData == null || chartDef == ChartDefs.Custom)
            {
                return;
            }

            bool hasHeaders = true;

            Point chartPos = dataPos.Location;
            // Size takes columns from dimension 1 and rows from dimension 0. A 4 by 3 sample array
            // gives Size(3, 4), which is 3 columns wide and 4 rows high.
            Size chartSize = new Size(sampleData.GetLength(1), sampleData.GetLength(0));

            TalmeVio.Model.Range chartData = dataPos.Worksheet.Cells[chartPos, chartSize];
            // This writes the sample values over whatever the target cells held before the chart
            // is built on them.
            chartData.Value = sampleData;

            InsertBusinessChart(WorkbookSet.GetWorkbook(), chartDef, chartType, chartData, hasHeaders, true);

        }

        /// <summary>
        /// The dialog result is discarded, and this method does no insertion work of its own.
        /// </summary>
        internal void InsertScollableViewportWithTrigger()
        {
            TALMEVIO.Workbook wb = WorkbookSet.GetWorkbook();

            using (ViewportWithTriggerManager f = new ViewportWithTriggerManager(WorkbookSet, wb))
            {
                _ = f.ShowDialog();
            }
        }

        /// <summary>
        /// UseVueUI selects the Vue or Windows Forms editor. On OK the editor's PagedViewport is
        /// taken from the callback. The container and every child viewport are sized to 500 by 300
        /// so they match the control bounds.
        /// </summary>
        internal void InsertPagedViewport()
        {
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            TALMEVIO.Workbook wb = WorkbookSet.GetWorkbook();
            TALMEVIO.Worksheet sheet = WorkbookSet.GetWorksheet();
            TALMEVIO.Range cell = WorkbookSet.ActiveCell;

            TalmeVio.Model.PagedViewport? vpx = null;

            if (FormExtensions.ShowDialog<IPagedViewportEditor, IVuePagedViewportEditor>(UseVueUI, f => f.Init(), f => { vpx = f.PagedViewport; }).GetValueOrDefault())
            {
                // Here the code relies on the OK result meaning the callback has run and set vpx.
                TalmeVio.Model.PagedViewport vp = vpx!;

                SizeF newSize = new SizeF(500, 300);
                RectangleF boundsToUse = new RectangleF(cell.Position, newSize);

                vp.Width = newSize.Width;
                vp.Height = newSize.Height;

                foreach (TalmeVio.Model.Viewport childViewport in vp.Viewports)
                {
                    childViewport.Width = newSize.Width;
                    childViewport.Height = newSize.Height;
                }
                sheet.PagedViewports.Add(vp);

                AddPagedViewportControl(wb, sheet, vp, boundsToUse);
            }
            
        }

        /// <summary>
        /// Insert a ScrollableViewport made from the current selection
        /// </summary>
        internal void InsertScollableViewport()
        {
            // The viewport's range is the current selection. The default insertion cell sits one
            // blank column to its right. For example, a selection of B2:D10 has 3 columns, so
            // Offset(0, 4) from B2 gives F2 and leaves column E empty.
            TalmeVio.Model.Range insertAt;
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            TALMEVIO.Workbook wb = WorkbookSet.GetWorkbook();
            TALMEVIO.Worksheet sheet = WorkbookSet.GetWorksheet();

            TALMEVIO.Viewport viewport = new TALMEVIO.Viewport
            {
                Type = TALMEVIO.Viewport.Types.ScrollableValues,
                Range = WorkbookSet.SelectedRange
            };

            try
            {
                insertAt = viewport.Range.FirstCell.Offset(0, viewport.Range.ColumnCount + 1);
            }
            catch
            {
                // If computing the offset throws for any reason, the viewport is inserted at the
                // selection's own first cell instead.
                insertAt = viewport.Range.FirstCell;
            }

            // Both the Vue editor and the Windows Forms path return on cancel without inserting
            // the viewport.
            if (UseVueUI)
            {
                if (!FormExtensions.ShowDialog<IVueViewportEditor>(f => f.Init(viewport, insertAt), f => { insertAt = f.InsertAt; }).GetValueOrDefault())
                {
                    return;
                }
            }
            else
            {
                using (ViewportScrollableForm f = new ViewportScrollableForm(WorkbookSet, wb, sheet, viewport, insertAt))
                {
                    if (f.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                    // The form may move the insertion cell, so its InsertAt replaces the default
                    // before the bounds are computed.
                    insertAt = f.InsertAt;
                }
            }

            SizeF newSize = new SizeF(500, 300);
            RectangleF boundsToUse = new RectangleF(insertAt.Position, newSize);

            // The model's bounds are set to the same rectangle that is given to the control.
            viewport.Left = boundsToUse.Left;
            viewport.Top = boundsToUse.Top;
            viewport.Width = boundsToUse.Width;
            viewport.Height = boundsToUse.Height;

            wb.CreateHiddenSheet("@@TALMEVIODEFS@@");

            // The viewport goes on the sheet of insertAt, which need not be the sheet read earlier
            // from WorkbookSet.
            TALMEVIO.Worksheet oSheet = (TALMEVIO.Worksheet)insertAt.Worksheet;
            oSheet.Viewports.Add(viewport);

            AddScrollableViewportControl(wb, oSheet, viewport, boundsToUse);
            // When no control is found by Guid, the refresh is done through the workbook using the
            // viewport's Guid instead.
            IViewport? oCtl = oSheet.GetOleObject<IViewport>(c => c.Guid == viewport.Guid);
            if (oCtl != null)
            {
                oCtl.IsMoveSizeEnabled = true;
                oCtl.RefreshView(false);
            }
            else
            {
                // Refresh here
                wb.RefreshViewport(viewport.Guid);
            }
        }

        /// <summary>
        /// The sender must be an IPagedViewport, because the cast throws otherwise.
        /// CopyControls_WPF receives one callback that builds the copy on a target sheet and
        /// returns its Guid. It also receives one that refreshes the required reports of that
        /// sheet's workbook.
        /// </summary>
        void OnPagedViewportCopy(object sender, EventArgs e)
        {
            IPagedViewport pvp = (IPagedViewport)sender;
            TalmeVio.Model.PagedViewport viewport = pvp.PagedViewport!;

            TALMEVIO.Workbook workbook = WorkbookSet.GetWorkbook();
            TALMEVIO.Worksheet oWS = (TALMEVIO.Worksheet)workbook.GetSheetForPagedViewport(viewport);

            CopyControls_WPF(pvp, oWS,
                (ctl, sheet, rect) =>
                {
                    return CopyPagedViewport(viewport, sheet, rect).Guid;
                },
                (ctl, sheet) =>
                {
                    RefreshRequiredReports(sheet.Workbook);
                });
        }

        /// <summary>
        /// This is the same flow as the paged handler, except the sender must be an IViewport and
        /// the copy comes from CopyViewport.
        /// </summary>
        void OnViewportCopy(object sender, EventArgs e)
        {
            IViewport vp = (IViewport)sender;
            TalmeVio.Model.Viewport viewport = vp.Viewport!;

            TALMEVIO.Workbook workbook = WorkbookSet.GetWorkbook();
            TALMEVIO.Worksheet oWS = (TALMEVIO.Worksheet)workbook.GetSheetForViewport(viewport);

            CopyControls_WPF(vp, oWS,
                (ctl, sheet, rect) =>
                {
                    return CopyViewport(viewport, sheet, rect).Guid;
                },
                (ctl, sheet) =>
                {
                    RefreshRequiredReports(sheet.Workbook);
                });
        }

        /// <summary>
        /// The viewport is cloned into the target workbook, and the container and each child get
        /// new Guids. Overlay links and the active-viewport reference are remapped to match. For
        /// example, if child A becomes B, every overlay with ViewportGuid A now points to B, and an
        /// ActiveViewportGuid of A becomes B. Dashboard sheets get the copy through
        /// ExcelDashboardHelper, and other sheets get a refreshed control at rect.
        /// </summary>
        private TALMEVIO.PagedViewport CopyPagedViewport(TalmeVio.Model.PagedViewport viewport, TALMEVIO.Worksheet oWS, RectangleF rect)
        {
            TALMEVIO.Workbook oWB = oWS.Workbook;
            TALMEVIO.PagedViewport newViewport = new TalmeVio.Excel.Model.PagedViewport();
            newViewport.CopyFrom(viewport, oWB);

            // A fresh Guid keeps Guid-based lookups, such as GetOleObject, from matching the
            // original instead of the copy.
            newViewport.Guid = Guid.NewGuid();

            // Ensure we change child IDs
            foreach (var v in newViewport.Viewports)
            {
                var oldID = v.Guid;
                var newID = Guid.NewGuid();
                v.Guid = newID;
                // Every overlay is checked for each child, so overlays that point at renamed
                // children follow their child. Overlays pointing elsewhere keep their Guid.
                foreach (var o in newViewport.Overlays)
                {
                    if (o.ViewportGuid == oldID)
                    {
                        o.ViewportGuid = newID;
                    }
                }
                if (newViewport.ActiveViewportGuid == oldID)
                {
                    newViewport.ActiveViewportGuid = newID;
                }
            }

            oWS.PagedViewports.Add(newViewport);

            if (oWS.IsDashboard)
            {
                ExcelDashboardHelper.Insert(newViewport, oWS);
            }
            else
            {
                AddPagedViewportControl(oWB, oWS, newViewport, rect).RefreshView();
            }

            return newViewport;

        }



        /// <summary>
        /// The copy is adjusted by UpdateNewDuplicatedViewport before it joins the sheet. On a
        /// dashboard sheet rect is not used, and otherwise it bounds the new control, which is
        /// refreshed with false.
        /// </summary>
        private TALMEVIO.Viewport CopyViewport(TalmeVio.Model.Viewport viewport, TALMEVIO.Worksheet oWS, RectangleF rect)
        {
            TALMEVIO.Workbook oWB = oWS.Workbook;
            TALMEVIO.Viewport newViewport = new TalmeVio.Excel.Model.Viewport();
            newViewport.CopyFrom(viewport, oWB);
            ViewportController.UpdateNewDuplicatedViewport(oWB, newViewport);
            oWS.Viewports.Add(newViewport);

            if (oWS.IsDashboard)
            {
                ExcelDashboardHelper.Insert(newViewport, oWS);
            }
            else
            {
                AddScrollableViewportControl(oWB, oWS, newViewport, rect).RefreshView(false);
            }

            return newViewport;

        }

        /// <summary>
        /// The pager is cloned by copying its Xml, inside an UnknownElementReader scope built from
        /// the workbook's ReadCustomXml. The scope is disposed right after that assignment.
        /// </summary>
        private TalmeVio.Model.Pager CopyPager(TalmeVio.Model.Pager pager, TalmeVio.Excel.Model.Worksheet sheet, RectangleF rect)
        {

            TALMEVIO.Workbook wsWorkbook = sheet.Workbook;

            TalmeVio.Model.Pager newPager = new TalmeVio.Model.Pager();
            using (new UnknownElementReader(wsWorkbook.ReadCustomXml))
                newPager.Xml = pager.Xml;
            // The Guid is set after the Xml copy, so any Guid that the Xml carries is replaced by
            // a new one.
            newPager.Guid = Guid.NewGuid();
            sheet.Pagers.Add(newPager);

            // Dashboard sheets get the pager through ExcelDashboardHelper and ignore rect. Other
            // sheets get a pager control at rect, which is then refreshed.
            if (sheet.IsDashboard)
            {
                ExcelDashboardHelper.Insert(newPager, sheet);
            }
            else
            {
                AddPagerControl(wsWorkbook, sheet, newPager, rect).RefreshPager();
            }
            return newPager;

        }

    }
}
