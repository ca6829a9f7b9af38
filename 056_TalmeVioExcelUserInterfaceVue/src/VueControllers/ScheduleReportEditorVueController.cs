/*
 * Backs a web page that edits one report's schedule details, wiring routes in the constructor for
 * fetching the report, saving a replacement sent as JSON, cancelling, and opening a native
 * sheet-selection dialog. Saving or cancelling first sets Report (the deserialized report, or
 * null) and then raises CloseRequested with true or false, so a listener can read the outcome from
 * Report. A child schedule controller is added with the view model's server address.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TalmeVio.Model.Scheduling;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class ScheduleReportEditorVueController : RepositoryVueController
    {
        public ScheduleReportEditorVueController(ApplicationContext ctx, RepositoryViewModel vm, ReportDetails editingReport)
            : base(ctx, vm)
        {
            Report = editingReport;

            var smvc = new ManageScheduleVueController(ctx);
            smvc.ServerAddress = vm.ServerAddress;
            Controllers.Add(smvc);

            Handlers.Add("/geteditingschedulereport", (args) => { return GetEditingReport(); });
            Handlers.Add("/setschedulereport", (args) => { return SetScheduleReport(args.incomingJson); });
            Handlers.Add("/canceleditschedulereport", (args) => { return CancelEdit(); });
            AsyncHandlers.Add("/editschedulemultisheetselections", (args) => EditMultiSheetSelections(args.parms));
        }

        private string CancelEdit()
        {
            // Report is cleared before the event fires, so a listener sees null for a cancelled
            // edit.
            Report = null;
            CloseRequested?.Invoke(this, new EventArgs<bool?>(false));
            return JsonConvert.SerializeObject("ok");
        }

        protected override System.Windows.Input.ICommand HandleOnCommand(Dictionary<string, string> query)
        {
            return null;
        }

        protected override System.Windows.Input.ICommand HandleOnMenu(Dictionary<string, string> query)
        {
            return null;
        }

        public ReportDetails Report { get; private set; }

        public event EventHandler<EventArgs<bool?>> CloseRequested;

        private String SetScheduleReport(string json)
        {
            var rdt = JsonConvert.DeserializeObject<ReportDetails>(json);
            Report = rdt;
            // The event argument true marks a saved report, against false from CancelEdit.
            CloseRequested?.Invoke(this, new EventArgs<bool?>(true));
            return JsonConvert.SerializeObject("ok");
        }

        private string GetEditingReport()
        {
            return JsonConvert.SerializeObject(Report);
        }

        private async Task<string> EditMultiSheetSelections(Dictionary<string, string> query)
        {
            var sheets = "";

            // Dispatcher.Invoke blocks until the modal dialog closes, so it runs on a pool thread
            // while the route handler awaits.
            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    FormExtensions.ShowDialog<IScheduleMultiSheet>(f =>
                    {
                        // The query must contain "path" and "initialSelections", or the indexer
                        // throws KeyNotFoundException.
                        f.SetContext(query["path"], this.Repository.ServerAddress, query["initialSelections"], true);
                    }, f =>
                    {
                        sheets = f.Selections;
                    });
                });
            });

            // The selections are returned as a JSON string, and stay "" if the closing callback
            // never sets them.
            return JsonConvert.SerializeObject(sheets);
        }
    }
}
