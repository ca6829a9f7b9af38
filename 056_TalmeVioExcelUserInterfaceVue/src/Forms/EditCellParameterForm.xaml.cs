using System;
using System.Threading.Tasks;
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using HierarchyVueController = TalmeVio.Excel.UserInterface.Vue.VueControllers.HierarchyVueController;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    public partial class AddCellParameterForm : VueWindow, IAddCellParameter
    {
        private ApplicationContext _ctx;
        private HierarchyVueController hierCtrl;
        private HierarchyPickerVueController hierPickerCtrl;
        private CellParameterVueController ctrl;

        public AddCellParameterForm(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            // The window starts with an empty CellParameter, and the view model hides its own OK
            // and Cancel buttons.
            this.InitialiseWindow(new ViewModel.CellParameterViewModel(ctx, new CellParameter()
            {

            })
            {
                IsCancelVisible = false,
                IsOkVisible = false
            });
        }


        private async Task Setup(ConnectionCollection connections)
        {
            // The view model passed on is the one set as DataContext in the constructor.
            ctrl = new CellParameterVueController(_ctx, new VueController(_ctx), hierCtrl,
                hierPickerCtrl, connections, this.DataContext as ViewModel.CellParameterViewModel);
            await _vuecontrol.Setup(ctrl);
        }

        /// <summary>
        /// Init is async void; the connections come from the given workbook.
        /// </summary>
        public async void Init(Workbook workbook)
        {
            ConnectionCollection connections =  workbook.Connections;
            await Setup(connections);
        }


    }
}
