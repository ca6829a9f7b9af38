/*
 * Shows the history of one cell in a Vue window. The constructor binds a CellHistoryViewModel.
 * SetOlapContext first gives that view model the connection and member tuple, then builds a
 * controller over it for the embedded Vue control.
 */
using System;
using System.Threading.Tasks;
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    public partial class CellHistory : VueWindow, IVueCellHistory
    {
        private ApplicationContext _ctx;

        public CellHistory(ApplicationContext ctx)
        {
            _ctx = ctx;
            this.InitializeComponent();
            this.InitialiseWindow(new CellHistoryViewModel(ctx));
        }


        /// <summary>
        /// Null if DataContext holds anything other than a CellHistoryViewModel.
        /// </summary>
        private CellHistoryViewModel ViewModel => this.DataContext as CellHistoryViewModel;



        public async void SetOlapContext(Connection conn, string[] tuple)
        {
            try
            {
                ViewModel.SetOlapContext(conn, tuple);
                await CreateController();
            }
            catch (Exception ex)
            {
                // Errors from setting the context or building the controller are caught here and
                // shown to the user instead of escaping the async void method.
                ex.MessageBox();
            }
        }

        private async Task CreateController()
        {
            var vueController = new CellHistoryVueController(_ctx, ViewModel);
            await _vuecontrol.Setup(vueController);
        }
    }
}
