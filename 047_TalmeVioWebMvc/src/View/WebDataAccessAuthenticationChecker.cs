/*
 * Adds a Dorrilia token refresh fallback to the base data access authentication check, used when
 * the base silent sign-in fails. The stored OAuth token JSON comes from the session's identity
 * provider user under Dorrilia single sign-on, or otherwise from the web authentication cache. Its
 * refresh token is exchanged for new tokens, which are kept only if a connectivity test with the
 * new access token succeeds. After that, the cache, the session user and the connection are
 * updated in turn. Errors inside the refresh are logged and reported as false.
 */
using System;
using System.Web;
using Newtonsoft.Json;
using TalmeVio.Data;
using TalmeVio.Identity;
using TalmeVio.ViewModel.Utility;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.Mvc.View
{
	/// <summary>
	/// The Web data access authentication checker class.
	/// </summary>
	public class WebDataAccessAuthenticationChecker : DataAccessAuthenticationChecker
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="WebDataAccessAuthenticationChecker"/> class.
		/// </summary>
		/// <param name="de">The data engine.</param>
		/// <param name="cache">The cache.</param>
		public WebDataAccessAuthenticationChecker(DataEngine de, TalmeVio.Model.WebAuthenticationCache cache)
			: base(de, cache)
		{
		}

		/// <inheritdoc cref="TalmeVio.ViewModel.Utility.DataAccessAuthenticationChecker.TrySilentSignIn"/>
		protected override bool TrySilentSignIn(IConnection conn, bool throwExceptions)
		{
			if (base.TrySilentSignIn(conn, throwExceptions))
			{
				return true;
			}

			// The refresh fallback applies only to Dorrilia connections.
			if (conn is Connection connDescriptor && connDescriptor.Type == ConnectionType.Dorrilia)
			{
				if (TryDorriliaRefreshToken(connDescriptor))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns true only when the refreshed token passes the connectivity test; user stays null
		/// outside Dorrilia single sign-on, so the session ticket is only rewritten in that mode.
		/// </summary>
		private bool TryDorriliaRefreshToken(Connection conn)
		{
			string oauthToken = null;
			IdentityProviderUser user = null;

			// With Dorrilia single sign-on the token JSON lives on the session user; otherwise it
			// comes from the web authentication cache for this connection.
			if (AppSettings.AuthSsoType == "Dorrilia")
			{
				if (HttpContext.Current.Session["IdentityProviderUser"] is IdentityProviderUser sessionUser)
				{
					user = sessionUser;
					oauthToken = user.Ticket;
				}
			}
			else
			{
				if (TryGetWebAuthenticationSettings(conn, out var authType, out var settingLocation, out var cacheId, out var domains, out var uri))
				{
					_cache.TryGetValue(authType, "OAuthTokenInfo", cacheId, out oauthToken);
				}
			}
			
			if (!oauthToken.IsNullOrEmpty())
			{
				try
				{
					var oauthTokenInfo = JsonConvert.DeserializeObject<OAuthTokenInfo>(oauthToken);
					if (!oauthTokenInfo.RefreshToken.IsNullOrEmpty())
					{
						var authReq = AuthenticationRequest.FromOAuthConfig(ServiceProvider.Current.GetInstance<IOAuthConfiguration>("Dorrilia"), ActiveDirectoryAuthentication.EndpointTypes.Token);
						var newTokens = ActiveDirectoryBroker.RefreshOAuthToken(authReq, oauthTokenInfo.RefreshToken);

						// Records whether the connection already had a security token, and its
						// value, so the catch below can put the property back exactly as it was.
						var origAccessToken = conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var v);

						try
						{
							conn.Properties["XL3_SECURITYTOKEN"] = newTokens.AccessToken;
							// Runs before anything is persisted, so if it throws, the cache and
							// session keep the old tokens.
							_de.TestConnectivity(conn);

							var newAuthSettingsString = JsonConvert.SerializeObject(newTokens);
							if (TryGetWebAuthenticationSettings(conn, out var authType, out var settingLocation, out var cacheId, out var domains, out var uri))
							{
								_cache[authType, "OAuthTokenInfo", cacheId] = newAuthSettingsString;
								// Stores the full token JSON for later refreshes, and the bare
								// access token under the connection's setting location.
								_cache[authType, settingLocation, cacheId] = newTokens.AccessToken;
							}

							if (user != null)
							{
								user.Ticket = newAuthSettingsString;
							}

							SetupConnectionForNewToken(conn, newTokens.AccessToken);
							_de.RetryAllConnections();
							return true;
						}
						catch
						{
							if (origAccessToken)
							{
								conn.Properties["XL3_SECURITYTOKEN"] = v;
							}
							else
							{
								conn.Properties.Remove("XL3_SECURITYTOKEN");
							}

							// The rethrown exception reaches the outer catch, which logs it and
							// returns false.
							throw;
						}
					}
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Error refreshing Dorrilia token.");
				}
			}

			return false;
		}
	}
}
