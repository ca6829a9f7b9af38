/*
 * Holds the session-state key names and static helpers that work on an ASP.NET session. The
 * helpers seed the credential collections, impersonate the configured Windows user, and count
 * sessions against the concurrent-user licence. A boolean CountInLicense flag in the session,
 * checked twice under a lock, keeps the start and end calls on LicenseCheck paired. The class can
 * also build a fake session, and a scheduler identity, for work that runs outside a normal
 * request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Security.Principal;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Reflection;


using DE = TalmeVio.Data.DataEngine;

using TalmeVio.Web.Core;
using TalmeVio.Web.Licensing;
using TalmeVio.Data;

using TalmeVio.Extensions;
using TalmeVio.Model.PublishedFiles;

using TalmeVio.Model;
using TalmeVio.Repository;

using CultureInfo = System.Globalization.CultureInfo;
using TalmeVio.Controller;

namespace TalmeVio.Web.Site.WebControls
{
    public static class Session
    {
        #region Constants
        /// <summary>
        /// Each constant is the key string for one entry in HttpSessionState; other files import
        /// this class under the alias SessionKeys.
        /// </summary>
        public const string DataEngine = "DataEngine";
        public const string Passwords = "Passwords";
        public const string DBPasswords = "DBPasswords";
        public const string SqlPasswords = "SqlPasswords";
        public const string WebAuthTokens = "WebAuthTokens";
        public const string ActiveDirectoryAuthentication = "ActiveDirectoryAuthentication";
        public const string WritebackManager = "WritebackManager";
        public const string UserData = "UserData";
        public const string UserSettings = "UserSettings";
        public const string ApplicationContext = "ApplicationContext";
        public const string Workbooks = "Workbooks";
        public const string Analyticsbooks = "Analyticsbooks";
        public const string Maps = "Maps";
        public const string SmallMultiples = "SmallMultiples";
        public const string NumberFormat = "NumberFormat";
        public const string Culture = "Culture";
        public const string Dpi = "Dpi";
        public const string UtilityBook = "UtilityBook";
        public const string CountInLicense = "CountInLicense";
        public const string AvailableCommentTags = "AvailableCommentTags";
        public const string TokenAppliesTo = "TokenAppliesTo";
        public const string RemoteAddress = "RemoteAddress";
        public const string UserID = "UserID";
        public const string LicenseInspector = "LicenseInspector";
        public const string LicenseValid = "LicenseValid";
        public const string Dimensions = "Dimensions";
        public const string CellFormats = "CellFormats";
        public const string ConditionalFormats = "ConditionalFormats";
        public const string Filter = "Filter";
        public const string Ranking = "Ranking";
        public const string Highlights = "Highlights";
        public const string ImpersonateUserName = "ImpersonateUserName";
        public const string ImpersonateDomain = "ImpersonateDomain";
        public const string ImpersonatePassword = "ImpersonatePassword";
        public const string EmbeddedInPowerBI = "EmbeddedInPowerBI";
        public const string SessionExtensions = "SessionExtensions";
        public const string TelemetryClient = "TelemetryClient";
		#endregion

        /// <summary>
        /// Overwrites any existing entries with new empty collections, so calling it on a live
        /// session discards stored credentials and tokens.
        /// </summary>
        public static void SetupSessionCollections(HttpSessionState session)
        {
            session[Passwords] = new List<UserPassword>();
            session[DBPasswords] = new List<UserPassword>();
            session[SqlPasswords] = new List<UserPassword>();
            session[WebAuthTokens] = new WebAuthenticationCache();
        }

        /// <summary>
        /// Returns an empty sequence when the entry is missing or is not a List of
        /// ISessionExtension, so callers can enumerate without null checks.
        /// </summary>
        public static IEnumerable<Web.Extensions.ISessionExtension> GetExtensions(this HttpSessionState session)
        {
            var extensions = session[SessionExtensions] as List<Web.Extensions.ISessionExtension>;
            return extensions ?? Enumerable.Empty<Web.Extensions.ISessionExtension>();
        }

        public static IDisposable ImpersonateUser(HttpSessionState session)
        {
            System.Security.Principal.WindowsImpersonationContext impersonationContext;

            // Impersonation needs both a user name and a password. Either one being null or empty
            // means no impersonation, and null is returned.
            var username = (string)session[ImpersonateUserName];
            var password = (string)session[ImpersonatePassword];

            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                // The domain may be null; only the user name and password are checked.
                var domain = (string)session[ImpersonateDomain];
                impersonationContext = TalmeVio.Web.Security.Identity.ImpersonateUser(username, domain, password);
            }
            else
            {
                impersonationContext = null;
            }

            if (impersonationContext != null)
            {
                // The data engine is told only when impersonation actually started, so its
                // connections are not reused under the previous identity.
                var de = session[DataEngine] as DE;
                // Must recreate to avoid stale impersonation context in connections.
                if (de != null)
                {
                    de.ImpersonationChanged();
                }
            }

            // Returns null when no impersonation happened. Disposing a non-null
            // WindowsImpersonationContext undoes the impersonation, so callers can wrap this call
            // in a using block.
            return impersonationContext;
        }

        /// <summary>
        /// Checks to see if this request is valid for the current licence.
        /// </summary>
        public static void CheckLicensing(HttpApplicationState Application, HttpSessionState Session)
        {
            //Track the current session.
            if (AddSessionToBeCounted(Application, Session))
            {
                // Validity is checked only for countable sessions. Result values other than the
                // two listed fall through without an exception.
                switch(LicenseCheck.IsRequestValid(Application, Session)) {
                case RequestValidResult.InvalidLicense:
                    throw new InvalidLicenseException("Invalid licence.");
                case RequestValidResult.TooManyUsers:
                    throw new InvalidLicenseException("Too many users.");
                }

            }
            else if (LicenseCheck.IsNamedUser && string.IsNullOrEmpty(AppSettings.SQLRepositoryConnectionString))
            {
                // Reached when the session is not countable. A named-user licence without a SQL
                // repository connection string is rejected even though named users are never
                // counted.
                throw new InvalidLicenseException("Named user licensing requires a SQL Repository");
            }
        }

        private static bool SessionCountsInLicense(HttpSessionState Session)
        {
            bool alreadyCounted;
            var stateObject = Session[CountInLicense];
            // Only a boxed bool true counts. A missing entry, false, or a value of another type
            // all mean not counted.
            if (stateObject is bool && (bool)stateObject == true)
            {
                alreadyCounted = true;
            }
            else
            {
                alreadyCounted = false;
            }

            return alreadyCounted;
        }

        /// <summary>
        /// determines if the session of this request is counted against the licence
        /// </summary>
        private static bool CountSession(HttpRequest request)
        {
            // Hosted or embedded deployments are never counted against the licence.
            if (AppSettings.Lordanor.IsLordanorHosted || AppSettings.EnableDorriliaEmbedding)
            {
                return false;
            }

            // Fail fast for some server side calls.
            if (request.FilePath.EndsWith("/AjaxCallback.aspx", StringComparison.InvariantCultureIgnoreCase) ||
                request.FilePath.EndsWith("/Logout.aspx", StringComparison.InvariantCultureIgnoreCase))
            {
                // The comparison ignores case, so a path ending in "/LOGOUT.ASPX" is also skipped.
                return false;
            }

            // do not count or check named user licenses
            if (LicenseCheck.IsNamedUser)
            {
                // Named-user licences are excluded here; CheckLicensing handles them separately.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true for every countable request, including sessions counted earlier, and false
        /// only when CountSession rejects the request. It reads HttpContext.Current, so it must run
        /// inside a request.
        /// </summary>
        public static bool AddSessionToBeCounted(HttpApplicationState Application, HttpSessionState Session)
        {
            if (!CountSession(HttpContext.Current.Request))
            {
                return false;
            }
            // The first check avoids taking the lock once the session is counted. The second
            // check, under the lock, makes sure that among threads locking the same object only
            // one calls SessionStart.
            if (!SessionCountsInLicense(Session))
            {
                lock (Session)
                {
                    if (!SessionCountsInLicense(Session))
                    {
                        TalmeVio.Web.Licensing.LicenseCheck.SessionStart(Application, Session);
                        // The flag is set right after SessionStart, so RemoveSessionToBeCounted
                        // will later call SessionEnd exactly once for this start.
                        Session[CountInLicense] = true;
                        var count = LicenseCheck.GetConcurrentUsers(Application);
                        TalmeVioLogger.Logger.Information("XL3 Start session: {currentCount}/{maxCount} active. RequestFor url {url}, user {user}", count, LicenseCheck.MaxConcurrentUsers, HttpContext.Current?.Request?.RawUrl ?? "(null)", HttpContext.Current?.User?.Identity?.Name ?? "(null)");
                        // The licence history row is written only when a SQL repository connection
                        // string is configured.
                        if (!string.IsNullOrEmpty(AppSettings.SQLRepositoryConnectionString))
                        {
                            var repository = new TalmeVio.Web.Repository.Repository();
                            repository.LogLicenseHistory(count, LicenseCheck.MaxConcurrentUsers);
                        }
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Removes the current session from the End session counter.
        /// </summary>
        public static void RemoveSessionToBeCounted(HttpApplicationState Application, HttpSessionState Session)
        {
            // Mirrors AddSessionToBeCounted: it does nothing for sessions that were never counted,
            // and re-checks under the same lock before ending.
            if (SessionCountsInLicense(Session))
            {
                lock (Session)
                {
                    if (SessionCountsInLicense(Session))
                    {
                        LicenseCheck.SessionEnd(Application, Session);
                        // Resetting the flag to false lets a later AddSessionToBeCounted count
                        // this session again.
                        Session[CountInLicense] = false;

                        var count = LicenseCheck.GetConcurrentUsers(Application);
                        TalmeVioLogger.Logger.Information("XL3 End session: {currentCount}/{maxCount} active.", count, LicenseCheck.MaxConcurrentUsers);
                        if (!string.IsNullOrEmpty(AppSettings.SQLRepositoryConnectionString))
                        {
                            // Unlike the start path, this logs through SQLRepositoryController
                            // with the connection string and the app-pool-user setting passed
                            // explicitly.
                            SQLRepositoryController.LogLicenseHistory(AppSettings.SQLRepositoryConnectionString, -1, count, LicenseCheck.MaxConcurrentUsers, AppSettings.UseAppPoolUserForSQlRepository);
                        }
                    }
                }
            }
        }

        public static HttpSessionState CreateFakeSession(HttpContext context)
        {
            // Builds an in-process, writable, new session with the id "id", empty item and
            // static-object collections, and a timeout argument of 10.
            var container = new HttpSessionStateContainer("id",
                                new SessionStateItemCollection(),
                                new HttpStaticObjectsCollection(), // empty
                                        10,
                                    true,
                        HttpCookieMode.AutoDetect,
                    SessionStateMode.InProc,
                                            false);
            // call internal constructor via reflection
            HttpSessionState session = (HttpSessionState)typeof(HttpSessionState)
                .GetConstructor(
                                    BindingFlags.NonPublic | BindingFlags.Instance,
                                    null,
                    CallingConventions.Standard,
                    new Type[] { typeof(HttpSessionStateContainer) },
                    null)
                  .Invoke(new object[] { container });
            
            // The credential collections are seeded so code expecting the Passwords, DBPasswords,
            // SqlPasswords and WebAuthTokens entries finds them.
            SetupSessionCollections(session);
            // The session is stored under the "AspSession" item of the given context, and the same
            // instance is returned.
            context.Items["AspSession"] = session;
            return session;
        }


        /// <summary>
        /// Sets the sceduled workbook identity as a user with Administrator rights (Role -1) for the specified HttpContext.
        /// </summary>
        public static void SetSchedulerIdentity(HttpContext context)
        {
            TalmeVio.Identity.IdentityProviderUser user = new TalmeVio.Identity.IdentityProviderUser();
            // A single role of -1 is the only role the scheduler user receives.
            user.Roles.Add(-1);
            // Stored under the literal key "IdentityProviderUser", which is not one of the
            // constants above. This needs context.Session to be non-null.
            context.Session["IdentityProviderUser"] = user;
        }

        /// <summary>
        /// Thrown by CheckLicensing; the message tells which licence rule failed.
        /// </summary>
        public class InvalidLicenseException : Exception
        {
            public InvalidLicenseException(string strMsg) : base(strMsg)
            { }
        }
    }
}
