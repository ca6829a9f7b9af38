/*
 * Loads a whole database in one pass the first time its item is loaded: every schema, table, view
 * and column. It runs two information_schema queries in parallel on a copy of the connection.
 * Schema, table and view items are then filled from these results rather than queried separately.
 * The base FillItem caches the pair of rowsets under the database's key. _loadedDatabases stops
 * this fetcher from loading the same database name twice. All other item types fall through to the
 * base class, which loads nothing for them.
 */
using ActiveQueryBuilder.Core;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Sql.Spark
{
    public class BulkMetadataFetcher : BaseMetadataFetcher
    {
        /// <summary>
        /// Names of databases whose queries have been started by this instance; a name is added
        /// before its queries run.
        /// </summary>
        private HashSet<string> _loadedDatabases = new HashSet<string>();

        public BulkMetadataFetcher(ITalmeVioLogger logger) : base(logger)
        {
        }

        protected override void FillCustomItem(MetadataItem item, MetadataType loadTypes)
        {
            switch (item.Type)
            {
                case MetadataType.Database:
                    // Already loaded by this instance, so the cache lookup and queries are skipped
                    // as well.
                    if (_loadedDatabases.Contains(item.Name))
                    {
                        return;
                    }

                    FillItem(
                        item, GetTables,
                        FillDatabase);

                    break;
                default:
                    base.FillCustomItem(item, loadTypes);
                    break;
            }
        }

        private RowsetReader[] GetTables(MetadataItem item)
        {
            // Recorded before querying, so a database whose queries fail is still treated as
            // loaded and is not retried by this instance.
            _loadedDatabases.Add(item.Name);

            // A separate connection object gets the shared settings, prompted credentials and the
            // item's name as Database, leaving the shared _connection unchanged.
            var dbConn = new RelationalConnection();
            dbConn.CopyFrom(_connection);
            dbConn.PromptedUserID = _connection.PromptedUserID;
            dbConn.PromptedPassword = _connection.PromptedPassword;
            dbConn.Database = item.Name;
            // Both queries start as parallel tasks; index 0 is the tables query and index 1 the
            // columns query, an order that the Result reads and FillDatabase depend on.
            var tasks = new string[] {
                "select table_schema, table_name, table_type from " + QuoteIdentifier(dbConn.Database) + ".information_schema.tables;",
                "select table_schema, table_name, column_name, is_nullable, data_type from " + QuoteIdentifier(dbConn.Database) + ".information_schema.columns;"
            }.Select(cmd =>
                Task.Factory.StartNew(() =>
                {
                    RowsetReader rowset = new RowsetReader();
                    try
                    {
                        _accessor.ExecuteQueryReader(dbConn, cmd, rowset);
                    }
                    catch (Exception ex)
                    {
                        // A failing query is logged and yields its rowset as it stands, so the
                        // other query's results are still used.
                        _logger.Warning(ex, "Could not run the command {cmd}", cmd);
                    }
                    return rowset;
                })
            )
            .ToArray();

            // Blocks until both queries have finished before their results are read.
            Task.WaitAll(tasks);

            var tablesRowset = tasks[0].Result;
            var columnsRowset = tasks[1].Result;

            return new RowsetReader[] { tablesRowset, columnsRowset };
        }

        private void FillDatabase(MetadataItem item, RowsetReader[] rowsets)
        {
            RowsetReader tablesRowset = rowsets[0];
            RowsetReader columnsRowset = rowsets[1];

            var schemas = new Dictionary<string, MetadataNamespace>();
            var tables = new Dictionary<string, MetadataObject>();

            // Schemas come from the distinct, sorted schema names found in the tables rows, so a
            // schema with no tables or views gets no item.
            foreach (var schemaName in ((RowsetSchemaReader)tablesRowset).Rowset.Data.Select(r => r[0].ToString()).Distinct().OrderBy(s => s))
            {
                var schema = item.AddSchema(schemaName);
                schemas[schema.Name] = schema;
            }

            // Joins schema and table with a dot, so schema sales and table orders give
            // "sales.orders".
            string GetTableKey(string ns, string name)
            {
                return ns + "." + name;
            }

            foreach (var row in ((RowsetSchemaReader)tablesRowset).Rowset.Data)
            {
                string schemaName = row[0].ToString();
                string tableName = row[1].ToString();
                string type = row[2].ToString();
                MetadataNamespace schema;
                if (schemas.TryGetValue(schemaName, out schema))
                {
                    // A table_type of "view" in any letter case adds a view; every other value
                    // adds a table.
                    var table = string.Equals(type, "view", StringComparison.OrdinalIgnoreCase) ? schema.AddView(tableName) : schema.AddTable(tableName);
                    tables[GetTableKey(schemaName, tableName)] = table;
                }
            }

            foreach (var row in ((RowsetSchemaReader)columnsRowset).Rowset.Data)
            {
                string schemaName = row[0].ToString();
                string tableName = row[1].ToString();
                string name = row[2].ToString();
                string nullableString = row[3].ToString();
                string dataType = row[4].ToString();

                MetadataObject table;
                // Columns whose schema and table pair was not added above are dropped.
                if (tables.TryGetValue(GetTableKey(schemaName, tableName), out table))
                {
                    var newField = table.AddField(name);
                    // Only "yes" in any case marks the field nullable; "NO" or an empty value give
                    // false.
                    newField.Nullable = string.Equals(nullableString, "yes", StringComparison.OrdinalIgnoreCase);
                    newField.FieldTypeName = dataType;
                }
            }
        }
    }
}
