/*
 * Builds and inserts lookup formulas, ranking tables, data series and grid breakouts, each
 * starting from the active cell. For lookups, the starting slice comes from one of three places.
 * An empty cell inside a grid gets cell references to the grid's filter, row and column header
 * cells, built by the CreateDefaultSliceFor methods through AddHierarchyToSlice. A parsable lookup
 * formula gets the slice parsed from that formula. Any other cell gets an empty slice. The
 * dialog's result then becomes a new formula in the chosen destination. The ranking and data
 * series commands check for a suitable connection, take the choices from a modal form, and
 * serialise after the form is closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, TalmeVio.Excel.Model.IClearDataEngineCacheProvider, TalmeVio.Excel.Model.IConnectionCallbacks
    {
        /// <summary>
        /// Adds the filter <see cref="Dimension"/>s of the report to the slice.
        /// </summary>
        private void CreateDefaultSliceForFilters(Dictionary<string, IVariable<string>> slice, TalmeVio.Model.Grid gridWithXl3Lookup)
        {
            // Filters are read down a column beside the filter origin. Each filter takes the next
            // row, and colModifier 1 shifts one column right. For example, an origin of X=2, Y=5
            // puts the second filter (offset 1) at row 6, column 3, written as an absolute
            // reference.
            Point filterOrigin = gridWithXl3Lookup.GetFiltersOrigin();

            // Counts the filters so each one reads from its own row below the origin.
            int cellOffset = 0;

            foreach (Dimension d in gridWithXl3Lookup.Report.Axes[Axes.Filters].Dimensions)
            {
                AddHierarchyToSlice(slice, gridWithXl3Lookup, filterOrigin, d, cellOffset, true, true, false, 1);
                cellOffset++;
            }
        }

        /// <summary>
        /// Row dimensions sit side by side along the row member origin. Each dimension takes the
        /// next column, and the row part of the reference is left relative, so filling the lookup
        /// down follows each row's members.
        /// </summary>
        private void CreateDefaultSliceForRows(Dictionary<string, IVariable<string>> slice, TalmeVio.Model.Grid gridWithXl3Lookup)
        {
            // Zero-based, so the first row dimension reads the origin cell itself.
            int dimIndex = 0;

            // the last dim set is the member origin
            Point rowOrigin = gridWithXl3Lookup.GetRowsMemberOrigin();
            foreach (Dimension d in gridWithXl3Lookup.Report.Axes[Axes.Rows].Dimensions)
            {
                AddHierarchyToSlice(slice, gridWithXl3Lookup, rowOrigin, d, dimIndex, false, true, true);
                dimIndex++;
            }
        }

        private void CreateDefaultSliceForColumns(Dictionary<string, IVariable<string>> slice, TalmeVio.Model.Grid gridWithXl3Lookup)
        {
            // Zero-based, so the first column dimension reads the origin row itself.
            int dimIndex = 0;

            // the last dim set is the member origin
            Point colOrigin = gridWithXl3Lookup.GetColumnsMemberOrigin();
            foreach (Dimension d in gridWithXl3Lookup.Report.Axes[Axes.Columns].Dimensions)
            {
                // Column dimensions are laid out down the header rows from the columns member
                // origin. The column part of the reference is left relative, so filling the lookup
                // across follows each column's members.
                AddHierarchyToSlice(slice, gridWithXl3Lookup, colOrigin, d, dimIndex, true, false, false);
                dimIndex++;
            }
        }

        /// <summary>
        /// Add a <see cref="Dimension"/> and <see cref="IVariable"/> that comes from a XL3 report, to the <see cref="Dictionary{TKey,TValue}"/> slice.
        /// </summary>
        private void AddHierarchyToSlice(Dictionary<string, IVariable<string>> slice, TalmeVio.Model.Grid gridWithXl3Lookup, Point origin, Dimension d, int counter, bool rowAbsolute, bool colAbsolute, bool offsetCols = true, int colModifier = 0)
        {
            // By default the counter moves down the rows from the origin.
            int rowNum = origin.Y + counter;
            int colNum = origin.X;
            // With offsetCols the counter moves along the columns instead, and the row stays at
            // the origin row.
            if (offsetCols)
            {
                colNum = origin.X + counter;
                rowNum = origin.Y;
            }

            // Point.X is the column and Point.Y is the row, so they are swapped here to fit the
            // row-then-column order of Cells. colModifier is applied after the offset in both
            // layouts.
            string formulaRef = WorkbookSet.ActiveSheet.Cells[rowNum, colNum + colModifier].GetAddressForFormula(rowAbsolute, colAbsolute, false, TalmeVio.Model.ReferenceStyles.A1);

            // The dimension's unique name is the slice key, so a later dimension with the same
            // unique name replaces the earlier entry.
            AddReferenceToSlice(WorkbookSet.DataEngine, gridWithXl3Lookup.Report.Connection, slice, d.UniqueName, d, formulaRef);
        }

        /// <summary>
        /// Builds the dialog's starting state, shows the dialog, and writes a lookup formula only
        /// if the dialog returns true and the final slice is not empty.
        /// </summary>
        internal void InsertOrEditLookup()
        {
            Dictionary<string, IVariable<string>> _Slice;

            var activeCell = WorkbookSet.ActiveCell;
            string formula = activeCell.Formula;

            bool isWriteable = false;
            // Used when no grid, parsed formula or workbook connection supplies an id.
            int connectionId = 1;
            // Defaults to the active cell. The dialog result can move it elsewhere.
            TalmeVio.Model.Range destinationAddress = WorkbookSet.ActiveCell;

            TalmeVio.Model.Grid gridWithXl3Lookup;

            TalmeVio.Data.Connection connection;
            Dictionary<IVariable<string>, IVariable<string>> xl3slice;

            // Is the active cell in a grid?
            gridWithXl3Lookup = GetActiveGrid(WorkbookSet.ActiveCell);

            // check if the active cell is empty
            if (gridWithXl3Lookup != null && string.IsNullOrEmpty(WorkbookSet.ActiveCell.Formula))
            {
                // Use an empty slice to allow the user to chose the connection and if they want to save to the report
                _Slice = new Dictionary<string, IVariable<string>>();

                // Uses the grid report's own connection so the prefilled references match its
                // dimensions.
                connectionId = gridWithXl3Lookup.Report.Connection.Id;

                // Filters, then rows, then columns. Because all three write into one dictionary, a
                // later axis overwrites an earlier one for a repeated unique name.
                CreateDefaultSliceForFilters(_Slice, gridWithXl3Lookup);
                CreateDefaultSliceForRows(_Slice, gridWithXl3Lookup);
                CreateDefaultSliceForColumns(_Slice, gridWithXl3Lookup);
            }
            else if(!GetFormulaSlice(activeCell, formula, out connection, out xl3slice, out isWriteable))
            {
                _Slice = new Dictionary<string, IVariable<string>>();
				// FirstOrDefault returns null when the workbook has no connections; the default
				// connection id is kept then.
				var firstConnection = WorkbookSet.GetWorkbook().Connections.FirstOrDefault();
				if (firstConnection != null)
				{
					connectionId = firstConnection.Id;
				}
            }
            else
            {
                // Reached only when the formula parsed, so connection and xl3slice are set.
                connectionId = connection.Id;
                // Turns the parsed variable keys into string keys, the form the dialog takes.
                _Slice = TalmeVio.View.Formulae.XL3LookupSerialiser.KeysToString(xl3slice);
            }

            // The result callback copies the dialog's choices over the local values. These are the
            // values the formula is generated from below.
            if (TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<TalmeVio.ViewModel.Forms.IInsertLookup, TalmeVio.ViewModel.Forms.IVueInsertLookup>(UseVueUI, f =>
            {
                f.Init(
                    WorkbookSet.GetWorkbook().Connections,
                    destinationAddress: destinationAddress,
                    connectionId: connectionId,
                    writeable: isWriteable,
                    slice: _Slice
                );
            },
              r =>
              {
                  // If the returned slice is empty, the Any() check below skips writing.
                  _Slice = r.Slice;
                  destinationAddress = r.DestinationAddress;
                  isWriteable = r.InsertWriteable;
                  connectionId = r.ConnectionId;
              }) == true
              && _Slice.Any())
            {
                // Wraps each string key back into a StringVariable, the key type the generator
                // takes, and writes the formula as the destination's value.
                destinationAddress.Value = View.Formulae.XL3LookupSerialiser.GenerateLookup(connectionId, _Slice.ToDictionary(kv => (IVariable<string>)new StringVariable(kv.Key), kv => kv.Value), isWriteable);
            }
        }

        /// <summary>
        /// Edits a lookup from the active cell's formula. Nothing happens when there is no active
        /// cell.
        /// </summary>
        internal void ShowEditLookup()
        {
            var activeCell = WorkbookSet.ActiveCell;

            // The cast makes the comparison test the Range value for null.
            if ((TalmeVio.Model.Range)activeCell == null)
            {
                return;
            }

            string formula = activeCell.Formula;

            TalmeVio.Data.Connection connection;
            Dictionary<IVariable<string>, IVariable<string>> slice;
            bool isWriteable;

            // An unparsable formula is not edited. The user can choose to start a new lookup
            // instead.
            if (!GetFormulaSlice(activeCell, formula, out connection, out slice, out isWriteable))
            {
                // This formula could not be parsed. Would you like to insert a new lookup?
                if (UserInterface.MessageBox.Show("This formula could not be parsed. Would you like to insert a new lookup?", TextResources.AddinName, MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    ShowInsertLookup();
                }

                return;
            }

            // Open in edit mode on shift
            if (Control.ModifierKeys == Keys.Shift)
            {
                // Edit the existing Lookup
                using (TalmeVio.Excel.UserInterface.Forms.InsertLookup form = new TalmeVio.Excel.UserInterface.Forms.InsertLookup())
                {
                    // This branch runs only when Shift alone is held. Adding Ctrl or Alt fails the
                    // equality test and goes to the dialog below instead.
                    form.InitInsertLookup(WorkbookSet, connection, slice, isWriteable);

                    form.ShowDialog();
                }
            }
            else
            {
                // Without Shift, the edit goes through the same path as an insert. That path
                // parses the formula again and shows the dialog.
                this.InsertOrEditLookup();
            }
        }

        /// <summary>
        /// Inserts a ranking table. It needs an active cell and a multidimensional connection that
        /// supports ranking on a dimension or axis.
        /// </summary>
        internal void ShowInsertRanking()
        {
            if ((TalmeVio.Model.Range)WorkbookSet.ActiveCell == null)
            {
                return;
            }

            // check that the current connection has the correct capabilities.
            TalmeVio.Data.Connection connection = CheckHasConnection(true, TalmeVio.Data.Access.QueryTypes.Multidimensional, TalmeVio.Model.DatabaseCapabilities.Capabilities.RankingOnDimensionOrAxis);

            // A null result means no suitable connection, so no form is shown.
            if (connection == null)
            {
                return;
            }

            // Stays null unless the form returns OK. That null value is the signal to stop after
            // the form is disposed.
            TalmeVio.View.RankingSerialiser rankingSerialiser = null;

            TalmeVio.Excel.Model.Workbook destinationWorkbook = null;

            // open form
            using (TalmeVio.Excel.UserInterface.Forms.InsertRankingForm form = new TalmeVio.Excel.UserInterface.Forms.InsertRankingForm(WorkbookSet, WorkbookSet.GetWorkbook(), connection, WorkbookSet.ActiveCell))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    // Every form value is read into the serialiser while the form is still alive,
                    // since the form is disposed before serialising.
                    rankingSerialiser = new View.RankingSerialiser(WorkbookSet.DataEngine, connection, form.DestinationCell, form.IncludeTitle, form.IncludeHeadings, form.IncludeTotals, form.IncludePercentages, form.IncludeCumulativePercentages, form.TopBottom, form.RowCount, form.ExcludeNulls, form.ExcludeZeros, form.HierarchyUniqueName, form.LevelUniqueName, form.MemberSelection, form.Slice);

                    // The destination workbook comes from the chosen cell and can differ from the
                    // active workbook.
                    destinationWorkbook = form.DestinationCell.Worksheet.Workbook;
                }
            }

            // serialise ranking table to destination cell address
            if (rankingSerialiser == null)
            {
                return;
            }

            // Everything inside this block runs under ExcelHideUpdate, which the using statement
            // disposes at the end.
            using (new TalmeVio.Excel.Model.ExcelHideUpdate(WorkbookSet.Application))
            {
                // Makes sure the destination workbook has its format sheet before the table is
                // written there.
                WorkbookSet.EnsureFormatSheetExists(destinationWorkbook);

                rankingSerialiser.Serialise();

                // Runs after the table has been written.
                Functions.EndCalculationPass();
            }
        }

        internal void ShowInsertDataSeriesForm()
        {
            // check that the current connection has the correct capabilities.
            TalmeVio.Data.Connection connection = CheckHasConnection(false);

            // Without a connection, the command stops before any form opens.
            if (connection == null)
            {
                return;
            }

            TalmeVio.View.DataSeriesFormulaSerialiser DataSeriesSerialiser = null;

            // open form
            using (TalmeVio.Excel.UserInterface.Forms.InsertDataSeriesForm form = new TalmeVio.Excel.UserInterface.Forms.InsertDataSeriesForm(WorkbookSet, connection, WorkbookSet.GetWorkbook()))
            {
                // The serialiser is built only on OK, from the form's connection, destination,
                // measure, member set and slice.
                if (form.ShowDialog() == DialogResult.OK)
                {
                    DataSeriesSerialiser = new View.DataSeriesFormulaSerialiser(
                        WorkbookSet.DataEngine,
                        form.Connection,
                        form.DestinationCell,
                        form.Measure,
                        form.MemberSetHierarchy,
                        form.MemberSet,
                        form.Slice,
                        true,
                        WorkbookSet.LicenseCheck.IsWhiteLabel,
                        WorkbookSet.LicenseCheck.WhiteLabelType);
                }
            }

            if (DataSeriesSerialiser == null)
            {
                return;
            }

            // Runs after the form is disposed, using only the values captured above.
            DataSeriesSerialiser.Serialise();
        }

        /// <summary>
        /// Breaks out the active grid cell. The cell must sit on member rows and member columns of
        /// a grid.
        /// </summary>
        internal void GridBreakout()
        {
            // get the selected grid
            TalmeVio.Model.Grid oGrid;

            TalmeVio.Excel.Model.Range oDestRange;
            Dimension oDefaultDim;

            List<TalmeVio.Data.MemberInfo> oContext;

            // GetDataSlice fills oGrid and oContext. If it returns false, no breakout is offered.
            if (!GetDataSlice(WorkbookSet.ActiveCell, out oGrid, out oContext, new List<string>(), true))
            {
                return;
            }

            var activeCell = Application.ActiveCell;
            var activeRange = WorkbookSet.CreateRange(activeCell);

            // A column or row that is not a member makes the cell a calculation, and breakout is
            // refused for it.
            if (CheckColumnIsNonMember(oGrid, activeRange.Column) || CheckRowIsNonMember(oGrid, activeRange.Row))
            {
                UserInterface.MessageBox.Show(TextResources.GetString("InvalidOnXL3Calc"));
                return;
            }
            // show breakout form
            Excel.Model.Worksheet oDestSheet = WorkbookSet.GetWorksheet();
            Excel.Model.Workbook oDestBook = WorkbookSet.GetWorkbook();

            // The source cell passed to SetupBreakout.
            Excel.Model.Range d = WorkbookSet.ActiveCell;

            // Match legacy address
            oDestRange = GetDefaultInsertRange(oDestSheet, oGrid);

            // Stays null when the report has neither row nor column dimensions.
            oDefaultDim = null;
            // Set default breakout dimension. Look down through the rows and then the columns.

            if (oGrid.Report.Axes[Axes.Rows].Dimensions.Count > 0)
            {
                // The last row dimension is chosen before any column dimension.
                oDefaultDim = oGrid.Report.Axes[Axes.Rows].Dimensions.Last();
            }
            else
            {
                if (oGrid.Report.Axes[Axes.Columns].Dimensions.Count > 0)
                {
                    oDefaultDim = oGrid.Report.Axes[Axes.Columns].Dimensions.Last();
                }
            }

            if (UseVueUI)
            {
                TalmeVio.ViewModel.ViewModels.BreakoutViewModel breakout = null;

                if (TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<TalmeVio.ViewModel.Forms.IBreakoutForm>(f =>
                {
                    f.Init(oDestRange, oGrid.Report.Connection, oDefaultDim);
                },
                 r => breakout = r.ViewModel) == true)
                {
                    // Looks up the chosen destination again in oDestBook by sheet name, column and
                    // row.
                    TalmeVio.Excel.Model.Range destinationCell = oDestBook.GetRange(breakout.Destination.Range.Worksheet.Name, breakout.Destination.Range.Column, breakout.Destination.Range.Row);

                    this.SetupBreakout(oDestBook, oDestSheet, oGrid, d, destinationCell, breakout.BreakoutSelection.SelectedItem.Selection, breakout.TrackActiveCell, breakout.Breakout, breakout.ShowPercentage, breakout.ShowPercentageBar);
                }
            }
            else
            {
                using (TalmeVio.Excel.UserInterface.Forms.BreakoutForm form = new TalmeVio.Excel.UserInterface.Forms.BreakoutForm())
                {
                    form.InitBreakout(WorkbookSet, oDestBook, oDestRange, oDefaultDim, oGrid.Report.Connection, oGrid.Report);

                    // check the DialogResult
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        // The legacy form returns separate fields, so they are gathered into the
                        // BreakoutDefinition that SetupBreakout takes.
                        TalmeVio.Model.BreakoutDefinition bOut = new TalmeVio.Model.BreakoutDefinition()
                        {
                            DoTop = form.IsTop,
                            ExcludeZero = form.ExcludeZeros,
                            ExcludeNull = form.ExcludeNulls,
                            HierarchyUniqueName = form.BreakoutDimension,
                            ShowOthers = form.PoolOthers,
                            Count = form.Count

                        };

                        this.SetupBreakout(oDestBook, oDestSheet, oGrid, d, form.BreakoutDestination, form.BreakoutSelection, form.TrackActiveCell, bOut, form.ShowPercentages, form.ShowBar);
                    }
                }
            }
        }
    }
}
