/*
 * Lets the user pick a query for a table from a set of connections; the window starts without a
 * view model, and SetupForm creates it from the stored context, the connection list and the table.
 */
using System.Collections.Generic;
using System.Windows;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for DataMashupQueryPicker.xaml
    /// </summary>
    public partial class DataMashupQueryPicker : Window, IDataMashupQueryPicker
    {
        ApplicationContext _ctx;

        public DataMashupQueryPicker(ApplicationContext ctx)
        {
            InitializeComponent();

            _ctx = ctx;

            WindowBase.InitialiseWindow(this, null);
        }

        public void SetupForm(List<IConnection> allconns, Table tbl)
        {
            WindowBase.InitialiseViewModel(this, new DataMashupQueryPickerViewModel(_ctx, allconns, tbl));
        }

    }
}
