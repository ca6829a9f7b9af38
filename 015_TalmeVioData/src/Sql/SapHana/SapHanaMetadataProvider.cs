/*
 * Reads SAP HANA catalog metadata into the query builder's metadata tree by running SQL against
 * the system views SCHEMAS, TABLES, VIEWS, TABLE_COLUMNS, VIEW_COLUMNS, CONSTRAINTS and
 * REFERENTIAL_CONSTRAINTS over the HanaConnection assigned through Connection. Each loader finds
 * its enclosing table, view or schema by walking up the tree from the list it fills, then builds
 * catalog SQL with names passed through Escape. Raw results come from a DataAdapter fill; the
 * foreign key query is cached by SQL text and filtered per table with a DataView.
 * GetSapHanaPackages separately groups slash-named views into a package tree for the structure
 * provider.
 */
using ActiveQueryBuilder.Core;
using Sap.Data.Hana;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Sql.SapHana
{
    public class SapHanaMetadataProvider : BaseMetadataProvider
    {
        private HanaConnection _connection;
        public override IDbConnection Connection
        {
            get
            {
                return _connection;
            }
            set
            {
                // A connection of any other type is stored as null, since the as cast fails.
                _connection = value as HanaConnection;
            }
        }

        /// <summary>
        /// Columns come back in POSITION order; view columns are read from VIEW_COLUMNS keyed by
        /// VIEW_NAME and table columns from TABLE_COLUMNS keyed by TABLE_NAME.
        /// </summary>
        public override void LoadFields(MetadataList fields, MetadataLoadingOptions loadingOptions)
        {
            var tableOrView = GetClosestTableOrView(fields);
            var schema = GetClosestSchema(tableOrView);
            string viewOrTable = tableOrView.Type == MetadataType.View ? "VIEW_COLUMNS" : "TABLE_COLUMNS";
            string viewOrTableName = tableOrView.Type == MetadataType.View ? "VIEW_NAME" : "TABLE_NAME";

            var columns = GetResults("select \"COLUMN_NAME\", \"DATA_TYPE_NAME\", \"LENGTH\", \"SCALE\", \"IS_NULLABLE\" from \"" + viewOrTable + "\" where \"SCHEMA_NAME\" = '" + Escape(schema.Name) + "' and \"" + viewOrTableName + "\" = '" + Escape(tableOrView.Name) + "' order by \"POSITION\"");
            HashSet<string> primaryKeys = new HashSet<string>();
            // Only tables are checked for primary keys; every field of a view gets PrimaryKey
            // false because the set stays empty.
            if (tableOrView.Type == MetadataType.Table)
            {
                foreach (DataRow row in GetResults("select \"COLUMN_NAME\" from \"CONSTRAINTS\" where \"SCHEMA_NAME\" = '" + Escape(schema.Name) + "' and \"TABLE_NAME\" = '" + Escape(tableOrView.Name) + "' and \"IS_PRIMARY_KEY\" = 'TRUE'").Rows)
                {
                    // Null, DBNull and non-string names are skipped so the set holds only real
                    // column names.
                    if (row[0] != null && row[0] != DBNull.Value && row[0] is string)
                    {
                        primaryKeys.Add(row[0] as string);
                    }
                }
            }
            foreach (DataRow drow in columns.Rows)
            {
                // LENGTH and SCALE fall back to 0 when they are not boxed ints, and IS_NULLABLE
                // counts as true only for the text TRUE in any letter case.
                fields.Fields.Add(new MetadataField(fields, MetadataType.Field)
                {
                    Name = drow["COLUMN_NAME"] as string,
                    FieldTypeName = drow["DATA_TYPE_NAME"] as string,
                    FieldType = GetFieldType(drow["DATA_TYPE_NAME"] as string),
                    Size = (drow["LENGTH"] as int?).GetValueOrDefault(),
                    Precision = (drow["LENGTH"] as int?).GetValueOrDefault(),
                    Scale = (drow["SCALE"] as int?).GetValueOrDefault(),
                    Nullable = string.Equals(drow["IS_NULLABLE"] as string, "TRUE", StringComparison.OrdinalIgnoreCase),
                    PrimaryKey = primaryKeys.Contains(drow["COLUMN_NAME"] as string)
                });
            }
        }
        /// <summary>
        /// Maps a HANA DATA_TYPE_NAME to the nearest DbType; CHAR and VARCHAR become Ansi types,
        /// the N-prefixed and text types become String types, and any unlisted or null name falls
        /// to Object.
        /// </summary>
        private System.Data.DbType GetFieldType(string s)
        {
            switch(s)
            {
                case "TINYINT":
                    return System.Data.DbType.Byte;

                case "SMALLINT":
                    return System.Data.DbType.Int16;

                case "INTEGER":
                    return System.Data.DbType.Int32;

                case "BIGINT":
                    return System.Data.DbType.Int64;

                case "DECIMAL":
                    return System.Data.DbType.Decimal;


                case "REAL":
                    return System.Data.DbType.Single;

                case "DOUBLE":
                    return System.Data.DbType.Double;

                case "CHAR":
                    return System.Data.DbType.AnsiStringFixedLength;

                case "VARCHAR":
                    return System.Data.DbType.AnsiString;

                case "BINARY":
                    return System.Data.DbType.Binary;

                case "VARBINARY":
                    return System.Data.DbType.Binary;

                case "DATE":
                    return System.Data.DbType.Date;

                case "TIME":
                    return System.Data.DbType.Time;

                case "TIMESTAMP":
                    return System.Data.DbType.DateTime;

                case "CLOB":
                    return System.Data.DbType.String;

                case "BLOB":
                    return System.Data.DbType.Object;

                case "NCHAR":
                    return System.Data.DbType.StringFixedLength;

                case "NVARCHAR":
                    return System.Data.DbType.String;

                case "ALPHANUM":
                    return System.Data.DbType.String;

                case "NCLOB":
                    return System.Data.DbType.String;

                case "SMALLDECIMAL":
                    return System.Data.DbType.Decimal;

                case "TEXT":
                    return System.Data.DbType.String;

                case "BINTEXT":
                    return System.Data.DbType.String;

                case "SHORTTEXT":
                    return System.Data.DbType.String;

                case "SECONDDATE":
                    return System.Data.DbType.DateTime2;

                case "ST_POINT":
                    return System.Data.DbType.Object;

                case "ST_GEOMETRY":
                    return System.Data.DbType.Object;

                case "BOOLEAN":
                    return System.Data.DbType.Boolean;

                default:
                    return System.Data.DbType.Object;
            }
        }
        /// <summary>
        /// Holds results of the filtered GetResults overload, keyed by exact SQL text; nothing here
        /// removes entries, so each distinct query reaches the server once per provider instance.
        /// </summary>
        Dictionary<string, DataTable> _queryCache = new Dictionary<string, DataTable>();

        /// <summary>
        /// Fetches the whole query once, then narrows it in memory: where { SCHEMA_NAME: S,
        /// TABLE_NAME: T } becomes the row filter SCHEMA_NAME = 'S' AND TABLE_NAME = 'T'. An empty
        /// dictionary gives an empty filter, which keeps every row.
        /// </summary>
        private DataView GetResults(string sql, Dictionary<string, string> where)
        {
            DataTable dt;
            if (!_queryCache.TryGetValue(sql, out dt))
            {
                dt = GetResults(sql);
                _queryCache[sql] = dt;
            }
            StringBuilder query = new StringBuilder();
            string separator = "";
            foreach (KeyValuePair<string, string> kv in where)
            {
                query.Append(separator + kv.Key + " = '" + Escape(kv.Value) + "'");
                separator = " AND ";
            }
            return new DataView(dt) { RowFilter = query.ToString() };
        }

        public override void LoadForeignKeys(MetadataList foreignKeys, MetadataLoadingOptions loadingOptions)
        {
            var tableOrView = GetClosestTableOrView(foreignKeys);
            var schema = GetClosestSchema(tableOrView);
            if (tableOrView.Type != MetadataType.Table)
            {
                // No foreign keys for views
                return;
            }
            // The constraint query has no WHERE clause, so the full REFERENTIAL_CONSTRAINTS table
            // is cached once and each table's rows are picked out by this filter.
            var where = new Dictionary<string, string>
            {
                { "SCHEMA_NAME", schema.Name },
                { "TABLE_NAME", tableOrView.Name },
            };
            var keysByName = new Dictionary<string, MetadataForeignKey>();
            foreach(DataRowView drow in GetResults("select \"CONSTRAINT_NAME\", \"SCHEMA_NAME\", \"TABLE_NAME\", \"COLUMN_NAME\", \"REFERENCED_SCHEMA_NAME\", \"REFERENCED_TABLE_NAME\", \"REFERENCED_COLUMN_NAME\" from \"REFERENTIAL_CONSTRAINTS\"", where))
            {
                // Rows of one constraint are gathered into one key, many on this side and one on
                // the referenced side.
                string name = drow["CONSTRAINT_NAME"] as string;
                MetadataForeignKey fk;
                if (!keysByName.TryGetValue(name, out fk))
                {
                    // The referenced table and schema are taken only from the first row seen for a
                    // constraint name.
                    fk = new MetadataForeignKey(foreignKeys) { Name = name, Cardinality = MetadataForeignKeyCardinality.Many };

                    fk.ReferencedObjectName.Add(drow["REFERENCED_TABLE_NAME"] as string, MetadataType.Table);
                    fk.ReferencedObjectName.Add(drow["REFERENCED_SCHEMA_NAME"] as string, MetadataType.Schema);

                    fk.ReferencedCardinality = MetadataForeignKeyCardinality.One;

                    keysByName[name] = fk;
                    foreignKeys.ForeignKeys.Add(fk);
                }
                // Each row adds one column pair, so a two-column key ends with two local and two
                // referenced fields in row order.
                fk.Fields.Add(drow["COLUMN_NAME"] as string);
                fk.ReferencedFields.Add(drow["REFERENCED_COLUMN_NAME"] as string);
            }
        }

        /// <summary>
        /// Fills the list according to its parent: a schema gets its tables and views, a package
        /// gets the slash-named views under its dotted path, and the root loads schemas first and
        /// then recurses into each one.
        /// </summary>
        public override void LoadObjects(MetadataList objects, MetadataLoadingOptions loadingOptions)
        {
            if (objects.Parent.Type == MetadataType.Schema)
            {
                foreach (DataRow drow in GetResults("select \"TABLE_NAME\" from \"TABLES\" where \"SCHEMA_NAME\" = '" + Escape(objects.Parent.Name) + "'").Rows)
                {
                    objects.Tables.Add(new MetadataObject(objects, MetadataType.Table) { Name = drow["TABLE_NAME"] as string });
                }

                foreach (DataRow drow in GetResults("select \"VIEW_NAME\" from \"VIEWS\" where \"SCHEMA_NAME\" = '" + Escape(objects.Parent.Name) + "'").Rows)
                {
                    objects.Views.Add(new MetadataObject(objects, MetadataType.View) { Name = drow["VIEW_NAME"] as string });
                }
            }
            else if (objects.Parent.Type == MetadataType.Package)
            {
                var item = objects.Parent;
                var package = item.Name;
                // Builds the dotted package path by prefixing ancestor package names: a package c
                // inside b inside a gives a.b.c, matched against views named like a.b.c/%.
                while (item.Parent.Type == MetadataType.Package)
                {
                    item = item.Parent;
                    package = item.Name + "." + package;
                }
                foreach (DataRow drow in GetResults("select \"VIEW_NAME\" from \"VIEWS\" where \"VIEW_NAME\" like '" + Escape(package) + "/%'").Rows)
                {
                    objects.Views.Add(new MetadataObject(objects, MetadataType.View) { Name = drow["VIEW_NAME"] as string });
                }
            }
            else if (objects.Parent.Type == MetadataType.Root)
            {
                LoadSchemas(objects, loadingOptions);
                for (int i = 0; i < objects.Schemas.Count; i++)
                {
                    LoadObjects(objects.Schemas[i].Items, loadingOptions);
                }
            }
        }

        /// <summary>
        /// Node of the package tree built by GetSapHanaPackages, holding its child packages and the
        /// views directly inside it.
        /// </summary>
        public class Package
        {
            public string Name { get; set; }
            public List<Package> Packages { get; private set; }
            public List<PackageObject> Objects { get; private set; }

            public Package()
            {
                Packages = new List<Package>();
                Objects = new List<PackageObject>();
            }
        }

        /// <summary>
        /// A view in a package: Name is the quoted schema-qualified view name, Caption the part
        /// after the slash.
        /// </summary>
        public class PackageObject
        {
            public string Name { get; set; }
            public string Caption { get; set; }
        }

        /// <summary>
        /// Only JOIN, OLAP and CALC views whose name contains a slash are read. A view a.b/V in
        /// schema S is filed under package a, then b, as an object named "S"."a.b/V" with caption
        /// V; the text before the first slash is split on dots to find or create each level. The
        /// unnamed temp node is only the root, so its children are returned.
        /// </summary>
        public List<Package> GetSapHanaPackages()
        {
            Package temp = new Package() { };
            foreach (DataRow drow in GetResults("select \"SCHEMA_NAME\", \"VIEW_NAME\" from \"VIEWS\" where \"VIEW_TYPE\" in ('JOIN', 'OLAP', 'CALC')  and \"VIEW_NAME\" like '%/%'").Rows)
            {
                string schemaName = drow["SCHEMA_NAME"] as string;
                string viewName = drow["VIEW_NAME"] as string;

                if (!viewName.IsNullOrEmpty())
                {
                    string caption = viewName.Substring(viewName.IndexOf('/') + 1);
                    var ps = viewName.Substring(0, viewName.IndexOf('/')).Split('.');
                    Package p = temp;
                    foreach (var part in ps) 
                    {
                        var child = p.Packages.FirstOrDefault(x => x.Name == part);
                        if(child == null) 
                        {
                            child = new Package(){ Name = part };
                            p.Packages.Add(child);
                        }   
                        p = child;
                    }
                    p.Objects.Add(new PackageObject() { Name = GetQualifiedObjectName(schemaName, viewName), Caption = caption });
                }
            }
            return temp.Packages;
        }

        public override void LoadPackages(MetadataList packages, MetadataLoadingOptions loadingOptions)
        {

        }

        /// <summary>
        /// Only schemas with HAS_PRIVILEGES TRUE are listed.
        /// </summary>
        public override void LoadSchemas(MetadataList schemas, MetadataLoadingOptions loadingOptions)
        {
            string sql = "select \"SCHEMA_NAME\" from \"SCHEMAS\" where \"HAS_PRIVILEGES\" = 'TRUE'";
            // Without system objects, SYS, SYSTEM and names starting SYS_ or _SYS_ are dropped,
            // but _SYS_BIC is kept; escape '\' makes the underscore literal instead of a
            // one-character wildcard.
            if (!loadingOptions.LoadSystemObjects)
            {
                sql += "and (( \"SCHEMA_NAME\" <> 'SYS' and \"SCHEMA_NAME\" <> 'SYSTEM' and not \"SCHEMA_NAME\" like 'SYS\\_%' escape '\\' and not \"SCHEMA_NAME\" like '\\_SYS\\_%' escape '\\') or ( \"SCHEMA_NAME\" = '_SYS_BIC'))";
            }
            foreach (DataRow drow in GetResults(sql).Rows)
            {
                schemas.Schemas.Add(new MetadataNamespace(schemas, MetadataType.Schema) { Name = drow["SCHEMA_NAME"] as string });
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a SQL string literal: a'b becomes a''b.
        /// </summary>
        private string Escape(string s) 
        {
            return s.Replace("'", "''");
        }

        /// <summary>
        /// Wraps each part in double quotes and joins them with dots, so (S, a/V) gives "S"."a/V".
        /// </summary>
        private string GetQualifiedObjectName(params string[] parts)
        {
            string delimiter = "";
            string objectName = "";
            foreach (var part in parts)
            {
                objectName += delimiter + "\"" + part + "\"";
                delimiter = ".";
            }
            return objectName;
        }
        /// <summary>
        /// Runs the SQL on the current connection and returns the first result table; the command
        /// is disposed once the fill is done.
        /// </summary>
        private DataTable GetResults(string sql)
        {
            using (HanaCommand c = _connection.CreateCommand())
            {
                c.CommandText = sql;
                Sap.Data.Hana.HanaDataAdapter hda = new Sap.Data.Hana.HanaDataAdapter(c);
                DataSet ds = new DataSet();
                hda.Fill(ds);
                return ds.Tables[0];
            }

        }
        /// <summary>
        /// The list overloads start the search from the list's owning item.
        /// </summary>
        private MetadataItem GetClosestSchema(MetadataList meta)
        {
            return GetClosestParent(meta.Parent, MetadataType.Schema);
        }

        private MetadataItem GetClosestTableOrView(MetadataList meta)
        {
            return GetClosestParent(meta.Parent, MetadataType.Table, MetadataType.View);
        }

        private MetadataItem GetClosestSchema(MetadataItem meta)
        {
            return GetClosestParent(meta, MetadataType.Schema);
        }

        /// <summary>
        /// Starts with meta itself, not its parent, and climbs until a node has one of the given
        /// types; returns null when the root is passed without a match.
        /// </summary>
        private MetadataItem GetClosestParent(MetadataItem meta, params MetadataType[] types)
        {
            var parent = meta;
            while (parent != null)
            {
                if (types.Contains(parent.Type))
                {
                    return parent;
                }
                else
                {
                    parent = parent.Parent;
                }
            }
            return null;
        }
    }
}
