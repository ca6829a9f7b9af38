using System.Collections.Generic;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	/// <summary>
	/// An output column of ROW, ADDCOLUMNS, SELECTCOLUMNS or SUMMARIZE: written there as
	/// "Alias", expression. Used as a column elsewhere it is the reference [Alias] when
	/// CanUseAlias, else the expression itself.
	/// </summary>
	class AliasedColumnExpression : ColumnExpression
	{
		internal AliasedColumnExpression(Query query) : base(query)
		{
		}

		public bool CanUseAlias { get; set; }

		public string Alias { get; set; }

		public ColumnExpression Column { get; set; }

		internal override ColumnExpression GetLineageColumn()
		{
			return Column.GetLineageColumn();
		}

		protected override void WriteExpression(StringBuilder sbDax, bool IncludeTableName)
		{
			if (CanUseAlias)
				sbDax.Append("[" + Alias.Replace("]", "]]") + "]");
			else
				Column.WriteDax(sbDax, IncludeTableName);
		}

		internal void WriteAliasAndDax(StringBuilder sbDax)
		{
			sbDax.Append(DataAccessorBase.ToDaxString(Alias) + ", ");
			Column.WriteDax(sbDax);
		}

		/// <summary>
		/// Writes the column inside Calculate with the given filters, so that it is evaluated in
		/// their context; with no filters it is written as it stands.
		/// </summary>
		internal static void WriteAliasAndDaxWithFilterContext(Query query, AliasedColumnExpression col, List<DaxExpression> filters, StringBuilder sbDax)
		{
			if (filters == null || filters.Count == 0)
			{
				col.WriteAliasAndDax(sbDax);
				return;
			}
			var calc = new Calculate(query) { Column = col.Column };
			calc.Filters.AddRange(filters);
			sbDax.Append(DataAccessorBase.ToDaxString(col.Alias) + ", ");
			calc.WriteDax(sbDax);
		}
	}
}
