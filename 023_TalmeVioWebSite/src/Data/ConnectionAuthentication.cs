/*
 * Builds the argument list for a sign-in script for one connection, with the script function name
 * as the first element. The connection's type picks the branch. TM1 uses a security-token
 * endpoint, PowerBiCloud a client-info lookup, Britevio a configured OAuth app, and Snowflake,
 * Dorrilia or any type with a server OAuth configuration a PKCE authorization-code setup. Every
 * other connection gets an Azure AD request. The PKCE branch also stores the state, nonce and code
 * verifier on the connection as non-persisted properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Configuration;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.ViewModel.Utility;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model.Settings;
using ConnectionProperties = TalmeVio.Data.Properties.Connection;

namespace TalmeVio.Web.Site.Data
{
	public class ConnectionAuthentication
	{
		private DataEngine DataEngine;

		public ConnectionAuthentication(DataEngine dataengine)
		{
			DataEngine = dataengine;
		}

		public List<object> GetAuthenticationScript(IConnection webAuthConn)
		{
			List<object> result = new List<object>();
			bool useXL3Tenant = false;

			// Each cast yields null when webAuthConn is of another type. The branches test
			// connection first and use queryConnection only in the last branch.
			Connection connection = webAuthConn as Connection;
			RelationalConnection queryConnection = webAuthConn as RelationalConnection;

			IOAuthConfiguration oauthConfig = null;

			// Property patterns are false for a null connection, so a relational connection skips
			// every branch except the last.
			if (connection is { Type: ConnectionType.TM1 })
			{
				result.Add("UpdateTM1CamAuth");
				result.Add(DataEngine.GetSecurityTokenEndpoint(webAuthConn));
				result.Add(webAuthConn.Id);
				result.Add(AppSettings.TM1WebAuthInNewWindow);
			}
			else if (connection is { Type: ConnectionType.PowerBiCloud })
			{
				string endpoint = DataEngine.GetSecurityTokenEndpoint(webAuthConn);
				string resource = ActiveDirectoryAuthentication.GetQlikClientInfo(new Uri(endpoint)).Item1;

				result.Add("UpdateQlikAuth");
				result.Add(endpoint);
				result.Add(webAuthConn.Id);
				result.Add(DataAccessAuthenticationChecker.GetScopes(connection));
				result.Add(resource);
				result.Add(AppSettings.PowerBiRedirectUrl);
			}
			else if (connection is { Type: ConnectionType.Britevio })
			{
				AuthenticationRequest authRequest =
					ServiceProvider.Current.GetInstance<Identity.ActiveDirectoryAuthentication>()
						.GetBritevioAuthenticationRequest(connection, ActiveDirectoryAuthentication.EndpointTypes.Token);
				result.Add("UpdateOAuth");
				result.Add("Connection");
				result.Add(webAuthConn.Id);
				result.Add(authRequest.Authority);
				result.Add(authRequest.ClientID);
				result.Add(authRequest.RedirectUri);

				result.Add(DataAccessAuthenticationChecker.GetScopes(connection));
			}
			else if ((connection is { Type: ConnectionType.Snowflake }) || (connection is { Type: ConnectionType.Dorrilia }) ||
					 (AppSettings.ServerAuthentication?.TryGetConfiguration(InteractionTypes.User, connection, ref oauthConfig) ?? false))
			{
				Identity.ActiveDirectoryAuthentication authentication = ServiceProvider.Current.GetInstance<Identity.ActiveDirectoryAuthentication>();
				bool doNotTransform = oauthConfig != null;
				if (oauthConfig == null)
				{
					if (connection.Type == ConnectionType.Dorrilia)
					{
						oauthConfig = ServiceProvider.Current.GetInstance<IOAuthConfiguration>(@"Dorrilia");
					}
					else
					{
						oauthConfig = DataEngine.GetOAuthConfig(connection);
					}
				}

				AuthenticationRequest authRequest =
					AuthenticationRequest.FromOAuthConfig(oauthConfig, ActiveDirectoryAuthentication.EndpointTypes.Token);

				// A config supplied by server authentication keeps its own redirect URI when it
				// has one. Otherwise every type except Dorrilia gets the site's default redirect,
				// and Dorrilia keeps what FromOAuthConfig set.
				if (doNotTransform && !String.IsNullOrEmpty(oauthConfig.RedirectUri))
				{
					authRequest.RedirectUri = oauthConfig.RedirectUri;
				}
				else if (connection.Type != ConnectionType.Dorrilia)
				{
					authRequest.RedirectUri = authentication.OAuthDefaultRedirectUri;
				}

				result.Add("UpdateOAuth");
				result.Add("Connection");
				result.Add(webAuthConn.Id);
				result.Add(authRequest.Authority);
				result.Add(authRequest.ClientID);
				result.Add(authRequest.RedirectUri);
				result.Add(oauthConfig.Scopes);
				// A missing or unparsable XL3_SIGNINTYPE counts as no forced prompt here, and
				// unlike the Azure branch the user setting is not consulted.
				bool? forcePrompt = ForceConnectionPrompt(webAuthConn) ?? false;
				result.Add(forcePrompt.GetValueOrDefault());

				(string state, string nonce) = authentication.GetOAuthUrlParameters();

				(string codeVerifier, string codeChallenge) = authentication.GetPublicCodeInfo();

				// PKCE with S256: the script receives only the challenge, state and nonce, while
				// the matching verifier is kept on the connection below.
				result.Add(
					new Dictionary<string, string>()
					{
						{ @"state", state },
						{ @"nonce", nonce },
						{ @"code_challenge", codeChallenge },
						{ @"code_challenge_method", @"S256" }
					});

				connection.Properties[ConnectionProperties.OAuth.State] = state;
				connection.Properties[ConnectionProperties.OAuth.Nonce] = nonce;
				connection.Properties[ConnectionProperties.OAuth.CodeVerifier] = codeVerifier;
				connection.Properties.NonPersistedKeys.Add(ConnectionProperties.OAuth.State);
				connection.Properties.NonPersistedKeys.Add(ConnectionProperties.OAuth.Nonce);
				connection.Properties.NonPersistedKeys.Add(ConnectionProperties.OAuth.CodeVerifier);
			}
			else
			{

				string resource;
				string[] scopes;

				if (connection != null)
				{
					// Azure Analysis Services connections use their own API ID as the resource;
					// every other Connection reaching this branch uses PowerBIController.Resource.
					resource = connection.Type == ConnectionType.AnalysisServicesAzure ? AppSettings.AzureAnalysisServicesApiID : PowerBIController.Resource;
					scopes = DataAccessAuthenticationChecker.GetScopes(connection);

				}
				else if (queryConnection.Type == RelationalConnectionType.SQLServer)
				{
					resource = DataEngine.GetSecurityTokenResource(queryConnection);
					scopes = DataAccessAuthenticationChecker.GetScopes(queryConnection);
				}
				else
				{
					// A relational connection of any type other than SQLServer is rejected here.
					throw new NotSupportedException();
				}

				IEnumerable<string> permissionScopes = ActiveDirectoryAuthentication.GetScopeStringsForResource(resource, scopes);
				webAuthConn.Properties.TryGetValue(@"XL3_TENANT", out string tenant);
				// Example: XL3_TENANT "t1" gives AzureAuthorityHost followed by "/t1/"; without
				// that property the configured default authority is used.
				string authority = tenant == null
					? AppSettings.AzureAuthorityUrl
					: $"{AppSettings.AzureAuthorityHost}/{tenant}/";

				bool forcePrompt = ((UserSettings)ServiceProvider.Current.GetInstance<IUserSettings>()).ForceAuthenticationPrompt;
				bool? forceConnectionPrompt = ForceConnectionPrompt(webAuthConn);

				if (forceConnectionPrompt != null)
				{
					// The connection setting can only add a forced prompt and never cancel the
					// user's: true OR false stays true.
					forcePrompt |= forceConnectionPrompt.Value;
				}

				result.Add(@"UpdateAzureAuth");
				result.Add(@"Connection");
				result.Add(AppSettings.PowerBiClientID);
				result.Add(AppSettings.PowerBiRedirectUrl);
				result.Add(authority);
				result.Add(permissionScopes);
				result.Add(webAuthConn.Id);
				result.Add(forcePrompt);
				result.Add(useXL3Tenant);
			}
			return result;
		}

		private bool? ForceConnectionPrompt(IConnection webAuthConn)
		{
			// Example: "1" gives true, "0" or "2" give false, and a missing or non-numeric value
			// gives null, which callers handle apart from false.
			if (webAuthConn.Properties.TryGetValue( @"XL3_SIGNINTYPE", out string forceAzureAuthPromptValue)
				&& Int32.TryParse(forceAzureAuthPromptValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
			{
				return value == 1;
			}

			return null;
		}
	}
}
