/*
 * Only supplies a new VueController for the given context to the base cell history controller,
 * which provides all of the behaviour.
 */
using TalmeVio.Model;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class CellHistoryVueController : TalmeVio.ViewModel.VueControllers.CellHistoryVueController
    {
        public CellHistoryVueController(ApplicationContext ctx, CellHistoryViewModel viewModel)
            : base(ctx, viewModel, new VueController(ctx))
        {
        }
    }
}
