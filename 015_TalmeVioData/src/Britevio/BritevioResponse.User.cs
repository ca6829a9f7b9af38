/*
 * Response shapes for a login call: a User record with the account's settings, and
 * LoggedInResponse, which adds that user to the session token, permissions, feature switches and
 * display settings on top of the Response status fields. Both are plain field bags filled by
 * Json.NET.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace TalmeVio.Data.Britevio
{
    [DebuggerDisplay("{name}")]
    class User
    {
        public int id;
        public string name;
        public string email;
        public bool superUser;
        public bool hasAccess;
        public long lastLoginDate;
        public string loginName;
        public bool isPasswordDirty;
        public string language;
        public string locale;
        public string country;
        public string timezone;
        public string calendar;
        public bool apiKeyCreationEnabled;
    }

    /// <summary>
    /// The debugger line shows the user's name next to the token, so a session can be told apart at
    /// a glance.
    /// </summary>
    [DebuggerDisplay("{user.name} - {accessToken}")]
    class LoggedInResponse : Response
    {
        public User user;
        public string accessToken;
        /// <summary>
        /// Values are typed object, so Json.NET fills nested JSON here with its own token objects
        /// rather than typed members.
        /// </summary>
        public Dictionary<string,object> permissions;
        /// <summary>
        /// Json.NET matches member names without regard to case when reading, so these capitalized
        /// fields still take lower-case JSON keys.
        /// </summary>
        public string[] Languages;
        public string[] Countries;
        public int rootId;
        public string tenantName;
        public bool dataAgentEnabled;
        public bool ldapEnabled;
        public bool ssoEnabled;
        public bool azureADEnabled;
        public bool superUserModeEnabled;
        public string serverVersion;
        public string sessionType;
        public int sessionTimeOut;
        public string googleMapsAPIKey;
        public string appleMapsAPIToken;
        public int rowDownloadLimit;
        public string[] roles;
        public bool impersonation;
        public string impersonatedBy;
        public string[] colorPalette;
        public bool globalAutoRefresh;
    }
}
