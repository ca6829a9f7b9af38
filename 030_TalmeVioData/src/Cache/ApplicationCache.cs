using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

using TalmeVio.Collections;
using TalmeVio.Data.Cache.Collections;

using TalmeVio.Data.Access;

namespace TalmeVio.Data.Cache
{
    public static class ApplicationCache
    {
        /// <summary>
        /// The primary cache of all shared and private data. Stored per session per cube.
        /// </summary>
        static ConcurrentDictionary<string, ConcurrentDictionary<Guid, ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>>> m_Cache;
        /// <summary>
        /// Another cache using the same structure as the primary cache, simpler because there can only be 1 response to an xmla request.
        /// </summary>
        static ConcurrentDictionary<string, ConcurrentDictionary<Guid, XmlDocument>> m_XmlCache;
        /// <summary>
        /// A shared cache for rowsets
        /// </summary>
        static ConcurrentDictionary<string, ConcurrentDictionary<Guid, List<Dictionary<string, string>>>> m_RowsetCache;

        private static ConcurrentDictionary<string, ConcurrentDictionary<Guid, ConcurrentDictionary<string, object>>> m_ObjectCache;


        /// <summary>
        /// How the cache operates per schema rowset
        /// </summary>
        static Dictionary<string, Dictionary<Guid, PolicyItem>> m_CachePolicy; //Server|Database|Cube|Schema|CacheType, maxsize

        /// <summary>
        /// The guid keys used in sql server to denote schema bahaviour for any schema (default behavior)
        /// </summary>
        static readonly Guid AllSchemas = new Guid("838E3401-1908-4d43-9089-ECD962A3E75B");

        public static StringComparer DefaultUniqueNameComparer{get; private set; } = StringComparer.CurrentCultureIgnoreCase;
        private static Dictionary<(ConnectionType, Guid), StringComparer> _uniqueNameComparers = new Dictionary<(ConnectionType, Guid), StringComparer>();

        public static StringComparer GetUniqueNameComparer(ConnectionType conntype, Guid schema)
        {
            // The comparer set here is used only when a value dictionary is first created.
            // Changing it later does not affect dictionaries that already exist. The dictionary is
            // a plain Dictionary with no locking, so it expects writes to happen before concurrent
            // reads.
            if (!_uniqueNameComparers.TryGetValue((conntype, schema), out StringComparer comparer))
            {
                comparer = DefaultUniqueNameComparer;
            }

            return comparer;
        }

        public static void SetUniqueNameComparer(ConnectionType conntype, Guid schema, StringComparer comparer)
        {
            _uniqueNameComparers[(conntype, schema)] = comparer;
        }

        public static bool VaryByLocale { get; private set; }

        public static TabularTranslationCache TabularTranslationCache { get; private set; }

        /// <summary>
        /// The time to clear the cache
        /// </summary>
        static System.Timers.Timer m_ClearTimer;

        /// <summary>
        /// The clear time of the master cache
        /// </summary>
        static bool m_SwitchToClearDaily = false;

        static ApplicationCache()
        {
            m_CachePolicy = new Dictionary<string, Dictionary<Guid, PolicyItem>>();
            TabularTranslationCache = new TabularTranslationCache();
            // Clear() calls TabularTranslationCache.Clear() and KnownServers.Clear(), so
            // TabularTranslationCache must be assigned first. KnownServers uses a property
            // initializer, and C# runs static field and property initializers before the static
            // constructor body, so it is already set here.
            Clear();//must be after all other prop initialization
        }

        public static void Clear()
        {
            // Each cache is swapped for a new instance instead of being emptied in place. A reader
            // still holding the old instance finishes against it, and later adds go to the new
            // one. The four assignments are separate, so they are not replaced as a single step.
            m_Cache = new ConcurrentDictionary<string, ConcurrentDictionary<Guid, ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>>>();
            m_XmlCache = new ConcurrentDictionary<string, ConcurrentDictionary<Guid, XmlDocument>>();
            m_ObjectCache = new ConcurrentDictionary<string, ConcurrentDictionary<Guid, ConcurrentDictionary<string, object>>>();
            m_RowsetCache = new ConcurrentDictionary<string, ConcurrentDictionary<Guid, List<Dictionary<string, string>>>>();
            TabularTranslationCache.Clear();
            KnownServers.Clear();
        }

        /// <summary>
        /// Setting or getting cache policy based on cube + schema rowset only. Request processing different from when querying an aggregate cube.
        /// Some cache policy values must be based on connection info without the cube.
        /// </summary>
        /// <param name="conn">Connection for the request</param>
        /// <returns>New connection without the cube string in it</returns>
        internal static Connection GetCubelessConnection(Connection conn)
        {
            var cubelessConn = new Connection();
            cubelessConn.CopyFrom(conn);
            cubelessConn.Cube = new StringVariable(null);
            return cubelessConn;
        }

        internal static void RemoveAllKeys<T>(IDictionary<string, T> dict, string prefix)
        {
            // The keys are copied with ToArray before any are removed, so the dictionary is never
            // changed while it is being enumerated.
            foreach (var k in dict.Keys.Where(k => k.StartsWith(prefix)).ToArray())
            {
                dict.Remove(k);
            }
        }

        internal static IEnumerable<T> FindAllValues<T>(IDictionary<string, T> dict, string prefix)
        {
            // This is lazy. Callers enumerate it while removing entries from the inner
            // dictionaries only, which leaves the outer dictionary being enumerated unchanged.
            return from kvp in dict
                   where kvp.Key.StartsWith(prefix)
                   select kvp.Value;
        }

        public static void Clear(Connection Conn, CultureInfo currentCulture)
        {
            string Key = GetConnectionCacheKey(Conn, currentCulture);

            m_Cache.Remove(Key);
            m_XmlCache.Remove(Key);
            m_ObjectCache.Remove(Key);
            m_RowsetCache.Remove(Key);
            // The translation cache is cleared by connection alone, so it is cleared for every
            // culture even when just one culture's key is removed above.
            TabularTranslationCache.Clear(Conn);
        }

        public static void ClearAllCubes(Connection Conn)
        {
            // cubeless version of ConnInfo
            string connKey = GetConnectionCacheKey(GetCubelessConnection(Conn), null);//no culture
            // A cubeless connection gives a key like "2|Srv|Db|" with nothing after the last bar.
            // Every cube's key for that server and database starts with it, and so do all culture
            // variants, since the culture comes after the cube. The match is a plain StartsWith,
            // so a database named "Db" also matches "Db2|...".
            RemoveAllKeys(m_Cache, connKey /* cube less conn info */);
            RemoveAllKeys(m_XmlCache, connKey /* cube less conn info */);
            RemoveAllKeys(m_ObjectCache, connKey /* cube less conn info */);
            RemoveAllKeys(m_RowsetCache, connKey /* cube less conn info */);
        }

        public static void Clear(Connection Conn, CultureInfo currentCulture, Guid Schema)
        {
            string Key = GetConnectionCacheKey(Conn, currentCulture);

            if (m_Cache.TryGetValue(Key, out var ccs))
            {
                // Only the schema under this exact culture key is removed. Other cultures and
                // cubes keep theirs.
                ccs.Remove(Schema);
            }

            if (m_XmlCache.TryGetValue(Key, out var cs))
            {
                cs.Remove(Schema);
            }
            if (m_ObjectCache.TryGetValue(Key, out var oS))
            {
                oS.Remove(Schema);
            }

            if (m_RowsetCache.TryGetValue(Key, out var rs))
            {
                rs.Remove(Schema);
            }
        }

        public static void ClearAllCubes(Connection Conn, Guid Schema)
        {
            // cubeless version of ConnInfo
            string connKey = GetConnectionCacheKey(GetCubelessConnection(Conn), null);//no culture
            foreach (var caches in FindAllValues(m_Cache, connKey /* cube less conn info */))
            {
                caches.Remove(Schema);
            }
            foreach (var caches in FindAllValues(m_XmlCache, connKey /* cube less conn info */))
            {
                caches.Remove(Schema);
            }
            foreach (var caches in FindAllValues(m_ObjectCache, connKey /* cube less conn info */))
            {
                caches.Remove(Schema);
            }
            foreach (var caches in FindAllValues(m_RowsetCache, connKey /* cube less conn info */))
            {
                caches.Remove(Schema);
            }
        }

        /// <summary>
        /// Load the settings for the cache from the config xml
        /// </summary>
        /// <param name="doc">The xml document of settings</param>
        internal static void LoadSettings(XmlDocument doc)
        {
            // Each section falls back to its defaults on its own, so a bad clear setting does not
            // discard valid cache settings.
            try
            {
                LoadCacheSettings(doc);
            }
            catch (Exception)
            {
                CreateDefaultCacheSettings();
            }

            try
            {
                LoadSchemaCacheSizes(doc);
            }
            catch (Exception)
            {
                CreateDefaultSchemaCacheSizes();
            }

            try
            {
                LoadClearSettings(doc);
            }
            catch (Exception)
            {
                CreateDefaultClearSettings();
            }

            AddMissingSettingDefaults();
        }

        internal static void LoadDefaults()
        {
            CreateDefaultCacheSettings();
            CreateDefaultSchemaCacheSizes();
            CreateDefaultClearSettings();
            AddMissingSettingDefaults();
        }

        private static void AddMissingSettingDefaults()
        {
            // This runs after both loading and the defaults, so the "*|*|*" policy always exists
            // and always contains LevelsPerUserInfo. A value already configured for it is kept.
            string allConnKey = GetConnectionCacheKey("*", "*", "*", null);

            if (!m_CachePolicy.TryGetValue(allConnKey, out var dictSchemaCache))
            {
                dictSchemaCache = new Dictionary<Guid, PolicyItem>();
                m_CachePolicy.Add(allConnKey, dictSchemaCache);
            }

            if (!dictSchemaCache.ContainsKey(Schemas.LevelsPerUserInfo))
            {
                //Add user info default as it does not exist...
                dictSchemaCache.Add(Schemas.LevelsPerUserInfo, new PolicyItem(-1, PolicyTypes.PrivateBySessionConnection));
            }
        }

        public static event EventHandler ClearCache;

        private static void OnClearCache()
        {
            ClearCache?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Timer to clear the cache
        /// </summary>
        /// <param name="sender">null, not used</param>
        /// <param name="e">null, not used</param>
        private static void ClearTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Subscribers are notified before the data is dropped, so during the handler they
            // still see the cached values.
            OnClearCache();
            Clear();

            // A configured clear time first fires after the remaining gap to that time, e.g. 06:00
            // set at 22:00 fires after 8 hours. After that first clear the interval is reset to 24
            // hours, so it repeats at the same time each day. The flag is cleared so this happens
            // only once.
            if(m_SwitchToClearDaily)
            {
                TimeSpan newInterval = new TimeSpan(1, 0, 0, 0);
                // The timer is stopped and started again so that the new interval counts from now.
                m_ClearTimer.Stop();
                m_ClearTimer.Interval = newInterval.TotalMilliseconds;
                m_ClearTimer.Start();
                m_SwitchToClearDaily = false;
            }
        }

        /// <summary>
        /// Load cache settings from the config xml and create defaults
        /// </summary>
        /// <param name="doc">config xml</param>
        private static void LoadCacheSettings(XmlDocument doc)
        {
            XmlElement cacheEl = doc.DocumentElement.SelectSingleNode("cache") as XmlElement;

            //If the cache settings node is missing
            if (cacheEl == null)
            {
                DefaultUniqueNameComparer = StringComparer.CurrentCultureIgnoreCase;
                VaryByLocale = false;
                return;
            }

            //The comparer to use to compare unique names
            XmlAttribute uniqueNameComparerAttr = cacheEl.Attributes["uniquenamecomparer"];
            if (uniqueNameComparerAttr == null)
            {
                DefaultUniqueNameComparer = StringComparer.CurrentCultureIgnoreCase;
            }
            else
            {
                // Any code not listed here, including a wrong case, falls back to current culture
                // ignoring case.
                switch (uniqueNameComparerAttr.Value)
                {
                    case "cc":
                        DefaultUniqueNameComparer = StringComparer.CurrentCulture;
                        break;
                    case "oic":
                        DefaultUniqueNameComparer = StringComparer.OrdinalIgnoreCase;
                        break;
                    case "o":
                        DefaultUniqueNameComparer = StringComparer.Ordinal;
                        break;
                    case "icic":
                        DefaultUniqueNameComparer = StringComparer.InvariantCultureIgnoreCase;
                        break;
                    case "ic":
                        DefaultUniqueNameComparer = StringComparer.InvariantCulture;
                        break;
                    default:
                        DefaultUniqueNameComparer = StringComparer.CurrentCultureIgnoreCase;
                        break;
                }
            }

            //The vary by locale setting to decide if we key the cache by culture (consider the stringcomparer too!)
            XmlAttribute varyByLocaleAttr = cacheEl.Attributes["varybylocale"];
            if (varyByLocaleAttr == null)
            {
                VaryByLocale = false;
            }
            else
            {
                // bool.Parse accepts only "true" or "false", ignoring case. Anything else throws,
                // and LoadSettings then resets both the comparer and VaryByLocale to their
                // defaults.
                VaryByLocale = bool.Parse(varyByLocaleAttr.Value);
            }
        }

        /// <summary>
        /// Create the default cache settings
        /// </summary>
        private static void CreateDefaultCacheSettings()
        {
            DefaultUniqueNameComparer = StringComparer.CurrentCultureIgnoreCase;
            VaryByLocale = false;
        }

        /// <summary>
        /// Load the cache policy per schema rowset from the config xml and create defaults
        /// </summary>
        /// <param name="doc">config xml</param>
        private static void LoadSchemaCacheSizes(XmlDocument doc)
        {
            // Each load starts the policy table afresh. A missing guid, maxsize or cachetype
            // attribute, or a value that cannot be parsed, throws. LoadSettings then replaces the
            // entire table with the defaults.
            m_CachePolicy = new Dictionary<string, Dictionary<Guid, PolicyItem>>();

            XmlNodeList cubeNodes = doc.DocumentElement.SelectNodes("cache/cubes/cube");
            foreach (XmlNode cubeNode in cubeNodes)
            {
                var cubes = new Dictionary<Guid, PolicyItem>();

                // Policy keys are built without a culture, so locale never affects which policy is
                // chosen. A duplicate server/database/cube entry makes Add throw.
                string connKey = GetConnectionCacheKey(cubeNode, null);
                m_CachePolicy.Add(connKey, cubes);

                XmlNodeList schemaNodes = cubeNode.SelectNodes("schema");
                foreach (XmlNode schemaNode in schemaNodes)
                {
                    string name = schemaNode.Attributes["guid"].Value;
                    int MaxSize = Convert.ToInt32(schemaNode.Attributes["maxsize"].Value);
                    PolicyTypes CacheType = schemaNode.Attributes["cachetype"].Value.ParseEnum<PolicyTypes>(true);
                    // A maxsize of 0 or the Off type are treated as the same thing, so both are
                    // always stored as Off with size 0.
                    if (CacheType == PolicyTypes.Off || MaxSize == 0)
                    {
                        CacheType = PolicyTypes.Off;
                        MaxSize = 0;
                    }

                    // "*" stands for the AllSchemas entry, which covers every schema this cube has
                    // no explicit entry for.
                    Guid schema = name == "*" ? AllSchemas : new Guid(name);
                    cubes.Add(schema, new PolicyItem(MaxSize, CacheType));
                }
            }
        }

        /// <summary>
        /// Create default cache policy per schema rowset
        /// </summary>
        private static void CreateDefaultSchemaCacheSizes()
        {
            m_CachePolicy = new Dictionary<string, Dictionary<Guid, PolicyItem>>();

            Dictionary<Guid, PolicyItem> cubes = new Dictionary<Guid, PolicyItem>();
            string connKey = GetConnectionCacheKey("*", "*", "*", null);
            m_CachePolicy.Add(connKey, cubes);

            cubes.Add(AllSchemas, new PolicyItem(-1, PolicyTypes.PublicChecked));
            cubes.Add(new Guid("C8B522DE-5CF3-11CE-ADE5-00AA0044773D"), new PolicyItem(5000, PolicyTypes.PublicChecked));
            cubes.Add(new Guid("C8B522DA-5CF3-11CE-ADE5-00AA0044773D"), new PolicyItem(-1, PolicyTypes.Private));
            cubes.Add(new Guid("C8B522DC-5CF3-11CE-ADE5-00AA0044773D"), new PolicyItem(-1, PolicyTypes.PrivateBySession));
            cubes.Add(new Guid("A07CCD0B-8148-11D0-87BB-00C04FC33942"), new PolicyItem(-1, PolicyTypes.PrivateBySession));
        }

        /// <summary>
        /// Load the cache master clear settings from the config xml and create defaults
        /// </summary>
        /// <param name="doc">config xml</param>
        private static void LoadClearSettings(XmlDocument doc)
        {
            XmlNode clearNode = doc.DocumentElement.SelectSingleNode("cache/clear");
            if (clearNode == null)
            {
                CreateDefaultClearSettings();
                return;
            }
            XmlAttribute clearTime = clearNode.Attributes["time"];
            XmlAttribute clearInt = clearNode.Attributes["interval"];

            if (clearTime != null)
            {
                m_SwitchToClearDaily = true;
                // Convert.ToDateTime on a bare time gives today's date. A time already past gives
                // a negative difference, so a day is added. For example, 02:00 read at 14:00 gives
                // -12 hours, plus 24, which is 10 hours.
                System.DateTime clearT = Convert.ToDateTime(clearTime.Value);
                System.DateTime now = DateTime.Now;

                System.TimeSpan diff = clearT - now;
                if (diff < TimeSpan.Zero)
                {
                    diff += new TimeSpan(1, 0, 0, 0);
                }

                // A new timer is created on every load, and the earlier timer is not stopped here.
                m_ClearTimer = new System.Timers.Timer();
                m_ClearTimer.Interval = diff.TotalMilliseconds;
                m_ClearTimer.AutoReset = true;
                m_ClearTimer.Elapsed += new System.Timers.ElapsedEventHandler(ClearTimer_Elapsed);
                m_ClearTimer.Start();
                return;
            }
            if (clearInt != null)
            {
                m_SwitchToClearDaily = false;
                // The value is read as minutes, e.g. "30" gives 1,800,000 ms. A value of 0 or less
                // gives an interval that System.Timers.Timer rejects, and LoadSettings then falls
                // back to the default clear settings.
                Int32 minute = Convert.ToInt32(clearInt.Value);
                TimeSpan diff = new TimeSpan(0, minute, 0);

                m_ClearTimer = new System.Timers.Timer();
                m_ClearTimer.Interval = diff.TotalMilliseconds;
                m_ClearTimer.AutoReset = true;
                m_ClearTimer.Elapsed += new System.Timers.ElapsedEventHandler(ClearTimer_Elapsed);
                m_ClearTimer.Start();
                return;
            }
            
            CreateDefaultClearSettings();
            return;
        }

        /// <summary>
        /// Create default cache clear settings
        /// </summary>
        private static void CreateDefaultClearSettings()
        {
            m_SwitchToClearDaily = false;
            // The default is 12 hours between clears, counted from load. It is not tied to any
            // time of day.
            TimeSpan _tstartday = new TimeSpan(12, 0, 0);

            m_ClearTimer = new System.Timers.Timer();
            m_ClearTimer.Interval = _tstartday.TotalMilliseconds;
            m_ClearTimer.AutoReset = true;
            m_ClearTimer.Elapsed += new System.Timers.ElapsedEventHandler(ClearTimer_Elapsed);
            m_ClearTimer.Start();
        }

        /// <summary>
        /// Get the cache policy for the connection and schema provided
        /// </summary>
        public static PolicyItem GetCachePolicy(Connection Conn, Guid Schema)
        {
            //Never cache PowerPivot
            if (Conn.Type.IsPowerPivot())
            {
                return new PolicyItem(0, PolicyTypes.Off);
            }

            // Keys are looked up without a culture or a type prefix so that they match policy
            // keys such as a configured "Srv|Db|Cube", and the "*" fallback below uses no prefix
            // either.
            string Key = GetConnectionCacheKey(Conn.Server.Value, Conn.Database.Value, Conn.Cube.Value, null);

            //cube not null version wins, e.g. Server|Database|Cube|Schema beats Server|Database|*|*
            if (TryGetCachePolicyForAllSchema(Key, Schema, out PolicyItem policy))
            {
                return policy;
            }

            //fallback to global version
            string allConnKey = GetConnectionCacheKey("*", "*", "*", null);
            if (!TryGetCachePolicyForAllSchema(allConnKey, Schema, out policy))
            {//no policy found
                // When nothing matches at all, the result is Off, so caching is disabled and does
                // not fall to a default size.
                return new PolicyItem(0, PolicyTypes.Off);
            }

            return policy;
        }

        /// <summary>
        /// Looks for policy for a specific or AllSchemas
        /// </summary>
        private static bool TryGetCachePolicyForAllSchema(string ConnectionKey, Guid Schema, out PolicyItem Policy)
        {
            //Try to find the specific shema's cache policy
            if (TryGetCachePolicy(ConnectionKey, Schema, out Policy))
            {
                return true;
            }

            //try see if the AllSchemas guid exists, it must if so (all members are optional, must at least one guid level entry)
            if (TryGetCachePolicy(ConnectionKey, AllSchemas, out Policy))
            {
                return true;
            }

            //give up, code shouldn't get here unless someone deletes a sql server rowset from the static dictionary but AllSchemas is still in there
            return false;
        }

        /// <summary>
        /// Looks for policy based on a connection key and schema to see if it exists.
        /// </summary>
        /// <param name="ConnectionKey">Server|Database|Cube</param>
        /// <param name="Schema">A schema rowset</param>
        /// <param name="Policy">A policy that exists</param>
        /// <returns>true if found</returns>
        private static bool TryGetCachePolicy(string ConnectionKey, Guid Schema, out PolicyItem Policy)
        {
            //see if a policy exists for the connection given
            if (!m_CachePolicy.TryGetValue(ConnectionKey, out var SchemaCache))
            {
                Policy = null;
                return false;
            }

            //see if a policy exists for the schema rowset given
            if(!SchemaCache.TryGetValue(Schema, out Policy))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get the connection cache key
        /// </summary>
        /// <param name="Conn">Connection to use as key</param>
        /// <returns>Connection key</returns>
        internal static string GetConnectionCacheKey(Connection Conn, CultureInfo currentCulture)
        {
            // The numeric connection type is prefixed, e.g. "2|Srv|Db|Cube", so the same server,
            // database and cube under different connection types never share entries. Policy keys
            // from the XML and the "*" defaults carry no such prefix.
            return ((int)Conn.Type).ToString(CultureInfo.InvariantCulture) + "|" + GetConnectionCacheKey(Conn.Server.Value, Conn.Database.Value, Conn.Cube.Value, currentCulture);
        }

        /// <summary>
        /// Get the connection cache key
        /// </summary>
        /// <param name="n">xml node with server/database/cube attributes</param>
        /// <returns>Connection key</returns>
        internal static string GetConnectionCacheKey(XmlNode n, CultureInfo currentCulture)
        {
            return GetConnectionCacheKey(n.Attributes["server"].Value, n.Attributes["database"].Value, n.Attributes["cube"].Value, currentCulture);
        }

        internal static string GetConnectionCacheKey(string Server, string Database, string Cube, CultureInfo currentCulture)
        {
            // The culture is appended only when VaryByLocale is true and a culture is given. With
            // it off, every culture shares one entry, e.g. "Srv|Db|Cube" rather than
            // "Srv|Db|Cube|en-GB". Keys written with VaryByLocale on are not found once it is off,
            // and the reverse also holds.
            return Server + "|" + Database + "|" + Cube + (VaryByLocale && currentCulture != null ? "|" + currentCulture.Name : null);
        }

        /// <summary>
        /// Get the connection cache key
        /// </summary>
        /// <param name="Conn">Connection to use as key</param>
        /// <param name="Policy">Cache policy (need session id)</param>
        /// <returns>Connection key</returns>
        internal static string GetConnectionCacheKey(Connection Conn, CultureInfo currentCulture, PolicyItem Policy)
        {
            string key = GetConnectionCacheKey(Conn, currentCulture);

            // Policy types other than these two get no session suffix, so every session shares the
            // entry.
            if (Policy.PolicyType == PolicyTypes.PrivateBySession)
            {
                key += "|" + Conn.SessionID;
            }
            else if(Policy.PolicyType == PolicyTypes.PrivateBySessionConnection)
            {
                key += "|" + Conn.SessionID + "|" + Conn.Id.ToString(CultureInfo.InvariantCulture);
            }

            return key;
        }

        /// <summary>
        /// Try to get a set of shared values from the cache
        /// </summary>
        /// <param name="Conn">Connection to query</param>
        /// <param name="Schema">Schema rowset to query</param>
        /// <param name="UniqueName">The unique name to query the cache for</param>
        /// <param name="values">The values to return, if found</param>
        /// <returns>True if found else false</returns>
        public static bool TryGetSharedValues(Connection Conn, CultureInfo currentCulture, Guid Schema, string UniqueName, out Dictionary<string, string> values)
        {
            string Key = GetConnectionCacheKey(Conn, currentCulture);

            if (!m_Cache.TryGetValue(Key, out var SchemaCache))
            {
                values = null;
                return false;
            }

            if (!SchemaCache.TryGetValue(Schema, out var ValueCache))
            {
                values = null;
                return false;
            }

            if (ValueCache.TryGetValue(UniqueName, out values))
            {
                return true;
            }
                
            return false;
        }

        public static bool TryGetSharedValue<T>(Connection Conn, CultureInfo currentCulture, Guid Schema, string key, out T value)
        {
            string connKey = GetConnectionCacheKey(Conn, currentCulture);

            if (m_ObjectCache.TryGetValue(connKey, out var schemaCache)
                && schemaCache.TryGetValue(Schema, out ConcurrentDictionary<string, object> valueCache)
                && valueCache.TryGetValue(key, out object v) && v is T)
            {
                value = (T)v;
                return true;
            }

            value = default(T);
            return false;
        }

        public static bool Clear(Connection Conn, CultureInfo currentCulture, Guid Schema, string key)
        {
            string connKey = GetConnectionCacheKey(Conn, currentCulture);

            if (m_ObjectCache.TryGetValue(connKey, out var schemaCache)
                && schemaCache.TryGetValue(Schema, out ConcurrentDictionary<string, object> valueCache))
            {
                // This removes a single object entry and returns false when it was absent. The
                // string, XML and rowset caches are left untouched.
                return valueCache.TryRemove(key, out var obj);
            }

            return false;
        }

        /// <summary>
        /// Try to get a set of shared values from the cache
        /// </summary>
        /// <param name="Schema">Schema rowset to query</param>
        /// <param name="predicate">The predicate to use to find the cached values</param>
        /// <param name="values">The values found</param>
        /// <returns>True if found else false</returns>
        internal static bool TryGetSharedValues(Connection Conn, CultureInfo currentCulture, Guid Schema, Func<Dictionary<string, string>, bool> predicate, out Dictionary<string, string> values)
        {
            string Key = GetConnectionCacheKey(Conn, currentCulture);

            if (!m_Cache.TryGetValue(Key, out var SchemaCache))
            {
                values = null;
                return false;
            }

            if (!SchemaCache.TryGetValue(Schema, out var ValueCache))
            {
                values = null;
                return false;
            }

            // This is a linear scan, and the first match in enumeration order is returned. Order
            // is not defined, so with several matches any one of them may come back.
            values = ValueCache.Values.FirstOrDefault(predicate);
            if (values != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Add shared values to the cache with a given cache policy
        /// for cache policies that do not use any shared cache this is a way to
        /// set up and checking locking code works.
        /// </summary>
        /// <param name="Conn">Connection to query</param>
        /// <param name="Schema">Schema rowset to query</param>
        /// <param name="Policy">Cache charcteristics</param>
        /// <returns>True if successful else false</returns>
        public static bool EnsureSharedCache(Connection Conn, CultureInfo currentCulture, PolicyItem Policy, Guid Schema)
        {
            // A null name only creates the empty per-schema dictionary with this policy's
            // capacity, and nothing is stored.
            return TryAddSharedValues(Conn, currentCulture, Schema, null, Policy, null);
        }

        /// <summary>
        /// Add shared values to the cache with a given cache policy
        /// </summary>
        /// <param name="Conn">Connection to query</param>
        /// <param name="Schema">Schema rowset to query</param>
        /// <param name="UniqueName">The unique name of the object that these values pertain to</param>
        /// <param name="Policy">Cache charcteristics</param>
        /// <param name="values">The values to cache</param>
        /// <returns>True if successful else false</returns>
        public static bool TryAddSharedValues(Connection Conn, CultureInfo currentCulture, Guid Schema, string UniqueName, PolicyItem Policy, Dictionary<string, string> values)
        {
            string Key = GetConnectionCacheKey(Conn, currentCulture);

            if (!m_Cache.TryGetValue(Key, out var SchemaCache))
            {
                // A TryGetValue is done first to avoid allocating a new dictionary on hits.
                // GetOrAdd then settles races, so concurrent callers all end up with the same
                // instance.
                SchemaCache = m_Cache.GetOrAdd(Key, new ConcurrentDictionary<Guid, ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>>());
            }

            if (!SchemaCache.TryGetValue(Schema, out var ValueCache))
            {
                // The capacity and comparer come from whichever caller creates the dictionary
                // first. Later callers passing a different policy do not change them.
                ValueCache = SchemaCache.GetOrAdd(Schema, new ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>(GetUniqueNameComparer(Conn.Type, Schema), Policy.Capacity));
            }

            if (UniqueName != null)
            {
                // TryAdd keeps the first value for a name. A second add with a new value is
                // ignored, yet the method still returns true.
                ValueCache.TryAdd(UniqueName, values);
            }
            //else just set up the cache

            return true;
        }

        public static bool TryAddSharedValue<T>(Connection Conn, CultureInfo currentCulture, PolicyItem Policy, Guid Schema, string key, T value)
        {
            string connKey = GetConnectionCacheKey(Conn, currentCulture);

            if (!m_ObjectCache.TryGetValue(connKey, out var schemaCache))
            {
                schemaCache = m_ObjectCache.GetOrAdd(connKey, new ConcurrentDictionary<Guid, ConcurrentDictionary<string, object>>());
            }

            if (!schemaCache.TryGetValue(Schema, out var valueCache))
            {
                valueCache = schemaCache.GetOrAdd(Schema, new ConcurrentDictionary<string, object>(GetUniqueNameComparer(Conn.Type, Schema)));
            }

            if (key != null)
            {
                valueCache.TryAdd(key, value);
            }

            return true;
        }

        /// <summary>
        /// Try and get a set of shared values from the cache as a List.
        /// This method not required as above TryGetSharedValues should cover any list cases
        /// just medium speed.
        /// </summary>
        /// <param name="values">return list of dictionaries i.e. the values for a set of concurrent columns</param>
        /// <returns>True iff success</returns>
        internal static bool TryGetSharedValues(Connection Conn, CultureInfo currentCulture, Guid Schema, out List<Dictionary<string, string>> values)
        {
            string Key = GetConnectionCacheKey(Conn, currentCulture);

            if (!m_Cache.TryGetValue(Key, out var SchemaCache))
            {
                values = null;
                return false;
            }

            if (!SchemaCache.TryGetValue(Schema, out var ValueCache))
            {
                values = null;
                return false;
            }

            // ToList never returns null, so once the schema dictionary exists the result is always
            // true, even when the list is empty.
            values = ValueCache.Values.ToList();
            if (values != null)
            {
                return true;
            }

            return false;
        }

        internal static bool TryGetSharedValues(Connection Conn, CultureInfo currentCulture, Guid Schema, out XmlDocument doc)
        {
            return TryGetSharedValues(m_XmlCache, Conn, currentCulture, Schema, out doc);
        }

        internal static bool TryGetSharedRowset(Connection Conn, CultureInfo currentCulture, Guid Schema, out List<Dictionary<string, string>> rowset)
        {
            return TryGetSharedValues(m_RowsetCache, Conn,currentCulture, Schema, out rowset);
        }

        private static bool TryGetSharedValues<T>(ConcurrentDictionary<string, ConcurrentDictionary<Guid, T>> cache, Connection Conn, CultureInfo currentCulture, Guid Schema, out T value) where T : class
        {
            string Key = GetConnectionCacheKey(Conn, currentCulture);

            if (!cache.TryGetValue(Key, out var SchemaCache))
            {
                value = null;
                return false;
            }

            if (!SchemaCache.TryGetValue(Schema, out value))
            {
                return false;
            }

            // A stored null counts as a miss.
            return value != null;
        }

        /// <summary>
        /// Add a set of values to the cache
        /// </summary>
        /// <param name="Conn">Conenction to query</param>
        /// <param name="Schema">Schema rowset to query</param>
        /// <param name="doc">The document to cache</param>
        /// <returns>True if successful else false</returns>
        public static bool TryAddSharedValues(Connection Conn, CultureInfo currentCulture, Guid Schema, XmlDocument doc)
        {
            return TryAddSharedValues(m_XmlCache, Conn, currentCulture, Schema, doc);
        }

        public static bool TryAddSharedRowset(Connection Conn, CultureInfo currentCulture, Guid Schema, List<Dictionary<string, string>> rowset)
        {
            return TryAddSharedValues(m_RowsetCache, Conn, currentCulture, Schema, rowset);
        }

        public static bool TryAddSharedValues<T>(ConcurrentDictionary<string, ConcurrentDictionary<Guid, T>> cache, Connection Conn, CultureInfo currentCulture, Guid Schema, T value)
        {
            string Key = GetConnectionCacheKey(Conn, currentCulture);

            if (!cache.TryGetValue(Key, out var SchemaCache))
            {
                SchemaCache = cache.GetOrAdd(Key, new ConcurrentDictionary<Guid, T>());
            }

            // Only the first document or rowset per schema is kept. Later adds are ignored until
            // that entry is cleared.
            SchemaCache.TryAdd(Schema, value);

            return true;
        }

        public static ConcurrentDictionary<string, ServerInfo> KnownServers { get; private set; } = new ConcurrentDictionary<string, ServerInfo>();
    }
}
