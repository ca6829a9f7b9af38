using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Core;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Security;
using WS = SpreadsheetGear;

using ActiveDirectory = TalmeVio.Identity.ActiveDirectoryAuthentication;
using WorkbookController = TalmeVio.Web.Mvc.Controller.WorkbookController;
using Map = TalmeVio.Web.Mvc.Model.Map;
using ConnectionType = TalmeVio.Data.ConnectionType;

namespace TalmeVio.Web.Mvc.View
{
	using Path = System.IO.Path;
	using InteractionTypes = TalmeVio.Data.Configuration.InteractionTypes;
	/// <summary>
	/// Web version of the renderer that knows how to check for password issues, security etc. for
	/// the connections in the book.
	/// </summary>
	public partial class WebRendererWS : IRendererWS
	{
		private void UpdateSecurity()
		{
			if (AppSettings.SecurityConfiguration != null)
			{
				var identity = TalmeVio.Web.Security.Identity.GetCurrentIdentity();
				if (identity != null)
				{
					var user = AppSettings.SecurityConfiguration.GetUserPermissions(identity.Name);

					// Set the groups for all connections.
					foreach (var conn in Book.Connections)
					{
						var groups = user.GetRolesForConnection(conn.Server.Value, conn.Database.Value, conn.Cube.Value);
						if(groups != null && groups.Any())
						{
							conn.Properties["Roles"] = groups.Join(",");
						}
					}
				}
			}
		}

		/// <summary>
		/// Checks whether the specified connection is complete, i.e. whether it has the UserID
		/// and Password set properly, generalising to type-specific auth mechanisms where possible.
		/// </summary>
		private bool IsConnectionPasswordSetup(Connection conn)
		{
			// Integrated authentication needs only a non-empty password. Every other type needs a
			// user ID, and a non-null password is enough, so an empty password still counts as set
			// up.
			if (conn.AuthenticationType == AuthenticationTypes.Windows)
				return !conn.Password.IsNullOrEmpty();
			return !string.IsNullOrEmpty(conn.UserID) && conn.Password != null;
		}

		/// <summary>
		/// This function will update the passwords, (and other Authentication info), require for the current data access that
		/// is in place. (TM1, SQL etc.)
		/// </summary>
		public void UpdatePasswords()
		{
			UpdatePasswords(true, true);
		}

		[SuppressMessage(
			"Microsoft.Design",
			"CA1031:DoNotCatchGeneralExceptionTypes",
			Justification =
				"The exception is passed to UpdateConnectionComplete which can log it or notify the user of it.")
		]
		public void UpdatePasswords(bool RaiseMissingPasswordEvents, bool RebuildAllGrids)
		{
			// If everything is alright, then no need for further updating.
			if (Book.AllConnectionsOK)
				return;
			// Both passes always run, because the right operand of &= is evaluated even once OK is
			// false. Each pass raises its own missing-password events and does its own setup.
			bool OK = true;
			var accessChecker = ServiceProvider.Current.GetInstance<TalmeVio.ViewModel.Utility.DataAccessAuthenticationChecker>();
			OK &= this.UpdateConnectionPasswords(accessChecker, RaiseMissingPasswordEvents, RebuildAllGrids);
			OK &= this.UpdateDBConnectionPasswords(accessChecker, RaiseMissingPasswordEvents);
			if (OK)
			{
				// Before spreadsheet access (get approval udfs run to interact with spreadsheet)
				_logger.Debug("BeforeSpreadsheetAccess");
				// This must run after both password passes and before OnConnectionsReady, so
				// approval functions see the sheet before connection-built objects are used.
				this.Book.FuncRuntime.Queries.BeforeSpreadsheetAccess();

				// Update information for the servers that have been setup.
				OnConnectionsReady();

				// All connections were ok.
				Book.AllConnectionsOK = true;
			}
		}

		private void UpdateConnectionToLocalCubeFile(TalmeVio.Web.Repository.Repository repository, Connection conn, string CubeGuid)
		{
			// Strip out any characters which might appear in the filename. Better safe than sorry
			var disallowed = Path.GetInvalidPathChars().Concat(Path.GetInvalidFileNameChars()).Distinct().ToArray();
			// Every character that is not allowed in a path or file name acts as a split point and
			// is joined back as "_". For example, "a:b" becomes "a_b", and it is then mapped
			// through the repository to find the folder.
			var fileName = String.Join("_", Book.FilePath.Split(disallowed));
			var directoryInfo = Path.GetDirectoryName(repository.MapPath(fileName));
			// The cube file sits beside the mapped workbook path as "<escaped publication
			// name>.<guid>.cub". The guid comes from the XL3_DB_GUID property.
			var cubeFileName = Path.Combine(directoryInfo, TalmeVio.Web.Repository.Repository.EscapeFileName(Book.PublicationInfo.Name) + "." + CubeGuid + ".cub");

			// The server is pointed at the local cube file before any sign-in check, so later
			// steps use the file path instead of the stored server.
			conn.Server = new TalmeVio.StringVariable(cubeFileName);
		}

		[SuppressMessage(
			"Microsoft.Design",
			"CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "Security token not expired, do we care?  Can this be logged? Poss do once OOH fixed.")
		]
		private bool UpdateConnectionPasswords(TalmeVio.ViewModel.Utility.DataAccessAuthenticationChecker accessChecker, bool RaiseMissingPasswordEvents, bool RebuildAllGrids)
		{
			// Once we have all of the conn passwords sorted, we need to filter
			// form connections for those that need mapping.
			// We need to check if the conn passwords are sorted only.
			// If we treat a connection that has no password as a success we run into trouble.
			TalmeVio.Web.Repository.Repository repository = null;

			bool ConnectionOK = true;
			foreach (var conn in Book.Connections)
			{
				_logger.Verbose("In UpdateConnectionPasswords for {conn}", conn);
				bool connOK = true;

				string DbGuid;
				// The repository is created lazily and shared, so it is built at most once per
				// call and only when some connection has a local cube guid.
				if (conn.Properties.TryGetValue("XL3_DB_GUID", out DbGuid))
				{
					if (repository == null)
						repository = new TalmeVio.Web.Repository.Repository();

					UpdateConnectionToLocalCubeFile(repository, conn, DbGuid);
				}

				// A connection that gets its session, cookie or token from the request or session
				// skips the password and sign-in checks and is counted as OK.
				if (!AuthenticationProvidedExternally(conn))
				{
					if ((conn.RequiresPassword.Value && !conn.UseInteractiveSignInForUsernamePassword())
						|| conn.RequiresWebAuthentication)
					{
						// The stored password is only looked up when the connection is not already
						// set up. When RaiseMissingPasswordEvents is false, a missing password
						// does not mark the connection as failed.
						if (!IsConnectionPasswordSetup(conn))                            // Do we already have the info we need?
							if (!UserPassword.SetupStoredPassword(Context.UserPasswords, conn) // Can we get the info from the UserPassword store ?
								&& RaiseMissingPasswordEvents)                           // Should we raise an event to tell everyone to give us the info?
							{
								connOK = false;
								ConnectionOK = false;
								this.OnConnectionReqiresUserIDAndPassword(conn);
							}
					}
					else if (conn.Type.CanHaveInteractiveSignIn())
					{
						if (!TrySignIn(accessChecker, conn)) // Can we sign in to the connection
						{
							// If we can't sign in then we will need interaction.
							connOK = false;
							ConnectionOK = false;
							this.OnConnectionReqiresUserIDAndPassword(conn);
						}
					}
				}

				_logger.Verbose("In UpdateConnectionPasswords ConnectionOK is {ConnectionOK}", connOK);
				// Only connections that passed are renamed in the data engine. Failed ones keep
				// their current state until credentials arrive.
				if (connOK)
					this.DataEngine.UpdateRenamedConnection(conn);
			}

			var updateConnectionsController = new UpdateConnectionsController();

			//Rebuild the report from the old workbook connections
			if (Book.Connections.Any(updateConnectionsController.CanHaveHierarchyMapping))
			{
				
				var oldReports = Book
					.Connections
					.Where(updateConnectionsController.CanHaveHierarchyMapping)
					.Select(c => DataEngine.BuildReport(c, false))
					.ToList();

				var oldCustomReportsInformation =
					updateConnectionsController.GetReportDetails(Book);

				var oldReportsInformation =
					updateConnectionsController.GetReportDetails(Book, oldReports);

				var modifiedReportsDetails =
					updateConnectionsController.GetModifiedDetails(oldCustomReportsInformation, oldReportsInformation);

				updateConnectionsController.UpdateWorkbook(modifiedReportsDetails, Book);
			}

			// Calculations and aliases need live connections, so they are skipped when any
			// connection still needs credentials.
			if (ConnectionOK)
			{
				this.DataEngine.RunCalculations(Book.Connections, Book.SessionCalculations);
				this.DataEngine.RebuildAliases(Book.Connections, TalmeVio.Data.Alias.RebuildOptions.DontValidateObjects);
			}

			// First update all connection built objects.
			Book.UpdateConnections(ConnectionOK, false);

			// Do metadata validation as the last part on connection updates. If this
			// is not done afterwards then we'll validate items against some old metadata
			if (ConnectionOK)
			{
				Book.FuncRuntime.Queries.ValidateMetadata();

				// Invalid objects are removed only when the metadata validation has just run, so
				// an offline connection never causes report objects to be dropped.
				if (Book.RemoveInvalidReportObjectsOnOpen)
				{
					_logger.Debug("RemoveInvalidReportObjects");
					var lBookCtrlr = new WorkbookController((TalmeVio.Model.Workbook)this.Book, this.DataEngine);
					lBookCtrlr.RemoveInvalidReportObjects();
				}
			}

			foreach (WebSheet webSheet in Book.WebSheets)
			{
				foreach (QueryGenerator gen in webSheet.QueryGenerators)
				{
					this.CheckDirtyOptions(gen);
					// The location is taken from Position with Y as the row and X as the column,
					// and must be set before the range tracker runs below.
					gen.Location = webSheet.Cells[gen.Position.Y, gen.Position.X];
				}
				foreach (var grd in webSheet.Grids)
				{
					CheckDirtyOptions(grd);
					grd.Location = webSheet.Cells[grd.Position.Y, grd.Position.X];
				}
				foreach (var tbl in webSheet.Tables)
				{
					CheckDirtyOptions(tbl);
					tbl.Location = webSheet.Cells[tbl.Position.Y, tbl.Position.X];
				}
				foreach (TalmeVio.Model.Freestyle.FreestyleReport freeRep in webSheet.FreestyleReports)
				{
					CheckDirtyOptions(freeRep);
				}

				// And initialise the maps.
				foreach (Map mp in webSheet.Maps)
				{
					// Maps are initialised on every load, with no refresh-on-load check like the
					// other objects have.
					mp.Initialise(this.DataEngine);
				}
			}

			// Now that all the Ranges have been initialised, set up tracking for any embedded objects (grids, map-layers, freestyle-reports).
			new TalmeVio.Web.Mvc.Model.EmbeddedObjectRangeTracker(Book).InitialiseTrackerRanges();

			return ConnectionOK;
		}

		private bool UpdateDBConnectionPasswords(TalmeVio.ViewModel.Utility.DataAccessAuthenticationChecker accessChecker, bool RaiseMissingPasswordEvents)
		{
			bool ConnectionOK = true;

			// Loop through all the database --> connections.
			foreach (var conn in Book.RelationalConnections)
			{
				// For relational connections that prompt for credentials, only the stored SQL
				// passwords are tried. Unlike UpdateConnectionPasswords, there is no first check
				// for credentials already present.
				if (conn.PromptCredentials && !conn.UseInteractiveSignInForUsernamePassword())
				{
					if (!UserPassword.SetupStoredPassword(Context.SqlUserPasswords, conn) // Can we get the info from the UserPassword store ?
						&& RaiseMissingPasswordEvents)									 // Should we raise an event to tell everyone to give us the info?
					{
						ConnectionOK = false;
						this.OnSqlConnectionReqiresUserIDAndPassword(conn);
					}
				}
				else if (conn.Type.CanHaveInteractiveSignIn())
				{
					if (!TrySignIn(accessChecker, conn)) // Can we sign in to the connection
					{
						// If we can't sign in then we will need interaction.
						ConnectionOK = false;
						this.OnSqlConnectionReqiresUserIDAndPassword(conn);
					}
				}
				else if (conn.RequiresWebAuthentication)
				{
					// Connections that need web authentication always raise the event, but they do
					// not set ConnectionOK to false.
					OnSqlConnectionReqiresUserIDAndPassword(conn);
				}
			}

			// Loop through all the spreadsheets ( Sheets ) -> QueryTables ( XTS )-> SQL Connections.
			foreach (WebSheet sheet in Book.WebSheets)
			{
				foreach (TalmeVio.Web.Mvc.Model.QueryTable query in sheet.QueryTables)
				{
					var SqlConn = query.DbConnection;
					if (SqlConn.RequiresPassword)
					{
						// SetUserIdAndPassword may clear RequiresPassword, so the flag is read
						// again afterwards to see whether the stored credentials were enough.
						SqlConn.SetUserIdAndPassword(Context.DBUserPasswords);
						if (SqlConn.RequiresPassword
							&& RaiseMissingPasswordEvents)
						{
							ConnectionOK = false;
							this.OnDBConnectionReqiresUserIDAndPassword(SqlConn);
						}
					}
				}
			}

			return ConnectionOK;
		}

		/// <summary>
		/// Try getting data when signed in silently.
		/// </summary>
		/// <returns>True if connection was successful using silent sign-in.</returns>
		private bool TrySignIn(
			TalmeVio.ViewModel.Utility.DataAccessAuthenticationChecker accessChecker,
			TalmeVio.Data.IConnection conn)
		{
			try
			{
				accessChecker.TryAccessWithSilentSignIn(conn);
				return true;
			}
			catch (Exception ex)
			{
				// The failure is logged as an error when a logon was not needed or a token already
				// existed; otherwise it is the expected "not signed in yet" case and is logged at
				// debug level.
				if (!conn.RequiresLogon || accessChecker.HasTokenForConnection(conn))
					new LoggedException(ex) { Severity = LoggedException.ExceptionSeverity.Critical }.LogException();
				else
					new LoggedException(ex) { Severity = LoggedException.ExceptionSeverity.Information }.LogException();

				// Fall back to the interactive sign-in type to account
				// for errors due to mismatching service and DAC versions.
				var signInType = TalmeVio.Data.Properties.Connection.SignInTypes.ForcePrompt;
				string signInTypeAsString;
				// A missing or non-numeric XL3_SIGNINTYPE is treated as Interactive. A stored
				// Default also becomes Interactive. Any other parsed
				// value rethrows the original exception, so the fallback happens only once.
				if (conn.Properties.TryGetValue("XL3_SIGNINTYPE", out signInTypeAsString)
					&& int.TryParse(signInTypeAsString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var signInTypeAsInt))
				{
					signInType = (TalmeVio.Data.Properties.Connection.SignInTypes)signInTypeAsInt;
					switch (signInType)
					{
						case TalmeVio.Data.Properties.Connection.SignInTypes.Standard:
							signInType = TalmeVio.Data.Properties.Connection.SignInTypes.ForcePrompt;
							break;
						case TalmeVio.Data.Properties.Connection.SignInTypes.ForcePrompt:
						default:
							throw;
					}
				}

				// Store the value in the relevant property bag. The value will then
				// inform the connection address sent to the data service.
				conn.Properties["XL3_SIGNINTYPE"] = ((int)signInType).ToString(CultureInfo.InvariantCulture);

				// Ideally this value should not be persisted to the database, because it can be different
				// from the stored value, confusing whether a fallback occurred.
				if (conn is Connection dataConnection)
				{
					// Connection and RelationalConnection keep non-persisted keys in different
					// collections, so each type is handled on its own.
					dataConnection.Properties.NonPersistedKeys.Add("XL3_SIGNINTYPE");
				}
				else if (conn is RelationalConnection relationalConnection)
				{
					relationalConnection.Properties.NonPersistedKeys.Add("XL3_SIGNINTYPE");
				}

				return false;
			}
		}

		/// <summary>
		/// Check external connections
		/// </summary>
		private void SetupExternalAuth()
		{
			foreach (var conn in Book.Connections)
			{
				// if any of them happen to have auth provided externally, the function returns true
				AuthenticationProvidedExternally(conn);
			}
		}


		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "Cant do much about the unknown types.")]
		private bool AuthenticationProvidedExternally(TalmeVio.Data.Connection conn)
		{
			switch (conn.Type)
			{
				// store TM1 cookie for non-federated
				case ConnectionType.TM1:
					// The cookie named for this database wins, with spaces in the name replaced by
					// "_". For example, database "Sales Plan" reads "TM1SessionId-Sales_Plan". The
					// plain "TM1SessionId" cookie is the fallback, and a missing request gives
					// null.
					var sessioncookie = Context.Request?.Cookies["TM1SessionId-" + conn.Database.Value.Replace(' ', '_')]?.Value ?? Context.Request?.Cookies["TM1SessionId"]?.Value;

					if (!sessioncookie.IsNullOrEmpty())
					{
						conn.Properties["XL3_TM1_SESSION_ID"] = sessioncookie;
						// The session id comes from this request's cookie, so it is kept off the
						// stored connection.
						conn.Properties.NonPersistedKeys.Add("XL3_TM1_SESSION_ID");
						return true;

					}
					break;

				case ConnectionType.Britevio:
					// Britevio counts as external only when both tokens are already on the
					// connection; nothing is set here.
					if (conn.Properties.ContainsKey("XL3_AUTHTOKEN") 
						&& conn.Properties.ContainsKey("XL3_SECURITYTOKEN"))
					{
						return true;
					}
					break;

				case ConnectionType.Ixnelia:
				case ConnectionType.Snowflake:
					// The OIDC ticket is reused only for token connections that do not yet have a
					// security token, and only when the connection's OAuth client id equals the
					// web app's client id.
					if (conn.AuthenticationType == AuthenticationTypes.Pat
						&& !conn.Properties.ContainsKey("XL3_SECURITYTOKEN")
						&& AppSettings.AuthSsoType == "OIDC")
					{
						var idpUserSSO = Context.Session["IdentityProviderUser"] as IdentityProviderUser;
						if (idpUserSSO != null && idpUserSSO.Ticket.IsNullOrEmpty() == false)
						{
							try
							{
								var webClientID = AppSettings.AuthSsoClientID;
								var dbOAuthConfig = DataEngine.GetOAuthConfig(conn);
								if (dbOAuthConfig.ClientID == webClientID)
								{
									var token = JsonConvert.DeserializeObject<OAuthTokenInfo>(idpUserSSO.Ticket);
									if (token.IdToken.IsNullOrEmpty() == false)
									{
										conn.Properties["XL3_SECURITYTOKEN"] = idpUserSSO.Ticket;
										conn.Properties.NonPersistedKeys.Add("XL3_SECURITYTOKEN");
										return true;
									}
								}
								else
								{
									_logger.Warning("DbClientID {DbClientID} does not match SolreNixClientID {SolreNixClientID}.", dbOAuthConfig.ClientID, webClientID);
								}
							}
							catch (Exception ex)
							{
								// Any failure, including an unreadable ticket, is logged, and the
								// connection falls through to the normal sign-in path.
								_logger.Error(ex, "Error while trying to use OIDC token for {connType} connection.", conn.Type);
							}
						}
					}
					break;

				case ConnectionType.Dorrilia:
				case ConnectionType.LordanorCloud:
				case ConnectionType.Lordanor:
					if (AppSettings.EnableDorriliaEmbedding)
					{
						// A session value of any other type makes the cast throw. A missing value
						// is reported by the null check below.
						var idpUser = (IdentityProviderUser) (DorriliaIdentityProviderUser) Context.Session["IdentityProviderUser"];

						if (idpUser == null)
						{
							throw new NullReferenceException("No DorriliaIdentityProviderUser found.");
						}

						var ticket = idpUser.Ticket;

						if (!ticket.IsNullOrEmpty())
						{
							conn.AuthenticationType = AuthenticationTypes.Pat;
							if (conn.Type.IsLordanor())
								// use the Auth Controller from the Web Auth namespace
								ticket = new Web.Auth.LordanorAuthenticationController(new HttpSessionStateWrapper(Context.Session)).GetLordanorTokenFromDorriliaToken();
							conn.Properties["XL3_SECURITYTOKEN"] = ticket;
							conn.Properties.NonPersistedKeys.Add("XL3_SECURITYTOKEN");
							return true;
						}
						// keep trying other options if no ticket in ssm context.
					}

					if (AppSettings.AuthSsoType == "Dorrilia")
					{
						var idpUserSSM = Context.Session["IdentityProviderUser"] as IdentityProviderUser;
						if (idpUserSSM != null)
						{
							// This assumes the ticket holds JSON for an OAuth token; a null result
							// is not checked before AccessToken is read.
							var token = JsonConvert.DeserializeObject<OAuthTokenInfo>(idpUserSSM.Ticket);
							if (token.AccessToken.IsNullOrEmpty() == false)
							{
								conn.AuthenticationType = AuthenticationTypes.Pat;
								conn.Properties["XL3_SECURITYTOKEN"] = token.AccessToken;
								conn.Properties.NonPersistedKeys.Add("XL3_SECURITYTOKEN");

								return true;
							}
						}
					}

					break;
			}

			return false;
		}

		/// <summary>
		/// Update a connection with a given token
		/// </summary>
		/// <param name="connId">Connection id to update</param>
		/// <param name="authCode">New token</param>
		public void UpdateConnectionToken(int connId, string authCode)
		{
			// The same id is looked up in both collections. The OLAP connection wins when both
			// hold an entry, and nothing happens when neither does.
			Connection conn = Book.Connections[connId];
			RelationalConnection dbconn = Book.RelationalConnections[connId];
			if (conn != null)
			{
				UpdateConnectionToken(conn, authCode);
			}
			else if (dbconn != null)
			{
				UpdateConnectionToken(dbconn, authCode);
			}
		}

		public void UpdateConnectionToken(Connection conn, string authCode)
		{
			var dataEngine = Context.DataEngine;
			var cache = Context.WebAuthTokens;

			if (conn.Type == ConnectionType.TM1)
			{
				// See the comment in Connection AuthenticationType setter; for some reason with TM1 using the whole server address as key here
				// breaks connecting, so we only use the host. TM1's usage here also doesn't distinguish by database - the first database used in
				// a session determines the common token, for all TM1 servers which share a host. For other provider types we do the same after applying
				// the scope, which the TM1 endpoint already incorporates.
				var tm1ServerAddress = dataEngine.GetSecurityTokenEndpoint(conn);

				// TM1 caches the token by host only and with no scope, so one code serves every
				// TM1 server on that host for the session.
				cache[WebAuthenticationTypes.OAuth, tm1ServerAddress, null] = authCode;
				dataEngine.RetryAllConnections();
				return;
			}

			UpdateConnectionToken((IConnection) conn, authCode);
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "Any exceptions here should be contained in the pane and handled there.")]
		public void UpdateConnectionToken(IConnection conn, string authCode)
		{
			try
			{
				var dataEngine = this.Context.DataEngine;
				var cache = this.Context.WebAuthTokens;
				IOAuthConfiguration serverOAuthConfig = null;

				// Should match pattern with GetAccessTokenFunc in XLConnectionBuilderBase.GetCredentials etc.

				WebAuthenticationTypes authenticationType = default(WebAuthenticationTypes);
				string resource = null, scope = null;
				string[] additionalScopes = null;
				string redirectUri = null;

				var dacCheck = TalmeVio.ServiceProvider.Current.GetInstance<TalmeVio.ViewModel.Utility.DataAccessAuthenticationChecker>();
				var accessSettingsFound = dacCheck.TryGetWebAuthenticationSettings(
					conn,
					out authenticationType, out resource, out scope, out additionalScopes, out redirectUri);

				if (accessSettingsFound)
				{
					var ad = TalmeVio.ServiceProvider.Current.GetInstance<ActiveDirectory>();
					string token;

					if (conn is Connection talmeVioConn)
					{
						if (talmeVioConn.Type == TalmeVio.Data.ConnectionType.PowerBiCloud)
						{
							token = ad.GetQlikAccessToken(talmeVioConn.Server.Value, AppSettings.PowerBiRedirectUrl, authCode);
						}
						else if (talmeVioConn.Type == ConnectionType.Britevio)
						{
#pragma warning disable S1066 // Collapsible "if" statements should be merged
							var britevioAuthenticationRequest = ad.GetBritevioAuthenticationRequest(talmeVioConn, ActiveDirectory.EndpointTypes.Token);
#pragma warning restore S1066 // Collapsible "if" statements should be merged
							var tokenInfo = ad.GetOAuthToken(britevioAuthenticationRequest, authCode);
							token = tokenInfo.AccessToken;
						}
						else if (talmeVioConn.Type == ConnectionType.Ixnelia ||
							(AppSettings.ServerAuthentication?.TryGetConfiguration(
								InteractionTypes.OAuthRedirect,
								talmeVioConn,
								ref serverOAuthConfig) ?? false))
						{
							var serverDefined = serverOAuthConfig != null;
							if (serverOAuthConfig == null)
							{
								serverOAuthConfig = DataEngine.GetOAuthConfig(talmeVioConn);
							}

#pragma warning disable S1067
							var authenticationRequest =
								AuthenticationRequest.FromOAuthConfig(serverOAuthConfig, ActiveDirectory.EndpointTypes.Token);

							// The server-configured redirect URI and client secret are used only
							// when the configuration came from server settings; otherwise the
							// defaults or the Ixnelia secret apply.
							if (serverDefined && !string.IsNullOrEmpty(serverOAuthConfig.RedirectUri))
							{
								authenticationRequest.RedirectUri = serverOAuthConfig.RedirectUri;
							}
							else
							{
								authenticationRequest.RedirectUri = ad.OAuthDefaultRedirectUri;
							}

							if (serverDefined && !string.IsNullOrEmpty(serverOAuthConfig.ClientSecret))
							{
								authenticationRequest.ClientSecret = serverOAuthConfig.ClientSecret;
							}
							else if (talmeVioConn.Type == ConnectionType.Ixnelia)
							{
								authenticationRequest.ClientSecret = AppSettings.IxneliaClientSecret;
							}

							talmeVioConn.Properties.TryGetValue(TalmeVio.Data.Properties.Connection.OAuth.CodeVerifier, out var codeVerifier);
							// For these types the whole token response is cached as JSON, not just
							// the access token.
							token = JsonConvert.SerializeObject(ad.GetOAuthToken(authenticationRequest, authCode, codeVerifier));
#pragma warning restore S1067
						}
						else if (talmeVioConn.Type == ConnectionType.Dorrilia)
						{
							// we clicked on a sign in button in an dorrilia connection error.
							serverOAuthConfig = TalmeVio.ServiceProvider.Current.GetInstance<IOAuthConfiguration>("Dorrilia");
							var authenticationRequest =
								AuthenticationRequest.FromOAuthConfig(serverOAuthConfig, ActiveDirectory.EndpointTypes.Token);
							authenticationRequest.ClientSecret = AppSettings.DorriliaClientSecret;

							talmeVioConn.Properties.TryGetValue(TalmeVio.Data.Properties.Connection.OAuth.CodeVerifier, out var codeVerifier);
							var dorriliaTokenInfo = ad.GetOAuthToken(authenticationRequest, authCode, codeVerifier);
							cache.DorriliaAuthenticationType = AuthenticationTypes.Pat;
							var jsonToken = JsonConvert.SerializeObject(dorriliaTokenInfo);
							// The full Dorrilia token response is also cached under the fixed
							// "OAuthTokenInfo" key for this scope.
							cache[authenticationType, "OAuthTokenInfo", scope] = jsonToken;
							token = dorriliaTokenInfo.AccessToken;

						}
						else
						{
							token = ad.GetAccessToken(authCode, scope, additionalScopes);
						}
					}
					else
					{
						token = ad.GetAccessToken(authCode, scope, additionalScopes);
					}

					// The cache key must match the one the connection builder uses to fetch the
					// token, or the retry will not find it.
					cache[authenticationType, resource, scope] = token;
					dataEngine.RetryAllConnections();
				}
				else
				{
					// The finally block still clears the OAuth state, nonce and code verifier, so
					// a failed exchange cannot reuse them.
					throw new Exception("Could not get WebAuthenticationSettings for connection " + conn.Id);
				}

			}
			finally
			{
				// Clean up parameters from session after OAuthEnd
				conn.Properties.Remove(TalmeVio.Data.Properties.Connection.OAuth.State);
				conn.Properties.Remove(TalmeVio.Data.Properties.Connection.OAuth.Nonce);
				conn.Properties.Remove(TalmeVio.Data.Properties.Connection.OAuth.CodeVerifier);
			}
		}

		public void UpdateAuthRequestToken(
			string authJson, string token)
		{
			var cache = this.Context.WebAuthTokens;

			var authRequest = JsonConvert.DeserializeObject<AuthenticationRequest>(authJson);
			var accessToken = ServiceProvider.Current.GetInstance<ActiveDirectory>()
				.GetAccessToken(authRequest, token);

			// Tokens from an auth request are keyed only by resource, with no authentication type.
			cache[WebAuthenticationTypes.None, null, authRequest.Resource] = accessToken;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "Any exceptions here should be contained in the pane and handled there.")]
		public void UpdateExternalSourceAuth(
			TalmeVio.Model.ExternalSource.ExternalSource src, string code)
		{
			var active = TalmeVio.ServiceProvider.Current.GetInstance<ActiveDirectory>();
			var authRequest = this.CreateAuthRequest(src);
			active.GetAccessToken(authRequest, code);
		}

		private void CheckDirtyOptions(QueryGenerator gen)
		{
			if (gen.RefreshOnLoad)
			{
				this.Book.QueryGeneratorChanged(gen);
			}
			else
			{
				this.Book.QueryGeneratorRendered(gen);
			}
		}

		private void CheckDirtyOptions(Grid grd)
		{
			// AutoRefreshGrids forces grids, tables and freestyle reports to refresh; query
			// generators follow only their own RefreshOnLoad flag.
			if (this.Book.AutoRefreshGrids || grd.RefreshOnLoad)
			{
				this.Book.GridChanged(grd);
			}
			else
			{
				this.Book.GridRendered(grd);
			}
		}

		private void CheckDirtyOptions(Table tbl)
		{
			if (this.Book.AutoRefreshGrids || tbl.RefreshOnLoad)
			{
				this.Book.TableChanged(tbl);
			}
			else
			{
				this.Book.TableRendered(tbl);
			}
		}

		private void CheckDirtyOptions(TalmeVio.Model.Freestyle.FreestyleReport freeRep)
		{
			if (this.Book.AutoRefreshGrids || freeRep.RefreshOnLoad)
			{
				this.Book.FreestyleReportChanged(freeRep);
			}
			else
			{
				this.Book.FreestyleReportRendered(freeRep);
			}
		}

		protected void CheckActiveSheet()
		{
			// The active sheet is replaced when it is missing, hidden in the spreadsheet, or a
			// format or business-rule sheet.
			if (Book.ActiveWorksheet == null
				|| Book.Workbook.Sheets[Book.ActiveWorksheet.Name].Visible != WS.SheetVisibility.Visible
				|| !IsAllowableSheet(Book.ActiveWorksheet.Name))
			{
				SetDefaultSheet();
			}
		}

		protected void SetDefaultSheet()
		{
			// The first web sheet is the fallback when no worksheet is both visible and allowable.
			Book.ActiveWorksheet = Book.WebSheets[0];

			// Determine the first visible sheet.
			foreach (WS.IWorksheet ws in Book.Workbook.Worksheets)
			{
				if (ws.Visible == WS.SheetVisibility.Visible
					&& IsAllowableSheet(ws.Name))
				{
					Book.ActiveWorksheet = Book.WebSheets[ws.Name];
					break;
				}
			}
		}

		public static bool IsAllowableSheet(string name)
		{
			return !TalmeVio.Model.Workbook.IsFormatSheet(name)
				&& !TalmeVio.Model.Workbook.IsBusinessRuleSheet(name);
		}

		public virtual byte[] GetExcelXls(RangeRenderType renderType, IEnumerable<string> sheetNames)
		{
			return this.ConditionallyGetExcelXls(renderType, sheetNames, null, null, false, out _, out _);
		}

		/// <summary>
		/// If the report is to be produced and/or e-mailed.
		/// </summary>
		/// <param name="renderType">Affects the report format (PDF or XLS) and whether it is stripped of formulae or not.</param>
		/// <param name="sheetNames">Sheets to include in the report.</param>
		/// <param name="mustBeTrueParamName">If set, Control pane checkbox used to control when the XLS should be generated. The checkbox controls whether to produce and/or mail this XLS. Otherwise null.</param>
		/// <param name="emailAddressesParamName">If set, Control pane setting linked to the checkbox. The list of addresses in the related textbox. Otherwise null.</param>
		/// <param name="convertFormulasToValues">As opposed to <paramref name="renderType"/> whether to strip values of formulas. Always true for PDF.</param>
		/// <param name="emailAddressesValue">Set to Email Addresses from Control pane. Doesn't validate the addresses.</param>
		/// <param name="reportName">Name of the report. Set in <paramref name="renderType"/> PDF case only.</param>
		public byte[] ConditionallyGetExcelXls(RangeRenderType renderType, IEnumerable<string> sheetNames,
			string mustBeTrueParamName, string emailAddressesParamName,
			bool convertFormulasToValues,
			out string emailAddressesValue, out string reportName)
		{
			return ConditionallyGetExcel(ws =>
			{
				// CSV and text saves return straight away, so the template generator and
				// hidden-sheet removal never apply to them.
				if (renderType == RangeRenderType.CsvSave)
				{
					return ws.SaveToMemory(WS.FileFormat.CSV);
				}

				if (renderType == RangeRenderType.XmlSave)
				{
					return ws.SaveToMemory(WS.FileFormat.UnicodeText);
				}

				byte[] workbookBytes;
				if (this.TemplateGenerator != null)
				{
					workbookBytes = this.TemplateGenerator.GenerateTemplate(this.Book);
				}
				else
				{
					workbookBytes = ws.SaveToMemory(ws.FileFormat);
				}

				if (renderType == RangeRenderType.EM)
				{
					// Only EM renders strip the hidden sheets, which means the bytes are reopened
					// and saved a second time.
					workbookBytes = RemoveHiddenWorksheets(workbookBytes);
				}
				return workbookBytes;
			}, renderType, sheetNames, mustBeTrueParamName, emailAddressesParamName, convertFormulasToValues, out emailAddressesValue, out reportName);
		}

		/// <summary>
		/// Loads a workbook, removes the worksheets, and returns the bytes for the workbook.
		/// </summary>
		/// <param name="bytes">Bytes for the workbook with all the worksheets.</param>
		/// <returns>Bytes for the workbook excluding hidden worksheets.</returns>
		private byte[] RemoveHiddenWorksheets(byte[] bytes)
		{
			var workbook = WS.Factory.GetWorkbookSet(Book.CurrentCulture).Workbooks.OpenFromMemory(bytes);
			foreach (var worksheetName in TalmeVio.Model.Workbook.HiddenWorksheetNames)
			{
				// Sheets from the hidden-name list that are not in the workbook are skipped.
				workbook.Worksheets[worksheetName]?.Delete();
			}
			return workbook.SaveToMemory(workbook.FileFormat);
		}

		public virtual System.Drawing.Bitmap GetExcelImage(RangeRenderType renderType, TalmeVio.Model.Range rng)
		{
			return this.ConditionallyGetExcelImage(renderType, rng, null, null, null, out _, out _);
		}

		public System.Drawing.Bitmap ConditionallyGetExcelImage(RangeRenderType renderType, TalmeVio.Model.Range rng,
			IEnumerable<string> sheetNames,
			string mustBeTrueParamName, string emailAddressesParamName,
			out string emailAddressesValue, out string reportName)
		{
			// The range is unwrapped before the callback, so the image reflects whatever the
			// callback's setup has applied to that range.
			var ssgrng = ((TalmeVio.Web.Mvc.Model.Range)rng).UnwrapRange();
			return ConditionallyGetExcel(ws => {
				WS.Drawing.Image img = new WS.Drawing.Image(ssgrng);
				return img.GetBitmap();
			}, renderType, sheetNames, mustBeTrueParamName, emailAddressesParamName, false, out emailAddressesValue, out reportName);
		}
	}
}
