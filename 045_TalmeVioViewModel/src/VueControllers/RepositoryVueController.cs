/*
 * Maps request paths to async handlers that return JSON strings, and shapes repository folders and
 * schedule captions into anonymous objects ready for serialization. The constructor registers a
 * fixed path-to-handler table. Subclasses must supply folder listing, search and the base report
 * URL, while the send-to, schedule, history and approval handlers return "{}" unless overridden.
 * The approval URL joins the subclass's base report URL to an escaped, versioned file name. Static
 * helpers compute folder captions, CSS class and leaf state and, when given a repository,
 * permission flags.
 */
using System.Collections.Generic;
using TalmeVio.ViewModel.Interfaces;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using TalmeVio.Repository;
using System.Globalization;
using Newtonsoft.Json;
using System;

namespace TalmeVio.ViewModel.VueControllers
{
	public abstract class RepositoryVueController : VueController
	{
		public RepositoryVueController(ApplicationContext ctx, IVueController ctrl) : base(ctx, ctrl)
		{
			// Keys are matched with the default ordinal comparer, so a request path must match
			// exactly, including case. Each lambda passes only args.parms to its handler.
			this.AsyncHandlers = new Dictionary<string, System.Func<VueHandlerParameters, Task<string>>>()
			{
				// Repository operations
				{ "/getrepositoryfolder", args => { return GetRepositoryFolder(args.parms); } },
				{ "/getrepositoryfoldercontents", args => { return GetRepositoryFolderContents(args.parms); } },
				{ "/repositorysearch", args => { return RepositorySearch(args.parms); } },
				{ "/sendto", args => { return SendTo(args.parms); } },
				{ "/getsendtolist", args => { return GetSendToList(args.parms); } },
				{ "/getscheduledsendto", args => { return GetScheduledSendToList(args.parms); } },
				{ "/addorupdatescheduledsendto", args => { return AddOrUpdateScheduledSendTo(args.parms); } },
				{ "/deletescheduledsendto", args => { return DeleteScheduledSendTo(args.parms); } },
				{ "/getsendtohistory", args => { return GetSendToHistory(args.parms); } },
				{ "/getsendtohistorydetails", args => { return GetSendToHistoryDetails(args.parms); } },
				{ "/approverepoitem", args => { return ApproveRepoItem(args.parms); } },
				{ "/getapprovalurl", args => { return GetApprovalUrl(args.parms); } }
			};
		}

		protected async Task<string> GetApprovalUrl(Dictionary<string, string> parms)
		{
			var path = parms["path"];
			int version;
			// Both "path" and "latest" must be present, or the indexer throws
			// KeyNotFoundException. Only the exact text "true" requests the latest version.
			var approvedReportUrl = GetBaseReportUrl(path, parms["latest"] == "true", out version);
			var filename = Path.GetFileNameWithoutExtension(path);
			// For a path "reports/Sales.xlsx" and version 3, the query becomes rep=Sales%403.xlsx,
			// because EscapeDataString encodes '@'. The URL is returned as a quoted JSON string.
			return JsonConvert.SerializeObject(approvedReportUrl
				+ "?rep=" +
				Uri.EscapeDataString(filename + "@" + version.ToString(CultureInfo.InvariantCulture) + Path.GetExtension(path))
				);
		}

		/// <summary>
		/// These defaults contain no await, so they complete synchronously and answer an empty JSON
		/// object until a subclass overrides them.
		/// </summary>
		protected virtual async Task<string> ApproveRepoItem(Dictionary<string, string> parms) { return "{}"; }
		protected virtual async Task<string> DeleteScheduledSendTo(Dictionary<string, string> parms) { return "{}"; }
		protected virtual async Task<string> AddOrUpdateScheduledSendTo(Dictionary<string, string> parms) { return ("{}"); }
		protected virtual async Task<string> GetScheduledSendToList(Dictionary<string, string> parms) { return ("{}"); }
		protected virtual async Task<string> GetSendToHistoryDetails(Dictionary<string, string> parms) { return ("{}"); }
		protected virtual async Task<string> GetSendToHistory(Dictionary<string, string> parms) { return ("{}"); }
		protected virtual async Task<string> GetSendToList(Dictionary<string, string> parms) { return ("{}"); }
		protected virtual async Task<string> SendTo(Dictionary<string, string> parms) { return ("{}"); }
		protected abstract string GetBaseReportUrl(string path, bool latestversion, out int version);
		protected abstract Task<string> GetRepositoryFolder(Dictionary<string, string> query);
		public abstract Task<string> GetRepositoryFolderContents(Dictionary<string, string> query);
		protected abstract Task<string> RepositorySearch(Dictionary<string, string> query);
		public static string FavouritePath { get { return "@favs@"; } }

		/// <summary>
		/// A folder is a leaf only once its children are loaded and none of them is a folder.
		/// Unloaded folders stay expandable, and an empty caption is shown as "/".
		/// </summary>
		public static dynamic GetFolderJson(RepositoryFolderItemViewModel folder, List<object> children)
		{
			return new
			{
				n = string.IsNullOrEmpty(folder.Caption) ? "/" : folder.Caption,
				id = folder.Path,
				cls = folder.Path.EndsWith(FavouritePath) ? "favourite" : "folder",
				children = children,
				leaf = folder.Path.StartsWith(FavouritePath + "/") || (folder.ChildrenLoaded && folder.Children.Count(c => c is RepositoryFolderItemViewModel) == 0)
			};
		}

		public static dynamic GetFolderJson(RepositoryFolderItemViewModel folder, List<object> children, RepositoryViewModel Repository)
		{
			// An empty path or "-1" marks the personal root, which turns off every per-folder
			// permission. canAddTopLevelFolder does not depend on this.
			bool personal = string.IsNullOrEmpty(folder.Path) || folder.Path == "-1";
			// The true argument asks about shared write access. canPutPersonal repeats the check
			// with false.
			bool canContribute = !personal && Repository.CanPerformAction(RepositoryController.RepositoryAction.Write, true, folder);
			bool isPersonalFolder = folder.IsPersonalFolder;
			bool isFav = folder.Path.EndsWith(FavouritePath);
			return new
			{
				n = string.IsNullOrEmpty(folder.Caption) ? "/" : folder.Caption,
				id = folder.Path,
				cls = isFav ? "favourite" : "folder",
				children = children,
				leaf = folder.Path.StartsWith(FavouritePath + "/") || (folder.ChildrenLoaded && folder.Children.Count(c => c is RepositoryFolderItemViewModel) == 0),
				canPut = canContribute,
				canPutPersonal = !personal && Repository.CanPerformAction(RepositoryController.RepositoryAction.Write, false, folder),
				canAddTopLevelFolder = Repository.CanAddTopFolder(),
				canCopy = canContribute,
				canShare = !personal && Repository.CanPerformAction(RepositoryController.RepositoryAction.Administer, true, folder),
				canDownload = canContribute && !isFav && !personal && !isPersonalFolder,
				canDelete = !isFav && !personal && !isPersonalFolder
			};
		}

		protected object CreateScheduleItem(string caption, string path, bool canModify, bool canManage)
		{
			// The lazy first group stops at the first " - Last Run Time: ". For "A - Last Run
			// Time: x, Next Run Time: y", n is "A", lastRun is "x" and nextRun is "y".
			var regex = new System.Text.RegularExpressions.Regex(@"^(.*?) - Last Run Time: (.*?), Next Run Time: (.*)$");
			var result = regex.Match(caption);
			if (result.Success)
				return new
				{
					n = result.Groups[1].Value,
					id = path,
					filename = System.IO.Path.GetFileNameWithoutExtension(path),
					lastRun = result.Groups[2].Value,
					nextRun = result.Groups[3].Value,
					cls = System.IO.Path.GetExtension(path).TrimStart('.'),
					canDownload = canModify,
					canDelete = canManage,
					canModify = canModify
				};
			else
				return new
				{
					n = caption,
					id = path
				};
		}
	}
}
