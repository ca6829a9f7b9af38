/*
 * Rewrites workbook connections to other targets by rule, and can undo the rewrite. A connection
 * map pairs a From connection with a To connection, matched by custom web key, by connection key
 * or by wildcards. A SQL map pairs a list of match/equals tests on a connection string with a
 * replacement string. Both kinds carry an optional workbook folder path, and MatchPaths picks the
 * maps for the deepest matching folder before it falls back to maps with no path. An optional
 * inner mapper adds its maps after this mapper's own. Each load, add or remove gives the To
 * connections fresh Guid stamps, which UnMap uses to find the way back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class ConnectionMapper : SerialisableObject
	{
		private TalmeVioLogger _logger;

		/// <summary>
		/// Optional chained mapper. Its maps are searched after this one's, but WriteXml never
		/// writes them and UpdateMappings never restamps them.
		/// </summary>
		private ConnectionMapper innerMapper;
		public List<ConnectionMapping> ConnectionMaps = new List<ConnectionMapping>();
		public List<SQLConnectionMapping> SqlConnectionMaps = new List<SQLConnectionMapping>();
		public ConnectionMapper()
		{
			_logger =  ServiceProvider.Current.GetInstance<TalmeVioLogger>();
		}
		public ConnectionMapper(ConnectionMapper innerMapper) : this()
		{
			this.innerMapper = innerMapper;
		}
		/// <summary>
		/// This mapper's own maps come first, then the inner chain recursively, so the first-match
		/// loops prefer local entries.
		/// </summary>
		private IEnumerable<ConnectionMapping> AllConnectionMaps => ConnectionMaps.Concat(innerMapper?.AllConnectionMaps ?? Enumerable.Empty<ConnectionMapping>());
		private IEnumerable<SQLConnectionMapping> AllSqlConnectionMaps => SqlConnectionMaps.Concat(innerMapper?.AllSqlConnectionMaps ?? Enumerable.Empty<SQLConnectionMapping>());

		/// <summary>
		/// Replaces the first existing map whose From has the same connection key, so repeated Add
		/// calls for one source keep a single entry.
		/// </summary>
		public void Add(Connection from, Connection to)
		{
			Remove(from);

			ConnectionMaps.Add(new ConnectionMapping(from, to));
			UpdateMappings();
		}

		/// <summary>
		/// Compares by GetConnectionKey rather than by reference, and stops at the first hit, so a
		/// later duplicate loaded by ReadXml stays.
		/// </summary>
		public bool Remove(Connection from)
		{
			string key = from.GetConnectionKey();
			for (int i = 0; i < ConnectionMaps.Count; i++)
			{
				if (ConnectionMaps[i].From.GetConnectionKey() == key)
				{
					ConnectionMaps.RemoveAt(i);
					UpdateMappings();
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// UnMap looks up a mapped connection's XL3_CONN_MAP_FROM_KEY stamp among the To
		/// connections. After any change, a stamp issued earlier no longer matches this mapper's
		/// own maps.
		/// </summary>
		private void UpdateMappings()
		{
			// Change the guids so we can detect that the connections have been updated
			for (int i = 0; i < ConnectionMaps.Count; i++)
			{
				ConnectionMaps[i].To.Properties["XL3_CONN_MAP_FROM_KEY"] = Guid.NewGuid().ToString();
				}
			}

		/// <summary>
		/// Tries three passes over the maps picked for path and stops at the first hit: custom web
		/// key, then exact connection key, then wildcard fields. A hit is applied through Map(conn,
		/// To).
		/// </summary>
		public void Map(Connection conn, string path)
		{
			// A field matches when it equals the pattern ignoring case, or when WildcardHelper
			// reports the pattern as a wildcard and its regex matches.
			bool IsWildcardMatch(string input, string pattern)
			{
				if (input.Equals(pattern, StringComparison.OrdinalIgnoreCase))
					return true;

				
				string regex = WildcardHelper.GetRegEx(pattern, out bool iswildcard);
				return (iswildcard && Regex.IsMatch(input, regex));
			}

			_logger.Verbose("Attempting to map connection {conn}", conn);

			Connection matchedconn = null;
			var matchingPath = MatchPaths(AllConnectionMaps, path);
			// Null unless conn has an XL3_CONNECTION_TYPE property; only in that case does the
			// custom-key pass run.
			var customCheck = GetCustomConnectionKey(conn);

			if (customCheck != null)
			{
				_logger.Verbose("Found custom key {custkey}", customCheck);
				foreach (ConnectionMapping mapping in matchingPath)
				{
					_logger.Verbose("Checking {path} {conn}", mapping.Path, mapping.To);
					if (GetCustomConnectionKey(mapping.From) == customCheck)
					{
						_logger.Verbose("Found match! {conn}", mapping.To);
						matchedconn = mapping.To;
						break;
					}
				}
			}

			if (matchedconn == null)
			{
				string key = conn.GetConnectionKey();
				_logger.Verbose("Using key {key}", key);

				foreach (ConnectionMapping mapping in matchingPath)
				{
					_logger.Verbose("Checking {path} {conn}", mapping.Path, mapping.To);
					if (mapping.From.GetConnectionKey() == key)
					{
						_logger.Verbose("Found match! {conn}", mapping.To);
						matchedconn = mapping.To;
						break;
					}
				}
			}

			if (matchedconn == null)
			{
				// Second pass - maybe we have some wildcards in the from
				foreach (ConnectionMapping mapping in matchingPath)
				{
					// Only maps of the same Type with a '*' in at least one of Server, Database or
					// Cube take part. All three fields must then match, so a field without a
					// wildcard, such as Database 'Sales', still needs 'sales' or 'Sales' in conn.
					if (mapping.From.Type == conn.Type && (mapping.From.Server.Value.Contains("*") || mapping.From.Database.Value.Contains("*") || mapping.From.Cube.Value.Contains("*")))
					{
						_logger.Verbose("Checking with wildcard {path} {conn}", mapping.Path, mapping.To);
						if (IsWildcardMatch(conn.Server.Value, mapping.From.Server.Value) && IsWildcardMatch(conn.Database.Value, mapping.From.Database.Value) && IsWildcardMatch(conn.Cube.Value, mapping.From.Cube.Value))
						{
							_logger.Verbose("Found wildcard match! {conn}", mapping.To);
							matchedconn = mapping.To;
							break;
						}
					}
				}
			}

			if (matchedconn != null)
			{
				_logger.Verbose("Mapping to {conn}", matchedconn);
					
				Map(conn, matchedconn);
			}
			else
			{
				_logger.Verbose("No mapping found");
			}
			_logger.Verbose("Mapping complete");
		}

		/// <summary>
		/// Resolves tokens on the To side of every map, own and inner, so that later Map calls copy
		/// resolved values.
		/// </summary>
		public void ResolveAppSettings()
		{
			foreach (var target in AllConnectionMaps.Select(map => map.To))
			{
				ResolveAppSettingsInConnection(target);
			}
		}

		private void ResolveAppSettingsInConnection(Connection target)
		{
			// Only a whole value of the form {AppSetting:Name} is replaced; for example,
			// '{AppSetting:ReportServer}' becomes that setting's value. A missing or empty
			// setting, or an exception from the provider, leaves the token text in place.
			string ResolveToken(string value)
			{
				if (string.IsNullOrEmpty(value))
					return value;

				System.Text.RegularExpressions.Match match = Regex.Match(value, @"^\{AppSetting:([^}]+)\}$", RegexOptions.IgnoreCase);
				if (!match.Success)
					return value;

				string settingName = match.Groups[1].Value;

				try
				{
					IConnectionStringProvider provider = ServiceProvider.Current.GetInstance<IConnectionStringProvider>();
					if (provider != null
						&& provider.TryGetAppSetting(settingName, out string appValue)
						&& !string.IsNullOrEmpty(appValue))
					{
						_logger.Debug("Resolved app setting {setting} -> {value}", settingName, appValue);
						return appValue;
					}

					_logger.Debug("App setting {setting} not found", settingName);
				}
				catch (Exception ex)
				{
					_logger.Debug("Error resolving app setting {setting}: {ex}", settingName, ex);
				}

				return value;
			}

			if (target == null)
				return;

			// Each field is rebuilt as a new StringVariable even when unchanged, so a null field
			// becomes a StringVariable holding null.
			target.Server = new StringVariable(ResolveToken(target.Server?.Value));
			target.Database = new StringVariable(ResolveToken(target.Database?.Value));
			target.Cube = new StringVariable(ResolveToken(target.Cube?.Value));
		}

		/// <summary>
		/// Tries the full path, then each parent in turn, once per backslash segment, and returns
		/// all maps at the first level that has any. For example, 'Sales\Q1\Report' tries
		/// 'Sales\Q1\Report', then 'Sales\Q1', then 'Sales', comparing case-insensitively. With no
		/// hit, or with a null path, only maps whose Path is null or empty are returned.
		/// </summary>
		private List<T> MatchPaths<T>(IEnumerable<T> mappings, string path) where T : IMapping
		{
			var result = new List<T>();
			if (path != null)
			{
				string checkpath = path.TrimStart('\\');

				// first pass - loop through and add exact matches
				foreach (string match in path.Split('\\'))
				{
					result.AddRange(mappings.Where(m => m.Path?.Equals(checkpath, StringComparison.InvariantCultureIgnoreCase) ?? false));
					if (result.Count > 0)
						return result;

					if (!string.IsNullOrEmpty(checkpath))
					{
						checkpath = System.IO.Path.GetDirectoryName(checkpath);
					}
				}
			}
			return mappings.Where(m => string.IsNullOrEmpty(m.Path)).ToList();
		}

		/// <summary>
		/// Finds the map whose To carries the same XL3_CONN_MAP_FROM_KEY stamp as conn, and maps
		/// conn back to that map's From. Without a stamp or a match, conn is left as it is.
		/// </summary>
		public void UnMap(Connection conn, string path)
		{
			if (conn.Properties.TryGetValue("XL3_CONN_MAP_FROM_KEY", out string mappedFromGuid))
			{
				var original = AllConnectionMaps.FirstOrDefault(c => c.To.Properties.TryGetValue("XL3_CONN_MAP_FROM_KEY", out string to) && to == mappedFromGuid)?.From;
				if (original != null)
					Map(conn, original);
			}
		}

		/// <summary>
		/// Copies setter onto conn wholesale through Xml, keeps conn's Id and Name, and keeps
		/// conn's password unless setter has one.
		/// </summary>
		public void Map(Connection conn, Connection setter)
		{
			// Old Server, Database, Cube and Properties are captured before the Xml copy
			// overwrites them, so '*' values in setter can fall back to them afterwards.
			string oldServer = conn.Server.Value;
			string oldDatabase = conn.Database.Value;
			string oldCube = conn.Cube.Value;
			var oldProperties = new Dictionary<string, string>(conn.Properties);

			// We need to make sure that all our unknown tags are stored from the current one, not the new one
			using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
			{
				int id = conn.Id;
				var name = conn.Name;

				// Replace the other properties 
				string xml = setter.Xml;
				_logger.Debug("Mapping connection from {$conn}, to Xml {setterXml}", conn, xml);
				conn.Xml = xml;

				// Restore if needed, as the 2.1 map may not have an ID
				conn.Id = id;
				conn.Name = name;

				// Map the Password if needed
				if (!setter.Password.IsNullOrEmpty())
				{
					_logger.Debug("Mapping connection password");
					conn.Password = setter.Password;
				}

			}

			// Restore wildcard values
			if (conn.Server.Value == "*")
			{
				// For example, a setter with Server '*' and Database 'NewDb' leaves conn on its
				// old server but switches it to NewDb.
				conn.Server = new StringVariable(oldServer);
			}
			if (conn.Database.Value == "*")
			{
				conn.Database = new StringVariable(oldDatabase);
			}
			if (conn.Cube.Value == "*")
			{
				conn.Cube = new StringVariable(oldCube);
			}
			// Restore properties by adding new on on top of old
			if (conn.Properties.TryGetValue("*", out string v) && v == "*")
			{
				// A '*' property with value '*' is a merge marker: it is dropped, and each old
				// property missing from the new set is added back, with new values winning on
				// shared keys.
				conn.Properties.Remove("*");
				foreach (var item in oldProperties)
				{
					if (!conn.Properties.ContainsKey(item.Key))
						conn.Properties[item.Key] = item.Value;
				}
			}
		}

		/// <summary>
		/// Joins the web server, path and SharePoint properties with char 1 separators, and a
		/// missing one counts as empty; for example, server 'S', path 'P' and no SharePoint give
		/// 'S', char 1, 'P', char 1. Returns null when XL3_CONNECTION_TYPE is absent, and null
		/// never equals a real key in Map.
		/// </summary>
		private string GetCustomConnectionKey(Connection conn)
		{
			if (!conn.Properties.TryGetValue("XL3_CONNECTION_TYPE", out _))
				return null;

			conn.Properties.TryGetValue("XL3_WEB_CONNECTION_SERVER", out string server);
			conn.Properties.TryGetValue("XL3_WEB_CONNECTION_PATH", out string path);
			conn.Properties.TryGetValue("XL3_WEB_CONNECTION_SHAREPOINT", out string sp);

			return server + Convert.ToChar(1) + path + Convert.ToChar(1) + sp;
		}


		/// <summary>
		/// Walks the SQL maps for path and applies the first one whose every test passes. A map
		/// with an empty test list passes for any non-empty connection string.
		/// </summary>
		public void MapSql(RelationalConnection conn, string path)
		{
			_logger.Verbose("Attempting to map connection {conn}", conn);

			string sourceconnstr = conn.ConnectionString?.Value;

			if (sourceconnstr.IsNullOrEmpty())
			{
				_logger.Verbose("Empty connection string");
				return;
			}
			_logger.Verbose("Mapping connection string {connstr}", sourceconnstr.SanitiseConnectionString());
			
			foreach (SQLConnectionMapping mapping in MatchPaths(AllSqlConnectionMaps, path))
			{
				_logger.Verbose("Checking {path} {connstr}", mapping.Path, mapping.ConnectionString.SanitiseConnectionString());
				bool allmatch = true;
				foreach (Tuple<string, string> rex in mapping.Regexs)
				{
					_logger.Verbose("Checking {type} {text}", rex.Item1, rex.Item2.SanitiseConnectionString());

					// && binds before ||, so a 'match' test uses a case-insensitive regex and an
					// 'equals' test uses a case-insensitive comparison; any other test name fails.
					if (rex.Item1 == "match" && Regex.IsMatch(sourceconnstr, rex.Item2, RegexOptions.IgnoreCase) || (rex.Item1 == "equals" && String.Equals(sourceconnstr, rex.Item2, StringComparison.CurrentCultureIgnoreCase)))
					{
						_logger.Verbose("Check passed");
						continue;
					}

					_logger.Verbose("Check failed");
					allmatch = false;
					break;
				}

				_logger.Verbose("Match returned {allmatch}", allmatch);
				if (allmatch)
				{
					_logger.Debug("Mapping connection from {$conn}, to ConnectionString {connectionString}", conn, mapping.ConnectionString.SanitiseConnectionString());
					// The original string is kept so that UnMapSql can put it back.
					conn.Properties["XL3_CONN_MAP_UNMAPPED_CONNSTR"] = conn.ConnectionString.Value;
					conn.ConnectionString = new StringVariable(mapping.ConnectionString);
					// A null RequiresPassword leaves PromptCredentials unchanged.
					if (mapping.RequiresPassword != null)
						conn.PromptCredentials = (bool)mapping.RequiresPassword;
					break;
				}
				
				_logger.Verbose("No mapping found");
			}
			_logger.Verbose("Mapping complete");
		}

		/// <summary>
		/// Performs the same Xml copy as Map(conn, setter) and keeps Id and Name, but copies no
		/// password and applies no '*' fallbacks.
		/// </summary>
		public void MapSql(RelationalConnection conn, RelationalConnection setter)
		{
			// We need to make sure that all our unknown tags are stored from the current one, not the new one
			using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
			{
				int id = conn.Id;
				var name = conn.Name;

				// Replace the other properties 
				string xml = setter.Xml;
				_logger.Debug("Mapping connection from {$conn}, to Xml {setterXml}", conn, xml);
				conn.Xml = xml;

				// Restore if needed, as the 2.1 map may not have an ID
				conn.Id = id;
				conn.Name = name;
			}
		}
		/// <summary>
		/// Restores the string saved by MapSql when present; otherwise it runs MapSql for path
		/// instead.
		/// </summary>
		public void UnMapSql(RelationalConnection conn, string path)
		{
			// Set it back to what it was
			if (conn.Properties.TryGetValue("XL3_CONN_MAP_UNMAPPED_CONNSTR", out string connstr))
			{
				conn.ConnectionString = new StringVariable(connstr);
				return;
			}

			MapSql(conn, path);
		}

		/// <summary>
		/// Writes only this mapper's own maps. Tests are written as elements named by their type,
		/// 'match' or 'equals', which ReadXml reads back by those names.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("connectionmapper");

			foreach (ConnectionMapping map in ConnectionMaps)
			{
				writer.WriteStartElement("connectionmap");
				writer.WriteAttributeString("path", map.Path);

				writer.WriteStartElement("from");
				map.From.WriteXml(writer);
				writer.WriteEndElement();

				writer.WriteStartElement("to");
				map.To.WriteXml(writer);
				writer.WriteEndElement();
				writer.WriteEndElement();
			}

			foreach (SQLConnectionMapping map in SqlConnectionMaps)
			{
				writer.WriteStartElement("sqlconnectionmap");
				if (map.Path != null)
					writer.WriteAttributeString("path", map.Path);
				if (map.RequiresPassword != null)
					writer.WriteAttributeString("requirespassword", SerialisableObject.BoolToString((bool)map.RequiresPassword));

				foreach (Tuple<string, string> rex in map.Regexs)
				{
					writer.WriteElementString(rex.Item1, rex.Item2);
				}

				writer.WriteElementString("connectionstring", map.ConnectionString);

				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// A flat loop keyed on the current node's local name. The start and end tags of
		/// connectionmap and sqlconnectionmap hit the same case: the start captures path and
		/// attributes, and the end builds the map from what was read in between. The loop ends only
		/// at the connectionmapper end tag, where the loaded maps are restamped.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			ConnectionMaps.Clear();
			SqlConnectionMaps.Clear();

			string path = "";
			bool? requirespassword = null;

			if (reader.LocalName != "connectionmapper") throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			// Map
			Connection from = null;
			Connection to = null;

			// SqlMap
			List<Tuple<string, string>> sqlregexs = null;
			string sqlconnstr = null;

			while (true)
			{
				switch (reader.LocalName)
				{
					case "connectionmapper":
						UpdateMappings();
						reader.Read();
						return;

					case "connectionmap":
						if (reader.IsStartElement())
						{
							// The map can have a path to it which points to a folder in the workbook
							path = reader.GetAttribute("path");
							// A '/' in a saved path becomes '\', the separator MatchPaths works
							// with.
							if (!string.IsNullOrEmpty(path))
								path = path.Replace('/', '\\');
						}
						else
						{
							// Add the map to the collection
							ConnectionMaps.Add(new ConnectionMapping(from, to, path));
							path = "";
						}

						// from and to are reset at both tags, so a map only gets connections read
						// inside its own element.
						to = null;
						from = null;

						reader.Read();
						break;

					case "from":
						// The first Read steps into the child connection element, ReadXml consumes
						// it, and the second Read moves past the closing tag.
						reader.Read();
						from = new Connection();
						from.ReadXml(reader);
						reader.Read();
						break;

					case "to":
						reader.Read();
						to = new Connection();
						to.ReadXml(reader);
						reader.Read();
						break;

					case "sqlconnectionmap":
						if (reader.IsStartElement())
						{
							// The map can have a path to it which points to a folder in the workbook
							sqlregexs = new List<Tuple<string, string>>();
							sqlconnstr = null;
							path = reader.GetAttribute("path");
							string reqpassword = reader.GetAttribute("requirespassword");
							// A missing or empty attribute leaves requirespassword null, which
							// MapSql treats as no change to PromptCredentials.
							requirespassword = reqpassword.IsNullOrEmpty() ? (bool?)null : SerialisableObject.IsTrue(reqpassword);

							if (!string.IsNullOrEmpty(path))
								path = path.Replace('/', '\\');
						}
						else
						{
							// Add the map to the collection
							if (sqlregexs != null && sqlconnstr != null)
							{
								// The map is added only when both a test list and a connection
								// string were read; otherwise the element is dropped.
								SqlConnectionMaps.Add(new SQLConnectionMapping(sqlconnstr, sqlregexs, requirespassword, path));
							}
							sqlregexs = null;
							sqlconnstr = null;
						}
						reader.Read();
						break;

					case "match":
					case "equals":
						// Tests outside a sqlconnectionmap are skipped.
						if (sqlregexs != null) sqlregexs.Add(Tuple.Create(reader.LocalName, reader.ReadElementContentAsString()));
						else reader.Skip();
						break;

					case "connectionstring":
						sqlconnstr = reader.ReadElementContentAsString();
						break;

					case "webconfigconnectionstring":
						{
							// Looks the name up through IConnectionStringProvider; an empty or
							// unknown name leaves sqlconnstr as it was.
							string connectionstringName = reader.ReadElementContentAsString();

							if (string.IsNullOrEmpty(connectionstringName))
								break;

							var connectionstringProvider = ServiceProvider.Current.GetInstance<IConnectionStringProvider>();
							if (connectionstringProvider.TryGetConnectionString(connectionstringName, out string connstring))
							{
								sqlconnstr = connstring;
								_logger.Debug("Adding connection string {name} from web.config: {connstr}", connectionstringName, sqlconnstr.SanitiseConnectionString());
							}
							else
							{
								_logger.Debug("Connection string {name} not found.", connectionstringName);
							}
							break;
						}

					default:
						reader.Skip();
						break;
				}
			}
		}

		public class ConnectionMapping : IMapping
		{
			/// <summary>
			/// The default empty path makes this a fallback map, which MatchPaths uses when no
			/// folder level matches.
			/// </summary>
			public ConnectionMapping(Connection from, Connection to, string path = "")
			{
				From = from;
				To = to;
				Path = path;
			}

			public string Path { get; set; }

			public Connection From { get; set; }

			public Connection To { get; set; }

			public override string ToString()
			{
				return string.Format("From {0} To {1}", From, To);
			}
		}

		public class SQLConnectionMapping : IMapping
		{
			public SQLConnectionMapping(string connstring, List<Tuple<string, string>> regexs, bool? requirespassword, string path = "")
			{
				ConnectionString = connstring;
				Regexs = regexs;
				RequiresPassword = requirespassword;
				Path = path;
			}

			public string Path { get; set; }

			public bool? RequiresPassword { get; set; }


			public List<Tuple<string, string>> Regexs { get; set; }

			public string ConnectionString { get; set; }

			public override string ToString()
			{
				return "From " + Regexs.Select(rex => rex.Item1 + " " + rex.Item2).Join(", ") + " To " + ConnectionString;
			}
		}

		/// <summary>
		/// Lets MatchPaths filter both map kinds by Path.
		/// </summary>
		private interface IMapping
		{
			string Path { get; }
		}
	}
}
