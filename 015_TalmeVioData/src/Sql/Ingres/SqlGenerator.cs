using System.Diagnostics;
using System.Globalization;
using TalmeVio.Data.Relational;
namespace TalmeVio.Data.Sql.Ingres
{
	/// <summary>
	/// This class is responsible for generating SQL to retrieve data from Ingres databases.
	/// </summary>
	internal class SqlGenerator : TalmeVio.Data.Relational.SqlGenerator
	{
		/// <summary>
		/// Constructs a new SqlGenerator
		/// </summary>
		public SqlGenerator(CultureInfo currentCulture)
			: base(currentCulture)
		{ }

		/// <summary>
		/// Translates a "top n records" request into the appropriate SQL.
		/// </summary>
		/// <param name="limit">The number of records to return, or NULL otherwise</param>
		/// <returns>The string representing the SQL clause to be appended to the select (immediately after the "select" keyword), or NULL</returns>
		protected override string GetSelectLimitCommand(int? limit)
		{
			// A limit of 5 yields "Top 5", which goes straight after the select keyword. The
			// invariant culture keeps the digits free of culture-specific formatting.
			return limit.HasValue ? "Top " + limit.Value.ToString(CultureInfo.InvariantCulture) : null;
		}
		/// <summary>
		/// Translate a "top n records" request into a complimentary clause that will be placed after the predicates
		/// N.B. We do not use this for Ingres.
		/// </summary>
		/// <param name="limit">The number of records to return, or NULL otherwise</param>
		/// <returns>The string representing the SQL clause to be appended to the select (after the query body), or NULL</returns>
		protected override string GetLimitCommand(int? limit)
		{
			// Always null, so the limit is only ever expressed through the select prefix and never
			// appears twice.
			return null;
		}

		/// <summary>
		/// Add a level of escaping around a field, to preserve any embedded special characters
		/// </summary>
		/// <param name="field">The field to escape</param>
		/// <returns>The escaped field name</returns>
		public override string EscapeField(string field)
		{
			Debug.Assert(field != null);
			// Wraps the name in double quotes as is. Embedded double quotes are not doubled.
			return '\"' + field + '\"';
		}

		/// <summary>
		/// The Ingres driver requires the procedure parameters to be wrapped in parentheses
		/// </summary>
		protected override bool ExecuteProcedureRequiresParens
		{
			// Tells the base generator to put the procedure arguments inside parentheses.
			get { return true; }
		}
	}
}
