using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SpreadsheetGear;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Repository;
using StringExtensions = TalmeVio.StringExtensions;
using Report = TalmeVio.Data.ReportDefinition.Report;
using QueryTable = TalmeVio.Web.Mvc.Model.QueryTable;
using File = System.IO.File;
using CellParameter = TalmeVio.Model.CellParameter;

namespace TalmeVio.Web.Mvc.Controller
{
    /// <summary>
    /// The Power BI grid controller
    /// </summary>
    public class PowerBIGridController
    {
        /// <summary>
        /// The _book.
        /// </summary>
        private WebBook _book;

        /// <summary>
        /// The _conn.
        /// </summary>
        private Data.Connection _conn;

        /// <summary>
        /// The _repo.
        /// </summary>
        private Repository.Repository _repo;

        /// <summary>
        /// The _context.
        /// </summary>
        private IExtensionContext _context;

        /// <summary>
        /// The _key.
        /// </summary>
        private string _key;

        /// <summary>
        /// The _db connection string.
        /// </summary>
        private string _dbConnectionString;

        /// <summary>
        /// Initializes a new instance of the <see cref="PowerBIGridController"/> class.
        /// </summary>
        /// <param name="reportPath">
        /// The report path.
        /// </param>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <param name="newBook">
        /// The new book.
        /// </param>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <param name="dbConnectionString">
        /// The db connection string.
        /// </param>
        public PowerBIGridController(string reportPath, IExtensionContext context, WebBook newBook, string key, string dbConnectionString)
        {
            _context = context;
            _repo = new Repository.Repository();
            _key = key;
            _dbConnectionString = dbConnectionString;
            if (newBook != null)
            {
                // A new book has no saved path, so UpdateWorkbook treats it as changed and saves
                // it on first use.
                this.IsNewWorkbook = true;
                _book = newBook;
                this.WorkbookPath = null;
                // A fresh GUID name keeps a new book from colliding with a saved report of the
                // same title.
                _book.PublicationInfo.Name = System.Guid.NewGuid().ToString();
            }
            else
            {
                WebRenderer rend = new WebRenderer(context);
                rend.LoadReport(reportPath, context, false);
                _book = rend.Book;
                // The path keeps only the file name without folder or extension.
                this.WorkbookPath = System.IO.Path.GetFileNameWithoutExtension(reportPath);
            }
        }

        /// <summary>
        /// Gets a value indicating whether is new workbook.
        /// </summary>
        public bool IsNewWorkbook { get; private set; }

        /// <summary>
        /// Gets the workbook path.
        /// </summary>
        public string WorkbookPath { get; private set; }

        /// <summary>
        /// Never assigned in this class, so it stays null.
        /// </summary>
        public string WorkbookName { get; private set; }

        /// <summary>
        /// Converts object to string.
        /// Used for DBNull values to get as empty string.
        /// </summary>
        /// <param name="val">
        /// The val.
        /// </param>
        /// <returns>
        /// The string value.
        /// </returns>
        private string GetString(object val)
        {
            // Database NULLs and missing values both become empty strings, so columns can be
            // compared without null checks.
            if (val is DBNull || val == null)
            {
                return string.Empty;
            }

            // Any other non-string value throws an InvalidCastException here.
            return (string)val;
        }

        /// <summary>
        /// Check if the connection is selected. 
        /// </summary>
        /// <param name="availableSources">
        /// The available sources.
        /// </param>
        /// <returns>
        /// True if a connection is selected.
        /// </returns>
        public bool IsConnectionSelected(out List<PbiConnection> availableSources)
        {
            availableSources = new List<PbiConnection>();
            // The key interleaves two GUIDs: characters at even positions form the user id and
            // those at odd positions the collection id. A key whose halves do not parse as GUIDs
            // throws a FormatException.
            Guid userId = Guid.Parse(new string(_key.Where((c, i) => i % 2 == 0).ToArray<char>()));
            Guid collectionId = Guid.Parse(new string(_key.Where((c, i) => i % 2 != 0).ToArray<char>()));

            DataTable dtOds =
                QueryTable.ExecuteProcedure(_dbConnectionString, "ap_XL3_GetConnections", new object[,] { { "userid", userId }, { "collectionid", collectionId } });

            foreach (DataRow row in dtOds.Rows)
            {
                // A connection counts as the default only when cIsDefault is exactly "Y".
                PbiConnection connection = new PbiConnection(GetString(row["cDescription"]), GetString(row["cOdcFile"]), GetString(row["cIsDefault"]) == "Y");
                availableSources.Add(connection);
            }

            // The list of available sources is filled even when the book has no connection yet, so
            // the caller can offer a choice.
            if (_book.Connections.FirstOrDefault() == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set the connection in the workbook
        /// </summary>
        /// <param name="connection">
        /// The connection.
        /// </param>
        public void SetConnection(PbiConnection connection)
        {
            // The book is left with exactly this one connection, with id 1.
            _book.Connections.Clear();
            Data.Connection conn = new Data.Connection();
            conn.Id = 1;
            conn.Type = Data.ConnectionType.PowerBiCloud;
            conn.Server = new StringVariable(Controller.PowerBIController.Resource);
            conn.Database = new StringVariable("sobe_wowvirtualserver-29d29f91-9272-4cd3-a3fe-716dca9a51b2");
            conn.Cube = new StringVariable("Model");

            conn.Properties["Location"] = "https://wabi-north-europe-redirect.analysis.windows.net/xmla?vs=sobe_wowvirtualserver&db=29d29f91-9272-4cd3-a3fe-716dca9a51b2";
            conn.Properties["integrated security"] = "ClaimsToken";
            conn.Properties["mdx compatibility"] = "1";
            conn.Properties["safety options"] = "2";
            conn.Properties["update isolation level"] = "2";

            conn.RequiresPassword = new BoolVariable(true);
            // Kept so UpdateWorkbook can add the connection back if the book's list is empty.
            _conn = conn;
            _book.Connections.Add(conn);
            // Called after the add so the book picks up the new connection.
            _book.UpdateConnections();
        }

        /// <summary>
        /// Updates the _book.
        /// </summary>
        /// <param name="filters">
        /// The filters.
        /// </param>
        /// <param name="rows">
        /// The rows.
        /// </param>
        /// <param name="cols">
        /// The cols.
        /// </param>
        public void UpdateWorkbook(string[] filters, string[] rows, string[] cols)
        {
            // A book without a saved path is always saved.
            bool updated = string.IsNullOrEmpty(this.WorkbookPath);

            // If SetConnection has not been called, _conn is null and a null entry is added here.
            if (_book.Connections.Count == 0)
            {
                _book.Connections.Add(_conn);
                _book.UpdateConnections();
                updated = true;
            }

            TalmeVio.Model.Worksheet sh, pbiparmsheet;

            // Sheets come first because the grid is placed on the first visible sheet and the axes
            // write to the parameter sheet.
            updated = this.CreateSheets(updated, out sh, out pbiparmsheet);
            Grid grid = this.CreateGrid(ref updated, sh);
            updated = this.UpdateReport(filters, rows, cols, updated, pbiparmsheet, grid);

            if (updated)
            {
                byte[] css = null;
                if (_book.SupportFiles != null)
                {
                    if (_book.SupportFiles.ContainsKey("workbook.css"))
                    {
                        css = _book.SupportFiles["workbook.css"];
                    }
                }
                else if (!string.IsNullOrEmpty(_book.CssFilePath))
                {
                    // The CSS file is read from disk only when the book carries no support files
                    // at all. If the support files exist but hold no workbook.css, no CSS is
                    // saved.
                    css = File.ReadAllBytes(_repo.MapPath(_book.CssFilePath));
                }

                // Saved in Excel 97-2003 format; the repository returns the new path, which marks
                // the book as saved.
                this.WorkbookPath = _repo.AddPowerBIBook(_book, _book.Workbook.SaveToMemory(FileFormat.Excel8), css, _book.PublicationInfo.Name);
            }
        }

        /// <summary>
        /// Updates the _book.
        /// </summary>
        /// <param name="filters">
        /// The filters.
        /// </param>
        /// <param name="rows">
        /// The rows.
        /// </param>
        /// <param name="cols">
        /// The cols.
        /// </param>
        /// <param name="updated">
        /// The updated.
        /// </param>
        /// <param name="parmsheet">
        /// The parmsheet.
        /// </param>
        /// <param name="grid">
        /// The grid.
        /// </param>
        /// <returns>
        /// Is the _book updated.
        /// </returns>
        private bool UpdateReport(string[] filters, string[] rows, string[] cols, bool updated, TalmeVio.Model.Worksheet parmsheet, Grid grid)
        {
            Report rep = grid.Report;
            TalmeVio.Model.Range rng = parmsheet.Cells["a1"];

            // The axes are rebuilt only when the current dimension names, with brackets trimmed
            // and joined by "~" in filter, row and column order, differ from the requested names.
            // Union drops duplicates, so a name asked for twice is compared once.
            if (
                (StringExtensions.Join((from h in (from d in rep.Axes[Axes.Filters].Dimensions
                                                   select d).Union(from d in rep.Axes[Axes.Rows].Dimensions
                                                                   select d).Union(from d in rep.Axes[Axes.Columns].Dimensions
                                                                                    select d)
                        select h.UniqueName.Replace("].[", ".").Trim(new char[] { '[', ']' })).ToList<string>(), "~")) !=
                (StringExtensions.Join((from f in filters.Union(rows.Union(cols)) select f).ToList<string>(), "~")))
            {
                updated = true;
                // The parameter sheet is hidden again, and all book parameters are cleared,
                // because SetupAxis rewrites them from cell A1.
                parmsheet.Visible = TalmeVio.Model.Worksheet.Visibility.VeryHidden;
                _book.Parameters.Clear();
                // Each axis continues from the cell where the previous one stopped. For example, 2
                // filters and 1 row use A1:A2 for the filters and A3 for the row.
                updated = this.SetupAxis(filters, Axes.Filters, updated, parmsheet, grid, rep, rng, out rng);
                updated = this.SetupAxis(rows, Axes.Rows, updated, parmsheet, grid, rep, rng, out rng);
                updated = this.SetupAxis(cols, Axes.Columns, updated, parmsheet, grid, rep, rng, out rng);
            }

            return updated;
        }

        /// <summary>
        /// Set up the axis.
        /// </summary>
        /// <param name="hiers">
        /// Selected hierarchies.
        /// </param>
        /// <param name="destAxis">
        /// The dest axis.
        /// </param>
        /// <param name="updated">
        /// Is the _book updated.
        /// </param>
        /// <param name="parmsheet">
        /// The parmsheet.
        /// </param>
        /// <param name="grid">
        /// The grid.
        /// </param>
        /// <param name="rep">
        /// The rep.
        /// </param>
        /// <param name="startrng">
        /// The startrng.
        /// </param>
        /// <param name="endrng">
        /// The endrng.
        /// </param>
        /// <returns>
        /// Is the _book updated.
        /// </returns>
        private bool SetupAxis(string[] hiers, Axes destAxis, bool updated, TalmeVio.Model.Worksheet parmsheet, Grid grid, Report rep, TalmeVio.Model.Range startrng, out TalmeVio.Model.Range endrng)
        {
            //// Set output value to same as input
            endrng = startrng;

            Dimension dim = default;
            if (hiers != null)
            {
                (from d in rep.Axes[destAxis].Dimensions select d).ToList().ForEach(d => d.Move(Axes.Unused));
                foreach (string hier in hiers)
                {
                    // A name such as "Sales.Region" is looked up as "[Sales].[Region]". Names that
                    // are not found are skipped and take no cell.
                    if (rep.TryFindDimension("[" + hier.Replace(".", "].[") + "]", out dim))
                    {
                        dim.Move(destAxis);
                        _book.Parameters.Add(new CellParameter(hier, endrng));
                        dim.MemberSelections.Clear();
                        // The dimension's member selection becomes the expression held in its
                        // parameter cell, replacing any earlier selection.
                        dim.MemberSelections.Add(new MemberSelection(new RangeSelectionItem(endrng), MemberSelectionType.Text));
                        endrng = endrng.Offset(1, 0);
                    }
                }
            }

            return updated;
        }

        /// <summary>
        /// Create the grid.
        /// </summary>
        /// <param name="updated">
        /// The updated.
        /// </param>
        /// <param name="sh">
        /// The sh.
        /// </param>
        /// <returns>
        /// The grid.
        /// </returns>
        private Grid CreateGrid(ref bool updated, TalmeVio.Model.Worksheet sh)
        {
            // Only the first grid on the sheet is reused, and a grid is built only when there is
            // none.
            Grid grid = sh.Grids.FirstOrDefault();
            if (grid == null)
            {
                grid = new Grid();
                sh.Grids.Add(grid);
                grid.Guid = Guid.NewGuid();
                // The report is built from _conn, so SetConnection must have run before a new grid
                // is created.
                grid.Report = _context.DataEngine.BuildReport(_conn);

                GridController gridController = new GridController(_context.DataEngine, _book, grid);
                gridController.InitDefaults();
                updated = true;
                // Registering the grid in the dependency tree lets the book recalculate it when
                // its inputs change.
                _book.DependencyTree.Add(new DependentItem { ItemType = DependentItem.ItemTypes.Grid, ID = grid.Guid.ToString() });
            }

            return grid;
        }

        /// <summary>
        /// Create the sheets.
        /// </summary>
        /// <param name="updated">
        /// The updated.
        /// </param>
        /// <param name="sh">
        /// The sh.
        /// </param>
        /// <param name="parmsheet">
        /// The parmsheet.
        /// </param>
        /// <returns>
        /// Is the _book updated.
        /// </returns>
        private bool CreateSheets(bool updated, out TalmeVio.Model.Worksheet sh, out TalmeVio.Model.Worksheet parmsheet)
        {
            // If no sheet is visible, sh is null and CreateGrid then fails.
            sh = _book.Worksheets.FirstOrDefault(s => s.Visible == TalmeVio.Model.Worksheet.Visibility.Visible);
            parmsheet = _book.Worksheets.FirstOrDefault(s => s.Name == "@@XL3PARMS@@");

            if (parmsheet == null)
            {
                // The parameter sheet is inserted at position 1, so the first sheet keeps its
                // place.
                parmsheet = _book.Worksheets.Insert(1, "@@XL3PARMS@@");
                parmsheet.Visible = TalmeVio.Model.Worksheet.Visibility.VeryHidden;
                updated = true;
            }

            return updated;
        }
    }
}
