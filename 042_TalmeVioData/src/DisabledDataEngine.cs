using System.Linq;
using System.Threading;

namespace TalmeVio.Data.Client
{
    /// <summary>
    /// The engine given to a licence that allows no data connections (in-cell charts only): every
    /// connection and relational connection type is unlicensed, so any data access is refused with
    /// the not-licensed error.
    /// </summary>
    public class DisabledDataEngine : DataEngine
    {
        public DisabledDataEngine() : base(Thread.CurrentThread.CurrentCulture)
        {
            UnlicensedConnectionTypes.UnionWith(System.Enum.GetValues(typeof(ConnectionType)).Cast<ConnectionType>());
            UnlicensedRelationalConnectionTypes.UnionWith(System.Enum.GetValues(typeof(RelationalConnectionType)).Cast<RelationalConnectionType>());
        }
    }
}
