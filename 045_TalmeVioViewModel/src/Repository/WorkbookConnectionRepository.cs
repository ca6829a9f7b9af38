using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Utility;

namespace TalmeVio.Repository.ViewModel
{
    /// <summary>
    /// The connections a workbook saves: the cube or relational connection whose Id the id gives; for any other id, the
    /// connection the query defines (ConnectionVueController.GetConnectionDefinition). Signing in goes through the
    /// host's DataAccessAuthenticationChecker, without a prompt.
    /// </summary>
    public class WorkbookConnectionRepository : IConnectionRepository
    {
        public async Task<SavedConnection> LoadConnection(string id, Workbook model, Dictionary<string, string> query, bool authorise)
        {
            IConnection conn = null;
            if (model != null && int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int connId))
                conn = (IConnection)model.Connections[connId] ?? model.RelationalConnections[connId];

            // Only a saved connection is used by the workbook's objects.
            IReadOnlyList<object> usage = conn == null ? new object[0] : model.FindObjectsConnectedTo(conn.Id).ToList();
            conn = conn ?? FromDefinition(query);

            if (conn != null && authorise)
                await Task.Run(() => ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>().TryAccessWithSilentSignIn(conn));

            return new SavedConnection { Connection = conn, UsageStats = usage };
        }

        /// <summary>
        /// The connection a definition describes, none without a type: built from its type, server, database and cube as
        /// the data layer builds one, with the logon, resolver and id BuildConnectionFromJson reads, and its extra
        /// information set through the connection view model, which keeps it where the type keeps it. The definition
        /// holds the type's name alone, so a name both enums have is the cube type's, as BrowseFile reads it; its
        /// properties and Excel range are not in it.
        /// </summary>
        private static IConnection FromDefinition(Dictionary<string, string> def)
        {
            string type = Value(def, "type"), server = Value(def, "server", "name"), database = Value(def, "database", "name");
            if (string.IsNullOrEmpty(type))
                return null;

            bool.TryParse(Value(def, "requireslogon"), out bool logon);
            System.Enum.TryParse(Value(def, "resolverType", "type"), out ResolverTypes resolver);
            IConnection conn = System.Enum.TryParse(type, out ConnectionType ct)
                ? new Connection(ct, server, database, Value(def, "cube", "name")) { ResolverType = resolver }
                : (IConnection)new RelationalConnection((RelationalConnectionType)System.Enum.Parse(typeof(RelationalConnectionType), type), server, database, logon) { ResolverType = resolver };
            conn.RequiresLogon = logon;
            if (int.TryParse(Value(def, "connId"), out int connId))
                conn.Id = connId;
            if (int.TryParse(Value(def, "authenticationtype"), out int auth))
                conn.AuthenticationType = (AuthenticationTypes)auth;
            conn.Username = Value(def, "userId");
            conn.Password = Value(def, "password");
            if (!string.IsNullOrEmpty(Value(def, "extrainfo")))
                new ConnectionViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>(), conn).ExtraInfo = Value(def, "extrainfo");
            return conn;
        }

        /// <summary>
        /// A value of the definition, or a member of the object it holds as JSON (server.name, resolverType.type).
        /// </summary>
        private static string Value(Dictionary<string, string> def, string key, string member = null)
        {
            return def.TryGetValue(key, out string value) && member != null && !string.IsNullOrEmpty(value) ? (string)JObject.Parse(value)[member] : value;
        }
    }
}
