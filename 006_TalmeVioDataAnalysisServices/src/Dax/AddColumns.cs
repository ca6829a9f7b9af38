using System.Collections.Generic;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	/// <summary>
	/// Defines the DAX ADDCOLUMNS function
	/// </summary>
	internal class AddColumns : TableExpression, IAliasedColumns
	{
		internal AddColumns(Query query) : base(query)
		{
			this.AliasedColumns = new List<AliasedColumnExpression>();
		}

		public TableExpression Table { get; set; }
		public List<AliasedColumnExpression> AliasedColumns { get; private set; }

		protected override void WriteExpression(StringBuilder sbDax)
		{
			// ADDCOLUMNS needs at least one column, so with none the table is written on its own.
			if (this.AliasedColumns.Count == 0)
			{
				Table.WriteDax(sbDax);
				return;
			}

			Extensions.MakeAliasesUnique(this);

			sbDax.Append(" AddColumns(");
			Table.WriteDax(sbDax);
			foreach (var col in this.AliasedColumns)
			{
				sbDax.Append(", ");
				WriteColumn(col, sbDax);
			}
			sbDax.Append(" )");
		}

		protected virtual void WriteColumn(AliasedColumnExpression col, StringBuilder sbDax)
		{
			col.WriteAliasAndDax(sbDax);
		}
	}

	/// <summary>
	/// ADDCOLUMNS whose columns are evaluated in the filter context of the SUMMARIZECOLUMNS
	/// filters they share.
	/// </summary>
	internal class AddColumnsWithCalculate : AddColumns
	{
		internal AddColumnsWithCalculate(Query query) : base(query)
		{
		}

		public List<DaxExpression> Filters { get; set; }

		protected override void WriteColumn(AliasedColumnExpression col, StringBuilder sbDax)
		{
			AliasedColumnExpression.WriteAliasAndDaxWithFilterContext(m_Query, col, Filters, sbDax);
		}
	}
}
