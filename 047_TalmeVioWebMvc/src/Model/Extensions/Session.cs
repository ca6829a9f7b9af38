using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using TalmeVio.Web.Extensions;
using SessionKeys = TalmeVio.Web.Site.WebControls.Session;

namespace TalmeVio.Web.Mvc.Model.Extensions
{
	/// <summary>
	/// The session state handed to a web extension's session (IExtensionFactory.CreateSessionExtension): a
	/// string-keyed dictionary. The impersonation the extension sets goes into the web session it was made
	/// for, under the keys the pages' impersonation (Session.ImpersonateUser) and the repository read.
	/// </summary>
	public class Session : Dictionary<string, object>, ISession
	{
		private readonly HttpSessionState _webSession = HttpContext.Current?.Session;

		public void SetImpersonation(string userName, string domain, string password)
		{
			_webSession[SessionKeys.ImpersonateUserName] = userName;
			_webSession[SessionKeys.ImpersonateDomain] = domain;
			_webSession[SessionKeys.ImpersonatePassword] = password;
		}

		/// <summary>
		/// A single identity string, which the repository takes as the impersonated user.
		/// </summary>
		public void SetImpersonation(string userIdentity)
		{
			_webSession["ImpersonateUserIdentity"] = userIdentity;
		}
	}
}
