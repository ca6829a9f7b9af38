using System;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.Data.Access;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for DataTableViewer.xaml
    /// </summary>
    public partial class DataTableViewer : IDataTableViewer
    {
        private readonly ApplicationContext _ctx;

        public DataTableViewer(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            WindowBase.InitialiseWindow(this);
        }

        private DataTableViewerViewModel ViewModel
        {
            get
            {
                return this.DataContext as DataTableViewerViewModel;
            }
        }

        public string WindowTitle
        {
            get
            {
                return this.Title;
            }
            set
            {
                this.Title = value;
            }
        }

        public string NumericFormatString
        {
            get; set;
        }

        /// <summary>
        /// Set this property with the resultset of a sql stored procedure.
        /// </summary>
        public DataTable DataTable
        {
            get
            {
                return this.ViewModel.DataTable;
            }
            set
            {
                // WindowTitle is read when this setter runs, so set the title before assigning the
                // table. Each assignment replaces the view model.
                var viewModel = new DataTableViewerViewModel(_ctx, WindowTitle, value);
                this.InitialiseViewModel(viewModel);
            }
        }

        /// <summary>
        /// Set this property with the resultset of a sql stored procedure.
        /// </summary>
        public Rowset Rowset
        {
            set
            {
                // The same ordering applies as for DataTable: set WindowTitle first.
                var viewModel = new DataTableViewerViewModel(_ctx, WindowTitle, value);
                this.InitialiseViewModel(viewModel);
            }
        }

        public DataTable SelectedDataTable
        {
            get
            {
                return this.ViewModel.SelectedDataTable;
            }
        }

        #region events
        private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // The header shows the column's Caption rather than its raw name. The column is looked
            // up in SelectedDataTable by PropertyName.
            e.Column.Header = SelectedDataTable.Columns[e.PropertyName].Caption;

            // A default property path treats a dot as nested property access. The indexer binding
            // "[a.b]" instead reads the column whose full name is "a.b".
            if (e.PropertyName.Contains('.') && e.Column is DataGridBoundColumn)
            {
                (e.Column as DataGridBoundColumn).Binding = new Binding("[" + e.PropertyName + "]");
            }

            // With no format string set, numbers show with two decimals, e.g. 3.14159 displays as
            // "3.14".
            string format = NumericFormatString ?? "0.00";

            if (e.PropertyType == typeof(double))
            {
                // When binding the double as an indexer, we don't seem to be able to use numberformatconverter, so we 
                // must apply the conversion ourselves with a stringformat.
                var style = new Style(typeof(DataGridCell));
                // Double columns are right-aligned for the whole column.
                style.Setters.Add(new Setter(DataGridCell.HorizontalAlignmentProperty, HorizontalAlignment.Right));
                e.Column.CellStyle = style;

                var textColumn = e.Column as DataGridTextColumn;
                if (textColumn != null)
                {
                    textColumn.Binding.StringFormat = format;

                    // When the format is a date-time format, the double is first turned into a
                    // DateTime so the format applies to a date.
                    if (NumberFormatConvertor.IsDotNetFormatStringDateTime(format))
                    {
                        Binding binding = textColumn.Binding as Binding;
                        if (binding != null)
                        {
                            // If our datatable contains an OADate as a double, we need to convert it to a 
                            // datetime so it formats correctly
                            binding.Converter = new DoubleToDateConvertor();
                        }

                    }
                }
            }
            else if (e.PropertyType == typeof(object))
            {
                // If the cell is of an indeterminate type when we have loaded it our of our result set
                // then we need to check its type when we bind it. If it is a double we style it as right
                // aligned. With a binding of a double, it should then apply an appropriate number format
                // as defined above
                var style = new Style(typeof(DataGridCell));
                // Object-typed columns are checked cell by cell at bind time. Only cells that
                // actually hold a double are right-aligned.
                style.Triggers.Add(new DataTrigger
                {
                    Binding = new Binding
                    {
                        Path = new PropertyPath("[" + e.PropertyName + "]"),
                        Converter = new IsDoubleConvertor()
                    },
                    Value = true,
                    Setters =
                    {
                        new Setter(DataGridCell.HorizontalAlignmentProperty, HorizontalAlignment.Right)
                    }
                });

                e.Column.CellStyle = style;
            }
        }

        #endregion

        /// <summary>
        /// Returns true only when the value's runtime type is exactly Double.
        /// </summary>
        public class IsDoubleConvertor : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return value.GetType() == typeof(Double);
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Handles the conversion of double representations of dates to DateTime objects
        /// </summary>
        /// <remarks>
        /// When we have created our datatable in analysis services or SQL Server we sometimes need to apply
        /// a * =1.0 to cast the value as a double - in SQL Server this is because "cast" is not supported
        /// in AS drill through queries. In doing this we swap the type from a DateTime to a Double. When the
        /// numeric format string is a date-time format we convert the value back to a DateTime before we try
        /// to apply the string format to it in order to display it correctly as a date
        /// </remarks>
        public class DoubleToDateConvertor: IValueConverter
        {
            /// <summary>
            /// When we view the data in the table, we need to see it as a date, but we are returned it as a double.
            /// Use this function to take a double and return a date.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Only doubles are converted; any other value is passed through unchanged.
                if ( value is Double)
                {
                    double dVal = (double)value;
                    // The double is read as an OLE Automation date, where the whole part counts
                    // days from 30 Dec 1899 and the fraction is the time of day. For example, 0.5
                    // becomes 30 Dec 1899 12:00.
                    DateTime date = DateTime.FromOADate(dVal);
                    return date;
                }
                return value;
            }


            /// <summary>
            /// This function will never get called, but is here for consistency.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
    }
}
