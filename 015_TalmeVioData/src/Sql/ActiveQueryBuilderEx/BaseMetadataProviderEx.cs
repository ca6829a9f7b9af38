using System.Data;
using ActiveQueryBuilder.Core;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Sql.ActiveQueryBuilderEx
{
	/// <summary>
	/// Metadata provider that reads through a relational accessor: InitProvider binds it to the accessor and
	/// connection, and the helpers find the table, view or schema a metadata list belongs to and run SQL on the
	/// provider's connection.
	/// </summary>
	public class BaseMetadataProviderEx : BaseMetadataProvider
	{
		protected IRelationalAccessor _accessor;
		protected RelationalConnection _connection;

		public BaseMetadataProviderEx()
		{
		}

		/// <summary>Seconds a command may run, as ADO.NET's default.</summary>
		public int CommandTimeout { get; set; } = 30;

		protected IDbConnection DbConnection { get { return Connection; } }

		public virtual void InitProvider(IRelationalAccessor accessor, RelationalConnection connection)
		{
			_accessor = accessor;
			_connection = connection;
		}

		protected void EnsureConnected()
		{
			if (!IsConnected())
				DoConnect();
		}

		/// <summary>Runs the SQL through PrepareSQLDataset and loads all its rows.</summary>
		protected DataTable GetDataTable(string sql)
		{
			var table = new DataTable();
			using (var reader = PrepareSQLDataset(sql, false))
				table.Load(reader);
			return table;
		}

		protected MetadataItem GetClosestTableOrView(MetadataList list)
		{
			return GetClosestParent(list.Parent, MetadataType.Table, MetadataType.View);
		}

		protected MetadataItem GetClosestSchema(MetadataItem item)
		{
			return GetClosestParent(item, MetadataType.Schema);
		}

		/// <summary>The item itself or its nearest parent of one of the given types; null when there is none.</summary>
		private static MetadataItem GetClosestParent(MetadataItem item, params MetadataType[] types)
		{
			for (var i = item; i != null; i = i.Parent)
				if (System.Array.IndexOf(types, i.Type) >= 0)
					return i;
			return null;
		}
	}
}
