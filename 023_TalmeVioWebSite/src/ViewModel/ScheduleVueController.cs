using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Web.Site.ViewModel
{
    /// <summary>
    /// The site's schedules page: hosts the schedule editor and picks the schedule it works on.
    /// </summary>
    public class ScheduleVueController : VueController
    {
        private readonly ManageScheduleVueController _manager;

        public ScheduleVueController(ApplicationContext ctx, IVueController ctrl) : base(ctx, ctrl)
        {
            _manager = new ManageScheduleVueController(ctx, ctrl);
            Controllers.Add(_manager);
        }
    }
}
