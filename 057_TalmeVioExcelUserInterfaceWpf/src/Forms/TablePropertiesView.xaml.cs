/*
 * Window for editing a table's properties. The constructor keeps the application context, and
 * SetContext then binds a view model for the chosen table. The data-entry options view model is
 * built only the first time the data-entry tab is selected, from the column names in the table
 * query's schema and the titles of the table's client calculations.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for TablePropertiesView.xaml
    /// </summary>
    public partial class TablePropertiesView : ITableProperties
    {
        private ApplicationContext _ctx;

        public TablePropertiesView(ApplicationContext ctx)
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, null);

            _ctx = ctx;
        }

        public void SetContext(TalmeVio.Model.Table table)
        {
            WindowBase.InitialiseViewModel(this, new TablePropertiesViewModel(_ctx, table));
        }

        public TablePropertiesViewModel ViewModel
        {
            get { return DataContext as TablePropertiesViewModel; }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check on DataEntryOptions means the schema lookup runs once per view model,
            // even if the user leaves the data-entry tab and comes back.
            if (e.AddedItems.Contains(_dataEntryTab) && ViewModel.DataEntryOptions == null)
            {
                // check for clientcalculations and calculated columns to populate the date Entry Control
                var schema = _ctx.DataEngine.GetColumns(ViewModel.Table.Query);

                ViewModel.DataEntryOptions = new TableDataEntryOptionsViewModel(_ctx, ViewModel.Table.DataEntryOptions,
                    schema.Select(col => col.FieldName),
                    ViewModel.Table.ClientCalculations.Select(calc => calc.Title), ViewModel.Table.Query);
            }
        }
    }
}
