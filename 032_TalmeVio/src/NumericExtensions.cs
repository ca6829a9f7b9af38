using System;
using System.Diagnostics.CodeAnalysis;

namespace TalmeVio {
    /// <summary>
    /// Range checks here are inclusive at both ends, and when low exceeds high Between is false for
    /// every value while Clamp returns high for any value above low.
    /// </summary>
    public static class NumericExtensions {
        #region Between

        /// <summary>
        /// Determines whether the specified val is between low and high inclusive.
        /// </summary>
        /// <param name="num">The num.</param>
        /// <param name="low">The low.</param>
        /// <param name="high">The high.</param>
        /// <returns></returns>
        public static bool Between(this double num, double low, double high)
        {
            // Any comparison with NaN is false, so a NaN num or bound never counts as in range.
            return (num >= low) && (num <= high);
        }

        /// <summary>
        /// Determines whether the specified val is between low and high inclusive.
        /// </summary>
        /// <param name="num">The num.</param>
        /// <param name="low">The low.</param>
        /// <param name="high">The high.</param>
        /// <returns></returns>
        public static bool Between(this int num, int low, int high)
        {
            // !(num > high) is the same as num <= high for integers, so 5.Between(1, 5) is true.
            return (num >= low) && !(num > high);
        }

        /// <summary>
        /// Determines whether the specified val is between low and high
        /// inclusive.
        /// </summary>
        /// <param name="num">The num.</param>
        /// <param name="low">The low.</param>
        /// <param name="high">The high.</param>
        /// <returns></returns>
        public static bool Between(this float num, float low, float high)
        {
            return (num >= low) && (num <= high);
        }

        /// <summary>
        /// Determines whether the specified val is between low and high
        /// inclusive.
        /// </summary>
        /// <param name="num">The num.</param>
        /// <param name="low">The low.</param>
        /// <param name="high">The high.</param>
        /// <returns></returns>
        public static bool Between(this long num, long low, long high)
        {
            return (num >= low) && !(num > high);
        }

        /// <summary>
        /// Determines whether the specified val is between low and high
        /// inclusive.
        /// </summary>
        /// <param name="num">The num.</param>
        /// <param name="low">The low.</param>
        /// <param name="high">The high.</param>
        /// <returns></returns>
        public static bool Between(this decimal num, decimal low, decimal high)
        {
            return (num >= low) && (num <= high);
        }

        #endregion

        #region Clamp

        /// <summary>
        /// Clamps the specified val between low and high.
        /// </summary>
        /// <param name="num">The num.</param>
        /// <param name="low">The low.</param>
        /// <param name="high">The high.</param>
        /// <returns></returns>
        public static double Clamp(this double num, double low, double high)
        {
            // The low test runs first, so with low 10 and high 5 an input of 7 returns high (5)
            // and an input of 3 returns low (10).
            if (num < low) return low;
            if (num > high) return high;
            // A NaN num fails both tests and is returned as NaN.
            return num;
        }

        /// <summary>
        /// Clamps the specified val between low and high.
        /// </summary>
        /// <param name="num">The num.</param>
        /// <param name="low">The low.</param>
        /// <param name="high">The high.</param>
        /// <returns></returns>
        public static int Clamp(this int num, int low, int high)
        {
            if (num < low) return low;
            if (num > high) return high;
            return num;
        }

        /// <summary>
        /// Clamps the specified val between low and high.
        /// </summary>
        /// <param name="num">The num.</param>
        /// <param name="low">The low.</param>
        /// <param name="high">The high.</param>
        /// <returns></returns>
        public static float Clamp(this float num, float low, float high)
        {
            if (num < low) return low;
            if (num > high) return high;
            return num;
        }

        /// <summary>
        /// Clamps the specified val between low and high.
        /// </summary>
        /// <param name="num">The num.</param>
        /// <param name="low">The low.</param>
        /// <param name="high">The high.</param>
        /// <returns></returns>
        public static long Clamp(this long num, long low, long high)
        {
            if (num < low) return low;
            if (num > high) return high;
            return num;
        }

        /// <summary>
        /// Clamps the specified val between low and high.
        /// </summary>
        /// <param name="num">The num.</param>
        /// <param name="low">The low.</param>
        /// <param name="high">The high.</param>
        /// <returns></returns>
        public static decimal Clamp(this decimal num, decimal low, decimal high)
        {
            if (num < low) return low;
            if (num > high) return high;
            return num;
        }

        #endregion

        #region Comparison

        /// <summary>
        /// Comparisons the specified value.
        /// </summary>
        /// <param name="op">The op.</param>
        /// <param name="value">The value.</param>
        /// <param name="compareTo">The compare to.</param>
        /// <returns>if comparison is true otherwise false</returns>
        public static bool Compare(this ComparisonOperators op, double value, double compareTo) {
            // Between and NotBetween need a second bound this overload does not take, so they fall
            // through to false with None and unknown values.
            switch(op) {
                case ComparisonOperators.None:
                    return false;
                case ComparisonOperators.EqualTo:
                    return value == compareTo;
                case ComparisonOperators.LessThan:
                    return value < compareTo;
                case ComparisonOperators.GreaterThan:
                    return value > compareTo;
                case ComparisonOperators.LessThanOrEqualTo:
                    return value <= compareTo;
                case ComparisonOperators.GreaterThanOrEqualTo:
                    return value >= compareTo;
                case ComparisonOperators.NotEqualTo:
                    // Written as a negated equality, so a NaN value makes NotEqualTo true while
                    // every other operator gives false.
                    return !(value == compareTo);
                case ComparisonOperators.Between:
                case ComparisonOperators.NotBetween:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gets the predicate.
        /// </summary>
        /// <param name="op">The op.</param>
        /// <param name="compareTo">The compare to.</param>
        /// <param name="compareTo2">The compare to2.</param>
        /// <returns></returns>
        public static Predicate<double?> GetPredicate(
            this ComparisonOperators op, double? compareTo, double? compareTo2 = null) {
            // None shares the Equals branch here, unlike Compare, where None always yields false.
            switch(op) {
                case ComparisonOperators.None:
                case ComparisonOperators.EqualTo:
                    return d => Eq(d, compareTo);
                case ComparisonOperators.LessThan:
                    return d => Lt(d, compareTo);
                case ComparisonOperators.LessThanOrEqualTo:
                    return d => LtEq(d, compareTo);
                case ComparisonOperators.GreaterThan:
                    return d => Gt(d, compareTo);
                case ComparisonOperators.GreaterThanOrEqualTo:
                    return d => GtEq(d, compareTo);
                case ComparisonOperators.NotEqualTo:
                    return d => NEq(d, compareTo);
                case ComparisonOperators.Between:
                    return d => Bt(d, compareTo, compareTo2);
                case ComparisonOperators.NotBetween:
                    return d => NBt(d, compareTo, compareTo2);
            }

            // Reached only for enum values outside the listed cases, since every named case
            // returns.
            throw new ArgumentException("Invalid operator " + op);
        }

        private static bool Eq(double? d, double? compareTo) {
            // Lifted equality: null equals null, so Equals with a null compareTo matches only null
            // cells.
            return d == compareTo;
        }

        private static bool Lt(double? d, double? compareTo) {
            // Lifted relational operators return false when either side is null, so null cells
            // never pass ordering filters.
            return d < compareTo;
        }

        private static bool LtEq(double? d, double? compareTo) {
            return d <= compareTo;
        }

        private static bool Gt(double? d, double? compareTo) {
            return d > compareTo;
        }

        private static bool GtEq(double? d, double? compareTo) {
            return d >= compareTo;
        }

        private static bool NEq(double? d, double? compareTo) {
            // Lifted inequality is true when exactly one side is null, so NotEqualTo 5 keeps null
            // cells.
            return d != compareTo;
        }

        private static bool Bt(double? d, double? compareTo1, double? compareTo2) {
            // A missing bound becomes 0, so a null upper bound with compareTo1 = 3 tests 3..0 and
            // matches nothing.
            return d.HasValue && Between(d.Value, compareTo1 ?? 0, compareTo2 ?? 0);
        }

        private static bool NBt(double? d, double? compareTo1, double? compareTo2) {
            // The HasValue test runs before negation, so null cells fail both Between and
            // NotBetween.
            return d.HasValue && !Between(d.Value, compareTo1 ?? 0, compareTo2 ?? 0);
        }

        #endregion

        /// <summary>
        /// Determines whether the specified value is integer.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        public static bool IsInteger(this double val) {
            // The cast truncates toward zero, so 3.0 gives true and 3.5 gives false; values
            // outside the int range and NaN cast to an unspecified value and compare false.
            return val == (int)val;
        }
    }
}
