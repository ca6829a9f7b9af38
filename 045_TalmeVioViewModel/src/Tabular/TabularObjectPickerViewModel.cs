/*
 * Lets the user browse the tables of a tabular connection. Assigning a new Connection queries its
 * tables, orders them by caption ignoring case when the alphabetical setting is on, and replaces
 * Tables with one TableViewModel per row; assigning null leaves the previous Tables in place.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using System;

namespace TalmeVio.ViewModel.Tabular
{
    public class TabularObjectPickerViewModel
        : ViewModelBase
    {

        /// <summary>
        /// Link to the help page
        /// </summary>
        public override string HelpUrl => @"https://help.example/tabular-designer-a71cd533-32e8-4dfa-925c-54e2013cd2ba";

        public Connection _connection;

#region Connection
        public Connection Connection
        {
            get { return _connection; }
            set
            {
                if (Connection == value)
                    return;

                _connection = value;

                OnPropertyChanged(nameof(Connection));

                if (Connection != null)
                {
                    IEnumerable<Dictionary<string, string>> rows = DataEngine.GetTables(_connection);
                    if (_ctx.Settings.SortDimensionsAlphabetically)
                        rows = rows.OrderBy(t => t["XL3_TABLE_CAPTION"], StringComparer.CurrentCultureIgnoreCase);

                    // Each row dictionary is handed to TableViewModel, which reads the table name
                    // and caption keys from it.
                    Tables = new ObservableCollectionEx<TableViewModel>(rows.Select(t => new TableViewModel(Context, _connection, t)));
                }
            }
        }
#endregion  // Connection


#region Tables
        private ObservableCollectionEx<TableViewModel> _tables;

        public ObservableCollectionEx<TableViewModel> Tables
        {
            get { return _tables; }
            set
            {
                // Reference comparison: a new collection always replaces the old one and raises
                // the notification.
                if (Tables == value)
                    return;

                _tables = value;

                OnPropertyChanged(nameof(Tables));
            }
        }
#endregion  // Tables
    }
}
