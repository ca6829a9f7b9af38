/*
 * Loads an entire database's schemas, tables, views and columns in one pass when a Database item
 * is filled. GetTables copies the connection, points the copy at the database, and runs two
 * information_schema queries in parallel. The resulting rowsets go through the base class's cached
 * FillItem, and FillDatabase adds schemas first, then tables and views, then columns, matching
 * each row by schema and name. _loadedDatabases makes later fills of the same database name on
 * this instance return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ActiveQueryBuilder.Core;
using TalmeVio.Data.Access;
using TalmeVio.Data.Sql;

namespace TalmeVio.Data.Sql.Ansi
{


    public class AnsiBulkMetadataFetcher : AnsiBaseMetadataFetcher
    {
        /// <summary>
        /// A name is added only when GetTables actually runs, that is on a cache miss, and it is
        /// added even if the queries then fail.
        /// </summary>
        private HashSet<string> _loadedDatabases = new HashSet<string>();

        public AnsiBulkMetadataFetcher(ITalmeVioLogger logger) : base(logger)
        {
            
        }

        protected override void FillCustomItem(MetadataItem item, MetadataType loadTypes)
        {
            if (item.Type == MetadataType.Database)
            {
                if (_loadedDatabases.Contains(item.Name))
                {
                    return;
                }

                FillItem(item, GetTables, FillDatabase);
            }
            else
            {
                base.FillCustomItem(item, loadTypes);
            }
        }



        RowsetReader[] GetTables(MetadataItem item)
        {
            _loadedDatabases.Add(item.Name);

            // Working on a copy lets Database be changed without altering the shared _connection
            // used by other fills.
            RelationalConnection dbConn = new RelationalConnection();
            dbConn.CopyFrom(_connection);

            // These should be cleared if this connection was security transformed and use embedded security
            dbConn.PromptedUserID = _connection.PromptedUserID;
            dbConn.PromptedPassword = _connection.PromptedPassword;

            dbConn.Database = item.Name;

            string escDatabase = EscapeDatabaseName(dbConn.Database);

            // Order matters: FillDatabase reads rowsets[0] as tables and rowsets[1] as columns,
            // taking column positions from these select lists.
            var queries = new string[]
            {
                $"select table_schema, table_name, table_type from {escDatabase}.information_schema.tables;",
                $"select table_schema, table_name, column_name, is_nullable, data_type from {escDatabase}.information_schema.columns;"
            };

            var tasks = queries.Select(
                cmd => Task.Factory.StartNew(() =>
                {
                    RowsetReader rowset = new RowsetReader();
                    // A failing query is logged and the untouched RowsetReader is still returned,
                    // so one bad query does not fault Task.WaitAll.
                    try
                    {
                        _accessor.ExecuteQueryReader(dbConn, cmd, rowset);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex, "Could not run the command {cmd}", cmd);
                    }

                    return rowset;
                })).ToArray();

            Task.WaitAll(tasks);
            // Results come back in the same order as queries, because tasks was built from it.
            return tasks.Select(t => t.Result).ToArray();
        }

        void FillDatabase(MetadataItem item, RowsetReader[] rowsets)
        {
            var tablesRowset = rowsets[0];
            var columnsRowset = rowsets[1];

            var allNamespaces =
                new Dictionary<string, MetadataNamespace>();

            var allTables =
                new Dictionary<string, MetadataObject>();

            // Each distinct schema name is added once, in default string order, before any table,
            // so every table row can find its namespace.
            foreach (var schemaName in ((List<object[]>)tablesRowset.Rowset.Data).Select(r => r[0].ToString()).Distinct().Select(s => s).OrderBy(s => s))
            {
                var maqsNs = item.AddSchema(schemaName);
                allNamespaces[maqsNs.Name] = maqsNs;
            }

            // Joins schema and table with a dot; for example, "dbo" and "Orders" give
            // "dbo.Orders".
            string GetTableKey(string ns, string name) => ns + "." + name;

            foreach (var row in (List<object[]>)tablesRowset.Rowset.Data)
            {
                var ns = row[0].ToString();     // Schema
                var table = row[1].ToString();  // Name
                var type = row[2].ToString();   // Type

                if (allNamespaces.TryGetValue(ns, out var maqsNs))
                {
                    MetadataObject maqsObj;
                    // Only a table_type of "view", in any case, becomes a view. Every other value,
                    // such as "BASE TABLE", is added as a table.
                    if(string.Equals(type, "view", StringComparison.OrdinalIgnoreCase))
                        maqsObj = maqsNs.AddView(table);
                    else
                        maqsObj = maqsNs.AddTable(table);

                    allTables[GetTableKey(ns, table)] = maqsObj;
                }
            }

            foreach (var row in (List<object[]>)columnsRowset.Rowset.Data)
            {
                var ns = row[0].ToString();     // Schema
                var table = row[1].ToString();  // Table
                var field = row[2].ToString();  // Field
                var nullable = row[3].ToString();  // Nullable
                var type = row[4].ToString();   // TypeName

                // A column whose table was not in the tables rowset is skipped.
                if (allTables.TryGetValue(GetTableKey(ns, table), out var maqsTable))
                {
                    var maqsField = maqsTable.AddField(field);
                    // Only "YES", in any case, makes the field nullable. Any other text, including
                    // an empty string, gives false.
                    maqsField.Nullable = string.Equals(nullable, "yes", StringComparison.OrdinalIgnoreCase);
                    maqsField.FieldTypeName = type;
                }

            }
        }
    }
}
