using System;
using System.Windows.Forms;
using ValueTupleReportDefinition = TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Excel.Controller;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public partial class ManageOfflineWritebackForm : BaseForm, IManageWritebacks
    {
        private TalmeVio.Excel.Model.WorkbookSet _workbookSet;
        private Grid[] _grids;
        private LinkController _linkController;
        private TalmeVioLogger _logger;

        public ManageOfflineWritebackForm (TalmeVio.Excel.Model.WorkbookSet workbookSet, TalmeVio.Controller.LinkController linkController) : this (workbookSet, null, null, (LinkController)linkController)
        {
        }

        public ManageOfflineWritebackForm (TalmeVio.Excel.Model.WorkbookSet workbookSet, Grid[] grids, LinkController linkController) : this (workbookSet, grids, null, linkController)
        {
        }

        public ManageOfflineWritebackForm(TalmeVio.Excel.Model.WorkbookSet workbookSet, Grid[] grids, Grid initialSelection,
            LinkController linkController)
        {
            InitializeComponent ();
            UpdateForm(this);

            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            _workbookSet = workbookSet;
            _grids = grids;
            _linkController = linkController;

            // With no grid list the combo stays empty until SetContext supplies a grid.
            if (_grids != null)
            {
                PopulateGridsCombo(initialSelection);
            }
        }

        public void SetContext(Grid grid)
        {
            // Replaces any earlier grid list with just this grid and selects it.
            _grids = new[] { grid };
            PopulateGridsCombo(grid);
        }

        // Helper function to get a pointer to the currently selected grid from the combo box.
        // Basically a safe cast to Grid (trapping for nulls or the wrong type)
        private Grid GetSelectedGrid()
        {
            return ( _gridsCombo.SelectedItem as Grid );
        }

        // Populate the grids combo with the list of grid names (with pointers in the tag palce)
        // If initial selection is passed in then we pre-select that one before returning
        private void PopulateGridsCombo(Grid initialSelection)
        {
            _gridsCombo.Items.Clear();

            int index = 0;
            for (int i = 0; i < _grids.Length; ++i)
            {
                // If initialSelection is null or not in the list, index stays 0 and the first grid
                // is selected.
                if (ReferenceEquals(_grids[i], initialSelection))
                {
                    index = i;
                }
                _gridsCombo.Items.Add(_grids[i]);
            }

            // Guards against an empty grid list, where index 0 would be out of range.
            if (index >= 0 && index < _gridsCombo.Items.Count)
            {
                // Items.Clear reset the selection to -1, so this always fires SelectedIndexChanged
                // and fills the list.
                _gridsCombo.SelectedIndex = index;
            }
        }

        // Handle event from grids combo
        private void PopulateControls(object sender, EventArgs e)
        {
            PopulateControls();
        }

        // Use whats in the combo box to work out which grid to show the details for then fill in the data grid
        // showing the user details about each write in the grid.
        private void PopulateControls()
        {
            Grid selectedGrid = GetSelectedGrid();

            if (selectedGrid != null)
            {
                // Rows are cleared before the empty check, so a grid with no writes shows an empty
                // list.
                _writesDataGridView.Rows.Clear();

                if (selectedGrid.OfflineWrites == null || selectedGrid.OfflineWrites.Count == 0)
                {
                    return;
                }

                // For a managed offline submit, go and fetch the orginal values again using the latest data. This makes sure the user
                // has the latest available before he/she makes any decisions
                if (DatabaseCapabilities.Enabled(_workbookSet.DataEngine, selectedGrid.Report.Connection, DatabaseCapabilities.Capabilities.ManagedWriteback))
                {
                    // If the refresh fails, the list is still built from the original values
                    // already held.
                    try
                    {
                        var writebackController = ServiceProvider.Current.GetInstance<TalmeVio.Controller.Writeback.WritebackController>();
                        writebackController.UpdateOriginalValuesIfSupported(
                            selectedGrid.Report.Connection, selectedGrid.OfflineWrites);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error in UpdateOriginalValues");
                        // Continue. showing stale values is better than failing
                    }
                }

                _writesDataGridView.SuspendLayout();

                for (int i = 0; i < selectedGrid.OfflineWrites.Count; ++i)
                {
                    // The number is i+1 so it displays 1-based. The delete and details handlers
                    // subtract 1 to get back the list index.
                    _writesDataGridView.Rows.Add(GetValueTupleDisplayArray(selectedGrid.OfflineWrites[i], i+1, selectedGrid.Report.Connection));
                }

                _writesDataGridView.ResumeLayout();

                // The action buttons are enabled only while at least one write is listed.
                _detailsButton.Enabled = _submitButton.Enabled = _deleteAllButton.Enabled = (_writesDataGridView.Rows.Count == 0 ? false : true);
            }
        }

        // Turn a value tuple into a set of display values (which must corespond to the columns in the grid)
        private Object[] GetValueTupleDisplayArray(TalmeVio.Data.ValueTuple valueTuple, int index, TalmeVio.Data.Connection connection)
        {
            return new Object[]
            {
                index, // number
                valueTuple.CellAddress, // cell
                GetValueTupleMembers(valueTuple, connection), // members
                valueTuple.InitialValue, // initial value
                valueTuple.NewValue // new value
            };
        }

        // Use the engine memberProps call to get the display names for each of the value tuple members
        private string GetValueTupleMembers(TalmeVio.Data.ValueTuple valueTuple, TalmeVio.Data.Connection connection)
        {
            // Some connections (used by the destinations tool) don't have enough axes to cover the full number of tuple members
            bool hasAllAxes = valueTuple.Tuple.Length == valueTuple.Axes.Length;

            System.Text.StringBuilder memberBuilder = new System.Text.StringBuilder();
            for (int i = 0; i < valueTuple.Tuple.Length; ++i)
            {
                if (hasAllAxes)
                {
                    // Only Row and Column members are captioned. For example, axes Row, Column,
                    // Filter give two captions, "A, B".
                    switch (valueTuple.Axes[i])
                    {
                        // Although we only store row and column axes in the value tuple the model (saved tuples) dont have this yet, so for writeback
                        // in destinations we can only do the prop lookup for Unknown axis - one day when we lookup the model it might make sense to add Filter axes.
                        case ValueTupleReportDefinition.Axes.Rows:
                        case ValueTupleReportDefinition.Axes.Columns:
                            break;
                        default:
                            continue;
                    }
                }

                // The separator goes only between captions, so skipped members leave no stray
                // commas.
                if (memberBuilder.Length > 0)
                {
                    memberBuilder.Append(", ");
                }
                memberBuilder.Append(_workbookSet.DataEngine.GetMemberProp(connection, valueTuple.Tuple[i], "MEMBER_CAPTION"));
            }
            return memberBuilder.ToString();
        }


        // This function shows the extra details form for a selected write row when the user double clicks
        private void ShowRowDetails(object sender, DataGridViewCellEventArgs e)
        {
            ShowRowDetails();
        }
        private void ShowRowDetails(object sender, EventArgs e)
        {
            ShowRowDetails();
        }
        private void ShowRowDetails()
        {
            int index = 0;

            if (_writesDataGridView.SelectedRows.Count > 0)
            {
                // With no selected row, index stays 0 and the details open at the first write.
                index = ((int)(_writesDataGridView.SelectedRows[0].Cells["_numberColumn"].Value)) - 1;
            }
            var grid = GetSelectedGrid();
            if (grid != null)
            {
                using (var detailsForm = new OfflineWritebackDetailsForm(_workbookSet, grid, index))
                {
                    detailsForm.ShowDialog(this);
                }
            }

            // Rebuilds the list after the details dialog closes, so it matches the grid's writes.
            PopulateControls();
        }

        //Delete all the writes that are held against the currently selected grid (if any)
        private void DeleteAllWrites(object sender, EventArgs e)
        {
            DeleteAllWrites();
        }
        private void DeleteAllWrites()
        {
            Grid selectedGrid = GetSelectedGrid();
            if (selectedGrid != null)
            {
                // Fills with 0..Count-1 so DeleteWrites reverts every write in the selected grid.
                int[] indices = new int[selectedGrid.OfflineWrites.Count];
                for (int i = 0; i < indices.Length; ++i)
                {
                    indices[i] = i;
                }
                DeleteWrites(indices);
            }
        }

        // Helper function to delete one or more writes from the grid...
        // It does the external call to revert the cells in the sheet back to their original value
        // and removes the corresponding write from the grid
        private void DeleteWrites(int[] indices)
        {
            if (indices == null || indices.Length == 0) return;
            var selectedGrid = GetSelectedGrid();

            // We want to step through the selected indices (which are sorted by row index) reverse order
            // and ignore any duplicates to make the processing below simple
            Array.Sort(indices);

            // We also want to know if we've actually deleted something or not in case we don't need to refresh the list
            bool modified = false;
            // Sorting puts duplicates next to each other, so comparing with the previous index is
            // enough to skip them.
            int lastIndex = -1; // .. using -1 as a sentinal value this allows us to treat the '0' index properly in the loop below
            using (new ExcelHideUpdate(_workbookSet.Application))
            {
                // Walk the sorted indices from the end so that each RemoveAt only shifts entries
                // already handled. For example, {3,1,3} sorts to {1,3,3}: index 3 is removed, the
                // repeated 3 is skipped, then index 1 is removed.
                for (int i = indices.Length - 1; i >= 0; --i)
                {
                    if (indices[i] == lastIndex)
                    {
                        continue;
                    }
                    lastIndex = indices[i];

                    // Indices outside the current list, including negative ones, are skipped
                    // without error.
                    if (indices[i] >= 0 && indices[i] < selectedGrid.OfflineWrites.Count)
                    {
                        // Every write reverted here must be an ExcelValueTuple, or the cast
                        // throws.
                        var valueTuple = (ExcelValueTuple)selectedGrid.OfflineWrites[indices[i]];

                        // Actually go and fix up the sheet
                        var cell = selectedGrid.Location.Worksheet.EvaluateRange(valueTuple.CellAddress);
                        // The sheet cell is reverted before the write is removed, so if the revert
                        // throws, the write stays in the list.
                        cell.Value = valueTuple.InitialValue;

                        // And remove the value tuple from the grid
                        selectedGrid.OfflineWrites.RemoveAt(indices[i]);
                        modified = true;
                    }
                }
            }
            if (modified)
            {
                PopulateControls();
            }
        }
        private void DeleteWrite(int index)
        {
            DeleteWrites(new int[] { index });
        }


        // Submit all writes for the currently selected grid
        // Note that we refresh the entire grid - not just the changes, just in case of any data driven effects
        private void SubmitAllWrites(object sender, EventArgs e)
        {
            SubmitAllWrites();
        }
        private void SubmitAllWrites()
        {
            try
            {
                Grid selectedGrid = GetSelectedGrid();
                if (selectedGrid != null)
                {
                    TalmeVio.Excel.Model.Worksheet worksheet = (TalmeVio.Excel.Model.Worksheet)selectedGrid.Location.Worksheet;
                    ExcelGridController gridController = new ExcelGridController(_workbookSet.DataEngine, worksheet.Workbook,
                        selectedGrid);

                    // The sheet is refreshed and the list rebuilt only when CommitWrites reports
                    // success.
                    if (gridController.CommitWrites())
                    {
                        // WritebackRefreshTypes.All maps to a full refresh. Any other value except
                        // None refreshes data only.
                        if (selectedGrid.WritebackRefreshType != Grid.WritebackRefreshTypes.Nothing)
                        {
                            // Send a refresh event
                            ExcelGridSerialiser gridSerialiser = new ExcelGridSerialiser(_workbookSet.DataEngine, _workbookSet,
                                (TalmeVio.Excel.Model.Workbook)selectedGrid.Location.Worksheet.Workbook, (TalmeVio.Excel.Model.Worksheet)selectedGrid.Location.Worksheet, selectedGrid,
                                selectedGrid.WritebackRefreshType == Grid.WritebackRefreshTypes.Connection ? Grid.RefreshMode.ReplaceAll : Grid.RefreshMode.UpdateNumbers, _linkController);
                            gridSerialiser.Serialise();
                        }
                        PopulateControls();
                    }
                }
            }
            catch (Data.Access.WritebackException wex) when (wex.Reason == Data.Access.WritebackException.Reasons.VersionChanged)
            {
                MessageBox.Show(wex);
                PopulateControls();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        // Special handler for the delete button column - delete the corresponding row
        private void _writesDataGridView_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for the header, so header clicks are ignored.
            if (e.ColumnIndex == _deleteButtonColumn.Index && e.RowIndex >= 0)
            {
                // The number column holds the 1-based position in OfflineWrites. Using it instead
                // of e.RowIndex keeps the mapping right after the user sorts rows.
                DeleteWrite(((int)(_writesDataGridView.Rows[e.RowIndex].Cells["_numberColumn"].Value)) - 1);
            }
        }

        // Special handler for the delete key to delete all selected rows
        private void _writesDataGridView_KeyUp(object sender, KeyEventArgs e)
        {
            // The view itself never deletes rows, because AllowUserToDeleteRows is false. Only
            // this handler removes writes, and then the list is rebuilt from the grid.
            if (e.KeyCode == Keys.Delete && _writesDataGridView.SelectedRows.Count > 0)
            {
                int[] rows = new int[_writesDataGridView.SelectedRows.Count];
                for (int i = 0; i < rows.Length; ++i)
                {
                    // Selected rows come in selection order, not list order. DeleteWrites sorts
                    // them and removes duplicates.
                    rows[i] = ((int)(_writesDataGridView.SelectedRows[i].Cells["_numberColumn"].Value)) - 1;
                }
                DeleteWrites(rows);
            }
        }

        #region IForm implementation

        /// <summary>
        /// Returns true only for OK. The close button returns Cancel, so closing gives false.
        /// </summary>
        bool? IForm.ShowDialog() => ShowDialog() == DialogResult.OK;

        #endregion
    }
}
