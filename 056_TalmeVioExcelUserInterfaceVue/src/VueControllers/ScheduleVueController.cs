/*
 * Serves the schedule list view: menu requests from the page become commands from
 * ManageSchedulesViewModel or are handled here directly. Before each menu action, the child
 * manager receives the repository's server address and, except for "newschedule", the guid of the
 * selected schedule item. A new schedule is handed to the manager as a fresh ReportSchedule. State
 * info adds whether list and group management can run, for the page to enable its entries.
 */
using System.Collections.Generic;
using System.Windows.Input;
using TalmeVio.Model.Scheduling;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class ScheduleVueController : RepositoryVueController
    {
        private readonly ManageScheduleVueController _manager;

        public ScheduleVueController(ApplicationContext ctx, ManageSchedulesViewModel vm)
            : base(ctx, vm.Repository)
        {
            this.ViewModel = vm;
            _manager = new ManageScheduleVueController(ctx);
            Controllers.Add(_manager);
        }

        protected override object GetRepositoryStateInfo(string message)
        {
            // CanExecute(null) is evaluated on each call, so the flags reflect the commands'
            // current state.
            return new { message, IsManageListEnabled = this.ViewModel.ManageLists.CanExecute(null), IsManageGroupsEnabled = this.ViewModel.ManageGroups.CanExecute(null) };
        }

        public ManageSchedulesViewModel ViewModel { get; private set; }

        protected override ICommand HandleOnMenu(Dictionary<string, string> query)
        {
            // Syncing runs before the switch, so the manager holds the current server and
            // selection when the action starts.
            SetSelectedSchedule(query);

            // The "menu" key is required, and lowercasing makes the match case-insensitive.
            switch (query["menu"].ToLower())
            {
                case "runschedule":
                    return ViewModel.RunNow;
                case "newschedule":
                    // "path" carries a folder id; when absent, -1 is used, and a non-numeric value
                    // makes int.Parse throw.
                    NewSchedule(query.ContainsKey("path") ? int.Parse(query["path"]) : -1);
                    return null;
                case "managelists":
                    return ViewModel.ManageLists;
                case "managegroups":
                    return ViewModel.ManageGroups;
                case "refreshfolder":
                    Repository.RefreshFolder();
                    return null;
                default:
                    return null;
            }
        }

        protected override System.Windows.Input.ICommand HandleOnCommand(Dictionary<string, string> query)
        {
            return null;
        }

        private void SetSelectedSchedule(Dictionary<string, string> query)
        {
            //set the repo.. we dont have a selectedItemJson here
            _manager.ServerAddress = ViewModel.Repository.ServerAddress;

            // The cast yields null for any selection that is not a schedule item, such as a
            // folder, and then no selection is passed on.
            var selectedScheduleRepoItem = (Repository.SelectedItem) as RepositoryScheduleItemViewModel;

            if ((query["menu"].ToLower() != "newschedule") && (selectedScheduleRepoItem != null))
            {
                string id = selectedScheduleRepoItem.Guid.ToString();
                _manager.SetSelectedSchedule(id);
            }
        }

        private void NewSchedule(int folderID)
        {
            var reportSchedule = new ReportSchedule();

            reportSchedule.FolderID = folderID;
            // An empty guid and the current local time are the starting values the manager
            // receives.
            reportSchedule.Guid = System.Guid.Empty;
            reportSchedule.FirstRunTime = System.DateTime.Now;
            _manager.Schedule = reportSchedule;
        }
    }
}
