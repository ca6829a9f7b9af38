/*
 * Looks up role names for a connection by handing the call to a server accessor chosen from the
 * connection's type. The constructor builds a single ServerAccessor from the given culture.
 * GetAccessor maps every listed connection type to that one accessor and rejects any other type.
 * GetRoles passes the connection and both flags straight through to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TalmeVio.Data.AnalysisServices.Server;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Server
{
    public class ServerEngine
    {
        /// <summary>
        /// Created once in the constructor; every supported connection type shares this one
        /// instance.
        /// </summary>
        private ServerAccessor _AnalysisServicesServerAccessor;
        public ServerEngine(CultureInfo currentCulture)
        {
            CurrentCulture = currentCulture;

            // Set after CurrentCulture so the accessor receives the same culture passed to the
            // constructor.
            _AnalysisServicesServerAccessor = new ServerAccessor(CurrentCulture);
        }

        public CultureInfo CurrentCulture { get; private set; }

        private IEnumerable<IServerAccessor> Accessors
        {
            get
            {
                yield return _AnalysisServicesServerAccessor;
            }
        }

        private IServerAccessor GetAccessor(Connection Conn)
        {
            // A null Conn throws NullReferenceException here when Type is read.
            return GetAccessor(Conn.Type);
        }

        private IServerAccessor GetAccessor(ConnectionType type)
        {
            switch (type)
            {
                case ConnectionType.AnalysisServices:
                case ConnectionType.AnalysisServices2012:
                case ConnectionType.AnalysisServices2014:
                case ConnectionType.AnalysisServices2016:
                case ConnectionType.AnalysisServices2019:
                case ConnectionType.AnalysisServicesAzure:
                case ConnectionType.AnalysisServicesTabularVertipaq:
                case ConnectionType.AnalysisServicesTabularDirectQuery:
                case ConnectionType.Denodo:
                case ConnectionType.DenodoRelationalView:
                case ConnectionType.DenodoView:
                case ConnectionType.DenodoWebService:
                case ConnectionType.Essbase:
                case ConnectionType.HyperionFinancialReporting:
                case ConnectionType.LabeledDirectQuery:
                case ConnectionType.LabeledDirectQueryRetail:
                case ConnectionType.LabeledDirectQuerySQL2005:
                case ConnectionType.LabeledDirectQuerySQL2012:
                case ConnectionType.LabeledDirectQuerySQL2014:
                case ConnectionType.LabeledDirectQuerySQL2016:
                    // All the listed types fall through to this one accessor.
                    return _AnalysisServicesServerAccessor;
            }

            // Any type not listed lands here; the exception carries no message or parameter name.
            throw new ArgumentException();
        }

        public List<string> GetRoles(Connection Conn, bool IncludeServerRoles, bool IncludeDatabaseRoles)
        {
            // An unsupported type throws from GetAccessor before the accessor is called.
            return GetAccessor(Conn).GetRoles(Conn, IncludeServerRoles, IncludeDatabaseRoles);
        }
    }
}
