/*
 * Permissions a group holds: folder names, compared case-insensitively, and an internal connection
 * list used to resolve which roles apply to a given server, database and cube.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Security
{
    public class Permissions
    {
        public Permissions()
        {
            this.Connections = new ConnectionCollection();
            this.Folders = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        }

        internal ConnectionCollection Connections { get; private set; }
        public HashSet<String> Folders { get; private set; }

        /// <summary>
        /// Returns the Roles set of the best-matching connection, or an empty array when even the
        /// "*,*,*" fallback is absent, so callers never receive null.
        /// </summary>
        public IEnumerable<string> GetRolesForConnection(string server, string database, string cube)
        {
            Connection conn = this.Connections.GetBestMatch(server, database, cube);
            if (conn != null) return conn.Roles;
            return new string[0];
        }
    }
}
