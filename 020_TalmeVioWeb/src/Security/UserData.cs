using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Principal;
using System.Web;
using System.DirectoryServices;
using Microsoft.Security.Application;

using TalmeVio.Identity;

namespace TalmeVio.Web.Security
{
    /// <summary    >
    /// Encapsulate all user data for the current user
    /// </summary>
    public class UserData
    {
        /// <summary     >
        /// UserID
        /// </summary>
        private string m_UserID;
        /// <summary     >
        /// DisplayName
        /// </summary>
        private string m_DisplayName;

        /// <summary    >
        /// The current user data is kept in session state.
        /// </summary>
        public static UserData Current
        {
            get
            {
                // Without a session a fresh UserData is returned each time, so cached permissions
                // are not kept between calls.
                if (HttpContext.Current.Session == null)
                    return new UserData();
                // Returns null when the session exists but no UserData has been stored under
                // "UserData".
                return (UserData)HttpContext.Current.Session["UserData"];
            }
        }

        /// <summary    >
        /// User Data
        /// </summary>
        public UserData()
        {
            KnownPermissions = new Dictionary<string, bool> ();
        }

        /// <summary    >
        /// Is Permission Known
        /// </summary>
        /// <param name="Feature"></param>
        /// <param name="IsAllowed"></param>
        /// <returns ></returns>
        public bool IsPermissionKnown(Feature Feature, out bool IsAllowed)
        {
            IsAllowed = false;
            if (KnownPermissions.ContainsKey(Feature.Name))
            {
                IsAllowed = KnownPermissions[Feature.Name];
                return true;
            }

            return false;
        }
        /// <summary    >
        /// Add Known Permission
        /// </summary>
        /// <param name="Feature"></param>
        /// <param name="IsAllowed"></param>
        public void AddKnownPermission(Feature Feature, bool IsAllowed)
        {
            // Add throws on a duplicate key, so callers must check IsPermissionKnown before
            // adding.
            KnownPermissions.Add(Feature.Name, IsAllowed);
        }

        /// <summary>
        /// User ID
        /// </summary>
        public string UserID
        {
            get
            {
                return m_UserID;
            }
        }



        /// <summary>
        /// Display User ID
        /// </summary>
        public string DisplayName
        {
            get
            {
                return m_DisplayName;
            }
            set
            {
                m_DisplayName = value;
            }
        }
        
        /// <summary    >
        /// Populate
        /// </summary>
        /// <param name="User"></param>
        /// <param name="QueryActiveDirectory"></param>
        public void Populate(IPrincipal User, bool QueryActiveDirectory)
        {
            try
            {
                if ((User == null) || (User.Identity == null || User.Identity.IsAuthenticated == false))
                {
                    m_UserID = "Anonymous";
                    m_DisplayName = "Anonymous";
                }
                else
                {
                    m_UserID = User.Identity.Name;

                    if (QueryActiveDirectory)
                    {
                        // LDAP Filter encoding
                        string samaccountname = UserID.Substring(UserID.LastIndexOf('\\') + 1);

                        // Ensure this is escaped correctly, via http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dnanchor/html/anch_subhumanvalidationandexceptionmanage.asp
                        // Not exactly like for like, but will do the job here sufficiently, and is simple
                        // Note, use the AntiXSS-library which is the replacement of the Microsoft.Security.Application.CrossSiteScriptingPreventionModule.
                        samaccountname = Microsoft.Security.Application.Encoder.LdapFilterEncode(samaccountname);

                        using (DirectorySearcher ds = new DirectorySearcher())
                        {
                            string Filter = String.Format("(&(objectCategory=person)(objectClass=user)(sAMAccountName={0}))", samaccountname);

                            ds.PropertiesToLoad.Clear();
                            ds.PropertiesToLoad.Add("DisplayName");
                            ds.Filter = Filter;

                            SearchResult sr = ds.FindOne();
                            // If no user matches, sr is null and this throws; the catch below then
                            // falls back to the account name.
                            object obj = sr.Properties["DisplayName"][0];

                            if (obj is string) m_DisplayName = (string)obj;
                            else if (obj is byte[])
                            {
                                byte[] ba = (byte[])sr.Properties["DisplayName"][0];
                                // Byte values are decoded with the system default code page.
                                m_DisplayName = Encoding.Default.GetString(ba);
                            }
                            else m_DisplayName = UserID.Substring(UserID.LastIndexOf('\\') + 1);
                        }
                    }
                    else
                    {
                        m_DisplayName = UserID.Substring(UserID.LastIndexOf('\\') + 1);
                    }
                }

                // Control characters are replaced with '?' so the name can be written into XML.
                m_DisplayName = TalmeVio.Xml.Validation.ReplaceInvalidControlCharacters(m_DisplayName, '?');

            }
            catch (Exception ex)
            {
                LoggedException LoggedException = new LoggedException(ex);

                try
                {
                    LoggedException.Severity = LoggedException.ExceptionSeverity.Information;

                    //If we get here, something went wrong looking up the user ID, so default
                    //sensibly instead
                    m_UserID = User.Identity.Name;
                    if (!string.IsNullOrEmpty(UserID))
                        m_DisplayName = UserID.Substring(UserID.LastIndexOf('\\') + 1);
                       
                }
                catch (LoggedException ex2)
                {
                    //If we get here, something really went wrong, but log it.
                    LoggedException.Severity = LoggedException.ExceptionSeverity.Critical;
                    ex2.LogException();
                    // Rethrows the LoggedException caught by this handler, after it has been
                    // logged.
                    throw;
                }
            }
        }

        /// <summary    >
        /// Compare To
        /// </summary>
        /// <param name="obj"></param>
        /// <returns ></returns>
        public int CompareTo(object obj)
        {
            if (obj is UserData)
            {
                // The order is by display name only; a null DisplayName on this instance throws.
                return DisplayName.CompareTo(((UserData)obj).DisplayName);
            }
            throw new ArgumentException("Argument is not an UserData");
        }

        /// <summary    >
        /// Populate
        /// </summary>
        /// <param name="providerUser"></param>
        public void Populate(IdentityProviderUser providerUser)
        {
            m_DisplayName = providerUser.DisplayName;
            m_UserID = providerUser.UserName;
        }

        //stores what permissions are said to be held by the current user
        //lookups are performed once for equal permisssion requests for the duration of the session
        public Dictionary<string, bool> KnownPermissions;
    }
}
