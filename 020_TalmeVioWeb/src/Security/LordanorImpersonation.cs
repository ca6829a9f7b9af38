#nullable enable

namespace TalmeVio.Web.Security
{
    using System;
    using System.Collections.Generic;
    using System.Security.Principal;
    using System.Threading;
    using System.Web;

    using TalmeVio.Identity;
    using TalmeVio.Web.Core;

    /// <summary>
    /// Implementation of IdentityProvider used for Lordanor tiers located within secure networks.
    /// Impersonation is performed using HTTP headers as with Dorrilia SSO "Header Only".
    /// </summary>
    public class LordanorImpersonation : TalmeVio.Identity.LordanorImpersonation
    {

        // Context key used to pass impersonation name from TaskThreadContext to
        // asynchronous task thread.
        private const string TaskThreadContextImpersonateNameKey = "LordanorImpersonation.ImpersonateName";

        string? _impersonateName;
        /// <summary>
        /// Kept separately from the name so that a null result is cached too.
        /// </summary>
        bool _impersonateNameCached;

        /// <summary>
        /// Does this class indicate we're currently impersonating a specified User (i.e. we have both a token and who we're impersonating)?
        /// </summary>
        public override Boolean IsImpersonating => ApiToken != null && ImpersonateName != null;

        /// <summary>
        /// Returns true when using an API token to impersonate a user (e.g lordanor-hosted data access api).
        /// </summary>
        public override Boolean IsAPITokenAccess => ApiToken != null && String.IsNullOrEmpty(AppSettings.Lordanor.ImpersonationNameHeader);

        /// <summary>
        /// Subclass provides a valid API token to use for impersonation (e.g. lordanor-hosted) if it wants to use
        /// such a thing.
        /// </summary>
        protected override string ApiToken => AppSettings.Lordanor.ImpersonationApiToken;

        /// <summary>
        /// Should be called prior to serving any request, since Request state changes between requests.
        /// </summary>
        public void BeginRequest()
        {
            // Clears the previous request's cached name before the new request is read.
            _impersonateName = null;
            _impersonateNameCached = false;

            // Initialise the identity, which may or may not now have changed.
            var impersonate = ImpersonateName;
        }

        /// <summary>
        /// Subclass returns the name of the user we're supposed to be impersonating (e.g. HTTP header)
        /// if it wants to use such a thing.
        /// </summary>
        public override String? ImpersonateName
        {
            get
            {
                if (!_impersonateNameCached)
                {
                    _impersonateName = GetImpersonateName();
                    _impersonateNameCached = true;
                }
                return _impersonateName;
            }
        }

        /// <summary>
        /// Order: a name passed to a task thread, then the session user when JWT login is allowed,
        /// then the configured request header. A missing header gives null.
        /// </summary>
        String? GetImpersonateName()
        {
            // If in background thread, we can't get the HttpContext, so will have passed it via
            // our TaskThreadContext Context parameter.
            object? name = null;
            if (TalmeVio.TaskThreadContext.Current?.Context?.TryGetValue(TaskThreadContextImpersonateNameKey, out name) ?? false)
            {
                // An empty passed name is ignored and lookup continues.
                if (name is String s && !s.IsNullOrEmpty())
                    return s;
            }

            if (HttpContext.Current == null)
            {
                // Off the request thread without a passed name, there is nothing to read from.
                throw new InvalidOperationException($"Can't get HttpContext.Current on thread {Thread.CurrentThread.ManagedThreadId}");
            }

            // Calls into UserService always bind the User as if using API Token and impersonation normally... So, we need this logic
            // as an acceptable source of impersonation when handling Trusted Users API calls. Fortunately we have an app property that
            // should look different to trusted user API.
            if (AppSettings.AppServiceAllowJwtLogin)
            {
                // Used only when the session holds both an effective user and a ticket.
                if (HttpContext.Current.Session["IdentityProviderUser"] is IdentityProviderUser session && !session.EffectiveUser.IsNullOrEmpty() && !session.Ticket.IsNullOrEmpty())
                    return session.EffectiveUser;
            }

            return HttpContext.Current.Request.Headers[AppSettings.Lordanor.ImpersonationNameHeader];
        }

        /// <summary>
        /// Assembles information from the executing thread that needs to
        /// come across to the task thread. Must therefore be called
        /// before the task thread is started.
        /// </summary>
        public void GatherContext(TalmeVio.TaskThreadContext threadCtx)
        {
            ((Dictionary<string, object>)threadCtx.Context)[TaskThreadContextImpersonateNameKey] = ImpersonateName!;
        }

        /// <summary>
        /// Overrides the name a task thread will impersonate, whatever the request carries.
        /// </summary>
        public void SetImpersonationName(TalmeVio.TaskThreadContext threadCtx, string userName)
        {
            ((Dictionary<string, object>)threadCtx.Context)[TaskThreadContextImpersonateNameKey] = userName;
        }
    }
}
