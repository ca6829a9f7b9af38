/*
 * Supplies the base cube picker controller with a new VueController and ConnectionVueController,
 * both built from the given application context.
 */
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class CubePickerVueController : TalmeVio.ViewModel.VueControllers.CubePickerVueController
    {
        /// <summary>
        /// Each construction creates its own helper controllers; the trailing false is fixed for
        /// this subclass.
        /// </summary>
        public CubePickerVueController(ApplicationContext ctx, TalmeVio.ViewModel.Connections.CubePickerViewModel viewModel) : base(ctx, viewModel, new VueController(ctx), new ConnectionVueController(ctx), false) { }
    }
}
