/*
 * Runs the sign-in page. On each load it picks one path: a scheduler hook, a SAML, OIDC or
 * Dorrilia single sign-on, or an auth-broker flow. Single sign-on ends with a forms-authentication
 * cookie and an IdentityProviderUser in session. The broker flow caches the SAML token under a
 * caller-supplied id. Each flow spans two requests. The first redirects or auto-posts to the
 * identity provider after saving state in session (return URL, broker id, OAuth state, nonce, code
 * verifier), and the callback reads that state back. Claims are mapped onto the user and may then
 * be replaced or extended by SQL stored procedures.
 */
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using TalmeVio;
using TalmeVio.Data.Client;
using static TalmeVio.Data.Properties;
using TalmeVio.Identity;
using static TalmeVio.Identity.ActiveDirectoryAuthentication;
using TalmeVio.Identity.Dorrilia;
using TalmeVio.Model;
using TalmeVio.Repository;
using TalmeVio.Security.Cryptography;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.Auth
{
	/// <summary>
	/// Derived pages pass configuration into the constructor, supply GetApplicationUrl and may
	/// override HandleSchedulerLogin; all instance fields hold per-request state.
	/// </summary>
	public abstract class AuthPageBase : System.Web.UI.Page
	{
		/// <summary>
		/// Session key for the broker id saved on the first broker request; while it is set, a
		/// ReturnUrl request is not routed to the SSO branch.
		/// </summary>
		const string _sessionID = "authbrokerid";
		/// <summary>
		/// Session key holding the return URL between the redirect to the identity provider and the
		/// callback; a non-null value also routes the callback into the SSO branch.
		/// </summary>
		const string _sessionFormsID = "formslogin";
		const string _sessionAuthPacker = "authbrokerpackage";
		/// <summary>
		/// Session key under which the broker token is left for TryGetAuthToken.
		/// </summary>
		const string _samlTokenKey = "samltoken";
		SamlController _samlController = null;
		string _authCertificatePassword = null;
		string _authServiceEndPoint = null;
		string _sqlRepositoryConnectionString = null;
		string _authValidationProc = null;
		bool _authServiceDebug = false;
		int _authServiceTokenTimeout = 0;
		bool _authServicePostBack = false;
		string _authOverrideEntityID;
		string _authEffectiveUserClaim;
		string _authSQLContextClaim;
		string _fallbackEffectiveUserName;
		/// <summary>
		/// Request field that carries the base64-encoded SAML response.
		/// </summary>
		string _tokenfield = "SAMLResponse";
		/// <summary>
		/// When true, a posted SAML response is accepted even without a ReturnUrl or saved session
		/// state.
		/// </summary>
		bool _allowProviderInitiatedSignIn;
		string _authProcIdentityClaim;
		protected TalmeVioLogger _logger;

		public AuthPageBase(
			string SQLRepositoryConnectionString,
			bool AuthServicePostBack,
			string AuthValidationProc,
			string AuthServiceEndPoint,
			string AuthCertificatePassword,
			int AuthServiceTokenTimeout,
			bool AuthServiceDebug,
			string AuthOverrideEntityID,
			string AuthEffectiveUserClaim,
			string AuthSQLContextClaim,
			string FallbackEffectiveUserName,
			bool allowProviderInitiatedSignIn,
			string authProcIdentityClaim
			)
		{
			_authCertificatePassword = AuthCertificatePassword;
			_authServiceEndPoint = AuthServiceEndPoint;
			_sqlRepositoryConnectionString = SQLRepositoryConnectionString;
			_authValidationProc = AuthValidationProc;
			_authServiceDebug = AuthServiceDebug;
			_authServiceTokenTimeout = AuthServiceTokenTimeout;
			_authServicePostBack = AuthServicePostBack;
			// Null or empty falls back to the fixed entity id "SolreNix", so the SamlController
			// gets a non-empty value.
			_authOverrideEntityID = string.IsNullOrEmpty(
				AuthOverrideEntityID) ? "SolreNix" : AuthOverrideEntityID;
			_authEffectiveUserClaim = AuthEffectiveUserClaim;
			_authSQLContextClaim = AuthSQLContextClaim;
			_fallbackEffectiveUserName = FallbackEffectiveUserName;
			_allowProviderInitiatedSignIn = allowProviderInitiatedSignIn;
			_authProcIdentityClaim = authProcIdentityClaim;
			_logger = TalmeVio.ServiceProvider.Current.GetInstance<TalmeVioLogger>();
		}

		/// <summary>
		/// Runs once per application domain. A failed discovery download is logged and swallowed,
		/// which leaves OidcConfig and the configuration manager unset.
		/// </summary>
		static AuthPageBase()
		{
			TalmeVioLogger logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
			try
			{
				LoadOidcConfig();
			}
			catch (Exception e)
			{
				logger.Error(e, "Error in static AuthPageBase()");
			}
		}

		/// <summary>
		/// Because &amp;&amp; binds tighter than ||, the SSO branch runs when (ReturnUrl is present
		/// or the forms marker is in session) and no broker id is in session, or when
		/// provider-initiated sign-in is allowed and a token is posted. Otherwise the broker path
		/// runs.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			try
			{
				string decryptedAuthCertificate = null;
				string tmpCertPassword = _authCertificatePassword;
				// The certificate password is decrypted only when configured; otherwise the
				// controller gets null.
				if (!string.IsNullOrEmpty(tmpCertPassword))
					decryptedAuthCertificate = StringCipher.Decrypt_PasswordEncoder(tmpCertPassword, "");

				// A construction failure is only logged; _samlController stays null and GetToken
				// throws later on the SAML paths.
				try
				{
					_samlController = new SamlController(
						_authServiceEndPoint,
						decryptedAuthCertificate,
						Server.MapPath("~/Xml/Auth"),
						_authOverrideEntityID ?? "SolreNix");

				}
				catch (Exception et)
				{
					_logger.Error(et, "Could not create SamlController");
				}

				//Scheduler system does not require the ticket validation so direct it to the scheduler page.
				if (!string.IsNullOrEmpty(Request["schedulerequest"]))
				{
					HandleSchedulerLogin();
				}
				//	If we do not have an authentication ticket then we need to do this request
				else if (
					(!string.IsNullOrEmpty(Request["ReturnUrl"]) || Session[_sessionFormsID] != null)
					&& Session[_sessionID] == null ||
					(_allowProviderInitiatedSignIn && !string.IsNullOrEmpty(Request.Form[_tokenfield]))
					)
				{
					// AuthSsoType selects OIDC, Dorrilia, or, for any other value including unset,
					// the SAML forms login.
					if (AppSettings("AuthSsoType") == "OIDC")
					{
						HandleOidcLogin();
					}
					else if (AppSettings("AuthSsoType") == "Dorrilia")
					{
						HandleDorriliaLogin();
					}
					else
					{
						HandleFormsLogin();
					}
				}
				else
				{
					HandleAuthBrokerRequest();
				}
			}
			catch (Exception et)
			{
				// Errors are logged and the message is written in place of normal page output.
				_logger.Error(et, "Error in AuthPageBase.Page_Load");
				Response.Write(et.Message);
			}
		}

		/// <summary>
		/// This is intended to be overriden
		/// </summary>
		public virtual void HandleSchedulerLogin()
		{

		}

		/// <summary>
		/// On the first request GetToken sends the browser to the provider and saves ReturnUrl. On
		/// the callback the token is validated, claims are mapped onto a new user, the auth cookie
		/// is set and the browser returns to the saved URL.
		/// </summary>
		private void HandleFormsLogin()
		{
			try
			{
				//Either handle a post back or redirect
				string samlToken = GetToken(() =>
				{
					// Runs only when GetToken starts a redirect or post, so the return URL
					// survives until the callback.
					Session[_sessionFormsID] = Request["ReturnUrl"];
				});

				//If we have an identity token from the SAML PostBack then lets see what we can get from it
				if (!string.IsNullOrEmpty(samlToken))
				{
					string forwardUrl = Session[_sessionFormsID] as string;
					// Cleared before validation so a later request does not reuse the same return
					// URL.
					Session[_sessionFormsID] = null;

					// Fills Identity and Claims, which are read below; in postback mode GetToken
					// has already validated the same token once.
					_samlController.ValidateResponse(samlToken, Request["RelayState"]);

					//Lets test to see if the SAML claims contain the data we need
					if (_samlController.Identity != null)
					{
						//Assume that there is an attribute MemberOf and a Username for going forward in the system
						//ADFS refuses to output the correct email or display name format for this security system
						//the identity information is in http://schemas.microsoft.com/identity/claims/displayname when it should be DisplayName
						//email in ADFS comes out as http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress when it should be email address
						IdentityProviderUser providerUser = new IdentityProviderUser();

						// Display name preference: the DisplayName claim, then the schema
						// display-name claim, then the SAML identity value.
						if (_samlController.Claims.ContainsKey("DisplayName"))
							providerUser.DisplayName = _samlController.Claims["DisplayName"];
						else if (_samlController.Claims.ContainsKey("http://schemas.microsoft.com/identity/claims/displayname"))
							providerUser.DisplayName = _samlController.Claims["http://schemas.microsoft.com/identity/claims/displayname"];
						else
							providerUser.DisplayName = _samlController.Identity.Value;
						// These checks run in sequence, so a later matching key overwrites an
						// earlier one. For example, when both email claims exist, the schema key
						// wins.
						if (_samlController.Claims.ContainsKey("Email"))
							providerUser.Email = _samlController.Claims["Email"];
						if (_samlController.Claims.ContainsKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"))
							providerUser.Email = _samlController.Claims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"];
						if (_samlController.Claims.ContainsKey("EffectiveUser"))
							providerUser.EffectiveUser = _samlController.Claims["EffectiveUser"];
						// A configured effective-user claim overrides the plain EffectiveUser
						// claim.
						if (!string.IsNullOrEmpty(_authEffectiveUserClaim) && _samlController.Claims.ContainsKey(_authEffectiveUserClaim))
							providerUser.EffectiveUser = _samlController.Claims[_authEffectiveUserClaim];
						if (_samlController.Claims.ContainsKey("SQLContext"))
							providerUser.SQLContext = _samlController.Claims["SQLContext"];
						if (!string.IsNullOrEmpty(_authSQLContextClaim) && _samlController.Claims.ContainsKey(_authSQLContextClaim))
							providerUser.SQLContext = _samlController.Claims[_authSQLContextClaim];
						// Tildes become commas, e.g. "Admin~Editor" becomes "Admin,Editor"; a
						// schema role claim checked next replaces this value unchanged.
						if (_samlController.Claims.ContainsKey("EffectiveRole"))
						{
							string claimRole = _samlController.Claims["EffectiveRole"];
							if (claimRole.Contains('~'))
								claimRole = claimRole.Replace('~', ',');
							providerUser.EffectiveRole = claimRole;
						}
						if (_samlController.Claims.ContainsKey("http://schemas.microsoft.com/ws/2008/06/identity/claims/role"))
							providerUser.EffectiveRole = _samlController.Claims["http://schemas.microsoft.com/ws/2008/06/identity/claims/role"];
						providerUser.Ticket = samlToken;
						// MemberOf precedence, lowest to highest: MemberOf, member_of, then the
						// schema groups claim.
						if (_samlController.Claims.ContainsKey("MemberOf"))
							providerUser.MemberOf = _samlController.Claims["MemberOf"];
						if (_samlController.Claims.ContainsKey("member_of"))
							providerUser.MemberOf = _samlController.Claims["member_of"];
						if (_samlController.Claims.ContainsKey("http://schemas.microsoft.com/ws/2008/06/identity/claims/groups"))
							providerUser.MemberOf = _samlController.Claims["http://schemas.microsoft.com/ws/2008/06/identity/claims/groups"];
						if (_samlController.Claims.ContainsKey("Roles"))
						{
							// Splits on both '~' and ',' and trims, e.g. "A~ B,C" gives A, B, C,
							// which are then resolved to role ids.
							List<string> roles = _samlController.Claims["Roles"].Split(new[] { '~', ',' }).Select(r => r.Trim()).ToList();
							AddRoles(providerUser, roles);
						}
						//See if the user account should be validated in the SQL system
						if (!string.IsNullOrEmpty(_authValidationProc))
						{
							// The procedure is keyed by the SAML identity value unless the
							// configured identity claim is present.
							var authValidationId = _samlController.Identity.Value;
							if (!string.IsNullOrEmpty(_authProcIdentityClaim) && _samlController.Claims.ContainsKey(_authProcIdentityClaim))
								authValidationId = _samlController.Claims[_authProcIdentityClaim];

							UpdateUserFromValidationProc(providerUser, authValidationId);
						}

						// Applied after the procedure, so a procedure-supplied effective user
						// takes precedence over the fallback.
						if (!string.IsNullOrEmpty(_fallbackEffectiveUserName) && string.IsNullOrEmpty(providerUser.EffectiveUser))
							providerUser.EffectiveUser = _fallbackEffectiveUserName;
						//Add the identity debug information to the session
						Session["IdentityProviderUser"] = providerUser;
						//Any authentication has to set the auth cookie
						FormsAuthentication.SetAuthCookie(_samlController.Identity.Value, false);
						// Redirect without ending, then End; a missing return URL sends the user
						// to the application root.
						Response.Redirect(forwardUrl ?? "~/", false);
						Response.End();
					}
				}
			}
			catch (Exception e)
			{
				//Put any error in the stream, we don't want to allow normal page
				//processing to occur, it might bypass security.
				Response.Write(e.Message);
			}
		}

		/// <summary>
		/// Calls the validation procedure with the identity parameter. The first row supplies
		/// display name, email, effective user and role for whichever columns exist, overwriting
		/// claim values. Every row contributes an nRoleID. Zero rows leave the user unchanged.
		/// </summary>
		private void UpdateUserFromValidationProc(IdentityProviderUser providerUser, string id)
		{
			DataTable table = QueryTable.ExecuteProcedure(_sqlRepositoryConnectionString, _authValidationProc,
				new object[,] { { "identity", id } });

			if (table.Rows.Count > 0)
			{
				//Update the results from the database
				DataRow row = table.Rows[0];
				if (table.Columns.Contains("cDisplayName"))
					providerUser.DisplayName = SQLRepositoryController.GetString(row["cDisplayName"]);
				if (table.Columns.Contains("cEmail"))
					providerUser.Email = SQLRepositoryController.GetString(row["cEmail"]);
				if (table.Columns.Contains("cEffectiveUser"))
					providerUser.EffectiveUser = SQLRepositoryController.GetString(row["cEffectiveUser"]);
				if (table.Columns.Contains("cASRole"))
					providerUser.EffectiveRole = SQLRepositoryController.GetString(row["cASRole"]);
				if (table.Columns.Contains("nRoleID"))
				{
					foreach (DataRow r in table.Rows)
					{
						providerUser.Roles.Add(SQLRepositoryController.GetInt(r["nRoleID"]));
					}
				}
			}
		}

		/// <summary>
		/// Passes the role names as a table parameter and appends each returned nRoleID; names with
		/// no matching role add nothing.
		/// </summary>
		private void AddRoles(IdentityProviderUser providerUser, List<string> roles)
		{
			DataTable ds = QueryTable.ExecuteProcedure(_sqlRepositoryConnectionString, "[Role].[ap_XL3_GetRolesByName]",
				new object[,] { { "roles", SQLRepositoryController.CreateParameterTable(roles) } });

			foreach (DataRow row in ds.Rows)
				providerUser.Roles.Add(SQLRepositoryController.GetInt(row["nRoleID"]));
		}

		/// <summary>
		/// Returns the decoded token from the request, or null after starting the round trip to the
		/// provider. A value in the token field that is not valid base64 throws a FormatException,
		/// which the callers catch.
		/// </summary>
		private string GetToken(System.Action onRedirect)
		{
			if (_samlController == null)
			{
				_logger.Error("In GetToken but SamlController is null.");
				_logger.Error("If you are not using SAML ensure session cookies are working.");
				throw new InvalidOperationException("SamlController not configured.");
			}

			string redirectUrl = _samlController.RedirectUrl;
			string samlToken = null;
			if (!string.IsNullOrEmpty(Request[_tokenfield]))
			{
				byte[] data = Convert.FromBase64String(Request[_tokenfield]);
				// ASCIIEncoding.UTF8 is the inherited Encoding.UTF8, so the token is decoded as
				// UTF-8.
				samlToken = ASCIIEncoding.UTF8.GetString(data);
			}

			//If we return a post then we need to build a form that will at some point be submitted
			if (_authServicePostBack)
			{
				// With no token yet, an auto-submitting form posts the SAML request and relay
				// state to the provider.
				if (string.IsNullOrEmpty(samlToken))
				{
					string relayState;
					string message = _samlController.GetAuthRequest(GetApplicationUrl().ToLower(), out relayState);
					Response.Write(
						@"<form id=""authForm"" method=""POST"" action=""" + _samlController.PostbackUrl + @"""> 
                                    <input type=""hidden"" name=""SAMLRequest"" value=""" + Convert.ToBase64String(ASCIIEncoding.UTF8.GetBytes(message)) + @""" />
                                    <input type=""hidden"" name=""RelayState"" value=""" + Server.HtmlEncode(relayState) + @""" />
                                    <input type=""submit"" value=""Submit"" />
                                 </form> ");
					Response.Write(
						@"<script type=""text/javascript"">
                                        document.forms[""authForm""].submit();
                                    </script>");
					// The callback runs after the form is written, so session state is saved
					// within the same response.
					if (onRedirect != null)
						onRedirect();
					return null;
				}
				else
				{
					// In postback mode the token is validated here, so an invalid response throws
					// before it is returned.
					_samlController.ValidateResponse(samlToken, Request["RelayState"]);
					return samlToken;
				}
			}
			else
			{
				//If we do not have a samlToken then we need to redirect first so that we can get it,
				//later requests will contain the token.  We know when we have the info!
				if (string.IsNullOrEmpty(Request[_tokenfield]))
				{
					// The callback runs before Redirect because the one-argument Redirect ends the
					// response.
					if (onRedirect != null)
						onRedirect();
					Response.Redirect(redirectUrl);
					return null;
				}
				return samlToken;
			}
		}

		/// <summary>
		/// The first request must carry an id, which is saved in session before the redirect. The
		/// callback caches the token under "AuthBroker" plus that id, clears the id, and leaves the
		/// token in session.
		/// </summary>
		private void HandleAuthBrokerRequest()
		{
			string authToken = GetToken(() =>
			{
				// Throws before any redirect when no id is supplied.
				if (string.IsNullOrEmpty(Request["id"]))
					throw new Exception("Invalid request");
				Session[_sessionID] = Request["id"];
			});

			//If the token came from the callback validator then we can send it back to the server!
			if (!string.IsNullOrEmpty(authToken))
			{
				//Once we have it then we need to add it to the cache package
				string key = "AuthBroker" + Session[_sessionID]?.ToString();
				// A positive timeout gives an absolute expiry, e.g. 300 gives five minutes from
				// now. MemoryCache.Add keeps an existing entry with the same key, while the
				// indexer overwrites it.
				if (_authServiceTokenTimeout > 0)
					MemoryCache.Default.Add(
						key, authToken, DateTime.Now.AddSeconds(_authServiceTokenTimeout));
				else
					MemoryCache.Default[key] = authToken;

				//To make sure nothing changes always clear the session after we post it!
				Session[_sessionID] = null;

				//We need to pass information to this windows creator
				Session[_samlTokenKey] = authToken;
				//After all this lets go close the window and leave it there as we don't want to be forced into another page
				if (_authServiceDebug)
					Response.Write(Server.HtmlEncode(authToken));
				else
				{
					Response.Write("You can safely close this window");
					ClientScript.RegisterClientScriptBlock(GetType(), "Close", "window.close()", true);
				}
			}
		}

		/// <summary>
		/// Returns the token left in session by the broker callback, or null when none is stored.
		/// </summary>
		internal static string TryGetAuthToken(HttpSessionState session)
		{
			object v = session[_samlTokenKey];
			if (v != null)
				return v.ToString();
			return null;
		}

		#region Oidc

		/// <summary>
		/// Shared by all instances; assigned only when AuthOidcUrl is configured.
		/// </summary>
		private static ConfigurationManager<OpenIdConnectConfiguration> _oidcConfigManager;
		public static OpenIdConnectConfiguration OidcConfig
		{
			get;
			private set;
		}

		/// <summary>
		/// Base URL of the application, used for the SAML request and to build the OIDC redirect
		/// URI.
		/// </summary>
		protected abstract string GetApplicationUrl();

		/// <summary>
		/// Blocks on .Result until the discovery document has been downloaded.
		/// </summary>
		private static void LoadOidcConfig()
		{
			if (!AppSettings("AuthOidcUrl").IsNullOrEmpty())
			{
				// Set up a ConfigurationManager to download the OIDC configuration from the identity server.
				_oidcConfigManager = new ConfigurationManager<OpenIdConnectConfiguration>(
					AppSettings("AuthOidcUrl"),
					new OpenIdConnectConfigurationRetriever());

				// Downlaod the configuration, which allows us to validate JWT tokens.
				OidcConfig = _oidcConfigManager.GetConfigurationAsync().Result;
			}
		}

		private void HandleOidcLogin()
		{
			var oAuthApp = GetOAuthApp();
			HandleOidcLogin(oAuthApp);
		}

		private void HandleDorriliaLogin()
		{
			var oAuthApp = GetDorriliaApp();
			HandleOidcLogin(oAuthApp);
		}

		/// <summary>
		/// Each request takes one branch: a provider error, an authorization code to exchange, or
		/// otherwise a redirect to the authorize page.
		/// </summary>
		private void HandleOidcLogin(IOAuthConfiguration oAuthApp)
		{
			_logger.Debug(_logger.CallerName());

			if (Request.QueryString["error"] != null)
			{
				HandleOidcError();
				return;
			}

			// Oidc returns an authorization code.
			if (Request.QueryString["code"] != null)
			{
				ExchangeOidcCodeForToken(oAuthApp);
				return;
			}

			RedirectToOidcAuthPage(oAuthApp);
		}

		/// <summary>
		/// Builds "error - description" when a description is present and HTML-encodes it before
		/// writing.
		/// </summary>
		private void HandleOidcError()
		{
			_logger.Debug(_logger.CallerName());

			string err = Request.QueryString["error"];
			string errDesc = Request.QueryString["error_description"];

			string error = err;
			if (!errDesc.IsNullOrEmpty())
				error += " - " + errDesc;
			_logger.Error("Error retrieveing Oidc code {err}, {errdesc}", err, errDesc);
			Response.Write("Error retrieveing Oidc code");
			Response.Write(System.Environment.NewLine.Repeat(2));
			Response.Write(Server.HtmlEncode(error));
		}

		/// <summary>
		/// For Dorrilia, JWT signature, audience, lifetime and nonce checks are skipped.
		/// </summary>
		private bool ValidateJwt
		{
			get
			{
				if (AppSettings("AuthSsoType") == "Dorrilia")
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Session values are read and removed before any check, so each state, nonce and code
		/// verifier can be used only once. An expired session yields null, which fails the state
		/// comparison.
		/// </summary>
		private void ExchangeOidcCodeForToken(IOAuthConfiguration oAuthApp)
		{
			_logger.Debug(_logger.CallerName());

			string code = Request.QueryString["code"];
			var state = (string)Session[Connection.OAuth.State];
			var nonce = (string)Session[Connection.OAuth.Nonce];
			var codeVerifier = (string)Session[Connection.OAuth.CodeVerifier];
			Session.Remove(Connection.OAuth.State);
			Session.Remove(Connection.OAuth.Nonce);
			Session.Remove(Connection.OAuth.CodeVerifier);

			if (Request.QueryString["state"] != state)
			{
				throw new System.InvalidOperationException("Unable to authenticate, State parameter is invalid");
			}

			AuthenticationRequest authRequest = TalmeVio.Identity.AuthenticationRequest.FromOAuthConfig(oAuthApp, EndpointTypes.Token);

			var ae = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();
			// Sends the stored code verifier with the authorization code.
			var result = ae.GetOAuthToken(authRequest, code, codeVerifier);

			if (result.IdToken == null)
			{
				throw new System.InvalidOperationException("Oidc token does not contain an IdToken");
			}

			JwtSecurityToken idtoken = GetSecurityTokenFromJwt(result.IdToken);

			if (ValidateJwt)
			{
				// A token without a nonce claim gives null, which fails unless the session nonce
				// was also null.
				var nonClaim = idtoken.Claims.FirstOrDefault(x => x.Type == "nonce")?.Value;
				if (nonClaim != nonce)
				{
					throw new System.InvalidOperationException(
						"Unable to authenticate, invalid nonce recieved in token.");
				}
			}

			IdentityProviderUser providerUser = new IdentityProviderUser();
			// The whole token response, serialized as JSON, becomes the ticket.
			providerUser.Ticket = JsonConvert.SerializeObject(result);
			providerUser.UserName = idtoken.Subject;

			// Display name preference: preferred_username, then name, then the subject.
			providerUser.DisplayName =
				idtoken.GetClaim("preferred_username")
				?? idtoken.GetClaim("name")
				?? providerUser.UserName;
			providerUser.Email = idtoken.GetClaim("email");

			if (!string.IsNullOrEmpty(_authEffectiveUserClaim))
				providerUser.EffectiveUser = idtoken.GetClaim(_authEffectiveUserClaim);

			// Unlike the SAML path, the fallback is applied before the validation procedure, which
			// may still overwrite it.
			if (string.IsNullOrEmpty(providerUser.EffectiveUser)
				&& !string.IsNullOrEmpty(_fallbackEffectiveUserName))
			{
				providerUser.EffectiveUser = _fallbackEffectiveUserName;
			}

			if (!string.IsNullOrEmpty(_authSQLContextClaim))
				providerUser.SQLContext = idtoken.GetClaim(_authSQLContextClaim);

			string rolesClaimNames = AppSettings("AuthRolesClaimNames");
			if (!rolesClaimNames.IsNullOrEmpty())
			{
				// The setting lists claim names, e.g. "roles, app_roles". Every value of each
				// claim is collected, so roles=[A,B] and app_roles=[C] give A, B, C.
				var rolesClaims = rolesClaimNames
					.Split(',')
					.Select(r => r.Trim())
					.ToArray()
					.SelectMany(name => idtoken.GetClaims(name), (name, claim) => claim);
				AddRoles(providerUser, rolesClaims.ToList());
			}

			string groupClaimNames = AppSettings("AuthGroupClaimNames");
			if (!groupClaimNames.IsNullOrEmpty())
			{
				var groupClaims = groupClaimNames
					.Split(',')
					.Select(g => g.Trim())
					.ToArray()
					.SelectMany(name => idtoken.GetClaims(name), (name, claim) => claim);
				// Group values are joined with '~', e.g. G1~G2.
				providerUser.MemberOf = groupClaims.Join("~");
			}

			//See if the user account should be validated in the SQL system
			if (!string.IsNullOrEmpty(_authValidationProc))
			{
				// Defaults to the token subject unless the configured identity claim exists.
				string authValidationId = providerUser.UserName;
				if (!string.IsNullOrEmpty(_authProcIdentityClaim)
					&& idtoken.GetClaim(_authProcIdentityClaim) != null)
				{
					authValidationId = idtoken.GetClaim(_authProcIdentityClaim);
				}
				UpdateUserFromValidationProc(providerUser, authValidationId);
			}

			//Add the identity debug information to the session
			Session["IdentityProviderUser"] = providerUser;
			//Any authentication has to set the auth cookie
			FormsAuthentication.SetAuthCookie(providerUser.UserName, false);

			var forwardUrl = Session[_sessionFormsID] as string;
			if (forwardUrl == null)
			{
				// No saved return URL sends the user to the application root.
				Response.Redirect("~/", false);
				return;
			}

			var myUrl = TalmeVio.Web.Path.GetApplicationUrl(Request);
			Uri.TryCreate(forwardUrl, UriKind.RelativeOrAbsolute, out var forwardUri);
			Uri.TryCreate(myUrl, UriKind.RelativeOrAbsolute, out var myUri);
			Uri allowedReturnUrl = null;
			string authSsoReturnUrlStr = AppSettings("AuthSsoReturnUrl");
			if (!string.IsNullOrEmpty(authSsoReturnUrlStr))
			{
				allowedReturnUrl = new Uri(authSsoReturnUrlStr);
			}
			// The return URL is allowed if it is relative, lies under this application's URL, or
			// lies under AuthSsoReturnUrl. The last check is done both as a parsed URI and as the
			// raw setting with a trailing slash.
			if (!forwardUri.IsAbsoluteUri
				|| (myUri.IsAbsoluteUri && forwardUri.AbsoluteUri.StartsWith(myUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
				|| (allowedReturnUrl != null && forwardUri.AbsoluteUri.StartsWith(allowedReturnUrl.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
				|| (!string.IsNullOrEmpty(authSsoReturnUrlStr) && forwardUri.AbsoluteUri.StartsWith(authSsoReturnUrlStr.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))  
			)
			{
				Response.Redirect(forwardUrl, false);
				return;
			}

			// Otherwise no redirect is issued, though the auth cookie is already set.
			_logger.Warning(
				"Unable to redirect to {dest} as it was in neither {applicationUrl} nor {authSsoReturnUriString}.",
				forwardUrl, myUrl, authSsoReturnUrlStr ?? "NULL");
		}

		/// <summary>
		/// When validation applies, signing keys and issuer come from the discovery configuration,
		/// the audience must equal AuthSsoClientID and the lifetime is checked; any failure throws
		/// from ValidateToken. Otherwise the token is only parsed.
		/// </summary>
		private JwtSecurityToken GetSecurityTokenFromJwt(string jwt)
		{
			_logger.Debug(_logger.CallerName());

			JwtSecurityToken idtoken;
			var tokenHandler = new JwtSecurityTokenHandler();
			if (ValidateJwt)
			{
				TokenValidationParameters validationParameters = new TokenValidationParameters
				{
					// OIDC configuration contains identity server's public key. It's retrived dynamically from the identity server during page load.
					ConfigurationManager = _oidcConfigManager,
					ValidAudiences = new[] { AppSettings("AuthSsoClientID") },
					ValidateAudience = true,
					ValidateIssuer = true,
					ValidateIssuerSigningKey = true,
					ValidateLifetime = true,
				};

				tokenHandler.ValidateToken(jwt, validationParameters, out var validatedToken);
				idtoken = (JwtSecurityToken)validatedToken;
			}
			else
			{
				idtoken = tokenHandler.ReadJwtToken(jwt);
			}

			return idtoken;
		}

		/// <summary>
		/// A ClientID is required; a missing secret or scopes only logs a warning.
		/// </summary>
		private void RedirectToOidcAuthPage(IOAuthConfiguration oAuthApp)
		{
			_logger.Debug(_logger.CallerName());

			if (oAuthApp.ClientID.IsNullOrEmpty())
			{
				throw new System.ArgumentException("ClientID can not be blank.");
			}
			if (oAuthApp.ClientSecret.IsNullOrEmpty())
			{
				_logger.Warning("ClientSecret is blank.");
			}
			if (oAuthApp.Scopes == null || oAuthApp.Scopes.Length == 0)
			{
				_logger.Warning("Scopes is blank.");
			}

			AuthenticationRequest authRequest = TalmeVio.Identity.AuthenticationRequest.FromOAuthConfig(oAuthApp, EndpointTypes.Authorize);

			var ae = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();
			string state, nonce, codeVerifier;
			// The state, nonce and code verifier are produced together with the URL and must be
			// kept for the callback.
			string url = ae.GetOAuthAuthorizeUrl(authRequest, oAuthApp.ResponseType, false, out state, out nonce, out codeVerifier);

			//we'll use the authorization reply to verify the authorization code
			Session[Connection.OAuth.State] = state;
			Session[Connection.OAuth.Nonce] = nonce;
			Session[Connection.OAuth.CodeVerifier] = codeVerifier;
			// Saves the return URL for the callback, which reads it after the code exchange.
			Session[_sessionFormsID] = Request["ReturnUrl"];

			// Response.Redirect this URL, which presents a form for the user to sign on. The
			// form posts to the identity server, who authenticate the user and return the customer
			// back to the Redirect URI. At that time control in the 
			// issue app moves to HandleOidcLogin method.
			_logger.Debug("Redirect to OIDC url {url}", url);
			// Passing true ends the response after the redirect.
			Response.Redirect(url, true);
		}

		private IOAuthConfiguration GetOAuthApp()
		{
			_logger.Debug(_logger.CallerName());

			// Combines the discovery document with app settings; scopes are comma-separated and
			// trimmed.
			var v2 = OidcConfig.ToOAuthConfiguration();
			v2.ClientID = AppSettings("AuthSsoClientID");
			v2.ClientSecret = AppSettings("AuthSsoClientSecret");
			v2.Scopes = AppSettings("AuthSsoScopes")?.Split(',')?.Select(s => s.Trim())?.ToArray();
			v2.ResponseType = "code";
			// Trimming the trailing slash avoids a double slash before the callback path.
			v2.RedirectUri = GetApplicationUrl().TrimEnd('/') + "/WebForm/Auth.aspx";
			return v2;
		}

		private IOAuthConfiguration GetDorriliaApp()
		{
			_logger.Debug(_logger.CallerName());

			// Uses the configuration registered under the name "Dorrilia".
			var oauthConfig = ServiceProvider.Current.GetInstance<IOAuthConfiguration>("Dorrilia");
			return oauthConfig;
		}


		/// <summary>
		/// Reads appSettings; a missing key yields null.
		/// </summary>
		private static string AppSettings(string key)
		{
			return ConfigurationManager.AppSettings[key];
		}
		#endregion
	}
}
