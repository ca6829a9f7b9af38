/*
 * Manages report schedules from the Excel side. Every repository call goes through a client opened
 * for the current ServerAddress, so Vue must set that address before asking for schedules,
 * options, user fields or history. Setting ServerAddress reloads the distribution lists.
 * SetSelectedSchedule then loads a Schedule and binds it to those lists. GetRunHistory,
 * GetScheduleRunMessages and UpdateSchedule all act on that selected Schedule, so they need it to
 * be loaded first. ShowReportEditor runs a modal editor dialog on the UI thread and sends the
 * edited report details back to Vue as JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.WebServiceClient;
using TalmeVio.WebServiceClient.Repository;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
  public class ManageScheduleVueController : TalmeVio.ViewModel.VueControllers.ManageScheduleVueController
  {
		private string _serverAddress;
		public ManageScheduleVueController(ApplicationContext ctx) : base(ctx, new VueController(ctx))
		{
			// The async route hands its incoming JSON to ShowReportEditor and answers with the
			// serialized report, or with "null" when the dialog is not confirmed.
			AsyncHandlers.Add("/showreporteditor", (args) => ShowReportEditor(args.incomingJson));
		}

		public string ServerAddress
		{
			get // Used for Vue
			{
				return _serverAddress;
			}
			set // Set from Vue
			{
				// The field is assigned before SetupDistributionLists runs, so anything that list
				// setup reads through ServerAddress sees the new address.
				_serverAddress = value;
				SetupDistributionLists();
			}
		}

		public override string SetSelectedSchedule(string id)
		{
			// The schedule comes from dhl.Repository, not from a client in this class, and is then
			// linked to whatever DistributionLists currently holds, so the lists should already be
			// loaded for this server.
			Schedule = dhl.Repository.GetSchedule(ServerAddress, id);
			Schedule.SetupLists(DistributionLists);
			return JsonConvert.SerializeObject("ok");
		}

		protected override DistributionListCollection GetDistributionListsCollection()
		{
			// Each call opens its own client for ServerAddress and disposes it when the block
			// ends, so no connection is kept between calls.
			using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(ServerAddress))
			{
				var lists = new DistributionListCollection();
				lists.Xml = client.GetDistributionLists();
				return lists;
			}
		}

		/// <summary>
		/// Asks the server for the report's options: the server loads the report to answer.
		/// </summary>
		protected override bool GetReportOptions(string reportPath, out PublicationOptions publicationOptions, out bool allowPowerpoint,
			out bool allowPowerpointMultiSheet, out List<string> parameters, out List<string> sheetNames, out List<string> userFields)
		{
			using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(ServerAddress))
			{
				publicationOptions = new PublicationOptions();
				publicationOptions.Xml = client.GetPublicationOptions(reportPath);
				allowPowerpoint = client.IsAllowedOnWorkbook(reportPath, nameof(BookPermissions.SaveToPowerPoint), false);
				allowPowerpointMultiSheet = client.IsAllowedOnWorkbook(reportPath, nameof(BookPermissions.SaveToPowerPointMultisheet), false);
				parameters = client.GetParameterNames(reportPath);
				sheetNames = client.GetReportSheetNames(reportPath);
				userFields = client.GetRepositoryUserFields();
				// Only true is ever returned; a failing client call ends the method with an
				// exception instead.
				return true;
			}
		}

		protected override string GetUserFields()
		{
			using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(ServerAddress))
			{
				return JsonConvert.SerializeObject(client.GetRepositoryUserFields());
			}
		}

		protected override string GetRunHistory()
		{
			using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(ServerAddress))
			{
				// Schedule.Guid is read at call time, so a schedule must already be selected.
				return JsonConvert.SerializeObject(client.GetScheduleRunHistory(Schedule.Guid));
			}
		}
		protected override string GetScheduleRunMessages(Dictionary<string, string> query)
		{
			// A missing "runId" key throws KeyNotFoundException, and non-numeric text such as
			// "abc" throws FormatException, before any client is opened.
			int runId = int.Parse(query["runId"]);
			using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(ServerAddress))
			{
				return JsonConvert.SerializeObject(client.GetScheduleRunMessages(Schedule.Guid, runId));
			}
		}
		protected override bool UpdateSchedule()
		{
			using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(ServerAddress))
			{
				// The whole schedule is sent as its Xml, and the client's boolean result is passed
				// straight back.
				return client.UpdateReportSchedule(Schedule.Xml);
			}
		}

		private async Task<string> ShowReportEditor(string json)
		{
			ReportDetails report = null;
			// Task.Run moves the blocking Dispatcher.Invoke onto a pool thread, so the awaiting
			// handler is not held while the modal dialog runs on the UI thread.
			await Task.Run(() =>
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					// Null or empty JSON leaves report null, so the editor is initialised with no
					// report.
					if (!string.IsNullOrEmpty(json))
						report = JsonConvert.DeserializeObject<ReportDetails>(json);

					// Any result other than true, including a null dialog result, discards the
					// edits; the route then returns the JSON text "null".
					if (FormExtensions.ShowDialog<IVueScheduleReportEditor>((f) => f.Init(report, ServerAddress),
																																(f) => report = f.ReportDetails) != true)
						report = null;
				});
			});

			return JsonConvert.SerializeObject(report);
		}
	}
}
