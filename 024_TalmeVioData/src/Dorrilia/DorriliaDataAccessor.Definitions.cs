/*
 * Rewrites period values into the form the service expects, and holds constants used by this
 * accessor. NormalizePeriodValue accepts any object and either returns a rewritten string or hands
 * the value back untouched, so callers can pass every value through it. IQueryStateManager and
 * ActionConsts are nested in the partial DorriliaDataAccessor class. EntityTypeIndexHelper stands
 * alone; it splits entity type indexes into numbered ranges and also holds a few fixed dimension
 * identifiers.
 */
using System;
using System.Globalization;

using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.MultidimensionalQuery;

namespace TalmeVio.Data.Dorrilia
{
	public partial class DorriliaDataAccessor : HttpJsonDataAccessorBase, IMdqDataAccessor<Member, string>, ICubeDefinitionChangeDataAccessor
	{
		/// <summary>
		/// Groups the values kept across the steps of one query run: a cancel flag, the query
		/// converter, its path, and the QueryResponse whose queryID names the query. ClearState
		/// discards them together.
		/// </summary>
		public interface IQueryStateManager
		{
			bool CancelCurrentOperation { get; set; }

			IReportToTupleQueryConvertor CurrentQuery { get; set; }
			string CurrentQueryPath { get; set; }
			QueryResponse CurrentQueryResponse { get; set; }

			void ClearState();
		}

		/// <summary>
		/// Vendor media-type strings, one per action kind, each in the shape
		/// application/vnd.actions.v1.&lt;kind&gt;+json, so only the kind part varies.
		/// </summary>
		private static class ActionConsts
		{
			public const string NOTIFY = "application/vnd.actions.v1.notify+json";
			public const string WRITEBACK = "application/vnd.actions.v1.datawrite+json";
			public const string FORECAST = "application/vnd.actions.v1.forecast+json";
			public const string ASSIGN = "application/vnd.actions.v1.assign+json";
			public const string COPY_BRANCH = "application/vnd.actions.v1.copybranch+json";
			public const string ACTION_DRIVER = "application/vnd.actions.v1.actiondriver+json";
			public const string INTEGRATION = "application/vnd.actions.v1.integration+json";
			public const string NAVIGATE = "application/vnd.actions.v1.navigate+json";
			public const string WORKFLOW_TASK = "application/vnd.actions.v1.workflowtask+json";
			public const string METADATA = "application/vnd.actions.v1.metadata+json";
			public const string CORE_METADATA = "application/vnd.actions.v1.coremetadata+json";
			public const string BULK_COPY = "application/vnd.actions.v1.bulkcopy+json";
		}

		// turns a period label (e.g. "Jan 24", "Q1 FY24") or an OLE date into the form the service expects
		private object NormalizePeriodValue(object value, string periodType)
		{
			// Only non-empty strings and doubles are rewritten. Null, an empty string, any other
			// type, or a period type other than MONTH, QUARTER or HALF_YEAR falls through to the
			// final return unchanged.
			if (value is string text && text.Length > 0)
			{
				switch (periodType)
				{
					case "MONTH":
					{
						// A month label needs a space between month and year; without one, the
						// break leaves the switch and the original value is returned.
						int space = text.IndexOf(' ');
						if (space == -1)
						{
							break;
						}

						string month = text.Substring(0, space);
						string year = text.Substring(space + 1);

						// The month token is matched case-insensitively against the current
						// culture's abbreviated names, so the accepted spellings follow
						// CurrentCulture. The zero-based index plus one, padded to two digits,
						// gives the month: index 0 becomes "01" and index 11 becomes "12".
						int monthIndex = Array.FindIndex(
							CurrentCulture.DateTimeFormat.AbbreviatedMonthNames,
							name => string.Equals(name, month, StringComparison.CurrentCultureIgnoreCase));
						// When no abbreviation matches, the month token stays as typed, so "Foo
						// 24" comes out as "2024-Foo" instead of failing.
						if (monthIndex != -1)
						{
							month = (monthIndex + 1).ToString("00");
						}

						// The two-digit year cutoff is 100; a parsed year
						// below it gets 2000 added, so "Jan 24" becomes "2024-01". A year at or
						// above it, or one that fails to parse, is kept as it stands.
						if (int.TryParse(year, out int yearNumber) && yearNumber < 100)
						{
							yearNumber += 2000;
							year = yearNumber.ToString(CultureInfo.InvariantCulture);
						}

						// A year that did not parse is kept verbatim, so "Jan FY24" yields
						// "FY24-01".
						return year + "-" + month;
					}
					case "QUARTER":
					case "HALF_YEAR":
					{
						// Both period types share one path and differ only in the leading letter.
						// That letter is compared case-sensitively, so "q1 FY24" is not rewritten.
						char prefix = periodType == "QUARTER" ? 'Q' : 'H';
						if (text[0] == prefix)
						{
							int space = text.IndexOf(' ');
							if (space != -1)
							{
								// Swaps the two parts around the first space, so "Q1 FY24" becomes
								// "FY24Q1" and "H2 FY24" becomes "FY24H2". With no space, the
								// value falls through unchanged.
								return text.Substring(space + 1) + text.Substring(0, space);
							}
						}
						break;
					}
				}
			}
			else if (value is double oaDate)
			{
				// A double is read as an OLE Automation date and formatted as year-month with the
				// invariant culture, so CurrentCulture does not affect it. The period type is
				// ignored here, and a value outside the OLE date range makes FromOADate throw.
				return DateTime.FromOADate(oaDate).ToString("yyyy-MM", CultureInfo.InvariantCulture);
			}

			return value;
		}
	}

	public static class EntityTypeIndexHelper
	{
		public const int SYSTEM_ENTITY_TYPE_INDEX = 1;
		public const int WORKSPACE_ENTITY_TYPE_INDEX = 2;
		public const int MODEL_ENTITY_TYPE_INDEX = 3;

		private const int STATIC_ENTITY_TYPE_INDEX_START = 4;
		private const int STATIC_ENTITY_TYPE_INDEX_END = 99;

		/// <summary>
		/// Both bounds are inclusive, so 4 and 99 count as static while 3 and 100 do not. For
		/// example, TIME_ENTITY_TYPE_INDEX (5) is static and MODULE_ENTITY_TYPE_INDEX (102) is not.
		/// </summary>
		public static bool IsStaticEntityType(int entityTypeIndex) => STATIC_ENTITY_TYPE_INDEX_START <= entityTypeIndex && entityTypeIndex <= STATIC_ENTITY_TYPE_INDEX_END;

		/// <summary>
		/// The constants from 4 to 37 all sit inside the static range, so a new one here must stay
		/// at or below 99 to keep passing IsStaticEntityType.
		/// </summary>
		public const int SYSTEM_PROPERTY_ENTITY_TYPE_INDEX = 4;
		public const int TIME_ENTITY_TYPE_INDEX = 5;
		public const int PERIOD_MAPPING_ENTITY_TYPE_INDEX = 6;
		public const int ACCOUNT_TYPE_ENTITY_TYPE_INDEX = 7;
		public const int WORKFLOW_STATUS_ENTITY_TYPE_INDEX = 8;
		public const int MODEL_ENTITY_ENTITY_TYPE_INDEX = 9;
		public const int SUMMARY_METHOD_ENTITY_TYPE_INDEX = 10;
		public const int LINE_ITEM_FORMULA_SCOPE_ENTITY_TYPE_INDEX = 11;
		public const int GRID_LABEL_STYLE_ENTITY_TYPE_INDEX = 12;
		public const int PERIOD_TYPE_ENTITY_TYPE_INDEX = 13;
		public const int FUNCTIONAL_AREA_CATEGORY_ENTITY_TYPE_INDEX = 14;
		public const int HIERARCHY_CATEGORY_ENTITY_TYPE_INDEX = 15;
		public const int VERSION_SELECTION_ENTITY_TYPE_INDEX = 16;
		public const int ACCESS_LEVEL_ENTITY_TYPE_INDEX = 17;
		public const int SYSTEM_AXIS_ENTITY_TYPE_INDEX = 18;
		public const int BUILT_IN_MODEL_ROLE_ENTITY_TYPE_INDEX = 19;
		public const int SYSTEM_AXIS_IDENTIFIER_ENTITY_TYPE_INDEX = 20;
		public const int BALANCES_METHOD_ENTITY_TYPE_INDEX = 21;
		public const int CURRENCY_ENTITY_TYPE_INDEX = 22;
		public const int FISCAL_YEAR_END_TYPE_ENTITY_TYPE_INDEX = 23;
		public const int QUARTERLY_WEEK_GROUPING_ENTITY_TYPE_INDEX = 24;
		public const int CALENDAR_TYPE_ENTITY_TYPE_INDEX = 25;
		public const int WEEK_FORMAT_ENTITY_TYPE_INDEX = 26;
		public const int LINE_ITEM_SUBSET_CATEGORY_ENTITY_TYPE_INDEX = 27;
		public const int TIME_SUMMARY_METHOD_ENTITY_TYPE_INDEX = 28;
		public const int BUILT_IN_DATE_ENTITY_TYPE_INDEX = 29;
		public const int VERSION_TIME_SUBSET_ENTITY_TYPE_INDEX = 30;
		public const int ACTION_GROUPING_ENTITY_TYPE_INDEX = 31;
		public const int MODULE_BREAKBACK_OPTION_ENTITY_TYPE_INDEX = 32;
		public const int CONTENT_GROUPING_ENTITY_TYPE_INDEX = 33;
		public const int SHOW_CONTENT_OPTION_ENTITY_TYPE_INDEX = 34;
		public const int UNMAPPED_REMOTE_MODEL_ENTITY_TYPE_INDEX = 35;
		public const int TIME_SCALE_ENTITY_TYPE_INDEX = 36;
		public const int MODULE_USERS_LIST_OPTION_ENTITY_TYPE_INDEX = 37;

		/// <summary>
		/// The start marker and ENTITY_TYPE_ENTITY_TYPE_INDEX share the value 100, so the first
		/// index of this block is also its start.
		/// </summary>
		public const int SYSTEM_ENTITY_TYPE_INDEX_START = 100;
		public const int ENTITY_TYPE_ENTITY_TYPE_INDEX = 100;
		public const int HIERARCHY_ENTITY_TYPE_INDEX = 101;
		public const int MODULE_ENTITY_TYPE_INDEX = 102;
		/// <summary>
		/// Referencing an Obsolete constant gives a build warning, not an error, because none of
		/// these attributes sets the error flag.
		/// </summary>
		[Obsolete]
		public const int TABLE_ENTITY_TYPE_INDEX = 103;
		[Obsolete("No longer used")]
		public const int ACCOUNT_QUALIFIER_ENTITY_TYPE_INDEX = 104;
		public const int CURRENCY_QUALIFIER_ENTITY_TYPE_INDEX = 105;
		[Obsolete("No longer used")]
		public const int TREATMENT_ENTITY_TYPE_INDEX = 106;
		public const int VERSION_ENTITY_TYPE_INDEX = 107;
		public const int FUNCTIONAL_AREA_ENTITY_TYPE_INDEX = 108;
		public const int HIERARCHY_SUBSET_ENTITY_TYPE_INDEX = 109;
		public const int CUSTOM_MODEL_ROLE_ENTITY_TYPE_INDEX = 110;
		public const int USER_ENTITY_TYPE_INDEX = 111;
		public const int IMPORT_ENTITY_TYPE_INDEX = 112;
		public const int IMPORT_DATA_SOURCE_ENTITY_TYPE_INDEX = 113;
		public const int LINE_ITEM_SUBSET_ENTITY_TYPE_INDEX = 114;
		public const int DASHBOARD_ENTITY_TYPE_INDEX = 115;
		public const int EXPORT_ENTITY_TYPE_INDEX = 116;
		public const int SAVED_ACTION_ENTITY_TYPE_INDEX = 117;
		public const int PROCESS_ENTITY_TYPE_INDEX = 118;
		public const int DASHBOARDS_AXIS_ENTITY_TYPE_INDEX = 119;
		public const int CONTENT_HEADING_ENTITY_TYPE_INDEX = 120;
		public const int TIME_SCALE_HIERARCHY_ENTITY_TYPE_INDEX = 121;
		public const int REMOTE_MODEL_ENTITY_TYPE_INDEX = 122;
		public const int TIME_RANGE_ENTITY_TYPE_INDEX = 123;
		public const int COLOR_PALETTES_ENTITY_TYPE_INDEX = 124;
		public const int MODEL_SYNC_PROPERTIES_ENTITY_TYPE_INDEX = 125;
		public const int USER_HIERARCHY_PROPERTY_ENTITY_TYPE_INDEX = 126;
		public const int TAG_ENTITY_TYPE_INDEX = 127;

		public const int CUSTOM_ENTITY_TYPE_INDEX_START = 200;

		/// <summary>
		/// These identifiers exceed the int range, so they are declared long; narrowing one to int
		/// would need an explicit cast and would overflow.
		/// </summary>
		public const long LINE_ITEM_DIMENSION_ID = 20000000012L;
		public const long TIME_DIMENSION_ID = 20000000003L;
		public const long TIME_WITH_BROUGHT_FORWARD_PERIOD_DIMENSION_ID = 20000000004L;
		public const long VERSIONS_DIMENSION_ID = 20000000020L;
	}
}
