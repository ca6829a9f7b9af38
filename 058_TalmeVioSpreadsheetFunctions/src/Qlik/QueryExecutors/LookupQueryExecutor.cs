/*
 * Adapts the shared tabular-report lookup executor for Qlik. A WITH member that carries an MDX
 * expression becomes a calculated measure column. Member captions are parsed as numbers or dates
 * with the invariant culture, and anything that does not parse falls back to the base conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.Common.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.Qlik.QueryExecutors
{
	class LookupQueryExecutor : TalmeVio.SpreadsheetFunctions.Common.QueryExecutors.LookupQueryExecutorByTabularReport
	{
		public LookupQueryExecutor(LookupQuery query) : base(query)
		{ }

		protected override MeasureColumn CreateMeasureColumn(DataEngine dataEngine, TalmeVio.Data.Connection conn, Dictionary<string, string>[] measCols, string measure, List<WithMember> measWithMems)
		{
			// Takes the first WITH member whose unique name equals the measure. A null list leaves
			// measwm null, so the base implementation is used. WithMember is a value type here,
			// which is why .Value follows the null check.
			var measwm = measWithMems?.FirstOrDefault(m => m.UniqueName == measure);

			if (measwm?.Mdx != null)
			{
				return new CalculatedMeasure(null, measwm.Value.Mdx, measwm.Value.Caption);
			}

			return base.CreateMeasureColumn(dataEngine, conn, measCols, measure, measWithMems);
		}

		protected override object MemberCaptionToObject(string memName, DataTypes dt)
		{
			switch (dt)
			{
				case DataTypes.Numeric:
					// NumberStyles.Any accepts thousands separators, currency symbols and
					// exponents, so "1,234.5" parses to 1234.5. A parse failure breaks out of the
					// switch and goes to the base conversion.
					if (double.TryParse(memName, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var num))
						return num;
					break;

				case DataTypes.DateTime:
					// The date is parsed with DateTimeStyles.None; a caption that does not parse
					// also falls through to the base conversion.
					if (DateTime.TryParse(memName, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
						return date;
					break;
			}

			return base.MemberCaptionToObject(memName, dt);
		}
	}
}
