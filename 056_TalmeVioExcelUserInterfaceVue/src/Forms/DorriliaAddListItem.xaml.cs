/*
 * Dialog window that, once loaded, builds a list-item controller on the UI dispatcher and hands it
 * to the embedded Vue control. The controller's close event becomes the dialog result.
 */
using System.Windows;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Vue.Controls;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    public partial class DorriliaAddListItem : IDorriliaAddListItem
    {
        private ApplicationContext _ctx;

        public DorriliaAddListItem(ApplicationContext ctx)
        {
            InitializeComponent();

            _ctx = ctx;
            Wpf.WindowBase.InitialiseWindow(this);

            PostLoadAsync = async () =>
            {
                await Dispatcher.InvokeAsync(() => Setup());
            };
        }

        private async void Setup()
        {
            var ctrl = new DorriliaAddListItemVueController(_ctx);
            ctrl.CloseForm += Ctrl_CloseForm;
            await _vuecontrol.Setup(ctrl);
        }

        private void Ctrl_CloseForm(object sender, TalmeVio.EventArgs<bool> e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it: e.Data true
            // accepts and false cancels.
            DialogResult = e.Data;
        }
    }
}
