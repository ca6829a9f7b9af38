/*
 * Describes a connection to a cube-based data source by type, server, database and cube, along
 * with writeback, logon, timeout and free-form property settings, and reads and writes it as a
 * connection XML element. Server, database, cube and the logon flag are held as variables, not
 * plain values; the interface setters and the plain-text XML elements wrap plain values in fixed
 * variables. Equality, ordering and hashing use only type, server, database and cube, compared
 * without regard to case. A connection opened through the data engine gets a provider and flags
 * from SetCache, which BuildCacheAsync then uses to fill the metadata caches ahead of use.
 */
namespace TalmeVio.Data
{
    using Destructurama.Attributed;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Xml;
    using TalmeVio.Collections;
    using TalmeVio.Extensions;
    using TalmeVio.Xml.Serialization;
    using Extensions = TalmeVio.Extensions;

    [SerialisationHelper("connection", "Definition of a connection", false)]
    public class Connection : ConnectionBase, IEquatable<Connection>, IComparable<Connection>, Extensions.IConnection, IConnection
    {
        /// <summary>
        /// Sets defaults so that no variable or collection is null. Server, database and cube hold
        /// null values, no logon is required, writeback goes through a connection string with
        /// writeback type AnalysisServices, and no password is saved.
        /// </summary>
        public Connection()
        {
            // Created with an ordinal case-insensitive comparer. This one object is the store
            // behind both PropertyVariables and Properties.
            this.PropertyVariables = new ConnectionProperties(StringComparer.OrdinalIgnoreCase, "propvars");
            this.Server = new StringVariable(null);
            this.Database = new StringVariable(null);
            this.Cube = new StringVariable(null);
            this.RequiresPassword = new BoolVariable(false);
            this.WritebackType = ConnectionWritebackType.AnalysisServices;
            this.WritebackSettingType = ConnectionWritebackSettingType.ConnectionString;
            this.NoDummyRelationalWriteback = false;
            this.TrackWritebackBatches = false;
            this.SavePassword = false;
            this.Variables = new ReportDefinition.VariableCollection();
        }

        /// <summary>
        /// Each plain string is wrapped in a fixed string variable; a null string still gives a
        /// variable, and that variable's Value is null.
        /// </summary>
        public Connection(ConnectionType type, string server, string database, string cube)
            : this(type, new StringVariable(server), new StringVariable(database), new StringVariable(cube))
        {
        }

        /// <summary>
        /// Runs the default constructor first so every other member gets its default. The Server,
        /// Database and Cube setters replace a null variable argument with one holding null.
        /// </summary>
        public Connection(ConnectionType type, IVariable<string> server, IVariable<string> database, IVariable<string> cube)
            : this()
        {
            this.Type = type;
            this.Server = server;
            this.Database = database;
            this.Cube = cube;
        }

        /// <summary>
        /// Not part of equality, the keys or the XML. Only EqualsAndSameIdAndSession compares it,
        /// and CopyFrom copies it.
        /// </summary>
        public string SessionID{ get; set; }

        [SerialisationHelper("type", "Connection type", false, typeof(string))]
        public ConnectionType Type { get; set; }

        /// <summary>
        /// Written as the id attribute. ReadXml also accepts a connectionid element, which wins
        /// because child elements are read after attributes.
        /// </summary>
        [SerialisationHelper("id", "Connection id")]
        public int Id { get; set; }

        /// <summary>
        /// Read from the name attribute or a name element, and written as the name attribute;
        /// CopyFrom leaves it unchanged.
        /// </summary>
        public string Name { get; set; }

        public bool IsLocal { get; set; }

        /// <summary>
        /// Written in the sortable "s" format and read back with DateTime.Parse; CopyFrom does not
        /// copy it.
        /// </summary>
        public DateTime LastConnected { get; set; }

        public ConnectionWritebackType WritebackType { get; set; }

        public ConnectionWritebackSettingType WritebackSettingType { get; set; }

        /// <summary>
        /// Used only when WritebackSettingType is ConnectionString. For ConnectionId the value
        /// lives in WritebackConnectionId instead, and both are written under the same
        /// writebacksetting element.
        /// </summary>
        public string WritebackSetting { get; set; }

        public int WritebackConnectionId { get; set; }

        public bool NoDummyRelationalWriteback { get; set; }

        public bool TrackWritebackBatches { get; set; }

        /// <summary>
        /// Null means no timeout was set. It round-trips through XML as an empty writebacktimeout
        /// element.
        /// </summary>
        public int? WritebackTimeout { get; set; }

        public bool Disabled { get; set; }

        #region password
        
        /// <summary>
        /// A variable, so whether a logon is needed can be resolved instead of fixed. The interface
        /// setters and ReadXml's requirespassword text element replace it with a fixed
        /// BoolVariable.
        /// </summary>
        public IVariable<bool> RequiresPassword { get; set; }

        public string UserID { get; set; }

        /// <summary>
        /// WriteXml writes UserID and Password only while SavePassword is true. ClearPassword sets
        /// this to null.
        /// </summary>
        public string Password { get; set; }
        
        public bool SavePassword { get; set; }        

        public AuthenticationTypes AuthenticationType { get; set; }

        /// <summary>
        /// True only when the logon variable resolves to true and the authentication type is
        /// AzureEndpoint. Each read evaluates RequiresPassword.Value again.
        /// </summary>
        public bool RequiresWebAuthentication => RequiresPassword.Value && AuthenticationType == AuthenticationTypes.AzureEndpoint;

        public ResolverTypes ResolverType { get; set; }

        /// <summary>
        /// Handled like WritebackTimeout: null is written as an empty commandtimeout element and
        /// read back as null.
        /// </summary>
        public int? CommandTimeout { get; set; }
        
        #endregion

        /// <summary>
        /// The getter and setter both go through CheckVariableIsNotNull, so callers never get a
        /// null variable, though its Value can be null. GetConnectionKey, CompareTo and ToString
        /// read .Value directly.
        /// </summary>
        private IVariable<string> _server;

        [SerialisationHelper("server", "Name of server", false)]
        public IVariable<string> Server 
        { 
            get { return this.CheckVariableIsNotNull(this._server); }
            set { this._server = this.CheckVariableIsNotNull(value); }
        }

        private IVariable<string> _database;
        public IVariable<string> Database 
        { 
            get { return this.CheckVariableIsNotNull(this._database); } 
            set { this._database = this.CheckVariableIsNotNull(value); }
        }

        private IVariable<string> _cube;
        public IVariable<string> Cube 
        { 
            get { return this.CheckVariableIsNotNull(this._cube); }
            set { this._cube = this.CheckVariableIsNotNull(value); }
        }

        /// <summary>
        /// Returns a fresh StringVariable holding null in place of a null argument. When a getter
        /// calls it, the substitute is returned without being stored.
        /// </summary>
        private IVariable<string> CheckVariableIsNotNull(IVariable<string> value)
        {
            if (value == null)
            {
                value = new StringVariable(null);
            }

            return value;
        }

        /// <summary>
        /// The four variables defined on the connection itself, yielded in a fixed order. Only
        /// ClearVariableCache walks them.
        /// </summary>
        private IEnumerable<IVariable> ConnectionVariables
        {
            get
            {
                yield return this.Server;
                yield return this.Database;
                yield return this.Cube;
                yield return this.RequiresPassword;
            }
        }

        /// <summary>
        /// Clears the cached values of connection variables and property variables that implement
        /// ICachedVariable, so their next read is resolved again. Variables in the Variables
        /// collection are not touched.
        /// </summary>
        public void ClearVariableCache()
        {
            foreach (var v in this.ConnectionVariables.OfType<ICachedVariable>())
            {
                v.ClearCache();
            }

            foreach (var v in this.PropertyVariables.Values.OfType<ICachedVariable>())
            {
                v.ClearCache();
            }
        }

        /// <summary>
        /// The engine that opened this connection (DataEngine.Connect) and the caches it builds for it; a connection not
        /// opened that way has none.
        /// </summary>
        private Access.IDataAccessorProvider _cacheProvider;
        /// <summary>
        /// Set together by SetCache and read by BuildCacheAsync.
        /// </summary>
        private bool _memberCache;
        private bool _olapCache;
        private bool _cacheData;

        /// <summary>
        /// Stores the provider and the three flags that BuildCacheAsync reads. A later call
        /// replaces all four values.
        /// </summary>
        internal void SetCache(Access.IDataAccessorProvider provider, bool memberCache, bool olapCache, bool cacheData)
        {
            this._cacheProvider = provider;
            this._memberCache = memberCache;
            this._olapCache = olapCache;
            this._cacheData = cacheData;
        }

        /// <summary>
        /// Builds the caches this connection was opened with: each rowset is read once through the connection's accessor,
        /// which keeps it in the metadata cache. Nothing is built for a connection not opened by DataEngine.Connect, or
        /// opened without caching its data.
        /// </summary>
        public System.Threading.Tasks.Task BuildCacheAsync(System.Threading.CancellationToken cancellationToken)
        {
            if (this._cacheProvider == null || !this._cacheData)
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // Runs on the thread pool with the token. A token that is already cancelled before the
            // start gives a cancelled task. After that, cancellation is checked only between
            // levels in the member loop.
            return System.Threading.Tasks.Task.Run(() =>
            {
                // One accessor serves every read below. Apart from the levels, the rowsets
                // returned are not used here.
                var accessor = this._cacheProvider.GetAccessor(this);
                // Dimensions, hierarchies and measures are read only for the structure cache,
                // never for the member cache alone.
                if (this._olapCache)
                {
                    accessor.GetDimensions(this);
                    accessor.GetHierarchies(this);
                    accessor.GetMeasures(this);
                }

                // Levels belong to the structure and are also where the members are read from, level by level.
                if (this._olapCache || this._memberCache)
                {
                    var levels = accessor.GetLevels(this);
                    if (this._memberCache)
                    {
                        foreach (var level in levels)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Each level's members are read using that row's LEVEL_UNIQUE_NAME
                            // value. An OperationCanceledException thrown on this token ends the
                            // task as cancelled.
                            accessor.GetLevelMembers(this, level["LEVEL_UNIQUE_NAME"]);
                        }
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Free-form properties. Properties exposes this same object as a string dictionary, so a
        /// change made through either one is seen by both.
        /// </summary>
        public ConnectionProperties PropertyVariables { get; private set; }

        public ISerialisableDictionary<string, string> Properties => this.PropertyVariables;

        IDictionary<string, string> IConnection.Properties => this.Properties;

        /// <summary>
        /// Connection-level variables. ReadXml fills them from a dbvariables element, and CopyFrom
        /// replaces them with clones.
        /// </summary>
        public ReportDefinition.VariableCollection Variables { get; private set; }
        
        /// <summary>
        /// A lazy filter that yields only variables whose ValueDefined is true; it is evaluated
        /// again on each enumeration.
        /// </summary>
        public IEnumerable<ReportDefinition.Variable> ActiveVariables => this.Variables.Where(v => v.ValueDefined);

        public bool Unavailable { get; set; }

        /// <summary>
        /// Copies type, id, server, database, cube, session, writeback, logon, resolver and timeout
        /// settings, then replaces the properties, their non-persisted keys and the variables.
        /// Name, LastConnected, Disabled, Unavailable and MashupDefinition keep their current
        /// values. Server, Database, Cube and RequiresPassword are assigned by reference, so
        /// afterwards both connections share those variable instances.
        /// </summary>
        public virtual void CopyFrom(Connection source)
        {
            this.Type = source.Type;
            this.Id = source.Id;
            this.Server = source.Server;
            this.Database = source.Database;
            this.Cube = source.Cube;
            this.SessionID = source.SessionID;
            this.IsLocal = source.IsLocal;
            this.RequiresPassword = source.RequiresPassword;
            this.WritebackType = source.WritebackType;
            this.WritebackSettingType = source.WritebackSettingType;
            this.WritebackSetting = source.WritebackSetting;
            this.WritebackConnectionId = source.WritebackConnectionId;
            this.NoDummyRelationalWriteback = source.NoDummyRelationalWriteback;
            this.TrackWritebackBatches = source.TrackWritebackBatches;
            this.WritebackTimeout = source.WritebackTimeout;
            this.UserID = source.UserID;
            this.Password = source.Password;
            this.SavePassword = source.SavePassword;
            this.ResolverType = source.ResolverType;
            this.AuthenticationType = source.AuthenticationType;
            this.CommandTimeout = source.CommandTimeout;

            // Clears both the entries and the non-persisted key list first, so nothing from the
            // previous state survives next to the copied entries.
            this.PropertyVariables.Clear();
            this.PropertyVariables.NonPersistedKeys.Clear();

            // Entries are added one at a time into the dictionary that was just emptied.
            foreach (var kvp in source.PropertyVariables)
            {
                this.PropertyVariables.Add(kvp.Key, kvp.Value);
            }

            if (source.Properties.NonPersistedKeys.Count > 0)
            {
                source.Properties.NonPersistedKeys.ForEach(k => this.Properties.NonPersistedKeys.Add(k));
            }

            // Each source variable is added through the result of its Clone call, not as the
            // source instance itself.
            this.Variables.Clear();
            foreach (var v in source.Variables)
            {
                this.Variables.Add(v.Clone() as ReportDefinition.Variable);            
            }
        }

        /// <summary>
        /// Joins the numeric value of Type and the lower-cased server name with a colon. For a type
        /// with value 1 and server "SRV01" this gives "1:srv01"; a null server leaves the part
        /// after the colon empty.
        /// </summary>
        public string GetServerKey()
        {
            return ((int)this.Type).ToString() + ":" + this.Server?.Value?.ToLower();
        }

        /// <summary>
        /// Adds the lower-cased database name to the server key, for example "1:srv01:sales".
        /// </summary>
        public string GetDatabaseKey()
        {
            return ((int)this.Type).ToString() + ":" + this.Server?.Value?.ToLower() + ":" + this.Database.Value.ToLower();
        }

        /// <summary>
        /// Adds the cube name as well. Null parts come out empty, so with no database the key is
        /// "1:srv01::cube".
        /// </summary>
        public string GetCubeKey()
        {
            return ((int)this.Type).ToString() + ":" + this.Server?.Value?.ToLower() + ":" + this.Database?.Value?.ToLower() + ":" + this.Cube?.Value?.ToLower();
        }

        /// <summary>
        /// Chooses the most specific key the set values allow: the cube key when a cube is set,
        /// otherwise the database key when a database is set, otherwise the server key. With type
        /// value 1, server "SRV01", database "Sales" and no cube, the result is "1:srv01:sales".
        /// GetHashCode depends on this choice.
        /// </summary>
        public string GetConnectionKey()
        {
            if (this.Cube.Value == null)
            {
                if (this.Database.Value == null)
                {
                    return this.GetServerKey();
                }
                else
                {
                    return this.GetDatabaseKey();
                }
            }
            else
            {
                return this.GetCubeKey();
            }
        }

        /// <summary>
        /// The hierarchy the member belongs to, read through the data engine (the member's
        /// HIERARCHY_UNIQUE_NAME property).
        /// </summary>
        public ReportDefinition.Dimension GetMemberDimension(string MemberUniqueName)
        {
            // DataEngine is resolved from ServiceProvider.Current on every call. The hierarchy
            // name is looked up before InitDimension is called.
            var engine = ServiceProvider.Current.GetInstance<DataEngine>();
            return engine.InitDimension(this, engine.GetMemberProp(this, MemberUniqueName, "HIERARCHY_UNIQUE_NAME"));
        }

        /// <summary>
        /// The dimension's first member selection, else a selection of its default member on this
        /// connection; null for no dimension or a dimension with neither.
        /// </summary>
        public ReportDefinition.MemberSelection GetFirstSelection(ReportDefinition.Dimension Dimension)
        {
            if (Dimension == null)
            {
                return null;
            }

            // A default-member selection is built only when there is no combined selection and
            // DefaultMember is a non-empty name.
            var selection = Dimension.CombinedMemberSelections.FirstOrDefault();
            if (selection == null && !string.IsNullOrEmpty(Dimension.DefaultMember))
            {
                var member = ServiceProvider.Current.GetInstance<DataEngine>().InitMember(this, Dimension.DefaultMember);
                selection = new ReportDefinition.MemberSelection(member, ReportDefinition.MemberSelectionType.Member, 0);
            }

            return selection;
        }

        /// <summary>
        /// Expects the reader on a connection start element. It reads the attributes, then the
        /// child elements until the matching end element, and leaves the reader just past it.
        /// Children can come in any order, and a later one overrides an earlier one, or an
        /// attribute, that sets the same member.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            // Any other element is rejected before the reader has moved.
            if (reader.LocalName != "connection")
            {
                throw new Exception("Unexpected Node");
            }

            // Captured before moving onto the attributes, because IsEmptyElement returns false
            // while the reader is on an attribute node.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                var name = reader.Name;

                switch (name)
                {
                    case "id":
                        this.Id = Convert.ToInt32(reader.Value);
                        break;

                    case "name":
                        this.Name = reader.Value;
                        break;
                }
            }

            // An empty connection element keeps the constructor defaults for everything except id
            // and name; Read moves past it.
            if (isEmpty)
            {
                reader.Read();
                return;
            }

            // Moves to the first child. Every case below has to advance the reader, through a
            // ReadElementContentAs call, a nested reader or ReadUnknownElement; otherwise the loop
            // stays on the same node.
            reader.Read();

            // The writeback setting is buffered and applied only at the end tag, because its
            // meaning depends on WritebackSettingType, which may come before or after it.
            string writebackSetting = null;
            while (true)
            {
                var name = reader.LocalName;
                switch (name)
                {
                    // Reached at the end tag, which carries the element's local name. When a
                    // setting was read: ConnectionString stores the text, ConnectionId stores "12"
                    // as 12 but leaves the id unchanged for non-numeric text, and any other type
                    // is reset to ConnectionString and the text is dropped.
                    case "connection":
                        if (writebackSetting != null)
                        {
                            switch (this.WritebackSettingType)
                            {
                                case ConnectionWritebackSettingType.ConnectionString:
                                    this.WritebackSetting = writebackSetting;
                                    break;
                                case ConnectionWritebackSettingType.ConnectionId:
                                    if (int.TryParse(writebackSetting, out int connectionid))
                                    {
                                        this.WritebackConnectionId = connectionid;
                                    }

                                    break;
                                default:
                                    this.WritebackSettingType = ConnectionWritebackSettingType.ConnectionString;
                                    break;
                            }
                        }

                        reader.Read();
                        return;
                    case "server":
                        // Plain-text server, database and cube elements become fixed variables.
                        // Variable-style elements for these names are handled by the default case.
                        this.Server = new StringVariable(reader.ReadElementContentAsString());
                        break;
                    case "database":
                        this.Database = new StringVariable(reader.ReadElementContentAsString());
                        break;
                    case "cube":
                        this.Cube = new StringVariable(reader.ReadElementContentAsString());
                        break;
                    case "connectionid":
                        // Overrides the id attribute, because child elements are read after
                        // attributes.
                        this.Id = reader.ReadElementContentAsInt();
                        break;
                    case "writebacktype":
                        // Enum values are stored by name, which matches the ToString output that
                        // WriteXml writes.
                        this.WritebackType = TalmeVio.Enum.ParseEnum<ConnectionWritebackType>(reader.ReadElementContentAsString());
                        break;
                    case "writebacksettingtype":
                        this.WritebackSettingType = TalmeVio.Enum.ParseEnum<ConnectionWritebackSettingType>(reader.ReadElementContentAsString());
                        break;
                    case "writebacksetting":
                        writebackSetting = reader.ReadElementContentAsString();
                        break;
                    case "type":
                        this.Type = TalmeVio.Enum.ParseEnum<ConnectionType>(reader.ReadElementContentAsString());
                        break;
                    case "name":
                        this.Name = reader.ReadElementContentAsString();
                        break;
                    case "savepassword":
                        // bool.Parse accepts True or False in any case, which is what WriteXml
                        // writes; any other text throws.
                        this.SavePassword = bool.Parse(reader.ReadElementContentAsString());
                        break;                    
                    case "userid":
                        this.UserID = reader.ReadElementContentAsString();
                        break;
                    case "password":
                        this.Password = reader.ReadElementContentAsString();
                        break;
                    case "authtype":
                        // Read as integers, matching the invariant integers WriteXml writes. The
                        // cast does not check whether the value is a defined member.
                        this.AuthenticationType = (AuthenticationTypes)reader.ReadElementContentAsInt();
                        break;
                    case "resolvertype":
                        this.ResolverType = (ResolverTypes)reader.ReadElementContentAsInt();
                        break;
                    case "propvars":
                    // Both property forms go into the same dictionary. ConnectionBase tells
                    // propvars (one variable per value) from props (name and value attributes) by
                    // the element name.
                    case "props":
                        this.ReadProperties(reader);
                        break;
                    // Connection strings are read and stored as properties Data Source, Catalog, Cube
                    // server/database/cube stored as variables
                    case "connectionproperties":
                        // These entries are merged into whatever Properties already holds, unlike
                        // the propvars and props readers, which clear the dictionary first.
                        var s = reader.ReadElementContentAsString();
                        this.ReadProperties(s);
                        break;
                    case "requirespassword":
                        // IsTrue turns the text into a fixed BoolVariable, replacing any
                        // variable-based value read earlier.
                        this.RequiresPassword = new BoolVariable(IsTrue(reader.ReadElementContentAsString()));
                        break;
                    case "lastconnected":
                        // Expects text DateTime.Parse can read, such as the sortable form WriteXml
                        // writes; unreadable text throws FormatException.
                        this.LastConnected = DateTime.Parse(reader.ReadElementContentAsString());
                        break;
                    case "nodummyrelationalwriteback":
                        this.NoDummyRelationalWriteback = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "trackwritebackbatches":                    
                        this.TrackWritebackBatches = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "writebacktimeout":
                        var timeout = reader.ReadElementContentAsString();
                        // An empty element restores null. Any other text has to be an invariant
                        // integer, or int.Parse throws.
                        if (timeout.IsNullOrEmpty())
                        {
                            this.WritebackTimeout = null;
                        }
                        else
                        {
                            this.WritebackTimeout = int.Parse(timeout, CultureInfo.InvariantCulture);
                        }

                        break;
                    case "dbvariables":
                        // The collection reads its own element and, like every case here, has to
                        // leave the reader past it.
                        this.Variables.ReadXml(reader);
                        break;
                    case "commandtimeout":
                        var cmdtmo = reader.ReadElementContentAsString();
                        if (cmdtmo.IsNullOrEmpty())
                        {
                            this.CommandTimeout = null;
                        }
                        else
                        {
                            this.CommandTimeout = int.Parse(cmdtmo, CultureInfo.InvariantCulture);
                        }

                        break;

                    case "mdmashdef":
                        // Each mdmashdef element creates a new definition, replacing any one read
                        // earlier.
                        this.MashupDefinition = new MultidimensionalMashup.MultidimensionalMashupDefintion();
                        this.MashupDefinition.ReadXml(reader);
                        break;

                    default:
                        // Anything else goes to ReadUnknownElement. When that returns a variable
                        // named server, database, cube or requirespassword, the variable replaces
                        // the matching member; any other result is dropped. A variable with the
                        // right name but the wrong value type becomes null through "as", and the
                        // Server, Database and Cube setters turn that null into a variable holding
                        // null.
                        if (this.ReadUnknownElement(reader) is IVariable unknownVar)
                        {
                            switch (unknownVar.Name)
                            {
                                case "server":
                                    this.Server = unknownVar as IVariable<string>;
                                    break;
                                case "database":
                                    this.Database = unknownVar as IVariable<string>;
                                    break;
                                case "cube":
                                    this.Cube = unknownVar as IVariable<string>;
                                    break;
                                case "requirespassword":
                                    this.RequiresPassword = unknownVar as IVariable<bool>;
                                    break;
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Builds a connection from a connection string and a command text. Every key=value pair is
        /// first stored as a property. Data Source, Initial Catalog, User ID and Password are then
        /// moved out into Server, Database, UserID and Password, and either logon key sets
        /// RequiresPassword. For "Provider=X;Data Source=srv;Initial Catalog=db;User ID=u" with
        /// command text "Sales", the result has Server srv, Database db, Cube Sales, UserID u and a
        /// required logon, and only Provider stays in Properties.
        /// </summary>
        public static Connection FromConnectionString(string connStr, string cmdText)
        {
            var conn = new Connection();
            conn.ReadProperties(connStr);

            if (conn.Properties.TryGetValue("Data Source", out var server))
            {
                conn.Server = new StringVariable(server);
                conn.Properties.Remove("Data Source");
            }

            if (conn.Properties.TryGetValue("Initial Catalog", out var database))
            {
                conn.Database = new StringVariable(database);
                conn.Properties.Remove("Initial Catalog");
            }

            // The command text becomes the cube name; empty text leaves Cube holding null.
            if (!cmdText.IsNullOrEmpty())
            {
                conn.Cube = new StringVariable(cmdText);
            }

            if (conn.Properties.TryGetValue("User ID", out var userId))
            {
                conn.UserID = userId;
                conn.Properties.Remove("User ID");
                conn.RequiresPassword = new BoolVariable(true);
            }

            if (conn.Properties.TryGetValue("Password", out var password))
            {
                conn.Password = password;
                conn.Properties.Remove("Password");
                conn.RequiresPassword = new BoolVariable(true);
            }

            // The type is set to its default before the Provider check, so a string without a
            // Provider key gives AnalysisServices. The Provider entry stays in Properties.
            conn.Type = ConnectionType.AnalysisServices;
            if (conn.Properties.TryGetValue("Provider", out var provider))
            {
                conn.Type = TypeFromProvider(provider);
            }

            return conn;
        }

        /// <summary>
        /// Runs case-insensitive substring tests in the order written, and the first match decides.
        /// An empty provider, or one that matches none of them, falls back to AnalysisServices, the
        /// same result as the first test.
        /// </summary>
        private static ConnectionType TypeFromProvider(string provider)
        {
            if (provider.IsNullOrEmpty() || provider.Contains("MSOLAP", StringComparison.OrdinalIgnoreCase))
            {
                return ConnectionType.AnalysisServices;
            }

            if (provider.Contains("SAPNewDBMDXProvider", StringComparison.OrdinalIgnoreCase))
            {
                return ConnectionType.SapHana;
            }

            if (provider.Contains("MDrmSap", StringComparison.OrdinalIgnoreCase))
            {
                return ConnectionType.SapBW;
            }

            if (provider.Contains("AdaptivOLAP", StringComparison.OrdinalIgnoreCase))
            {
                return ConnectionType.AdaptivArtiQ;
            }

            if (provider.Contains("OlationProvider", StringComparison.OrdinalIgnoreCase))
            {
                return ConnectionType.Olation;
            }

            return ConnectionType.AnalysisServices;
        }
        
        /// <summary>
        /// Merges connection-string text into Properties. It splits on semicolons, then splits each
        /// part on equals signs. Only parts with exactly one equals sign and text on both sides are
        /// stored, and a later duplicate key overwrites an earlier one. For "A=1;;B=;C=x=y;D=4"
        /// only A=1 and D=4 are kept. Nothing is trimmed, so " A=1" stores the key " A".
        /// </summary>
        public void ReadProperties(string props)
        {
            if (string.IsNullOrEmpty(props))
            {
                return;
            }
            
            var split = props.Split(new[] { ';', });
            foreach (var s in split)
            {
                var kvp = s.Split(new[] { '=', });
                if (kvp.Length == 2 && !string.IsNullOrEmpty(kvp[0]) && !string.IsNullOrEmpty(kvp[1]))
                {
                    this.Properties[kvp[0]] = kvp[1];                    
                }
            }
        }

        /// <summary>
        /// Connects the base class's element-name dispatch to PropertyVariables, so both props and
        /// propvars elements fill the same dictionary.
        /// </summary>
        private void ReadProperties(XmlReader reader)
        {
            this.ReadProperties(this.PropertyVariables, reader);
        }

        /// <summary>
        /// Resolves to ConnectionBase's ConnectionProperties overload, so the properties are
        /// written as a propvars element.
        /// </summary>
        private void WriteProperties(XmlWriter writer)
        {
            this.WriteProperties(this.PropertyVariables, writer);
        }

        /// <summary>
        /// Display text in the form "id -&gt; server -&gt; database -&gt; cube", where each part is
        /// replaced by its caption property when one is set. For example, id 5 with no captions and
        /// values Srv, Db and Cube gives "5 -&gt; Srv -&gt; Db -&gt; Cube". A null value shows as
        /// empty text.
        /// </summary>
        public override string ToString()
        {
            if (!this.Properties.TryGetValue("XL3_SERVER_CAPTION", out string server))
            {
                server = this.Server.Value;                
            }

            if (!this.Properties.TryGetValue("XL3_DATABASE_CAPTION", out string database))
            {
                database = this.Database.Value;                
            }

            if (!this.Properties.TryGetValue("XL3_CUBE_CAPTION", out string cube))
            {
                cube = this.Cube.Value;                
            }

            return this.Id.ToString() + " -> " + server + " -> " + database + " -> " + cube;
        }

        /// <summary>
        /// Writes one connection element: id and name attributes, then child elements in a fixed
        /// order. ReadXml accepts those children in any order.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("connection");
            writer.WriteAttributeString("id", this.Id.ToString());
            writer.WriteAttributeString("name", this.Name);

            writer.WriteElementString("type", this.Type.ToString());
            // The variables write their own elements under these names, and ReadXml reads them
            // back through its named cases or its default case.
            this.Server.WriteXml(writer, "server");
            this.Database.WriteXml(writer, "database");
            this.Cube.WriteXml(writer, "cube");

            writer.WriteElementString("writebacktype", this.WritebackType.ToString());
            writer.WriteElementString("writebacksettingtype", this.WritebackSettingType.ToString());
            // One writebacksetting element serves both setting types: the connection string text
            // for ConnectionString, otherwise the connection id as a number. ReadXml interprets it
            // using the setting type.
            writer.WriteElementString("writebacksetting", this.WritebackSettingType == ConnectionWritebackSettingType.ConnectionString ? this.WritebackSetting : this.WritebackConnectionId.ToString());
            writer.WriteElementString("nodummyrelationalwriteback", BoolToString(this.NoDummyRelationalWriteback));
            writer.WriteElementString("trackwritebackbatches", BoolToString(this.TrackWritebackBatches));

            // Write the Writeback Timeout as empty if value is null. We do not want Writeback Timeout to take the default of 0 seconds.
            var miliseconds = this.WritebackTimeout == null ? string.Empty : this.WritebackTimeout.Value.ToString(CultureInfo.InvariantCulture);
            writer.WriteElementString("writebacktimeout", miliseconds);

            this.RequiresPassword.WriteXml(writer, "requirespassword");
            // Written in the sortable "s" format, which ReadXml's DateTime.Parse reads back.
            writer.WriteElementString("lastconnected", this.LastConnected.ToString("s"));

            // savepassword is always written as True or False. userid and password follow only
            // when it is True, so a connection saved without them reads back with UserID and
            // Password unset.
            writer.WriteElementString("savepassword", this.SavePassword.ToString());
            if (this.SavePassword)
            {
                writer.WriteElementString("userid", this.UserID);
                writer.WriteElementString("password", this.Password);
            }
            
            writer.WriteElementString("authtype", ((int)this.AuthenticationType).ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("resolvertype", ((int)this.ResolverType).ToString(CultureInfo.InvariantCulture));

            // An empty property dictionary writes no element at all.
            this.WriteProperties(writer);
            this.Variables.WriteXml(writer);

            // Write the Command Timeout as empty if value is null. We do not want Command Timeout to take the default of 0 seconds.
            var cmdtmo = this.CommandTimeout == null ? string.Empty : this.CommandTimeout.Value.ToString(CultureInfo.InvariantCulture);
            writer.WriteElementString("commandtimeout", cmdtmo);

            // Will only serialise if definition is not null
            this.MashupDefinition?.WriteXml(writer);

            // connection
            writer.WriteEndElement();
        }

        /// <summary>
        /// Two nulls are equal, and a null never equals a non-null. Otherwise CompareTo decides, so
        /// only type, server, database and cube count, compared without regard to case.
        /// </summary>
        public static bool operator ==(Connection A, Connection B)
        {
            if(object.Equals(A, null))
            {
                if(object.Equals(B, null))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return A.CompareTo(B) == 0;
        }

        public static bool operator !=(Connection A, Connection B)
        {
            return !(A == B);
        }

        /// <summary>
        /// Any object that is not a Connection, including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Connection && this.Equals((Connection)obj);
        }

        /// <summary>
        /// Hashes the connection key, which lower-cases its parts and leaves out Id and SessionID.
        /// </summary>
        public override int GetHashCode()
        {
            return this.GetConnectionKey().GetHashCode();
        }

        /// <summary>
        /// Orders by Type, then by server, database and cube names compared case-insensitively
        /// under the invariant culture; the first difference decides. A null other gives 1. Ids,
        /// names, sessions and properties play no part, so two connections with different ids can
        /// still compare as 0.
        /// </summary>
        public int CompareTo(Connection other)
        {
            if(Object.Equals(other, null))
            {
                return 1;
            }

            int result = this.Type.CompareTo(other.Type);
            if(result != 0)
            {
                return result;
            }

            result = string.Compare(this.Server.Value, other.Server.Value, StringComparison.InvariantCultureIgnoreCase);
            if(result != 0)
            {
                return result;
            }

            result = string.Compare(this.Database.Value, other.Database.Value, StringComparison.InvariantCultureIgnoreCase);
            if (result != 0)
            {
                return result;
            }

            return string.Compare(this.Cube.Value, other.Cube.Value, StringComparison.InvariantCultureIgnoreCase);
        }

        public bool Equals(Connection other)
        {
            return this.CompareTo(other) == 0;
        }

        /// <summary>
        /// Stricter than Equals: the ids must match too.
        /// </summary>
        public bool EqualsAndSameId(Connection other)
        {
            return this.Equals(other) && this.Id == other.Id;
        }

        /// <summary>
        /// Also requires the same session id; two null session ids count as the same.
        /// </summary>
        public bool EqualsAndSameIdAndSession(Connection other)
        {
            return this.EqualsAndSameId(other) && this.SessionID == other.SessionID;
        }

        /// <summary>
        /// Removes the password and the auth token property. UserID and the logon flag stay as they
        /// are.
        /// </summary>
        public void ClearPassword()
        {
            this.Password = null;
            this.Properties.Remove("XL3_AUTHTOKEN");
        }

        #region IConnection

        object IConnection.Type
        {
            get { return this.Type; }
        }

        /// <summary>
        /// The interface setters store fixed variables, replacing any variable-based definition
        /// with the plain value given.
        /// </summary>
        bool IConnection.RequiresLogon { get => this.RequiresPassword.Value; set => this.RequiresPassword = new BoolVariable(value); }

        string IConnection.Username { get => this.UserID; set => this.UserID = value; }

        string IConnection.Password { get => this.Password; set => this.Password = value; }

        string IConnection.Server { get => this.Server.Value; set => this.Server = new StringVariable(value); }

        string IConnection.Database { get => this.Database.Value; set => this.Database = new StringVariable(value); }

        #endregion

        #region Extensions IConnection
        /// <summary>
        /// Exposes the same members as plain values. Setters wrap the value in a new fixed
        /// variable, just as the other interface's setters do.
        /// </summary>
        int Extensions.IConnection.Id => this.Id;

        string Extensions.IConnection.Server { get => this.Server.Value; set => this.Server = new StringVariable(value); }

        string Extensions.IConnection.Database { get => this.Database.Value; set => this.Database = new StringVariable(value); }

        string Extensions.IConnection.Cube { get => this.Cube.Value; set => this.Cube = new StringVariable(value); }

        bool Extensions.IConnection.RequiresLogon { get => this.RequiresPassword.Value; set => this.RequiresPassword = new BoolVariable(value); }

        string Extensions.IConnection.Username { get => this.UserID; set => this.UserID = value; }

        string Extensions.IConnection.Password { get => this.Password; set => this.Password = value; }

        /// <summary>
        /// The backend type is the Type enum name, the same text WriteXml writes.
        /// </summary>
        string Extensions.IConnection.ConnectionBackendType => this.Type.ToString();

        IDictionary<string, string> Extensions.IConnection.Properties => this.Properties;

        #endregion

        /// <summary>
        /// Null until an mdmashdef element is read or a caller sets it.
        /// </summary>
        public MultidimensionalMashup.MultidimensionalMashupDefintion MashupDefinition { get; set; }


    }
}
