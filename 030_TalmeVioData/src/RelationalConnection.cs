/*
 * Represents one relational database connection whose server, database and credentials live in a
 * connection string held as an IVariable<string>. Properties are read and changed by parsing that
 * string with DbConnectionStringBuilder, using ODBC rules unless IsOleDB. Because IsOleDB depends
 * on Type, Type has to be set before the string is parsed. Setters rebuild the string and replace
 * ConnectionString with a new StringVariable. Identity, hashing and ordering use only Type, Server
 * and Database, compared case-insensitively. The class also serialises to and from a
 * "sqlconnection" element and exposes its settings through the ISqlConnection and IConnection
 * interfaces.
 */
using System;
using System.Xml;
using System.Text.RegularExpressions;
using System.Data.Common;
using System.Collections.Generic;
using System.Globalization;
using TalmeVio.Collections;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data
{
	public class RelationalConnection : ConnectionBase, ISqlConnection, IConnection, IEquatable<RelationalConnection>, IComparable<RelationalConnection>
	{
		public RelationalConnection()
		{
			// Property keys are compared ordinal and case-insensitively, so "Provider" and
			// "provider" are the same entry.
			Properties = new SerialisableDictionary<string, string>(StringComparer.OrdinalIgnoreCase, "properties");
			Context = new DatabaseContext();
		}

		public RelationalConnection(RelationalConnectionType type, IVariable<string> connstr) : this()
		{
			this.Type = type;
			this.ConnectionString = connstr;
		}


		/// <summary>
		/// Type is assigned first because the builder's parsing rules come from IsOleDB; the new
		/// string contains only server and database, so credentials are not placed in it.
		/// </summary>
		public RelationalConnection(RelationalConnectionType type, string server, string database, bool promptCredentials) : this()
		{
			Type = type;
			PromptCredentials = promptCredentials;

			//Build a new connection string
			var builder = new DbConnectionStringBuilder(!IsOleDB)
			{
				["server"] = server,
				["database"] = database
			};

			ConnectionString = new StringVariable(builder.ConnectionString);

		}

		public int Id { get; set; }

		public string Name { get; set; }

		public bool PromptCredentials { get; set; }

		public string PromptedUserID { get; set; }
		public string PromptedPassword { get; set; }



		public AuthenticationTypes AuthenticationType { get; set; }

		public bool RequiresWebAuthentication => Type == RelationalConnectionType.GoogleBigQuery
			|| (PromptCredentials && AuthenticationType == AuthenticationTypes.AzureEndpoint);

		public RelationalConnectionType Type { get; set; }


		public IVariable<string> ConnectionString { get; set; }

		public bool UseCustomConnectionString { get; set; }

		/// <summary>
		/// Set for SQL Server connections that old (pre-V9) books flagged as Dorrilia connections.
		/// </summary>
		public bool IsDorriliaConnection { get; set; }

		public ResolverTypes ResolverType { get; set; }

		public int? CommandTimeout { get; set; }


		public bool Disabled { get; set; }

		public bool Unavailable { get; set; }


		public SerialisableDictionary<string, string> Properties { get; private set; }
		IDictionary<string, string> IConnection.Properties => Properties;


		public DateTime LastConnected { get; set; }

		public bool IsOleDB => IsConnectionOleDB(Type);

		/// <summary>
		/// Builds a connection from a raw string. connType "OLEDB" (exact match) starts as OleDB
		/// and any other value as ODBC, and a provider entry can then refine Type. If a user name
		/// or password is found, PromptCredentials is set to true.
		/// </summary>
		public static RelationalConnection FromConnectionString(string connStr, string connType, string cmdText)
		{
			var relConn = new RelationalConnection();
			relConn.ConnectionString = new StringVariable(connStr);

			relConn.Type = connType == "OLEDB" ? RelationalConnectionType.OleDB : RelationalConnectionType.ODBC;

			// The provider is looked up after Type is set, so the string is parsed with rules that
			// match connType.
			var provider = relConn.GetConnectionPropertyFromConnectionstringOrProperties("provider");
			if (!provider.IsNullOrEmpty()) relConn.Type = TypeFromProvider(provider, connType);

			//This is the only way I can think to work out if the user needs to type credentials in.
			//Potentially going to be false positives in a few cases
			var user = relConn.GetConnectionPropertyFromConnectionstringOrProperties(UserNamePropAliases);
			var pwd = relConn.GetConnectionPropertyFromConnectionstringOrProperties(PasswordPropAliases);

			// Either value being present is enough; both are not required.
			if (!user.IsNullOrEmpty() || !pwd.IsNullOrEmpty()) relConn.PromptCredentials = true;
			return relConn;
		}

		/// <summary>
		/// Tries each name in the given order, first in the connection string and then in
		/// Properties, and returns the first non-empty value. If none matches, it returns whatever
		/// the last lookup left, which is null or empty.
		/// </summary>
		private string GetConnectionPropertyFromConnectionstringOrProperties(params string[] properties)
		{
			string val = null;
			foreach (var prop in properties)
			{
				val = GetConnectionProperty(prop);
				if (val.IsNullOrEmpty())
					Properties.TryGetValue(prop, out val);

				if (!val.IsNullOrEmpty())
					break;
			}

			return val;
		}


		/// <summary>
		/// Only the LordanorRelational type is reported as not persisted.
		/// </summary>
		public bool PersistConnection => Type != RelationalConnectionType.LordanorRelational;


		/// <summary>
		/// The first matching substring decides the type, with case ignored, so the order of the
		/// checks is the precedence. A provider that matches none of them falls back to OleDB when
		/// connType is "OLEDB" and to ODBC otherwise.
		/// </summary>
		private static RelationalConnectionType TypeFromProvider(string provider, string connType)
		{
			if (provider.IsNullOrEmpty() || provider.Contains("SQLNCLI", StringComparison.OrdinalIgnoreCase) || provider.Contains("SQLOLE", StringComparison.OrdinalIgnoreCase))
				return RelationalConnectionType.SQLServer;
			if (provider.Contains("Microsoft.ACE", StringComparison.OrdinalIgnoreCase) || provider.Contains("Microsoft.Jet", StringComparison.OrdinalIgnoreCase))
				return RelationalConnectionType.Access;
			if (provider.Contains("OraOLEDB.Oracle", StringComparison.OrdinalIgnoreCase))
				return RelationalConnectionType.Oracle;
			if (provider.Contains("TDOLEDB", StringComparison.OrdinalIgnoreCase))
				return RelationalConnectionType.Teradata;
			if (provider.Contains("VerticaOLEDB", StringComparison.OrdinalIgnoreCase))
				return RelationalConnectionType.Vertica;
			if (provider.Contains("Ingres", StringComparison.OrdinalIgnoreCase))
				return RelationalConnectionType.Ingres;
			if (provider.Contains("HDBODBC", StringComparison.OrdinalIgnoreCase))
				return RelationalConnectionType.SapHana;
			if (connType == "OLEDB")
				return RelationalConnectionType.OleDB;
			return RelationalConnectionType.ODBC;

		}

		/// <summary>
		/// The getter returns the first alias present, in ServerPropAliases order, or an empty
		/// string; the setter goes through SetConnectionProperty with "server" as the key to add.
		/// </summary>
		public string Server
		{
			get => GetConnectionProperty(ServerPropAliases);
			set => SetConnectionProperty(value, ServerPropAliases, "server");
		}

		public string Database
		{
			get => GetConnectionProperty(DatabasePropAliases);
			set => SetConnectionProperty(value, DatabasePropAliases, "database");
		}

		/// <summary>
		/// The string is parsed again on every call; builder keys ignore case, and "" means no
		/// alias was present.
		/// </summary>
		private string GetConnectionProperty(params string[] properties)
		{
			var builder = new DbConnectionStringBuilder(!IsOleDB);
			builder.ConnectionString = ConnectionString?.Value; //String can be null when this method is called from converter to encrypt password.
			foreach (var prop in properties)
			{
				if (builder.ContainsKey(prop))
					return builder[prop].ToString();
			}

			return "";
		}

		/// <summary>
		/// An empty value removes every alias, and a non-empty value overwrites each alias already
		/// present. Only when no alias was touched is the value added under defaultPropName. For
		/// example, setting Server to "s1" on "Database=d" adds a server=s1 entry, while setting it
		/// on "Host=h" replaces the host value.
		/// </summary>
		private void SetConnectionProperty(string value, string[] properties, string defaultPropName)
		{
			var builder = new DbConnectionStringBuilder(!IsOleDB);
			builder.ConnectionString = ConnectionString?.Value; //String can be null when this method is called from converter to encrypt password.

			//Need to update all the alises in the connection string if they are there, because this is the overridable value.  On the other hand though,
			//with the server aliases there should only really be one of them present at a given time.

			bool isSet = false;
			foreach (var prop in properties)
			{
				if (value.IsNullOrEmpty())
					isSet |= builder.Remove(prop);
				else if (builder.ContainsKey(prop))
				{
					builder[prop] = value;
					isSet = true;
				}
			}

			if (!isSet && !value.IsNullOrEmpty())
				builder[defaultPropName] = value;

			// This replaces any existing variable with a new StringVariable that holds the rebuilt
			// text.
			this.ConnectionString = new StringVariable(builder.ConnectionString);
		}

		//Provides a semi-unique object for use in things like a dictionary to be used as a key
		public string GetConnectionKey()
		{
			// For example, ODBC, server "srv" and database "db" give "ODBC_srv_db"; connections
			// differing only in other settings share the key.
			return Type.ToString() + "_" + Server + "_" + Database;
		}

		/// <summary>
		/// This builds the same Type_Server_Database string as GetConnectionKey.
		/// </summary>
		public string GetDatabaseKey()
		{
			return Type.ToString() + "_" + Server + "_" + Database;
		}



		/// <summary>
		/// The listed types return false and so are parsed with ODBC rules; every other type,
		/// including OleDB, returns true.
		/// </summary>
		public static bool IsConnectionOleDB(RelationalConnectionType connectionType)
		{
			switch (connectionType)
			{
				case RelationalConnectionType.Access:
				case RelationalConnectionType.MySQL:
				case RelationalConnectionType.ODBC:
				case RelationalConnectionType.OData:
				case RelationalConnectionType.PostgreSQL:
				case RelationalConnectionType.HDInsight:
				case RelationalConnectionType.SapHana:
				case RelationalConnectionType.ExcelFile:
				case RelationalConnectionType.Csv:
				case RelationalConnectionType.AtScale:
				case RelationalConnectionType.Snowflake:
				case RelationalConnectionType.SparkSql:
				case RelationalConnectionType.Exasol:
				case RelationalConnectionType.Databricks:
					return false;
				default:
					return true;
			}
		}

		public override string ToString()
		{
			// Masks PWD and Password values whatever their case, so "Server=a;Pwd=x" for Id 3
			// shows as "3 - Server=a;Pwd=******".
			return this.Id + " - " + (ConnectionString == null ? "???" : Regex.Replace(ConnectionString.Value, "(?<key>PWD|Password)=[^;]*", "${key}=******", RegexOptions.IgnoreCase));
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("sqlconnection");
			writer.WriteAttributeString("id", this.Id.ToString());
			writer.WriteAttributeString("connectiontype", ((int)this.Type).ToString());

			// The "s" format writes a sortable date and time that ReadXml passes to
			// DateTime.Parse.
			writer.WriteElementString("lastconnected", LastConnected.ToString("s"));
			if (!string.IsNullOrEmpty(this.Name))
				writer.WriteElementString("name", this.Name);

			// This writes bool.ToString text; ReadXml reads it back through IsTrue, as it does
			// usecustomconnectionstring.
			writer.WriteElementString("promptcredentials", this.PromptCredentials.ToString());
			writer.WriteElementString("usecustomconnectionstring", BoolToString(this.UseCustomConnectionString));
			ConnectionString?.WriteXml(writer, "connectionstring");

			writer.WriteElementString("authtype", ((int)this.AuthenticationType).ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("resolvertype", ((int)this.ResolverType).ToString(CultureInfo.InvariantCulture));

			this.WriteProperties(this.Properties, writer);
			// An empty element stands for a null timeout, and ReadXml maps empty text back to
			// null.
			writer.WriteElementString("commandtimeout", !CommandTimeout.HasValue ? "" : CommandTimeout.Value.ToString(CultureInfo.InvariantCulture));

			writer.WriteEndElement();
		}



		public override void ReadXml(XmlReader reader)
		{

			if (reader.LocalName != "sqlconnection") throw new Exception("Unexpected Node");

			// This is captured before the attribute walk because the reader ends up positioned on
			// an attribute.
			var isEmpty = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "id":
						this.Id = Int32.Parse(reader.Value);
						break;
					case "connectiontype":
						this.Type = (RelationalConnectionType)int.Parse(reader.Value);
						break;
				}
			}
			if (isEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					case "sqlconnection":
						reader.Read();
						return;
					case "name":
						this.Name = reader.ReadElementContentAsString();
						break;
					case "lastconnected":
						LastConnected = DateTime.Parse(reader.ReadElementContentAsString());
						break;
					case "promptcredentials":
						PromptCredentials = IsTrue(reader.ReadElementContentAsString());
						break;
					case "usecustomconnectionstring":
						UseCustomConnectionString = IsTrue(reader.ReadElementContentAsString());
						break;
					case "authtype":
						AuthenticationType = (AuthenticationTypes)reader.ReadElementContentAsInt();
						break;
					case "resolvertype":
						ResolverType = (ResolverTypes)reader.ReadElementContentAsInt();
						break;
					case "props":
						this.ReadProperties(this.Properties, reader);
						break;
					case "commandtimeout":
						var commandTimeout = reader.ReadElementContentAsString();
						if (commandTimeout.IsNullOrEmpty())
							CommandTimeout = null;
						else
							CommandTimeout = Int32.Parse(commandTimeout, CultureInfo.InvariantCulture);
						break;
					default:
						// The connection string is stored as a variable element named
						// "connectionstring", so it arrives here. Other unknown elements that are
						// not variables, or that have other names, are read and dropped.
						var variable = ReadUnknownElement(reader) as IVariable;
						if (variable != null)
						{
							if (variable.Name == "connectionstring") { this.ConnectionString = variable as IVariable<string>; }
						}
						break;
				}
			}
		}

		/// <summary>
		/// The out values are filled even when the method returns false; it returns true only when
		/// both the user name and the password are non-empty.
		/// </summary>
		public bool TryGetCredentialsInConnectionString(out string username, out string password)
		{
			username = GetConnectionProperty(UserNamePropAliases);
			password = GetConnectionProperty(PasswordPropAliases);
			if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
				return true;
			return false;
		}

		public DatabaseContext Context { get; private set; }

		/// <summary>
		/// The order in each array sets precedence when more than one alias is present in the same
		/// string.
		/// </summary>
		public static string[] ServerPropAliases = new[] { "server", "dbq", "data source", "host", "servernode", "servername", "exahost" };
		public static string[] DatabasePropAliases = new[] { "database", "initial catalog", "catalog", "databasename", "exaschema" };
		public static string[] UserNamePropAliases = new[] { "user id", "user", "uid", "userid" };
		public static string[] PasswordPropAliases = new[] { "password", "pwd" };

		#region Interface Methods

		int ISqlConnection.Id => this.Id;
		/// <summary>
		/// The getter yields the raw text or null, and the setter always wraps the text in a new
		/// StringVariable.
		/// </summary>
		string ISqlConnection.ConnectionString
		{
			get => this.ConnectionString?.Value;
			set => this.ConnectionString = new StringVariable(value);
		}


		/// <summary>
		/// PromptedUserID is kept; only the prompted password and one fixed key in Properties are
		/// cleared.
		/// </summary>
		public void ClearPassword()
		{
			PromptedPassword = null;
			Properties.Remove("XL3_AUTHTOKEN");
		}

		object IConnection.Type => Type;
		bool IConnection.RequiresLogon { get => PromptCredentials; set => PromptCredentials = value; }
		string IConnection.Username { get => PromptedUserID; set => PromptedUserID = value; }
		string IConnection.Password { get => PromptedPassword; set => PromptedPassword = value; }
		IDatabaseContext ISqlConnection.Context => Context;

		#endregion



		/// <summary>
		/// Id, PromptedUserID, PromptedPassword, IsDorriliaConnection, Disabled and Unavailable are
		/// not copied.
		/// </summary>
		public void CopyFrom(RelationalConnection oNewConn)
		{
			Type = oNewConn.Type;
			ResolverType = oNewConn.ResolverType;
			LastConnected = oNewConn.LastConnected;
			Name = oNewConn.Name;
			PromptCredentials = oNewConn.PromptCredentials;
			// The variable is assigned by reference, so both connections share the same connection
			// string object.
			ConnectionString = oNewConn.ConnectionString;
			AuthenticationType = oNewConn.AuthenticationType;

			UseCustomConnectionString = oNewConn.UseCustomConnectionString;
			CommandTimeout = oNewConn.CommandTimeout;

			// Properties, its non-persisted keys and Context are rebuilt entry by entry, so this
			// connection keeps its own instances.
			Properties.Clear();
			foreach (var kv in oNewConn.Properties)
			{
				Properties.Add(kv.Key, kv.Value);
			}
			Properties.NonPersistedKeys.Clear();
			if (oNewConn.Properties.NonPersistedKeys.Count > 0)
			{
				foreach (var suppression in oNewConn.Properties.NonPersistedKeys)
					Properties.NonPersistedKeys.Add(suppression);
			}

			Context.Clear();
			foreach (var ctxValue in oNewConn.Context)
			{
				Context.Add(ctxValue.Key, ctxValue.Value.Value, ctxValue.Value.ReadOnly);
			}
		}

		public override bool Equals(object obj)
		{
			var conn = obj as RelationalConnection;
			return conn != null && Equals(conn);
		}

		/// <summary>
		/// This hashes the same Type, Server and Database that CompareTo uses, ignoring case, so
		/// equal connections get equal hashes.
		/// </summary>
		public override int GetHashCode()
		{
			return StringComparer.InvariantCultureIgnoreCase.GetHashCode(GetConnectionKey());
		}

		public bool Equals(RelationalConnection other)
		{
			return CompareTo(other) == 0;
		}

		/// <summary>
		/// A null argument sorts first and is never equal. The order is by Type, then Server, then
		/// Database, with case ignored; Id, Name and credentials do not take part.
		/// </summary>
		public int CompareTo(RelationalConnection other)
		{
			if (other == null) return 1;
			int cmp = Type.CompareTo(other.Type);
			if (cmp != 0) return cmp;
			cmp = String.Compare(Server, other.Server, StringComparison.InvariantCultureIgnoreCase);
			if (cmp != 0) return cmp;
			return string.Compare(Database, other.Database, StringComparison.InvariantCultureIgnoreCase);
		}
	}
}
