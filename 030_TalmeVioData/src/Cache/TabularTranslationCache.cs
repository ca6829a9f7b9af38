using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Cache
{
    /// <summary>
    /// A cache for previously translated Tabular 'query items'.
    /// These store 'unique name' to 'rendered' mappings.
    /// </summary>
    public class TabularTranslationCache
    {
        public ConcurrentDictionary<(string conn, string tbl, string col), (Dictionary<string, string> unique2Rendered, Dictionary<string, string> rendered2Unique, Dictionary<string, string> rendered2IdColumn)> TranslatedColumns { get; private set; }

        public ConcurrentDictionary<(string conn, string tbl, string col, string hierarchy, string lbl), string> TranslatedMembers { get; private set; }

        /// <summary>
        /// A cache of mappings from hierarchy memeber -> id column
        /// The ID column is not always the same as the hierarchy column - this mapping allows us variable SQL generation with elemental defitions from the tabular model
        /// </summary>
        public ConcurrentDictionary<string, Dictionary<(string dimension, string hierarchy), string>> TranslatedIdColumns { get; private set; }

        public string GetConnectionKey(Connection conn)
        {
            return conn.GetConnectionKey();
        }

        public TabularTranslationCache()
        {
            Clear();
        }

        /// <summary>
        /// Assigns new dictionaries instead of emptying the old ones, so references taken earlier
        /// keep their old entries. The constructor also uses this to initialise the properties.
        /// </summary>
        public void Clear()
        {
            TranslatedColumns = new ConcurrentDictionary<(string conn, string tbl, string col), (Dictionary<string, string> unique2Rendered, Dictionary<string, string> rendered2Unique, Dictionary<string, string> rendered2IdColumn)>();
            TranslatedMembers = new ConcurrentDictionary<(string conn, string tbl, string col, string hierarchy, string lbl), string>();
            TranslatedIdColumns = new ConcurrentDictionary<string, Dictionary<(string dimension, string hierarchy), string>>();
        }

        public void Clear(Connection conn)
        {
            var connKey = GetConnectionKey(conn);
            // ToArray copies the matching keys before anything is removed, so the removals never
            // run during enumeration of the keys.
            var removeCols = TranslatedColumns.Keys.Where(k => k.conn == connKey).ToArray();
            var removeMems = TranslatedMembers.Keys.Where(k => k.conn == connKey).ToArray();

            RemoveAll(TranslatedColumns, removeCols);
            RemoveAll(TranslatedMembers, removeMems);

            // Id columns are keyed by the connection key alone, so this one removal drops every
            // mapping for the connection.
            TranslatedIdColumns.TryRemove(connKey, out _);
        }

        private static void RemoveAll<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dict, IEnumerable<TKey> keys)
        {
            foreach (var k in keys)
            {
                // A key that has already been removed is skipped without error.
                dict.TryRemove(k, out var _);
            }
        }

    }

}
