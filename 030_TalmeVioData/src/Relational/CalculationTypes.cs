/*
 * Kinds of date-derived calculated columns. The leading zeros are plain decimal in C#, not octal,
 * so 00010 is ten and 00012 is twelve.
 */
namespace TalmeVio.Data.Relational
{
    public enum CalculationTypes
    {
        None = 0,
        Year = 00001,
        QuarterName = 00002,
        MonthNumber = 00003,
        WeekdayName = 00004,
        MonthName = 00005,
        MonthAndYearName = 00006,
        QuarterAndYearName = 00007,
        WeekdayNumber = 00008,
        QuarterNumber = 00009,
        MonthAndYearNumber = 00010,
        QuarterAndYearNumber = 00011,
        DateNumber = 00012,
        DateName = 00013,
        DayNumber = 00014,
        /// <summary>
        /// From here the members have no explicit values, so they continue from DayNumber's 14:
        /// this one is 15, and CurrentYearTotalYears is 21.
        /// </summary>
        CurrentMonthMonthQuarterYear,
        CurrentQuarterAddMonthsAndDays,
        CurrentQuarterQuarterYear,
        CurrentYearAddYears,
        CurrentYearAdjustAddQuarters,
        CurrentYearAdjustQuarterYear,
        CurrentYearTotalYears
    }
}
