/*
 * Returns the date, with time dropped, of the nearest startOfWeek day on or before dt. For
 * example, Sunday with a Monday start goes back six days.
 */
namespace TalmeVio
{
    using System;

    public static class DateTimeExtensions
    {
        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek startOfWeek)
        {
            int diff = dt.DayOfWeek - startOfWeek;
            if (diff < 0)
            {
                diff += 7;
            }

            return dt.AddDays(-1 * diff).Date;
        }
    }
}
