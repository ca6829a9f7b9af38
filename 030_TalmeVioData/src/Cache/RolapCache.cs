/*
 * Keeps query result rowsets in memory, keyed by the query's connection key joined to its column.
 * TryGetRowset and CacheRowset build the same key, so a stored rowset is found only for a query
 * with an equal connection key and column; Clear empties everything.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Cache
{
    public class RolapCache
    {
        /// <summary>
        /// Sits between connection key and column in every cache key.
        /// </summary>
        private static readonly string sep = Convert.ToChar(1).ToString();

        private Dictionary<string, Rowset> _cache;

        public RolapCache()
        {
            _cache = new Dictionary<string, Rowset>();
        }

        public bool TryGetRowset(ColumnQuery query, out Rowset values)
        {
            var key = GetQueryKey(query);

            return _cache.TryGetValue(key, out values);
        }

        public void CacheRowset(ColumnQuery query, Rowset values)
        {
            var key = GetQueryKey(query);

            // Replaces any rowset already cached under this key.
            _cache[key] = values;
        }

        private string GetQueryKey(ColumnQuery query)
        {
            // Connection wins; RelationalConnection is read only when Connection is null.
            return (query.Connection != null ? GetConnectionKey(query.Connection) : GetConnectionKey(query.RelationalConnection)) + sep + query.Column;
        }

        private string GetConnectionKey(Connection conn)
        {
            return ApplicationCache.GetConnectionCacheKey(conn, null);
        }

        private string GetConnectionKey(RelationalConnection conn)
        {
            return conn.ConnectionString.Value;
        }

        public void Clear()
        {
            _cache.Clear();
        }

    }
}
