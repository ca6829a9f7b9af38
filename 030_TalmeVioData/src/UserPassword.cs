using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using TalmeVio.Extensions;

namespace TalmeVio.Data
{
    /// <summary>
    /// One saved login keyed by connection. Lookups compare keys exactly, so both key paths must
    /// keep producing the same text for the same connection.
    /// </summary>
    public class UserPassword
    {
        /// <summary>
        /// The general format of this property is TYPE|SERVER|DATABASE
        /// However if the HasPasswordPerServer() logic is applied to the connection
        /// the format is TYPE|SERVER
        /// the intent is that TYPE|SERVER|DATABASE is a unique key where TYPE|SERVER
        /// makes the server name unique at the expense of DATABASE meaning the database
        /// name is ignored, this will apply particularly for Like and SingleDB types.
        /// </summary>
        string Key { get; set; }
        
        string UserName { get; set; }
        
        string Password { get; set; }
                
        private UserPassword(string Key, string UserName, string Password)
        {
            this.Key = Key;
            this.UserName = UserName;
            this.Password = Password;
        }

        /// <summary>
        /// Stores UserID and Password in the groups stored passwords member
        /// </summary>
        /// <param name="Passwords">The list of stored passwords to update.</param>
        /// <param name="conn">Connection being updated, relevant details of login expected to be populated.</param>
        /// <param name="UserName">UserName to store</param>
        /// <param name="Password">Password to store</param>
        public static void SetStoredPassword(List<UserPassword> Passwords, IConnection conn, string UserName, string Password)
        {
            // An empty user name or null password is ignored rather than stored. An empty password
            // is still kept.
            if (UserName.IsNullOrEmpty() || Password == null)
                return;

            // The key is lower-cased, so servers differing only in case share one entry.
            string ConnectionID = GetPasswordKey(conn);

            // Keys are kept unique: an existing entry is updated in place and only a missing one
            // is appended.
            foreach (UserPassword sp in Passwords)
            {
                if (sp.Key == ConnectionID)
                {
                    sp.UserName = UserName;
                    sp.Password = Password;
                    return;
                }
            }

            Passwords.Add(new UserPassword(ConnectionID, UserName, Password));
        }

        /// <summary>
        /// Retrieves the user ID and password for the connection checking the login is in the stored passwords
        /// </summary>
        /// <param name="Passwords">List of stored passwords to search</param>
        /// <param name="conn">Connect informatio to find in the stored passwords</param>
        /// <param name="UserName">UserName stored in the stored password if found else NULL</param>
        /// <param name="Password">Password stored in the stored password if found else NULL</param>
        public static void GetStoredPassword(List<UserPassword> Passwords, IConnection conn, out string UserName, out string Password)
        {            
            // Both outputs start null so a miss leaves the caller with nulls, not stale values.
            string ConnectionID = GetPasswordKey(conn);

            UserName = null;
            Password = null;

            foreach (UserPassword sp in Passwords)
            {
                if (sp.Key == ConnectionID)
                {
                    UserName = sp.UserName;
                    Password = sp.Password;
                    return;
                }
            }
        }

        /// <summary>
        /// Removes the password credentials for the given connection type and name from the list.
        /// </summary>
        /// <param name="Passwords">The list of stored passwords that should have the add/update performed on it.</param>
        /// <param name="conn">Connection being updated, relevant details of login expected to be populated.</param>
        public static void ClearStoredPassword(List<UserPassword> Passwords, IConnection conn)
        {            
            var key = GetPasswordKey(conn);
            // RemoveAll clears every match, not just the first, and does nothing when there is
            // none.
            Passwords.RemoveAll(sp => sp.Key == key);
        }

        /// <summary>
        /// Applies the saved details if avaiable to the connect, and returns back a boolean indicating if this was possible or not.
        /// </summary>
        /// <param name="Passwords"></param>
        /// <param name="conn"></param>
        public static bool SetupStoredPassword(List<UserPassword> Passwords, Connection conn)
        {
            string UserName; 
            string Password;
            GetStoredPassword(Passwords, conn, out UserName, out Password);
            // Mirrors the guard in SetStoredPassword, so an entry that could not have been stored
            // is treated as absent.
            if (UserName.IsNullOrEmpty() || Password == null)
                return false;

            conn.UserID = UserName;
            conn.Password = Password;
            return true;
        }

        /// <summary>
        /// Applies the saved details if avaiable to the connect, and returns back a boolean indicating if this was possible or not.
        /// </summary>
        /// <param name="Passwords"></param>
        /// <param name="conn"></param>
        public static bool SetupStoredPassword(List<UserPassword> Passwords, RelationalConnection conn)
        {
            string UserName;
            string Password;
            GetStoredPassword(Passwords, conn, out UserName, out Password);
            if (UserName.IsNullOrEmpty() || Password == null)
                return false;

            conn.PromptedUserID = UserName;
            conn.PromptedPassword = Password;
            return true;
        }

        /// <summary>
        /// Determines if this connection type stores details per server.
        /// </summary>
        /// <param name="conn">Connection being updated or removed from the stored passwords.</param>
        /// <returns>True if the connection details are stored per server otherwise false.</returns>
        public static bool HasPasswordPerServer(IConnection conn) 
        {
            if (conn is Connection)
                return HasPasswordPerServer((Connection)conn);
            if (conn is RelationalConnection)
                return HasPasswordPerServer((RelationalConnection)conn);

            // Any other IConnection implementation throws here and also in GetPasswordKey, so new
            // connection types must be added to both.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Determines if this connection type stores details per database.
        /// </summary>
        /// <param name="conn">Connection being updated or removed from the stored passwords.</param>
        /// <returns>True if the connection details are stored per database otherwise false.</returns>
        public static bool HasPasswordPerDatabase(IConnection conn)
        {
            return (HasPasswordPerServer(conn) == false);
        }

        /// <summary>
        /// Determines if this connection type stores details per server.
        /// </summary>
        /// <param name="conn">Connection being updated or removed from the stored passwords.</param>
        /// <returns>True if the connection details are stored per server otherwise false.</returns>
        private static bool HasPasswordPerServer(Connection conn)
        {
            string sValue;
            // Only the exact value "1" switches to per-database keys. A missing property or any
            // other value means per-server.
            if (conn.Properties.TryGetValue("CALROTIA_AUTHPERDB", out sValue) && sValue == "1")
                return false;
            else 
                return true;
        }

        /// <summary>
        /// Determines if this connection type stores details per server.
        /// </summary>
        /// <param name="conn">Connection being updated or removed from the stored passwords.</param>
        /// <returns>True if the connection details are stored per server otherwise false.</returns>
        private static bool HasPasswordPerServer(RelationalConnection conn)
        {
            // Relational connections are always keyed per server, so their database branch in
            // GetPasswordKey never runs.
            return true;   
        }

        /// <summary>
        /// Combines the connection type name and the server as a unique key for stored passwords.
        /// </summary>
        /// <param name="conn">Connection being updated or removed from the stored passwords.</param>
        /// <returns>Something like TYPE|SERVER or TYPE|SERVER|DATABASE</returns>
        public static string GetPasswordKey(IConnection conn)
        {
            string sValue;
            if (conn is Connection)
                sValue = GetPasswordKey((Connection)conn);
            else if (conn is RelationalConnection)
                sValue = GetPasswordKey((RelationalConnection)conn);
            else 
                throw new NotImplementedException();

            // Lower-casing happens after either branch, including the raw IMS auth server value.
            return sValue.ToLower();
        }

        /// <summary>
        /// Combines the component of the connection that uniquely identify the servers.
        /// </summary>
        /// <param name="conn">Connection being updated or removed from the stored passwords.</param>
        /// <returns>Something like TYPE|SERVER or TYPE|SERVER|DATABASE</returns>
        private static string GetPasswordKey(Connection conn)
        {
            string ConnectionType;
            string ServerDatabase;

            String sValue;
            // For IMS resolvers with an auth server property, that value alone is the key, with no
            // "M|" prefix or type.
            if (conn.ResolverType == ResolverTypes.Ims && conn.Properties.TryGetValue("CALROTIA_IMS_AUTHSERVER", out sValue))
                return sValue;

            // The numeric enum value is written with the invariant culture so the key stays the
            // same whatever the user's locale. For example, type 2 on server "Srv1" gives
            // "M|2|Srv1", stored as "m|2|srv1".
            ConnectionType = ((int)conn.Type).ToString(CultureInfo.InvariantCulture);
            ServerDatabase = HasPasswordPerServer(conn) ? conn.Server.Value : conn.Server.Value + "|" + conn.Database.Value;
            // The "M|" and "R|" prefixes keep the two connection kinds from colliding on the same
            // type number and server.
            return "M|" + ConnectionType + "|" + ServerDatabase;
        }

        /// <summary>
        /// Combines the component of the connection that uniquely identify the servers.
        /// </summary>
        /// <param name="conn">Connection being updated or removed from the stored passwords.</param>
        /// <returns>Something like TYPE|SERVER or TYPE|SERVER|DATABASE</returns>
        private static string GetPasswordKey(RelationalConnection conn)
        {
            var ConnectionType = ((int)conn.Type).ToString(CultureInfo.InvariantCulture);
            var ServerDatabase = HasPasswordPerServer(conn) ? conn.Server : conn.Server + "|" + conn.Database;
            return "R|" + ConnectionType + "|" + ServerDatabase;
        }
    }
}
