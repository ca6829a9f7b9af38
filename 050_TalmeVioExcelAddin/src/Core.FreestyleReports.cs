/*
 * Ribbon actions for the add-in core: script and list-item dialogs, running a fixed script,
 * inserting a server view as a grid, drawing a risk map chart, building a planning cube with a
 * mashup connection, and the freestyle report commands. The freestyle commands mostly end in
 * FreestyleRefresh. That method finds the report at a cell through TryGetFreestyleReport, resolves
 * a connection when a new report is wanted, and narrows the refresh area. It then settles pending
 * offline writes and hands the work to FreestyleReportSerialiser. Public entry points catch
 * exceptions and show them in a message box, while FreestyleRefresh rethrows with the cell address
 * added.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.MultidimensionalMashup;
using TalmeVio.Model;
using TalmeVio.Controller;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Forms.Planning;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Model.Charting;
using TalmeVio.Model.DataModel;
using TalmeVio.Model.Freestyle;
using TalmeVio.View.DataView;
using Axes = TalmeVio.Data.ReportDefinition.Axes;
using Axis = Microsoft.Office.Interop.Excel.Axis;
using ChartObject = Microsoft.Office.Interop.Excel.ChartObject;
using Connection = TalmeVio.Data.Connection;
using Grid = TalmeVio.Model.Grid;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using Series = Microsoft.Office.Interop.Excel.Series;
using SeriesCollection = Microsoft.Office.Interop.Excel.SeriesCollection;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using ConnectionType = TalmeVio.Data.ConnectionType;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
        internal void ExecuteScript()
        {
            FormExtensions.ShowDialog<IExecuteScriptPicker, IVueExecuteScriptPicker>(UseVueUI, f => f.ShowExecuteButton = true);
        }

        internal void AddDorriliaListItem()
        {
            FormExtensions.ShowDialog<IDorriliaAddListItem>();
        }

        internal void ExecuteScript(string id)
        {
            Model.Workbook workbook = WorkbookSet.GetWorkbook();
            Connection conn = workbook.Connections.First();

            var definition = new ExecutableScript
            {
                 Caption = "FixOne",
                 Connection = conn,
                 Instruction = new ExecutableScriptInstruction{Database = conn.Database.Value, Cube = conn.Cube.Value, ScriptName = "FixOne"}
            };

            definition.Instruction.Variables.Add("FixMe", new StringRangeVariable(workbook.GetRange("Sheet1", 13, 0 )));

            WorkbookSet.DataEngine.ExecuteNonQuery(definition.Connection, definition.Instruction);
        }

        /// <summary>
        /// strParm must equal a connection Id as text, and strOption must equal the string form of
        /// a view name's GetHashCode. If either has no match, nothing is inserted.
        /// </summary>
        internal void InsertView(string strOption, string strParm)
        {
            Model.Workbook workbook = WorkbookSet.GetWorkbook();
            Connection conn = workbook.Connections.FirstOrDefault(c => c.Id.ToString() == strParm);
            if (conn != null)
            {
                var view = (from viewInfo in WorkbookSet.DataEngine.GetViews(conn)
                            where viewInfo["VIEW_NAME"].GetHashCode().ToString() == strOption
                            select viewInfo).FirstOrDefault();
                if (view != null)
                {
                    var freq = new Grid
                    {
                        Report = WorkbookSet.DataEngine.BuildReport(conn, view["VIEW_NAME"], false)
                    };
                    // Defaults from the user settings are applied before InsertGrid so the grid is
                    // placed with them already set.
                    new ExcelGridController(WorkbookSet.DataEngine, workbook, freq).InitDefaults(WorkbookSet.UserSettings, false);
                    InsertGrid(freq);
                }
            }
        }

        /// <summary>
        /// Draws nothing unless the editor returns true and a data source range was chosen. The
        /// chart is 500 by 250 points, with its top-left corner at the active cell.
        /// </summary>
        public void InsertRiskMap()
        {
            var riskMap = new RiskMap();
            if (FormExtensions.ShowDialog<IRiskMapEditor>(f => f.SetContext(riskMap)) == true && riskMap.DataSource != null)
            {
                Worksheet s = WorkbookSet.ActiveSheet;
                Model.Range unit = WorkbookSet.ActiveCell;
                TalmeVio.Model.Range data = riskMap.DataSource;
                ChartObject chartObject = s.ExcelWorksheet.ChartObjects().Add(unit.ExcelRange.Left, unit.ExcelRange.Top, 500, 250);
                SeriesCollection series = chartObject.Chart.SeriesCollection();

                // Each ChartValues entry becomes one stacked column series, with its values
                // written into the formula as a literal array, so Colours needs at least as many
                // entries as ChartValues.
                for (int j = 0; j < riskMap.ChartValues.Count(); j++)
                {
                    var valSeries = series.NewSeries();
                    valSeries.Formula = "=SERIES(\"" + riskMap.Colours[j].Name + "\"" + ",," + "{" + string.Join(",", riskMap.ChartValues[j]) + "}" + ",1)";
                    valSeries.ChartType = XlChartType.xlColumnStacked;
                    valSeries.Format.Fill.ForeColor.RGB = ColorTranslator.ToOle(riskMap.Colours[j]);
                    valSeries.Format.Line.Visible = MsoTriState.msoFalse;
                }

                // The data range is split into a left half of x columns and a right half of y
                // columns. For example, 6 columns gives width 3, so x is columns 0–2 and y is 3–5;
                // with 7 columns the last one is not read.
                int width = data.ColumnCount / 2;
                for (int i = 0; i < data.RowCount; i++)
                {
                    TalmeVio.Model.Range x = data.Worksheet.Cells[data.Row + i, data.Column, data.Row + i, data.Column + width - 1];
                    TalmeVio.Model.Range y = data.Worksheet.Cells[data.Row + i, data.Column + width, data.Row + i, data.Column + width + width - 1];

                    // Each data row becomes a scatter-with-lines series on the secondary axes,
                    // named by its 1-based row number, with plot order 4 + i (the first row gets
                    // 4).
                    Series valSeries = series.NewSeries();

                    valSeries.Formula = "=SERIES(\"" + (i + 1) + "\"," + x.GetAddress(true, true, true) + "," + y.GetAddress(true, true, true) + "," + (4+i) + ")";
                    valSeries.ChartType = XlChartType.xlXYScatterLines;
                    valSeries.AxisGroup = XlAxisGroup.xlSecondary;
                    valSeries.Format.Line.ForeColor.RGB = ColorTranslator.ToOle(System.Drawing.Color.Gray);
                    valSeries.MarkerStyle = XlMarkerStyle.xlMarkerStyleCircle;
                    valSeries.MarkerSize = 11;
                    valSeries.MarkerBackgroundColor = ColorTranslator.ToOle(System.Drawing.Color.White);
                    valSeries.MarkerForegroundColor = ColorTranslator.ToOle(System.Drawing.Color.Black);
                    // The fifth argument turns on the series name, so each centred marker label
                    // shows its row number.
                    valSeries.ApplyDataLabels(XlDataLabelsType.xlDataLabelsShowNone, Type.Missing, Type.Missing, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    valSeries.DataLabels().Position = XlDataLabelPosition.xlLabelPositionCenter;
                }

                // Both value axes and the secondary category axis are fixed to 0–4, so the column
                // bands and the scatter points share one scale. Only the secondary value axis
                // keeps outside ticks, one per unit.
                chartObject.Chart.HasLegend = false;
                Axis x1 = (Axis)chartObject.Chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary);
                x1.MinimumScale = 0;
                x1.MaximumScale = 4;
                x1.TickLabelPosition = XlTickLabelPosition.xlTickLabelPositionNone;
                x1.MajorTickMark = XlTickMark.xlTickMarkNone;

                Axis x2 = (Axis)chartObject.Chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlSecondary);
                x2.MinimumScale = 0;
                x2.MaximumScale = 4;
                x2.TickLabelPosition = XlTickLabelPosition.xlTickLabelPositionNone;
                x2.MajorTickMark = XlTickMark.xlTickMarkOutside;
                x2.MajorUnit = 1;

                Axis y1 = (Axis)chartObject.Chart.Axes(XlAxisType.xlCategory, XlAxisGroup.xlSecondary);
                y1.MinimumScale = 0;
                y1.MaximumScale = 4;
                y1.TickLabelPosition = XlTickLabelPosition.xlTickLabelPositionNone;
                y1.MajorTickMark = XlTickMark.xlTickMarkNone;
                y1.MajorGridlines.Format.Line.Visible = MsoTriState.msoFalse;

                Axis y2 = (Axis)chartObject.Chart.Axes(XlAxisType.xlCategory, XlAxisGroup.xlPrimary);
                y2.TickLabelPosition = XlTickLabelPosition.xlTickLabelPositionNone;
                y2.MajorGridlines.Format.Line.Visible = MsoTriState.msoFalse;

                // A zero gap width makes the stacked columns touch, so they form continuous
                // coloured bands behind the points.
                chartObject.Chart.ChartGroups(1).GapWidth = 0;
            }
        }

        public void CreateBudgetCube()
        {
            Model.Workbook workbook = WorkbookSet.GetWorkbook();
            Connection connection = workbook.Connections.First();

            TalmeVio.Data.PivotDefinition.Cube cube = null;
            string joinpropName = null;
            // The callback stores the cube and its join property. If the editor is cancelled, cube
            // stays null and the method returns.
            FormExtensions.ShowDialog<IPlanningCubeEditor>(f => f.Init(connection), f =>
            {
                cube = f.GetCube();
                joinpropName = f.GetCubeJoinProperty();
            });
            if(cube == null)
                return;
             
            IConnection dbConnection = null;
            // A new multidimensional connection comes from the editor. The cast below assumes the
            // editor returns a Connection.
            if (FormExtensions.ShowDialog<IConnectionEditor>(frm => frm.NewConnection(QueryTypes.Multidimensional), frm => { dbConnection = frm.GetConnection(); }) != true || dbConnection == null)
                return;
            var newConnection = new Connection();
            newConnection.CopyFrom((Connection)dbConnection);
            newConnection.Cube = new StringVariable(cube.Name);

            // Any exception while reading CUBE_NAME is taken to mean the cube does not exist.
            bool exists;
            try
            {
                WorkbookSet.DataEngine.GetCubeProp(newConnection, "CUBE_NAME");
                exists = true;
            }
            catch
            {
                exists = false;
            }

            if (exists)
            {
                // Cancel leaves the existing cube alone and stops. OK deletes it and clears the
                // engine cache so no stale metadata is used when creating it again.
                if (MessageBox.Show("Cube exists, delete?", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                 return;
                WorkbookSet.DataEngine.DeleteCube(newConnection, true);
                WorkbookSet.DataEngine.ClearCache();
            }

            WorkbookSet.DataEngine.CreateCube(newConnection, cube);

            // The mashup joins the workbook's first connection (master) to the new cube
            // (dependent), matching the master's MEMBER_UNIQUE_NAME with the join property chosen
            // in the editor.
            var mashupConnection = new Connection(ConnectionType.Mashup, "Mashup", "Mashup", cube.Name);
            mashupConnection.MashupDefinition = new MultidimensionalMashupDefintion();

            var masterSource = new MultidimensionalMashupSource{Connection = connection};
            var dependentSource = new MultidimensionalMashupSource { Connection = newConnection, MasterJoinProperty = "MEMBER_UNIQUE_NAME", DependentJoinProperty = joinpropName };

            mashupConnection.MashupDefinition.Sources.Add(masterSource);
            mashupConnection.MashupDefinition.Sources.Add(dependentSource);

            mashupConnection.Properties["XL3_SERVER_CAPTION"] = "Mashup";
            mashupConnection.Properties["XL3_DATABASE_CAPTION"] = ObjectDescriptionHelper.GetDatabaseDescription(connection);
            mashupConnection.Properties["XL3_CUBE_CAPTION"] = cube.Name;

            // Each ID is requested after the previous connection has been added, so the second
            // lookup already sees the first ID as taken.
            newConnection.Id = workbook.Connections.GetAvailableID();
            workbook.Connections.Add(newConnection);
            mashupConnection.Id = workbook.Connections.GetAvailableID();
            workbook.Connections.Add(mashupConnection);

            WorkbookSet.DataEngine.ClearCache();
        }

        /// <summary>
        /// The `as` cast gives null when the selected chart is not a SmallMultipleChart. The chart
        /// is redrawn only when the dialog returns true.
        /// </summary>
        public void SmallMultipleManualLayout()
        {
            if ( FormExtensions.ShowDialog<ISmallMultipleManualLayout>( f => f.SetContext( _selectedSmallMultipleChart.Chart as Model.SmallMultipleChart ) ) == true )
            {
                _selectedSmallMultipleChart.RefreshChart( false, false, true, false );
            }
        }

        /// <summary>
        /// Defaults to the active cell and returns null when no report is found.
        /// </summary>
        private FreestyleReport TryGetFreestyleReport( TalmeVio.Model.Range cell = null, bool lookAround = true, bool warnIfNotPublished = false )
        {
            // The exact lookup at the cell comes first. The nearby search runs only when
            // lookAround is set. warnIfNotPublished is taken as given: a freestyle report has no
            // published state here, so there is nothing to warn of.
            cell = cell ?? WorkbookSet.ActiveCell;

            FreestyleReport freeRep;
            if (cell.Worksheet.TryGetFreestyleReport(cell.Location, out freeRep))
                return freeRep;
            if (lookAround && new FreestyleReportSerialiser(WorkbookSet).TryFindExistingReport(cell, out freeRep))
                return freeRep;
            return null;
        }

        public void FreestyleProperties()
        {
            try
            {
                // Only a report found exactly at the active cell is edited. Without one, the
                // command does nothing.
                FreestyleReport freeRep = TryGetFreestyleReport(lookAround: false);
                if (freeRep == null)
                    return;

                bool? didSomething;
                if ((didSomething = FormExtensions.ShowDialog<IFreestyleReportProperties>(f => f.Report = freeRep)) == true)
                {
                    // The refresh again uses the active cell without a nearby search, so it finds
                    // the same report. The ribbon is invalidated afterwards so its buttons reflect
                    // the changed properties.
                    FreestyleRefresh(false, false, drillAxis: null,drillUp: null);
                    Menus.InvalidateFreeformRibbon();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }

            return;
        }

        public void FreestyleTranspose()
        {
            try
            {
                FreestyleReport freeRep = TryGetFreestyleReport(lookAround: false);
                if (freeRep == null)
                    return;

                var workbook = WorkbookSet.GetWorkbook();
                // The controller comes from the shared collection for this workbook and report.
                TalmeVio.Controller.FreestyleReportController freeController = FreestyleReportControllerCollection.Get(WorkbookSet.DataEngine, workbook, freeRep);

                // The location is saved before transposing because the report's shape changes.
                var selectionPoint = WorkbookSet.ActiveCell.Location;
                // Screen updating is hidden for both the transpose and the refresh at the data
                // origin.
                using (new ExcelHideUpdate(WorkbookSet.Application))
                {
                    freeController.Transpose();

                    // Refresh, but not so that we check for other refreshed reports nearby.
                    FreestyleRefresh(false, false, freeRep.DataOrigin, refreshArea: null);
                }

                // The same address is selected again if it still falls inside one of the report's
                // ranges. Otherwise the selection moves to the data origin, for example when it
                // lay in a column the transposed report no longer covers.
                TalmeVio.Model.Range selectedCell = WorkbookSet.GetWorksheet().Cells[selectionPoint];
                if (freeRep.Ranges.All(r => r.Intersect(selectedCell) == null))
                    selectedCell = freeRep.DataOrigin;

                ((Model.Range)selectedCell)?.ExcelRange?.Select();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }

            return;
        }

        /// <summary>
        /// Refreshes the report at the active cell, limited to the current selection when that
        /// selection spans more than one cell.
        /// </summary>
        public void RefreshSelectedFreestyleReport( bool lookAround = false )
        {
            try
            {
                FreestyleRefresh( false, lookAround, refreshSelectedArea: true );
            }
            catch( Exception ex )
            {
                MessageBox.Show( ex );
            }
        }

        public void InsertFreestyleReport()
        {
            try
            {
                // createNewReport is true, so when no report sits at the active cell the user is
                // asked for a connection and a new report is built there.
                FreestyleRefresh(true, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }

            return;
        }

        public void InsertNewFreestyleReport()
        {
            try
            {
                // A grid is inserted without a connection and then converted, all while screen
                // updating is hidden.
                using (new ExcelHideUpdate(Application))
                {
                    InsertGrid((Connection)null);
                    ConvertGridToFreestyleReport(false);                
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        /// <summary>
        /// Refreshes an existing report from its data origin, with no creation and no nearby
        /// search.
        /// </summary>
        private void FreestyleRefresh(FreestyleReport freeRep)
        {
            FreestyleRefresh(false, false, freeRep.DataOrigin);
        }

        private void FreestyleRefresh(bool createNewReport, bool lookAround, TalmeVio.Model.Range cell = null,
            TalmeVio.Model.Range refreshArea = null, Connection conn = null, Action<FreestyleReport> configureNewReport = null, bool refreshSelectedArea = false, Axes? drillAxis = null, bool? drillUp = null)
        {
            // The placeholder appears in the error message if a failure happens before the cell
            // address is known.
            string whereat = "<unknown>";
            try
            {
                cell = cell ?? WorkbookSet.ActiveCell;
                whereat = cell.GetAddress(true, true, true);
                
                FreestyleReport freeRep = TryGetFreestyleReport(cell, lookAround);
                bool creatingNew = false;
                // With no report found, a plain refresh returns quietly. Creation needs a
                // connection: either the one passed in, or one picked by the user, where
                // cancelling returns without change.
                if (freeRep == null)
                {
                    if (!createNewReport)
                        return;

                    if (conn == null)
                    {
                        if (!TryGetConnection(out IConnection dummycon, QueryTypes.Multidimensional))
                            return;
                        conn = (Connection)dummycon;
                    }
                    
                    creatingNew = true;
                }

                // New reports, and reports whose MembersOnColumns is null, are always refreshed
                // whole, so any area passed in is discarded.
                if(creatingNew || freeRep?.MembersOnColumns == null)
                {
                    refreshArea = null;
                } 
                else if(refreshSelectedArea)
                {
                    // A single-cell selection counts as the whole report. For example, selecting
                    // B2 refreshes everything, while B2:D5 narrows the refresh to that block.
                    refreshArea = refreshArea ?? WorkbookSet.SelectedRange;
                    if( refreshArea != null && refreshArea.Count == 1 )
                        refreshArea = null;
                }

                // freeRep is non-null here, since a missing report either returned or set
                // creatingNew. The area is clipped to the data area, except on a drill-down on
                // rows or columns, where it may reach outside.
                if (refreshArea != null && !creatingNew)
                {
                    if ((drillAxis == Axes.Columns || drillAxis == Axes.Rows) && drillUp == false)
                    {
                        // allow this thru.
                    }
                    else
                        refreshArea = refreshArea.Intersect(freeRep.DataArea);
                }

                // Pending offline writes must be settled first. Submit commits them and Ignore
                // deletes them. Cancel, or any other dialog result, ends without refreshing.
                if (freeRep?.OfflineWrites?.Count > 0)
                {
                    var fc = new TalmeVio.Excel.Controller.FreestyleReportController(WorkbookSet.DataEngine, cell.Worksheet.Workbook, freeRep);

                    using (var dlg = new OutstandingWritesDialog(freeRep))
                    {
                        switch ((OutstandingWritebackActionType) dlg.ShowDialog())
                        {
                            case OutstandingWritebackActionType.SubmitAndContinue:
                                fc.CommitWriteback();
                                break;
                            case OutstandingWritebackActionType.IgnoreAndContinue:
                                fc.DeleteWrites(freeRep.OfflineWrites);
                                break;
                            case OutstandingWritebackActionType.Cancel:
                            default:
                                return;
                        }
                    }
                }

                var serialiser = new FreestyleReportSerialiser(WorkbookSet);
                // The drill flags are set only for a drill-down (drillUp false). For a drill-up
                // both stay at the serialiser's defaults.
                if (drillAxis != null && drillUp == false)
                {
                    serialiser.IsDrillingColumns = drillAxis == Axes.Columns;
                    serialiser.IsDrillingRows = drillAxis == Axes.Rows;
                }

                // The caller's callback runs on the serialiser's NewReport event, which lets it
                // configure the report the serialiser creates.
                if (configureNewReport != null)
                    serialiser.NewReport += (sender, e) => configureNewReport(e.Data);
               
                // This will only potentially reset formats if it's creating a new report or if a freestyle refresh has apply format(s) actioned. 
                if (creatingNew || freeRep.ApplyFormats || freeRep.ApplyFormatsWriteback)
                {
                    cell.Worksheet.Workbook.UpdateFormats();
                }

                // conn is null unless it was passed in or a new report needed one.
                serialiser.Serialise(cell, refreshArea, conn);

                // The ribbon and the writeback task pane are updated only after a successful
                // serialise.
                Menus.InvalidateFreeformRibbon();
                RefreshWritebackTaskpane();
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, and the message gains the
                // cell address; the public commands catch this and show it.
                throw new Exception("Error refreshing FreeformReport at " + whereat + Environment.NewLine + ex.Message, ex);
            }
        }
    }
}
