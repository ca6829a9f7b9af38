/*
 * Gets and caches Azure AD tokens for the web site through MSAL, on top of the shared Identity
 * base class. When the site is not an app service, the constructor reads a saved token cache from
 * the user's reports folder. It tries the MsalV3 file first, falls back to the AdalV3 file, and
 * decrypts the bytes with per-user DPAPI. The before-access hook feeds those bytes into MSAL's
 * cache, and the after-access hook writes any change back, encrypted, to the MsalV3 file.
 * GetAccessTokenSilent can instead sign in with a client certificate, and
 * GetBritevioAuthenticationRequest maps a connection to a configured OAuth app.
 */
using Microsoft.Identity.Client;

using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Britevio.Configuration;
using TalmeVio.Extensions;
using TalmeVio.Identity;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.View;
using TalmeVio.ViewModel.Utility;
using TalmeVio.Web.Core;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Security;

namespace TalmeVio.Web.Site.Data
{
	public class ActiveDirectoryAuthentication : Identity.ActiveDirectoryAuthentication
	{
		/// <summary>
		/// Built on first use by the Repository property and bound to Context, so no repository
		/// exists until token storage touches it.
		/// </summary>
		private Web.Repository.Repository _repository;
		/// <summary>
		/// Format of _tokens, either "MsalV3" or "AdalV3". OnBeforeTokenAccess picks its
		/// deserializer from this value, and any other value deserializes nothing.
		/// </summary>
		private string _tokensType;
		/// <summary>
		/// Decrypted token cache bytes, shared by the constructor that loads them and the two cache
		/// hooks; null when nothing was loaded.
		/// </summary>
		private byte[] _tokens;
		/// <summary>
		/// Name of the older ADAL-format cache file. It is read only as a fallback and is deleted
		/// by ClearTokens, because new saves always go to cachefileName in MsalV3 format.
		/// </summary>
		private const string AdalTokenCacheFileName = "ActiveDirectoryAuthenticationTokenCache";

		protected override string ClientID
		{
			get { return AppSettings.PowerBiClientID; }
		}

		protected override string ClientSecret
		{
			get { return AppSettings.PowerBiClientSecret; }
		}

		protected override string RedirectUri
		{
			get { return AppSettings.PowerBiRedirectUrl; }
		}

		public override string OAuthDefaultRedirectUri
		{
			// Builds an absolute URL for SSOToken.html under the application root from the current
			// request, so it needs a live HttpContext.
			get { return Path.CombinePath(Path.GetApplicationUrl(HttpContext.Current.Request), "SSOToken.html"); }
		}

		public override string Authority
		{
			get { return AppSettings.AzureAuthorityUrl; }
		}

		protected override IClientApplicationBase CreateAppForSilentAcquire(AuthenticationRequest authRequest)
		{
			return CreateConfidentialApp(authRequest);
		}
		/// <summary>
		/// Registers the file-backed cache hooks before the base configuration runs, so every cache
		/// read and write on this app passes through them.
		/// </summary>
		protected override Task ConfigureApplication(IClientApplicationBase app)
		{
			app.UserTokenCache.SetBeforeAccess(OnBeforeTokenAccess);
			app.UserTokenCache.SetAfterAccess(OnAfterTokenAccess);
			
			return base.ConfigureApplication(app);
		}

		protected override string UserAssertion  
		{
			get
			{
				// Only an app service uses the incoming access-token header as the assertion;
				// everywhere else this returns null.
				if (AppSettings.IsAppService)
				{
					return HttpContext.Current.Request.Headers[@"X-MS-TOKEN-AAD-ACCESS-TOKEN"];
				}
				return null;
			}
		}

		private Web.Repository.Repository Repository
		{
			get
			{
				if (_repository == null)
					_repository = new Web.Repository.Repository(Context, false);

				return _repository;
			}
		}

		protected HttpContext Context { get; set; }

		private HttpSessionState Session
		{
			get { return Context.Session; }
		}

		public ActiveDirectoryAuthentication(HttpContext context) : base()
		{
			Context = context;

			// Under an app service nothing is loaded, so _tokens stays null and both hooks do
			// nothing.
			if (CanStoreTokenCache)
			{
				bool optionLoaded = false;
				try
				{
					// A null result leaves optionLoaded false. A read or decrypt failure is logged
					// at debug level and also falls through to the ADAL file.
					byte[] tokenBytes = Repository.OpenFile(Repository.UserReportsFolderPath, cachefileName, FileFormats.Unknown);
					if (tokenBytes != null)
					{
						// DPAPI with CurrentUser scope, so the bytes decrypt only under the
						// Windows account that encrypted them.
						_tokens = ProtectedData.Unprotect(tokenBytes, null, DataProtectionScope.CurrentUser);
						_tokensType = "MsalV3";
						optionLoaded = true;
					}
				}
				catch (Exception exMsal)
				{
					_logger.Debug(exMsal, "Error loading tokens in {format} format.", "MsalV3");
				}

				// The ADAL file is tried only when the MSAL file was absent or failed to load; if
				// both fail, _tokens stays null.
				if (!optionLoaded)
				{
					try
					{
						byte[] tokenBytes = Repository.OpenFile(Repository.UserReportsFolderPath, AdalTokenCacheFileName, FileFormats.Unknown);
						if (tokenBytes != null)
						{
							_tokens = ProtectedData.Unprotect(tokenBytes, null, DataProtectionScope.CurrentUser);
							_tokensType = "AdalV3";
							optionLoaded = true;
						}
					}
					catch (Exception exAdal)
					{
						_logger.Debug(exAdal, "Error loading tokens in {format} format.", "AdalV3");
					}
				}
			}
		}

		[ExceptionToAuthenticationRequired]
		public override void ClearTokens()
		{
			try
			{
				// Resolves the folder's cName from the first row of the repository's Information
				// table, then deletes both the MsalV3 and the ADAL cache files in that folder.
				string folder = (string)Repository.GetRepositoryItemInformation(Repository.UserReportsFolderPath).Tables[@"Information"].Rows[0][@"cName"];
				Repository.DeleteFile(folder, cachefileName, FileFormats.Unknown);
				Repository.DeleteFile(folder, AdalTokenCacheFileName, FileFormats.Unknown);
			}
			catch (Exception exception)
			{
#pragma warning disable CA2254 // Template should be a static expression
				_logger.Error(exception, "Error clearing tokens");
#pragma warning restore CA2254 // Template should be a static expression
			}

			// Runs even when a delete threw, because the catch above only logs.
			base.ClearTokens();
		}

		void OnBeforeTokenAccess(TokenCacheNotificationArgs args)
		{

			// Fills MSAL's cache only when it is still empty and bytes were loaded, so tokens MSAL
			// already holds are left alone.
			if (CanStoreTokenCache && !args.HasTokens && _tokens != null)
			{
				try
				{
					switch (_tokensType)
					{
						case "MsalV3":
							args.TokenCache.DeserializeMsalV3(_tokens, shouldClearExistingCache: false);
							break;
						case "AdalV3":
							args.TokenCache.DeserializeAdalV3(_tokens);
							break;
					}
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Error deserializing tokens in {format} format.", _tokensType);
				}
			}
		}

		void OnAfterTokenAccess(TokenCacheNotificationArgs args)
		{
			// Writes only when MSAL reports a change. The cache is always re-saved as MsalV3, so a
			// cache loaded from ADAL is upgraded on its first change, while the ADAL file stays
			// until ClearTokens.
			if (CanStoreTokenCache && args.HasStateChanged)
			{
				try
				{
					_tokens = args.TokenCache.SerializeMsalV3();
					_tokensType = "MsalV3";
					byte[] tokenBytes = ProtectedData.Protect(_tokens, null, DataProtectionScope.CurrentUser);
					Repository.AddFile(Repository.UserReportsFolderPath, cachefileName, tokenBytes, FileFormats.Unknown);
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Error saving tokens in {format} format.", "MsalV3");
				}
			}
		}

		/// <summary>
		/// True whenever the site is not running as an app service.
		/// </summary>
		bool CanStoreTokenCache { get { return !AppSettings.IsAppService; } }

		[ExceptionToAuthenticationRequired]
		public override string GetAccessTokenSilent(AuthenticationRequest authRequest)
		{
			// With certificate auth the base silent flow is skipped, and a client-credentials
			// token is fetched for the request's tenant and scopes, acting as the app rather than
			// the user.
			if (AppSettings.AzureAuthUseCertificate)
			{
				try
				{
					X509Certificate2 certificate;
					// A configured vault URI takes precedence; otherwise the certificate is loaded
					// from a path mapped under the site root.
					if (AppSettings.AzureAuthCertificateKeyVault != null)
					{
						var client = new Azure.Security.KeyVault.Certificates.CertificateClient(new Uri(AppSettings.AzureAuthCertificateKeyVault), new Azure.Identity.DefaultAzureCredential());
						certificate = (X509Certificate2)client.DownloadCertificate(AppSettings.AzureAuthCertificateKeyVaultName).Value;
					}
					else
					{
						certificate = new X509Certificate2(Context.Server.MapPath(AppSettings.AzureAuthCertificatePath));
					}

					var app = ConfidentialClientApplicationBuilder.Create(ClientID)
													  .WithCertificate(certificate)
													  .WithTenantId(authRequest.Tenant)
													  .Build();

					// Blocks on the async call. A null result yields a null token, and any
					// exception is logged and rethrown.
					var result = app.AcquireTokenForClient(authRequest.GetScopes()).ExecuteAsync();
					return result.Result?.AccessToken;
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Error in TalmeVio.Web.Site.GetAccessTokenSilent for AzureAuthUserCertfiicate");
					throw;
				}
			}
			else
			{
				return base.GetAccessTokenSilent(authRequest);
			}
		}
		/// <summary>
		/// Finds the OAuth app whose Britevio URL and tenant both match the connection's server
		/// properties, ignoring case; with no match it throws.
		/// </summary>
		public override AuthenticationRequest GetBritevioAuthenticationRequest(object connection, EndpointTypes endpointType)
		{
			// The cast throws if connection is not a TalmeVio.Data.Connection. Example:
			// INC_ROOT_URL "A" with XL3_TENANT "t1" matches an app whose BritevioUri is "a" and
			// whose tenant is "T1"; the first such app wins.
			var dataconnection = (TalmeVio.Data.Connection)connection;
			var dataengine = ServiceProvider.Current.GetInstance<DataEngine>();
			var res = dataengine.GetServerProp(dataconnection, "INC_ROOT_URL");
			var tenant = dataengine.GetServerProp(dataconnection, "XL3_TENANT");
			var match = AppSettings.BritevioConfiguration.OAuthApps.Cast<OAuthApp>()
				.FirstOrDefault(x => string.Equals(x.BritevioUri, res, StringComparison.OrdinalIgnoreCase) &&
									 string.Equals(x.Tenant, tenant, StringComparison.OrdinalIgnoreCase));
			if (match == null)
				throw new ArgumentOutOfRangeException("Could not find OAuth app for " + res + "!" + tenant);

			return AuthenticationRequest.FromOAuthConfig(match, endpointType);
		}
	}
}
