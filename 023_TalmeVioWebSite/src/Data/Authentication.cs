/*
 * Runs the Google OAuth authorization-code flow for the current user, keyed by the identity's
 * name. Client secrets are read once from an embedded resource in the static constructor. Every
 * other call builds a fresh flow whose tokens live in a RepositoryDataStore, so state carries
 * between calls only through that store. Callers check for or fetch credentials, send the user to
 * the returned redirect when none exist, and then submit the code the user brings back.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Http;
using Google.Apis.Util.Store;

using System.IO;
using System.Threading;
using System.Web;

using TalmeVio.Data;
using TalmeVio.Data.Google;

namespace TalmeVio.Web.Site.Data
{
	public static class Authentication
	{
		private static ClientSecrets _secrets;

		private static HttpRequest Request
		{
			get { return HttpContext.Current.Request; }
		}
		private static string UserId
		{
			get { return Security.Identity.GetCurrentIdentity().Name; }
		}
		/// <summary>
		/// The out-of-band redirect URN, used both to build the authorization request and to redeem
		/// the code; the two must match for the exchange to succeed.
		/// </summary>
		public static string Redirect { get { return @"urn:ietf:wg:oauth:2.0:oob"; } }

		static Authentication()
		{
			_secrets = PopulateSecrets();
		}

		private static ClientSecrets GetSecrets()
		{
			return _secrets;
		}

		private static ClientSecrets PopulateSecrets()
		{
			using (Stream stream = new MemoryStream(Resources.GoogleClientSecrets))
				return GoogleClientSecrets.Load(stream).Secrets;
		}

		#region Authentication
		public static bool HasCredentials(string state)
		{
			return GetCredentials(state) != null;
		}

		public static IConfigurableHttpClientInitializer GetCredentials(string state = null)
		{
			return GetAuthResult(state).Credential;
		}

		public static string GetRedirect(string state)
		{
			return GetAuthResult(state).RedirectUri;
		}

		public static string SubmitAuthCode(string code, string state)
		{
			IAuthorizationCodeFlow flow = GetFlow();
			SubmitAuthCode(code, flow);

			// Decodes the state parameter against the flow's data store to recover the redirect
			// that was stored for this user before sign-in.
			return AuthWebUtility.ExtracRedirectFromState(flow.DataStore, UserId, state).Result;
		}

		public static void SubmitAuthCode(string code)
		{
			IAuthorizationCodeFlow flow = GetFlow();
			SubmitAuthCode(code, flow);
		}
		private static void SubmitAuthCode(string code, IAuthorizationCodeFlow flow)
		{
			// Blocks on the exchange and discards its result; the flow saves the token in its data
			// store under UserId.
			_ = flow.ExchangeCodeForTokenAsync(UserId, code, Redirect, CancellationToken.None).Result;
		}

		public static void Delete()
		{
			GetFlow().DeleteTokenAsync(UserId, CancellationToken.None).Wait();
		}

		private static AuthorizationCodeWebApp.AuthResult GetAuthResult(string state)
		{
			// The library returns a null Credential with a RedirectUri set when the store has no
			// usable token for UserId, and HasCredentials and GetRedirect both depend on that.
			return new AuthorizationCodeWebApp(GetFlow(), Redirect, state).AuthorizeAsync(UserId, CancellationToken.None).Result;
		}

		private static IAuthorizationCodeFlow GetFlow()
		{
			return new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer()
			{
				ClientSecrets = GetSecrets(),
				DataStore = new RepositoryDataStore(),
				Scopes = Common.Scopes
			});
		}
		#endregion
	}
}
