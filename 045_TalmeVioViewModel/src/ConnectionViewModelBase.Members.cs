using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// The connection members that each kind of connection view-model overrides. The base holds no
    /// connection of its own, like <see cref="GetCube"/>: getters return nothing and setters ignore the value.
    /// </summary>
    public partial class ConnectionViewModelBase
    {
        protected internal virtual IConnection GetConnection() => null;

        protected internal virtual void SetConnection(IConnection value) { }

        protected internal virtual object GetConnectionType() => GetConnection()?.Type;

        protected internal virtual void SetConnectionType(object value) { }

        protected internal virtual object GetUiConnectionType() => GetConnectionType();

        protected internal virtual int? GetConnectionID() => GetConnection()?.Id;

        protected internal virtual void SetConnectionID(int value) { }

        protected internal virtual AuthenticationTypes? GetAuthenticationType() => GetConnection()?.AuthenticationType;

        protected internal virtual void SetAuthenticationType(AuthenticationTypes value) { }

        protected internal virtual string GetServer() => GetConnection()?.Server;

        protected internal virtual void SetServer(string value) { }

        protected internal virtual ConnectionDatabaseViewModel GetDatabase() => null;

        protected internal virtual void SetDatabase(ConnectionDatabaseViewModel value) { }

        protected internal virtual IEnumerable<ConnectionDatabaseViewModel> GetDatabases() => Enumerable.Empty<ConnectionDatabaseViewModel>();

        protected internal virtual void SetCube(ConnectionCubeViewModel value) { }

        protected internal virtual IEnumerable<ConnectionCubeViewModel> GetCubes() => Enumerable.Empty<ConnectionCubeViewModel>();

        protected internal virtual bool? GetRequiresLogon() => GetConnection()?.RequiresLogon;

        protected internal virtual void SetRequiresLogon(bool? value) { }

        public virtual DateTime? LastConnected => null;

        /// <summary>
        /// A copy of the connection, made through its XML, so that editing the copy leaves this one as it is.
        /// </summary>
        internal virtual IConnection CreateConnectionCopy()
        {
            var source = GetConnection();
            if (source == null)
                return null;
            var copy = (IConnection)Activator.CreateInstance(source.GetType(), true);
            SerialisableObject.SetXml(copy, SerialisableObject.GetXml(source));
            return copy;
        }
    }
}
