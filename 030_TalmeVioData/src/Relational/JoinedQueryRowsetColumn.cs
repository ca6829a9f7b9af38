/*
 * Describes a result column of a joined query, recording the Guid of the query it came from and
 * the source RowsetColumn.
 */
using System;

using TalmeVio.Data.Access;

namespace TalmeVio.Data.Relational
{
	public class JoinedQueryRowsetColumn : RowsetColumn
	{
		public Guid QueryGuid { get; set; } 
		public RowsetColumn OriginalColumn { get; private set; }

		public JoinedQueryRowsetColumn(Guid guid, RowsetColumn originalColumn, int index, string field, string caption, DataTypes dataType) 
			: base(index, field, caption, dataType, 0)
		{
			QueryGuid = guid;
			OriginalColumn = originalColumn;
		}

		/// <summary>
		/// The copy shares the same OriginalColumn instance.
		/// </summary>
		public override RowsetColumn Clone()
		{
			return new JoinedQueryRowsetColumn(QueryGuid, OriginalColumn, Index, FieldName, Caption, DataType);
		}
	}
}
