using System.Collections.Generic;
using TalmeVio.Web.Extensions;

namespace TalmeVio.Web.Mvc.Model.Extensions
{
	/// <summary>
	/// The session state handed to a web extension's session (IExtensionFactory.CreateSessionExtension): a
	/// string-keyed dictionary that also holds the impersonation the extension sets.
	/// </summary>
	public class Session : Dictionary<string, object>, ISession
	{
		public string ImpersonationUserName { get; private set; }
		public string ImpersonationDomain { get; private set; }
		public string ImpersonationPassword { get; private set; }

		public void SetImpersonation(string userName, string domain, string password)
		{
			ImpersonationUserName = userName;
			ImpersonationDomain = domain;
			ImpersonationPassword = password;
		}

		/// <summary>
		/// A single identity string, "domain\user" or "user".
		/// </summary>
		public void SetImpersonation(string userIdentity)
		{
			int i = userIdentity?.IndexOf('\\') ?? -1;
			SetImpersonation(i < 0 ? userIdentity : userIdentity.Substring(i + 1), i < 0 ? null : userIdentity.Substring(0, i), null);
		}
	}
}
