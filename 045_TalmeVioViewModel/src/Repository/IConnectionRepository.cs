using System.Collections.Generic;
using System.Threading.Tasks;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.Repository.ViewModel
{
    /// <summary>
    /// Loads a connection saved in a workbook, by the id a page asks for it by, or the one a page's definition describes.
    /// </summary>
    public interface IConnectionRepository
    {
        /// <summary>
        /// The saved connection of that id in the model; for an id it does not hold, the connection the query defines
        /// (none without a type: a new connection); with authorise, signed in to before it is handed on.
        /// </summary>
        Task<SavedConnection> LoadConnection(string id, Workbook model, Dictionary<string, string> query, bool authorise);
    }

    /// <summary>
    /// A connection as the repository loads it, with the workbook's objects that use it.
    /// </summary>
    public class SavedConnection
    {
        public IConnection Connection { get; set; }

        public IReadOnlyList<object> UsageStats { get; set; }
    }
}
