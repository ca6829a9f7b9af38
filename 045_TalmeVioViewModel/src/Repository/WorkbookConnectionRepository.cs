using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.ViewModel.Utility;

namespace TalmeVio.Repository.ViewModel
{
    /// <summary>
    /// The connections a workbook saves: the cube or relational connection whose Id the id gives. Signing in goes
    /// through the host's DataAccessAuthenticationChecker, without a prompt.
    /// </summary>
    public class WorkbookConnectionRepository : IConnectionRepository
    {
        public async Task<SavedConnection> LoadConnection(string id, Workbook model, Dictionary<string, string> query, bool authorise)
        {
            IConnection conn = null;
            if (model != null && int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int connId))
                conn = (IConnection)model.Connections[connId] ?? model.RelationalConnections[connId];

            if (conn != null && authorise)
                await Task.Run(() => ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>().TryAccessWithSilentSignIn(conn));

            return new SavedConnection { Connection = conn, UsageStats = conn == null ? new object[0] : model.FindObjectsConnectedTo(conn.Id).ToList() };
        }
    }
}
