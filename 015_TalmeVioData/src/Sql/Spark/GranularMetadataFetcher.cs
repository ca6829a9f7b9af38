/*
 * Loads metadata one level at a time as items are expanded. A database item gets its schemas, a
 * schema its tables and views, and a table or view its columns, but only when field loading is
 * requested. Each level runs one information_schema query through a single database connection
 * that is opened on first use and reused. Results pass through the base FillItem, which caches
 * them per item key. Dispose closes that connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ActiveQueryBuilder.Core;
using Serilog;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Sql.Spark
{
    public class GranularMetadataFetcher : BaseMetadataFetcher
    {
        /// <summary>
        /// Opened lazily through DbConn and kept open for every later query until Dispose.
        /// </summary>
        private IDbConnection _dbConn;
        private HashSet<string> _loadedDatabases = new HashSet<string>();

        public GranularMetadataFetcher(ITalmeVioLogger logger) : base(logger)
        {
        }

        private IDbConnection DbConn
        {
            get
            {
                // The first query opens the connection through the accessor; later calls reuse it.
                if (_dbConn == null)
                {
                    _dbConn = _accessor.GetOpenDbConnection(_connection);
                }
                return _dbConn;
            }
        }

        protected override void FillCustomItem(MetadataItem item, MetadataType loadTypes)
        {
            switch (item.Type)
            {
                case MetadataType.Database:
                    FillItem(
                        item, GetSchemas,
                        FillDatabase);
                    break;
                case MetadataType.Schema:
                    FillItem(
                        item, GetTables,
                        FillSchema);
                    break;
                case MetadataType.Table:
                case MetadataType.View:
                    // Columns are queried only when the requested load types include fields;
                    // otherwise the table or view is left without children.
                    if (loadTypes.HasFlag(MetadataType.Field))
                    {
                        FillItem(
                            item, GetColumns,
                            FillTable);
                    }
                    break;
                default:
                    // Other item types are left to the base class, which loads nothing for them.
                    base.FillCustomItem(item, loadTypes);
                    break;
            }
        }

        private RowsetReader GetSchemas(MetadataItem item)
        {
            // The database name is quoted into the SQL text; schema and table names are bound to
            // the ? placeholders as parameters.
            return GetRowset(
                "select schema_name from " + QuoteIdentifier(item.Name) + ".information_schema.schemata");
        }
        private RowsetReader GetTables(MetadataItem item)
        {
            return GetRowset(
                "select table_name, table_type from " + QuoteIdentifier(item.Database.Name) + ".information_schema.tables where table_schema = ?",
                ("schemaName", item.Name));
        }
        private RowsetReader GetColumns(MetadataItem item)
        {
            // Parameters are added in the same order as the ? placeholders, schema first and then
            // table.
            return GetRowset(
                "select column_name, is_nullable, data_type from " + QuoteIdentifier(item.Database.Name) + ".information_schema.columns where table_schema = ? and table_name = ?",
                ("schemaName", item.Schema.Name),
                ("tableName", item.Name));
        }

        private RowsetReader GetRowset(string sql, params (string name, object value)[] parameters)
        {
            // The rowset is given an empty Rowset first, so callers casting and reading Data find
            // one even when the query fails.
            var rowset = new RowsetReader();
            rowset.Rowset = new Rowset();

            try
            {
                using (var cmd = DbConn.CreateCommand())
                {
                    // The command timeout is changed only when the connection configures one;
                    // otherwise the provider default stays.
                    if (_connection.CommandTimeout != null)
                    {
                        cmd.CommandTimeout = _connection.CommandTimeout.Value;
                    }

                    cmd.CommandText = sql;
                    foreach (var parameter in parameters)
                    {
                        string name = parameter.name;
                        object value = parameter.value;

                        var newParameter = cmd.CreateParameter();
                        newParameter.ParameterName = name;
                        newParameter.Value = value;
                        cmd.Parameters.Add(newParameter);
                    }

                    // The timer logs the query and its parameters around execution.
                    using (_logger.InformationTimer("Running query {sql} with parameters {parameters}", sql, parameters))
                    using (var queryReader = cmd.ExecuteReader())
                    {
                        // Rows flow from the data reader into the rowset through its handler, read
                        // with invariant culture; OnBegin and OnEnd bracket the full read.
                        var handler = new DataReaderReader(CultureInfo.InvariantCulture, queryReader) { Handler = (RowsetReaderHandler)rowset };
                        rowset.OnBegin();
                        handler.ReadAll();
                        rowset.OnEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged instead of thrown; the empty or partly read rowset is still
                // returned and then cached by FillItem.
                _logger.Warning(ex, "Could not run the command {cmd}", sql);
            }
            return rowset;
        }

        private void FillDatabase(MetadataItem item, RowsetReader schemaHandler)
        {
            // Schema names are sorted before their items are added.
            foreach (var schemaName in ((RowsetSchemaReader)schemaHandler).Rowset.Data.Select(r => r[0].ToString()).OrderBy(s => s))
            {
                item.AddSchema(schemaName);
            }
        }

        private void FillSchema(MetadataItem item, RowsetReader tableHandler)
        {
            var schema = item.Schema;
            foreach (var row in ((RowsetSchemaReader)tableHandler).Rowset.Data)
            {
                string name = row[0].ToString();
                // A table_type of "view" in any case adds a view; any other value adds a table.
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

        private void FillTable(MetadataItem item, RowsetReader columnHandler)
        {
            // The item is the table or view itself, so fields are added directly to it.
            var schema = item;
            foreach (var row in ((RowsetSchemaReader)columnHandler).Rowset.Data)
            {
                string name = row[0].ToString();
                string nullableString = row[1].ToString();
                string dataType = row[2].ToString();

                var newField = schema.AddField(name);
                // Only "yes" in any case marks the field nullable.
                newField.Nullable = string.Equals(nullableString, "yes", StringComparison.OrdinalIgnoreCase);
                newField.FieldTypeName = dataType;
            }
        }

        public override void Dispose()
        {
            _dbConn?.Dispose();
            // Cleared so that a later DbConn access opens a fresh connection.
            _dbConn = null;
            base.Dispose();
        }
    }
}
