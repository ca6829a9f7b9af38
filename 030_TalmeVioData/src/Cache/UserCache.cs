/*
 * Keeps one user's cached metadata and access decisions for server connections, in front of a
 * shared ApplicationCache. Almost every public method branches on Policy.PolicyType: public
 * policies are passed on to ApplicationCache, Off answers with a miss or does nothing, and the
 * three private policies use this instance's own nested dictionaries, and any other value throws
 * ArgumentException. Those private dictionaries are keyed first by the string from
 * ApplicationCache.GetConnectionCacheKey (connection, culture and policy), then by schema Guid,
 * then by unique name or key. Permission flags live in a separate store that is checked even for
 * PublicChecked, so access is decided per user while the data itself may be shared. Server
 * availability is tracked per connection key built without a culture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache.Collections;

namespace TalmeVio.Data.Cache
{
    public class UserCache : IUserCache
    {
        /// <summary>
        /// Private string-dictionary entries: connection key, then schema, then unique name to a
        /// dictionary of values; the innermost level is created with a name comparer and the
        /// policy's capacity.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<Guid, ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>>> m_Cache;
        /// <summary>
        /// Private typed objects stored as object and handed back only when the stored value is of
        /// the requested type.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<Guid, ConcurrentDictionary<string, object>>> m_ObjectCache;
        /// <summary>
        /// Per-name allow or deny flags recorded by AddPermission, plus each schema level's
        /// IsComplete flag, which marks the name list as the full set.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<Guid, CompletedConcurrentDictionary<string, bool>>> m_KnownObjects;
        /// <summary>
        /// Last reported state and exception for each connection key; because that key is built
        /// with a null culture, one entry covers every culture of a connection.
        /// </summary>
        private ConcurrentDictionary<string, Tuple<ServerStates, Exception>> m_ServerStates;
        /// <summary>
        /// Supplies the culture for every cache key built in this class, except the server-state
        /// keys, which are built with null.
        /// </summary>
        private CultureInfo m_currentCulture;

        /// <summary>
        /// All four stores start empty, and unchecked access is off until a caller turns it on.
        /// </summary>
        public UserCache(CultureInfo currentCulture)
        {
            m_currentCulture = currentCulture;
            m_Cache = new ConcurrentDictionary<string, ConcurrentDictionary<Guid, ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>>>();
            m_ObjectCache = new ConcurrentDictionary<string, ConcurrentDictionary<Guid, ConcurrentDictionary<string, object>>>();
            m_KnownObjects = new ConcurrentDictionary<string, ConcurrentDictionary<Guid, CompletedConcurrentDictionary<string, bool>>>();
            m_ServerStates = new ConcurrentDictionary<string, Tuple<ServerStates, Exception>>();
            this.AllowUncheckedAccess = false;
        }

        /// <summary>
        /// Empties only this instance, server states included; nothing is removed from
        /// ApplicationCache.
        /// </summary>
        public void Clear()
        {
            m_Cache.Clear();
            m_ObjectCache.Clear();
            m_KnownObjects.Clear();
            m_ServerStates.Clear();
        }
        /// <summary>
        /// Clears the shared cache for the connection first, then this user's entries. The key here
        /// is built without a policy, while private entries are written under keys that include
        /// one; the direct removes cover an entry stored under exactly this key, and RemoveAllKeys
        /// is then passed the same key for each store.
        /// </summary>
        public void Clear(TalmeVio.Data.Connection Conn)
        {
            ApplicationCache.Clear(Conn, m_currentCulture);

            //clear any indirect cached items that refer to this connection
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture);

            m_Cache.Remove(cacheKey);
            m_ObjectCache.Remove(cacheKey);
            m_KnownObjects.Remove(cacheKey);

            ApplicationCache.RemoveAllKeys(m_Cache, cacheKey);
            ApplicationCache.RemoveAllKeys(m_ObjectCache, cacheKey);
            ApplicationCache.RemoveAllKeys(m_KnownObjects, cacheKey);
        }
        /// <summary>
        /// Uses the cubeless form of the connection and a null culture, so the key passed to
        /// RemoveAllKeys does not depend on which cube the connection points to or on this user's
        /// culture.
        /// </summary>
        public void ClearAllCubes(TalmeVio.Data.Connection Conn)
        {
            ApplicationCache.ClearAllCubes(Conn);

            //clear any indirect cached items that refer to this connection
            string cacheKey = ApplicationCache.GetConnectionCacheKey(ApplicationCache.GetCubelessConnection(Conn), null);

            ApplicationCache.RemoveAllKeys(m_Cache, cacheKey);
            ApplicationCache.RemoveAllKeys(m_ObjectCache, cacheKey);
            ApplicationCache.RemoveAllKeys(m_KnownObjects, cacheKey);
        }

        /// <summary>
        /// Removes only the schema level under the policy-specific key, in all three stores; the
        /// connection level and the other schemas stay cached.
        /// </summary>
        public void Clear(TalmeVio.Data.Connection Conn, Guid Schema, PolicyItem Policy)
        {
            ApplicationCache.Clear(Conn, m_currentCulture, Schema);

            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>> SchemaKeyValues;
            if (m_Cache.TryGetValue(cacheKey, out SchemaKeyValues))
            {
                SchemaKeyValues.Remove(Schema);
            }

            ConcurrentDictionary<Guid, ConcurrentDictionary<string, object>> SchemaObjects;
            if (m_ObjectCache.TryGetValue(cacheKey, out SchemaObjects))
            {
                SchemaObjects.Remove(Schema);
            }

            ConcurrentDictionary<Guid, CompletedConcurrentDictionary<string, bool>> SchemaCompletes;
            if (m_KnownObjects.TryGetValue(cacheKey, out SchemaCompletes))
            {
                SchemaCompletes.Remove(Schema);
            }
        }
        /// <summary>
        /// Drops one schema from every per-connection dictionary that FindAllValues returns for the
        /// cubeless, culture-free key, across all three stores.
        /// </summary>
        public void ClearAllCubes(TalmeVio.Data.Connection Conn, Guid Schema)
        {
            ApplicationCache.ClearAllCubes(Conn, Schema);

            string cacheKey = ApplicationCache.GetConnectionCacheKey(ApplicationCache.GetCubelessConnection(Conn), null);

            foreach (var SchemaKeyValues in ApplicationCache.FindAllValues(m_Cache, cacheKey))
            {
                SchemaKeyValues.Remove(Schema);
            }

            foreach (var SchemaObjects in ApplicationCache.FindAllValues(m_ObjectCache, cacheKey))
            {
                SchemaObjects.Remove(Schema);
            }

            foreach (var SchemaCompletes in ApplicationCache.FindAllValues(m_KnownObjects, cacheKey))
            {
                SchemaCompletes.Remove(Schema);
            }
        }

        /// <summary>
        /// When true, IsAllowed answers Allowed before it reads the policy, so no policy type is
        /// checked and no recorded Denied flag is consulted.
        /// </summary>
        public bool AllowUncheckedAccess { get; set; }

        #region Access Permission
        /// <summary>
        /// Returns Allowed without a lookup for PublicUnchecked and Undefined for Off. Checked and
        /// private policies go to CheckKnownObjects, where Undefined means no decision has been
        /// recorded yet. For example, after AddPermission(..., "X", policy, false), IsAllowed(...,
        /// "X", policy) returns Denied.
        /// </summary>
        public CachePermission IsAllowed(TalmeVio.Data.Connection Conn, Guid Schema, string UniqueName, PolicyItem Policy)
        {
            if (this.AllowUncheckedAccess == true)
            {
                return CachePermission.Allowed;
            }

            switch (Policy.PolicyType)
            {
                case PolicyTypes.PublicUnchecked:
                    return CachePermission.Allowed;
                case PolicyTypes.Off:
                    return CachePermission.Undefined;
                case PolicyTypes.PublicChecked:
                case PolicyTypes.Private:
                case PolicyTypes.PrivateBySession:
                case PolicyTypes.PrivateBySessionConnection:
                    return this.CheckKnownObjects(Conn, Policy, Schema, UniqueName);
                default:
                    throw new ArgumentException("Invalid PolicyTypes");
            }
        }
        #endregion

        #region Values
        /// <summary>
        /// Finds the first cached dictionary that satisfies the predicate. For private policies the
        /// search runs over all entries of the schema.
        /// </summary>
        public bool TryGetValues(TalmeVio.Data.Connection Conn, Guid Schema, Func<Dictionary<string, string>, bool> predicate, PolicyItem Policy, out Dictionary<string, string> values)
        {
            switch (Policy.PolicyType)
            {
                case PolicyTypes.PublicChecked:
                case PolicyTypes.PublicUnchecked:
                    return ApplicationCache.TryGetSharedValues(Conn, m_currentCulture, Schema, predicate, out values);
                case PolicyTypes.Off:
                    values = null;
                    return false;
                case PolicyTypes.Private:
                case PolicyTypes.PrivateBySession:
                case PolicyTypes.PrivateBySessionConnection:
                    return this.TryGetPrivateValues(Conn, Policy, Schema, predicate, out values);
                default:
                    throw new ArgumentException("Invalid PolicyTypes");
            }
        }
        /// <summary>
        /// Looks up a single unique name. The Off case always reports a miss with null, so callers
        /// must not rely on the out value unless the result is true.
        /// </summary>
        public bool TryGetValues(TalmeVio.Data.Connection Conn, Guid Schema, string UniqueName, PolicyItem Policy, out Dictionary<string, string> values)
        {
            switch (Policy.PolicyType)
            {
                case PolicyTypes.PublicChecked:
                case PolicyTypes.PublicUnchecked:
                    return ApplicationCache.TryGetSharedValues(Conn, m_currentCulture, Schema, UniqueName, out values);
                case PolicyTypes.Off:
                    values = null;
                    return false;
                case PolicyTypes.Private:
                case PolicyTypes.PrivateBySession:
                case PolicyTypes.PrivateBySessionConnection:
                    return this.TryGetPrivateValues(Conn, Policy, Schema, UniqueName, out values);
                default:
                    throw new ArgumentException("Invalid PolicyTypes");
            }
        }
        /// <summary>
        /// Typed lookup of a single object; private policies read m_ObjectCache, not the
        /// string-dictionary store.
        /// </summary>
        public bool TryGetValue<T>(TalmeVio.Data.Connection Conn, Guid Schema, string key, PolicyItem Policy, out T value)
        {
            switch (Policy.PolicyType)
            {
                case PolicyTypes.PublicChecked:
                case PolicyTypes.PublicUnchecked:
                    return ApplicationCache.TryGetSharedValue(Conn, m_currentCulture, Schema, key, out value);
                case PolicyTypes.Off:
                    value = default(T);
                    return false;
                case PolicyTypes.Private:
                case PolicyTypes.PrivateBySession:
                case PolicyTypes.PrivateBySessionConnection:
                    return this.TryGetPrivateValue(Conn, Policy, Schema, key, out value);
                default:
                    throw new ArgumentException("Invalid PolicyTypes");
            }
        }

        /// <summary>
        /// Removes one key. For private policies only m_ObjectCache is touched, so a
        /// string-dictionary entry under the same name stays cached.
        /// </summary>
        public bool Clear(TalmeVio.Data.Connection Conn, Guid Schema, string key, PolicyItem Policy)
        {
            switch (Policy.PolicyType)
            {
                case PolicyTypes.PublicChecked:
                case PolicyTypes.PublicUnchecked:
                    return ApplicationCache.Clear(Conn, m_currentCulture, Schema, key);
                case PolicyTypes.Off:
                    return false;
                case PolicyTypes.Private:
                case PolicyTypes.PrivateBySession:
                case PolicyTypes.PrivateBySessionConnection:
                    return this.Clear(Conn, Policy, Schema, key);
                default:
                    throw new ArgumentException("Invalid PolicyTypes");
            }
        }

        /// <summary>
        /// Walks connection key, schema and name; any missing level returns false with a null out
        /// value.
        /// </summary>
        private bool TryGetPrivateValues(TalmeVio.Data.Connection Conn, PolicyItem Policy, Guid Schema, string UniqueName, out Dictionary<string, string> values)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>> SchemaKeyValues;
            if (!m_Cache.TryGetValue(cacheKey, out SchemaKeyValues))
            {
                values = null;
                return false;
            }

            ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>> KeyValues;
            if (!SchemaKeyValues.TryGetValue(Schema, out KeyValues))
            {
                values = null;
                return false;
            }

            if (!KeyValues.TryGetValue(UniqueName, out values))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// FirstOrDefault runs over the values of a concurrent dictionary, whose enumeration order
        /// is not fixed, so when several entries match, which one comes back is not defined.
        /// </summary>
        private bool TryGetPrivateValues(TalmeVio.Data.Connection Conn, PolicyItem Policy, Guid Schema, Func<Dictionary<string, string>, bool> predicate, out Dictionary<string, string> values)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>> SchemaKeyValues;
            if (!m_Cache.TryGetValue(cacheKey, out SchemaKeyValues))
            {
                values = null;
                return false;
            }

            ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>> KeyValues;
            if (!SchemaKeyValues.TryGetValue(Schema, out KeyValues))
            {
                values = null;
                return false;
            }

            values = KeyValues.Values.FirstOrDefault(predicate);
            return values != null;
        }
        /// <summary>
        /// ToList never yields null, so once the schema level exists this returns true, even with
        /// an empty list.
        /// </summary>
        private bool TryGetPrivateValues(TalmeVio.Data.Connection Conn, PolicyItem Policy, Guid Schema, out List<Dictionary<string, string>> values)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>> SchemaKeyValues;
            if (!m_Cache.TryGetValue(cacheKey, out SchemaKeyValues))
            {
                values = null;
                return false;
            }

            ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>> KeyValues;
            if (!SchemaKeyValues.TryGetValue(Schema, out KeyValues))
            {
                values = null;
                return false;
            }

            values = KeyValues.Values.ToList();
            return values != null;
        }

        /// <summary>
        /// The is T test fails for a stored null and for a value of another type; both count as a
        /// miss and return default(T).
        /// </summary>
        private bool TryGetPrivateValue<T>(TalmeVio.Data.Connection Conn, PolicyItem Policy, Guid Schema, string key, out T value)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, ConcurrentDictionary<string, object>> SchemaObjects;
            ConcurrentDictionary<string, object> Objects;
            object Object;
            if (m_ObjectCache.TryGetValue(cacheKey, out SchemaObjects)
                && SchemaObjects.TryGetValue(Schema, out Objects)
                && Objects.TryGetValue(key, out Object)
                && Object is T)
            {
                {
                    var temp = (T)Object;
                    value = temp;
                }
                return true;
            }

            value = default(T);
            return false;
        }
        /// <summary>
        /// False means the connection or schema level is missing, or the key was not present.
        /// </summary>
        private bool Clear(TalmeVio.Data.Connection Conn, PolicyItem Policy, Guid Schema, string key)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, ConcurrentDictionary<string, object>> SchemaValues;
            ConcurrentDictionary<string, object> Values;
            object value;
            if (!m_ObjectCache.TryGetValue(cacheKey, out SchemaValues) || !SchemaValues.TryGetValue(Schema, out Values))
            {
                return false;
            }

            return Values.TryRemove(key, out value);
        }

        /// <summary>
        /// Public policies delegate to ApplicationCache, while for private policies the connection
        /// and schema levels are created and true is returned.
        /// </summary>
        public bool EnsureCache(TalmeVio.Data.Connection Conn, PolicyItem Policy, Guid Schema)
        {
            switch (Policy.PolicyType)
            {
                case PolicyTypes.PublicChecked:
                case PolicyTypes.PublicUnchecked:
                    return ApplicationCache.EnsureSharedCache(Conn, m_currentCulture, Policy, Schema);
                case PolicyTypes.Off:
                    return false;
                case PolicyTypes.Private:
                case PolicyTypes.PrivateBySession:
                case PolicyTypes.PrivateBySessionConnection:
                    return this.EnsurePrivateCache(Conn, Policy, Schema);
                default:
                    throw new ArgumentException("Invalid PolicyTypes");
            }
        }

        /// <summary>
        /// Stores string values under a unique name. Private storage uses TryAdd, so an existing
        /// name keeps its first values.
        /// </summary>
        public bool TryAddValues(TalmeVio.Data.Connection Conn, Guid Schema, string UniqueName, PolicyItem Policy, Dictionary<string, string> values)
        {
            switch (Policy.PolicyType)
            {
                case PolicyTypes.PublicChecked:
                case PolicyTypes.PublicUnchecked:
                    return ApplicationCache.TryAddSharedValues(Conn, m_currentCulture, Schema, UniqueName, Policy, values);
                case PolicyTypes.Off:
                    return false;
                case PolicyTypes.Private:
                case PolicyTypes.PrivateBySession:
                case PolicyTypes.PrivateBySessionConnection:
                    return this.AddPrivateValues(Conn, Policy, Schema, UniqueName, values);
                default:
                    throw new ArgumentException("Invalid PolicyTypes");
            }
        }
        /// <summary>
        /// Stores a typed value. Private storage goes to m_ObjectCache, again without replacing an
        /// existing key.
        /// </summary>
        public bool TryAddValue<T>(TalmeVio.Data.Connection Conn, PolicyItem Policy, Guid Schema, string key, T value)
        {
            switch (Policy.PolicyType)
            {
                case PolicyTypes.PublicChecked:
                case PolicyTypes.PublicUnchecked:
                    return ApplicationCache.TryAddSharedValue(Conn, m_currentCulture, Policy, Schema, key, value);
                case PolicyTypes.Off:
                    return false;
                case PolicyTypes.Private:
                case PolicyTypes.PrivateBySession:
                case PolicyTypes.PrivateBySessionConnection:
                    return this.AddPrivateValue(Conn, Policy, Schema, key, value);
                default:
                    throw new ArgumentException("Invalid PolicyTypes");
            }
        }

        /// <summary>
        /// Passing a null name and null values makes AddPrivateValues build the two outer levels
        /// and add no entry.
        /// </summary>
        private bool EnsurePrivateCache(TalmeVio.Data.Connection Conn, PolicyItem Policy, Guid Schema)
        {
            return AddPrivateValues(Conn, Policy, Schema, null, null);
        }
        /// <summary>
        /// Always returns true, even when TryAdd finds the name already present and keeps the old
        /// values. GetOrAdd after a failed TryGetValue means that a second thread racing to create
        /// the same level ends up with the same instance.
        /// </summary>
        private bool AddPrivateValues(TalmeVio.Data.Connection Conn, PolicyItem Policy, Guid Schema, string UniqueName, Dictionary<string, string> values)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            //have to reacquire everytime, to cater for possibility that cleared or unloaded - by other user
            ConcurrentDictionary<Guid, ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>> SchemaKeyValues;
            if (!m_Cache.TryGetValue(cacheKey, out SchemaKeyValues))
            {
                SchemaKeyValues = m_Cache.GetOrAdd(cacheKey, s =>
                                                             new ConcurrentDictionary<Guid, ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>>());
            }

            ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>> KeyValues;
            if (!SchemaKeyValues.TryGetValue(Schema, out KeyValues))
            {
                // The new inner dictionary is built before GetOrAdd, so if another thread wins the
                // race this instance is discarded and the comparer and capacity of the winner
                // apply.
                KeyValues = SchemaKeyValues.GetOrAdd(Schema, new ConcurrentDictionaryWithCapacity<string, Dictionary<string, string>>(ApplicationCache.GetUniqueNameComparer(Conn.Type, Schema), Policy.Capacity));
            }

            if (UniqueName != null)
            {
                KeyValues.TryAdd(UniqueName, values);
            }

            return true;
        }
        private bool AddPrivateValue<T>(TalmeVio.Data.Connection Conn, PolicyItem Policy, Guid Schema, string key, T value)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, ConcurrentDictionary<string, object>> SchemaObjects;
            if (!m_ObjectCache.TryGetValue(cacheKey, out SchemaObjects))
            {
                SchemaObjects = m_ObjectCache.GetOrAdd(cacheKey, s =>
                                                                  new ConcurrentDictionary<Guid, ConcurrentDictionary<string, object>>());
            }

            ConcurrentDictionary<string, object> Objects;
            if (!SchemaObjects.TryGetValue(Schema, out Objects))
            {
                // Uses the same comparer as the string-dictionary store, so a name that matches in
                // one store also matches in the other.
                Objects = SchemaObjects.GetOrAdd(Schema, new ConcurrentDictionary<string, object>(ApplicationCache.GetUniqueNameComparer(Conn.Type, Schema)));
            }

            {
                // TryAdd would throw on a null key, so a null key skips the add; the result is
                // discarded, and an existing key is not overwritten.
                var _ = key != null ? Objects.TryAdd(key, value) : true;
            }

            return true;
        }
        #endregion

        #region Known Objects

        /// <summary>
        /// A recorded false gives Denied and a recorded true gives Allowed; a missing connection,
        /// schema or name gives Undefined, which leaves the decision to the caller.
        /// </summary>
        private CachePermission CheckKnownObjects(TalmeVio.Data.Connection Conn, PolicyItem Policy, Guid Schema, string UniqueName)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, CompletedConcurrentDictionary<string, bool>> SchemaObjects;
            if (!m_KnownObjects.TryGetValue(cacheKey, out SchemaObjects))
            {
                return CachePermission.Undefined;
            }

            CompletedConcurrentDictionary<string, bool> Objects;
            if (!SchemaObjects.TryGetValue(Schema, out Objects))
            {
                return CachePermission.Undefined;
            }

            bool Object;
            if (Objects.TryGetValue(UniqueName, out Object))
            {
                if (!Object)
                {
                    return CachePermission.Denied;
                }

                return CachePermission.Allowed;
            }

            return CachePermission.Undefined;
        }

        /// <summary>
        /// Uses the indexer rather than TryAdd, so the latest Allowed value replaces an earlier
        /// one. Under Off nothing is recorded, so IsAllowed stays Undefined.
        /// </summary>
        public void AddPermission(TalmeVio.Data.Connection Conn, Guid Schema, string UniqueName, PolicyItem Policy, bool Allowed)
        {
            if (Policy.PolicyType == PolicyTypes.Off)
            {
                return;
            }

            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, CompletedConcurrentDictionary<string, bool>> SchemaObjects;
            if (!m_KnownObjects.TryGetValue(cacheKey, out SchemaObjects))
            {
                SchemaObjects = m_KnownObjects.GetOrAdd(cacheKey, new ConcurrentDictionary<Guid, CompletedConcurrentDictionary<string, bool>>());
            }

            CompletedConcurrentDictionary<string, bool> Objects;
            if (!SchemaObjects.TryGetValue(Schema, out Objects))
            {
                Objects = SchemaObjects.GetOrAdd(Schema, new CompletedConcurrentDictionary<string, bool>(ApplicationCache.GetUniqueNameComparer(Conn.Type, Schema)));
            }
            Objects[UniqueName] = Allowed;
        }
        /// <summary>
        /// Does nothing when the policy is Off or when the connection or schema level does not
        /// exist.
        /// </summary>
        public void RemovePermission(TalmeVio.Data.Connection Conn, Guid Schema, string UniqueName, PolicyItem Policy)
        {
            if (Policy.PolicyType == PolicyTypes.Off)
            {
                return;
            }

            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, CompletedConcurrentDictionary<string, bool>> SchemaObjects;
            if (!m_KnownObjects.TryGetValue(cacheKey, out SchemaObjects))
            {
                return;
            }

            CompletedConcurrentDictionary<string, bool> Objects;
            if (!SchemaObjects.TryGetValue(Schema, out Objects))
            {
                return;
            }

            Objects.Remove(UniqueName);
        }

        /// <summary>
        /// Fills Objects with the allowed names even when the result is false; the return value
        /// only reports IsComplete. Example: flags {A: true, B: false} with IsComplete unset give
        /// Objects = [A] and false.
        /// </summary>
        public bool GetEntireRowsetCached(TalmeVio.Data.Connection Conn, Guid Schema, PolicyItem Policy, out List<string> Objects)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, CompletedConcurrentDictionary<string, bool>> SchemaObjects;
            if (!m_KnownObjects.TryGetValue(cacheKey, out SchemaObjects))
            {
                Objects = null;
                return false;
            }

            CompletedConcurrentDictionary<string, bool> CompObjects;
            if (!SchemaObjects.TryGetValue(Schema, out CompObjects))
            {
                Objects = null;
                return false;
            }

            Objects = GetAllUniqueNames(CompObjects);

            return CompObjects.IsComplete;
        }
        /// <summary>
        /// Creates the levels when needed but only ever sets IsComplete to true; passing false does
        /// not reset a schema already marked complete.
        /// </summary>
        public void SetEntireRowsetCached(TalmeVio.Data.Connection Conn, Guid Schema, PolicyItem Policy, bool IsComplete)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, m_currentCulture, Policy);

            ConcurrentDictionary<Guid, CompletedConcurrentDictionary<string, bool>> SchemaObjects;
            if (!m_KnownObjects.TryGetValue(cacheKey, out SchemaObjects))
            {
                SchemaObjects = m_KnownObjects.GetOrAdd(cacheKey, new ConcurrentDictionary<Guid, CompletedConcurrentDictionary<string, bool>>());
            }

            CompletedConcurrentDictionary<string, bool> CompObjects;
            if (!SchemaObjects.TryGetValue(Schema, out CompObjects))
            {
                CompObjects = SchemaObjects.GetOrAdd(Schema, new CompletedConcurrentDictionary<string, bool>(ApplicationCache.GetUniqueNameComparer(Conn.Type, Schema)));
            }

            if (IsComplete)
            {
                CompObjects.IsComplete = true;
            }
        }

        /// <summary>
        /// Names flagged false are left out, so denied objects never appear in the list; the order
        /// is the dictionary's enumeration order.
        /// </summary>
        private List<string> GetAllUniqueNames(CompletedConcurrentDictionary<string, bool> Objects)
        {
            List<string> result = new List<string>();
            foreach (KeyValuePair<string, bool> Object in Objects)
            {
                if (Object.Value)
                    result.Add(Object.Key);
            }

            return result;
        }
        #endregion

        #region Server State
        /// <summary>
        /// Overwrites whatever was recorded before for the connection.
        /// </summary>
        public void SetServerState(Connection Conn, ServerStates State, Exception connEx)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, null);

            m_ServerStates[cacheKey] = Tuple.Create(State, connEx);
        }
        /// <summary>
        /// Only Unavailable counts as not OK; a connection with no recorded state, or any other
        /// state, returns true with a null exception.
        /// </summary>
        public bool IsServerOK(Connection Conn, out Exception connEx)
        {
            string cacheKey = ApplicationCache.GetConnectionCacheKey(Conn, null);

            Tuple<ServerStates, Exception> state;
            if (m_ServerStates.TryGetValue(cacheKey, out state))
            {
                if (state.Item1 == ServerStates.Unavailable)
                {
                    connEx = state.Item2;
                    return false;
                }
            }

            connEx = null;
            return true;
        }
        /// <summary>
        /// Forgets every recorded server state, so each connection is treated as OK again until
        /// SetServerState reports otherwise.
        /// </summary>
        public void ResetServerStates()
        {
            m_ServerStates.Clear();
        }
        #endregion

        #region Rowsets

        /// <summary>
        /// Returns every cached dictionary for the schema; private policies read the values held
        /// under each unique name.
        /// </summary>
        public bool TryGetValues(TalmeVio.Data.Connection Conn, Guid Schema, PolicyItem Policy, out List<Dictionary<string, string>> values)
        {
            switch (Policy.PolicyType)
            {
                case PolicyTypes.PublicChecked:
                case PolicyTypes.PublicUnchecked:
                    return ApplicationCache.TryGetSharedValues(Conn, m_currentCulture, Schema, out values);
                case PolicyTypes.Off:
                    values = null;
                    return false;
                case PolicyTypes.Private:
                case PolicyTypes.PrivateBySession:
                case PolicyTypes.PrivateBySessionConnection:
                    return this.TryGetPrivateValues(Conn, Policy, Schema, out values);
                default:
                    throw new ArgumentException("Invalid PolicyTypes");
            }
        }
        /// <summary>
        /// XML documents are cached only for public policies; private policies always miss with a
        /// null document.
        /// </summary>
        public bool TryGetValues(TalmeVio.Data.Connection Conn, Guid Schema, PolicyItem Policy, out XmlDocument doc)
        {
            switch (Policy.PolicyType)
            {
                case PolicyTypes.PublicChecked:
                case PolicyTypes.PublicUnchecked:
                    return ApplicationCache.TryGetSharedValues(Conn, m_currentCulture, Schema, out doc);
                case PolicyTypes.Off:
                    doc = null;
                    return false;
                case PolicyTypes.Private:
                case PolicyTypes.PrivateBySession:
                case PolicyTypes.PrivateBySessionConnection:
                    doc = null;
                    return false;
                default:
                    throw new ArgumentException("Invalid PolicyTypes");
            }
        }

        /// <summary>
        /// Private policies return false without storing the document anywhere.
        /// </summary>
        public bool TryAddValues(TalmeVio.Data.Connection Conn, Guid Schema, PolicyItem Policy, XmlDocument doc)
        {
            switch (Policy.PolicyType)
            {
                case PolicyTypes.PublicChecked:
                case PolicyTypes.PublicUnchecked:
                    return ApplicationCache.TryAddSharedValues(Conn, m_currentCulture, Schema, doc);
                case PolicyTypes.Off:
                    return false;
                case PolicyTypes.Private:
                case PolicyTypes.PrivateBySession:
                case PolicyTypes.PrivateBySessionConnection:
                    return false;
                default:
                    throw new ArgumentException("Invalid PolicyTypes");
            }
        }

        /// <summary>
        /// Ignores policy and always reads the shared cache, using this user's culture.
        /// </summary>
        public bool TryGetRowset(TalmeVio.Data.Connection Conn, Guid Schema, out List<Dictionary<string, string>> rowset)
        {
            return ApplicationCache.TryGetSharedRowset(Conn, m_currentCulture, Schema, out rowset);
        }

        /// <summary>
        /// Like TryGetRowset, this always writes to the shared cache whatever the policy.
        /// </summary>
        public bool TryAddRowset(TalmeVio.Data.Connection Conn, Guid Schema, List<Dictionary<string, string>> rowset)
        {
            return ApplicationCache.TryAddSharedRowset(Conn, m_currentCulture, Schema, rowset);
        }
        #endregion

        #region Private Classes
        /// <summary>
        /// A concurrent dictionary with a plain IsComplete flag, which starts false and is set only
        /// by SetEntireRowsetCached; the flag is not synchronized with the dictionary's contents.
        /// </summary>
        private class CompletedConcurrentDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
        {
            public CompletedConcurrentDictionary()
            {
            }
            public CompletedConcurrentDictionary(IEqualityComparer<TKey> comparer) : base(comparer)
            {
            }

            public bool IsComplete { get; set; }
        }
        #endregion
    }
}
