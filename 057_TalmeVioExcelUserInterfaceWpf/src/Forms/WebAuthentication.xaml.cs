/*
 * Runs an interactive sign-in inside a window and hands the result back through public properties.
 * The caller sets AuthType, Endpoint, Connection, ForcePrompt and related properties before
 * showing it. Window_Loaded then picks either the WPF WebBrowser (webBrowser) or WebView2
 * (webBrowser2) and starts the provider page for that type. Navigation, request, response and
 * cookie events, plus a timer for one type, watch for a code, token, cookie or form field, store
 * it in AuthCode, AccessToken, SamlResponse or AuthPackage, set DialogResult and close. AuthState,
 * Nonce and CodeVerifier are created when an authorize URL is built and checked when the code is
 * exchanged, and the static cookie cache and broker ID live on across instances.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using mshtml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Dorrilia;
using TalmeVio.Excel.UserInterface.Wpf.Utility;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Utility;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for WebAuthentication.xaml
    /// </summary>
    public partial class WebAuthentication : Window, IWebAuthentication
    {
        /// <summary>
        /// Read by BritevioUseBrowserCookies, GetBritevioResponse, GetOAuthResponse and
        /// GetOAuthAccessToken to look up the Britevio or OAuth settings for the connection being
        /// signed in.
        /// </summary>
        public IConnection Connection { get; set; }
        /// <summary>
        /// Chooses which browser control is shown, which request builder Window_Loaded runs, and
        /// how every later navigation, request or response event is interpreted.
        /// </summary>
        public WebAuthenticationTypes AuthType { get; set; }
        /// <summary>
        /// Its meaning depends on AuthType: the start page for forms, SAML, CAM passport,
        /// AzureOAuth and Britevio cookie mode; the base URL for the Qlik authorize path; the page
        /// whose cookies finish a FormsBern login; and the cookie URL for Britevio sessions.
        /// </summary>
        public string Endpoint { get; set; }
        public string Resource { get; set; }
        /// <summary>
        /// When true, authorize URLs get prompt=login, the cam_passport cookie is cleared first,
        /// and the Azure fail-page check is skipped. For a type that SupportsForcedPrompt rejects,
        /// the window closes with false as soon as it loads, unless
        /// DataAccessAuthenticationChecker.ForcePromptOverride is set.
        /// </summary>
        public bool ForcePrompt { get; set; }
        /// <summary>
        /// FormsBern only: when set, the Endpoint page does not finish the login until a response
        /// carrying a header with this name, matched case-insensitively, has been seen.
        /// </summary>
        public string RequiredHeader { get; set; }
        public string Tenant { get; set; }
        /// <summary>
        /// Dorrilia keeps its own redirect URI instead of the default one.
        /// </summary>
        private bool UseDefaultRedirect => AuthType != WebAuthenticationTypes.Dorrilia;
        /// <summary>
        /// Dorrilia tokens are not checked for a nonce.
        /// </summary>
        private bool ValidateNonce => AuthType != WebAuthenticationTypes.Dorrilia;
        /// <summary>
        /// Decoded UTF-8 text of the SAMLResponse form field. AuthCode keeps the same value still
        /// base64-encoded.
        /// </summary>
        public string SamlResponse { get; private set; }
        /// <summary>
        /// Holds a different kind of value per type: an OAuth authorization code, the authToken
        /// query value for AzureOAuth, a "name=value;name=value" cookie string for FormsBern, or
        /// the raw base64 SAML response.
        /// </summary>
        public string AuthCode { get; private set; }
        /// <summary>
        /// Random state value. GetQlikAuthorizationCode sets it, and GetOAuthAuthorizeUrl returns
        /// it as an out value. CheckAuthCode rejects a redirect whose state differs, but only while
        /// this field is not null.
        /// </summary>
        private string AuthState;
        /// <summary>
        /// Compared with the nonce claim of a returned ID token in GetOAuthAccessToken. It is set
        /// only when an authorize URL comes from GetOAuthAuthorizeUrl.
        /// </summary>
        private string Nonce;
        /// <summary>
        /// Set only by GetOAuthResponse. It is passed to GetOAuthToken with the authorization code,
        /// so it stays null for the Britevio and PowerBI exchanges.
        /// </summary>
        private string CodeVerifier;
        /// <summary>
        /// Result for the token-based types. It can be a raw access or ID token, tokenInfo
        /// serialised as JSON, a cookie header string, a cam_passport cookie value, or Dorrilia
        /// TokenInfo JSON.
        /// </summary>
        public string AccessToken { get; private set; }
        /// <summary>
        /// Set whenever a failure closes the window with DialogResult false, so the caller can
        /// report the cause. It stays null when the Azure fail page or a forced-prompt rejection
        /// closes the window.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// True when the form closed itself (it sets DialogResult first); false when the user closed it.
        /// </summary>
        public bool AutoClosed { get; private set; }

        /// <summary>
        /// Supplies the settings read here (Dorrilia universal login and
        /// RememberCookiesForFormsLogon) and the repository used to fetch the TalmeVio auth
        /// package.
        /// </summary>
        private ApplicationContext _ctx;
        /// <summary>
        /// Created only by GetIbmCamPassportResponse, and stopped in Window_Closing when present.
        /// </summary>
        private DispatcherTimer _dispatcherTimer;
        private TalmeVioLogger _logger;

        /// <summary>
        /// The same value is sent in the Qlik authorize URL and in the token exchange, and
        /// CheckQlikAuthCode watches for its host and path. All three must agree, or the code is
        /// never picked up or the exchange is refused.
        /// </summary>
        private const string QlikRedirectUri = "https://www.talmevio.com/getqliktoken.html";
        
        public WebAuthentication(ApplicationContext ctx)
        {
            InitializeComponent();
            // DialogResult is still null when the user closes the window, so AutoClosed becomes
            // false. Every programmatic close in this class sets DialogResult first.
            Closing += (s, e) => AutoClosed = DialogResult.HasValue;
            WindowBase.InitialiseWindow(this);
            _ctx = ctx;
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }

        /// <summary>
        /// Sets the Silent property of the COM browser object behind the WPF WebBrowser through
        /// reflection on its private field. If that object does not exist yet, the call is repeated
        /// when the control loads. Every exception is swallowed, so a failure just leaves script
        /// errors as they were.
        /// </summary>
        public void HideScriptErrors(WebBrowser wb, bool hide)
        {
            try
            {
                FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
                // If the private field is not found, the method returns without changing anything.
                if (fiComWebBrowser == null)
                    return;
                object objComWebBrowser = fiComWebBrowser.GetValue(wb);
                if (objComWebBrowser == null)
                {
                    // Each call made before the COM object exists adds another Loaded handler
                    // carrying its own hide value.
                    wb.Loaded += (o, s) => HideScriptErrors(wb, hide);
                    return;
                }
                objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { hide });
            }
            catch { }
        }

        /// <summary>
        /// Types that can honour ForcePrompt. For example, FormsBern with ForcePrompt true and no
        /// override closes with DialogResult false in Window_Loaded before any page loads.
        /// </summary>
        private bool SupportsForcedPrompt => 
            AuthType switch
            {
                WebAuthenticationTypes.PowerBI => true,
                WebAuthenticationTypes.AzureSaaS => true,
                WebAuthenticationTypes.FormsIbcCamPassport => true,
                WebAuthenticationTypes.AzureAppRegistration => true,
                WebAuthenticationTypes.Qlik => true,
                WebAuthenticationTypes.Britevio => true,
                WebAuthenticationTypes.AwsCognito => true,
                _ => false
            };

        /// <summary>
        /// True for the types served by the WebView2 control. Every other type uses the WPF
        /// WebBrowser, which the MSHTML document reading in CheckSamlCode and the cookie APIs in
        /// GetCookieData depend on.
        /// </summary>
        private bool UseWebBrowser2 =>
            AuthType switch
            {
                WebAuthenticationTypes.PowerBI => true,
                WebAuthenticationTypes.FormsBern => true,
                WebAuthenticationTypes.Britevio => true,
                WebAuthenticationTypes.OAuth => true,
                WebAuthenticationTypes.Dorrilia => true,
                WebAuthenticationTypes.AwsCognito => true,
                WebAuthenticationTypes.Qlik => true,
                _ => false
            };

        /// <summary>
        /// Britevio cookie mode applies only when Connection is the concrete Data.Connection of
        /// Britevio type with Cookies authentication. Any other Connection, including null, uses
        /// the OAuth token flow.
        /// </summary>
        private bool BritevioUseBrowserCookies =>
            Connection is TalmeVio.Data.Connection conn
            && conn.Type == ConnectionType.Britevio
            && conn.AuthenticationType == TalmeVio.Data.AuthenticationTypes.Cookies;

        /// <summary>
        /// The order matters: the forced-prompt exit comes first, then the visible control is
        /// chosen, then the WebView2 environment is created, and only then are filters and handlers
        /// attached. CoreWebView2 must exist before AddWebResourceRequestedFilter or the cookie
        /// manager can be used. The type-specific starter runs last and only sets the start URL;
        /// every result arrives later through events.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!DataAccessAuthenticationChecker.ForcePromptOverride && ForcePrompt && !SupportsForcedPrompt)
            {
                // The close is queued on the dispatcher, and the method returns without creating a
                // browser environment or navigating.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    DialogResult = false;
                    Close();
                });
                return;
            }

            webBrowser.Visibility = UseWebBrowser2 ? Visibility.Collapsed : Visibility.Visible;
            webBrowser2.Visibility = UseWebBrowser2 ? Visibility.Visible : Visibility.Collapsed;
            if (UseWebBrowser2)
            {
                // WebView2 profile data is kept in an "Edge" folder under the configured
                // ChromiumPath, so cookies persist between windows that share that folder.
                string path = Path.Combine(ServiceProvider.Current.GetInstance<string>("ChromiumPath"), "Edge");
                var options = ServiceProvider.Current.GetInstance<CoreWebView2EnvironmentOptions>();
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(userDataFolder: path, options: options);
                try
                {
                    // A failure here is only logged, and the method goes on to the handler and
                    // navigation setup below.
                    await webBrowser2.EnsureCoreWebView2Async(env);
                    WebViewUtils.OnAfterEnsureCoreWebView2Async(webBrowser2.CoreWebView2);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in WebAuthentication.Window_Loaded");
                }

                switch (AuthType)
                {
                    case WebAuthenticationTypes.AwsCognito:
                    case WebAuthenticationTypes.OAuth:
                        // The trailing "*" matches any path or query under the default redirect
                        // URI. Document requests there raise WebResourceRequested as soon as the
                        // browser asks for the redirect, before that navigation completes.
                        webBrowser2.CoreWebView2.AddWebResourceRequestedFilter(
                            ActiveDirectoryBroker.OAuthDefaultRedirectUri + "*",
                            CoreWebView2WebResourceContext.Document);
                        webBrowser2.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
                        break; 
                }

                // Attached for every WebView2 type, but CoreWebView2_WebResourceResponseReceived
                // acts only for FormsBern and Britevio cookie mode.
                webBrowser2.CoreWebView2.WebResourceResponseReceived += CoreWebView2_WebResourceResponseReceived;
            }

            switch (AuthType)
            {
                case WebAuthenticationTypes.AzureOAuth:
                    GetEndpointAuthorizationCode();
                    break;
                case WebAuthenticationTypes.FormsBern:
                    GetFormsResponse();
                    break;
                case WebAuthenticationTypes.FormsSaml2:
                    GetSamlResponse();
                    break;
                case WebAuthenticationTypes.FormsTalmeVio:
                    GetTalmeVioResponse();
                    break;
                case WebAuthenticationTypes.FormsIbcCamPassport:
                    GetIbmCamPassportResponse();
                    break;
                case WebAuthenticationTypes.Britevio:
                    GetBritevioResponse();
                    break;
                case WebAuthenticationTypes.Qlik:
                    GetQlikAuthorizationCode(DataAccessAuthenticationChecker.GetScopes(ConnectionType.QlikSense));
                    break;
                case WebAuthenticationTypes.Dorrilia:
                    // The universal-login setting decides between the OAuth code flow and the
                    // Dorrilia token/info page flow. WebBrowser_Navigated makes the same choice
                    // when reading the result.
                    if (_ctx.Settings.DorriliaSettings.UseUniversalLogin)
                    {
                        //This normal OAuth.
                        GetOAuthResponse();
                    }
                    else
                    {
                        //This is the legacy Dorrilia type which returns a access token.
                        GetDorriliaResponse();
                    }
                    break;
                case WebAuthenticationTypes.AwsCognito:
                //Hybrid and original cases have the same behaviour.
                case WebAuthenticationTypes.OAuth:
                    GetOAuthResponse();
                    break;
                case WebAuthenticationTypes.PowerBI:
                    GetPowerBIAuthorizationCode();
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Although the request filter is added for both OAuth and AwsCognito, only AwsCognito
        /// reads the redirect here. OAuth redirects are read when navigation completes.
        /// </summary>
        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            switch (AuthType)
            {
                case WebAuthenticationTypes.AwsCognito:
                    Uri uri = new Uri(e.Request.Uri);

                    CheckOAuthAccessToken(uri);
                    break;
            }
        }

        private void CoreWebView2_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            switch (AuthType)
            {
                case WebAuthenticationTypes.FormsBern:
                    if (!string.IsNullOrEmpty(RequiredHeader))
                    {
                        // FirstOrDefault over key/value pairs returns a default pair with a null
                        // Value when the header is absent. So each later response without the
                        // header resets _lastRequiredHeader to null, and CheckFormsAuthCode sees
                        // only the most recent response.
                        KeyValuePair<string, string> header = e.Response.Headers.FirstOrDefault(kv => kv.Key.ToLower() == RequiredHeader.ToLower());
                        _lastRequiredHeader = header.Value;
                    }
                    break;
                case WebAuthenticationTypes.Britevio:
                    if (BritevioUseBrowserCookies)
                    {
                        BritevioWebResourceResponseReceived(e);
                    }
                    break;
            }
        }

        /// <summary>
        /// Result check for the types on the WPF WebBrowser. The AzureOAuth, SAML and CAM passport
        /// checks run after each completed navigation.
        /// </summary>
        private void WebBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            switch (AuthType)
            {
                case WebAuthenticationTypes.AzureOAuth:
                    CheckAzureAuthCode(e);
                    break;
                case WebAuthenticationTypes.FormsSaml2:
                    CheckSamlCode(e);
                    break;
                case WebAuthenticationTypes.FormsIbcCamPassport:
                    CheckIbmCamCode(e);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Result check for the WebView2 types, run after each completed navigation. Any exception,
        /// including a state mismatch thrown by CheckAuthCode, is logged and shown in a message
        /// box, and the window stays open.
        /// </summary>
        private async void WebBrowser_Navigated(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                _logger.Verbose("WebBrowser_Navigated to {url}", webBrowser2.Source.ToString());

                //The important behaviour here is allowing webBrowser2 to load a second uri in the browser
                //so that it can obtain the login cookies, without checking the auth code from the first
                switch (AuthType)
                {
                    case WebAuthenticationTypes.FormsBern:
                        // CheckFormsAuthCode is async void and is not awaited, so SaveCookies
                        // starts while its cookie read may still be pending.
                        CheckFormsAuthCode(webBrowser2.Source, e);
                        // Runs after every FormsBern navigation, not just the Endpoint page, so
                        // cookies set on intermediate login pages are cached as well.
                        await SaveCookies(webBrowser2.Source.ToString());
                        break;
                    case WebAuthenticationTypes.Britevio:
                        if (BritevioUseBrowserCookies)
                        {
                            // In Britevio cookie mode the login is detected through the isLoggedIn
                            // response, not through navigation.
                            break;
                        }
                        CheckOAuthAccessToken(webBrowser2.Source);
                        break;
                    case WebAuthenticationTypes.Qlik:
                        // Passing GetQlikAccessToken makes CheckAuthCode exchange the code at the
                        // Qlik endpoint with the same fixed redirect URI.
                        CheckQlikAuthCode(webBrowser2.Source, GetQlikAccessToken);
                        break;
                    case WebAuthenticationTypes.Dorrilia:
                        if (_ctx.Settings.DorriliaSettings.UseUniversalLogin)
                        {
                            CheckOAuthAccessToken(webBrowser2.Source);
                        }
                        else
                        {
                            await CheckDorriliaAccessToken(webBrowser2.Source, e);
                        }

                        // The cookie fallback runs only while no result has been decided yet. If
                        // CheckOAuthAccessToken or CheckDorriliaAccessToken has already closed the
                        // dialog, DialogResult is no longer null and this block is skipped.
                        if (DialogResult == null && webBrowser2.Source.Host.EndsWith(".dorrilia.com", StringComparison.OrdinalIgnoreCase))
                        {
                            //Sometimes webresourecerequested and webresourceresponserecieived do not get an oauth return from the broker within an iframe
                            //We can still find the access token, however, in the cookies.
                            try
                            {

                                // Reads the cookies for the current page and takes the value of
                                // the first cookie named "att" as the access token. A failure here
                                // is logged only, and the window stays open.
                                var cookies = await webBrowser2.CoreWebView2.CookieManager.GetCookiesAsync(webBrowser2.Source.ToString());
                                var attentionCookie = cookies.FirstOrDefault(a => a.Name == "att");
                                if (attentionCookie?.Value != null)
                                {
                                    AccessToken = attentionCookie.Value;
                                    DialogResult = true;
                                    Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Error sniffing cookies in dorrilia.com");
                            }
                        }
                        break;
                    case WebAuthenticationTypes.AwsCognito:
                    case WebAuthenticationTypes.OAuth:
                        CheckOAuthAccessToken(webBrowser2.Source);
                        break;
                    case WebAuthenticationTypes.PowerBI:
                        // PowerBI codes are exchanged by GetOAuthAccessToken, which builds a token
                        // request on the Active Directory authority with no client secret.
                        CheckPowerBIAuthCode(webBrowser2.Source, GetOAuthAccessToken);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in WebBrowser_Navigated");
                ex.MessageBox();
            }
        }
        
        private void GetQlikAuthorizationCode(params string[] scopes)
        {
            string qlikClientId = ActiveDirectoryAuthentication.GetQlikClientInfo(new (Endpoint)).Item1;
            string scopesString = Uri.EscapeDataString(string.Join(" ", scopes));

            string endpoint = Endpoint;
            if (!endpoint.EndsWith("/"))
            {
                endpoint += "/";
            }

            AuthState = Guid.NewGuid().ToString();
            string source = endpoint + $"oauth/authorize?response_type=code&response_mode=query&client_id={qlikClientId}&scope={scopesString}&redirect_uri={QlikRedirectUri}&state={AuthState}";
            if (ForcePrompt)
            {
                source += "&prompt=login";
            }

            webBrowser2.Source = new Uri(source);
        }

        /// <summary>
        /// Only the two redirect pages listed here reach CheckAuthCode: the TalmeVio PowerBI token
        /// page and the desktop redirect used by GetAuthorizationCode. All other navigations,
        /// including the sign-in pages themselves, are ignored.
        /// </summary>
        private void CheckPowerBIAuthCode(Uri uri, Func<Uri, string, string> convertCodeToToken)
        {
            if ((uri.Host == "www.talmevio.com" && uri.LocalPath == "/getpowerbitoken")
                || (uri.Host == "login.live.com" && uri.LocalPath == "/oauth20_desktop.srf"))
            {
                CheckAuthCode(uri, convertCodeToToken);
            }
        }

        private void CheckQlikAuthCode(Uri uri, Func<Uri, string, string> convertCodeToToken)
        {
            // Only the page named by QlikRedirectUri is checked. Any other Qlik page is ignored,
            // so its query parameters cannot end the login.
            if ((uri.Host == "www.talmevio.com" && uri.LocalPath == "/getqliktoken.html"))
            {
                CheckAuthCode(uri, convertCodeToToken);
            }
        }

        /// <summary>
        /// Ends the login from a redirect query in one of three ways: a code that is exchanged
        /// through convertCodeToToken, an error value, or neither. All three close the window. A
        /// state mismatch instead throws to the caller and leaves the window open. The error and
        /// no-code cases throw and catch in place, which gives the stored Exception a stack trace
        /// before it is logged.
        /// </summary>
        private void CheckAuthCode(Uri uri, Func<Uri, string, string> convertCodeToToken)
        {
            NameValueCollection queryString = HttpUtility.ParseQueryString(uri.Query);

            // The state is only checked when this dialog has generated one. The Qlik, OAuth and
            // Britevio paths set AuthState; the PowerBI path does not.
            if (AuthState != null && queryString["state"] != AuthState)
            {
                throw new InvalidOperationException("Unable to authenticate, State parameter is invalid");
            }

            if (queryString["code"] != null)
            {
                AuthCode = queryString["code"];

                // The active browser is hidden while the code is exchanged and shown again only if
                // the exchange throws. The exchange runs synchronously on the UI thread.
                UIElement ctrl = UseWebBrowser2 ? webBrowser2 : (UIElement)webBrowser;
                try
                {
                    ctrl.Visibility = Visibility.Hidden;
                    // Whatever convertCodeToToken throws, including the nonce failure from
                    // GetOAuthAccessToken, ends up in the catch below and closes the window with
                    // false.
                    AccessToken = convertCodeToToken(uri, AuthCode);
                    DialogResult = true;
                    Close();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in CheckAuthCode with code.");
                    ctrl.Visibility = Visibility.Visible;
                    Exception = ex;
                    DialogResult = false;
                    Close();
                }
            }
            else if (queryString["error"] != null)
            {
                // HttpUtility decodes the values. For example,
                // "?error=access_denied&error_description=User+cancelled" gives "Error:
                // access_denied", then a new line and "Description: User cancelled". error_subcode
                // is added as a "Reason:" line only when present.
                string errorDesc = "Error: " + queryString["error"];
                if (queryString["error_subcode"] != null)
                    errorDesc += Environment.NewLine + "Reason: " + queryString["error_subcode"];
                if (queryString["error_description"] != null)
                    errorDesc += Environment.NewLine + "Description: " + queryString["error_description"];

                try
                {
                    throw new Exception(errorDesc);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in CheckAuthCode with error.");
                    Exception = ex;
                    DialogResult = false;
                    Close();
                }
            }
            else
            {
                try
                {
                    throw new Exception("Response does not contain a code.");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in CheckAuthCode.");
                    Exception = ex;
                    DialogResult = false;
                    Close();
                }
            }
        }

        /// <summary>
        /// The two overloads match different event signatures, and both only run CheckForFailPage.
        /// </summary>
        private void webBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            CheckForFailPage();
        }

        private void webBrowser_LoadCompleted(object sender, RoutedEventArgs e)
        {
            CheckForFailPage();
        }

        private void CheckForFailPage()
        {
            // With ForcePrompt the check is skipped, so a provider error page does not close a
            // forced login.
            if (ForcePrompt)
            {
                return;
            }
            switch (AuthType)
            {
                case WebAuthenticationTypes.PowerBI:
                case WebAuthenticationTypes.AzureSaaS:
                case WebAuthenticationTypes.AzureAppRegistration:
                    CheckForAzureFailPage();
                    break;
            }
        }

        /// <summary>
        /// Runs a script in the WPF WebBrowser that turns the page's $Config object into JSON. The
        /// window closes with false only when strErrorCode parses to a positive integer and pgid
        /// contains "error", ignoring case. For example, strErrorCode "12" with pgid "ErrorPage"
        /// closes it, while "0" leaves it open. A page without $Config throws, and the empty catch
        /// ignores that.
        /// </summary>
        private void CheckForAzureFailPage()
        {
            try
            {
                // Script error dialogs are turned off around the eval, which fails on pages
                // without $Config, and turned back on in finally.
                HideScriptErrors(webBrowser, true);
                dynamic scriptReturn = webBrowser.InvokeScript("eval", "JSON.stringify($Config)");
                string json = scriptReturn as string;
                if (json != null)
                {
                    dynamic data = JsonConvert.DeserializeObject(json);
                    string error = data?.strErrorCode?.ToString();
                    string pgid = data?.pgid?.ToString();

                    if (error != null && pgid != null && int.TryParse(error, out int result) && result > 0 && pgid.Contains("error", StringComparison.OrdinalIgnoreCase))
                    {
                        DialogResult = false;
                        Close();
                    }
                }
            }
            catch { }
            finally
            {
                HideScriptErrors(webBrowser, false);
            }
        }

        private ActiveDirectoryAuthentication _adBroker;

        /// <summary>
        /// The broker is resolved once from the service provider on first use and reused for the
        /// life of this window.
        /// </summary>
        private TalmeVio.Identity.ActiveDirectoryAuthentication ActiveDirectoryBroker => _adBroker ??= ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();
        
        private string GetQlikAccessToken(Uri uri, string authorizationCode)
        {
            // The redirect URI must be the same QlikRedirectUri sent in the authorize request.
            return ActiveDirectoryBroker.GetQlikAccessToken(Endpoint, QlikRedirectUri, authorizationCode);
        }

        private void GetPowerBIAuthorizationCode()
        {
            GetAuthorizationCode(TalmeVio.Controller.PowerBIController.ApplicationIDScopes);
        }

        /// <summary>
        /// Builds a v2.0 authorize URL on the broker's Authority. The path is appended with no
        /// separator, so Authority must end with "/". No state or nonce is generated here, so
        /// CheckAuthCode skips its state check for this flow. The redirect is the desktop redirect
        /// that CheckPowerBIAuthCode watches for.
        /// </summary>
        private void GetAuthorizationCode(IEnumerable<string> scopes)
        {
            string scopesString = Uri.EscapeDataString(string.Join(" ", scopes));

            string source = ActiveDirectoryBroker.Authority + @"oauth2/v2.0/authorize?response_type=code&response_mode=query&client_id=00000000-0000-0000-0000-000000000000&scope="
                + scopesString + "&redirect_uri=https://login.live.com/oauth20_desktop.srf";

            if (ForcePrompt)
            {
                source += "&prompt=login";
            }

            webBrowser2.Source = new Uri(source);
        }

        private void GetEndpointAuthorizationCode()
        {
            // AzureOAuth only opens Endpoint. CheckAzureAuthCode then waits for a navigation whose
            // query carries authToken.
            webBrowser.Navigate(Endpoint); 
        }

        private void CheckAzureAuthCode(NavigationEventArgs e)
        {
            // Navigations without authToken are ignored. This flow has no error branch, so a
            // failed sign-in just leaves the window open.
            NameValueCollection queryString = HttpUtility.ParseQueryString(e.Uri.Query);

            if (queryString["authToken"] != null)
            {
                AuthCode = queryString["authToken"];
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Static, so it empties the cache that every WebAuthentication instance in the process
        /// shares.
        /// </summary>
        public static void ClearFormsCookies() => _lastFormCookies?.Clear();
        /// <summary>
        /// Filled by SaveCookies and replayed by TryAddFormCookies. Being static, it survives after
        /// the window closes and is reused by the next FormsBern login until ClearFormsCookies
        /// runs.
        /// </summary>
        private static List<CoreWebView2Cookie> _lastFormCookies;
        /// <summary>
        /// Value of RequiredHeader from the most recent WebView2 response, or null when that
        /// response lacked it.
        /// </summary>
        private string _lastRequiredHeader;

        private void GetFormsResponse()
        {
            webBrowser2.Source = new Uri(Endpoint);
           
        }

        /// <summary>
        /// Runs when each FormsBern navigation starts. It does nothing until a cache exists and
        /// RememberCookiesForFormsLogon is on, and it adds or updates cookies without removing any.
        /// </summary>
        private void TryAddFormCookies()
        {
            if (_lastFormCookies != null && _ctx.Settings.RememberCookiesForFormsLogon)
            {
                foreach (var cookie in _lastFormCookies)
                {
                    webBrowser2.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
                }
            }
        }

        /// <summary>
        /// Completes only on the Endpoint page itself, compared after NormaliseUri. If
        /// RequiredHeader is set but the last response lacked it, the method waits for a later
        /// navigation. All cookies for the page are joined with ";" and no space, for example
        /// "a=1;b=2". A page with zero cookies leaves the window open.
        /// </summary>
        private async void CheckFormsAuthCode(Uri source, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (NormaliseUri(source) == NormaliseUri(Endpoint))
            {
                if (!string.IsNullOrEmpty(RequiredHeader) && string.IsNullOrEmpty(_lastRequiredHeader))
                {
                    return;
                }

                List<CoreWebView2Cookie> cookies = await webBrowser2.CoreWebView2.CookieManager.GetCookiesAsync(source.ToString());

                if (cookies.Count > 0)
                {
                    AuthCode = string.Join(";", cookies.Select(cookie => $"{cookie.Name}={cookie.Value}"));
                    DialogResult = true;
                    Close();
                }
            }
        }

        /// <summary>
        /// Merges the page's cookies into the static cache when RememberCookiesForFormsLogon is on.
        /// A cached cookie with the same domain, name and path but a different value is removed
        /// before the new one is added.
        /// </summary>
        private async Task SaveCookies(string source)
        {
            if (_ctx.Settings.RememberCookiesForFormsLogon)
            {
                var cookies = await webBrowser2.CoreWebView2.CookieManager.GetCookiesAsync(source);

                if (_lastFormCookies == null)
                {
                    _lastFormCookies = new List<CoreWebView2Cookie>();
                }
                foreach (var cookie in cookies)
                {
                    var cookieInCache = _lastFormCookies.FirstOrDefault(cc => cc.Domain == cookie.Domain && cc.Name == cookie.Name && cc.Path == cookie.Path);
                    if (cookieInCache != null && cookieInCache.Value != cookie.Value)
                    {
                        _lastFormCookies.Remove(cookieInCache);
                    }
                    _lastFormCookies.Add(cookie);
                }
            }
        }

        /// <summary>
        /// Drops the query and fragment before the string overload runs.
        /// </summary>
        private string NormaliseUri(Uri uri) => NormaliseUri(uri.GetLeftPart(UriPartial.Path));
        
        private string NormaliseUri(string uri) => uri.Replace("default.aspx", "").TrimEnd('/').ToLower();

        /// <summary>
        /// Looks through the first form of the current MSHTML document for an input named
        /// samlresponse, ignoring case, and decodes its defaultValue from base64 as UTF-8. The
        /// argument is never read, which lets webBrowser_Navigating pass null.
        /// </summary>
        private void CheckSamlCode(NavigationEventArgs e)
        {
            HTMLDocument doc = webBrowser.Document as HTMLDocument;
            if (doc != null && doc.forms.length > 0)
            {
                HTMLFormElement form = doc.forms.item(0) as HTMLFormElement;

                if (form != null)
                {
                    foreach (dynamic ele in form.elements)
                    {
                        HTMLInputElement ipe = ele as HTMLInputElement;
                        if (ipe != null)
                        {
                            if(ipe.name?.ToLower() == "samlresponse")
                            {
                                AuthCode = ipe.defaultValue;

                                // A value that is not valid base64 makes Convert.FromBase64String
                                // throw from inside the navigation handler.
                                byte[] data = Convert.FromBase64String(AuthCode);
                                SamlResponse = Encoding.UTF8.GetString(data);
                                DialogResult = true;
                                Close();
                            }
                        }
                    }
                }
            }
        }

        private void GetSamlResponse()
        {
            webBrowser.Navigate(Endpoint);
        }
        
        /// <summary>
        /// Base URL used both for polling the auth package and for the Auth.aspx page opened in the
        /// system browser. Trailing slashes are trimmed only for the page URL.
        /// </summary>
        public string TalmeVioServer { get; set; }
        public string AuthPackage { get; private set; }

        /// <summary>
        /// Write-only. True minimises the window, and false leaves the window state unchanged.
        /// </summary>
        public bool StartMinimised
        {
            set
            {
                if (value)
                {
                    this.WindowState = WindowState.Minimized;
                }
            }
        }

        /// <summary>
        /// Static and generated once per process as a GUID without dashes, 32 hex characters, so
        /// later TalmeVio logins in the same process ask the server for the same package id.
        /// </summary>
        private static string _brokerID;
        /// <summary>
        /// Created with a two-minute timeout for the system-browser wait. BrokerCancelButton_Click
        /// can cancel it earlier.
        /// </summary>
        private CancellationTokenSource _cancelTalmeVioAuth;
        
        /// <summary>
        /// Shows the broker controls and hides the browser, then asks the repository for a package
        /// under _brokerID. If there is none yet, it opens the server's Auth.aspx page for that id
        /// in the system browser and waits for the package. DialogResult is true only when a
        /// non-empty package arrives. The window is restored to Normal only when a new broker id is
        /// made or a browser login is needed.
        /// </summary>
        private async void GetTalmeVioResponse()
        {
            _talmevioBrokerControls.Visibility = Visibility.Visible;
            webBrowser.Visibility = Visibility.Hidden;
            if (string.IsNullOrEmpty(_brokerID))
            {
                _brokerID = Guid.NewGuid().ToString().Replace("-", "");
                WindowState = WindowState.Normal;
            }
            string package = await _ctx.Repository.GetAuthPackageAsync(TalmeVioServer, _brokerID);
            if (string.IsNullOrEmpty(package))
            {
                WindowState = WindowState.Normal;
                TalmeVio.ProcessExtensions.TryOpenWebsite(TalmeVioServer.TrimEnd('/') + "/WebForm/Auth.aspx?id=" + _brokerID);
                using (_cancelTalmeVioAuth = new CancellationTokenSource(TimeSpan.FromMinutes(2.0)))
                {
                    package = await GetAuthToken(TalmeVioServer, _brokerID);
                }
            }
            AuthPackage = package;
            DialogResult = !string.IsNullOrEmpty(package);
            Close();
        }

        /// <summary>
        /// Polls the repository on a thread-pool thread, sleeping 100 ms after each empty reply,
        /// until a package arrives or the token is cancelled. With the two-minute timeout that is
        /// roughly 1200 polls at most, plus the time each call takes, and an empty result comes
        /// back on timeout or cancel.
        /// </summary>
        private async Task<string> GetAuthToken(string server, string brokerid)
        {
           return await Task.Run(() => 
           {
               string json = "";
               do
               {
                   json = _ctx.Repository.GetAuthPackage(server, brokerid);
                   if (string.IsNullOrEmpty(json))
                       Thread.Sleep(100);

               } while (string.IsNullOrEmpty(json) && !_cancelTalmeVioAuth.IsCancellationRequested);

               return json;
           });
        }

        private void BrokerCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The source is null until the first system-browser wait starts, so clicking before
            // that does nothing.
            if (_cancelTalmeVioAuth != null)
            {
                _cancelTalmeVioAuth.Cancel();
            }
        }

        //https://dev.ibm.com/api/catalog/ibm-planning-analytics-rest-api-reference/section/initial-steps/WebService-Connector-with-CAM

        private void GetIbmCamPassportResponse()
        {
            // With ForcePrompt, cam_passport is cleared in the WinINet cookie store by writing it
            // with an already-expired date, once as a plain cookie and once with the HttpOnly
            // flag. Otherwise an existing cookie ends the login at once without showing the page.
            // After navigating, a one-second timer polls for the cookie as well as the Navigated
            // handler.
            Uri uri = new Uri(Endpoint);
            string url = uri.ToString();
            if (ForcePrompt)
            {
                InternetSetCookieEx(url, "cam_passport", ";path=/;expires=Mon, 01 Jan 0001 00:00:00 GMT", 0, IntPtr.Zero);
                InternetSetCookieEx(url, "cam_passport", ";path=/;expires=Mon, 01 Jan 0001 00:00:00 GMT", INTERNET_COOKIE_HTTPONLY, IntPtr.Zero);
            }
            else if (TryGetCookieAndClose(uri, "cam_passport")) //sometimes we dont want to ask the user to authenticate
            {
                return;
            }
            webBrowser.Navigate(Endpoint);
            
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Tick += CheckIbmCamCode;
            _dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            _dispatcherTimer.Start();
        }
               
        /// <summary>
        /// WinINet flag that makes the cookie calls include HttpOnly cookies.
        /// </summary>
        const int INTERNET_COOKIE_HTTPONLY = 0x00002000;
        /// <summary>
        /// Once-only close guard shared by TryGetCookieAndClose and GetBritevioSession. The timer,
        /// navigations and repeated isLoggedIn responses can all find the cookie, but only the
        /// first sets DialogResult and closes.
        /// </summary>
        private bool _closedWindowForCookie;

        /// <summary>
        /// pcchCookieData passes the buffer size in and the length written out.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool InternetGetCookieEx(string pchURL, string pchCookieName, StringBuilder pchCookieData, ref uint pcchCookieData, int dwFlags, IntPtr lpReserved);

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool InternetSetCookieEx(string pchURL, string pchCookieName, string pchCookieData, uint dwFlags, [In] IntPtr lpReserved);

        private void CheckIbmCamCode(object sender, EventArgs e)
        {
            // The timer tick checks the current WPF WebBrowser page, and only when it has a
            // non-empty address.
            if (webBrowser.Source?.AbsoluteUri.IsNullOrEmpty() == false)
            {
                CheckIbmCamCode(new Uri(webBrowser.Source.AbsoluteUri));
            }
        }

        private void CheckIbmCamCode(NavigationEventArgs e)
        {
            CheckIbmCamCode(e.Uri);
        }

        private void CheckIbmCamCode(Uri uri)
        {
            TryGetCookieAndClose(uri, "cam_passport");
        }

        /// <summary>
        /// Cookie mode opens Endpoint directly and relies on the isLoggedIn response. Otherwise the
        /// broker builds an authorize URL with response type "token" and returns AuthState and
        /// Nonce, and CheckOAuthAccessToken reads the token from the returned URL fragment.
        /// </summary>
        private void GetBritevioResponse()
        {
            string source;
            if (BritevioUseBrowserCookies)
            {
                source = Endpoint;
            }
            else
            {
                ActiveDirectoryAuthentication adb = ActiveDirectoryBroker;
                AuthenticationRequest req = adb.GetBritevioAuthenticationRequest(Connection, ActiveDirectoryAuthentication.EndpointTypes.Authorize);
                source = adb.GetOAuthAuthorizeUrl(req, "token", ForcePrompt, out AuthState, out Nonce);
            }

            webBrowser2.Source = new Uri(source);
        }

        /// <summary>
        /// The response type comes from the connection's OAuth configuration. The redirect URI is
        /// replaced with the broker default for every type except Dorrilia, and GetOAuthAccessToken
        /// applies the same rule so the two requests match. State, nonce and code verifier are kept
        /// for the exchange.
        /// </summary>
        private void GetOAuthResponse()
        {
            IOAuthConfiguration oAuthConfig = ServiceProvider.Current.GetInstance<DataEngine>().GetOAuthConfig(Connection);
            AuthenticationRequest req = AuthenticationRequest.FromOAuthConfig(oAuthConfig, ActiveDirectoryAuthentication.EndpointTypes.Authorize);
            if (UseDefaultRedirect)
            {
                req.RedirectUri = ActiveDirectoryBroker.OAuthDefaultRedirectUri;
            }
            string source = ActiveDirectoryBroker.GetOAuthAuthorizeUrl(req, oAuthConfig.ResponseType, ForcePrompt, out AuthState, out Nonce, out CodeVerifier);

            webBrowser2.Source = new Uri(source);
        }

        /// <summary>
        /// The checks run in order: an access_token in the URL fragment wins, then an id_token in
        /// the fragment, and only then a code or error in the query from the allowed hosts. For
        /// example, "#access_token=abc&amp;token_type=Bearer" sets AccessToken to "abc" and closes
        /// with true. A URL matching none of these is ignored.
        /// </summary>
        private void CheckOAuthAccessToken(Uri source)
        {
            // A code or error in the query is only accepted from the redirect hosts, or from
            // Dorrilia's login-end page. This stops query parameters on the provider's own pages
            // from ending the login.
            bool IsCodeUri()
            {
                if (source.Host.Equals("www.talmevio.com", StringComparison.OrdinalIgnoreCase)
                    || source.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (AuthType == WebAuthenticationTypes.Dorrilia && source.LocalPath.EndsWith("login-end.html"))
                {
                    return true;
                }

                return false;
            }

            bool QueryHasOAuthReturnInfo(Uri uri)
            {
                NameValueCollection queryString = HttpUtility.ParseQueryString(uri.Query);
                return queryString["code"] != null || queryString["error"] != null;
            }

            if (source.Fragment.Contains("access_token="))
            {
                NameValueCollection queryString = HttpUtility.ParseQueryString(source.Fragment.TrimStart('#'));

                AccessToken = queryString["access_token"];
                DialogResult = true;
                Close();
            }
            else if (source.Fragment.Contains("id_token="))
            {
                NameValueCollection queryString = HttpUtility.ParseQueryString(source.Fragment.TrimStart('#'));

                AccessToken = queryString["id_token"];
                DialogResult = true;
                Close();
            }
            else if (IsCodeUri() && QueryHasOAuthReturnInfo(source))
            {
                CheckAuthCode(source, GetOAuthAccessToken);
            }
        }

        /// <summary>
        /// Builds the token request for the type, exchanges the code, checks the nonce, and returns
        /// one field. For OAuth, AwsCognito and Dorrilia the configured TokenType chooses it:
        /// "access_token" or "id_token" return that token, and any other value returns the whole
        /// tokenInfo serialised as JSON. An exception thrown here is caught by CheckAuthCode.
        /// </summary>
        private string GetOAuthAccessToken(Uri uri, string authorizationCode)
        {
            AuthenticationRequest req;
            string tokenReturned;
            switch (AuthType)
            {
                case WebAuthenticationTypes.Britevio:
                    req = ActiveDirectoryBroker.GetBritevioAuthenticationRequest(Connection, ActiveDirectoryAuthentication.EndpointTypes.Token);
                    tokenReturned = "access_token";
                    break;
                case WebAuthenticationTypes.PowerBI:
                    // Token endpoint built on the same Authority as the PowerBI authorize URL.
                    req = ActiveDirectoryBroker.CreateAuthRequest(ActiveDirectoryBroker.Authority + @"oauth2/v2.0/token", null, null, null);
                    req.ClientSecret = null; //No client password for powerbi
                    tokenReturned = "access_token";
                    break;
                case WebAuthenticationTypes.AwsCognito:
                case WebAuthenticationTypes.OAuth:
                case WebAuthenticationTypes.Dorrilia:
                    IOAuthConfiguration oAuthConfig = ServiceProvider.Current.GetInstance<DataEngine>().GetOAuthConfig(Connection);
                    req = AuthenticationRequest.FromOAuthConfig(oAuthConfig, ActiveDirectoryAuthentication.EndpointTypes.Token);

                    if (UseDefaultRedirect)
                    {
                        req.RedirectUri = ActiveDirectoryBroker.OAuthDefaultRedirectUri;
                    }

                    if (AuthType == WebAuthenticationTypes.Dorrilia)
                    {
                        // For Dorrilia, the token request is sent with X-AUTH-TOKEN set to "true".
                        req.Headers = new Dictionary<string, string>
                        {
                            { "X-AUTH-TOKEN", "true" }
                        };

                        // For Dorrilia, a client_id in the redirect query overrides the configured
                        // one, and the configured client name is cleared.
                        if (!uri.Query.IsNullOrEmpty())
                        {
                            string clientId = System.Web.HttpUtility.ParseQueryString(uri.Query).Get("client_id");
                            if (!clientId.IsNullOrEmpty())
                            {
                                req.ClientID = clientId;
                                req.ClientName = null; //clear any configured property to ensure it cannot muck it up.
                            }
                        }
                    }

                    tokenReturned = oAuthConfig.TokenType;
                    break;
                default:
                    throw new NotImplementedException();
            }

            // CodeVerifier is null for the Britevio and PowerBI flows, because only
            // GetOAuthResponse sets it.
            TalmeVio.Identity.OAuthTokenInfo tokenInfo = ActiveDirectoryBroker.GetOAuthToken(req, authorizationCode, CodeVerifier);

            // The nonce is only checked when one was generated, an ID token came back, and the
            // type is not Dorrilia.
            if (ValidateNonce && tokenInfo.IdToken != null && Nonce != null)
            {
                JwtSecurityToken nonceCheck = new JwtSecurityToken(tokenInfo.IdToken);
                // A token without a nonce claim gives null here, which never equals the stored
                // Nonce, so the check fails.
                string nonceClaim = nonceCheck.Claims.FirstOrDefault(x => x.Type == "nonce")?.Value;
                if (nonceClaim != Nonce)
                {
                    throw new InvalidOperationException("Unable to authenticate, invalid nonce recieved in token.");
                }
            }

            switch (tokenReturned)
            {
                case "access_token":
                    return tokenInfo.AccessToken;

                case "id_token":
                    return tokenInfo.IdToken;

                default:
                    return JsonConvert.SerializeObject(tokenInfo);
            }
        }
        
        /// <summary>
        /// Britevio cookie mode treats a 200 response to a request URL ending in "/isLoggedIn" as a
        /// signed-in session. Any other status is ignored, and the cookie read is dispatched to the
        /// browser's UI thread.
        /// </summary>
        private void BritevioWebResourceResponseReceived(CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            if (e.Request.Uri.EndsWith("/isLoggedIn"))
            {
                if (e.Response.StatusCode == 200)
                {
                    webBrowser2.Dispatcher.Invoke(GetBritevioSession);
                }
            }
        }

        //This is here just in case cookies were not passed with isLogin call
        private async Task GetBritevioSession()
        {
            List<CoreWebView2Cookie> cookies = await webBrowser2.CoreWebView2.CookieManager.GetCookiesAsync(Endpoint);
            // A cookie whose name starts with "JSESSIONID_" marks a logged-in Britevio session. All
            // cookies for the endpoint are returned as a "name=value; name=value" string.
            if (cookies.Any(x => x.Name.StartsWith("JSESSIONID_")))
            {
                // For example, cookies "JSESSIONID_x=1" and "other=2" become "JSESSIONID_x=1;
                // other=2". AccessToken is updated even after the window has already been closed
                // by an earlier call.
                AccessToken = ToCookieString(cookies);
                // This uses the same once-only guard as TryGetCookieAndClose, because isLoggedIn
                // can return 200 more than once during one Britevio login.
                if (!_closedWindowForCookie)
                {
                    _closedWindowForCookie = true;
                    DialogResult = true;
                    Close();
                }
            }
        }

        private void GetDorriliaResponse()
        {
            _logger.Debug("Get Dorrilia response for {endpoint}", Endpoint);
            Uri source = new Uri(Endpoint.TrimEnd('/'));
            // For legacy Dorrilia login, the trailing slash is removed from the endpoint and
            // svcId=auth is added to its query.
            source = Net.UpdateQuery(source, q => q["svcId"] = "auth");

            webBrowser2.Source = source;
        }

        /// <summary>
        /// On the /token/info page, each script is tried in turn, and the first whose result
        /// deserialises without throwing supplies TokenInfo. That value is serialised back into
        /// AccessToken as JSON. If every script fails, or one yields null, an AggregateException
        /// holding the collected errors closes the window with false.
        /// </summary>
        private async Task CheckDorriliaAccessToken(Uri source, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (string.Equals(source.AbsolutePath, "/token/info", StringComparison.OrdinalIgnoreCase))
            {
                UIElement ctrl = UseWebBrowser2 ? webBrowser2 : (UIElement)webBrowser;
                try
                {
                    ctrl.Visibility = Visibility.Hidden;

                    //The response from this endpoint is stored in an unkown location.
                    //In the main interface it is read in a ugly way, but since the overall
                    //structure are static (e.g. the body element is always present),
                    //we will assume it is still work to sniff.
                    TokenInfoResponse response = null;

                    string[] scriptsToTry = new string[]
                    {
                        "document.body.innerText",
                        "document.querySelector(\"[role=textbox]\").innerText",
                        "document.querySelector(\"div[hidden=true]\").innerText"
                    };
                    List<Exception> exs = new List<Exception>();
                    foreach(string script in scriptsToTry)
                    {
                        try
                        {
                            // Break stops at the first script that does not throw, even if the
                            // result deserialises to null.
                            response = await JsonObjFromScript<TokenInfoResponse>(script);
                            break;
                        }
                        catch (Exception ex)
                        {
                            exs.Add(ex);
                        }
                    }

                    if (response == null)
                    {
                        throw new AggregateException("Exceptions while getting token using JsonObjFromScript.", exs);
                    }

                    TokenInfo info = response.tokenInfo;
                    _logger.Verbose("OAuth token expires at {expiresAt}.", info.expiresAt);
                    AccessToken = JsonConvert.SerializeObject(info);
                    DialogResult = true;
                    Close();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error getting dorrilia access token.");
                    ctrl.Visibility = Visibility.Visible;
                    Exception = ex;
                    DialogResult = false;
                    Close();
                }
            }
            else if (string.Equals(source.AbsolutePath, "/auth/api/1/error/display", StringComparison.OrdinalIgnoreCase))
            {
                var qp = HttpUtility.ParseQueryString(source.Query);
                string code = qp["code"];
                string msg = qp["msg"];
                _logger.Error("CheckDorriliaAccessToken recieved an error code {code}, message {msg}", code, msg);
            }

        }

        /// <summary>
        /// Joins cookies as a header string with "; " between them, for example "a=1; b=2".
        /// </summary>
        private string ToCookieString(IEnumerable<KeyValuePair<string, string>> cookies)
            => string.Join("; ", cookies.Select(cookie => cookie.Key + "=" + cookie.Value));
        
        private string ToCookieString(IEnumerable<CoreWebView2Cookie> cookies)
            => string.Join("; ", cookies.Select(cookie => cookie.Name + "=" + cookie.Value));

        /// <summary>
        /// Reads the named cookie through GetCookieData. An empty value counts as not found. A
        /// found value always overwrites AccessToken and returns true, but only the first find
        /// closes the window.
        /// </summary>
        private bool TryGetCookieAndClose(Uri uri, string cookieName)
        {
            string responseCookie = GetCookieData(uri, cookieName);
            if (!responseCookie.IsNullOrEmpty())
            {
                AccessToken = responseCookie;
                if (!_closedWindowForCookie)
                {
                    _closedWindowForCookie = true;
                    DialogResult = true;
                    Close();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// For SAML, the document is checked as the WPF WebBrowser starts leaving the current page,
        /// so a SAMLResponse form on that page is read before the next page replaces it.
        /// </summary>
        private void webBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (AuthType == WebAuthenticationTypes.FormsSaml2)
            {
                CheckSamlCode(null);
            }
        }

        private void webBrowser_Navigating(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Cached FormsBern cookies are put back before each navigation starts, so they go out
            // with that request.
            if (AuthType == WebAuthenticationTypes.FormsBern)
            {
                TryAddFormCookies();
            }
        }
        
        /// <summary>
        /// First tries Application.GetCookie, which gives "a=1; b=2" and no HttpOnly cookies, then
        /// WinINet with the HttpOnly flag. Splitting only at the first "=" keeps values intact, so
        /// "cam_passport=x=y" gives "x=y", and a name with no "=" gives "". It returns null when
        /// neither source has the cookie.
        /// </summary>
        private string GetCookieData(Uri uri, string cookieName)
        {
            string cookieString = null;
            try
            {
                // An exception from GetCookie, for example when no cookie exists for the URL, is
                // swallowed and the WinINet lookup runs next.
                cookieString = Application.GetCookie(uri);
            }
            catch { }
            if (cookieString != null)
            {
                IEnumerable<string[]> cookies = cookieString.TrimEnd(';').Split(';').Select(c => c.Split(new[] { '=' }, 2));
                foreach (var cookie in cookies)
                {
                    if (string.Equals(cookie[0].Trim(), cookieName, StringComparison.OrdinalIgnoreCase))
                    {
                        return cookie.Length == 1 ? "" : cookie[1];
                    }
                }
            }
            //Start of DLLImport stuff
            try
            {
                string url = uri.ToString();
                // The buffer holds 1024 characters. If the cookie needs more room, the call
                // returns false and the method returns null.
                uint size = 1024;
                StringBuilder strbCookieData = new StringBuilder((int)size);
                if (InternetGetCookieEx(url, cookieName, strbCookieData, ref size, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
                {
                    // The text after the first "=" is taken as the cookie value.
                    string[] data = strbCookieData.ToString().Split(new[] { '=' }, 2);
                    return data.Length == 1 ? "" : data[1];
                }
            }
            catch { }
            return null;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //This should ensure that the browser control is destroyed beforeany other controllers.
            //Webbrowser handles a call to Dispose twice correctly, so we should not need to worry about
            //anything called afterwards calling it again.
            webBrowser2.Dispose();

            if (_dispatcherTimer != null)
            {
                // The timer exists only for the CAM passport flow. Stopping it prevents ticks from
                // reading the browser after the window has closed.
                _dispatcherTimer.Stop();
            }
        }

        /// <summary>
        /// ExecuteScriptAsync returns the script result encoded as JSON, so a string such as
        /// {"tokenInfo":...} arrives wrapped in quotes with escaped inner quotes. Regex.Unescape
        /// removes the escapes and Trim('"') removes the outer quotes before deserialising. A
        /// result that is not JSON makes DeserializeObject throw, and CheckDorriliaAccessToken
        /// collects that error and tries the next script.
        /// </summary>
        private async Task<T> JsonObjFromScript<T>(string script)
        {
            _logger.Verbose("JsonObjFromScript running script {script}", script);
            string json = await webBrowser2.ExecuteScriptAsync(script);
            _logger.Verbose("JsonObjFromScript got json {json}", json);
            json = Regex.Unescape(json);
            json = json.Trim('"');
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
