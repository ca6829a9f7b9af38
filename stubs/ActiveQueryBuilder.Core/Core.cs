// Stand-in for ActiveQueryBuilder.Core (Active Query Builder 3), which no registry serves: metadata containers that hold
// what their providers load into them, metadata and syntax providers whose loaders add nothing of their own, and
// SQLQuery, whose SQL text is parsed by ScriptDom (T-SQL); text that does not parse throws SQLParsingException.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;

namespace ActiveQueryBuilder.Core
{
	[Flags]
	public enum MetadataType
	{
		None = 0, Root = 1, Server = 2, Database = 4, Schema = 8, Package = 16, Namespace = Server | Database | Schema | Package,
		Table = 32, View = 64, Synonym = 128, Procedure = 256, Function = 512, Objects = Table | View | Synonym | Procedure | Function,
		Field = 1024, ForeignKey = 2048, Columns = Field | ForeignKey, All = ~0
	}

	public enum MetadataForeignKeyCardinality { Unknown = 0, One = 1, Many = 2 }

	public enum ErrorCode { None = 0, EmptySyntax = 1, SyntaxError = 2 }

	public struct CPoint
	{
		public CPoint(double x, double y) { X = x; Y = y; }
		public double X;
		public double Y;
	}

	public struct ErrorPosition
	{
		public int line;
		public int col;
		public int pos;
	}

	public class SQLParsingException : Exception
	{
		public SQLParsingException(string message, ErrorCode errorCode, ErrorPosition errorPos) : base(message) { ErrorCode = errorCode; ErrorPos = errorPos; }
		public ErrorCode ErrorCode { get; }
		public ErrorPosition ErrorPos { get; }
	}

	public class MetadataLoadingOptions
	{
		public bool LoadSystemObjects { get; set; }
	}

	public class MetadataList : Collection<MetadataItem>
	{
		public MetadataList(MetadataItem parent) { Parent = parent; }
		public MetadataItem Parent { get; }
		protected override void InsertItem(int index, MetadataItem item) { item.Parent = Parent; base.InsertItem(index, item); }
		public MetadataList Schemas { get { return this; } }
		public MetadataList Tables { get { return this; } }
		public MetadataList Views { get { return this; } }
		public MetadataList Fields { get { return this; } }
		public MetadataList ForeignKeys { get { return this; } }
	}

	public class MetadataItem
	{
		public MetadataItem(MetadataItem parent, MetadataType type) { Parent = parent; Type = type; Items = new MetadataList(this); }
		public MetadataItem(MetadataList parent, MetadataType type) : this(parent?.Parent, type) { }
		public string Name { get; set; }
		public MetadataType Type { get; set; }
		public MetadataItem Parent { get; internal set; }
		public MetadataList Items { get; }

		private MetadataNamespace Nearest(MetadataType type)
		{
			for (var i = Parent; i != null; i = i.Parent) if (i.Type == type) return i as MetadataNamespace;
			return null;
		}
		public MetadataNamespace Database { get { return Nearest(MetadataType.Database); } }
		public MetadataNamespace Schema { get { return Nearest(MetadataType.Schema); } }

		private T Add<T>(T item, string name) where T : MetadataItem { item.Name = name; Items.Add(item); return item; }
		public MetadataNamespace AddDatabase(string name) { return Add(new MetadataNamespace(this, MetadataType.Database), name); }
		public MetadataNamespace AddSchema(string name) { return Add(new MetadataNamespace(this, MetadataType.Schema), name); }
		public MetadataObject AddTable(string name) { return Add(new MetadataObject(this, MetadataType.Table), name); }
		public MetadataObject AddView(string name) { return Add(new MetadataObject(this, MetadataType.View), name); }
		public MetadataField AddField(string name) { return Add(new MetadataField(this, MetadataType.Field), name); }

		/// <summary>The name qualified by its database and schema, quoted when the options ask for it.</summary>
		public string GetQualifiedNameSQL(SQLContext context, SQLGenerationOptions options)
		{
			var parts = new List<string>();
			for (var i = this; i != null && i.Type != MetadataType.Root; i = i.Parent)
				if (!string.IsNullOrEmpty(i.Name)) parts.Insert(0, options != null && options.QuoteIdentifiers ? "[" + i.Name.Replace("]", "]]") + "]" : i.Name);
			return string.Join(".", parts);
		}
	}

	public class MetadataNamespace : MetadataItem
	{
		public MetadataNamespace(MetadataItem parent, MetadataType type) : base(parent, type) { }
		public MetadataNamespace(MetadataList parent, MetadataType type) : base(parent, type) { }
	}

	public class MetadataObject : MetadataItem
	{
		public MetadataObject(MetadataItem parent, MetadataType type) : base(parent, type) { }
		public MetadataObject(MetadataList parent, MetadataType type) : base(parent, type) { }
	}

	public class MetadataField : MetadataItem
	{
		public MetadataField(MetadataItem parent, MetadataType type) : base(parent, type) { }
		public MetadataField(MetadataList parent, MetadataType type) : base(parent, type) { }
		public string FieldTypeName { get; set; }
		public DbType FieldType { get; set; }
		public bool Nullable { get; set; }
		public bool PrimaryKey { get; set; }
		public int Size { get; set; }
		public int Precision { get; set; }
		public int Scale { get; set; }
	}

	public class MetadataQualifiedName : List<KeyValuePair<string, MetadataType>>
	{
		public void Add(string name, MetadataType type) { Add(new KeyValuePair<string, MetadataType>(name, type)); }
	}

	public class MetadataForeignKey : MetadataItem
	{
		public MetadataForeignKey(MetadataList parent) : base(parent, MetadataType.ForeignKey) { }
		public MetadataForeignKeyCardinality Cardinality { get; set; }
		public MetadataForeignKeyCardinality ReferencedCardinality { get; set; }
		public List<string> Fields { get; } = new List<string>();
		public List<string> ReferencedFields { get; } = new List<string>();
		public MetadataQualifiedName ReferencedObjectName { get; } = new MetadataQualifiedName();
	}

	public delegate void ItemMetadataLoadingEventHandler(object sender, MetadataItem item, MetadataType loadTypes);

	public class MetadataContainer : MetadataNamespace
	{
		public MetadataContainer() : base((MetadataItem)null, MetadataType.Root) { }
		public event ItemMetadataLoadingEventHandler ItemMetadataLoading;

		/// <summary>Asks the handlers to load the given kinds of child items of an item.</summary>
		public void LoadItems(MetadataItem item, MetadataType loadTypes) { ItemMetadataLoading?.Invoke(this, item, loadTypes); }
		public void Clear() { Items.Clear(); }
	}

	public class MetadataStructureItem
	{
		public string Caption { get; set; }
		public string MetadataName { get; set; }
		public List<MetadataStructureItem> Items { get; } = new List<MetadataStructureItem>();
	}

	public class MetadataStructure : MetadataStructureItem
	{
		public event EventHandler Refreshed;
		public void Refresh() { Refreshed?.Invoke(this, EventArgs.Empty); }
	}

	/// <summary>Reads metadata through its connection; the Load methods add nothing unless a subclass does.</summary>
	public class BaseMetadataProvider : IDisposable
	{
		public virtual IDbConnection Connection { get; set; }

		public virtual void LoadSchemas(MetadataList schemas, MetadataLoadingOptions loadingOptions) { }
		public virtual void LoadPackages(MetadataList packages, MetadataLoadingOptions loadingOptions) { }
		public virtual void LoadObjects(MetadataList objects, MetadataLoadingOptions loadingOptions) { }
		public virtual void LoadFields(MetadataList fields, MetadataLoadingOptions loadingOptions) { }
		public virtual void LoadForeignKeys(MetadataList foreignKeys, MetadataLoadingOptions loadingOptions) { }

		protected virtual void DoConnect() { if (Connection != null && Connection.State != ConnectionState.Open) Connection.Open(); }
		protected virtual bool IsConnected() { return Connection != null && Connection.State == ConnectionState.Open; }
		protected virtual bool GetCanExecSQL() { return Connection != null; }
		public virtual bool CanCreateInternalConnection() { return false; }

		protected virtual IDataReader PrepareSQLDataset(string sql, bool schemaOnly)
		{
			if (!IsConnected()) DoConnect();
			return PrepareSQLDatasetInternalImpl(sql, schemaOnly);
		}

		/// <summary>Runs the SQL on the connection.</summary>
		protected virtual IDataReader PrepareSQLDatasetInternalImpl(string sql, bool schemaOnly)
		{
			var command = Connection.CreateCommand();
			command.CommandText = sql;
			return command.ExecuteReader(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default);
		}

		public virtual void Dispose() { }
	}

	/// <summary>
	/// These providers inherit only the empty Load methods, so they never add schemas, objects,
	/// fields or foreign keys to a list in this stub; Active Query Builder's MSSQL, PostgreSQL, OLE
	/// DB and ODBC metadata providers read that metadata from the connected database.
	/// </summary>
	public class MSSQLMetadataProvider : BaseMetadataProvider { }
	public class PostgreSQLMetadataProvider : BaseMetadataProvider { }
	public class OLEDBMetadataProvider : BaseMetadataProvider { }
	public class ODBCMetadataProvider : BaseMetadataProvider { }

	public class BaseSyntaxProvider
	{
		/// <summary>
		/// Every syntax provider here, the MySQL and PostgreSQL ones included, reports no LIMIT
		/// count or offset support in this stub; Active Query Builder's MySQL and PostgreSQL syntax
		/// providers support LIMIT, as those dialects do.
		/// </summary>
		public virtual bool IsSupportLimitCount() { return false; }
		public virtual bool IsSupportLimitOffset() { return false; }
		public bool DetectServerVersion { get; set; }
	}

	public class SQL2003SyntaxProvider : BaseSyntaxProvider { }

	public class AutoSyntaxProvider : BaseSyntaxProvider { }

	public class UniversalSyntaxProvider : BaseSyntaxProvider { }
	public class MSSQLSyntaxProvider : BaseSyntaxProvider { }
	public class MSAccessSyntaxProvider : BaseSyntaxProvider { }
	public class OracleSyntaxProvider : BaseSyntaxProvider { }
	public class MySQLSyntaxProvider : BaseSyntaxProvider { }
	public class PostgreSQLSyntaxProvider : BaseSyntaxProvider { }

	public class SQLGenerationOptions
	{
		public bool AsKeywordInExpressionAlias { get; set; }
		public bool AsKeywordInObjectAlias { get; set; }
		public bool ExpandVirtualFields { get; set; }
		public bool ExpandVirtualObjects { get; set; }
		public bool InnerKeywordInLinks { get; set; }
		public bool ObjectPrefixSkipping { get; set; }
		public bool OuterKeywordInLinks { get; set; }
		public bool QuoteIdentifiers { get; set; }
		public bool UseAltNames { get; set; }
	}

	public class SQLFormattingOptions : SQLGenerationOptions { }

	public class SQLContext
	{
		public BaseSyntaxProvider SyntaxProvider { get; set; }
		public BaseMetadataProvider MetadataProvider { get; set; }
		public MetadataContainer MetadataContainer { get; } = new MetadataContainer();
	}

	public class Parameter
	{
		public Parameter(string name) { Name = name; }
		public string Name { get; }
	}

	public class ParameterList : List<Parameter> { }

	public class SQLQuery
	{
		private string _sql = "";
		public SQLQuery(SQLContext context) { SQLContext = context; }
		public SQLContext SQLContext { get; }
		public ParameterList QueryParameters { get; } = new ParameterList();
		public string FormattedSQL { get; private set; } = "";

		/// <summary>Setting the text parses it; text that does not parse throws SQLParsingException and is not kept.</summary>
		public string SQL
		{
			get { return _sql; }
			set
			{
				// The text is parsed as T-SQL whatever SyntaxProvider the context holds in this
				// stub, so a query in another dialect can throw SQLParsingException here; Active
				// Query Builder parses by the context's syntax provider.
				if (string.IsNullOrWhiteSpace(value))
					throw new SQLParsingException("The SQL text is empty.", ErrorCode.EmptySyntax, new ErrorPosition());
				var error = SqlText.Parse(value, out var formatted, out var names);
				if (error != null)
					throw new SQLParsingException(error.Message, ErrorCode.SyntaxError, new ErrorPosition { line = error.Line, col = error.Column, pos = error.Offset });
				_sql = value;
				FormattedSQL = formatted;
				QueryParameters.Clear();
				QueryParameters.AddRange(names.Select(n => new Parameter(n)));
			}
		}
	}
}

namespace ActiveQueryBuilder.Core.SelectQuery
{
	internal static class Namespace { }
}
