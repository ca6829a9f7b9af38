/*
 * Shows a DataTable in a grid, either as it is or transposed, and can copy the shown table into a
 * worksheet range. The table comes in as a DataTable or as a Rowset converted on assignment. The
 * transposed copy is built lazily from DataTable and cached until DataTable is replaced.
 * IsTransposed picks which of the two SelectedDataTable returns, and so which one GridView and the
 * Excel export use. The OutputToExcel command asks for a top-left cell, builds a 2D array of an
 * optional title row, optional header row and the data, and assigns it to the matching cell block.
 */
using System.Data;
using System.Linq;
using System.Windows.Input;
using static TalmeVio.Resources.TextResources;
using TalmeVio.Data;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.Data.Access;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.ViewModels
{
    public class DataTableViewerViewModel : ViewModelBase
    {
        private DataTable? _dataTable;
        private DataTable? _transposedTable;
        private bool _istransposed;

        public string? Title { get; private set; }

        public DataTable? DataTable
        {
            get => _dataTable;
            private set
            {
                if (value != DataTable)
                {
                    _dataTable = value;
                    // Drops the cached transposed copy so the next read of TransposedTable
                    // rebuilds it from the new table.
                    _transposedTable = null;
                    OnPropertyChanged("DataTable");
                }
            }
        }

        public DataTable? TransposedTable
        {
            get
            {
                // Built once per DataTable: each source column becomes a row whose first cell is
                // the column caption, and each source row becomes a column. Example: 3 rows by 2
                // columns gives 2 rows by 4 columns, headed by the "Title" text and then "Column
                // 1" to "Column 3".
                if (_transposedTable == null && DataTable != null)
                {
                    _transposedTable = new DataTable();
                    _transposedTable.Columns.Add(new DataColumn(this.GetString("Title"), typeof(object)));
                    _transposedTable.Columns.AddRange(Enumerable.Range(0, DataTable.Rows.Count).Select(i => new DataColumn(this.GetString("Column") + " " + (i + 1).ToString(), typeof(object))).ToArray());
                    for (int j = 0; j < DataTable.Columns.Count; j++)
                    {
                        object[] row = new object[DataTable.Rows.Count + 1];
                        row[0] = DataTable.Columns[j].Caption;
                        for (int i = 0; i < DataTable.Rows.Count; i++)
                        {
                            row[i + 1] = DataTable.Rows[i][j];
                        }
                        _transposedTable.Rows.Add(row);
                    }
                }
                return _transposedTable;
            }
        }

        public DataTable? SelectedDataTable => IsTransposed ? TransposedTable : DataTable;

        /// <summary>
        /// The null-forgiving operator means reading this with no DataTable set throws, not returns
        /// null.
        /// </summary>
        public DataView? GridView => SelectedDataTable!.DefaultView;

        public Rowset? Rowset
        {
            set => DataTable = value.ToDataTable();
        }

        public bool IsTransposed
        {
            get => _istransposed;
            set
            {
                if (value != IsTransposed)
                {
                    _istransposed = value;
                    OnPropertyChanged("IsTransposed");
                    // GridView depends on IsTransposed through SelectedDataTable, so it is raised
                    // as well to make a bound grid switch tables.
                    OnPropertyChanged("GridView");
                }
            }
        }

        private DataTableViewerViewModel(ApplicationContext _ctx, string? title)
            : base(_ctx)
        {
            Title = title;

            OutputToExcel = new RelayCommand((_) => OnOutputToExcel());
        }

        public DataTableViewerViewModel(ApplicationContext _ctx, string? title, DataTable dataTable)
            : this(_ctx, title)
        {
            DataTable = dataTable;
        }

        public DataTableViewerViewModel(ApplicationContext _ctx, string? title, Rowset rowset)
            : this(_ctx, title)
        {
            Rowset = rowset;
        }

        private void OnOutputToExcel()
        {
            Model.Range? top_left_cell = null;
            // The second callback records the picked cell, and the export runs only when the
            // dialog returns true.
            if (FormExtensions.ShowDialog<IRangePicker>(f =>
            {
                f.SingleSelect = true;
            }, f =>
            {
                top_left_cell = f.Selection;
            }) == true)
            {
                // Column captions are written only for the untransposed table, because the
                // transposed table already carries the captions in its first column.
                bool has_column_headings = !IsTransposed;
                // One row for headings and one for a non-empty title. Example: untransposed with a
                // title gives 2, and transposed without a title gives 0.
                int row_offset = (has_column_headings ? 1 : 0) + (string.IsNullOrEmpty(Title) ? 0 : 1);

                DataTable dataTable = SelectedDataTable!;
                // The array is exactly as wide as the table's column count, so a title goes in the
                // first cell of its own row.
                object?[,] table = new object?[dataTable.Rows.Count + row_offset, dataTable.Columns.Count];

                int row = 0;

                if (!string.IsNullOrEmpty(Title))
                {
                    int col = 0;
                    table[row, col] = Title;
                    ++row;
                }

                if (has_column_headings)
                {
                    int col = 0;
                    foreach (DataColumn dtColumn in dataTable.Columns)
                    {
                        table[row, col++] = dtColumn.Caption;
                    }
                    ++row;
                }

                foreach (DataRow dtRow in dataTable.Rows)
                {
                    int col = 0;
                    foreach (DataColumn dtColumn in dataTable.Columns)
                    {
                        table[row, col++] = dtRow[dtColumn];
                    }
                    ++row;
                }

                // GetUpperBound gives the last index, so the target block matches the array size.
                // Example: a 4 by 3 array placed at row 5, column 2 fills rows 5 to 8 and columns
                // 2 to 4.
                top_left_cell!.Worksheet.Cells[top_left_cell.Row, top_left_cell.Column,
                    top_left_cell.Row + table.GetUpperBound(0), top_left_cell.Column + table.GetUpperBound(1)]
                    .Value = table;
            }            
        }

        public ICommand OutputToExcel { get; private set; }
    }
}
