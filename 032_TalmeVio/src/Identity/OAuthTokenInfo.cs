using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalmeVio.Identity
{
    /// <summary>
    /// A set of OAuth Tokens which you can parse from JSON
    /// </summary>
    /// <remarks>
    /// This structure mirrors the OAuth standard token body content
    /// but overlays a compatible single structure for all systems
    /// with all the possible parameters.
    /// </remarks>
    public class OAuthTokenInfo
    {
        /// <summary>The type of the OAuth token</summary>
        [JsonProperty("token_type")]
        public string TokenType;

        /// <summary>The actual access token</summary>
        [JsonProperty("access_token")]
        public string AccessToken;

        /// <summary>The identity token issued alongside the access and refresh tokens</summary>
        [JsonProperty("id_token")]
        public string IdToken;

        /// <summary>The refresh token allowing a new access token to be requested</summary>
        [JsonProperty("refresh_token")]
        public string RefreshToken;

        /// <summary>The time that the access tokens expire</summary>
        [JsonProperty("expires_at")]
        internal string ExpiresAtText;

        /// <summary>The length of time in seconds before the access token expires</summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn;

        /// <summary>The space delimited scopes applying to your access token</summary>
        [JsonProperty("scope")]
        public string Scope;

        /// <summary>An error flag, if set then error details are in this and the description field.</summary>
        [JsonProperty("error")]
        public string Error;

        /// <summary>A detailed error description (if Error was set)</summary>
        [JsonProperty("error_description")]
        public string ErrorDescription;

        /// <summary>Gets the time that the current access information expires</summary>
        [JsonIgnore]
        public DateTime ExpiresAt
        {
            // Expiry is taken from a parsable expires_at first, then from expires_in counted from
            // creation, and otherwise there is none.
            get
            {
                // Parse the text format if available
                if (!ExpiresAtText.IsNullOrEmpty()
                    && DateTime.TryParse(ExpiresAtText, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var dt))
                {
                    return dt;
                }

                // CreatedAt is set when this object is constructed, so for parsed JSON it is the
                // time of parsing. A zero or negative expires_in counts as absent. For example, an
                // object created at 10:00:00 UTC with expires_in 3600 expires at 11:00:00 UTC.
                if (ExpiresIn > 0)
                    return CreatedAt.AddSeconds(ExpiresIn);

                // With no usable expiry data the token is treated as never expiring.
                return DateTime.MaxValue;
            }
        }

        // The time the information is created
        private DateTime CreatedAt = DateTime.UtcNow;

        /// <summary>
        /// Only the type and scope are shown; the token strings are left out.
        /// </summary>
        public override string ToString()
        {
            return TokenType + ", " + Scope;
        }


        /// <summary>Any extra properties encountered are put into the dictionary</summary>
        [JsonExtensionData]
        public Dictionary<string, object> ExtraProperties { get; set; }
    }
}
