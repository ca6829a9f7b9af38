using System.Collections.Generic;
using System.Data;
using System.Windows;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.Debugging
{
    public partial class TableVisualiser : Window, TalmeVio.ViewModel.Forms.Debugging.ITableVisualiser
    {
        public TableVisualiser()
        {
            InitializeComponent();
        }

        public object DataSource
        {
            get { return DataContext; }
            set
            {
                // Only a list of string dictionaries is reshaped into a table; any other value is
                // bound to DataContext unchanged.
                if (value is List<Dictionary<string, string>>)
                {
                    var rows = (List<Dictionary<string, string>>)value;
                    DataTable dt = new DataTable();

                    // An empty list gives a table with no columns and no rows, not a null view.
                    if (rows.Count > 0)
                    {
                        // Get all the keys in the first dictionary, create them as columns
                        foreach (string key in rows[0].Keys)
                            dt.Columns.Add(key, typeof(string));

                        // Create a new row for each dictionary, filling in the values as we go
                        foreach (var dict in rows)
                        {
                            DataRow row = dt.NewRow();
                            // Columns come from the first dictionary only, so keys that appear
                            // only in later rows are dropped and missing keys leave the cell
                            // empty.
                            foreach (DataColumn col in dt.Columns)
                            {
                                if (dict.TryGetValue(col.ColumnName, out string val))
                                    row[col.ColumnName] = val;
                            }
                            dt.Rows.Add(row);
                        }
                    }

                    // The view, not the list, becomes the DataContext, so the getter returns this
                    // DataView rather than the list that was set.
                    value = dt.DefaultView; // Need to bind a table when doing the ConvertToBindingSource conversion
                }

                DataContext = value;
            }
        }
    }
}
