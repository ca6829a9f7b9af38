/*
 * Builds new in-memory workbooks from the FormatSheet.xml template in the repository directory,
 * optionally holding one grid or one dashboard chart. CreateNewBook yields a read-only book with a
 * single active sheet. The grid variants then register the grid's connection, place the grid on
 * that active sheet and add it to the dependency tree. The chart variant inserts a dashboard sheet
 * and wires a small multiple chart into it.
 */
using System;
using System.Drawing;
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data;
using TalmeVio.Model.Charting;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.View.GridSerialising;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Security;

namespace TalmeVio.Web.Site.MvcShim.Controller
{
    public static class WorkbookCreator
    {
        /// <summary>
        /// The template is loaded through a WebRenderer and its book taken over; publication info
        /// is cleared and the DPI set from the caller.
        /// </summary>
        public static WebBook CreateNewBook(this IExtensionContext context, int dpi)
        {
            TalmeVio.Web.Repository.Repository repo = new TalmeVio.Web.Repository.Repository();
            string Rpt = repo.TalmeVioDirectory + "/FormatSheet.xml";

            WebRenderer renderer = new WebRenderer(context);
            renderer.LoadReport(Rpt, context, false);
            WebBook book = renderer.Book;
            book.WindowInfo.Dpi = dpi;

            book.ReadOnly = true;
            book.PublicationInfo.Clear();

            // Sheet1 goes in at index 0 and becomes the active sheet, which AddGridToBook relies
            // on when placing a grid.
            Worksheet ws = book.Worksheets.Insert(0, "Sheet1");
            book.ActiveWorksheet = ws;

            return book;
        }

        /// <summary>
        /// Builds a default grid report over the connection through CreateNewGrid before adding it
        /// to the book.
        /// </summary>
        public static WebBook CreateNewBookWithGrid(this IExtensionContext context, int dpi, DataEngine de, Connection conn)
        {
            WebBook book = CreateNewBook(context, dpi);
            Grid grd = CreateNewGrid(de, book, conn);
            conn.Id = 1;   // The webdesigner assumes that there's at least 1 connection. The connection will not be used and will not be saved.
            AddGridToBook(book, grd);
            return book;
        }

        /// <summary>
        /// Uses a grid built by the caller, and its report's connection is added to the book as it
        /// is.
        /// </summary>
        public static WebBook CreateNewBookWithGrid(this IExtensionContext context, int dpi, Grid grd)
        {
            WebBook book = CreateNewBook(context, dpi);
            AddGridToBook(book, grd);
            return book;
        }

        public static WebBook CreateNewBookWithDynamicChart(this IExtensionContext context, int dpi, DataEngine de, Connection conn, out Report report, out TalmeVio.Web.Mvc.Model.SmallMultipleChart smc)
        {
            WebBook book = CreateNewBook(context, dpi);

            conn.Id = 1;
            book.Connections.Add(conn);
            // Inserted at index 0, ahead of Sheet1, under a name produced by
            // GetUserFriendlySheetName.
            Worksheet ws = book.Worksheets.Insert(0, book.GetUserFriendlySheetName("TalmeVioDashboard"));
            ws.Dashboard = new Dashboard();
            ws.Dashboard.Targets.Clear();

            DashboardTarget db = new DashboardTarget();
            // One 10 by 10 layout target; the chart item added below spans 9 rows and 9 columns of
            // it.
            db.Rows = 10;
            db.Columns = 10;
            ws.Dashboard.Targets.Add(db);

            smc = new TalmeVio.Web.Mvc.Model.SmallMultipleChart();
            smc.SetNewChartDefaults();
            SmallMultipleChartController.SetupNewCubeChart(de, conn, smc);

            SmallMultipleChartController controller = new SmallMultipleChartController(de, book, smc);
            controller.SetChartType(TalmeVio.Model.SmallMultipleChart.CustomChartTypes.UnitChart, SeriesChartType.Column, MarkerStyle.None, MarkerStyleEx.None, AxisType.Primary, TalmeVio.Model.SmallMultipleChart.JavascriptChartOptions.MapPlotTypes.PointColor, TalmeVio.Model.BusinessChart.ChartDefs.W_Sideways);
            controller.SetBusinessChartDefaultSelections();

            Color[] colPal = ChartBuilder.GetColorPalette(TalmeVio.Model.BusinessChart.ChartDefs.W_Sideways);
            controller.SetupDefaultAppearance(colPal, Color.Gray, Color.Black);



            ws.SmallMultipleCharts.Add(smc);
            smc.Left = (float)0;
            smc.Top = (float)0;
            smc.Width = (float)400;
            smc.Height = (float)400;

            DashboardItem dashItem = new DashboardItem();
            dashItem.ContainedObject = smc;
            ws.Dashboard.Items.Add(dashItem);

            report = smc.Report;

            dashItem.Configs.Add(new DashboardItemConfig()
            {
                TargetID = db.TargetID,
                RowSpan = 9,
                ColumnSpan = 9
            });

            // The chart is redrawn only after it has been sized, placed on the sheet and added to
            // the dashboard.
            book.RefreshSmallMultipleChart(smc, TalmeVio.Model.SmallMultipleChart.RefreshMode.Redraw);

            return book;
        }

        /// <summary>
        /// Registers the grid report's connection, places the grid on the active sheet and records
        /// it in the dependency tree keyed by the grid Guid string.
        /// </summary>
        static void AddGridToBook(WebBook book, Grid grd)
        {
            book.Connections.Add(grd.Report.Connection);
            book.ActiveWorksheet.Grids.Add(grd);

            DependentItem dep = new DependentItem();
            dep.ItemType = DependentItem.ItemTypes.Grid;
            dep.ID = grd.Guid.ToString();
            book.DependencyTree.Add(dep);
        }

        /// <summary>
        /// Gives the grid a fresh Guid, builds its report from the connection through the
        /// DataEngine, and lets GridController fill in default settings.
        /// </summary>
        static Grid CreateNewGrid(DataEngine de, WebBook book, Connection conn)
        {
            Grid grid = new Grid();
            grid.Guid = Guid.NewGuid();
            grid.Report = de.BuildReport(conn, false);

            GridController gridController = new GridController(de, book, grid);
            gridController.InitDefaults(null, null, true);
            return grid;
        }
    }

}
