using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Azure.Core;
using Azure.Identity;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Settings shared by the SQL repository's connections.
    /// </summary>
    public class ConnectionController
    {
        /// <summary>
        /// When set, repository connections sign in with the Azure managed identity instead of the
        /// credentials in the connection string.
        /// </summary>
        public static bool SQLRepositoryUseManagedIdentity { get; set; }

        /// <summary>
        /// Gives a SQL Server connection an access token of the managed identity when
        /// <see cref="SQLRepositoryUseManagedIdentity"/> is set; other connections are left as they are.
        /// </summary>
        public static void ConfigureConnectionForManagedIdentity(DbConnection conn)
        {
            if (!SQLRepositoryUseManagedIdentity || !(conn is Microsoft.Data.SqlClient.SqlConnection sql))
                return;
            var context = new TokenRequestContext(new[] { "https://database.windows.net/.default" });
            sql.AccessToken = new DefaultAzureCredential(false).GetToken(context).Token;
        }

        /// <summary>
        /// Reads a user's connection map (connectionmapper xml) from the stream; the given mapper's rules apply after the user's own.
        /// </summary>
        public ConnectionMapper CreateUserConnectionMap(System.IO.Stream inputStream, ConnectionMapper innerMapper)
        {
            var map = new ConnectionMapper(innerMapper);
            using (var reader = new System.IO.StreamReader(inputStream))
                SerialisableObject.SetXml(map, reader.ReadToEnd());
            return map;
        }

        /// <summary>Whether another connection of the collection uses the changed connection's server and database.</summary>
        public bool CanUpdateOtherConnections(TalmeVio.Data.ConnectionCollection connections, TalmeVio.Data.IConnection oldConn)
            => OthersOnSameDatabase(connections, oldConn).Any();

        /// <summary>Points the other connections on the old server and database at the new ones; returns them.</summary>
        public List<TalmeVio.Data.Connection> UpdateOtherConnections(TalmeVio.Data.ConnectionCollection connections, TalmeVio.Data.IConnection oldConn, TalmeVio.Data.IConnection newConn)
        {
            var others = OthersOnSameDatabase(connections, oldConn).ToList();
            foreach (TalmeVio.Data.IConnection c in others)
            {
                c.Server = newConn.Server;
                c.Database = newConn.Database;
            }
            return others;
        }

        private static IEnumerable<TalmeVio.Data.Connection> OthersOnSameDatabase(TalmeVio.Data.ConnectionCollection connections, TalmeVio.Data.IConnection oldConn)
            => connections.Where(c => !ReferenceEquals(c, oldConn) && c.Id != oldConn.Id && Equals(((TalmeVio.Data.IConnection)c).Type, oldConn.Type)
                && string.Equals(c.Server.Value, oldConn.Server, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Database.Value, oldConn.Database, System.StringComparison.OrdinalIgnoreCase));
    }
}
