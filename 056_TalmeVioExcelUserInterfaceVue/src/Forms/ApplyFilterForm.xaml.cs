using System;
using System.Threading.Tasks;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.VueControllers;
using HierarchyVueController = TalmeVio.Excel.UserInterface.Vue.VueControllers.HierarchyVueController;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    public partial class ApplyFilterForm : VueWindow, IApplyFilterForm
    {
        private ApplicationContext _ctx;
        private IVueController vctrl;
        private HierarchyVueController hierCtrl;
        private HierarchyPickerVueController hierPickerCtrl;

        private ApplyFilterFormVueController ctrl;

        private SetFunctionViewModel _viewmodel;
        private SyncedObservableCollection<SetFunction, SetFunctionViewModel> _setFunctions;

        public ApplyFilterForm(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            this.InitialiseWindow();
        }

        private async Task Setup(SetFunctionViewModel vm)
        {
            ctrl = new ApplyFilterFormVueController(_ctx, new VueController(_ctx), hierCtrl,
                hierPickerCtrl, vm);
            await _vuecontrol.Setup(ctrl);
        }

        public async void Init(Dimension dim, Report rep)
        {
            // The lambda reads _setFunctions when it runs, not now, so each created view model
            // gets this same collection once the assignment has completed.
            _setFunctions = new SyncedObservableCollection<SetFunction, SetFunctionViewModel>(
                dim.SetFunctions,
                m => new SetFunctionViewModel(_ctx, m, _setFunctions, rep, dim),
                vm => vm.Model as SetFunction);

            _viewmodel = new SetFunctionViewModel(_ctx, new Filter(),
                _setFunctions, rep, dim);
            // Filter reads _viewmodel.Model, so this line and the next rely on the view model
            // built just above.
            _viewmodel.EditingObject = Filter;
            
            // A new filter starts with the Equal comparison.
            Filter.FilterOperation = new ComparisonOperatorVariable(ComparisonOperators.EqualTo);
            this.InitialiseViewModel(_viewmodel);
            // Init is async void, so callers cannot await it and exceptions from Setup are not
            // observed by them.
            await Setup(_viewmodel);
        }



        /// <summary>
        /// This is null before Init runs, or when the model is not a Filter.
        /// </summary>
        public Filter Filter => _viewmodel.Model as Filter;

    }
}
