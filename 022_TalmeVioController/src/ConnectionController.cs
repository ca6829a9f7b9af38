using System.Data.Common;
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
    }
}
