/*
 * Runs one scheduled report delivery as a Quartz job, and acts as the context that reports render
 * against when no user is present. Execute reads the schedule guid from the job data map and loads
 * the schedule. It fills each distribution list, then adds members from the repository or from
 * Microsoft Graph group membership. The report processing inherited from the base class uses the
 * overrides here to render attachments and to send mail over SMTP or Exchange Web Services. Each
 * workbook opened during rendering raises Open, and the handler fills its connections with service
 * credentials or OAuth tokens taken from application settings. Any failure is logged, emailed to
 * the failure recipients and rethrown to Quartz.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.SessionState;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Controller.Scheduling;
using TalmeVio.Data;
using TalmeVio.Data.Configuration;
using TalmeVio.Extensions;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;
using TalmeVio.Security.Cryptography;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Security;
using TalmeVio.Web.Core;
using TalmeVio.Resources;
using Quartz;
using TalmeVio.IO;
using System.IO.Compression;
using GemBox.Email;
using GemBox.Email.Security;
using GemBox.Email.Smtp;
using GemBox.Document;
using SpreadsheetGear;
using System.Text.RegularExpressions;
using TalmeVio;
using Task = System.Threading.Tasks.Task;
using MailAddress = System.Net.Mail.MailAddress;
using MailMessage = GemBox.Email.MailMessage;
using SmtpClient = GemBox.Email.Smtp.SmtpClient;
using EmailAddress = TalmeVio.Model.Scheduling.EmailAddress;
using Group = Microsoft.Graph.Group;
using User = Microsoft.Graph.User;
using LogLevel = TalmeVio.Controller.Scheduling.LogLevel;
using ActiveDirectoryAuthentication = TalmeVio.Web.Site.Data.ActiveDirectoryAuthentication;
using AuthenticationTypes = TalmeVio.Data.AuthenticationTypes;
using ConnectionType = TalmeVio.Data.ConnectionType;

namespace TalmeVio.Web.Site.Scheduler
{
    using Enum = System.Enum;
    /// <summary>
    /// Quartz keeps changes to the job data map after each run and never runs two instances of this
    /// job key at the same time, so one schedule cannot overlap itself.
    /// </summary>
    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    public class ReportScheduleJob : ReportSchedulerControllerBase, IJob, IContext, IDisposable, IExtensionContext
    {
        /// <summary>
        /// Null until OnJobStart creates it; the SchedulingRenderer built in GetAttachmentDatas
        /// shares this dictionary of open workbooks.
        /// </summary>
        protected DisposableObjectDictionary<MvcWorkbook> _openWorkbooks;

        /// <summary>
        /// The logger comes from the service locator because the job is created by the scheduler
        /// rather than by a web request.
        /// </summary>
        public ReportScheduleJob() 
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }

        private TalmeVioLogger _logger;

        /// <summary>
        /// Created in OnJobStart from the current culture; null before that call.
        /// </summary>
        public DataEngine DataEngine { get; private set; }
        /// <summary>
        /// IContext members that have no meaning outside a web request return null or false, so
        /// callers reading them in a scheduled run get no request, response, application state or
        /// user.
        /// </summary>
        public HttpRequest Request { get { return null; } }
        public HttpResponse Response { get { return null; } }
        public HttpServerUtility Server { get { return HttpServerUtil; } }
        /// <summary>
        /// Reads HttpContext.Current, which Execute replaces with a fake context when none exists;
        /// it only has a session after Execute has started.
        /// </summary>
        public HttpSessionState Session { get { return HttpContext.Current.Session; } }
        public HttpApplicationState Application { get { return null; } }
        public bool IsPostBack { get { return false; } }
        public IPrincipal User { get { return null; } }
        public UserData UserData { get { return null; } }
        public CultureInfo CurrentCulture { get { return CultureInfo.CurrentCulture; } }
        /// <summary>
        /// Each of these getters returns a new empty list on every access, so anything added to the
        /// result is lost.
        /// </summary>
        public List<UserPassword> UserPasswords { get { return new List<UserPassword>(); } }
        public List<UserPassword> DBUserPasswords { get { return new List<UserPassword>(); } }
        public List<UserPassword> SqlUserPasswords { get { return new List<UserPassword>(); } }
        /// <summary>
        /// Static, so it is shared by every job instance; Server returns whatever was last assigned
        /// here.
        /// </summary>
        public static HttpServerUtility HttpServerUtil { get; set; }
        /// <summary>
        /// A new empty cache is built on each access, so no tokens carry over between reads.
        /// </summary>
        public WebAuthenticationCache WebAuthTokens { get { return new WebAuthenticationCache(); } }
        /// <summary>
        /// Read from the "applicationurl" job data entry in OnJobStart and passed into every
        /// AttachmentData.
        /// </summary>
        public string ApplicationUrl { get; private set; }

        public void Dispose()
        {
        }

        /// <summary>
        /// Subscribes to the workbook's Open event so that connection credentials are set when the
        /// workbook opens, not when it is created.
        /// </summary>
        public void CreateExtensions(WebBook Book)
        {
            ((TalmeVio.Extensions.IWorkbook)Book).Open += ReportScheduleJob_Open;
        }

        /// <summary>
        /// Walks the multidimensional connections first and then the relational ones. For each
        /// connection it writes a token, a user name and password, or type-specific settings. Power
        /// BI is handled before general server authentication configs, and those configs take
        /// precedence over the per-type switch.
        /// </summary>
        private void ReportScheduleJob_Open(object sender, EventArgs e)
        {
            TalmeVio.Web.Extensions.IWorkbook book = (TalmeVio.Web.Extensions.IWorkbook)sender;

            _logger.Debug("Begin {caller} for {workbook}", _logger.CallerName(), book.Name);

            // Cache auth token by the OAuthConfig (i.e. IConnectionType)
            var connTypeTokens = new Dictionary<string, OAuthTokenInfo>();
            // Returns the cached token for the config's key, or fetches one and caches it.
            OAuthTokenInfo GetOAuthToken(ServerAuthenticationConfiguration authConfig)
            {
                OAuthTokenInfo token;
                var key = authConfig.GetKey();

                // Tries a client secret first, then a key file, and returns null with a warning
                // when neither is configured. It assigns the enclosing token variable as well as
                // returning it.
                OAuthTokenInfo RetrieveOAuthToken()
                {
                    // The final client secret wins when it is set; otherwise the encrypted client
                    // secret is decrypted; otherwise secret is null and the key-file branch is
                    // tried.
                    var secret = DecodeConfigPassword(authConfig.ClientSecret, authConfig.FinalClientSecret);

                    if (secret != null)
                    {
                        // Use AD credentials from configuration file to get access token.
                        var authToken = AuthenticationRequest.FromOAuthConfig(authConfig, authConfig.EndpointType);
                        authToken.ClientSecret = secret;

                        var aad = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();
                        token = aad.GetOAuthTokenFromClientSecret(authToken, authConfig.Issuer);
                    }
                    else if (authConfig.KeyFile is not null)
                    {
                        var certThumbprint = authConfig.KeyId;
                        var resource = authConfig.Resource;
                        var scopes = authConfig.Scopes;

                        // Use AD credentials from configuration file to get access token.
                        var authToken = AuthenticationRequest.FromOAuthConfig(authConfig, authConfig.EndpointType);
                        // Unlike the secret branch, scopes and resource are copied onto the
                        // request explicitly before the assertion is built from the key file.
                        authToken.Scopes = authConfig.Scopes;
                        authToken.Resource = authConfig.Resource;

                        var aad = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();
                        // Authenticates with a client assertion built from the key file and KeyId
                        // instead of a secret.
                        token = aad.GetOAuthTokenFromClientAssertion(authToken, authConfig.KeyFile, authConfig.KeyId);
                    }
                    else
                    {
                        _logger.Warning("Found auth config for {authConfig} but could not use it.", key);
                        return null;
                    }
                    return token;
                }

                if (!connTypeTokens.TryGetValue(authConfig.GetKey(), out token))
                {
                    token = RetrieveOAuthToken();
                    connTypeTokens[key] = token;
                }

                return token;
            }

            for (var i = 0; i < book.Connections.Count; i++)
            {
                var connection = (Connection)book.Connections[i];
                _logger.Verbose("In {caller} {connection}, type = {type}", _logger.CallerName(), connection.Id, connection.Type);

                // Power BI has two flows. A stored user name and password is used when all three
                // settings are present; otherwise client id and secret are used. If neither set of
                // settings is complete, no token is written for the connection.
                if (connection.Type.IsPowerBi())
                {
                    // The default authority targets organization accounts; the client secret flow
                    // below may replace that path segment with a specific tenant.
                    string tenant = "https://login.microsoftonline.com/organizations/";
                    string[] scopes = new string[] { "https://analysis.windows.net/powerbi/api/.default" };
                    if (!String.IsNullOrEmpty(AppSettings.SchedulePBIUserID) && !String.IsNullOrEmpty(AppSettings.SchedulePBIPassword) && !String.IsNullOrEmpty(AppSettings.PowerBiClientID))
                    {
                        _logger.Verbose("In {caller} for Schedule User flow, IsPowerBi", _logger.CallerName());
                        var username = AppSettings.SchedulePBIUserID;
                        // The stored schedule password is decrypted through StringCipher before it
                        // is used.
                        var userplainText = StringCipher.Decrypt(AppSettings.SchedulePBIPassword, null);

                        IPublicClientApplication clientApp = PublicClientApplicationBuilder.Create(AppSettings.PowerBiClientID).WithAuthority(tenant, true).Build();
                        // The password is copied into a SecureString one character at a time
                        // because that is the form the username/password token call takes.
                        System.Security.SecureString password = new System.Security.SecureString();
                        foreach (var singleLetter in userplainText)
                        {
                            password.AppendChar(singleLetter);
                        }
                        // The handler is synchronous, so it blocks until MSAL returns. A failed
                        // acquisition surfaces from Wait as an AggregateException and escapes the
                        // Open handler.
                        var task = Task.Run(async () => await clientApp.AcquireTokenByUsernamePassword(scopes, username, password).ExecuteAsync());
                        task.Wait();
                        connection.Properties["XL3_SECURITYTOKEN"] = task.Result.AccessToken;
                    }
                    else if (!String.IsNullOrEmpty(AppSettings.SchedulePowerBiClientID) && !String.IsNullOrEmpty(AppSettings.SchedulePowerBiClientSecret))
                    {
                        _logger.Verbose("In {caller} for Client Secret flow, IsPowerBi", _logger.CallerName());
                        if (!AppSettings.SchedulePowerBiTenant.IsNullOrEmpty())
                        {
                            // Swaps the "organizations" segment for the configured tenant; with
                            // tenant "abc" the authority ends in "/abc/".
                            tenant = tenant.Replace("organizations", AppSettings.SchedulePowerBiTenant);
                        }

                        // Use AD credentials from configuration file to get access token.
                        var ad = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();
                        // Only a silent acquisition is allowed; interactive sign-in is disabled
                        // because no user is present.
                        string accessToken = ad.GetAccessTokenSilent(new AuthenticationRequest { Authority = tenant, ClientID = AppSettings.SchedulePowerBiClientID, ClientSecret = AppSettings.SchedulePowerBiClientSecret, TrySilent = true, TryInteractive = false, Scopes = scopes, RedirectUri = "" });
                        connection.Properties["XL3_SECURITYTOKEN"] = accessToken;
                    }
                }
                else
                {
                    // The null-conditional chain yields null when either settings level is absent,
                    // which sends the connection to the per-type switch below.
                    var serverAuth = AppSettings.ServerAuthentication?.ServerAuthenticationConfigurations?[InteractionTypes.NonInteractiveUserCredentials, connection];
                    if (serverAuth is not null)
                    {
                        _logger.Verbose("In {caller} for {connType}, found a ServerAuthenticationConfiguration", _logger.CallerName(), connection.Type);
                        connection.RequiresPassword = new BoolVariable(true); // currently have to require a password even if service account
                        // A user name and password from the config take priority over OAuth.
                        var (username, password) = DecodeCredentials(serverAuth);

                        // Both values must be present. If either is missing, the OAuth path is
                        // tried with the same config.
                        if (username is not null && password is not null)
                        {
                            connection.AuthenticationType = AuthenticationTypes.UsernamePassword;
                            connection.UserID = username;
                            connection.Password = password;
                        }
                        else
                        {
                            var token = GetOAuthToken(serverAuth);

                            if (token is not null)
                            {
                                connection.AuthenticationType = AuthenticationTypes.OAuth;
                                // The token object is stored as JSON under the security token
                                // property.
                                connection.Properties["XL3_SECURITYTOKEN"] = JsonConvert.SerializeObject(token); // for backwards compatibility
                                // The key is also listed as non-persisted so the token sits apart
                                // from the connection's persisted properties.
                                connection.Properties.NonPersistedKeys.Add("XL3_SECURITYTOKEN");
                            }
                        }
                    }
                    else
                    {
                        // Types without a case here keep whatever credentials the workbook already
                        // carries.
                        switch (connection.Type)
                        {
                            case ConnectionType.AmazonEMR: // this is two implementations of hive - no credentials required
                            case ConnectionType.Hortonworks:
                                // Nothing follows the switch in the loop, so continue behaves like
                                // break here.
                                continue;

                            case TalmeVio.Data.ConnectionType.AnalysisServicesAzure:
                                _logger.Verbose("In {caller} for ASAzure", _logger.CallerName());
                                connection.RequiresPassword = new BoolVariable(true);
                                connection.AuthenticationType = AuthenticationTypes.UsernamePassword;
                                connection.UserID = AppSettings.ScheduleASUserID;
                                // The final password takes precedence over the encrypted one; see
                                // DecodeConfigPassword.
                                connection.Password = DecodeConfigPassword(AppSettings.ScheduleASPassword, AppSettings.ScheduleASFinalPassword);
                                break;
                            
                            case ConnectionType.Dorrilia:
                                _logger.Verbose("In {caller} for Dorrilia", _logger.CallerName());
                                connection.RequiresPassword = new BoolVariable(true);
                                connection.AuthenticationType = AuthenticationTypes.UsernamePassword;
                                connection.UserID = AppSettings.ScheduleDorriliaUserID;
                                connection.Password = DecodeConfigPassword(AppSettings.ScheduleDorriliaPassword, AppSettings.ScheduleDorriliaFinalPassword);
                                break;

                            case ConnectionType.Britevio:
                                _logger.Verbose("In {caller} for Britevio", _logger.CallerName());
                                connection.RequiresPassword = new BoolVariable(true);
                                connection.AuthenticationType = AuthenticationTypes.UsernamePassword;
                                connection.UserID = AppSettings.ScheduleBritevioUserID;
                                // This password is used exactly as stored and is not passed
                                // through DecodeConfigPassword, unlike the other cases.
                                connection.Password = AppSettings.ScheduleBritevioPassword;
                                break;

                            case ConnectionType.TM1:
                                _logger.Verbose("In {caller} for TM1", _logger.CallerName());
                                connection.RequiresPassword = new BoolVariable(true);
                                connection.AuthenticationType = AuthenticationTypes.UsernamePassword;
                                connection.UserID = AppSettings.ScheduleTM1UserID;
                                connection.Password = DecodeConfigPassword(AppSettings.ScheduleTM1Password, AppSettings.ScheduleTM1FinalPassword);
                                // TM1 also needs the CAM namespace, which is passed as a
                                // connection property.
                                connection.Properties["XL3_TM1_CAM_NAMESPACE"] = AppSettings.ScheduleTM1CamNamespace;
                                break;

                            case ConnectionType.GoogleAnalytics:
                                _logger.Verbose("In {caller} for {connType}", _logger.CallerName(), connection.Type);
                                connection.RequiresPassword = new BoolVariable(true); // currently have to require a password even if service account
                                // Settings names are built from the enum name, so GoogleAnalytics
                                // reads "ScheduleGoogleAnalyticsUserID",
                                // "ScheduleGoogleAnalyticsPassword" and
                                // "ScheduleGoogleAnalyticsFinalPassword".
                                var (username, password) = DecodeCredentials(connection.Type);

                                // If either value is missing, the connection is left requiring a
                                // password but with no credentials set.
                                if (username is not null && password is not null)
                                {
                                    connection.AuthenticationType = AuthenticationTypes.UsernamePassword;
                                    connection.UserID = username;
                                    connection.Password = password;
                                }
                                break;
                        }
                    }
                }
            }

            // Only Azure relational connections get settings. They go into the prompted user and
            // password fields rather than into stored credentials.
            for (var i = 0; i < book.SqlConnections.Count; i++)
            {
                var connection = (RelationalConnection)book.SqlConnections[i];

                _logger.Verbose("In {caller} {connection}, type = {type}", _logger.CallerName(), connection.Id, connection.Type);

                if (connection.Type == RelationalConnectionType.Azure)
                {
                    _logger.Verbose("In {caller} Azure relational connection", _logger.CallerName());
                    connection.AuthenticationType = AuthenticationTypes.UsernamePassword;
                    connection.PromptedUserID = AppSettings.ScheduleAzureSqlUserID;
                    connection.PromptedPassword = DecodeConfigPassword(AppSettings.ScheduleAzureSqlPassword, AppSettings.ScheduleAzureSqlFinalPassword);
                }
            }
        }

        /// <summary>
        /// Sets the per-run state that rendering relies on. Execute calls it after the schedule is
        /// loaded and before reports are processed.
        /// </summary>
        internal void OnJobStart(IJobExecutionContext context)
        {
            _logger.Debug("Begin {caller} for {schedule}", _logger.CallerName(), context.JobDetail.JobDataMap["schedule"]);

            DataEngine = Data.DataExtensionMethods.CreateDataEngine(CurrentCulture, true, true);

            ApplicationUrl = context.JobDetail.JobDataMap.GetString("applicationurl");
            _openWorkbooks = new DisposableObjectDictionary<MvcWorkbook>();
        }

        /// <summary>
        /// Builds an HttpContext over a SimpleWorkerRequest for the embedded scheduling path, with
        /// an empty query and output written to a StringWriter. A fake session and the scheduler
        /// identity are attached, so session- and user-dependent code can run on a scheduler
        /// thread.
        /// </summary>
        protected static HttpContext FakeHttpContext()
        {
            StringWriter stringWriter = new StringWriter();
            HttpContext context = new HttpContext(new SimpleWorkerRequest(TalmeVio.Web.Repository.Repository.EmbeddedSchedulingRequestPath, string.Empty, stringWriter));
            WebControls.Session.CreateFakeSession(context);
            WebControls.Session.SetSchedulerIdentity(context);
            context.User = new ClaimsPrincipal(new SchedulingIdentity());
            return context;
        }

        /// <summary>
        /// Order matters. The fake context comes first, then the optional impersonation, loading
        /// the schedule, OnJobStart, filling lists, expanding roles and processing reports. Success
        /// and failure are each logged as a schedule run.
        /// </summary>
        public virtual async Task Execute(IJobExecutionContext context)
        {
            List<string> tempContent = null;
            try
            {
                // Quartz threads have no HTTP context, so one is created only when absent; an
                // existing context is left in place.
                if (HttpContext.Current == null)
                {
                    HttpContext.Current = FakeHttpContext();
                }

                _logger.Debug("Begin {caller} for {schedule}", _logger.CallerName(), context.JobDetail.JobDataMap["schedule"]);

                var repo = new TalmeVio.Web.Repository.Repository(null, true);

                // Guid.Parse throws FormatException on a malformed value, which reaches the catch
                // below.
                string scheduleGuid = (string)context.JobDetail.JobDataMap.Get("schedule");
                // When an impersonation API token is configured, the thread context is set up to
                // act as the schedule's owner before the schedule itself is read.
                if (!string.IsNullOrEmpty(AppSettings.Lordanor.ImpersonationApiToken))
                {
                    _logger.Verbose("In {caller} setting Lordanor impersonation token", _logger.CallerName());
                    TaskThreadContext lordanorImpersonationContext = (TaskThreadContext)ServiceProvider.Current.GetInstance<TalmeVio.TaskThreadContext>();
                    TaskThreadContext.Current = lordanorImpersonationContext;
                    lordanorImpersonationContext.SetImpersonationName(repo.GetScheduleOwner(Guid.Parse(scheduleGuid)));
                }
                
                // The "as" cast yields null when the stored schedule is not a ReportSchedule; the
                // logging calls use ?. to allow for that.
                ReportSchedule = repo.GetSchedule(Guid.Parse(scheduleGuid)) as ReportSchedule;
                _logger.Verbose("In {caller} got schedule {schedule}", _logger.CallerName(), ReportSchedule?.Name);
                // Quartz gives no next fire time after a trigger's final firing; NextRunTime is
                // then left unchanged. Otherwise the UTC time is converted to local time.
                if (context.NextFireTimeUtc is not null)
                {
                    _logger.Debug("In {caller} set next run to {nextRun} for {schedule}", _logger.CallerName(), context.NextFireTimeUtc, ReportSchedule?.Name);
                    ReportSchedule.NextRunTime = context.NextFireTimeUtc.Value.DateTime.ToLocalTime();
                }
                LogController.LogScheduleStart(ReportSchedule);

                // Must run before ProcessReportInfos because rendering uses _openWorkbooks,
                // ApplicationUrl and DataEngine, which are set there.
                OnJobStart(context);
                // Used by name templates and the failure report. If an exception occurs before
                // this assignment, the catch uses whatever _runTime already holds.
                _runTime = context.FireTimeUtc.DateTime.ToLocalTime();

                // Created here so the catch can tell whether the run got this far; while it is
                // still null, the error log gets an empty array.
                tempContent = new List<string>();
                _logger.Verbose("In {caller} retrieving distribution lists", _logger.CallerName());
                // A single list that cannot be filled aborts the whole run through the exception
                // below, so no report is sent to anyone.
                foreach (DistributionList l in ReportSchedule.DistributionLists)
                {
                    DateTime startTime = DateTime.Now;
                    if (!DistributionListController.FillDistributionList(l, out string error))
                    {
                        _logger.Information("In {caller} Unable to fill distribution list {name}: {fullError}", _logger.CallerName(), l.Name, error);
                        throw new Exception("Unable to fill distribution list " + l.Name + " : " + error);
                    }
                }

                // Runs after the lists are filled, so role-derived groups are added alongside the
                // members just filled.
                await ExpandRoleMembers(repo);

                List<ReportDetails> reportInfos = GetReportInfos(out Granularity scheduleGranularity);

                ProcessReportInfos(tempContent, scheduleGranularity, reportInfos, out int deliveredEmails, out int savesToReportLibrary);
                _logger.Information("In {caller} schedule {schedule} complete", _logger.CallerName(), ReportSchedule?.Name);
                // The message reports the delivered and saved counts that ProcessReportInfos
                // returned through its out parameters.
                LogController.LogScheduleRun(new ScheduleRunResult(LogLevel.Information, string.Format("The report has been sent to {0} recipients and saved {1} times.", deliveredEmails, savesToReportLibrary), context.FireTimeUtc.DateTime, ReportSchedule, tempContent.ToArray()));
            }
            catch (Exception exc)
            {
                // The exception is written to the application log, the schedule log, an email to
                // the failure recipients and the schedule run log, in that order.
                new LoggedException(exc).LogException();
                LogController.LogLine(Guid.Empty, DateTime.Now, LogLevel.Error, "Schedule Run", exc.ToString());

                // Attempt to send a email failure report.
                SendFailureReport(_runTime, "An exception occurred: " + Environment.NewLine + exc.ToString());
                LogController.LogScheduleRun(new ScheduleRunResult(LogLevel.Error, "An exception occurred: " + Environment.NewLine + exc.ToString(), _runTime, ReportSchedule, tempContent == null ? new string[0] : tempContent.ToArray()));

                // Rethrown as JobExecutionException so Quartz records the run as failed.
                throw new JobExecutionException(exc);
            }
        }

        /// <summary>
        /// Each tuple is (display name, locale, email). Users lacking a mail or display name are
        /// skipped. Nested groups are expanded recursively with a visited set, so each group is
        /// expanded once even when membership is circular, and duplicates by email keep their
        /// first occurrence. The locale is always empty here.
        /// </summary>
        private async Task<List<Tuple<string, string, string>>> GetGroupMembers(GraphServiceClient graph, string id, HashSet<string> visitedGroups = null)
        {
            List<Tuple<string, string, string>> result = new List<Tuple<string, string, string>>();
            visitedGroups = visitedGroups ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // HashSet.Add returns false for a group already visited, which ends the recursion with
            // an empty list.
            if (!visitedGroups.Add(id)) return result;
            // The first page of members is read here; the loop below follows NextPageRequest until
            // Graph reports no further page.
            IGroupMembersCollectionWithReferencesPage membersPage = await graph.Groups[id].Members.Request().GetAsync();
            List<DirectoryObject> allMembers = new List<DirectoryObject>(membersPage);
            while (membersPage.NextPageRequest != null)
            {
                membersPage = await membersPage.NextPageRequest.GetAsync();
                allMembers.AddRange(membersPage);
            }
            // Only User and Group objects are used; other directory object types among the members
            // are ignored.
            foreach (User u in allMembers.OfType<User>())
            {
                if (!String.IsNullOrEmpty(u.Mail) && !String.IsNullOrEmpty(u.DisplayName))
                {
                    result.Add(new Tuple<string, string, string>(u.DisplayName, "", u.Mail));
                }
            }
            foreach (Group grp in allMembers.OfType<Group>())
            {
                List<Tuple<string, string, string>> memberGroupResult = await GetGroupMembers(graph, grp.Id, visitedGroups);
                result.AddRange(memberGroupResult);
            }
            return result.DistinctBy(v => v.Item3).ToList();
        }

        /// <summary>
        /// Replaces the role-derived groups of every distribution list. Earlier expansions tagged
        /// with the list's guid are removed first, so repeated runs do not stack duplicate groups.
        /// Members come from the repository, or from Graph when running as an App Service that is
        /// not Lordanor-hosted.
        /// </summary>
        internal async Task<bool> ExpandRoleMembers(TalmeVio.Web.Repository.Repository repo)
        {
            _logger.Verbose("Begin {caller} for schedule {schedule}", _logger.CallerName(), ReportSchedule?.Name);
            GraphServiceClient graph = null; // Initialize on demand
            foreach (var l in ReportSchedule.DistributionLists)
            {
                // remove any distribution groups that are the results of a previous expansion of distribution lists.
                l.Groups.RemoveAll(g => g.SourceDistributionList == l.Guid);
                // Each tuple is (display name, locale, email), the same shape GetGroupMembers
                // produces.
                List<Tuple<string, string, string>> members = new List<Tuple<string, string, string>>();
                // On-premises and Lordanor-hosted setups expand roles through the repository. Other
                // App Service setups resolve role ids through Microsoft Graph.
                if (!AppSettings.IsAppService || AppSettings.Lordanor.IsLordanorHosted)
                {
                    members.AddRange(repo.ExpandRoleMembers(l.Guid, ReportSchedule.Guid));
                }
                else
                {
                    // In the Graph path each returned id is treated as a group id and expanded
                    // through GetGroupMembers.
                    List<string> ids = repo.GetRoleMembers(l.Guid,  ReportSchedule.Guid);
                    foreach (string id in ids)
                    {
                        // The Graph client is created at most once per call and only if some list
                        // has role ids, so no token is requested when there is nothing to expand.
                        if (graph is null)
                        {
                            graph = await GetMSGraphClient();
                        }
                        List<Tuple<string, string, string>> groupMembers = await GetGroupMembers(graph, id);
                        members.AddRange(groupMembers);
                    }
                }
                // Lists with no members get no role groups; the removal above still applies to
                // them.
                if (members.Count <= 0)
                {
                    continue;
                }
                // Groups by display name, so entries ("Ann", "", a@x) and ("Ann", "", b@x) become
                // one DistributionGroup holding both addresses. The locale is taken from the first
                // entry of each group.
                var memberGroups = members.GroupBy(i => i.Item1);
                foreach (var mg in memberGroups)
                {
                    DistributionGroup g = new DistributionGroup()
                    {
                        Name = l.Name,
                        SourceDistributionList = l.Guid
                    };
                    if (!String.IsNullOrEmpty(mg.First().Item2))
                    {
                        // GetCultureInfo throws CultureNotFoundException for an unknown name, and
                        // nothing here catches it.
                        g.Locale = CultureInfo.GetCultureInfo(mg.First().Item2);
                    }
                    else
                    {
                        g.Locale = CultureInfo.CurrentCulture;
                    }

                    foreach (var member in mg)
                    {
                        try
                        {
                            // The MailAddress constructor throws on a malformed address; such
                            // members are skipped, and the group is still added even if every
                            // member was skipped.
                            g.Members.Add(new EmailAddress() { Email = new MailAddress(member.Item3, member.Item1) });
                        }
                        catch
                        {
                            //not a valid email address
                        }
                    }
                    l.Groups.Add(g);
                }
            }
            _logger.Verbose("End {caller}", _logger.CallerName());
            // Returns true whenever it completes; failures surface only as exceptions.
            return true;
        }

        /// <summary>
        /// Gets an app-only token with the schedule client id, tenant and secret. The token is
        /// fetched once and captured by the delegate, so every request from this client sends that
        /// same bearer token.
        /// </summary>
        internal static async Task<GraphServiceClient> GetMSGraphClient()
        {
            IConfidentialClientApplication confidentialClientApplication = ConfidentialClientApplicationBuilder.Create(AppSettings.ScheduleClientId)
                                                          .WithTenantId(AppSettings.ScheduleTenant)
                                                          .WithClientSecret(AppSettings.ScheduleClientSecret)
                                                          .Build();

            var token = await confidentialClientApplication.AcquireTokenForClient(new string[] { "https://graph.microsoft.com/.default" }).ExecuteAsync();
            
            return new GraphServiceClient(new DelegateAuthenticationProvider((requestMessage) =>
            {
                requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.AccessToken);
                // Completed task: the delegate only sets the header and has nothing to await.
                return Task.FromResult(0);
            }
                ));
        }
        
        /// <summary>
        /// Does nothing when there is no schedule or no failure recipients. Send errors are logged
        /// and swallowed, so the caller's original exception is still the one rethrown.
        /// </summary>
        private void SendFailureReport(DateTime attemptTime, string description)
        {
            if (ReportSchedule == null)
                return;

            if (!ReportSchedule.FailureRecipients.Any())
                return;

            try
            {
                // Sent as plain text with no attachments; the time is formatted like "2024-01-31
                // 14:05:00".
                SendEmailImpl(
                   ReportSchedule.FailureRecipients.Select(m => new MailAddress(m.Email.Address, m.Email.DisplayName)),
                   "TalmeVio Scheduling Service - Failure (" + ReportSchedule.Name + ")", false,
                   string.Format("The scheduled email '{0}' failed at {1:yyyy-MM-dd HH:mm:ss}.\r\n\r\nDetails:\r\n{2}", ReportSchedule.Name, attemptTime, description),
                    null);
            }
            catch (Exception e)
            {
                LogController.LogLine(Guid.Empty, DateTime.Now, LogLevel.Error, ReportSchedule.Name, "An error occurred while sending a failure email.\r\n" + e.ToString());
            }
        }

        /// <summary>
        /// Not supported when running as the scheduler; any caller gets NotSupportedException.
        /// </summary>
        public string GenerateReportUrl(string Path, int Dpi, Dictionary<string, string> Parameters)
        {
            throw new NotSupportedException();
        }

        public bool IsAllowed(string Feature)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Parsed from the ScheduleEmailType setting; Smtp is the default value, so any unparsed
        /// setting means SMTP.
        /// </summary>
        private enum ServerTypes
        {
            Smtp,
            Exchange
        }

        /// <summary>
        /// Renders one report configuration in the configured format and wraps the results as
        /// attachments. The email addresses out value comes from the renders. PDF is used for PDF
        /// and for any render type not listed.
        /// </summary>
        protected override IEnumerable<AttachmentData> GetAttachmentDatas(ReportRunConfig config, List<ReportDetails> allReports, string[] paramNames, string[] paramValues, Dictionary<string, string> overrideParameters, string sendIfTrueParamName, string emailAddressesParamName,
            out string[] emailAddresses)
        {
            // The schedule's user id is passed as the effective user name only when the setting
            // enables it; otherwise null is passed.
            string effectiveUserData = AppSettings.SchedulerUseEffectiveUserName ?    config.UserID : null;
            // The renderer shares this job's workbook dictionary, so workbooks it opens trigger
            // the Open handler here.
            SchedulingRenderer renderer = new SchedulingRenderer(this, config.Locale, _openWorkbooks);
            renderer.FromEmbeddedScheduler = true;
            RenderParameters renderParameters = new RenderParameters(config.Report.Path, config.Locale.Name, config.Roles.ToArray(), config.ParameterNames, config.ParameterValues, sendIfTrueParamName, emailAddressesParamName);
            AreaParameters areaParameters = new AreaParameters((int)config.Report.RenderAreaType, config.Report.RenderAreaDetail);

            List<AttachmentData> result = new List<AttachmentData>();
            switch (config.Report.RenderType)
            {
                case ReportRenderType.Excel:
                    result.AddRange(
                        GetAttachmentDataFfromSingleRender(renderer.RenderReportAsStaticExcelForScheduler(
                            renderParameters, areaParameters, config.Report.ConvertFormulasToValues),
                            out emailAddresses));
                    break;
                
                case ReportRenderType.EmbeddedImage:
                    result.AddRange(
                        GetAttachmentDataFfromSingleRender(
                            renderer.RenderReportAsEmbeddedImage(renderParameters, effectiveUserData),
                            out emailAddresses, isEmbeddedImage:  true));
                    break;

                case ReportRenderType.PowerPoint:
                    result.AddRange(
                        GetAttachmentDataFfromSingleRender(renderer.RenderReportAsPowerPoint(
                            renderParameters, areaParameters, effectiveUserData), out emailAddresses));
                    break;

                // CSV and TSV renders return a sequence of results, each becoming its own
                // attachment.
                case ReportRenderType.CommaSeparatedValues:
                    result.AddRange(
                        GetAttachmentDatasFromMultipleRenders(renderer.RenderReportAsCommaSeparatedValues(
                            renderParameters), out emailAddresses));
                    break;

                case ReportRenderType.TabSeparatedValues:
                    result.AddRange(
                        GetAttachmentDatasFromMultipleRenders(renderer.RenderReportAsTabSeparatedValues(
                            renderParameters), out emailAddresses));
                    break;

                case ReportRenderType.Pdf:
                default:
                    result.AddRange(
                        GetAttachmentDataFfromSingleRender(renderer.RenderReportAsPdfForScheduler(
                            renderParameters, areaParameters, effectiveUserData), out emailAddresses));
                    break;
            }
            return result;

            // Builds one AttachmentData per render. tempEmailAddresses ends up as the last
            // render's addresses, and stays null when there are no renders.
            IEnumerable<AttachmentData> GetAttachmentDatasFromMultipleRenders(IEnumerable<SchedulingRenderer.RenderResult> renders, out string[] tempEmailAddresses, bool isEmbeddedImage = false)
            {
                tempEmailAddresses = null;
                List<AttachmentData> attachmentInfos = new List<AttachmentData>();
                foreach (SchedulingRenderer.RenderResult render in renders)
                {
                    tempEmailAddresses = render.EmailAddresses;
                    // Resolves the save-to-file path template against the run time, report,
                    // locale, roles and override parameters.
                    string customReportName = _resolver.ResolveTextTemplate(allReports, _runTime, config.Report.SaveReportToFilePath, config.Report, config.Locale, null, null, config.Roles, overrideParameters, true);
                    // A non-blank override filename template replaces the name the renderer chose.
                    if (!String.IsNullOrWhiteSpace(config.Report.OverrideFilename))
                    {
                        render.ReportName = _resolver.ResolveTextTemplate(allReports, _runTime, config.Report.OverrideFilename, config.Report, config.Locale, null, null, config.Roles, overrideParameters, true);
                    }
                    attachmentInfos.Add(new AttachmentData(render.ReportName, config.Report.Path, render.ReportExtension, render.File,
                        paramNames, paramValues, config.Report.EmailHyperlink,
                        config.Report.IncludeHyperlinkToolbarParameter, config.Report.EmailAttachment,
                        config.Report.SaveReportToFile, customReportName, config.Report.EmailSaveReportToFilePath,
                        isEmbeddedImage, ApplicationUrl));
                }

                return attachmentInfos;
            }

            // Wraps a single result in a one-element array so both paths share the same
            // conversion.
            IEnumerable<AttachmentData> GetAttachmentDataFfromSingleRender(SchedulingRenderer.RenderResult render, out string[] tempEmailAddresses, bool isEmbeddedImage = false) 
                => GetAttachmentDatasFromMultipleRenders(new SchedulingRenderer.RenderResult[] { render }, out tempEmailAddresses, isEmbeddedImage);
        }

        /// <summary>
        /// Per-user placeholders are the repository's user field names.
        /// </summary>
        protected override List<string> GetPerUserPlaceholdersImpl()
        {
            var repo = new TalmeVio.Web.Repository.Repository(null, true);
            return repo.GetRepositoryUserFields();
        }

        /// <summary>
        /// Concatenates the expansion of each collection for this schedule; a user found in several
        /// collections appears once per collection.
        /// </summary>
        protected override IEnumerable<RepositoryUser> ExpandRepositoryMembers(RepositoryMemberCollection repositoryMemberCollection, Guid scheduleGuid)
        {
            var repo = new TalmeVio.Web.Repository.Repository(null, true);

            var users = new List<RepositoryUser>();
            foreach (var collection in repositoryMemberCollection)
            {
                users.AddRange(repo.ExpandMembers(collection, scheduleGuid));
            }

            return users;
        }

        /// <summary>
        /// Reads server, user, sender and type from settings and sends through Exchange or SMTP.
        /// Only attachments flagged for email are passed on, and a null attachment list is treated
        /// as empty.
        /// </summary>
        protected override void SendEmailImpl(IEnumerable<MailAddress> recipients, string subject, bool isHtml, string bodyText, List<AttachmentData> attachmentInfos)
        {
            string serverTypeString = AppSettings.ScheduleEmailType;
            string address = AppSettings.ScheduleEmailServer;
            string username = AppSettings.ScheduleEmailUser;
            string from = AppSettings.ScheduleEmailFrom;

            // With no configured sender, the login user name is used as the From address.
            if (string.IsNullOrEmpty(from))
            {
                from = username;
            }

            // Case-insensitive parse, so "exchange" also selects Exchange. On failure serverType
            // keeps its default, Smtp.
            Enum.TryParse(serverTypeString, true, out ServerTypes serverType);
            //Look up the SMTP server, then create and send the mail
            if (AppSettings.ScheduleDebugInfo)
            {
                // The machine name is appended directly to the body, with no separating line
                // break.
                bodyText += "**DEBUG INFO**: server:" + Environment.MachineName;
            }

            // We are only going to send the email attachments.
            var emailAttachments = (attachmentInfos ?? new List<AttachmentData>()).Where(a => a.EmailAttachment);

            if (serverType != ServerTypes.Exchange)
            {
                int? port = AppSettings.ScheduleEmailPort;
                string serverTypeSSL = AppSettings.ScheduleEmailSSLType;
                string password = AppSettings.ScheduleEmailPassword;
                
                // An unparsed SSL setting leaves the default ConnectionSecurity value.
                Enum.TryParse(serverTypeSSL, true, out ConnectionSecurity sslType);

                SendEmailGemBoxSmtp(recipients, subject, isHtml, bodyText, emailAttachments, address, port, username, password, from, sslType);
            }
            else
            {
                SendEmailMicrosoftExchange(recipients, subject, isHtml, bodyText, emailAttachments, address, username, from);
            }
        }

        /// <summary>
        /// Gets an app-only token for Exchange Online with the schedule client id, secret and
        /// tenant. It then connects to EWS while impersonating the configured user's mailbox and
        /// sends a single message with every recipient on Bcc.
        /// </summary>
        private void SendEmailMicrosoftExchange(IEnumerable<MailAddress> recipients, string subject, bool isHtml, string bodyText, IEnumerable<AttachmentData> attachmentInfos, string address, string username, string from)
        {
            _logger.Debug("Begin {caller} for {subject}", _logger.CallerName(), subject);
            _logger.Verbose("In {caller}, get access token", _logger.CallerName());
            string ResourceURL = "https://outlook.office365.com/.default";
            IConfidentialClientApplication cca = ConfidentialClientApplicationBuilder.Create(AppSettings.ScheduleClientId)
                .WithClientSecret(AppSettings.ScheduleClientSecret)
                .WithTenantId(AppSettings.ScheduleTenant)
                .Build();

            var task = Task.Run(async () =>
            {
                AuthenticationResult result = await cca.AcquireTokenForClient(new string[] { ResourceURL }).ExecuteAsync();
                return result;
            });

            // Blocks the calling thread until the token arrives; a failure surfaces here as an
            // AggregateException.
            task.Wait();
            var token = task.Result.AccessToken;
            _logger.Verbose("In {caller}, create exchange client", _logger.CallerName());
            // Falls back to the Exchange Online EWS endpoint when no server address is configured.
            var exchangeServer = address.IsNullOrEmpty() ? @"https://outlook.office365.com/EWS/Exchange.asmx" : address;
            ExchangeService service = new ExchangeService()
            {
                Url = new Uri(exchangeServer),
                Credentials = new OAuthCredentials(token),
                ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, username)
            };
            // The anchor mailbox header matches the impersonated user so requests are routed to
            // that mailbox.
            service.HttpHeaders.Add("X-AnchorMailbox", username);

            _logger.Verbose("In {caller}, create message", _logger.CallerName());
            EmailMessage emailMessage = new EmailMessage(service) { From = from, Subject = subject };
            foreach (var r in recipients)
            {
                // Recipients go on Bcc, so none of them sees the others' addresses.
                emailMessage.BccRecipients.Add(r.DisplayName, r.Address);
            }

            if (isHtml)
            {
                EmailController.PrepareHtmlBodyText(bodyText, emailMessage);
            }
            else
            {
                emailMessage.Body = new MessageBody(Microsoft.Exchange.WebServices.Data.BodyType.Text, bodyText);
            }

            foreach (var a in attachmentInfos)
            {
                // Embedded images are marked inline with the attachment guid as content id, so the
                // HTML body can refer to them by that id.
                var attachment = emailMessage.Attachments.AddFileAttachment(a.GetAttachmentFullName(), a.FileBytes);
                if (a.IsEmbeddedImage)
                {
                    attachment.IsInline = true;
                    attachment.ContentId = a.Guid.ToString();
                }
            }
            _logger.Verbose("In {caller}, send message", _logger.CallerName());
            emailMessage.Send();
        }

        /// <summary>
        /// Precedence: a non-empty final password is returned as is; otherwise a non-empty
        /// encrypted password is decrypted; otherwise null. With final "" and encrypted "X", the
        /// result is the decryption of "X".
        /// </summary>
        internal static string DecodeConfigPassword(string encryptedPassword, string finalPassword)
        {
            if (!string.IsNullOrEmpty(finalPassword))
            {
                return finalPassword;
            }
            if (!string.IsNullOrEmpty(encryptedPassword))
            {
                return StringCipher.Decrypt(encryptedPassword, null);
            }
            return null;
        }

        /// <summary>
        /// The user name is returned as stored; the password follows DecodeConfigPassword's
        /// precedence, so either part may be null.
        /// </summary>
        internal static (string, string) DecodeCredentials(ServerAuthenticationConfiguration authConfig)
        {
            string username = authConfig.UserName;
            string password = DecodeConfigPassword(authConfig.Password, authConfig.FinalPassword);
            return (username, password);
        }

        /// <summary>
        /// Looks up "Schedule{Type}UserID", "Schedule{Type}Password" and
        /// "Schedule{Type}FinalPassword", with the type's enum name in place of {Type}.
        /// </summary>
        internal static (string, string) DecodeCredentials(TalmeVio.Data.ConnectionType connType)
        {
            string typeName = connType.ToString();
            string username = AppSettings.GetString("Schedule" + typeName + "UserID");
            string password = DecodeConfigPassword(AppSettings.GetString("Schedule" + typeName + "Password"), AppSettings.GetString("Schedule" + typeName + "FinalPassword"));
            return (username, password);
        }

        /// <summary>
        /// Builds a GemBox message with every recipient on Bcc and sends it over one SMTP
        /// connection. Authentication happens only when a user name is configured.
        /// </summary>
        private static void SendEmailGemBoxSmtp(IEnumerable<MailAddress> recipients, string subject, bool isHtml, string bodyText, IEnumerable<AttachmentData> attachmentInfos, string address, int? port, string username, string password, string from, ConnectionSecurity ssl)
        {
            MailMessage m = new MailMessage(from);
            foreach (var r in recipients)
            {
                m.Bcc.Add(new GemBox.Email.MailAddress(r.Address, r.DisplayName));
            }

            m.Subject = subject;

            if (isHtml)
            {
                EmailController.PrepareHtmlBodyText(bodyText, m);
            }
            else
            {
                m.BodyText = bodyText;
            }


            // Add in all the attachments.
            foreach (var attachmentInfo in attachmentInfos)
            {
                // Each attachment is built from a stream over the report bytes and named with the
                // full attachment name.
                using (var stream = new MemoryStream(attachmentInfo.FileBytes))
                {
                    var attachment = new GemBox.Email.Attachment(stream, attachmentInfo.GetAttachmentFullName());
                    if (attachmentInfo.IsEmbeddedImage)
                    {
                        // Embedded images get the attachment guid as content id, matching the
                        // Exchange path.
                        attachment.ContentId = attachmentInfo.Guid.ToString();
                    }
                    m.Attachments.Add(attachment);
                }
            }
            //Send the mail
            using (SmtpClient client = new SmtpClient(address, port ?? 25, ssl))
            {
                client.Connect();
                if (!String.IsNullOrEmpty(username))
                {
                    client.Authenticate(username, password); //Don't need to authenticate if our server is configured to allow connections from known IPs, e.g. the host server
                }
                client.SendMessage(m);
            }
        }
    }
}
