/*
 * Turns a DateTime into a display value for one date part (year, quarter, month, weekday or date)
 * and, for text parts, a numeric sort key so labels order by calendar rather than alphabetically.
 * GetCalculationPart picks a private helper by calculation type. The helpers share the culture
 * given to the constructor for month names, day names, first day of week and short date pattern.
 * Non-DateTime input is passed through unchanged by helpers without a sort key, and becomes DBNull
 * for both outputs in helpers with one. HasSortValue names the same five types whose helpers
 * compute a sort key.
 */
using System;
using System.Globalization;
using TalmeVio.Data.Relational;
using TalmeVio.Data.PivotTable.Comparers;

namespace TalmeVio.Data.PivotDefinition
{
    public class DataExtractHelper
    {
        /// <summary>
        /// Current Culture Info
        /// </summary>
        public CultureInfo CurrentCulture { get; private set; }

        /// <summary>
        /// Constructor Method
        /// </summary>
        /// <param name="currentCulture"></param>
        public DataExtractHelper(CultureInfo currentCulture)
        {
            CurrentCulture = currentCulture;
        }

        /// <summary>
        /// Method to get a calculation part with ability to provide a calculated sort value.
        /// </summary>
        /// <param name="calcType"></param>
        /// <param name="val"></param>
        /// <param name="sortVal"></param>
        /// <returns></returns>
        public object GetCalculationPart(CalculationTypes calcType, object val, out object sortVal)
        {
            // Year, QuarterName and MonthNumber set sortVal to null here; every other listed type
            // gets its sortVal from its helper. Any value not listed, including None, throws.
            switch (calcType)
            {
                case CalculationTypes.Year:
                    sortVal = null;
                    return GetYear(val);
                case CalculationTypes.QuarterName:
                    sortVal = null;
                    return GetQuarter(val);
                case CalculationTypes.QuarterAndYearName:
                    return (GetQuarterAndYear(val, out sortVal));
                case CalculationTypes.MonthNumber:
                    sortVal = null;
                    return GetMonthNumber(val);
                case CalculationTypes.MonthName:
                    return GetMonthName(val, out sortVal);
                case CalculationTypes.MonthAndYearName:
                    return GetMonthNameAndYear(val, out sortVal);
                case CalculationTypes.WeekdayName:
                    return GetWeekDay(val, out sortVal);
                case CalculationTypes.DateName:
                    return GetDate(val, out sortVal);
                default:
                    throw new NotImplementedException("Invalid CalculationTypes.");
            }
        }

        #region Private Calculation Methods

        private object GetYear(object val)
        {
            if (val is DateTime dt)
            {
                return dt.Year;
            }
            return val;
        }
        private object GetQuarter(object val)
        {
            if (val is DateTime dt)
            {
                // Integer division groups months in threes, e.g. August: (8 - 1) / 3 + 1 = 3,
                // giving "Q3".
                int quarter = (dt.Month - 1) / 3 + 1;
                return "Q" + quarter.ToString();
            }
            return val;
        }
        private object GetQuarterAndYear(object val, out object sortVal)
        {
            object retVal;
            if (val is DateTime dt)
            {
                int year = dt.Year;
                int quarter = (dt.Month - 1) / 3 + 1;
                retVal = "Q" + quarter + " " + year;
                // year * 100 + quarter sorts by year first and then quarter: year 2020 quarter 3
                // gives 202003, which sorts below year 2021 quarter 1 at 202101.
                sortVal = year * 100 + quarter;
            }
            else
            {
                // Both the label and the sort key become DBNull, so rows without a date still get
                // a value for both outputs.
                retVal = sortVal = DBNull.Value;
            }
            return retVal;
        }
        private object GetMonthNumber(object val)
        {
            if (val is DateTime dt)
            {
                return dt.Month;
            }
            return val;
        }
        private object GetMonthName(object val, out object sortVal)
        {
            object retVal = null;
            if (val is DateTime dt)
            {
                int month = dt.Month;
                retVal = CurrentCulture.DateTimeFormat.GetMonthName(month);
                // The month number 1 to 12 is the sort key, so month names follow calendar order
                // and not alphabetical order.
                sortVal = month;
            }
            else
            {
                retVal = sortVal = DBNull.Value;
            }
            return retVal;
        }
        private object GetMonthNameAndYear(object val, out object sortVal)
        {
            object retVal;
            if (val is DateTime dt)
            {
                int year = dt.Year;
                int month = dt.Month;
                retVal = CurrentCulture.DateTimeFormat.GetMonthName(month) + " " + year;
                // Same layout as the quarter key: year 2020 month 11 gives 202011, which sorts
                // after 202009 and before 202101.
                sortVal = year * 100 + month;
            }
            else
            {
                retVal = sortVal = DBNull.Value;
            }
            return retVal;
        }
        private object GetWeekDay(object val, out object sortVal)
        {
            object retVal;
            if (val is DateTime dt)
            {
                DayOfWeek dayOfWeek = dt.DayOfWeek;
                retVal = CurrentCulture.DateTimeFormat.GetDayName(dayOfWeek);
                // DayOfWeekComparer.Rank works out the key from the culture's first day of week,
                // so weekday order depends on the culture given to the constructor.
                sortVal = DayOfWeekComparer.Rank(CurrentCulture.DateTimeFormat.FirstDayOfWeek, dayOfWeek);
            }
            else
            {
                retVal = sortVal = DBNull.Value;
            }
            return retVal;
        }
        private object GetDate(object val, out object sortVal)
        {
            object retVal;
            if (val is DateTime dt)
            {
                int year = dt.Year;
                int month = dt.Month;
                int day = dt.Day;
                // The label follows the culture's short date pattern. The sort key is independent
                // of culture: year 2020, month 3, day 7 gives 20200307.
                retVal = dt.ToString(CurrentCulture.DateTimeFormat.ShortDatePattern, CurrentCulture);
                sortVal = year * 10000 + month * 100 + day;
            }
            else
            {
                retVal = sortVal = DBNull.Value;
            }
            return retVal;
        }
        #endregion

        /// <summary>
        /// Test if the CalculationType has a Sort Value.
        /// </summary>
        /// <param name="calcType"></param>
        /// <returns></returns>
        public static bool HasSortValue(CalculationTypes calcType)
        {
            // Must list exactly the types whose helpers assign a sort key in GetCalculationPart. A
            // new sorted type needs a change in both places.
            return calcType == CalculationTypes.QuarterAndYearName || 
                   calcType == CalculationTypes.MonthName ||
                   calcType == CalculationTypes.MonthAndYearName ||
                   calcType == CalculationTypes.WeekdayName ||
                   calcType == CalculationTypes.DateName;
        }
    }
}
