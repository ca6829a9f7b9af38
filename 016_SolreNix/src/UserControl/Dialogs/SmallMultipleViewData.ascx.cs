/*
 * Shows the data behind a small-multiple chart as a table. Page_PreRender asks a DataTableBuilder
 * for the title, number format and data of the chart at the optional grid Point. It adds one
 * read-only bound column per data column, binds the table to the DataGrid, and puts the title in a
 * hidden field for the page.
 */
namespace SolreNix.UserControl.Dialogs
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Drawing;
    using System.Web.UI.HtmlControls;
    using TalmeVio;
    using TalmeVio.Controller;
    using TalmeVio.Model;
    using TalmeVio.Web.Site.WebControls;
    using System.Web;
    using TalmeVio.Web.Mvc.Model;
    using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
    using TalmeVio.Data.Access;
    using TalmeVio.Data;

    /// <summary>
    /// Small Multiples data dialog.
    /// </summary>
    public partial class SmallMultipleViewData : Dialog
    {
        /// <summary>
        /// Gets or sets containing workbook.
        /// </summary>
        public WebBook Workbook { get; internal set; }

        /// <summary>
        /// Gets or sets containing chart.
        /// </summary>
        public SmallMultipleChart Chart { get; internal set; }

        /// <summary>
        /// Gets or sets where in the grid the chart resides.
        /// </summary>
        public Point? Point { get; internal set; }

        /// <summary>
        /// Prerender the control.
        /// </summary>
        /// <param name="sender">Parent object.</param>
        /// <param name="e">Event source.</param>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            TalmeVio.View.SmallMultipleCharts.DataTableBuilder dataTableBuilder = new TalmeVio.View.SmallMultipleCharts.DataTableBuilder(this.DataEngine, this.Chart);

            string title = dataTableBuilder.GetTitle(this.Point);
            string numberFormatString = dataTableBuilder.GetNumberFormatString();
            DataTable dataTable = dataTableBuilder.BuildTable(this.Point);

            // nowrap keeps each cell on one line while the grid fills the full width.
            this.grid.Style["white-space"] = "nowrap";
            this.grid.Width = new Unit(100, UnitType.Percentage);

            this.grid.HeaderStyle.Font.Bold = true;
            for (int i = 0; (i < dataTable.Columns.Count) && (i < dataTable.Columns.Count); i++)
            {
                var col = dataTable.Columns[i];

                var tbc = new BoundColumn()
                {
                    DataField = col.ColumnName,
                    HeaderText = col.Caption,
                    ReadOnly = true,
                    Visible = true
                };
                // Integer division spreads the width evenly and rounds down: 3 columns get 33%
                // each, 99% in total. The loop never runs when there are zero columns, so this
                // never divides by zero.
                tbc.ItemStyle.Width = new Unit(100 / dataTable.Columns.Count, UnitType.Percentage);

                if (ReaderHelper.GetDataType(dataTable.Columns[i].DataType) == DataTypes.Numeric)
                {
                    tbc.ItemStyle.HorizontalAlign = HorizontalAlign.Right;
                    // Numeric columns wrap the chart's format string in a composite placeholder,
                    // so a format of "#,##0.00" becomes "{0:#,##0.00}".
                    tbc.DataFormatString = "{0:" + numberFormatString + "}";
                }

                this.grid.Columns.Add(tbc);
            }

            // The columns are added before DataBind so that the binding renders through them.
            this.grid.DataSource = dataTable;
            this.grid.DataBind();

            this.title.Value = title;
        }
    }
}
