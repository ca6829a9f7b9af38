/*
 * Hosts a Vue-based designer for a tabular report. SetContext gives the Vue control the workbook
 * set and makes sure the table has a query. It then wraps the table in a
 * TabularReportEditorViewModel and passes that view model to the Vue control.
 */
using System.Windows;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.UserInterface.Wpf.Forms;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Tabular;
using Connection = TalmeVio.Data.Connection;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    public partial class VueTabularReportDesigner : VueWindow, IVueTabularReportDesigner
    {
        private readonly ApplicationContext _ctx;

        public VueTabularReportDesigner(ApplicationContext ctx)
        {
            InitializeComponent();

            _ctx = ctx;
            WindowBase.InitialiseWindow(this);
        }

        private TabularReportEditorViewModel ViewModel
        {
            get { return DataContext as TabularReportEditorViewModel; }
        }

        public Table Table
        {
            get
            {
                return ViewModel?.Table;
            }
            set
            {
                TabularReportEditorViewModel tbl = new TabularReportEditorViewModel(_ctx, value);
                WindowBase.InitialiseViewModel(this, tbl);
            }
        }

        public void SetContext(WorkbookSet wbs, Table tbl, Connection conn)
        {
            // The as cast gives null when wbs is not an Excel.Model.WorkbookSet.
            _vuecontrol.WorkbookSet = wbs as Excel.Model.WorkbookSet;
            // Only a table without a query gets a new TabularReport with default settings and
            // conn; an existing query keeps its own connection.
            if (tbl.Query == null)
            {
                var tr = new TabularReport();
                TalmeVio.Controller.TableController.InitQueryDefaults(tr);
                tr.Connection = conn;
                tbl.Query = tr;
            }

            // Table has to be set first so that ViewModel returns the freshly built view model
            // handed to the Vue control.
            Table = tbl;
            _vuecontrol.ViewModel = ViewModel;
        }
    }
}
