/*
 * A login dialog's back end: it registers route handlers that the Vue front end calls to fill the
 * form, fetch the authentication configuration for an email, and log in by password or by single
 * sign-on. Both login paths write credentials onto the shared connection, check them with
 * dhl.DataEngine.TestConnectivity, store the resulting token and user name, then raise
 * LogInRequested. The SSO route relies on the configuration cached by
 * /getuserauthenticationconfig, so that route has to run first. Every handler answers with a JSON
 * string, and failures come back as an object with an error message.
 */
using Autofac;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Features;
using TalmeVio.Json;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.VueControllers;
using static TalmeVio.Data.UserAuthenticationConfiguration;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    /// <summary>
    /// A Vue controller used for logging into the application.
    /// </summary>
    public class DorriliaLoginVueController : TalmeVio.ViewModel.VueControllers.VueController
    {
        ConnectionVueController _connCtrl;                  //!< the reference to the connection controller for this dialog
        /// <summary>
        /// Filled by GetUserAuthenticationConfig; SSOLogin looks up the chosen endpoint in it, so
        /// it is null until that handler has run.
        /// </summary>
        UserAuthenticationConfiguration _config;
        /// <summary>
        /// May be null; InitForm copes with that, but the other handlers write to it without
        /// checking.
        /// </summary>
        Connection _conn;

        /// <summary>
        /// The event that is raised when the login operation is finished
        /// </summary>
        public EventHandler LogInRequested;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ctx">The application context</param>
        /// <param name="conn">The selected connection (if any)</param>
        public DorriliaLoginVueController(ApplicationContext ctx, Connection conn) : base(ctx, new VueController(ctx))
        {
            _conn = conn;

            // The child connection controller sees a collection holding only this connection, or
            // an empty one when none was passed in.
            var connections = new ConnectionCollection();
            if (_conn != null)
                connections.Add(_conn);
            var connCol = new ConnectionCollectionViewModel(dhl);
            connCol.SetConnections(connections, new RelationalConnectionCollection());

            _connCtrl = new ConnectionVueController(dhl, connCol);
            Controllers.Add(_connCtrl);

            // Add a handler for returning the user name, to initialise the form
            Handlers.Add("/initdorrilialogin", (VueHandlerParameters args) =>
            {
                return InitForm();
            });

            Handlers.Add("/getuserauthenticationconfig", (VueHandlerParameters args) =>
             {
                 return GetUserAuthenticationConfig(args.parms);
             });

            Handlers.Add("/passwordlogin", (VueHandlerParameters args) =>
            {
                return PasswordLogin(args.parms);
            });

            // Registered as asynchronous because SSO login waits for the authentication dialog to
            // close.
            AsyncHandlers.Add("/ssologin", (VueHandlerParameters args) =>
            {
                return SSOLogin(args.parms);
            });
        }

        // properties that hold dialog fields
        //--------------------------------------------------------------------------

        /// <summary>
        /// The user name
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// The password
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// True, if connecting using SSO.
        /// </summary>
        public bool UseSSO { get; set; }

        /// <summary>
        /// The SSO that was selected. This can be found using the query params sent to /ssologin.
        /// </summary>
        public SsoEndpoint SsoEndpoint { get; set; }

        //properties that hold the interface logic
        //--------------------------------------------------------------------------
        string InitForm()
        {
            // Prefers the connection's UserID, then the name saved for that connection. With no
            // connection the result is null, for example when _conn is null but a name was saved
            // earlier.
            string userName = _conn?.UserID ?? (_conn == null ? null : _connCtrl.GetSavedUserName(_conn));
            return JsonConvert.SerializeObject(new { defaultUserName = userName, useRedesign = UseRedesign() });
        }

        bool UseRedesign()
        {
            // Returns false when no feature service is available; otherwise the flag decides, with
            // true as the fallback value.
            var featureService = ServiceProvider.Current.GetInstance<LaunchDarklyFeatureService>();
            return featureService != null &&
                   featureService.GetBoolFeatureValue("xl3.ui.loginRedesign2025", true);
        }

        /// <summary>
        /// The token that is used to verify the log in was successful (passwordless)
        /// </summary>
        public string Token { get; private set; }

        string GetUserAuthenticationConfig(Dictionary<string, string> query)
        {
            Email = query["email"];
            // The email is written onto the connection before the configuration is requested for
            // it.
            _conn.Properties["ANA_EMAIL"] = Email;

            _config = dhl.DataEngine.GetUserAuthenticationConfig(_conn);

            return JsonConvert.SerializeObject(_config);
        }

        string PasswordLogin(Dictionary<string, string> query)
        {
            Email = query["email"];
            Password = query["password"];

            // The SSO endpoint is left unchanged here; only SSOLogin sets it.
            UseSSO = false;

            try
            {
                _conn.UserID = Email;
                _conn.Password = Password;
                _conn.RequiresPassword = new BoolVariable(true);
                _conn.AuthenticationType = AuthenticationTypes.UsernamePassword;
                // If this throws, the token and saved user name stay unchanged and LogInRequested
                // is not raised; the catch turns the exception message into the reply.
                dhl.DataEngine.TestConnectivity(_conn);
                Token = _conn.Properties["XL3_SECURITYTOKEN"];
                _connCtrl.SetSavedUserName(_conn, Email);
                InvokeLogInRequested();
            }
            catch(Exception ex)
            {
                return JsonConvert.SerializeObject(new { error = ex.Message }); ;
            }
            // Success is signalled by a serialized empty string, which the front end can tell
            // apart from the object carrying an error.
            return JsonConvert.SerializeObject("");
        }

        async System.Threading.Tasks.Task<string> SSOLogin(Dictionary<string, string> query)
        {
            Email = query["email"];
            UseSSO = true;

            var endpointName = query["ssoEndpointName"];
            var ssoEndpointUrl = query["ssoEndpointUrl"];

            // The endpoint is matched by URL only.
            SsoEndpoint = _config.SsoEndpoints.FirstOrDefault(e => e.Url == ssoEndpointUrl);

            try
            {
                _conn.AuthenticationType = AuthenticationTypes.OAuth;
                // These locals are filled by the dialog callbacks below; ok stays null if the
                // dialog never reports a result.
                bool? ok = null;
                string token = null;
                Exception authex = null;

                // The authentication window is shown through the dispatcher of the calling thread,
                // and the login waits until it closes.
                await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                {
                    ok = ViewModel.Forms.FormExtensions.ShowDialog<IWebAuthentication>(f =>
                    {
                        f.Connection = _conn;
                        f.Endpoint = SsoEndpoint.Url;
                        f.AuthType = TalmeVio.Model.WebAuthenticationTypes.Sso;
                    },
                    f => token = f.AccessToken,
                    null,
                    f => authex = f.Exception
                    );
                });

                // The login goes ahead only when the dialog reports success and supplied an access
                // token.
                if (ok == true && token != null)
                {
                    _conn.RequiresPassword = new BoolVariable(true);
                    _conn.AuthenticationType = AuthenticationTypes.OAuth;
                    _conn.Properties["XL3_SECURITYTOKEN"] = token;
                    // Marks the token so it is excluded when the connection's properties are
                    // persisted.
                    _conn.Properties.NonPersistedKeys.Add("XL3_SECURITYTOKEN");
                    dhl.DataEngine.TestConnectivity(_conn);
                    Token = token;
                    _connCtrl.SetSavedUserName(_conn, Email);
                    InvokeLogInRequested();
                }
                else
                {
                    // A failure that comes with an exception is rethrown into the error reply.
                    // Cancelling, or a failure without an exception, falls through to the empty
                    // success reply without logging in.
                    if (ok == false && authex != null)
                        throw authex;
                }
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { error = ex.Message}); ;
            }

            return JsonConvert.SerializeObject("");
        }

        void InvokeLogInRequested()
        {
            // No listener is required; with none subscribed this does nothing.
            LogInRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
