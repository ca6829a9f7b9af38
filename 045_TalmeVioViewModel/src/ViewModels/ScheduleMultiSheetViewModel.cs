/*
 * Schedule view model on ViewModelBase, whose constructor passes only the application context to
 * the base.
 */
namespace TalmeVio.ViewModel.ViewModels
{
    public class ScheduleMultiSheetViewModel : ViewModelBase
    {
        public ScheduleMultiSheetViewModel(ApplicationContext ctx, string webServer, string report, string currentSelections)
            : base(ctx)
        {                        
        }
    }
}
