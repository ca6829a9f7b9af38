using System;
using TalmeVio.Data;
using TalmeVio.Data.Dorrilia;
using TalmeVio.Extensions;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Utility
{
	/// <summary>
	/// Signs in to an Dorrilia host silently and turns the stored security token into a cookie
	/// header.
	/// </summary>
	public class DorriliaAuthentication : IWebFormsAuthentication
	{
		protected ITalmeVioLogger _logger;

		public DorriliaAuthentication()
		{
			_logger = ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
		}

		public string CheckForFormsAuth(string url, bool clearCookies, string requiredHeader = null)
		{
			// Only Dorrilia hosts are accepted; any other url throws before any sign-in is
			// attempted.
			if (Net.IsDorriliaHost(url) == false)
				throw new ArgumentException("url");

			var authChecker = ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>();
			Connection conn = new Connection(ConnectionType.Dorrilia, url, null, null){AuthenticationType = AuthenticationTypes.OAuth, RequiresPassword = new BoolVariable(false)};
			authChecker.TryAccessWithSilentSignIn(conn);

			// Silent sign-in leaves the token in the connection properties; if it is absent the
			// caller gets an exception, not an empty header.
			if (conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out string keyValue) == false)
			{
				throw new InvalidOperationException("No token found.");
			}

			var requestToken = new JsonParsing().GetTokenFromString(keyValue);

			var cookieHeader = $"att={requestToken.tokenValue}";

			return cookieHeader;
		}

		/// <summary>
		/// Cookies are never kept here, so there is nothing to clear.
		/// </summary>
		public void ClearCookies()
		{
		}
	}
}
