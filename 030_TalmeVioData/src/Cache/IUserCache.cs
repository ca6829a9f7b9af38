/*
 * Per-user cache contract keyed by Connection, schema GUID and usually a PolicyItem. It holds
 * rowsets as lists of string dictionaries, XML documents, single values by key or unique name,
 * allow or deny permissions per unique name, and a recorded availability state for each server.
 * Reads use the Try pattern and return false on a miss. Clear overloads range from everything down
 * to a single key.
 */
namespace TalmeVio.Data.Cache
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    using TalmeVio.Data.Access;

    public interface IUserCache
    {
        bool AllowUncheckedAccess { get; set; }

        void Clear();
        void Clear(Connection Conn);
        void ClearAllCubes(Connection Conn);
        void Clear(Connection Conn, Guid Schema, PolicyItem Policy);
        void ClearAllCubes(Connection Conn, Guid Schema);
        /// <summary>
        /// The only Clear overload that returns bool, reporting on the one key it targets.
        /// </summary>
        bool Clear(Connection Conn, Guid Schema, string key, PolicyItem Policy);
        /// <summary>
        /// Paired with SetEntireRowsetCached, this records whether a whole rowset for a schema and
        /// policy is cached, and returns the object names through Objects.
        /// </summary>
        bool GetEntireRowsetCached(Connection Conn, Guid Schema, PolicyItem Policy, out List<string> Objects);
        /// <summary>
        /// Returns availability as a bool and passes back any stored exception through connEx;
        /// states are written by SetServerState and wiped by ResetServerStates.
        /// </summary>
        bool IsServerOK(Connection Conn, out Exception connEx);
        void ResetServerStates();
        void SetEntireRowsetCached(Connection Conn, Guid Schema, PolicyItem Policy, bool IsComplete);
        void SetServerState(Connection Conn, ServerStates State, Exception connEx);
        bool TryAddRowset(Connection Conn, Guid Schema, List<Dictionary<string, string>> rowset);
        bool TryGetRowset(Connection Conn, Guid Schema, out List<Dictionary<string, string>> rowset);
        bool TryGetValue<T>(Connection Conn, Guid Schema, string key, PolicyItem Policy, out T value);
        bool TryGetValues(Connection Conn, Guid Schema, PolicyItem Policy, out List<Dictionary<string, string>> values);
        bool TryGetValues(Connection Conn, Guid Schema, PolicyItem Policy, out XmlDocument doc);
        bool TryGetValues(Connection Conn, Guid Schema, string UniqueName, PolicyItem Policy, out Dictionary<string, string> values);
        /// <summary>
        /// Looks up an entry with a caller-supplied predicate instead of a unique name.
        /// </summary>
        bool TryGetValues(Connection Conn, Guid Schema, Func<Dictionary<string, string>, bool> predicate, PolicyItem Policy, out Dictionary<string, string> values);
        bool TryAddValues(Connection Conn, Guid Schema, PolicyItem Policy, XmlDocument doc);
        bool TryAddValue<T>(Connection Conn, PolicyItem Policy, Guid Schema, string key, T value);
        /// <summary>
        /// Returns the three-state CachePermission instead of a bool, so callers must handle
        /// Undefined separately from Denied.
        /// </summary>
        CachePermission IsAllowed(Connection Conn, Guid Schema, string UniqueName, PolicyItem Policy);
        bool EnsureCache(Connection Conn, PolicyItem Policy, Guid Schema);
        void AddPermission(Connection Conn, Guid Schema, string UniqueName, PolicyItem Policy, bool Allowed);
        bool TryAddValues(Connection Conn, Guid Schema, string UniqueName, PolicyItem Policy, Dictionary<string, string> values);
        void RemovePermission(Connection Conn, Guid Schema, string UniqueName, PolicyItem Policy);
    }
}
