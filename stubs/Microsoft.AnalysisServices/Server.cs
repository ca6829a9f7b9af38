// Stand-in for Microsoft.AnalysisServices (AMO), the Analysis Services management objects. No Analysis Services server
// can be had here, so Connect throws ConnectionException, as AMO does when the server cannot be reached.
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.AnalysisServices
{
	public class ConnectionException : Exception
	{
		public ConnectionException(string message) : base(message) { }
	}

	public class Role
	{
		public string Name { get; set; }
	}

	public class RoleCollection : Collection<Role> { }

	public class Database
	{
		public string Name { get; set; }
		public RoleCollection Roles { get; } = new RoleCollection();
	}

	public class DatabaseCollection : Collection<Database>
	{
		public Database this[string name] { get { return this.FirstOrDefault(d => d.Name == name); } }
	}

	public class Server : IDisposable
	{
		public RoleCollection Roles { get; } = new RoleCollection();
		public DatabaseCollection Databases { get; } = new DatabaseCollection();

		public void Connect(string connectionString)
		{
			throw new ConnectionException("A connection cannot be made to the Analysis Services server: no server can be reached from this stand-in.");
		}

		public void Disconnect() { }
		public void Dispose() { }
	}
}
