using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.Excel.Model.Settings
{
	/// <summary>
	/// The servers most recently connected to, per connection type, newest first, kept in the user settings
	/// as &lt;server type="..."&gt;name&lt;/server&gt; elements.
	/// </summary>
	public abstract class RecentServerList<TType> where TType : struct
	{
		private const int MaxServers = 10;
		private readonly string _elementName;
		private readonly Dictionary<TType, List<string>> _servers = new Dictionary<TType, List<string>>();

		protected RecentServerList(string elementName)
		{
			_elementName = elementName;
		}

		public IList<string> GetServers(TType type)
		{
			return _servers.TryGetValue(type, out var servers) ? new List<string>(servers) : new List<string>();
		}

		/// <summary>Puts the server first in its type's list (once), dropping the oldest beyond ten.</summary>
		public void AddServer(TType type, string server)
		{
			if (string.IsNullOrEmpty(server))
				return;
			if (!_servers.TryGetValue(type, out var servers))
				_servers[type] = servers = new List<string>();
			servers.RemoveAll(s => string.Equals(s, server, StringComparison.OrdinalIgnoreCase));
			servers.Insert(0, server);
			if (servers.Count > MaxServers)
				servers.RemoveRange(MaxServers, servers.Count - MaxServers);
		}

		/// <summary>Reads the list element the reader stands on, and moves past it. Unknown types are skipped.</summary>
		public void ReadXml(XmlReader reader)
		{
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}
			reader.ReadStartElement();
			reader.MoveToContent();
			while (reader.NodeType == XmlNodeType.Element)
			{
				var typeName = reader.GetAttribute("type");
				var server = reader.ReadElementContentAsString();
				if (System.Enum.TryParse(typeName, out TType type) && !string.IsNullOrEmpty(server))
				{
					if (!_servers.TryGetValue(type, out var servers))
						_servers[type] = servers = new List<string>();
					if (servers.Count < MaxServers && !servers.Contains(server, StringComparer.OrdinalIgnoreCase))
						servers.Add(server);
				}
				reader.MoveToContent();
			}
			reader.ReadEndElement();
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(_elementName);
			foreach (var pair in _servers)
			{
				foreach (var server in pair.Value)
				{
					writer.WriteStartElement("server");
					writer.WriteAttributeString("type", pair.Key.ToString());
					writer.WriteString(server);
					writer.WriteEndElement();
				}
			}
			writer.WriteEndElement();
		}
	}

	/// <summary>Recent OLAP servers, by <see cref="ConnectionType"/>.</summary>
	public class RecentServers : RecentServerList<ConnectionType>
	{
		public RecentServers() : base("serverlist")
		{
		}
	}

	/// <summary>Recent relational servers, by <see cref="RelationalConnectionType"/>.</summary>
	public class RecentRelationalServers : RecentServerList<RelationalConnectionType>
	{
		public RecentRelationalServers() : base("relationalserverlist")
		{
		}
	}

	/// <summary>
	/// The user name last used per connection, keyed by server, connection type and database, as the user
	/// settings save them.
	/// </summary>
	public class SettingsUserNameAccessor : ISettingsUserNameAccessor
	{
		private readonly Dictionary<Tuple<string, int, string>, string> _userNames;

		public SettingsUserNameAccessor(Dictionary<Tuple<string, int, string>, string> userNames)
		{
			_userNames = userNames;
		}

		public string this[IConnection conn]
		{
			get { return _userNames.TryGetValue(Key(conn), out var name) ? name : null; }
			set
			{
				if (string.IsNullOrEmpty(value))
					_userNames.Remove(Key(conn));
				else
					_userNames[Key(conn)] = value;
			}
		}

		private static Tuple<string, int, string> Key(IConnection conn)
		{
			return Tuple.Create(conn.Server ?? "", Convert.ToInt32(conn.Type, CultureInfo.InvariantCulture), conn.Database ?? "");
		}
	}
}
