/*
 * Fills query-builder metadata items on demand, with loaded results cached per connection.
 * FillItem first tries the standard cases: the root gets the database names returned by the
 * accessor, and Database or Schema items requested with exactly NamespaceLoadTypes count as
 * handled without loading anything. Every other case goes to the overridable FillCustomItem, which
 * does nothing here. InitProvider must run before any fill, because the generic FillItem reads
 * _cache and _connection and the root loader calls _accessor. The generic FillItem skips items
 * that already have children and calls a loader only when the cache has no entry.
 */
using System;
using System.Collections.Generic;
using ActiveQueryBuilder.Core;
using TalmeVio.Data.Access;
using TalmeVio.Data.Sql;
using TalmeVio.Data.Cache;

namespace TalmeVio.Data.Sql.Ansi
{
    public class AnsiBaseMetadataFetcher : IAnsiMetadataFetcher
    {
        /// <summary>
        /// Only an exact match with this value stops Database and Schema items in
        /// TryFillStandardItem. Any other flag combination falls through to FillCustomItem.
        /// </summary>
        private const MetadataType NamespaceLoadTypes = (MetadataType)33310;

        protected TalmeVio.ITalmeVioLogger _logger;
        
        protected IRelationalAccessor _accessor;
        protected RelationalConnection _connection;

        protected IMetadataStructureCache _cache;

        public AnsiBaseMetadataFetcher(ITalmeVioLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Until this runs, the accessor, connection and cache fields are null, so every fill
        /// depends on calling it first.
        /// </summary>
        public void InitProvider(IRelationalAccessor accessor, RelationalConnection connection, IMetadataStructureCache cache)
        {
            _accessor = accessor;
            _connection = connection;
            _cache = cache;
        }

        /// <summary>
        /// Builds the cache key from the type name and the dot-free path. For example, table Orders
        /// in schema dbo of database Sales gives "Table:Sales~dbo~Orders", and a view gets a
        /// "View:" prefix. Types not listed return null, so they are never looked up in the cache.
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

            return item.Type.ToString() + ":" + name;
        }


        

        public void FillItem(MetadataItem item, MetadataType loadTypes)
        {
            if (!TryFillStandardItem(item, loadTypes))
            {
                FillCustomItem(item, loadTypes);
            }
        }

        /// <summary>
        /// Returns true when the item was handled or deliberately left alone, and false to send it
        /// to FillCustomItem.
        /// </summary>
        bool TryFillStandardItem(MetadataItem item, MetadataType loadTypes)
        {

            switch (item.Type)
            {
                case MetadataType.Root:
                    FillItem(item, GetDatabases, FillRoot);
                    return true;

                case MetadataType.Database:
                case MetadataType.Schema:
                    if (loadTypes == NamespaceLoadTypes)
                        return true;
                    break;
            }
            return false;
        }

        protected virtual void FillCustomItem(MetadataItem item, MetadataType loadTypes)
        {

        }




        /// <summary>
        /// Returning early when children exist keeps a second fill from adding duplicates. On a
        /// cache miss the loader's result is stored under the key before fillItem applies it. T
        /// must match the type the entry was stored with.
        /// </summary>
        protected void FillItem<T>(MetadataItem item, Func<MetadataItem, T> getItemChildren, Action<MetadataItem, T> fillItem)
        {
            if (item.Items.Count > 0)
                return;

            var key = GetItemKey(item);

            if (!(key != null && _cache.TryGetValue<T>(_connection, key, out var entry)))
            {
                entry = getItemChildren(item);
                _cache.Set<T>(_connection, key, entry);
            }

            fillItem(item, entry);
        }

        /// <summary>
        /// Each row must have a CATALOG_NAME entry. An item that is not a MetadataContainer gets no
        /// databases.
        /// </summary>
        void FillRoot(MetadataItem item, List<Dictionary<string, string>> dbs)
        {
            if (item is MetadataContainer container)
            {
                foreach (var row in dbs)
                {
                    container.AddDatabase(row["CATALOG_NAME"]);
                }
            }
        }

        /// <summary>
        /// A non-container item gets an empty list, and the generic FillItem still caches that
        /// list.
        /// </summary>
        List<Dictionary<string, string>> GetDatabases(MetadataItem item)
        {
            if (item is MetadataContainer)
            {
                return _accessor.GetDatabases(_connection);
            }
            else
                return new List<Dictionary<string, string>>();
        }


        /// <summary>
        /// Only a Sql.DataAccessor escapes the name through its SQL generator. Any other accessor
        /// gets the name back unchanged.
        /// </summary>
        protected string EscapeDatabaseName(string dbName)
        {
            if (_accessor is TalmeVio.Data.Sql.DataAccessor dataAccessor)
            {
                dbName = dataAccessor.GetSqlGenerator(_connection).EscapeDatabase(dbName);
            }
            return dbName;
        }

        public virtual void Dispose()
        {
        }
    }

    

}
