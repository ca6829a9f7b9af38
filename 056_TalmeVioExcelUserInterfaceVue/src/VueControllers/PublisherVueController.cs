/*
 * Drives the publish dialog on top of the shared repository controller. It overrides the state
 * callbacks to add the publisher view model's name, view-after and preview flags. It maps Vue
 * command names to the view model's commands. Its /repositoryonpublish route selects the target
 * folder, sets the name and display option, runs Publish and returns the refreshed folder
 * contents.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
	public class PublisherVueController : RepositoryVueController
	{
		public PublisherVueController(ApplicationContext ctx, ReportPublisherViewModel vm) : base(ctx, vm.Repository)
		{
			PublisherViewModel = vm;
			// PublisherViewModel is assigned before the handlers are added, since the state
			// callbacks and the publish route read it.
			AddHandlers();
		}

		public ReportPublisherViewModel PublisherViewModel { get; private set; }

		private void AddHandlers()
		{
			// Handler: Called by Vue to ask the Excel client to Publish an item
			AsyncHandlers.Add("/repositoryonpublish", (args) => RepositoryOnPublish(args.parms));
		}

		protected override object GetRepositoryStateInfo(string message)
		{
			// showPreview reflects Preview.CanExecute at the moment the state is built, not a
			// cached value.
			return new
			{
				message,
				canViewAfter = PublisherViewModel.CanViewReportAfterPublish,
				showPreview = PublisherViewModel.Preview.CanExecute(null)
			};
		}

		protected override string GetRepositoryStateSelectedItem(RepositoryItemViewModelBase selectnode)
		{
			// Selecting a report copies its name into the publish name; selecting a folder keeps
			// the name already typed.
			if (selectnode is RepositoryReportItemViewModel selectedItem)
				PublisherViewModel.Name = selectedItem.Name;

			return PublisherViewModel.Name;
		}

		protected override ICommand HandleOnMenu(Dictionary<string, string> query)
		{
			return null; // no menu options for publisher dlg
		}

		protected override ICommand HandleOnCommand(Dictionary<string, string> query)
		{
			// Matching ignores case because the command is lowered first; a missing "command" key
			// throws, and unknown names return null.
			switch (query["command"].ToLower())
			{
				case "logout":
					return PublisherViewModel.Repository.LogOut;

				case "formats":
					return PublisherViewModel.UpdateFormats;

				case "preview":
					return PublisherViewModel.Preview;
			}

			return null;
		}

		private string RepositoryOnCommand(Dictionary<string, string> query)
		{
			ICommand command = null;
			if ((command != null) && (command.CanExecute(null)))
				command.Execute(null);

			return JsonConvert.SerializeObject(true);
		}

		private async Task<string> RepositoryOnConnect(Dictionary<string, string> query)
		{
			string message = "";
			string reportName = "";
			bool canViewAfter = false;
			bool showPreview = false;

			PublisherViewModel.Repository.ServerAddress = query["server"];
			if (dhl.Repository is Excel.UserInterface.Controls.Webservices.LordanorRepositoryService)
				PublisherViewModel.Repository.LimitTenants = bool.Parse(query["limittenants"]);

			if (PublisherViewModel.Repository.IsConnected)
			{
				PublisherViewModel.Repository.IsConnected = false;
				PublisherViewModel.Repository.RootFolder = null;
			}

			await PublisherViewModel.Repository.DoConnectAsync(true);

			if (PublisherViewModel.Repository.HasServerMessage)
				message = PublisherViewModel.Repository.ServerMessage;

			reportName = PublisherViewModel.Workbook.Name;
			canViewAfter = PublisherViewModel.CanViewReportAfterPublish;
			showPreview = PublisherViewModel.Preview.CanExecute(null);

			return JsonConvert.SerializeObject(new { message, reportName, canViewAfter, showPreview });
		}

		private async Task<string> RepositoryOnPublish(Dictionary<string, string> query)
		{
			// The folder, name and display flag are all set before Publish.Execute, which is
			// called without checking CanExecute.
			RepositoryFolderItemViewModel path = GetRepoFolder(query["path"], PublisherViewModel.Repository);

			PublisherViewModel.Repository.SelectedItem = path;

			PublisherViewModel.Name = query["reportName"];
			// Only the exact text "true" turns on display after publish; "True" or a missing value
			// gives false, and a missing key throws.
			PublisherViewModel.DisplayAfter = query["showReport"] == "true";
			PublisherViewModel.Publish.Execute(null);

			// GetWorkbook on _ctrl is called only when the chosen folder has a non-null Path.
			if (path.Path != null)
				_ctrl.GetWorkbook(query);

			// The route answers with the folder contents for the same query, so Vue can redraw the
			// listing after publishing.
			return await GetRepositoryFolderContents(query);
		}
	}
}
