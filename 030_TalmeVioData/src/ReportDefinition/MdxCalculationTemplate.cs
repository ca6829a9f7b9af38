/*
 * MdxCalculationTemplate pairs a calculation kind with its MDX text, format string, a
 * report-calculation flag and a predicate over an integer level type. Every value is fixed by the
 * constructor. MdxCalculationTemplateArguments is a plain bag of settable values: measure, value
 * expression, time hierarchy, level and member, a count, and an optional aggregate.
 */
using System;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// Used during cube generation when replacing calculations in the cube.
	/// </summary>
	public class MdxCalculationTemplate
	{
		public enum Types
		{
			YearToDate,
			QuarterToDate,
			MonthToDate,
			PeriodsToDate,
			RollingAverage,
			RollingTotal,
			RunningTotal,
			RunningTotalInReport,
			OpeningValue,
			OpeningValueNonEmpty,
			ClosingValue,
			ClosingValueNonEmpty,
			PreviousPeriod,
			PreviousPeriodDelta,
			PreviousPeriodDeltaPct,
			PreviousYear,
			PreviousYearDelta,
			PreviousYearDeltaPct,
			PreviousYearToDate,
			PreviousQuarterToDate,
			PreviousMonthToDate,
			PreviousYearRollingAverage,
			PreviousYearRollingTotal,
			ChangeTimeContextFull
		};

		/// <summary>
		/// All properties have private setters, so a template cannot change after construction.
		/// </summary>
		public MdxCalculationTemplate(Types type, string mdx, string formatString, bool isReportCalculation, Predicate<int> levelType)
		{
			Type = type;
			Mdx = mdx;
			FormatString = formatString;
			IsReportCalculation = isReportCalculation;
			LevelType = levelType;
		}

		public Types Type { get; private set; }
		public string Mdx { get; private set; }
		public string FormatString { get; private set; }
		public bool IsReportCalculation { get; private set; }
		/// <summary>
		/// Callers decide which integer is tested. The predicate is stored and returned unchanged.
		/// </summary>
		public Predicate<int> LevelType { get; private set; }
	}

	public class MdxCalculationTemplateArguments
	{
		public string Measure { get; set; }
		public string ValueExpression { get; set; }
        public string TimeHierarchy { get; set; }
		public string TimeLevel { get; set; }
		public string TimeMember { get; set; }
		public int Count { get; set; }
		/// <summary>
		/// Nullable, so "no aggregate given" is distinct from every AggregateTypes value.
		/// </summary>
		public AggregateTypes? Aggregate { get; set; }
	}


}
