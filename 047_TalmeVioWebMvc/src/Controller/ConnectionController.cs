using SpreadsheetGear;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.Web.Core;
using TalmeVio.Web.Repository;

namespace TalmeVio.Web.Mvc.Controller
{
    /// <summary>
    /// The connection controller.
    /// </summary>
    public class ConnectionController : TalmeVio.Controller.ConnectionController
    {
        /// <summary>
        /// Create user connection map using the mapper from configuration
        /// </summary>
        /// <param name="inputStream">
        /// The input stream.
        /// </param>
        /// <returns>
        /// The Connection Mapper
        /// </returns>
        public new ConnectionMapper CreateUserConnectionMap(System.IO.Stream inputStream)
        {
            // The mapper name comes from application settings, so every caller in the web tier
            // uses the same configured mapper.
            return base.CreateUserConnectionMap(inputStream, AppSettings.ConnectionMapper);
        }
    }
}
