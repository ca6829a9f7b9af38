/*
 * Opens a Vue editor for one axis of a grid. Init binds an AxisTupleViewModel for the grid to the
 * window and builds a grid editor controller over it with its own connection controller. It then
 * points that controller at the requested axis and passes it to the embedded Vue control.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    public partial class AxisTupleEditor : VueWindow, IAxisTupleEditor
    {
        private ApplicationContext _ctx;

        public AxisTupleEditor(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            this.InitialiseWindow();
        }

        public async void Init(TalmeVio.Model.Grid grid, Axes axis)
        {

            var tupleviewmodel = new AxisTupleViewModel(_ctx, grid);
            this.InitialiseViewModel(tupleviewmodel);
            var connctrl = new ConnectionVueController(_ctx);

            var EditorController = new GridEditorVueController(_ctx, tupleviewmodel, connctrl, false);
            // Set before Setup so the controller already knows which axis to edit.
            EditorController.EditingAxis = axis;

            await _vueControl.Setup(EditorController);
        }
    }
}
