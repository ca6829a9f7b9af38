/*
 * Writes a table expression, then an Order By clause when there are columns to order. Aliased and
 * measure columns are written without a table name, and all others are qualified.
 */
using System.Collections.Generic;
using System.Text;
using TalmeVio.Data.Cache;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	class OrderBy : TableExpression
	{
		internal OrderBy(Query query) : base(query)
		{
		}

		//Inheriting the functionality of table uses the below table
		public TableExpression Table{get;set;}

		//Hierarciacally Ordered Columns
		public List<QueryColumn> OrderByColumns { get; set; }

		protected override void WriteExpression(StringBuilder sbDax)
		{
			Table.WriteDax(sbDax);
			if (OrderByColumns.Count>0)
			{
				sbDax.Append(" Order By ");
				string Comma = null;
				foreach (QueryColumn c in DeDupeColumns(OrderByColumns))
				{
					sbDax.Append(Comma);
					c.DaxColumn.WriteDax(sbDax, IncludeTableName(c));
					// Ascending is the DAX default, so only descending columns get a suffix.
					if (!c.DaxColumn.SortAscending)
						sbDax.Append(" desc");
					Comma = ", ";
				}
			}
		}

		/// <summary>
		/// Compares columns by their written DAX text using the column unique-name comparer. The
		/// first occurrence is kept, along with its sort direction, and later repeats are dropped.
		/// </summary>
		static List<QueryColumn> DeDupeColumns(List<QueryColumn> cols)
		{
			var validCols = new List<QueryColumn>();
			var seen = new HashSet<string>((IEqualityComparer<string>)ApplicationCache.GetUniqueNameComparer(ConnectionType.Unknown, Access.Schemas.Columns));
			foreach (QueryColumn col in cols)
			{
				var sb = new StringBuilder(50);
				col.DaxColumn.WriteDax(sb, IncludeTableName(col));
				string str = sb.ToString();
				if (seen.Add(str))
					validCols.Add(col);
			}
			return validCols;
		}

		static bool IncludeTableName(QueryColumn col)
		{
			return !((col.DaxColumn is AliasedColumnExpression) || (col.DaxColumn is MeasureColumnExpression));
		}
	}
}
