/*
 * Holds string constants used as names: one for a date table and, under Column, names for a
 * column's default and supported aggregations, units, from and to columns, segment start and end
 * columns, and interval column.
 */
using TalmeVio.Data.Access;
using System.Web;
using Newtonsoft.Json;
using TalmeVio.Resources;
using TalmeVio.Collections;

namespace TalmeVio.Data.ApplicationInsights
{
	public static class AppInsightProperties
	{
		// ReSharper disable once UnusedMember.Global
		public static class Table
		{
			public const string DateTableName = "XL3_AI_DATETABLE";
		}

		public static class Column
		{
			public const string DefaultAggregation = "XL3_AI_DEFAGG";
			public const string SupportedAggregations = "XL3_AI_SUPAGG";
			public const string Units = "XL3_AI_UNITS";
			public const string FromColumnName = "XL3_AI_FROM";
			public const string ToColumnName = "XL3_AI_TO";
			public const string SegmentStartColumnName = "XL3_AI_SEGSTART";
			public const string SegmentEndColumnName = "XL3_AI_SEGEND";
			public const string IntervalColumnName = "XL3_AI_INTERVAL";
		}
	}
}
