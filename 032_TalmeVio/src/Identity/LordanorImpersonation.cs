using System.Net.Http;

namespace TalmeVio.Identity
{
    /// <summary>Provides a way to pass appropriate data to an inner Lordanor API.
    ///
    /// Used when running under control of a GUI, typically within an Excel add-in or plug-in.
    ///
    /// Identifies our connection(s) and calls themselves.  When <see cref="IsImpersonating" /> then
    /// the request is made on behalf of the named user.
    /// When not impersonating we identify ourselves and TalmeVio will delegate appropriately.
    ///
    /// </summary>
    public abstract class LordanorImpersonation
    {
        /// <summary>Are we impersonating or not?</summary>
        /// <remarks>Check whether we are accessing the API as an authenticated user</remarks>
        public abstract bool IsImpersonating { get; }

        /// <summary>Are we accessing the API using an API token or not?</summary>
        /// <remarks>Check whether we are accessing the API using an API token and no username field exists</remarks>
        public abstract bool IsAPITokenAccess { get; }

        /// <summary>The name of the user being impersonated.</summary>
        /// <remarks>Sent in the Impersonate header.</remarks>
        public abstract string ImpersonateName { get; }

        /// <summary>The API access token.</summary>
        protected abstract string ApiToken { get; }

        /// <summary>Modify the given request to contain the necessary information for our caller impersonation.</summary>
        public void ConfigureRequest(HttpRequestMessage request)
        {
            // Each header is appended on every call, so configuring the same request twice sends
            // every value twice.
            if (IsImpersonating)
            {
                // When impersonating, both the user name and the token are always sent, whatever
                // IsAPITokenAccess says.
                request.Headers.Add("Impersonate", ImpersonateName);
                request.Headers.Add("X-API-TOKEN", ApiToken);
            }
            else
            {
                // With neither impersonation nor token access, the request goes out with no
                // identity headers at all.
                if (IsAPITokenAccess)
                {
                    request.Headers.Add("X-API-TOKEN", ApiToken);
                }
            }
        }
    }
}
