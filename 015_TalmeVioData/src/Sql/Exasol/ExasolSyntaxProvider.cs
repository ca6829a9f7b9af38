/*
 * Loads Exasol metadata for the query builder and declares its LIMIT support. At the root,
 * LoadObjects calls LoadSchemas, which takes names from the accessor's GetDatabases, and then
 * loads each schema's list through the same method. For a schema, tables and views come from the
 * cached "Tables" and "Views" schema tables. LoadFields reads columns per table. LoadFields and
 * LoadForeignKeys both filter one cached read of SYS.EXA_ALL_CONSTRAINT_COLUMNS to mark primary
 * keys and build foreign keys. The three caches fill on first use and are never cleared in this
 * class, so later schema changes are not seen by the same provider instance.
 */
using System.Collections.Generic;
using System.Data;
using ActiveQueryBuilder.Core;
using TalmeVio.Data.Sql.ActiveQueryBuilderEx;
using static ActiveQueryBuilder.Core.SQL2003SyntaxProvider;

namespace TalmeVio.Data.Sql.Exasol
{
	public class ExasolMetadataProvider : BaseMetadataProviderEx
	{
		public ExasolMetadataProvider()
			: base()
		{ }

		/// <summary>
		/// Caches that stay null until the Tables, Views and Constraints properties first read
		/// them.
		/// </summary>
		private DataTable _tables = null;
		private DataTable _views = null;
		private DataTable _constraints = null;

		/// <summary>
		/// A direct cast, so an accessor of another type throws InvalidCastException here rather
		/// than returning null.
		/// </summary>
		protected DataAccessor Accessor { get { return (DataAccessor)_accessor; } }

		public override void LoadFields(MetadataList fields, MetadataLoadingOptions loadingOptions)
		{
			MetadataItem table = GetClosestTableOrView(fields);
			MetadataItem schema = GetClosestSchema(table);

			// The restriction array is catalog (none), schema, table, so only the nearest table's
			// columns are returned.
			DataTable columns = Accessor.GetSchema(_connection, "Columns", new string[]{null, schema.Name, table.Name});

			HashSet<string> primaryKeys=new HashSet<string>();
			DataView pkView = new DataView(Constraints);
			// Each matching row is one key column, so a composite primary key marks several
			// fields.
			pkView.RowFilter = string.Format("CONSTRAINT_SCHEMA = '{0}' And CONSTRAINT_TABLE = '{1}' And CONSTRAINT_TYPE = 'PRIMARY KEY'", schema.Name, table.Name);
			foreach (DataRowView dr in pkView)
			{ primaryKeys.Add((string)dr["COLUMN_NAME"]); }

			foreach (DataRow row in columns.Rows)
			{
				MetadataField metadataField = new MetadataField(fields, MetadataType.Field);

				metadataField.Name = row["COLUMN_NAME"] as string;
				metadataField.FieldTypeName = row["DATA_TYPE"] as string;
				// FieldType is mapped from the TYPE_NAME text, for example "VARCHAR" becomes
				// AnsiString.
				metadataField.FieldType = GetFieldType(row["TYPE_NAME"] as string);
				// ODBC gives IS_NULLABLE as the text "YES", "NO" or ""; only "YES" counts as nullable.
				metadataField.Nullable = string.Equals(row["IS_NULLABLE"] as string, "YES", System.StringComparison.OrdinalIgnoreCase);
				// A DBNull COLUMN_NAME becomes null, and Contains(null) returns false, so such a
				// field is not marked as a key.
				metadataField.PrimaryKey = primaryKeys.Contains(row["COLUMN_NAME"] as string);

				fields.Fields.Add(metadataField);
			}
		}
		/// <summary>
		/// Matches the type name exactly and case-sensitively. Null, lower-case spellings and
		/// unlisted names all fall to DbType.Object.
		/// </summary>
		private DbType GetFieldType(string s)
		{
		    switch (s)
		    {
		        case "TINYINT":
		            return DbType.Byte;
		        case "SMALLINT":
		            return DbType.Int16;
		        case "INTEGER":
		            return DbType.Int32;
		        case "BIGINT":
		            return DbType.Int64;
		        case "DECIMAL":
		            return DbType.Decimal;
		        case "REAL":
		            return DbType.Single;
		        case "DOUBLE":
		            return DbType.Double;
		        case "CHAR":
		            return DbType.AnsiStringFixedLength;
		        case "VARCHAR":
		            return DbType.AnsiString;
		        case "BINARY":
		            return DbType.Binary;
		        case "VARBINARY":
		            return DbType.Binary;
		        case "DATE":
		            return DbType.Date;
		        case "TIME":
		            return DbType.Time;
		        case "TIMESTAMP":
		            return DbType.DateTime;
		        case "CLOB":
		            return DbType.String;
		        case "BLOB":
		            return DbType.Object;
		        case "NCHAR":
		            return DbType.StringFixedLength;
		        case "NVARCHAR":
		            return DbType.String;
		        case "ALPHANUM":
		            return DbType.String;
		        case "NCLOB":
		            return DbType.String;
		        case "SMALLDECIMAL":
		            return DbType.Decimal;
		        case "TEXT":
		            return DbType.String;
		        case "BINTEXT":
		            return DbType.String;
		        case "SHORTTEXT":
		            return DbType.String;
		        case "SECONDDATE":
		            return DbType.DateTime2;   
		        case "ST_POINT":
		            return DbType.Object;      
		        case "ST_GEOMETRY":
		            return DbType.Object;      
		        case "BOOLEAN":
		            return DbType.Boolean;
		        case "INT64":
		            return DbType.Int64;
		        default:
		                return DbType.Object;
		    }
		}

		public override void LoadForeignKeys(MetadataList foreignKeys, MetadataLoadingOptions loadingOptions)
		{
			MetadataItem table = GetClosestTableOrView(foreignKeys);
			MetadataItem schema = GetClosestSchema(table);

			DataView fkView = new DataView(Constraints);
			// Rows of one constraint are gathered into one key, so a multi-column key keeps all
			// its columns.
			fkView.RowFilter = string.Format("CONSTRAINT_SCHEMA = '{0}' And CONSTRAINT_TABLE = '{1}' And CONSTRAINT_TYPE = 'FOREIGN KEY'", schema.Name, table.Name);

			// Keys already created in this call, by constraint name, so that later rows of the
			// same constraint extend the same key.
			var keysByName = new Dictionary<string, MetadataForeignKey>();
			foreach (DataRowView dr in fkView)
			{
				string name = dr["CONSTRAINT_NAME"] as string;
				MetadataForeignKey metadataForeignKey;
				// The first row of a constraint creates the key with many-to-one cardinality and
				// records the referenced table and schema. Later rows only append columns.
				if (!keysByName.TryGetValue(name, out metadataForeignKey))
				{
					metadataForeignKey = new MetadataForeignKey(foreignKeys);

					metadataForeignKey.Name = name;
					metadataForeignKey.Cardinality = MetadataForeignKeyCardinality.Many;

					metadataForeignKey.ReferencedCardinality = MetadataForeignKeyCardinality.One;
					metadataForeignKey.ReferencedObjectName.Add(dr["REFERENCED_TABLE"] as string, MetadataType.Table);
					metadataForeignKey.ReferencedObjectName.Add(dr["REFERENCED_SCHEMA"] as string, MetadataType.Schema);

					keysByName[name] = metadataForeignKey;
					foreignKeys.ForeignKeys.Add(metadataForeignKey);
				}
				// Fields and ReferencedFields grow together, so they stay paired by position. For
				// example, rows (A→X) and (B→Y) of one constraint give Fields [A,B] and
				// ReferencedFields [X,Y].
				metadataForeignKey.Fields.Add(dr["COLUMN_NAME"] as string);
				metadataForeignKey.ReferencedFields.Add(dr["REFERENCED_COLUMN"] as string);
			}
		}

		private DataTable Tables
		{
			get
			{
				if (_tables == null)
				{
					_tables = Accessor.GetSchema(_connection, "Tables");
				}
				return _tables;
			}
		}

		private DataTable Views
		{
			get
			{
				if (_views == null)
				{
					_views = Accessor.GetSchema(_connection, "Views");
				}
				return _views;
			}
		}

		private DataTable Constraints
		{
			get
			{
				if (_constraints == null)
				{ _constraints = GetDataTable(@"select * from SYS.EXA_ALL_CONSTRAINT_COLUMNS"); }
				return _constraints;
			}
		}

		public override void LoadObjects(MetadataList objects, MetadataLoadingOptions loadingOptions)
		{
			// Other parent types load nothing.
			if (objects.Parent.Type == MetadataType.Schema)
			{
				DataView tablesView = new DataView(Tables);
				// Only rows of TABLE_TYPE 'TABLE' become tables here, and only 'VIEW' rows from
				// the Views collection become views.
				tablesView.RowFilter = "TABLE_SCHEM = '" + objects.Parent.Name + "' And TABLE_TYPE = 'TABLE'";
				DataView viewsView = new DataView(Views);
				viewsView.RowFilter = "TABLE_SCHEM = '" + objects.Parent.Name + "' And TABLE_TYPE = 'VIEW'";

				DataView tables = tablesView;
				foreach (DataRowView dr in tables)
				{
					MetadataObject metadataObject = new MetadataObject(objects, MetadataType.Table);
					metadataObject.Name = dr["TABLE_NAME"] as string;
					objects.Tables.Add(metadataObject);
				}

				DataView views = viewsView;
				foreach (DataRowView dr in views)
				{
					MetadataObject metadataObject = new MetadataObject(objects, MetadataType.View);
					metadataObject.Name = dr["TABLE_NAME"] as string;
					objects.Views.Add(metadataObject);
				}
			}
			else if (objects.Parent.Type == MetadataType.Root)
			{
				LoadSchemas(objects, loadingOptions);

				// Each schema's item list goes back through this method, so its tables and views
				// are loaded after all schemas are added.
				for (int i = 0; i < objects.Schemas.Count; i++)
				{
					LoadObjects(objects.Schemas[i].Items, loadingOptions);
				}
			}
		}

		public override void LoadSchemas(MetadataList schemas, MetadataLoadingOptions loadingOptions)
		{
			// Each entry must carry a CATALOG_NAME key, which becomes the schema name; the
			// dictionary indexer throws when it is missing.
			foreach (Dictionary<string, string> dr in _accessor.GetDatabases(_connection))
			{
				MetadataNamespace ns = new MetadataNamespace(schemas, MetadataType.Schema);
				ns.Name = dr["CATALOG_NAME"];
				schemas.Schemas.Add(ns);
			}

		}

		/// <summary>
		/// Ensures the connection first, then runs the SQL with the configured timeout. The
		/// returned reader is left open for the caller, who owns it.
		/// </summary>
		protected override IDataReader PrepareSQLDatasetInternalImpl(string sql, bool schemaOnly)
		{
			EnsureConnected();
			IDbCommand command = DbConnection.CreateCommand();
			command.CommandTimeout = CommandTimeout;
			command.CommandText = sql;
			// SchemaOnly with KeyInfo asks the provider for column and key metadata without result
			// rows.
			if (schemaOnly)
				return command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo);
			else
				return command.ExecuteReader();
		}
	}

	/// <summary>
	/// Tells the query builder that Exasol queries accept a LIMIT count and an offset.
	/// </summary>
	public class ExasolSyntaxProvider : SQL2003SyntaxProvider
	{
		public override bool IsSupportLimitCount()
		{
			return true;
		}
		public override bool IsSupportLimitOffset()
		{
			return true;
		}
	}
}
