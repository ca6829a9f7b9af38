namespace TalmeVio.Data.Relational
{
	/// <summary>
	/// Extension methods for supporting inferring calculation information, from the calculation type.
	/// </summary>
	public static class RelationalExtensions
	{
		/// <summary>
		/// Gets the name calculation for the given numeric one, at the same level
		/// (e.g. QuarterName from QuarterNumber)
		/// </summary>
		/// <param name="calcType">Calculation type.</param>
		/// <returns></returns>
		public static CalculationTypes GetNameCalculation(this CalculationTypes calcType)
		{
			// If there's a simple corollary then simply match it
			switch (calcType)
			{
				case CalculationTypes.QuarterNumber:
					return CalculationTypes.QuarterName;
				case CalculationTypes.MonthNumber:
					return CalculationTypes.MonthName;
				case CalculationTypes.WeekdayNumber:
					return CalculationTypes.WeekdayName;
				case CalculationTypes.MonthAndYearNumber:
					return CalculationTypes.MonthAndYearName;
				case CalculationTypes.QuarterAndYearNumber:
					return CalculationTypes.QuarterAndYearName;
				case CalculationTypes.DateNumber:
					return CalculationTypes.DateName;
			}
			// Calculations with no number/name pair, such as Year, DayNumber or None, map to None.
			// Callers must treat None as "no counterpart".
			return CalculationTypes.None;
		}

		/// <summary>
		/// Gets the number calculation for the given named one, at the same level
		/// (e.g. QuarterNumber from QuarterName)
		/// </summary>
		/// <param name="calcType">Calculation type.</param>
		/// <returns></returns>
		public static CalculationTypes GetNumberCalculation(this CalculationTypes calcType)
		{
			// If there's a simple corollary then simply match it
			switch (calcType)
			{
				case CalculationTypes.QuarterName:
					return CalculationTypes.QuarterNumber;
				case CalculationTypes.MonthName:
					return CalculationTypes.MonthNumber;
				case CalculationTypes.WeekdayName:
					return CalculationTypes.WeekdayNumber;
				case CalculationTypes.MonthAndYearName:
					return CalculationTypes.MonthAndYearNumber;
				case CalculationTypes.QuarterAndYearName:
					return CalculationTypes.QuarterAndYearNumber;
				case CalculationTypes.DateName:
					return CalculationTypes.DateNumber;
			}
			// This is the exact inverse of GetNameCalculation for the six paired types. For
			// example, MonthNumber.GetNameCalculation().GetNumberCalculation() gives MonthNumber
			// again. Keep both switches in step when adding a pair.
			return CalculationTypes.None;
		}

		/// <summary>
		/// Gets the type of the calculation data.
		/// </summary>
		/// <param name="calcType">Calculation type.</param>
		/// <returns></returns>
		public static DataTypes GetCalculationDataType(this CalculationTypes calcType)
		{
			// Every number form, plus Year and DayNumber, is numeric. Every name form, None and
			// any unlisted value fall through to Other.
			switch (calcType)
			{
				case CalculationTypes.Year:
				case CalculationTypes.MonthNumber:
				case CalculationTypes.WeekdayNumber:
				case CalculationTypes.QuarterNumber:
				case CalculationTypes.MonthAndYearNumber:
				case CalculationTypes.QuarterAndYearNumber:
				case CalculationTypes.DateNumber:
				case CalculationTypes.DayNumber:
					return DataTypes.Numeric;
			}
			return DataTypes.Other;
		}
	}
}
