/*
 * Manages data connections for the web site, keeping each browser's recent connections and servers
 * in HTTP cookies and handling web authentication tokens for connections. A recent connection is
 * stored as a cookie pair: "recconnN" holds the URL-encoded serialised connection and "recconndtN"
 * holds the DateTime.ToBinary text of its last use. Recent servers are stored one cookie per
 * address, named "recentserver" plus the type plus a number. AddRecentConnection checks the
 * existing pairs through GetRecentConnectionsList before writing a new pair. Connect uses
 * TryGetAuthToken first and falls back to SetAuthTokenCache with a token passed in the query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Web;

using Newtonsoft.Json;
using System.Threading.Tasks;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Repository;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.ViewModel.Utility;
using TalmeVio.Web.Auth;
using TalmeVio.Data.Access;
using TalmeVio.Identity;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc;
using Serilog;
using TalmeVio.Data;
using ActiveDirectoryAuthentication = TalmeVio.Web.Site.Data.ActiveDirectoryAuthentication;

namespace TalmeVio.Web.Site.ViewModel {
	public class ConnectionVueController: TalmeVio.ViewModel.VueControllers.ConnectionVueController, IReportContainer
	{
		/// <summary>The current context</summary>
		IExtensionContext Context;
		/// <summary>The workbooks currently open on the Web User Interface</summary>
		DisposableObjectDictionary<MvcWorkbook> OpenWorkbooks;

		private TalmeVio.ViewModel.ApplicationContext _ctx;

		/// <summary>Information about the current HTTP context</summary>
		public HttpContext Httpcontext { get; set; }

		/// <summary>
		/// Exposes the injected workbook dictionary through IReportContainer; reading
		/// OpenAnalyticsbooks always throws NotSupportedException.
		/// </summary>
		System.Collections.Generic.IDictionary<Guid, MvcWorkbook> IReportContainer.OpenWorkbooks => OpenWorkbooks;
		public IDictionary<Guid, AnalyticsMvcBook> OpenAnalyticsbooks => throw new System.NotSupportedException();

		/// <summary>construction</summary>
		/// <param name="ctx">The shared view model context</param>
		/// <param name="ctrl">The view in front of us</param>
		/// <param name="context">Our shared context</param>
		/// <param name="httpContext">The HTTP context</param>
		/// <param name="openWorkbooks">The currently opened workbooks</param>
		public ConnectionVueController(TalmeVio.ViewModel.ApplicationContext ctx, IVueController ctrl, IExtensionContext context, HttpContext httpContext, DisposableObjectDictionary<MvcWorkbook> openWorkbooks): base(ctx, ctrl)
		{
			Context = context;
			OpenWorkbooks = openWorkbooks;
			Httpcontext = httpContext;
			_ctx = ctx;

			// Routes "/getnewconnectioninfo" requests to GetConnectionInfo, which reads "tabid"
			// from the request parameters.
			AsyncHandlers.Add("/getnewconnectioninfo", args => GetConnectionInfo(args.parms, args.incomingJson));
		}

		/// <inheritdoc />
		protected override string GetConnectionTypes()
		{
			var types = new List<dynamic>();
			var ctvm = new TalmeVio.ViewModel.ConnectionViewModelBase(_ctx);

			// The private-resolver CSV entry comes first, so the result has eight entries and CSV
			// appears twice: once private and once with resolver 0 from the loop below.
			types.Add(GetConnectionTypeJson(new TalmeVio.ViewModel.ConnectionTypeViewModel(_ctx, TalmeVio.Data.RelationalConnectionType.Csv, TalmeVio.Data.ResolverTypes.Private), false));
			foreach (var vm in new object[] {TalmeVio.Data.ConnectionType.AdomdNet, TalmeVio.Data.RelationalConnectionType.Csv, TalmeVio.Data.RelationalConnectionType.ODBC, TalmeVio.Data.RelationalConnectionType.SharePoint, TalmeVio.Data.ConnectionType.TalmeVioDataProxy, TalmeVio.Data.ConnectionType.GenericXmla, TalmeVio.Data.ConnectionType.PowerBiCloud }.Select(t => new TalmeVio.ViewModel.ConnectionTypeViewModel(_ctx, t, 0)))
				types.Add(GetConnectionTypeJson(vm, false));

			return JsonConvert.SerializeObject(types);
		}

		/// <summary>get the most recently opened connection</summary>
		/// <param name="query">Parameters to the query</param>
		/// <param name="json">a json object that describes the connection being requested</param>
		/// <returns>a json object that describes the most recently opened connection</returns>
		protected override async Task<string> AddRecentConnection(Dictionary<string, string> query, string json)
		{
			var conn = (await GetConnection(query, json, true)).Connection as TalmeVio.Data.Connection;

			if (conn != null)
			{
				var recentconnections = GetRecentConnectionsList();
				foreach (var recent in recentconnections)
				{
					// A match needs the same type, server, database and cube; only the timestamp
					// cookie is then refreshed, and the stored connection cookie is left as it is.
					if (recent.Value.Type == conn.Type && recent.Value.Server.Value == conn.Server.Value && recent.Value.Database.Value == conn.Database.Value && recent.Value.Cube.Value == conn.Cube.Value)
					{
						// Inserting at index 7 puts "dt" right after the seven characters of
						// "recconn", so the key "recconn2" becomes the timestamp key "recconndt2".
						var cookie = new HttpCookie(recent.Key.Insert(7, "dt"), DateTime.Now.ToBinary().ToString());
						cookie.Expires = DateTime.Now.AddDays(28);
						Httpcontext.Response.Cookies.Add(cookie);
						return JsonConvert.SerializeObject("ok");
					}
				}
			}

			var conndata = HttpUtility.UrlEncode(conn.Serialise());

			// The new number is the count of existing timestamp cookies plus one; with recconndt1
			// and recconndt2 present, this writes recconn3 and recconndt3.
			var num = Httpcontext.Request.Cookies.AllKeys.Where(c => c.StartsWith("recconndt")).Count() + 1;
			var cookieconn = new HttpCookie("recconn" + num.ToString(), conndata);
			cookieconn.Expires = DateTime.Now.AddDays(28);
			Httpcontext.Response.Cookies.Add(cookieconn);
			var cookiedt = new HttpCookie("recconndt" + num.ToString(), DateTime.Now.ToBinary().ToString());
			cookiedt.Expires = DateTime.Now.AddDays(28);
			Httpcontext.Response.Cookies.Add(cookiedt);

			return JsonConvert.SerializeObject("ok");
		}

		/// <summary>Get a dictionary of the most recent connections from cookies</summary>
		/// <returns>a dictionary of the most recent connections from cookies</returns>
		private Dictionary<string, TalmeVio.Data.Connection> GetRecentConnectionsList()
		{
			var recentconnections = new Dictionary<string, TalmeVio.Data.Connection>();
			// The published connections layout is loaded once and used only to find display
			// captions for published-file connections.
			var folder = new Web.Repository.Repository().GetPublishedConnectionsLayout();
			foreach (var key in Httpcontext.Request.Cookies.AllKeys.Where(c => c.StartsWith("recconn") && !c.StartsWith("recconndt")))
			{
				var serialised = HttpUtility.UrlDecode(Httpcontext.Request.Cookies[key].Value);
				TalmeVio.Data.Connection conn = null;

				// Connections saved as a published-file reference are rebuilt from that path
				// relative to the application URL instead of being deserialised.
				if (serialised.StartsWith("XL3PublishedConnection:"))
				{
					var reportPath = serialised.Substring("XL3PublishedConnection:".Length);
					conn = new TalmeVio.Data.Connection();
					conn.SetupFromPublishedFile(Path.GetApplicationUrl(Httpcontext.Request), reportPath);

					var pubFile = FindFile(new[] { folder }, reportPath);
					// The caption is the Name of the matching published report, or "<unknown>"
					// when FindFile returns null.
					conn.Properties["XL3_SERVER_CAPTION"] = pubFile?.Name ?? "<unknown>";
				}
				else
				{
					conn = serialised.Deserialise(this, Context.UserPasswords);
				}

				// The text after "recconn" becomes the connection Id, so "recconn3" gives Id 3; a
				// key whose suffix is not a number keeps the Id the connection already had.
				if (Int32.TryParse(key.Split(new string[] { "recconn" }, StringSplitOptions.None)[1], out var id))
					conn.Id = id;

				var dtkey = key.Insert(7, "dt");
				// Stays at DateTime.MinValue when the timestamp cookie is missing or is not a
				// long.
				var connecteddt = new DateTime();
				long dt;
				if (Httpcontext.Request.Cookies.AllKeys.Contains(dtkey) && long.TryParse(Httpcontext.Request.Cookies[dtkey].Value, out dt))
				{
					try
					{
						connecteddt = DateTime.FromBinary(dt);
					}
					catch
					{
						// FromBinary throws when the value is outside the valid range, and such a
						// value is then read as milliseconds after the 1970 origin.
						var origin = new DateTime(1970, 1, 1);
						connecteddt = origin.AddMilliseconds(dt);
					}
				}
				conn.LastConnected = connecteddt;

				recentconnections.Add(key, conn);
			}
			return recentconnections;
		}

		/// <summary>Find the publish info for the specified file</summary>
		/// <param name="folders">The folders to search</param>
		/// <param name="name">The name of the file</param>
		/// <returns>the publish info</returns>
		private File FindFile(IEnumerable<Web.Repository.Folder> folders, string name)
		{
			// Searches depth-first: each folder's own reports are checked before its subfolders,
			// and the first report whose FileName matches is returned.
			foreach (var f in folders)
			{
				foreach (var p in f.Reports)
				{
					if (p.FileName == name)
						return p;
				}

				var pi = FindFile(f.SubFolders, name);
				if (pi != null)
					return pi;
			}

			return null;
		}

		/// <summary>Add a server's address in the recent server list</summary>
		/// <param name="type">The last connection type used</param>
		/// <param name="serveraddress">The last server address used for a connection of this type</param>
		protected override void AddRecentServer(object type, string serveraddress)
		{
			try
			{
				// With a null type the prefix is just "recentserver", so addresses of every type
				// are checked.
				foreach(var cookie in Httpcontext.Request.Cookies.AllKeys.Where(c => c.StartsWith("recentserver" + type?.ToString())))
				{
					if (Httpcontext.Request.Cookies[cookie].Value == serveraddress) //already there
						return;
				}

				// The number follows the same count-plus-one rule as recent connections; a second
				// ODBC address gives the name recentserverODBC2.
				var num = Httpcontext.Request.Cookies.AllKeys.Where(c => c.StartsWith("recentserver" + type?.ToString())).Count() + 1;
				var cookie2 = new HttpCookie("recentserver" + type?.ToString() + num.ToString(), serveraddress);
				cookie2.Expires = DateTime.Now.AddDays(28);
				Httpcontext.Response.Cookies.Add(cookie2);
			}
			catch
			{
				// no action, just return
			}
		}

		/// <summary>Delete a list of recent connections</summary>
		/// <param name="query">Parameters to the query</param>
		/// <param name="json">a json array of connections to be deleted</param>
		/// <returns>a blank json object indicating success</returns>
		protected override string DeleteRecentConnections(Dictionary<string, string> query, string json)
		{
			// Expects an array of objects with a connId field; setting a past expiry on both
			// cookies of each pair tells the browser to remove them.
			dynamic data = JsonConvert.DeserializeObject(json);
			foreach (var conn in data)
			{
				Httpcontext.Response.Cookies["recconn" + conn.connId].Expires = DateTime.Now.AddDays(-1);
				Httpcontext.Response.Cookies["recconndt" + conn.connId].Expires = DateTime.Now.AddDays(-1);
			}
			return JsonConvert.SerializeObject("ok");
		}

		/// <summary>Get the recent connections</summary>
		/// <param name="query">Parameters to the query</param>
		/// <returns>a json object describing the recent connections</returns>
		protected override string GetRecentConnections(Dictionary<string, string> query)
		{
			var json = new List<dynamic>();
			foreach (var conn in GetRecentConnectionsList().Values)
			{
				var type = conn.Type.ToString();
				var server = conn.Server.Value;
				var ctvm = new TalmeVio.ViewModel.ConnectionTypeViewModel(_ctx, conn.Type, 0);
				// Each connection rebuilt from the cookies is turned into the same JSON shape used
				// for newly created connections.
				dynamic j = GetConnectionInfoJson(conn);

				json.Add(j);
			}
			return JsonConvert.SerializeObject(json);
		}

		/// <summary>Get the list of recent servers</summary>
		/// <param name="query">Parameters to the query</param>
		/// <returns>a json object describing the list of recent servers</returns>
		protected override string GetRecentServers(Dictionary<string, string> query)
		{
			var list = new List<string>();
			var type = query["type"];
			// The regex keeps everything before the first digit, so "recentserverODBC2" becomes
			// "recentserverODBC". The type must then match exactly, while a StartsWith test would
			// also let one type name match another that begins with it.
			foreach (var cookie in Httpcontext.Request.Cookies.AllKeys.Where(c => System.Text.RegularExpressions.Regex.Match(c, @"^[^0-9]*").Value == "recentserver" + type))
			{
				list.Add(Httpcontext.Request.Cookies[cookie].Value);
			}
			// recentServer puts the first stored address in both Type and Value; with no cookies
			// both are null.
			dynamic json = new { servers = list, recentServer = new { Type = list.FirstOrDefault(), Value = list.FirstOrDefault() } };
			return JsonConvert.SerializeObject(json);
		}

		private TalmeVio.Data.DataEngine DataEngine => _ctx.DataEngine;

		protected override async Task<string> GetAuthScript(Dictionary<string, string> query, string json)
		{
			var connAuth = new TalmeVio.Web.Site.Data.ConnectionAuthentication(DataEngine);
			// The connection is resolved from the request, and its authentication script is
			// returned to the client as a JSON string.
			var vm = await GetConnection(query, json, false);
			return JsonConvert.SerializeObject(connAuth.GetAuthenticationScript(vm.Connection));
		}

		protected override bool TryGetAuthToken(IConnection conn, out string token)
		{
			var _tokenCache = Context.WebAuthTokens;

			WebAuthenticationTypes enumAuthType;
			string server, resourceUrl;
			string[] scopes;
			string tokencookiename;
			// Cached tokens are keyed by authentication type, server and resource URL. A
			// connection with no web authentication settings is treated as an error, not as a
			// cache miss.
			if(ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>().TryGetWebAuthenticationSettings(conn, out enumAuthType, out server, out resourceUrl, out scopes, out tokencookiename))
				return _tokenCache.TryGetValue(enumAuthType, server, resourceUrl, out token);
			else
				throw new Exception("Could not get WebAuthenticationSettings for connection " + conn.Id.ToString());
		}

		protected override void SetAuthTokenCache(IConnection conn, string token)
		{
			var dataEngine = DataEngine;
			var tokenCache = Context.WebAuthTokens;
			WebAuthenticationTypes enumAuthType;
			string server, resourceUrl;
			string[] scopes;
			string tokencookiename;
			if (ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>().TryGetWebAuthenticationSettings(conn, out enumAuthType, out server, out resourceUrl, out scopes, out tokencookiename))
			{
				// The incoming token is exchanged for an access token, and it is that result that
				// gets cached, not the raw token.
				var authToken = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();
				string val;
				// PowerBiCloud connections exchange the token against their server with the
				// configured Power BI redirect URL; all other types use the resource URL and
				// scopes from the settings.
				if (conn is TalmeVio.Data.Connection señal && señal.Type == TalmeVio.Data.ConnectionType.PowerBiCloud)
				{
					val = authToken.GetQlikAccessToken(señal.Server.Value, AppSettings.PowerBiRedirectUrl, token);
				}
				else
				{
					val = authToken.GetAccessToken(token, resourceUrl, scopes);
				}

				tokenCache[enumAuthType, server, resourceUrl] = val;
				// After a new token is cached, every connection of the data engine is retried so
				// that any waiting on authentication can continue.
				dataEngine.RetryAllConnections();
			}
			else
				throw new Exception("Could not get WebAuthenticationSettings for connection " + conn.Id.ToString());
		}

		protected override async Task Connect(ConnectionViewModel vm, Dictionary<string, string> query)
		{
			var conn = vm.Connection as TalmeVio.Data.Connection;
			// Only PAT connections that need a password go through the token steps; all other
			// connections go straight to selecting the database.
			if (conn != null && conn.RequiresPassword.Value && conn.AuthenticationType == AuthenticationTypes.Pat)
			{
				string token;
				if (TryGetAuthToken(conn, out token))
					conn.Properties["XL3_SECURITYTOKEN"] = token;
				else if (query.ContainsKey("token"))
				{
					// A token supplied in the query is exchanged and cached first, then read back
					// so that the connection carries the access token rather than the raw one.
					SetAuthTokenCache(conn, query["token"]);
					TryGetAuthToken(conn, out token);
					conn.Properties["XL3_SECURITYTOKEN"] = token;
				}
				else
					throw new Exception("requiresAuth");
			}
			await vm.SetDatabaseAsync(vm.Database);
		}

		/// <summary>Create a connection and return its info</summary>
		/// <param name="query">Parameters to the request</param>
		/// <param name="json">a json object with connection information</param>
		/// <returns>a json object with the name of the created connection</returns>
		private async Task<string> GetConnectionInfo(Dictionary<string, string> query, string json)
		{
			// The connection definition is parsed from the same JSON that is also passed as the
			// body, and "tabid" is then read from the request parameters, so a request without it
			// throws KeyNotFoundException.
			var vm = await GetConnection(GetConnectionDefinition(json), json, false);
			dynamic info = GetConnectionInfoJson(((TalmeVio.ViewModel.ConnectionViewModelBase)vm).Connection, query["tabid"]);
			return JsonConvert.SerializeObject(info);
		}
	}
}
