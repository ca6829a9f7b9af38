/*
 * Wraps an embedded chart editor control in a window. SetContext passes the workbook set, workbook
 * and small-multiple chart controller to the control with its controls enabled and drag-to-pan
 * turned off. It then binds the control's editor as the window's view model.
 */
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    public partial class DynamicChartEditor : VueWindow, IVueDynamicChartEditor
    {
        private ApplicationContext _ctx;

        public DynamicChartEditor(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;

            this.InitialiseWindow();
        }

        public void SetContext(WorkbookSet wbs, Workbook book, TalmeVio.Controller.SmallMultipleChartController controller)
        {
            _chartEditor.SetContext(wbs, book, controller, enableControls: true, dragToPan: false);
            this.InitialiseViewModel(_chartEditor.Controller.Editor);
        }
    }

}
