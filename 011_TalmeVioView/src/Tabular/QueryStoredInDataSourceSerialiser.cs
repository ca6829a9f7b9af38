/*
 * Builds where-clause text for a query stored in the data source as one caption and description
 * pair per parameter. Values are formatted as display text by a DataTypeUIHelper using the
 * workbook's culture, and array values are formatted element by element.
 */
using System.Collections.Generic;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.View.Tabular
{
	/// <summary>
	/// Handles WhereClause output for queries stored in the data source
	/// </summary>
	public abstract class QueryStoredInDataSourceSerialiser : DbTableSerialiser<QueryStoredInDataSource>
	{
		private DataTypeUIHelper _ui;

		public QueryStoredInDataSourceSerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl) : base(de, book, sheet, tbl)
		{
			_ui = new DataTypeUIHelper(book.CurrentCulture);
		}

		/// <summary>
		/// Pairs follow the order of Query.Parameters.
		/// </summary>
		protected override List<System.Tuple<string, string>> GetWhereClauseText()
		{
			var list = new List<System.Tuple<string, string>>();

			foreach (var p in Query.Parameters)
			{
				list.Add(System.Tuple.Create(p.Caption, GetParameterDescription(p)));
			}

			return list;
		}

		/// <summary>
		/// A parameter without a variable passes null on. Array elements are joined with ", " and
		/// no trailing separator, so an empty array gives "".
		/// </summary>
		private string GetParameterDescription(Data.QueryStoredInDataSource.Parameter p)
		{
			var boxedValue = p.Variable?.BoxedValue;
			if (!(boxedValue is System.Array array))
			{
				return GetParameterDescription(boxedValue);
			}

			var sb = new StringBuilder();
			string comma = "";
			foreach (var value in array)
			{
				sb.Append(comma + GetParameterDescription(value));
				comma = ", ";
			}
			return sb.ToString();
		}

		private string GetParameterDescription(object value)
		{
			// Only the display form is kept; the first output is discarded.
			_ui.ToUIValue(value, out string _, out string asDisplayValue);
			return asDisplayValue;
		}
	}
}
