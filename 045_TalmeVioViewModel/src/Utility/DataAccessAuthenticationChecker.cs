/*
 * Runs a data access call for a connection and, when it fails in a way that allows sign-in,
 * recovers by signing in and running the call again. First a token already held in the
 * WebAuthenticationCache is tried, then a list of sign-in strategies runs in order; the
 * interactive path shows dialogs or asks the broker, and the silent path gets tokens without
 * prompting. TryGetWebAuthenticationSettings maps each connection type to a web authentication
 * type, endpoint and resource, and these three values key every cache read and write.
 * SetupConnection writes a token into the connection's properties as a non-persisted value, after
 * which the DataEngine retries all connections. The static ForcePromptOverride and the cache's
 * Dorrilia credentials are shared by every instance, and virtual hooks let subclasses supply
 * refresh tokens, react to new tokens and enable the public interactive path.
 */
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TalmeVio.Collections;
using TalmeVio.Controller;
using Action = System.Action;
using TalmeVio.Controller.Lordanor;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Extensions;
using IConnection = TalmeVio.Data.IConnection;
using TalmeVio.Identity;
using TalmeVio.Logging;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Utility
{
    public class DataAccessAuthenticationChecker : INotifyPropertyChanged, IAuthenticationChecker
    {
        /// <summary>
        /// Engine used to probe connections, update their authentication properties, open driver
        /// connections and retry all connections after a token changes.
        /// </summary>
        protected DataEngine _de;
        /// <summary>
        /// Token store keyed by (type, endpoint, resource); it also holds the Dorrilia
        /// authentication type, user name and password that SetupConnection copies onto Dorrilia
        /// connections.
        /// </summary>
        protected WebAuthenticationCache _cache;
        /// <summary>
        /// Backing field for ActiveDirectoryBroker; it stays null until that property is first
        /// read.
        /// </summary>
        protected ActiveDirectoryAuthentication _adBroker;
        protected TalmeVioLogger _logger;

        /// <summary>
        /// Static, so it affects every instance: when true, silent sign-in always throws and
        /// interactive sign-in throws unless the caller passes forcePrompt as true.
        /// </summary>
        public static bool ForcePromptOverride { get; set; }

        public bool CanSignIn => true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The sender is passed in instead of using this, so a change to a connection's
        /// RequiresLogon is reported with that connection as the sender.
        /// </summary>
        protected void OnPropertyChanged(object sender, string propertyName)
        {
            PropertyChanged?.Invoke(sender, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Resolved from the service provider on first access and reused after that, so the broker
        /// is only requested when a path actually needs it.
        /// </summary>
        protected ActiveDirectoryAuthentication ActiveDirectoryBroker
        {
            get
            {
                if (_adBroker == null)
                {
                    _adBroker = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();
                }

                return _adBroker;
            }
        }

        public DataAccessAuthenticationChecker(DataEngine de, WebAuthenticationCache cache)
        {
            _de = de;
            _cache = cache;
            // The logger comes from ServiceProvider.Current here, so the service provider must be
            // set before an instance is built.
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }

        /// <summary>
        /// Only connections that require logon with QlikSingleSignOn qualify.
        /// ConnectionType.Dorrilia is excluded before that check, even with that authentication
        /// type.
        /// </summary>
        private bool CanHaveMultipleLogonIDs(IConnection conn)
        {
            if (conn is Connection connection && connection.Type == ConnectionType.Dorrilia)
            {
                return false;
            }

            // Besides the Dorrilia exclusion, only a connection that needs logon and uses
            // AuthenticationTypes.OAuth qualifies; for example, a connection with RequiresLogon
            // true and UsernamePassword returns false.
            if (conn.RequiresLogon && conn.AuthenticationType == AuthenticationTypes.OAuth)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Before an interactive attempt, drops both the token stored on the connection and its
        /// cache entry, so the next access cannot quietly reuse the previous sign-in and the user
        /// can choose another identity.
        /// </summary>
        private void RetryConnection(IConnection conn)
        {
            if (CanHaveMultipleLogonIDs(conn))
            {
                conn.Properties.Remove("XL3_SECURITYTOKEN");
                ClearTokenForConnection(conn);
            }
        }

        private void CheckForAutoSignIn(IConnection conn)
        {
            // A connection with an empty database name and a password per database is accepted as
            // it is, so the check below does not force a sign-in for it.
            if (conn is Connection c && String.IsNullOrEmpty(c.Database.Value) && UserPassword.HasPasswordPerDatabase(c))
            {
                //We can have a connection request to the logon db (SQL Server, there might be issues with other databases)
                //but this is still a valid run time connection.
                return;
            }

            // A connection that can have several logon IDs but has no token property yet throws
            // here. The caller's generic catch then sends it to the sign-in path, so the access
            // call is never run without a token.
            if (CanHaveMultipleLogonIDs(conn) && !conn.Properties.ContainsKey("XL3_SECURITYTOKEN"))
            {
                _logger.Debug("CheckForAutoSignIn throwing");
                throw new ConnectionRequiresInteractiveSignInException("Auto sign-in not allow.");
            }
        }

        /// <summary>
        /// Interactive attempts first clear the connection's token and retry all connections;
        /// silent attempts keep the current token. In both cases the engine then refreshes the
        /// connection's authentication properties.
        /// </summary>
        private void OnBeforeTryAccess(IConnection conn, bool interactive)
        {
            if (interactive)
            {
                RetryConnection(conn);
                _de.RetryAllConnections();
            }

            _de.UpdateAuthenticationProperties(conn);
        }

        /// <summary>
        /// Two strategies run in order: the first honours the caller's forcePrompt and the second
        /// always forces a prompt. For example, if the first returns (false, true) or throws, the
        /// user is prompted again with forcePrompt set to true.
        /// </summary>
        public Task TryAccessWithInteractiveSignIn(IConnection conn, bool forcePrompt, Func<Task> func)
        {
            _logger.Debug("TryAccessWithInteractiveSignIn for {conn}", conn);
            OnBeforeTryAccess(conn, true);
            return TryAccessWithSignIn(
                conn,
                func,
                (ex) => TryInteractiveSignIn(conn, ex, forcePrompt),
                (ex) => TryInteractiveSignIn(conn, ex, true)
                );
        }

        /// <summary>
        /// The only strategy passes throwExceptions as true, so silent failures are collected and
        /// reported. It always returns tryAgain true, so this path can never end as a cancellation.
        /// </summary>
        public Task TryAccessWithSilentSignIn(IConnection conn, Func<Task> func)
        {
            _logger.Debug("TryAccessWithSilentSignIn for {conn}", conn);
            OnBeforeTryAccess(conn, false);
            return TryAccessWithSignIn(
                conn,
                func,
                (ex) => TrySilentSignIn(conn, ex, true)
                );
        }

        /// <summary>
        /// Each strategy gets the original exception and returns (signedIn, tryAgain). When a
        /// strategy signs in, the access call runs again; if that call fails, its exception is
        /// collected just like a strategy error and the next strategy runs.
        /// </summary>
        private async Task TryAccessWithSignIn(
                IConnection conn,
                Func<Task> func,
                params Func<Exception, (bool signedIn, bool tryAgain)>[] trySignInMethods)
        {
            try
            {
                CheckForAutoSignIn(conn);
                await func();
                // Reached only when the first call succeeds; it copies any cached token onto the
                // connection for later use.
                OnAfterConnectSucceededFirstTime(conn);
            }
            catch (DatabaseStatusException)
            {
                // A database status failure is passed on unchanged and never treated as a reason
                // to sign in.
                throw;
            }
            catch (Exception ex)
            {
                // If the connection cannot sign in, or no strategy signs in and none throws or
                // cancels, the original exception is rethrown at the end of this catch.
                _logger.Debug("TryAccessWithSignIn exception {ex}", ex);
                
                // See if we have a possible interactive sign in
                if (CanHaveInteractiveSignIn(conn, ex))
                {
                    // First try from cache.
                    if (TrySetupConnectionFromCache(conn, true))
                    {
                        // The cached token has been written to the connection and all connections
                        // retried. If the repeated call then succeeds, the
                        // SetupConnectionForCachedToken hook runs and the method returns without
                        // running any strategy.
                        _logger.Debug("TrySetupConnectionFromCache for {conn} ok", conn);
                        try
                        {
                            await func();
                            SetupConnectionForCachedToken(conn);
                            return;
                        }
                        catch
                        {
                            // Only the cache entry is removed; the token already written to the
                            // connection's properties stays there until a later sign-in overwrites
                            // it.
                            ClearTokenForConnection(conn);
                        }
                    }

                    // signInExs collects every error raised by a strategy or by the repeated call;
                    // cancelled records that a strategy asked not to go on.
                    List<Exception> signInExs = new List<Exception>();
                    bool cancelled = false;
                    foreach (Func<Exception, (bool, bool)> method in trySignInMethods)
                    {
                        try
                        {
                            (bool signedIn, bool tryAgain) = method(ex);
                            if (signedIn)
                            {
                                await func();
                                return;
                            }

                            // tryAgain false means the user declined, so later strategies are
                            // skipped.
                            if (!tryAgain)
                            {
                                cancelled = true;
                                break;
                            }
                        }
                        catch (Exception innerex)
                        {
                            signInExs.Add(innerex);
                        }
                    }

                    // Errors take precedence over cancellation. For example, if the first
                    // interactive strategy throws and the second returns (false, false), the
                    // result is an AggregateException holding the original exception followed by
                    // the strategy's error.
                    if (signInExs.Count > 0)
                    {
                        // The original failure goes first, so it leads the list ahead of the
                        // sign-in errors.
                        signInExs.Insert(0, ex);
                        throw new AggregateException("Could not sign in", signInExs);
                    }
                    else if (cancelled)
                    {
                        throw new UserCancelledOperationException("Sign in cancelled");
                    }
                }

                // Exception couldn't be converted to interactive sign in.
                throw;
            }
        }

        // Exactly the same as the async version but non async.
        public void TryAccessWithInteractiveSignIn(IConnection conn, bool forcePrompt = false, Action action = null)
        {
            // Blocks on the async overload, so any failure reaches the caller wrapped in the
            // AggregateException that Task.Wait throws. A null action is replaced by the default
            // probe for the connection type.
            _logger.Debug("TryAccessWithInteractiveSignIn for {conn}", conn);
            var func = SignInActionToFunc(conn, action);
            TryAccessWithInteractiveSignIn(conn, forcePrompt, func).Wait();
        }
        /// <summary>
        /// Same blocking wrapper for the silent path; failures arrive wrapped in the
        /// AggregateException that Task.Wait throws.
        /// </summary>
        public void TryAccessWithSilentSignIn(IConnection conn, Action action = null)
        {
            _logger.Debug("TryAccessWithSilentSignIn for {conn}", conn);
            var func = SignInActionToFunc(conn, action);
            TryAccessWithSilentSignIn(conn, func).Wait();
        }

        /// <summary>
        /// The action runs synchronously when the function is invoked and a completed task is
        /// returned. An exception from the action is therefore thrown straight out of func() inside
        /// the caller's try block.
        /// </summary>
        private Func<Task> SignInActionToFunc(IConnection conn, Action action)
        {
            action = action ?? CreateDefaultConnectionAccess(conn);
            return () => { action(); return Task.CompletedTask; };
        }

        /// <summary>
        /// Never prompts: it reports whether an interactive sign-in would be needed. It returns
        /// false when the probe succeeds directly or with a cached token, and also when the failure
        /// does not allow sign-in. In that last case the exception is swallowed.
        /// </summary>
        public bool RequiresAccessWithInteractiveSignIn(IConnection conn, Action action = null)
        {
            action = action ?? CreateDefaultConnectionAccess(conn);

            try
            {
                CheckForAutoSignIn(conn);
                action();
                OnAfterConnectSucceededFirstTime(conn);
                return false;
            }
            catch (Exception ex)
            {
                _logger.Debug("RequiresAccessWithInteractiveSignIn exception {ex}", ex);
                if (CanHaveInteractiveSignIn(conn, ex))
                {
                    // First try from cache.
                    if (TrySetupConnectionFromCache(conn, true))
                    {
                        _logger.Debug("TrySetupConnectionFromCache for {conn} ok", conn);
                        try
                        {
                            action();
                            return false;
                        }
                        catch
                        {
                            ClearTokenForConnection(conn);
                        }
                    }
                    // ExceptionRequiresInteractiveSignIn returns true for any exception, so this
                    // returns true whenever the connection can sign in and the cached token did
                    // not help.
                    return ExceptionRequiresInteractiveSignIn(ex);
                }

                // Exception couldn't be converted to interactive sign in.
                return false;
            }
        }

        /// <summary>
        /// Passes a null exception, so only the connection type decides. The cached token is copied
        /// onto the connection without retrying the other connections.
        /// </summary>
        private void OnAfterConnectSucceededFirstTime(IConnection conn)
        {
            _logger.Debug("OnAfterConnectSucceededFirstTime for {conn}", conn);
            if (CanHaveInteractiveSignIn(conn, null))
            {
                // Get token saved in cache after succesfull connect - mainly for use with optimized pivots.
                TrySetupConnectionFromCache(conn, false);
            }
        }

        /// <summary>
        /// The default probe depends on the type. Dorrilia tests connectivity; a set cube reads
        /// CUBE_NAME after the rename update; otherwise catalogs are listed. A relational
        /// connection is opened and disposed at once. Any other IConnection throws
        /// NotSupportedException.
        /// </summary>
        private Action CreateDefaultConnectionAccess(IConnection conn)
        {
            if (conn is Connection mdconn)
            {
                Action accessAction;
                if (mdconn.Type == ConnectionType.Dorrilia)
                {
                    accessAction = () => _de.TestConnectivity(conn);
                }
                else if (!String.IsNullOrEmpty(mdconn.Cube.Value))
                {
                    accessAction = () => { _de.UpdateRenamedConnection(mdconn); _de.GetCubeProp(mdconn, "CUBE_NAME"); };
                }
                else
                {
                    accessAction = () => _de.GetCatalogs(mdconn);
                }
                // The probe is wrapped so that on failure it logs, clears the engine's cache for
                // this connection and retries all connections before rethrowing. A later attempt
                // therefore starts from fresh engine state.
                return () =>
                {
                    try
                    {
                        accessAction();
                    }
                    catch (Exception ex)
                    {
                        _logger.Verbose(ex, "Error in CreateDefaultConnectionAccess action for {conn}", conn);
                        _de.ClearCache(mdconn);
                        _de.RetryAllConnections();
                        throw;
                    }
                };
            }
            else if (conn is RelationalConnection relconn)
            {
                // The driver connection is opened and disposed at once; opening it is the whole
                // test.
                return () => { using (var cn = _de.GetOpenDbConnection(relconn)) { } };
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Needs both a refresh token from the TryGetRefreshToken hook and web settings for the
        /// connection. The refreshed OAuthTokenInfo is serialised to JSON, and that JSON becomes
        /// the token string written onto the connection. In this class the hook returns false, so
        /// the path only runs when a subclass supplies a refresh token.
        /// </summary>
        private bool TrySetupConnectionFromRefreshToken(IConnection conn, bool retryConnections)
        {
            if (TryGetRefreshToken(conn, out string refreshToken) &&
                TryGetWebAuthenticationSettings(conn, out WebAuthenticationTypes type, out string endpoint, out string resource, out string[] scopes, out string header))
            {
                var request = AuthenticationRequest.FromOAuthConfig(_de.GetOAuthConfig(conn), ActiveDirectoryAuthentication.EndpointTypes.Authorize);
                OAuthTokenInfo oAuthToken = ActiveDirectoryBroker.RefreshOAuthToken(request, refreshToken);
                string tokenStr = JsonConvert.SerializeObject(oAuthToken);
                SetupConnection(conn, tokenStr);
                if (retryConnections)
                {
                    _de.RetryAllConnections();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hook for subclasses that store refresh tokens; returning true enables
        /// TrySetupConnectionFromRefreshToken.
        /// </summary>
        protected virtual bool TryGetRefreshToken(IConnection conn, out string refreshToken)
        {
            refreshToken = null;
            return false;
        }

        /// <summary>
        /// Hook for subclasses to drop any tokens they keep; this class keeps none beyond the
        /// shared cache.
        /// </summary>
        public virtual void ClearTokens()
        {
        }

        /// <summary>
        /// Cache lookup uses (type, endpoint, resource) only; scopes are not part of the key. Two
        /// connections that map to the same three values therefore share one token.
        /// </summary>
        private bool TrySetupConnectionFromCache(IConnection conn, bool retryConnections)
        {
            if (TryGetWebAuthenticationSettings(conn, out WebAuthenticationTypes type, out string endpoint, out string resource, out string[] scopes, out string header) &&
                _cache.TryGetValue(type, endpoint, resource, out string cachedToken))
            {
                SetupConnection(conn, cachedToken);
                if (retryConnections)
                {
                    _de.RetryAllConnections();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Read-only check that uses the same key as TrySetupConnectionFromCache and leaves the
        /// connection unchanged.
        /// </summary>
        public bool HasTokenForConnection(IConnection conn)
        {
            return TryGetWebAuthenticationSettings(conn, out var type, out var endpoint, out var resource, out var scopes, out string header) &&
                _cache.TryGetValue(type, endpoint, resource, out string _);
        }

        /// <summary>
        /// Does nothing for connections without web settings, because no cache key can be built for
        /// them.
        /// </summary>
        public void ClearTokenForConnection(IConnection conn)
        {
            _logger.Debug("ClearTokenForConnection for {conn}", conn);
            if (TryGetWebAuthenticationSettings(conn, out WebAuthenticationTypes type, out string endpoint, out string resource, out string[] scopes, out string header))
            {
                _cache.Remove(type, endpoint, resource);
            }
        }

        /// <summary>
        /// Builds the flags from the failure. Because ExceptionRequiresInteractiveSignIn is true
        /// for any exception, requiresInteractiveSignIn is always true here, and connRequiresLogon
        /// depends on the ConnectionException reason.
        /// </summary>
        private (bool signedIn, bool tryAgain) TryInteractiveSignIn(IConnection conn, Exception ex, bool forcePrompt)
        {
            bool connRequiresLogon = ConnectionFailedAsRequiresLogon(ex);
            bool requiresInteractiveSignIn = ExceptionRequiresInteractiveSignIn(ex);
            return TryInteractiveSignIn(conn, forcePrompt, connRequiresLogon, requiresInteractiveSignIn);
        }

        /// <summary>
        /// Used when there is no failure to inspect: it skips the logon dialog branch and goes
        /// straight to web or broker sign-in.
        /// </summary>
        private (bool signedIn, bool tryAgain) TryInteractiveSignIn(IConnection conn, bool forcePrompt)
        {
            bool connRequiresLogon = false;
            bool requiresInteractiveSignIn = true;
            return TryInteractiveSignIn(conn, forcePrompt, connRequiresLogon, requiresInteractiveSignIn);
        }

        /// <summary>
        /// signedIn becomes true after the logon dialog returns true, or once a non-empty token has
        /// been stored. tryAgain becomes false only when a result was explicitly false and no
        /// dialog auto-closed. A null success, for example from an unknown outcome, returns (false,
        /// true), so the next strategy runs.
        /// </summary>
        protected virtual (bool signedIn, bool tryAgain) TryInteractiveSignIn(IConnection conn, bool forcePrompt, bool connRequiresLogon, bool requiresInteractiveSignIn)
        {
            _logger.Debug("TryInteractiveSignIn for {conn}", conn);
            // For example, with the override on, the first interactive strategy (forcePrompt
            // false) throws and its error is collected, while the second strategy passes true and
            // still prompts.
            if (ForcePromptOverride && !forcePrompt)
            {
                throw new ConnectionRequiresInteractiveSignInException("Can not sign in interactively, ForcePrompt is on.");
            }

            bool signedIn = false;
            bool tryAgain = true;

            // The failure said logon is required but the connection did not require it yet: the
            // flag is set, listeners are told, and the logon dialog runs. This branch stores no
            // token.
            if (connRequiresLogon && !conn.RequiresLogon)
            {
                conn.RequiresLogon = true;
                OnPropertyChanged(conn, nameof(IConnection.RequiresLogon));
                if (FormExtensions.ShowDialog<IConnectionLogon>(f => { f.Connection = conn; }) == true)
                {
                    signedIn = true;
                }
            }
            else if (requiresInteractiveSignIn)
            {
                if (TryGetWebAuthenticationSettings(conn, out var type, out var endpoint, out var resource, out var scopes, out string header))
                {
                    string token = null;
                    Exception authex = null;

                    // Tri-state result: null means no outcome was reached, true means the method
                    // reported success, and false means the user or broker gave no sign-in.
                    bool? success = null;
                    bool autoClosed = false;
                    bool showWebAuthentication = false;
                    
                    IUserSettings userSettings = ServiceProvider.Current.GetInstance<IUserSettings>();

                    switch (type)
                    {
                        // success is set whenever the forms call returns; an empty token still
                        // fails the non-empty check below and yields (false, true).
                        case WebAuthenticationTypes.Qlik:
                            try
                            {
                                IWebFormsAuthentication wf = ServiceProvider.Current.GetInstance<IWebFormsAuthentication>();
                                token = wf.CheckForFormsAuth(endpoint, forcePrompt, header);
                                success = true;
                            }
                            catch (Exception ex)
                            {
                                authex = ex;
                            }
                            break;
                        case WebAuthenticationTypes.Lordanor:
                            // On an Dorrilia host, sign-in runs first on a temporary Dorrilia
                            // connection, and its cached token is then exchanged. A failed nested
                            // attempt is returned unchanged.
                            if (IsDorriliaHost(conn, out var dorriliaConn))
                            {
                                var (success2, tryAgain2) = TryInteractiveSignIn(dorriliaConn, forcePrompt, connRequiresLogon, requiresInteractiveSignIn);
                                if (success2 == false)
                                {
                                    return (success2, tryAgain2);
                                }
                                token = GetLordanorTokenFromDorriliaToken(conn, dorriliaConn);
                                success = true;
                            }
                            else if (GetLordanorAuthType(conn) == "oauth")
                            {
                                // Any identity provider other than AzureAD uses the web dialog
                                // below.
                                showWebAuthentication = true;
                            }
                            else
                            {
                                // AzureAD path; an empty token makes success false, and since no
                                // dialog sets autoClosed, that stops the loop as a cancellation.
                                token = ActiveDirectoryBroker.GetLordanorAccessTokenInteractive(forcePrompt);
                                success = !String.IsNullOrEmpty(token);
                            }
                            break;
                        case WebAuthenticationTypes.AzureActiveDirectory:
                        case WebAuthenticationTypes.OneStream:
                        case WebAuthenticationTypes.Databricks:
                            // The tenant is null when the property is absent. Example: if the
                            // broker returns an empty token, success is false and autoClosed stays
                            // false, so tryAgain becomes false and TryAccessWithSignIn ends with
                            // UserCancelledOperationException.
                            conn.Properties.TryGetValue("XL3_TENANT", out var tenant);
                            token = ActiveDirectoryBroker.GetAccessTokenInteractive(null, scopes, resource, tenant, forcePrompt);
                            success = !String.IsNullOrEmpty(token);
                            break;
                        case WebAuthenticationTypes.Dorrilia:
                            // Universal login switches the connection to QlikSingleSignOn and uses
                            // the web dialog. After success, the cached Dorrilia credentials are
                            // reset below.
                            if (userSettings.DorriliaSettings.UseUniversalLogin)
                            {
                                // The connection object's own authentication type is changed here,
                                // not just this attempt's.
                                conn.AuthenticationType = AuthenticationTypes.OAuth;
                                showWebAuthentication = true;
                            }
                            else
                            {
                                // The login dialog records the authentication type on the cache,
                                // and the user name and password only for UserPassword.
                                // SetupConnection later copies these onto Dorrilia connections.
                                success = FormExtensions.ShowDialog<IDorriliaLogin>(f => { f.Connection = conn as Connection; },
                                    f =>
                                    {
                                        _cache.DorriliaAuthenticationType = f.AuthenticationType;
                                        _cache.DorriliaUserName = _cache.DorriliaAuthenticationType == AuthenticationTypes.UsernamePassword ? f.Connection.UserID : null;
                                        _cache.DorriliaPassword = _cache.DorriliaAuthenticationType == AuthenticationTypes.UsernamePassword ? f.Connection.Password : null;
                                        token = f.Token;
                                    });
                            }
                            break;
                        case WebAuthenticationTypes.DatabricksToken:
                            // This type issues no web token: success means a driver connection
                            // could be opened, and the fixed string below is what gets cached and
                            // written onto the connection.
                            if (conn is not RelationalConnection c2)
                            {
                                throw new InvalidOperationException(conn + " is not a relational connection.");
                            }
                            bool mustUpdate = false;
                            // For RelationalConnectionType.Snowflake with no user name, the prompt
                            // is filled from the saved names for this connection. Cancelling
                            // throws, and the entered name is saved only after the connection
                            // opens successfully.
                            if (c2.Type == RelationalConnectionType.Snowflake && String.IsNullOrEmpty(conn.Username))
                            {
                                mustUpdate = true;
                                if (FormExtensions.ShowDialog<ITextPrompt>(f =>
                                    {
                                        f.Title = TextResources.GetString("conLogonUser");
                                        f.Text = userSettings.UserNames[conn];
                                    }, f =>
                                    {
                                        conn.Username = f.Text;
                                    }) != true)
                                {
                                    throw new ApplicationException(TextResources.GetString("conLogonUser") + " required.");
                                }
                            }

                            using (_de.GetOpenDbConnection(c2))
                            {
                                success = true;
                                token = "XL3_DRIVER_TOKEN";
                                if (mustUpdate)
                                {
                                    userSettings.UserNames[conn] = conn.Username;
                                }
                            }
                            break;
                        default:
                            // Types with no specific handling, such as QlikSingleSignOn, use the
                            // web dialog.
                            showWebAuthentication = true;
                            break;
                    }

                    if (showWebAuthentication)
                    {
                        // The callbacks copy the access token, the dialog's exception and its
                        // auto-close flag out of the dialog into the locals checked below.
                        success = FormExtensions.ShowDialog<IWebAuthentication>(f =>
                        {
                            f.Connection = conn;
                            f.AuthType = type;
                            f.Endpoint = endpoint;
                            f.Resource = resource;
                            f.ForcePrompt = forcePrompt;
                            if (conn.Properties.TryGetValue("XL3_TENANT", out var tenant))
                            {
                                f.Tenant = tenant;
                            }
                        }, f => token = f.AccessToken,
                        null,
                        f => { authex = f.Exception; autoClosed = f.AutoClosed; });

                        // After a successful web login for Dorrilia, the cached credentials become
                        // OAuth with no user or password. SetupConnection then writes these values
                        // onto the connection, replacing any stored user and password.
                        if (success == true && type == WebAuthenticationTypes.Dorrilia)
                        {
                            _cache.DorriliaAuthenticationType = AuthenticationTypes.OAuth;
                            _cache.DorriliaUserName = null;
                            _cache.DorriliaPassword = null;
                        }
                    }

                    // A dialog exception takes precedence over any token and is rethrown for the
                    // caller to collect.
                    if (authex != null)
                    {
                        _logger.Error(authex, "Error in TryInteractiveSignIn from dialog.");
                        throw authex;
                    }
                    else if (success == true && !String.IsNullOrEmpty(token))
                    {
                        // Order matters: the hook sees the token first, then it is cached under
                        // the connection's key, written onto the connection, and all connections
                        // are retried so they pick it up.
                        OnTokenRecieved(conn, token, true);
                        _cache[type, endpoint, resource] = token;
                        SetupConnectionForNewToken(conn, token);
                        _de.RetryAllConnections();
                        signedIn = true;
                    }
                    else if (success == false && !autoClosed)
                    {
                        tryAgain = false;
                    }
                }
            }

            return (signedIn, tryAgain);
        }

        protected virtual void OnTokenRecieved(IConnection conn, string token, bool interactive)
        {
        }

        /// <summary>
        /// Adapts the silent attempt to the strategy shape; tryAgain is always true, so a silent
        /// failure never cancels the loop.
        /// </summary>
        private (bool signedIn, bool tryAgain) TrySilentSignIn(IConnection conn, Exception ex, bool throwExceptions)
        {
            bool signedIn = false;

            if (ExceptionRequiresInteractiveSignIn(ex))
            {
                signedIn = TrySilentSignIn(conn, throwExceptions);
            }

            return (signedIn, true);
        }

        /// <summary>
        /// Passes throwExceptions false, so token errors become a false result.
        /// </summary>
        public bool TrySilentSignIn(IConnection conn)
        {
            return TrySilentSignIn(conn, false);
        }

        protected virtual bool TrySilentSignIn(IConnection conn, bool throwExceptions)
        {
            _logger.Debug("TrySilentSignIn for {conn}", conn);
            // This check runs before the try block, so it throws even when throwExceptions is
            // false, including from the public overload and from TrySignIn.
            if (ForcePromptOverride)
            {
                throw new ConnectionRequiresInteractiveSignInException("Can not sign in silently, ForcePrompt is on.");
            }

            string token = null;
            try
            {
                if (TryGetWebAuthenticationSettings(conn, out WebAuthenticationTypes type, out string endpoint, out string resource, out string[] scopes, out string header))
                {
                    switch (type)
                    {
                        // These types have no silent route; the token stays null and the method
                        // returns false.
                        case WebAuthenticationTypes.IbmIam:
                        case WebAuthenticationTypes.Qlik:
                        case WebAuthenticationTypes.Hortonworks:
                            break;
                        case WebAuthenticationTypes.Lordanor:
                            if (IsDorriliaHost(conn, out var dorriliaConn))
                            {
                                // The Dorrilia host connection is signed in silently first; if
                                // that fails, false is returned without asking for a token.
                                bool success2 = TrySilentSignIn(dorriliaConn, throwExceptions);
                                if (success2 == false)
                                {
                                    return success2;
                                }
                                token = GetLordanorTokenFromDorriliaToken(conn, dorriliaConn);
                            }
                            else if (GetLordanorAuthType(conn) != "oauth")
                            {
                                // Only the AzureAD case gets a silent token from the broker; for
                                // oauth the token stays null.
                                token = ActiveDirectoryBroker.GetLordanorAccessTokenSilent();
                            }
                            break;
                        case WebAuthenticationTypes.QlikSingleSignOn:
                            token = ActiveDirectoryBroker.GetQlikAccessTokenSilent();
                            break;
                        case WebAuthenticationTypes.Britevio:
                            token = ActiveDirectoryBroker.GetBritevioAccessTokenSilent();
                            break;
                        case WebAuthenticationTypes.Dorrilia:
                            // The token held before the attempt is remembered so the code can tell
                            // whether the cache or refresh step delivered a new one. If neither
                            // step succeeds, the token stays null and the method returns false.
                            conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out string oldToken);
                            if ((TrySetupConnectionFromCache(conn, true) || TrySetupConnectionFromRefreshToken(conn, true)) == false)
                            {
                                break;
                            }

                            conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var tokenFromCache);
                            try
                            {
                                // Only a changed token is worth testing; an unchanged one is sent
                                // on purpose to the fallback below.
                                if (tokenFromCache != oldToken)
                                {
                                    _de.TestConnectivity(conn);
                                }
                                else
                                {
                                    throw new InvalidOperationException("Retrying old token.");
                                }
                            }
                            catch
                            {
                                // User was logged in with password, and then logged in on onther session with OAuth.
                                if (conn.AuthenticationType == AuthenticationTypes.UsernamePassword && String.IsNullOrEmpty(conn.Username) == false && String.IsNullOrEmpty(conn.Password) == false)
                                {
                                    try
                                    {
                                        _de.TestConnectivity(conn);
                                        tokenFromCache = conn.Properties["XL3_SECURITYTOKEN"];
                                    }
                                    catch
                                    {
                                        conn.Properties.Remove("XL3_SECURITYTOKEN");
                                        _de.TestConnectivity(conn);
                                        tokenFromCache = conn.Properties["XL3_SECURITYTOKEN"];
                                    }
                                }
                                else
                                {
                                    // Without stored credentials the failure is rethrown, reaching
                                    // the outer catch that honours throwExceptions.
                                    throw;
                                }
                            }
                            token = tokenFromCache;
                            break;
                        case WebAuthenticationTypes.NsRest:
                            try
                            {
                                // The cast fails for other connection kinds; that failure, like a
                                // JSON or refresh error, is logged as a warning by the local catch
                                // and leaves the token null.
                                Connection c = (Connection)conn;
                                if (c.Properties.TryGetValue("XL3_SECURITYTOKEN", out var oAuthInfoStr))
                                {
                                    OAuthTokenInfo oAuthInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<OAuthTokenInfo>(oAuthInfoStr);
                                    if (oAuthInfo.RefreshToken != null)
                                    {
                                        _logger.Information("RefreshToken is present, trying to refresh silently.");
                                        var authRequest = AuthenticationRequest.FromOAuthConfig(_de.GetOAuthConfig(c), ActiveDirectoryAuthentication.EndpointTypes.Authorize);
                                        OAuthTokenInfo refreshedTokens = ActiveDirectoryBroker.RefreshOAuthToken(authRequest, oAuthInfo.RefreshToken);
                                        // The refreshed tokens are written as JSON and marked
                                        // non-persisted right away; SetupConnection below writes
                                        // the same value again.
                                        token = c.Properties["XL3_SECURITYTOKEN"] = JsonConvert.SerializeObject(refreshedTokens);
                                        c.Properties.NonPersistedKeys.Add("XL3_SECURITYTOKEN");
                                    }
                                    else
                                    {
                                        _logger.Information("RefreshToken is null, can't refresh silently.");
                                    }
                                }
                            }
                            catch (Exception revException)
                            {
                                _logger.Warning(revException, "Error while getting refresh token for {Conn}", conn);
                            }
                            break;
                        default:
                            // Broker route for the remaining types, using the resource, the scopes
                            // and the optional tenant.
                            conn.Properties.TryGetValue("XL3_TENANT", out var tenant);
                            token = ActiveDirectoryBroker.GetAccessTokenSilent(resource, scopes, tenant);
                            break;
                    }
                }

                // The test is only for null, so an empty string from a silent route is accepted
                // here, while the interactive path requires a non-empty token.
                if (token != null)
                {
                    OnTokenRecieved(conn, token, false);
                    _cache[type, endpoint, resource] = token;
                    SetupConnectionForNewToken(conn, token);
                    _de.RetryAllConnections();
                    return true;
                }
            }
            catch
            {
                // With throwExceptions false any failure inside the try becomes a false result.
                if (throwExceptions)
                {
                    throw;
                }
            }

            return false;
        }

        /// <summary>
        /// Hook that lets subclasses change how a new token is applied; by default it is written
        /// exactly like a cached one.
        /// </summary>
        protected virtual void SetupConnectionForNewToken(IConnection conn, string token)
        {
            SetupConnection(conn, token);
        }

        /// <summary>
        /// Hook run after a cached token has let the access call succeed; empty in this class.
        /// </summary>
        protected virtual void SetupConnectionForCachedToken(IConnection conn)
        {
        }

        /// <summary>
        /// False in this class, so the public TryInteractiveSignIn returns false unless a subclass
        /// enables it.
        /// </summary>
        protected virtual bool CanUseInteractiveSignIn => false;

        /// <summary>
        /// Tries without and then with a forced prompt, using the overload that needs no failure.
        /// Exceptions from either attempt are not caught here.
        /// </summary>
        public bool TryInteractiveSignIn(IConnection conn)
        {
            _logger.Debug("TryInteractiveSignIn for {conn}", conn);
            if (!CanUseInteractiveSignIn)
            {
                _logger.Debug("CanUseInteractiveSignIn is false");
                return false;
            }

            if (TryInteractiveSignIn(conn, false).signedIn)
            {
                return true;
            }
            else if (TryInteractiveSignIn(conn, true).signedIn)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Silent first, then interactive. Because ForcePromptOverride makes the silent attempt
        /// throw before its own catch, this method throws in that case instead of moving on to the
        /// interactive attempt.
        /// </summary>
        public bool TrySignIn(IConnection conn)
        {
            _logger.Debug("TrySignIn for {conn}", conn);
            if (TrySilentSignIn(conn))
            {
                _logger.Debug("TrySilentSignIn succeeded.");
                return true;
            }
            else if (TryInteractiveSignIn(conn))
            {
                _logger.Debug("TryInteractiveSignIn succeeded.");
                return true;
            }
            else
            {
                _logger.Debug("TrySignIn failed.");
                return false;
            }
        }

        /// <summary>
        /// Checks whether the connection can have interactive sign in - requires logon to be true and the auth type
        /// to be oauth, or the connection type requires oauth as it's primary authentication.
        /// </summary>
        private bool TryOauth(IConnection conn)
        {
            return (conn.RequiresLogon && conn.AuthenticationType == AuthenticationTypes.OAuth) || TryOauthIfOtherAuthTypesFail(conn);
        }

        /// <summary>
        /// Returns true for every connection except Hortonworks, AmazonEMR and Britevio with
        /// UsernamePassword. A RelationalConnection always returns true, so for example a
        /// Databricks relational connection goes on even without RequiresLogon.
        /// </summary>
        private bool TryOauthIfOtherAuthTypesFail(IConnection conn)
        {
            if (conn is Connection connection)
            {
                switch (connection.Type)
                {
                    case ConnectionType.Databricks:
                    case ConnectionType.Snowflake:
                        break;
                    case ConnectionType.Britevio:
                        if (connection.AuthenticationType == AuthenticationTypes.UsernamePassword)
                        {
                            // We are using user/pass - Test Connectivity
                            return false;
                        }
                        break;
                    case ConnectionType.Hortonworks:
                    case ConnectionType.AmazonEMR:
                        return false;
                    case ConnectionType.Dorrilia:
                        return true;
                }
            }
            return true;
        }

        /// <summary>
        /// With a null exception, as after a successful connect, only the connection type decides.
        /// A CognosAnalyticsDataManager connection without a security endpoint falls through to the
        /// exception check.
        /// </summary>
        private bool CanHaveInteractiveSignIn(IConnection conn, Exception ex)
        {
            // Connections types that can have interactive signin regardless of the exception
            if (conn is Connection conn2 && conn2.Type.CanHaveInteractiveSignIn())
            {
                if (conn2.Type == ConnectionType.CognosAnalyticsDataManager)
                {
                    // Can only have interactive sign in if we have security end point set
                    if (_de.GetSecurityTokenEndpoint(conn) != null)
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            else if (conn is RelationalConnection conn3 && conn3.Type.CanHaveInteractiveSignIn())
            {
                return true;
            }

            // Or it failed because the connection explicitly requires logon.
            if (ex != null && ConnectionFailedAsRequiresLogon(ex))
            {
                return true;
            }

            return false;
        }

        private static bool ConnectionFailedAsRequiresLogon(Exception ex)
        {
            // FindException supplies a ConnectionException from ex; only the RequiresLogon reason
            // counts.
            if (ex.FindException<ConnectionException>() is ConnectionException cex && cex.Reason == ConnectionException.Reasons.RequiresLogon)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a temporary Dorrilia connection on the same server that copies the authentication
        /// type, with RequiresLogon passed as RequiresPassword. conn.Server must parse as an
        /// absolute URI, because the Uri constructor throws otherwise.
        /// </summary>
        private bool IsDorriliaHost(IConnection conn, out IConnection dorriliaConnection)
        {
            dorriliaConnection = null;
            if (Net.IsDorriliaHost(new Uri(conn.Server)))
            {
                dorriliaConnection = new Connection(
                        ConnectionType.Dorrilia,
                        conn.Server,
                        null,
                        null)
                {
                    AuthenticationType = conn.AuthenticationType,
                    RequiresPassword = new BoolVariable(conn.RequiresLogon),
                };
            }

            return dorriliaConnection != null;
        }

        /// <summary>
        /// The Dorrilia token must already be in the cache from the nested sign-in; the indexer
        /// reads it using the Dorrilia connection's key.
        /// </summary>
        private string GetLordanorTokenFromDorriliaToken(IConnection fcrConnection, IConnection dorriliaConnection)
        {
            if (TryGetWebAuthenticationSettings(dorriliaConnection, out WebAuthenticationTypes type, out string endpoint, out string resource, out string[] scopes, out string header))
            {
                string dorriliaToken = _cache[type, endpoint, resource];
                // A new controller and HTTP client are created for each exchange, and the Dorrilia
                // token is sent with the target connection's server.
                return new LordanorAuthenticationController(Net.GetIHttpClient(true, false)).GetLordanorTokenFromDorriliaToken(fcrConnection.Server, dorriliaToken);
            }

            throw new InvalidOperationException("Could not obtain Dorrilia token.");
        }

        /// <summary>
        /// scopes is always set, even when the method returns false; requiredHeader is set only for
        /// Qlik types and only when the proxy header property exists. Relational types are checked
        /// first, and unlisted ones such as OleDB fall through to the Connection check, which they
        /// fail.
        /// </summary>
        public bool TryGetWebAuthenticationSettings(
                    IConnection conn,
                    out WebAuthenticationTypes type,
                    out string endpoint,
                    out string resource,
                    out string[] scopes,
                    out string requiredHeader)
        {
            scopes = GetScopes(conn);
            requiredHeader = null;
            if (!TryOauth(conn))
            {
                type = WebAuthenticationTypes.None;
                endpoint = null;
                resource = null;
                return false;
            }

            if (conn is RelationalConnection connection2)
            {
                switch (connection2.Type)
                {
                    case RelationalConnectionType.OleDB:
                    case RelationalConnectionType.DatabricksCloud:
                        break;
                    case RelationalConnectionType.Databricks:
                        type = WebAuthenticationTypes.Databricks;
                        endpoint = null;
                        resource = _de.GetSecurityTokenResource(conn);
                        return true;
                    case RelationalConnectionType.Qlik:
                        type = WebAuthenticationTypes.Qlik;
                        endpoint = connection2.Server;
                        conn.Properties.TryGetValue("XL3_PROXY_AUTHENTICATED_HEADER", out requiredHeader);
                        resource = null;
                        return true;
                    case RelationalConnectionType.Snowflake:
                    case RelationalConnectionType.LordanorRelational:
                    case RelationalConnectionType.HDInsight:
                        type = WebAuthenticationTypes.DatabricksToken;
                        endpoint = null;
                        resource = null;
                        return true;
                }
            }

            // Only OLAP connection types that report interactive sign-in support go on to the
            // switch; every other case returns false with empty settings.
            if (!(conn is Connection connection && connection.Type.CanHaveInteractiveSignIn()))
            {
                type = WebAuthenticationTypes.None;
                endpoint = null;
                resource = null;
                return false;
            }

            switch (connection.Type)
            {
                case ConnectionType.OneStreamXF:
                    type = WebAuthenticationTypes.OneStream;
                    endpoint = null;
                    resource = _de.GetSecurityTokenResource(conn);
                    return true;
                case ConnectionType.PowerBiCloud:
                case ConnectionType.PowerBiCloudXmla:
                    type = WebAuthenticationTypes.AzureActiveDirectory;
                    endpoint = null;
                    resource = _de.GetSecurityTokenResource(conn);
                    return true;
                case ConnectionType.CognosAnalyticsDataManager:
                    type = WebAuthenticationTypes.IbmIam;
                    endpoint = _de.GetSecurityTokenEndpoint(conn);
                    resource = null;
                    // Type and resource are set, but without a security endpoint the method
                    // reports no settings.
                    return endpoint != null;
                case ConnectionType.QlikSense:
                    type = WebAuthenticationTypes.Qlik;
                    endpoint = connection.Server.Value;
                    conn.Properties.TryGetValue("XL3_PROXY_AUTHENTICATED_HEADER", out requiredHeader);
                    resource = null;
                    return true;
                case ConnectionType.Lordanor:
                case ConnectionType.LordanorCloud:
                    type = WebAuthenticationTypes.Lordanor;
                    endpoint = null;
                    resource = null;
                    return true;
                case ConnectionType.QlikCloud:
                    type = WebAuthenticationTypes.QlikSingleSignOn;
                    endpoint = connection.Server.Value;
                    resource = null;
                    return true;
                case ConnectionType.Britevio:
                    type = WebAuthenticationTypes.Britevio;
                    endpoint = _de.GetSecurityTokenEndpoint(conn);
                    // The tenant property acts as the resource, so Britevio cache entries are per
                    // tenant; it is null when absent.
                    conn.Properties.TryGetValue("XL3_TENANT", out resource);
                    return true;
                case ConnectionType.Dorrilia:
                    type = WebAuthenticationTypes.Dorrilia;
                    endpoint = null;
                    resource = null;
                    return true;
                case ConnectionType.Hortonworks:
                    type = WebAuthenticationTypes.Hortonworks;
                    endpoint = _de.GetSecurityTokenEndpoint(conn);
                    resource = null;
                    return true;
                case ConnectionType.AmazonEMR:
                    type = WebAuthenticationTypes.NsRest;
                    endpoint = _de.GetSecurityTokenEndpoint(conn);
                    resource = null;
                    return true;
                default:
                    // A connection type that reports interactive sign-in support but has no case
                    // here throws instead of returning false.
                    throw new NotSupportedException();
            }
        }

        public string GetLordanorAuthType(string url)
        {
            // The connection built here is never inspected, because the IConnection overload only
            // reads the user settings.
            Connection conn = new Connection(
                    ConnectionType.Lordanor,
                    url,
                    null,
                    null)
            {
                AuthenticationType = AuthenticationTypes.OAuth,
                RequiresPassword = new BoolVariable(false),
            };
            return GetLordanorAuthType(conn);
        }

        /// <summary>
        /// Returns "entra" only for AzureAD and "oauth" for every other identity provider.
        /// </summary>
        public string GetLordanorAuthType(IConnection conn)
        {
            IUserSettings settings = ServiceProvider.Current.GetInstance<IUserSettings>();
            if (settings.LordanorSettings.IdP != IdentityProviders.AzureAD)
            {
                return "oauth";
            }
            else
            {
                return "entra";
            }
        }

        /// <summary>
        /// Dorrilia connections take their authentication type, user and password from the cache.
        /// This overwrites the connection's own values, including with nulls after a web login.
        /// </summary>
        protected void SetupConnection(IConnection conn, string token)
        {
            _logger.Debug("SetupConnection for {conn}", conn);
            // The token is stored under the security token key and, when the property dictionary
            // supports it, marked non-persisted, so it is not saved with the connection.
            conn.Properties["XL3_SECURITYTOKEN"] = token;
            if (conn.Properties is ISerialisableDictionary<string, string> serializableDictionary)
            {
                serializableDictionary.NonPersistedKeys.Add("XL3_SECURITYTOKEN");
            }
            if (conn is Connection connection && connection.Type == ConnectionType.Dorrilia)
            {
                // The cached values replace the connection's own, nulls included, so after an
                // OAuth login the Dorrilia user and password are cleared.
                connection.AuthenticationType = _cache.DorriliaAuthenticationType;
                connection.UserID = _cache.DorriliaUserName;
                connection.Password = _cache.DorriliaPassword;
            }
        }

        /// <summary>
        /// Thrown by the auto sign-in check and the ForcePromptOverride checks; because it is
        /// private, outside callers can only catch it as Exception or find it inside an
        /// AggregateException.
        /// </summary>
        private class ConnectionRequiresInteractiveSignInException : Exception
        {
            public ConnectionRequiresInteractiveSignInException() : base() { }
            public ConnectionRequiresInteractiveSignInException(string message) : base(message) { }
        }

        private static bool ExceptionRequiresInteractiveSignIn(Exception ex)
        {
            // Returns true for any exception, so callers that test it always take the sign-in
            // branch.
            return true;
        }

        public static string[] GetScopes(Connection conn)
        {
            return GetScopes(conn.Type);
        }

        /// <summary>
        /// Example: OneStreamXF gives Model.ReadWrite.All, QlikCloud gives user_default, Power BI
        /// types use PowerBIController.Scopes, and every other type gets .default.
        /// </summary>
        public static string[] GetScopes(ConnectionType connType)
        {
            if (connType == ConnectionType.OneStreamXF)
            {
                return new string[] { "Model.ReadWrite.All" };
            }
            else if (connType == ConnectionType.QlikCloud)
            {
                return new string[] { "user_default" };
            }
            else if (connType.IsPowerBi())
            {
                return PowerBIController.Scopes;
            }
            else
            {
                return new string[] { ".default" };
            }
        }

        public static string[] GetScopes(RelationalConnection conn)
        {
            // Only the Databricks relational type uses a named scope; every other relational type
            // gets .default.
            if (conn.Type == RelationalConnectionType.Databricks)
            {
                return new string[] { "user_impersonation" };
            }
            else
            {
                return new string[] { ".default" };
            }
        }

        /// <summary>
        /// Relational connections are tested first, then OLAP ones; any other IConnection gets
        /// .default.
        /// </summary>
        public static string[] GetScopes(IConnection conn)
        {
            if (conn is RelationalConnection relConn)
            {
                return GetScopes(relConn);
            }
            else if (conn is Connection olapConn)
            {
                return GetScopes(olapConn);
            }

            return new string[] { ".default" };
        }
    }
}
