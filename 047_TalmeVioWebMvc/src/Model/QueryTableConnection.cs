/*
 * Holds one database connection as a case-insensitive dictionary of connection-string key/value
 * pairs, with Server, Database and Cube kept as separate fields for ordering, equality and
 * building ADOMD and relational connections. Parsing a connection string, through the public
 * constructor or the ConnectionString setter, fills Properties and derives Provider, Type, Server
 * and Database, while typed properties such as UserID and Password read and write the same
 * dictionary through SetProperty. After parsing, the public constructor test-opens Access sources
 * so that RequiresPassword can report false once a connection has opened. Persistence uses a
 * connection element with props children, and Clone copies an instance by round-tripping that XML.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Data.OleDb;
using System.Data.Odbc;

using TalmeVio.Data;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    [Serializable]
    public class QueryTableConnection : ISerialisableObject, IXmlSerializable, IComparable<QueryTableConnection>, IEquatable<QueryTableConnection>
    {
        /// <summary>
        /// Maps a provider enum back to an OLE DB provider name; Unknown gives an empty string, and
        /// any other value, including Other, throws InvalidEnumArgumentException. ACE names parse
        /// to MsAccess but come back as the Jet name, so the round trip is not exact.
        /// </summary>
        public static string ProviderStringFromType(DBProvider providers)
        {
            switch (providers)
            {
                case DBProvider.MsAccess:
                    return "Microsoft.Jet.OLEDB.4.0";
                case DBProvider.MsSql:
                    return "SQLOLEDB";
                case DBProvider.Unknown:
                    return "";
                default:
                    throw new System.ComponentModel.InvalidEnumArgumentException("Invalid provider.");
            }
        }

        public static DBProvider ProviderTypeFromString(string ConnProvider)
        {
            // Matches on prefix and ignores case, so "Microsoft.ACE.OLEDB.12.0" and
            // "microsoft.jet.oledb.4.0" both give MsAccess; anything unmatched gives Other. A null
            // argument throws from StartsWith.
            if (ConnProvider.StartsWith("Microsoft.ACE", StringComparison.InvariantCultureIgnoreCase) ||
                ConnProvider.StartsWith("Microsoft.Jet.OLEDB", StringComparison.InvariantCultureIgnoreCase))
            {
                return DBProvider.MsAccess;
            }
            else if (ConnProvider.StartsWith("SQLOLEDB", StringComparison.InvariantCultureIgnoreCase))
            {
                return DBProvider.MsSql;
            }

            return DBProvider.Other;
        }

        /// <summary>
        /// Filled from either the id attribute or a connectionid child element when reading XML.
        /// </summary>
        public int ConnectionID { get; set;}
        
        public string Server { get; set; }
        public string Database { get; set; }
        public string Cube { get; set; }

        public string DisplayName { get; set; }
        /// <summary>
        /// Becomes OleDb when a "provider" key is parsed and Odbc when a "driver" key is parsed;
        /// otherwise it keeps the enum's default.
        /// </summary>
        public ConnectionType Type { get; set; }
        public string ConnectionString
        {
            get
            {
                // Joins the pairs in dictionary enumeration order with no trailing separator,
                // using the stored lowercase keys; for example {provider: SQLOLEDB, data source:
                // srv} gives "provider=SQLOLEDB;data source=srv", and an empty dictionary gives
                // "".
                var connstr = new System.Text.StringBuilder();
                var sep = "";

                foreach (var k in Properties.Keys)
                {
                    connstr.Append(sep);
                    connstr.Append(k);
                    connstr.Append("=");
                    connstr.Append(Properties[k]);
                    sep = ";";
                }
                return connstr.ToString();
            }
            set 
            { 
                // Merges into the existing Properties rather than clearing them first, and may
                // update Provider, Type, Server and Database as a side effect.
                LoadPropertiesFromConnectionString(value);
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public DBProvider Provider { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Dictionary<string, string> Properties {get; set;}

        [System.Xml.Serialization.XmlIgnore]
        public int CookieIndex { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public DateTime LastAccessDate { get; set; }

        /// <summary>
        /// Get or set the database password stored in the connection string.
        /// </summary>
        public string DatabasePassword
        {
            get 
            {
                string password;
                // Gives null when the key is absent; setting an empty value on an existing key
                // removes that key through SetProperty.
                Properties.TryGetValue("database password", out password);
                return password;
            }

            set
            {
                SetProperty("database password", value);
            }
        }

        /// <summary>
        /// Does this connection need a database password prompt?
        /// </summary>
        public bool RequiresDatabasePassword
        {
            get
            {
                // Only Access sources are considered; a "new database password" key counts
                // whatever its value is, while "database password" counts only when it is
                // non-empty.
                if (Provider != DBProvider.MsAccess)
                    return false;

                if (Properties.ContainsKey("new database password"))
                    return true;

                string password;
                if (Properties.TryGetValue("database password", out password) && !string.IsNullOrEmpty(password))
                    return true;
            
                return false;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool PromptForUserIdAndPassword
        {
            get
            {
                // The getter returns true whatever was last set; the setter only records the
                // choice as "1" or "0" under xl3_clientprompt, which AdomdConnectionString leaves
                // out.
                return true;
            }

            set
            {
                SetProperty("xl3_clientprompt", value ? "1" : "0");
            }
        }

        /// <summary>
        /// Set only by CheckConnection after a successful test open; once true, RequiresPassword
        /// answers false before it checks any keys.
        /// </summary>
        bool m_connectionCheckedOK = false;

        [System.Xml.Serialization.XmlIgnore]
        public bool RequiresPassword
        {
            get
            {
                if (m_connectionCheckedOK)
                    return false;

                string userID, password, tmp;

                // Integrated security of SSPI, or trusted_connection of yes or true (compared
                // upper-cased), means no password is needed. Otherwise a user id or uid key with
                // no non-empty password or pwd means one is needed, and having no user key at all
                // means none is.
                if (Properties.TryGetValue("integrated security", out tmp) &&
                    tmp != null && tmp.Length > 0 && tmp.ToUpper() == "SSPI")
                    return false;

                if (Properties.TryGetValue("trusted_connection", out tmp) && tmp != null && tmp.Length > 0)
                {
                    if (tmp.ToUpper() == "YES" || tmp.ToUpper() == "TRUE")
                        return false;
                }

                if (Properties.TryGetValue("user id", out userID) || Properties.TryGetValue("uid", out userID))
                {
                    if (Properties.TryGetValue("password", out password) || Properties.TryGetValue("pwd", out password))
                    {
                        if (password != null && password.Length > 0)
                            return false;
                    }

                    return true;
                }

                return false;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Guid Guid { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public string InitialCatalog
        {
            get
            {
                string tmp;
                // Reads the raw key only; neither this getter nor the setter touches the Database
                // field, which parsing fills from the same key.
                Properties.TryGetValue("initial catalog", out tmp);
                return tmp;
            }

            set
            {
                SetProperty("initial catalog", value);
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string UserID
        {
            get
            {
                // Starts at "" so that the result is empty rather than null when neither key
                // exists; when both "user id" and "uid" exist, the uid value is read last and
                // wins.
                string tmp = "";
                if (Properties.ContainsKey("user id"))
                {
                    Properties.TryGetValue("user id", out tmp);
                }
                if (Properties.ContainsKey("uid"))
                {
                    Properties.TryGetValue("uid", out tmp);
                }
                return tmp;
            }

            set
            {
                // Updates each spelling that already exists; when uid is absent, Odbc connections
                // get a "user id" key and other types get "uid", so the existing spelling is kept
                // whenever there is one.
                if (Properties.ContainsKey("user id"))
                {
                    SetProperty("user id", value);
                }
                if (Properties.ContainsKey("uid"))
                {
                    SetProperty("uid", value);
                }
                else if (Type == ConnectionType.Odbc)
                {
                    SetProperty("user id", value);
                }
                else
                {
                    SetProperty("uid", value);
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string Password
        {
            get
            {
                // Same pattern as UserID: empty string when neither key exists, and pwd wins over
                // password when both are present.
                string tmp = "";
                if (Properties.ContainsKey("password"))
                {
                    Properties.TryGetValue("password", out tmp);
                }
                if (Properties.ContainsKey("pwd"))
                {
                    Properties.TryGetValue("pwd", out tmp);
                }
                return tmp;
            }

            set
            {
                // Existing spellings are updated in place; when pwd is absent, Odbc connections
                // get pwd, and other types write "password", which re-sets that key if it was
                // already updated above.
                if (Properties.ContainsKey("password"))
                {
                    SetProperty("password", value);
                }
                if (Properties.ContainsKey("pwd"))
                {
                    SetProperty("pwd", value);
                }
                else if (Type == ConnectionType.Odbc) // default to pwd
                {
                    SetProperty("pwd", value);
                }
                else
                {
                    SetProperty("password", value);
                }
            }
        }


        private QueryTableConnection() 
        {
            // The dictionary ignores case, so "Data Source" and "data source" are one key;
            // SetProperty still lowercases names, so stored keys and generated strings come out
            // lowercase.
            Properties = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            DisplayName = "";
            Server = null;
            Database = null;
            Cube = null;
            // Starts as Unknown; only parsing a provider or driver key changes it, so XML reading
            // alone leaves it Unknown.
            Provider = DBProvider.Unknown;
        }

        public QueryTableConnection(string ConnectionString, string DisplayName)
            : this()
        {
            this.DisplayName = DisplayName;
            // Parsing must come before CheckConnection, because the check depends on the Provider
            // and Type that parsing sets.
            LoadPropertiesFromConnectionString(ConnectionString);
            Guid = Guid.NewGuid();
            CheckConnection(); // used to determine if password required
        }

        private void CheckConnection()
        {
            // Only Access sources are test-opened; for other providers the flag stays false and
            // RequiresPassword decides from the keys alone. The ODBC attempt is limited to a
            // two-second timeout, and any failure to open is ignored, leaving the flag false.
            if (Provider == Model.DBProvider.MsAccess)
            {
                if (this.Type == ConnectionType.Odbc)
                {
                    var c = new OdbcConnection(this.ConnectionString);
                    c.ConnectionTimeout = 2;
                    try
                    {
                        c.Open();
                        m_connectionCheckedOK = true;
                    }
                    catch
                    {
                    }
                    c.Dispose();
                }
                if (this.Type == ConnectionType.OleDb)
                {
                    var c = new OleDbConnection(this.ConnectionString);
                    try
                    {
                        c.Open();
                        m_connectionCheckedOK = true;
                    }
                    catch
                    {
                    }
                    c.Dispose();
                }
            }
        }
        /// <summary>
        /// Set only by SetUserIdAndPassword, and only when a stored user id and password were both
        /// non-empty and were written into the properties.
        /// </summary>
        public bool PasswordApplied { get; private set; }
        
        private void LoadPropertiesFromConnectionString(string ConnectionString)
        {
            LoadPropertiesFromConnectionString(ConnectionString, null);
        }

        private void LoadPropertiesFromConnectionString(string ConnectionString, List<UserPassword> Passwords)
        {
            string userid = null;
            string pwd = null;

            if (ConnectionString != null && ConnectionString.Length > 0)
            {
                // A pair is kept only when it splits into exactly two parts with a non-empty
                // value, so "Password=" and a value containing '=' such as "pwd=a=b" are both
                // dropped.
                var p = ConnectionString.Split(';');
                foreach (var prop in p)
                {
                    var np = prop.Split('=');

                    if (np.Length == 2 && np[1].Length > 0)
                    {
                        // The name is trimmed before storing and lowercased for matching, so
                        // " Provider=x" is stored under the key "provider".
                        np[0] = np[0].Trim();
                        var name = np[0].Trim().ToLower();
                        switch (name)
                        {
                            // Provider, driver and credential keys are stored, and then continue
                            // skips the Server and Database matching below.
                            case "provider":
                                SetProperty(np[0], np[1]);
                                Provider = ProviderTypeFromString(np[1]);
                                Type = ConnectionType.OleDb;
                                continue;
                            case "driver":
                                SetProperty(np[0], np[1]);
                                Provider = ProviderTypeFromString(np[1]);
                                Type = ConnectionType.Odbc;
                                continue;                            
                            case "user id":
                                SetProperty(np[0], np[1]);
                                userid = np[1];
                                continue;
                            case "uid":
                                SetProperty(np[0], np[1]);
                                userid = np[1];
                                continue;
                            case "password":
                                SetProperty(np[0], np[1]);
                                pwd = np[1];
                                continue;
                            case "pwd":
                                SetProperty(np[0], np[1]);
                                pwd = np[1];
                                continue;
                        }

                        // Database, initial catalog and catalog fill Database; server, dbq and
                        // data source fill Server. The raw pair is stored as well, so for example
                        // "Data Source=srv" sets Server to "srv" and adds the key "data source".
                        var name2 = np[0].Trim().ToLower();
                        if (name2.CompareTo("database") == 0 || name2.CompareTo("initial catalog") == 0 || name2.CompareTo("catalog") == 0)
                            Database = np[1];
                        else if (name2.CompareTo("server") == 0 || name2.CompareTo("dbq") == 0 || name2.CompareTo("data source") == 0)
                            Server = np[1];

                        SetProperty(np[0], np[1]);
                    }
                }
            }

            // Runs only in the overload that gets a password list: credentials found in the string
            // are stored against the server and database identity from ToRelationalConnection.
            if (userid != null && pwd != null && Passwords != null)
            {
                UserPassword.SetStoredPassword(Passwords, ToRelationalConnection(), userid, pwd);
            }

            if (Passwords != null && RequiresPassword)
            {
                UserPassword.GetStoredPassword(Passwords, ToRelationalConnection(), out userid, out pwd);
            }
        }
        
        private string GetProperty(string Name)
        {
            // Returns null when the name is absent; the dictionary comparer already ignores case.
            string name = Name.ToLower();
            string tmp;
            Properties.TryGetValue(name, out tmp);
            return tmp;
        }
        private void SetProperty(string Name, string Value)
        {
            try
            {
                // A new name is added even when its value is empty, while an existing name given a
                // null or empty value is removed. Any exception, such as one from a null name, is
                // discarded and leaves Properties unchanged.
                string name = Name.ToLower();
                string tmp;
                if (!Properties.TryGetValue(name, out tmp))
                    Properties.Add(name, Value);
                else if (Value == null || Value.Length == 0)
                    Properties.Remove(name);
                else
                    Properties[name] = Value;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Call this method to change the connection string to use user name and password stored
        /// in the collection of user passwords, passed in, if they are provided.
        /// </summary>
        public void SetUserIdAndPassword(List<UserPassword> Passwords)
        {
            string userid, pwd;
            // Looks up credentials by the Server and Database identity and applies them only when
            // both are non-empty; going through the UserID and Password setters keeps whatever key
            // spellings the connection string already uses.
            UserPassword.GetStoredPassword(Passwords, ToRelationalConnection(), out userid, out pwd);
            if (!String.IsNullOrEmpty(userid) && !String.IsNullOrEmpty(pwd))
            {
                this.UserID = userid;
                this.Password = pwd;
                this.PasswordApplied = true;
            }
        }

        #region Comparison
        public int CompareTo(QueryTableConnection other)
        {
            // Orders by Server, then Database, then Cube, with culture-sensitive String.Compare,
            // under which null sorts before any string; Properties, Guid and ID take no part. A
            // null argument throws.
            int i = String.Compare(this.Server, other.Server);
            if (i != 0)
                return i;
            i = String.Compare(this.Database, other.Database);
            if (i != 0)
                return i;
            return String.Compare(this.Cube, other.Cube);
        }

        public bool Equals(QueryTableConnection other)
        {
            // Two connections are equal when Server, Database and Cube all compare equal, even if
            // their properties differ.
            return CompareTo(other) == 0;
        }
        #endregion

        #region Adomd conn
        public string AdomdConnectionString
        {
            get
            {
                var conn = new StringBuilder();
                // Starts from Server and Database, then appends every property that has a value
                // and whose key does not start with "xl3". Because parsed keys such as "data
                // source" are also in Properties, the source and catalog can appear twice in the
                // result.
                conn.Append("Data Source=" + Server + ";Catalog=" + Database);
                foreach (var p in Properties)
                {
                    if (!String.IsNullOrEmpty(p.Value) && !p.Key.ToLower().StartsWith("xl3"))
                    {
                        conn.Append(";" + p.Key + "=" + p.Value );
                    }
                }
                return conn.ToString();
            }
        }
        #endregion

        #region Relational Conn
        public RelationalConnection ToRelationalConnection()
        {
            // The type is always OleDB whatever Provider says; this object is the key used to
            // store and look up credentials in UserPassword lists.
            return new RelationalConnection(RelationalConnectionType.OleDB, Server, Database, true);
        }
        #endregion

        #region Xml
        internal void ReadPropertiesFromReport(XmlReader reader)
        {
            // Properties are cleared before the node is checked, so a wrong node throws after the
            // old values are already gone.
            Properties.Clear();
            if (reader.LocalName != "connectionproperties")
                throw new System.Exception("Unexpected Node");
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            // Splits each pair at its first '=', so unlike connection-string parsing, values may
            // contain '='; Provider, Type, Server and Database are not updated here.
            var strs = reader.ReadElementContentAsString().Split(';');
            foreach (var str in strs)
            {
                var eq = str.IndexOf('=');
                if (eq != -1)
                {
                    SetProperty(str.Substring(0, eq), str.Substring(eq+1));
                }
            }
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "connection")
                throw new System.Exception("Unexpected Node");

            // IsEmptyElement has to be read before moving onto the attributes, because once the
            // reader sits on an attribute it no longer reports that the element is empty.
            var empty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "id")
                    ConnectionID = System.Convert.ToInt32(reader.Value);
            }

            if (empty)
            {
                reader.Read();
                return;
            }

            // Each case leaves the reader on the next sibling through the ReadElementContentAs
            // calls, ReadProperties or Skip, and unknown nodes, including whitespace, are skipped;
            // the loop ends at the closing connection tag.
            reader.Read();
            while (true) // Exit on endelement
            {
                switch (reader.LocalName)
                {
                    case "connection":
                        reader.Read();
                        return;

                    case "server":
                        Server = reader.ReadElementContentAsString();
                        break;

                    case "database":
                        Database = reader.ReadElementContentAsString();
                        break;

                    case "cube":
                        Cube = reader.ReadElementContentAsString();
                        break;

                    case "connectionid":
                        ConnectionID = reader.ReadElementContentAsInt();
                        break;

                    case "guid":
                        // A guid element that is not in a valid Guid format throws from the Guid
                        // constructor.
                        Guid = new Guid(reader.ReadElementContentAsString());
                        break;

                    case "props":
                        ReadProperties(reader);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }
        private void ReadProperties(XmlReader reader)
        {
            // Replaces the whole dictionary. Because entries go through SetProperty rather than
            // connection-string parsing, Provider, Type, Server and Database are not re-derived
            // from them.
            Properties.Clear();
            if (reader.LocalName != "props")
                throw new System.Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true) // Exit on endelement
            {
                switch (reader.LocalName)
                {
                    case "props":
                        reader.Read();
                        return;

                    case "prop":
                        string name, value;
                        name = value = null;

                        while (reader.MoveToNextAttribute())
                        {
                            switch(reader.Name)
                            {
                                case "name" :
                                    name = reader.Value;
                                    break;
                                case "value" :
                                    value = reader.Value;
                                    break;
                            }
                        }

                        // A prop missing either attribute is ignored; reader.Read then moves past
                        // the prop element.
                        if (name != null && value != null)
                            SetProperty(name, value);

                        reader.Read();
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("connection");
            // Writes the same layout ReadXml reads, except for the connectionid element, which is
            // never written. A null Server, Database or Cube is written as an empty element and so
            // reads back as an empty string rather than null.
            writer.WriteAttributeString("id", this.ConnectionID.ToString());
            writer.WriteElementString("server", this.Server);
            writer.WriteElementString("database", this.Database);
            writer.WriteElementString("cube", this.Cube);
            writer.WriteElementString("guid", this.Guid.ToString());
            writer.WriteStartElement("props");
            // Every pair is written, including ones with empty values and xl3 keys; Provider,
            // Type, CookieIndex, LastAccessDate and the connection-check flag are not written.
            foreach (KeyValuePair<string, string> prop in Properties)
            {
                writer.WriteStartElement("prop");
                writer.WriteAttributeString("name", prop.Key);
                writer.WriteAttributeString("value", prop.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        #endregion

        #region ISerialisableObject Members
        protected static char Seperator = Convert.ToChar(2);

        public string Xml
        {
            get
            {
                // Both directions delegate to the shared SerialisableObject helpers; LoadXml and
                // SaveXml below do the same with a file path.
                return TalmeVio.Xml.Serialization.SerialisableObject.GetXml(this);
            }
            set
            {
                TalmeVio.Xml.Serialization.SerialisableObject.SetXml(this, value);
            }
        }

        public void LoadXml(string Path)
        {
            TalmeVio.Xml.Serialization.SerialisableObject.LoadXml(this, Path);
        }

        public void SaveXml(string Path)
        {
            TalmeVio.Xml.Serialization.SerialisableObject.SaveXml(this, Path);
        }
        #endregion

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            // Returning null here is what the IXmlSerializable contract expects.
            return null;
        }

        public QueryTableConnection Clone(TalmeVio.Model.Workbook book)
        {
            // Starts from the private constructor, so the copy gets a fresh case-insensitive
            // dictionary and no test open is attempted.
            QueryTableConnection newqtc = new QueryTableConnection();

            // The XML copy runs while an UnknownElementReader built from the workbook's
            // ReadCustomXml is alive, and that reader is disposed once the copy is done. The clone
            // therefore carries only what the connection XML holds.
            using (UnknownElementReader reader = new UnknownElementReader(book.ReadCustomXml))
            {
                newqtc.Xml = this.Xml;
            }

            return newqtc;
        }

        #endregion
    }
}
