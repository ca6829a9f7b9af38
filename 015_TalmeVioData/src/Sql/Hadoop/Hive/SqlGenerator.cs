/*
 * Adapts SQL generation for Hive. The row limit becomes a trailing "Limit n" clause and never a
 * select prefix, identifiers are wrapped in backticks, and subselects use the alias prefix
 * xl3_table_alias__.
 */
using System.Globalization;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Sql.Hadoop.Hive
{
	public class SqlGenerator : TalmeVio.Data.Relational.SqlGenerator
	{
		// Note we need to to add backtick quoting e.g. `<name>`

		public SqlGenerator(CultureInfo currentCulture)
			: base(currentCulture)
		{ }

		protected override string SubSelectPrefix
		{
			get { return "xl3_table_alias__"; }
		}

		protected override string GetSelectLimitCommand(int? limit)
		{
			return null;
		}

		protected override string GetLimitCommand(int? limit)
		{
			return limit.HasValue ? "Limit " + limit.Value.ToString(CultureInfo.InvariantCulture) : null;
		}

		public override string EscapeField(string field)
		{
			return '`' + field + '`';
		}

	}
}
