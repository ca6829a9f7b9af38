/*
 * Loads database metadata for a Spark connection into ActiveQueryBuilder metadata items and caches
 * each item's fetched children per connection. InitProvider must run before FillItem, because it
 * sets the accessor, connection and cache that every load uses. FillItem handles the root itself
 * by listing databases. For other item types it calls FillCustomItem, which subclasses override.
 * Each load goes through the generic FillItem, which skips items that already have children, tries
 * the cache, and only on a miss runs the fetch delegate and stores its result before the fill
 * delegate adds child items.
 */
using ActiveQueryBuilder.Core;
using System;
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;

namespace TalmeVio.Data.Sql.Spark
{
    public class BaseMetadataFetcher : ISparkMetadataFetcher
    {
        protected ITalmeVioLogger _logger;

        protected IRelationalAccessor _accessor;
        protected RelationalConnection _connection;
        protected IMetadataStructureCache _cache;

        public BaseMetadataFetcher(ITalmeVioLogger logger)
        {
            _logger = logger;
        }

        public void InitProvider(IRelationalAccessor accessor, RelationalConnection connection, IMetadataStructureCache cache)
        {
            _accessor = accessor;
            _connection = connection;
            _cache = cache;
        }

        protected static string QuoteIdentifier(string name)
        {
            // Wraps the name in backticks and doubles any backtick inside it, so a`b becomes
            // `a``b`; a null name yields two backticks around an empty name.
            return "`" + (name ?? string.Empty).Replace("`", "``") + "`";
        }

        /// <summary>
        /// Builds a cache key from the item type and its tilde-joined path, so table t in schema s
        /// of database d gives "Table:d~s~t"; other types return null.
        /// </summary>
        private static string GetItemKey(MetadataItem item)
        {
            string name;
            switch (item.Type)
            {
                case MetadataType.Root:
                    name = "root";
                    break;
                case MetadataType.Database:
                    name = item.Name;
                    break;
                case MetadataType.Schema:
                    name = item.Database.Name + "~" + item.Name;
                    break;
                case MetadataType.Table:
                case MetadataType.View:
                    name = item.Database.Name + "~" + item.Schema.Name + "~" + item.Name;
                    break;
                default:
                    return null;
            }
            return item.Type + ":" + name;
        }

        public void FillItem(MetadataItem item, MetadataType loadTypes)
        {
            if (!TryFillStandardItem(item, loadTypes))
            {
                FillCustomItem(item, loadTypes);
            }
        }

        private bool TryFillStandardItem(MetadataItem item, MetadataType loadTypes)
        {
            switch (item.Type)
            {
                case MetadataType.Root:
                    FillItem(
                        item, GetDatabases,
                        FillRoot);
                    return true;

                case MetadataType.Database:
                case MetadataType.Schema:
                    // When loadTypes equals exactly this combined value, database and schema items
                    // count as handled without loading anything, so FillCustomItem is skipped.
                    if ((int)loadTypes == 33310)
                    {
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Loads nothing here; a subclass override decides what database, schema, table or view
        /// items receive.
        /// </summary>
        protected virtual void FillCustomItem(MetadataItem item, MetadataType loadTypes)
        {
        }

        protected void FillItem<T>(
            MetadataItem item, Func<MetadataItem, T> getItemChildren, Action<MetadataItem, T> fillItem)
        {
            // An item that already has children is never refetched, so repeated load events for
            // the same item do nothing.
            if (item.Items.Count > 0)
            {
                return;
            }

            string key = GetItemKey(item);
            T itemChildren;
            // A null key skips the cache lookup, so the children are fetched on every call.
            if (key == null || !_cache.TryGetValue(_connection, key, out itemChildren))
            {
                itemChildren = getItemChildren(item);
                _cache.Set(_connection, key, itemChildren);
            }

            fillItem(item, itemChildren);
        }

        private void FillRoot(MetadataItem item, List<Dictionary<string, string>> dbs)
        {
            if (item is MetadataContainer container)
            {
                foreach (var db in dbs)
                {
                    // Each row must contain a CATALOG_NAME entry; the dictionary indexer throws
                    // KeyNotFoundException if it is absent.
                    container.AddDatabase(db["CATALOG_NAME"]);
                }
            }
        }

        private List<Dictionary<string, string>> GetDatabases(MetadataItem item)
        {
            // Any other item gets an empty list, so FillRoot adds no databases to it.
            if (item is MetadataContainer)
            {
               return _accessor.GetDatabases(_connection);
            }
            return new List<Dictionary<string, string>>();
        }

        public virtual void Dispose()
        {
        }
    }
}
