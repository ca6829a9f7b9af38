using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using System.Web.SessionState;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.Providers;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Security;
using TalmeVio.Web;
using TalmeVio.Web.Core;
using TalmeVio.Web.Core.Logging;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Security;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.API
{
	public class BaseController : ApiController
	{
		protected TalmeVio.TalmeVioLogger Logger { get; private set; }

		public BaseController()
		{
			Logger = ServiceProvider.Current.GetInstance<TalmeVio.TalmeVioLogger>();
		}

		protected TalmeVio.Logging.IRequestTimer StartRequestTimer([CallerMemberName] string method = "")
		{
			var route = ControllerContext.RouteData;
			// Optional route parameters that were not supplied are dropped, so the span name is
			// built only from values the request actually carried.
			var values = route.Values
				.Where(kv => kv.Value != null && kv.Value != RouteParameter.Optional)
				.ToDictionary(kv => kv.Key, kv => kv.Value.ToString(), StringComparer.OrdinalIgnoreCase);

			// Overwrites any "controller" route value so the span always names the class that
			// handled the call.
			values["controller"] = ControllerContext.ControllerDescriptor.ControllerName;

			var name = RequestSpanName.ForRoute(Request.Method.Method, route.Route.RouteTemplate, values);
			// The timer is disposed by the caller's using block, which ends the timing when the
			// action returns or throws.
			return Logger.InformationRequestTimer("Calling API {method} on {controller}", method, GetType().Name).WithName(name);
		}

		/// <summary>
		/// Must run before any use of Context; Context stays null until this is called.
		/// </summary>
		internal void Inititialise()
		{
			Context = new ExtensionMethod();

			DataEngine dataEngine = new DataEngine(CultureInfo.CurrentCulture);
			StandardDataProviders.Register(dataEngine);

			Context.DataEngine = dataEngine;
			// A session is built per request instead of using ASP.NET session state.
			Context.Session = Session.CreateFakeSession(HttpContext.Current);

			IdentityProviderUser newUser = WebForm.Auth.HandleAppServiceImpersonation(AppSettings.SQLRepositoryConnectionString);

			// The cast requires the registered TaskThreadContext to be the SolreNix subtype; any
			// other registration throws InvalidCastException here.
			var taskThreadContext = (TalmeVio.Web.TaskThreadContext)ServiceProvider.Current.GetInstance<TalmeVio.TaskThreadContext>();
			// This sets the thread-wide current context, so each caller must clear it in a finally
			// block once the request ends.
			TalmeVio.TaskThreadContext.Current = taskThreadContext;
			taskThreadContext.SetImpersonationName(newUser.EffectiveUser);
		}

		protected T GetJsonContent<T>(HttpRequestMessage request)
		{
			// Blocks on the async read through .Result; the whole body is consumed, so the content
			// cannot be read a second time.
			using (Stream st = request.Content.ReadAsStreamAsync().Result)
			using (StreamReader sr = new StreamReader(st))
			using (JsonTextReader reader = new JsonTextReader(sr))
			{
				JsonSerializer serializer = new JsonSerializer();
				// An empty body deserializes to the default of T, which is null for reference
				// types.
				return serializer.Deserialize<T>(reader);
			}
		}

		internal ExtensionMethod Context { get; private set; }

		internal bool PropertyExists(dynamic obj, string name)
		{
			if (obj == null)
				return false;

			// Checked before JObject so that expando-style objects are matched by key rather than
			// by reflection.
			var dictionary = obj as IDictionary<string, object>;
			if (dictionary != null)
				return dictionary.ContainsKey(name);

			var jObject = obj as JObject;
			if (jObject != null)
				return jObject.ContainsKey(name);

			// Plain objects are matched by public property name only, and the match is
			// case-sensitive.
			return obj.GetType().GetProperty(name) != null;
		}

		protected IHttpActionResult HandleError(Exception ex, [CallerMemberName] string caller = "")
		{
			Logger.Error(ex, "Error in {caller}", caller);
			// The client gets a fixed message; the exception detail only goes to the log.
			return Content(HttpStatusCode.InternalServerError, new { error = "An error occurred while processing the request." });
		}

		/// <summary>
		/// Gives the rendering engine a per-request context; most members simply read
		/// HttpContext.Current.
		/// </summary>
		internal class ExtensionMethod : IExtensionContext
		{
			/// <summary>
			/// The Data engine to use for this call.
			/// </summary>
			public DataEngine DataEngine { get; set; }

			/// <summary>
			/// Reference to HttpRequest instance.
			/// </summary>
			public HttpRequest Request { get { return HttpContext.Current.Request; } }

			/// <summary>
			/// Reference to HttpResponse instance.
			/// </summary>
			public HttpResponse Response { get { return HttpContext.Current.Response; } }

			/// <summary>
			/// Reference to HttpServerUtility instance.
			/// </summary>
			public HttpServerUtility Server { get { return HttpContext.Current.Server; } }

			/// <summary>
			/// ASP.Net created Session object, not the XL3 one.
			/// </summary>
			public HttpSessionState Session { get; set; }

			/// <summary>
			/// Reference to HttpApplication instance.
			/// </summary>
			public HttpApplicationState Application { get { return HttpContext.Current.Application; } }

			/// <summary>
			/// Flag to indicate if this is a postback request or not.
			/// </summary>
			public bool IsPostBack { get { return false; } }

			/// <summary>
			/// Reference to IPrincipal instance.
			/// </summary>
			public IPrincipal User { get; set; }

			/// <summary>
			/// Reference to UserData instance.
			/// </summary>
			public UserData UserData { get; set; }

			/// <summary>
			/// Current culture in use.
			/// </summary>
			public CultureInfo CurrentCulture { get { return CultureInfo.CurrentCulture; } }

			/// <summary>
			/// Cache of current user passwords.
			/// </summary>
			public List<UserPassword> UserPasswords { get; set; }

			/// <summary>
			/// Cache of current user passwords that are stored as DBMS sessions.
			/// </summary>
			public List<UserPassword> DBUserPasswords { get; set; }
			/// <summary>
			/// Cache of current user passwords that are stored as SQl sessions.
			/// </summary>
			public List<UserPassword> SqlUserPasswords { get; set; }

			public WebAuthenticationCache WebAuthTokens { get; set; }

			public string ApplicationUrl { get { return AppSettings.ApplicationUrl; } }

			/// <summary>
			/// Create any additional extension controls needed for rendering in the workbook.  E.g. CubeViewer and GridEditor.  This
			/// should only be called by a rendering engine that supports these controls, once the workbook has been loaded.
			/// </summary>
			/// <param name="Book"></param>
			public void CreateExtensions(WebBook Book)
			{
			}

			public void Dispose()
			{
			}

			public string GenerateReportUrl(string Path, int Dpi, Dictionary<string, string> Parameters)
			{
				// The path comes back unchanged; the dpi and parameters are not used.
				return Path;
			}

			/// <summary>
			/// Check requested license feature in available feature set.
			/// </summary>
			/// <param name="Feature">Feature name that is required to be allowed.</param>
			/// <returns><c>false</c> if the feature is not allowed.</returns>
			public bool IsAllowed(string Feature)
			{
				// Every feature counts as allowed in this context.
				return true;
			}
		}
	}
}
