using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using ActiveQueryBuilder.Core;
using TalmeVio.Data.Access;
using Serilog;
using TalmeVio.Logging;

namespace TalmeVio.Data.Sql.Ansi
{
    /// <summary>
    /// Variation of the Cross-Platform metadata fetcher that gets metadata on a 'granular' level (currently just on a database-by-database basis*), meaning only get parts of the metadata set when necessary.
    /// Useful for database environments where getting the entire metadata set is too resource intensive (i.e. Redshift, BigQuery etc)
    /// <para/>*Naturally, a database is not guaranteed to have the 'database, schemas, tables, columns' structure, so this class is by no means a generic fetcher that can work across all possible databases with the option of fetching metadata on a granular level.
    /// The intent is to introduce a new sub-class based on this one for a specific database that differs from our target, generic, structure.
    /// </summary>
    public class AnsiGranularMetadataFetcher : AnsiBaseMetadataFetcher
    {
        private IDbConnection _dbConn;
        private readonly HashSet<string> _loadedDatabases = new HashSet<string>();

        /// <summary>
        /// Constructor for creating standard *ANSI* (AKA cross platform) fetcher
        /// </summary>
        /// <param name="logger"></param>
        public AnsiGranularMetadataFetcher(ITalmeVioLogger logger)
            : base(logger)
        {
        }

        /// <summary>
        /// Accessory getter for an open database connection.
        /// Keeps it open for the lifetime of the class.
        /// </summary>
        private IDbConnection DbConn
        {
            // The connection is opened lazily on first query and reused for every later query
            // until Dispose, so all granular loads share one connection.
            get
            {
                if (_dbConn == null)
                {
                    _dbConn = _accessor.GetOpenDbConnection(_connection);
                }
                return _dbConn;
            }
        }

        /// <summary>
        /// Fill an item with the subitem metadata
        /// </summary>
        /// <param name="item">Item to be filled in (i.e. a database)</param>
        /// <param name="loadTypes">Types we are running a query for</param>
        protected override void FillCustomItem(MetadataItem item, MetadataType loadTypes)
        {
            switch (item.Type)
            {
                // Each level fills only its direct children: database gives schemas, schema gives
                // tables and views, table gives columns. Deeper levels load when the builder asks
                // for them.
                case MetadataType.Database:
                    // Default behaviour until now is to load schema when loading the database type.
                    // We can satisfy the needs of this by loading all items on the schema level.
                    // In the future, we can put in the logic to skip loading schemas when they are not needed.
                    FillItem(item, GetSchemas, FillDatabase);
                    break;

                case MetadataType.Namespace:
                    FillItem(item, GetTables, FillSchema);
                    break;

                case MetadataType.Table:
                case MetadataType.View:
                    // Tables and views are filled only when columns were asked for; any other
                    // request for them is ignored here rather than passed to the base class.
                    if (loadTypes.HasFlag(MetadataType.Columns))
                    {
                        FillItem(item, GetColumns, FillTable);
                    }
                    break;

                default:
                    base.FillCustomItem(item, loadTypes);
                    break;
            }
        }

        /// <summary>
        /// Get a rowset of schemas (in databases) in the source to feed into a schemaHandler.
        /// </summary>
        /// <param name="item">Database Item to get the schemas from. Must have a Name attribute, i.e. the name of the database</param>
        /// <returns>A rowset of schemas</returns>
        private RowsetReader GetSchemas(MetadataItem item)
        {
            string escapedDbName = EscapeDatabaseName(item.Name);
            // The database name is spliced into the SQL after escaping because an identifier
            // cannot be bound as a parameter; only the schema and table names go through "?"
            // placeholders.
            return GetRowset($"select schema_name from {escapedDbName}.information_schema.schemata");
        }

        /// <summary>
        /// Get a rowset of tables (in schemas) in the source to feed into a tableHandler.
        /// </summary>
        /// <param name="item">Schema item to get the tables from. Must have a Name and Database attribute, i.e. the name of the schema and database</param>
        /// <returns>A rowset of tables</returns>
        private RowsetReader GetTables(MetadataItem item)
        {
            string escapedDbName = EscapeDatabaseName(item.Database.Name);
            // Placeholders are positional, so parameter order must match the order of the "?"
            // marks; the names are for logging only.
            return GetRowset($"select table_name, table_type from {escapedDbName}.information_schema.tables where table_schema = ?", ("schemaName", item.Name));
        }

        /// <summary>
        /// Get a rowset of columns (in tables) in the source to feed into a columnHandler.
        /// </summary>
        /// <param name="item">Table item to get the columns from. Must have a Name and Schema attribute, i.e. the name of the table and schema</param>
        /// <returns>A rowset of columns</returns>
        private RowsetReader GetColumns(MetadataItem item)
        {
            string escapedDbName = EscapeDatabaseName(item.Database.Name);
            // Columns are matched by schema and table name inside the item's database, so two
            // tables with the same name in different schemas stay apart.
            return GetRowset($"select column_name, is_nullable, data_type from {escapedDbName}.information_schema.columns where table_schema = ? and table_name = ?", ("schemaName", item.Schema.Name), ("tableName", item.Name));
        }

        /// <summary>
        /// Never throws: on any failure the warning is logged and an empty rowset is returned, so
        /// the caller fills nothing instead of aborting the load.
        /// </summary>
        private RowsetReader GetRowset(string sql, params (string name, object value)[] parameters)
        {
            RowsetReader rowsetReader = new RowsetReader() { Rowset = new Rowset() };
            try
            {
                using (IDbCommand cmd = DbConn.CreateCommand())
                {
                    // Leaves the provider's default timeout in place when no timeout is
                    // configured.
                    if (_connection.CommandTimeout.HasValue)
                    {
                        cmd.CommandTimeout = _connection.CommandTimeout.Value;
                    }

                    cmd.CommandText = sql;
                    foreach (var (name, value) in parameters)
                    {
                        IDbDataParameter p = cmd.CreateParameter();
                        p.ParameterName = name;
                        p.Value = value;
                        cmd.Parameters.Add(p);
                    }
                    using (var timer = _logger.InformationTimer("Running query {sql} with parameters {parameters}", sql, parameters).WithCallerStep("RunQuery"))
                    {
                        using (IDataReader rdr = cmd.ExecuteReader())
                        {
                            DataReaderReader fetcher = new DataReaderReader(System.Globalization.CultureInfo.InvariantCulture, rdr);
                            fetcher.Handler = rowsetReader;
                            // OnBegin and OnEnd bracket ReadAll so the rowset reader sees a
                            // complete read cycle; if ReadAll throws, OnEnd is skipped and the
                            // rowset may hold partial rows.
                            rowsetReader.OnBegin();
                            fetcher.ReadAll();
                            rowsetReader.OnEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Could not run the command {cmd}", sql);
            }
            return rowsetReader;
        }

        #region FILL ITEM

        /// <summary>
        /// Fill the database with the supplied schemas
        /// </summary>
        /// <param name="item">Database to be filled with schemas</param>
        /// <param name="schemaHandler">Rowset with schemas</param>
        private void FillDatabase(MetadataItem item, RowsetReader schemaHandler)
        {
            IEnumerable<string> rows = schemaHandler.Rowset.Data.Select(r => r[0].ToString());
            // Schemas are added in sorted order so the tree shows them alphabetically, whatever
            // order the server returns.
            foreach (string s in rows.OrderBy(s => s))
            {
                item.AddSchema(s);
            }
        }

        /// <summary>
        /// Fill the schema with the supplied tables
        /// </summary>
        /// <param name="item">Schema to be filled with tables</param>
        /// <param name="tableHandler">Rowset with tables</param>
        private void FillSchema(MetadataItem item, RowsetReader tableHandler)
        {
            MetadataNamespace schema = item.Schema;
            // Work through the table details
            foreach (var row in tableHandler.Rowset.Data)
            {
                string name = row[0].ToString();
                // Any table_type other than "view" (case-insensitive), such as "BASE TABLE", is
                // added as a table.
                if (!string.Equals(row[1].ToString(), "view", StringComparison.OrdinalIgnoreCase))
                {
                    schema.AddTable(name);
                }
                else
                {
                    schema.AddView(name);
                }
            }
        }

        /// <summary>
        /// Fill the table with the supplied columns
        /// </summary>
        /// <param name="item">Table to be filled with columns</param>
        /// <param name="columnHandler">Rowset with columns</param>
        private void FillTable(MetadataItem item, RowsetReader columnHandler)
        {
            MetadataItem table = item;
            // Work through the column details
            foreach (var row in columnHandler.Rowset.Data)
            {
                string cname = row[0].ToString();
                string nullable = row[1].ToString();
                string type = row[2].ToString();
                MetadataField field = table.AddField(cname);
                // information_schema reports is_nullable as "YES" or "NO"; any other value is
                // treated as not nullable.
                field.Nullable = string.Equals(nullable, "yes", StringComparison.OrdinalIgnoreCase);
                field.FieldTypeName = type;
            }
        }

        #endregion

        /// <summary>
        /// Tidy up
        /// </summary>
        public override void Dispose()
        {
            // Setting the field to null lets DbConn open a fresh connection if the fetcher is used
            // after Dispose.
            _dbConn?.Dispose();
            _dbConn = null;
            base.Dispose();
        }
    }
}
