using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Extensions;
using TalmeVio.Vba;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
    /// <summary>
    /// VBA functions used in MDX
    /// </summary>
    public static class MdxVbaFunctions
    {
        /// <summary>
        /// Use the setting specified by Option Compare. If not specified, uses the default setting, which is binary.
        /// </summary>
        public const int vbUseCompareOption = -1;

        /// <summary>
        /// Perform a binary comparison.
        /// </summary>
        public const int vbBinaryCompare = 0;

        /// <summary>
        /// Perform a textual comparison.
        /// </summary>
        public const int vbTextCompare = 1;

        /// <summary>
        /// Perform a comparison based on information in your database.
        /// </summary>
        public const int vbDatabaseCompare = 2;

        /// <summary>
        /// Rounding to even.
        /// </summary>
        public const MidpointRounding RoundToEven = MidpointRounding.ToEven;

        /// <summary>
        /// Rounding away from zero.
        /// </summary>
        public const MidpointRounding RoundAwayFromZero = MidpointRounding.AwayFromZero;

        /// <summary>
        /// Returns the absolute value of a number.
        /// </summary>
        /// <param name="d">Double numeric expression value.</param>
        /// <returns>MdxDoubleExpression object.</returns>
        public static MdxDoubleExpression Abs(MdxDoubleExpression d)
        {
            // The input is read only when the result is evaluated, not when the expression is
            // built. A missing input gives an empty result.
            return new MdxDoubleFuncExpression(() =>
            {
                double? valueToConvert = d.GetValue();
                if (!valueToConvert.HasValue) return null;
                return Math.Abs(valueToConvert.Value);
            });
        }

        /// <summary>
        /// Returns claculation of elevation to a power
        /// </summary>
        /// <param name="d1">Double numeric expression value.</param>
        /// <param name="d2">Double numeric expression value.</param>
        /// <returns>MdxDoubleExpression object.</returns>
        public static MdxDoubleExpression Power(MdxDoubleExpression d1, MdxDoubleExpression d2)
        {
            // This relies on the ^ operator defined on MdxDoubleExpression for raising to a power,
            // not on a bitwise XOR.
            return d1 ^ d2;
        }

        /// <summary>
        /// Returns claculation Round
        /// </summary>
        /// <param name="d">Double numeric expression value.</param>
        /// <param name="dp">Integer numeric expression value.</param>
        /// <param name="rounding">Rounding direction</param>
        /// <returns>MdxDoubleExpression object.</returns>
        public static MdxDoubleExpression Round(MdxDoubleExpression d, MdxIntExpression dp = null, MidpointRounding rounding = MidpointRounding.ToEven)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                var value = d.GetValue();
                // A null dp expression means 0 decimal places. A dp expression with no value makes
                // the whole result empty.
                var decDps = IsNullRef(dp) ? 0 : dp.GetValue();
                if (!value.HasValue || !decDps.HasValue) return null;
                // Midpoint handling defaults to banker's rounding. For example, 2.5 gives 2 and
                // 3.5 gives 4, unless RoundAwayFromZero is passed.
                return Math.Round(value.Value, decDps.Value, rounding);
            });
        }

        /// <summary>
        /// Returns the square root of a number.
        /// </summary>
        /// <param name="d">Double numeric expression value.</param>
        /// <returns>MdxDoubleExpression object.</returns>
        public static MdxDoubleExpression Sqrt(MdxDoubleExpression d)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                double? valueToConvert = d.GetValue();
                if (!valueToConvert.HasValue) return null;
                return NaNToError(Math.Sqrt(valueToConvert.Value));
            });
        }

        /// <summary>
        /// Returns the loge of a number.
        /// </summary>
        /// <param name="d">Double numeric expression value.</param>
        /// <returns>MdxDoubleExpression object.</returns>
        public static MdxDoubleExpression Log(MdxDoubleExpression d)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                double? valueToConvert = d.GetValue();
                if (!valueToConvert.HasValue) return null;
                // A value of 0 gives negative infinity rather than an error. A negative value
                // gives NaN, which throws.
                return NaNToError(Math.Log(valueToConvert.Value));
            });
        }

        /// <summary>
        /// Returns the log10 of a number.
        /// </summary>
        /// <param name="d">Double numeric expression value.</param>
        /// <returns>MdxDoubleExpression object.</returns>
        public static MdxDoubleExpression Log10(MdxDoubleExpression d)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                double? valueToConvert = d.GetValue();
                if (!valueToConvert.HasValue) return null;
                return NaNToError(Math.Log10(valueToConvert.Value));
            });
        }

        /// <summary>
        /// Returns the logBase of a number.
        /// </summary>
        /// <param name="d">Double numeric expression value.</param>
        /// <param name="logBase">Double numeric expression value.</param>
        /// <returns>MdxDoubleExpression object.</returns>
        public static MdxDoubleExpression Log(MdxDoubleExpression d, MdxDoubleExpression logBase)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                double? valueToConvert = d.GetValue();
                double? logBaseValue = logBase.GetValue();
                if (!valueToConvert.HasValue || !logBaseValue.HasValue) return null;
                // The second argument is the base. For example, Log(8, 2) gives 3. Bases that
                // Math.Log cannot handle give NaN, which then throws.
                return NaNToError(Math.Log(valueToConvert.Value, logBaseValue.Value));
            });
        }

        /// <summary>
        /// Only NaN is turned into an error; infinities pass through. Sqrt(-1) throws
        /// NotFiniteNumberException, but Log(0) returns negative infinity.
        /// </summary>
        private static double NaNToError(double d)
        {
            if (double.IsNaN(d)) throw new NotFiniteNumberException();
            return d;
        }

        /// <summary>
        /// Converts an object to a double.
        /// </summary>
        /// <returns>DDouble.</returns>
        public static MdxDoubleExpression CDbl(object obj)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                var dblValue = ConvertToDouble(obj);
                if (!dblValue.HasValue) return null;
                return dblValue.Value;
            });
        }

        /// <summary>
        /// Converts an object to a double.
        /// First tries to interpret it as a date/time, failing that it converts to double.
        /// </summary>
        /// <returns>DDouble.</returns>
        public static MdxDoubleExpression CDate(object obj)
        {
            return new MdxDoubleFuncExpression(() =>
            {

                // try to interpret as a datetime string
                string dateTime = ConvertToString(obj);

                if (dateTime != null)
                {
                    // The text is parsed with the invariant culture first, so for a string that
                    // both cultures can read, the invariant reading wins. The current culture is
                    // tried only if that fails.
                    if (DateTime.TryParse(dateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
                        || DateTime.TryParse(dateTime, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
                    {
                        // The date becomes an OLE Automation date number, so the result is a
                        // double like any other CDate input.
                        return dt.ToOADate();
                    }
                }

                // Not date/time format, try as double

                var dblValue = ConvertToDouble(obj);
                if (!dblValue.HasValue) return null;
                return dblValue.Value;
            });
        }

        /// <summary>
        /// Converts an object to an int.
        /// </summary>
        /// <returns>MdxInt.</returns>
        public static MdxIntExpression CInt(object obj)
        {
            return new MdxIntFuncExpression(() =>
            {
                var dblValue = ConvertToDouble(obj);
                if (!dblValue.HasValue) return null;
                // The cast truncates toward zero. For example, 2.7 gives 2 and -2.7 gives -2,
                // which is not VB-style rounding.
                return (int)dblValue.Value;
            });
        }

        private static double? ConvertToDouble(object obj)
        {
            if (obj == null) return null;

            // Typed double and int expressions are read directly, before the boxed fallback, so
            // their values are not sent through string parsing.
            if (obj is MdxDoubleExpression mdxDouble) return mdxDouble.GetValue();
            if (obj is MdxIntExpression mdxInt)
            {
                var intValue = mdxInt.GetValue();
                if (!intValue.HasValue) return null;
                return intValue.GetValueOrDefault();
            }

            if (obj is IMdxValueExpression exp) obj = exp.GetBoxedValue();

            if (obj == null) return null;

            if (obj is double dblObj) return dblObj;
            if (obj is int intObj) return intObj;
            // Anything else is parsed as invariant-culture text. NumberStyles.Any accepts a
            // leading sign, thousands separators, exponents and the invariant currency symbol, so
            // "1,234.5" gives 1234.5.
            if (double.TryParse(obj.ToInvariantString(), NumberStyles.Any, CultureInfo.InvariantCulture,
                out double dbl))
            {
                return dbl;
            }

            return null;
        }

        /// <summary>
        /// Converts an object to a boolean.
        /// </summary>
        /// <returns>MdxBool.</returns>
        public static MdxBoolExpression CBool(object obj)
        {
            // An input that cannot be read as a boolean gives an empty result rather than false.
            return new MdxBoolFuncExpression(() =>
            {
                var boolValue = ConvertToBool(obj);
                if (!boolValue.HasValue) return null;
                return boolValue.Value;
            });
        }

        private static bool? ConvertToBool(object obj)
        {
            if (obj == null) return null;

            // Typed expressions are checked before the boxed value is unwrapped. String and
            // numeric expressions follow the same rules as the raw string and number cases below.
            if (obj is IMdxValueExpression<bool?> boolExpression) return boolExpression.GetValue();
            if (obj is IMdxValueExpression<string> strExp) return IsTrue(strExp.GetValue());
            if (obj is IMdxValueExpression<double?> doubleExpression) return IsTrue(doubleExpression.GetValue());
            if (obj is IMdxValueExpression<int?> intExpression)
            {
                var intValue = intExpression.GetValue();

                // An int is widened to double so that a non-zero int counts as true, just as a
                // non-zero double does.
                var doubleEquiv = intValue == null ? null as double? : intValue.GetValueOrDefault();

                return IsTrue(doubleEquiv);
            }

            if (obj is IMdxValueExpression exp) obj = exp.GetBoxedValue();

            if (obj == null) return null;

            if (obj is bool boolObj) return boolObj;
            if (obj is string strObj) return IsTrue(strObj);
            if (obj is double dblObj) return IsTrue(dblObj);
            if (obj is int intObj) return IsTrue((double)intObj);

            // last ditch, try from string
            if (bool.TryParse(obj.ToString(), out bool boolTry)) return boolTry;

            return null;
        }

        private static bool? IsTrue(double? dbl)
        {
            return dbl == null ? (bool?)null : dbl.Value != 0.0;
        }

        private static bool? IsTrue(string str)
        {
            if (str == null) return null;

            // true.ToString() is "True", so "true", "TRUE" and "True" all match. After that,
            // numeric text is tried, so "0" is false and "-1" is true.
            if (string.Equals(str, true.ToString(), StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(str, false.ToString(), StringComparison.OrdinalIgnoreCase)) return false;

            if (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out double dbl)) return dbl != 0.0;

            return null;
        }

        /// <summary>
        /// Converts an object to a variant.
        /// </summary>
        /// <returns>object.</returns>
        public static object CObj(object o)
        {
            // I know boxed objects are just objects, I'm just being explicit
            return o;
        }

        /// <summary>
        /// Convert number to modulo
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        public static MdxDoubleExpression Mod(MdxDoubleExpression d1, MdxDoubleExpression d2)
        {
            // The remainder is built as an operator node instead of a deferred lambda, so its
            // empty-value handling is whatever MdxMathOp does.
            return new MdxMathOp(d1, '%', d2);
        }

        private static bool IsNullRef(IMdxValueExpression obj)
        {
            return MdxValueExpression.IsNullRef(obj);
        }

        /// <summary>
        /// Converts an object to a string.
        /// </summary>
        /// <returns>MdxString.</returns>
        public static MdxStringExpression CStr(object obj)
        {
            // Conversion happens at evaluation time. A value with no text form gives null rather
            // than an empty string.
            return new MdxStringFuncExpression(() => { return ConvertToString(obj); });
        }

        private static string ConvertToString(object obj)
        {
            var isProcessed = false;

            // An object expression that yields null does not end the lookup. The string-expression
            // check below still gets a chance.
            if (obj is IMdxValueExpression<object> objExpression)
            {
                object result = objExpression.GetValue();
                if (result != null)
                {
                    obj = result;
                    isProcessed = true;
                }
            }

            if (!isProcessed && obj is IMdxValueExpression<string> stringExpression)
            {
                string result = stringExpression.GetValue();
                if (result != null)
                {
                    obj = result;
                    isProcessed = true;
                }
            }

            if (!isProcessed && obj is IMdxValueExpression exp) obj = exp.GetBoxedValue();
            // Formattable values use the invariant culture, so 1.5 becomes "1.5" whatever the
            // current culture is. Null is not IFormattable, so it reaches the null check.
            if (obj is IFormattable formattable)
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            if (obj == null)
                return null;
            return obj.ToString();
        }

        /// <summary>
        /// Formats an object with a specified format using a specified culture.
        /// </summary>
        /// <param name="obj">The object to apply formatting to.</param>
        /// <param name="format">The format to be applied.</param>
        /// <param name="cultureName">The name of the culture to use for formatting.</param>
        /// <returns>A formatted string representation of the object in the given format with the given culture.</returns>
        /// <remarks>Applies IFormattable ToString method.</remarks>
        public static MdxStringExpression Format(object obj, MdxStringExpression format,
            MdxStringExpression cultureName)
        {
            // A culture name that is missing or has no value leaves culture null.
            // CreateSpecificCulture receives the expression itself, through its conversion to
            // string.
            var culture = (IsNullRef(cultureName) ? null : cultureName.GetValue()) == null
                ? null
                : CultureInfo.CreateSpecificCulture(cultureName);
            return Format(obj, format, culture);
        }

        /// <summary>
        /// Formats an object with a specified format.
        /// </summary>
        /// <param name="obj">The object to apply formatting to.</param>
        /// <param name="format">The format to be applied.</param>
        /// <param name="culture">Default null.</param>
        /// <returns>A formatted string representation of the object in the given format.</returns>
        /// <remarks>Applies IFormattable ToString method.</remarks>
        public static MdxStringExpression Format(object obj, MdxStringExpression format,
            CultureInfo culture = null)
        {
            return new MdxStringFuncExpression(() =>
            {
                // A null format expression gives the default general format.
                var args = IsNullRef(format) ? null : format.GetValue();

                var value = obj is IMdxValueExpression exp ? exp.GetBoxedValue() : obj;
                // With a null culture, the IFormattable ToString uses the current culture, and a
                // null format string uses the type's general format.
                if (value is IFormattable formattable) return formattable.ToString(args, culture);
                return value?.ToString();
            });
        }

        /// <summary>
        /// Finds the position of one string within another.
        /// </summary>
        /// <param name="searchIn">The string to search.</param>
        /// <param name="find">The string to search for.</param>
        /// <param name="compare">Whether the comparison is case sensitive.</param>
        /// <returns>An integer containing the character position in string1 where string2 begins. </returns>
        public static MdxIntExpression InStr(MdxStringExpression searchIn, MdxStringExpression find,
            int compare = vbTextCompare)
        {
            return InStr(1, searchIn, find, compare);
        }

        /// <summary>
        /// Finds the position of one string within another.
        /// </summary>
        /// <param name="start">Start position.</param>
        /// <param name="searchIn">The string to search.</param>
        /// <param name="find">The string to search for.</param>
        /// <param name="compare">Whether the comparison is case sensitive.</param>
        /// <returns>An integer containing the character position in string1 where string2 begins. </returns>
        public static MdxIntExpression InStr(MdxIntExpression start, MdxStringExpression searchIn,
            MdxStringExpression find, int compare = vbTextCompare)
        {
            return new MdxIntFuncExpression(() =>
            {
                // A null start expression means the search begins at the first character, index 0.
                var startPos = IsNullRef(start) ? 0 : start.GetValue() - 1;
                string strSearchIn = searchIn.GetValue();
                if (strSearchIn == null) return null;

                // The start position is 1-based. A start value with no value, a start below 1, or
                // a start past the end of the string gives 0, meaning "not found". A start of
                // Length + 1 is still allowed, and only an empty find can match there.
                if (startPos == null || startPos < 0 || startPos > strSearchIn.Length) return 0;

                string strFind = find.GetValue();
                if (strFind == null) return null;
                // Any compare value other than vbBinaryCompare, including vbUseCompareOption and
                // vbDatabaseCompare, gives a case-insensitive search in the current culture. The
                // default for the compare argument is text comparison.
                var compareMethod = compare == vbBinaryCompare ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase;
                // IndexOf returns -1 when nothing is found, so adding 1 turns that into 0 and
                // turns a hit into a 1-based position. For example, "c" in "abc" is index 2, which
                // gives 3.
                return strSearchIn.IndexOf(strFind, startPos.Value, compareMethod) + 1;
            });
        }

        /// <summary>
        /// Returns the first nCount of characters of a string.
        /// </summary>
        /// <param name="str">String to use.</param>
        /// <param name="len">Number of chars to go.</param>
        /// <returns>MdxString.</returns>
        public static MdxStringExpression Left(MdxStringExpression str, MdxIntExpression len)
        {
            return new MdxStringFuncExpression(() =>
            {
                var localStr = str.GetValue();
                if (localStr == null) return null;
                var cnt = len.GetValue();

                // A missing length takes the whole string, and a length past the end is clipped.
                // For example, Left("abc", 5) gives "abc".
                if (cnt == null || cnt > localStr.Length) cnt = localStr.Length;
                return localStr.Substring(0, cnt.Value);
            });
        }

        /// <summary>
        /// Returns a specified number of chars from a string.
        /// </summary>
        /// <param name="str">The supplied string.</param>
        /// <param name="start">The start of the chars to return.</param>
        /// <param name="len">The number of chars to return.</param>
        /// <returns>MdxString.</returns>
        public static MdxStringExpression Mid(MdxStringExpression str, MdxIntExpression start, MdxIntExpression len = null)
        {
            // Left and right boundries are simply the start and end of the supplied start / len range
            return new MdxStringFuncExpression(() =>
            {
                string localStr = str.GetValue();
                if (localStr == null) return null;
                // Start is 1-based. A null start expression means the first character.
                int? startPos = IsNullRef(start) ? 0 : start.GetValue() - 1;

                // A start value with no value, below 1, or past the end gives an empty string, not
                // null. A start of Length + 1 also gives "" through Substring.
                if (startPos == null || startPos < 0 || startPos > localStr.Length) return "";

                if (IsNullRef(len)) return localStr.Substring(startPos.Value);

                int? subLen = len.GetValue();
                // A length expression that exists but has no value gives an empty string. A null
                // length expression means "to the end" instead.
                if (subLen == null) return "";

                // The length is clipped to the end of the string. For example, Mid("hello", 2, 10)
                // gives startPos 1 and subLen 4, so the result is "ello".
                if (startPos + subLen > localStr.Length) subLen = localStr.Length - startPos;

                return localStr.Substring(startPos.Value, subLen.Value);
            });
        }

        /// <summary>
        /// Returns a specified number of chars from the right of a string.
        /// </summary>
        /// <param name="str">MdxString, the expression evaluated.</param>
        /// <param name="len">MdxInt, the expression evaluated.</param>
        /// <returns>MdxString.</returns>
        public static MdxStringExpression Right(MdxStringExpression str, MdxIntExpression len)
        {
            return new MdxStringFuncExpression(() =>
            {
                var localStr = str.GetValue();
                if (localStr == null) return null;
                var cnt = len.GetValue();

                // Unlike Left, a missing length gives an empty string here, not the whole string.
                if (cnt == null) return "";

                // The length is clipped so the start index never goes below 0. For example,
                // Right("abc", 5) gives "abc", and Right("abcde", 2) starts at index 3 and gives
                // "de".
                if (cnt > localStr.Length) cnt = localStr.Length;
                return localStr.Substring(localStr.Length - cnt.Value, cnt.Value);
            });
        }

        /// <summary>
        /// Converts a specified string to uppercase.
        /// </summary>
        /// <param name="str">MdxString, the expression evaluated.</param>
        /// <returns>MdxString.</returns>
        public static MdxStringExpression UCase(MdxStringExpression str)
        {
            // A null expression and a missing value both give null. The case conversion uses the
            // current culture.
            return new MdxStringFuncExpression(() => { return str?.GetValue()?.ToUpper(); });
        }

        /// <summary>
        /// Converts a specified string to lower case.
        /// </summary>
        /// <param name="str">MdxString, the expression evaluated.</param>
        /// <returns>MdxString.</returns>
        public static MdxStringExpression LCase(MdxStringExpression str)
        {
            // Same null handling as UCase, and the case conversion also uses the current culture.
            return new MdxStringFuncExpression(() => { return str?.GetValue()?.ToLower(); });
        }

        /// <summary>
        /// Returns the length of a specified string.
        /// </summary>
        /// <param name="str">MdxString, the expression evaluated.</param>
        /// <returns>MdxInt.</returns>
        public static MdxIntExpression Len(MdxStringExpression str)
        {
            // A null expression or a missing string both report length 0 rather than an empty
            // result.
            return new MdxIntFuncExpression(() => { return str?.GetValue()?.Length ?? 0; });
        }

        /// <summary>
        /// Trims spaces from both sides of a string.
        /// </summary>
        /// <param name="str">The specified string.</param>
        /// <returns>MdxString.</returns>
        public static MdxStringExpression Trim(MdxStringExpression str)
        {
            return new MdxStringFuncExpression(() => { return str?.GetValue()?.Trim(); });
        }

        /// <summary>
        /// Trims spaces from the left of a string.
        /// </summary>
        /// <param name="str">The specified string.</param>
        /// <returns>MdxString.</returns>
        public static MdxStringExpression LTrim(MdxStringExpression str)
        {
            return new MdxStringFuncExpression(() => { return str?.GetValue()?.TrimStart(); });
        }

        /// <summary>
        /// Trims spaces from the right of a string.
        /// </summary>
        /// <param name="str">The specified string.</param>
        /// <returns>MdxString.</returns>
        public static MdxStringExpression RTrim(MdxStringExpression str)
        {
            return new MdxStringFuncExpression(() => { return str?.GetValue()?.TrimEnd(); });
        }

        /// <summary>
        /// Returns a string in which a specified substring has been replaced with another substring a specified number of times.
        /// </summary>
        /// <param name="expression">String expression; return value</param>
        /// <param name="find">Substring to be searched for inside of Expression.</param>
        /// <param name="replacement">Replacement string used to replace the Find string when it is found in Expression.</param>
        /// <param name="start">Optional, the starting position in the Expression string from which the returned string should start.</param>
        /// <param name="count">Optional, the maximum number of replacements to execute.</param>
        /// <param name="compare">Optional, the comparison method used to search for substrings. </param>
        /// <returns>MdxString.</returns>
        public static MdxStringExpression Replace(MdxStringExpression expression, MdxStringExpression find, MdxStringExpression replacement,
            MdxIntExpression start = null, MdxIntExpression count = null, StringCompareMethods compare = StringCompareMethods.BINARY)
        {
            return new MdxStringFuncExpression(() =>
            {
                var str = expression.GetValue();
                // Both a null and an empty source string give null, not an empty string.
                if (str.IsNullOrEmpty()) return null;

                var toFind = find.GetValue();
                var newString = replacement.GetValue();
                // If the search or replacement text has no value, the source is returned
                // unchanged.
                if (toFind == null || newString == null) return str;

                var startPos = start?.GetValue();
                var cnt = count?.GetValue();
                var comparer = compare == StringCompareMethods.TEXT
                    ? CompareMethod.Text
                    : CompareMethod.Binary;
                // A missing start means position 1, and a missing count means -1, which replaces
                // every occurrence.
                return VBFunctions.Current.Replace(str, toFind, newString, startPos ?? 1, cnt ?? -1, comparer);
            });
        }

        /// <summary>
        /// Required financial inputs must have a value. A null expression or an empty value throws
        /// NullReferenceException unless allowNull is set, and then it counts as 0. So the
        /// financial functions fail on missing required inputs instead of returning null.
        /// </summary>
        private static double GetDbl(MdxDoubleExpression dbl, bool allowNull = false)
        {
            if (IsNullRef(dbl))
            {
                if (allowNull) return 0;
                throw new NullReferenceException();
            }
            
            double? dblVal = dbl.GetValue();

            if(!dblVal.HasValue && !allowNull)
            {
                throw new NullReferenceException();
            }

            return dblVal ?? 0.0;
        }

        /// <summary>
        /// Returns a specified number nCount of activity using declining balance depreciation.
        /// </summary>
        /// <param name="Cost">Initial cost of asset.</param>
        /// <param name="Salvage">Salvage value at end of life of asset.</param>
        /// <param name="Life">Total life expectancy of the asset.</param>
        /// <param name="Period">The period for which depreciation should be applied.</param>
        /// <param name="Factor">Optional, rate of reduction in balance for depreciation calculation.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression DDB(MdxDoubleExpression Cost, MdxDoubleExpression Salvage, MdxDoubleExpression Life, MdxDoubleExpression Period, MdxDoubleExpression Factor = null)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                // Factor is a captured parameter, so assigning the 2.0 default here replaces it
                // for every later evaluation of this expression, not just the current one. A
                // missing Cost, Salvage, Life or Period makes GetDbl throw rather than give a null
                // result.
                if (IsNullRef(Factor))
                    Factor = new MdxDoubleConstant(2.0);
                return VBFunctions.Current.DDB(GetDbl(Cost), GetDbl(Salvage), GetDbl(Life), GetDbl(Period), GetDbl(Factor));
            });
        }

        /// <summary>
        /// Returns the future value of a periodic annuity based on periodic, fixed payments and a fixed interest rate.
        /// </summary>
        /// <param name="Rate">The interest rate per period of the annuity, at which the annuity is invested.</param>
        /// <param name="NPer">The number of regular payment periods of the annuity.</param>
        /// <param name="Pmt">ated payment (annuity) at each period.</param>
        /// <param name="PV">The present value of the annuity at the beginning of the payment periods.</param>
        /// <param name="Due">The timing of when payments are made.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression FV(MdxDoubleExpression Rate, MdxDoubleExpression NPer, MdxDoubleExpression Pmt, MdxDoubleExpression PV = null, int Due = 0)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                // The 0.0 default is stored in the captured PV, so it stays for every later
                // evaluation of this expression.
                if (IsNullRef(PV))
                    PV = new MdxDoubleConstant(0.0);

                // Due is cast straight to DueDate. 0 means payment at the end of each period and 1
                // means at the beginning.
                return VBFunctions.Current.FV(GetDbl(Rate), GetDbl(NPer), GetDbl(Pmt), GetDbl(PV), (DueDate)Due);
            });
        }

        /// <summary>
        /// Returns the interest component of a periodic annuity based on periodic, fixed payments and a fixed interest rate.
        /// </summary>
        /// <param name="Rate">Fixed interest rate.</param>
        /// <param name="Per">The period for which the interest is calculated.</param>
        /// <param name="NPer">The number of regular payment periods.</param>
        /// <param name="PV">The present value of the annuity at the beginning of the payment periods.</param>
        /// <param name="FV">Optional, the future value of the annuity at the end of payments period.</param>
        /// <param name="Due">The timing of when payments are made.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression IPmt(MdxDoubleExpression Rate, MdxDoubleExpression Per, MdxDoubleExpression NPer, MdxDoubleExpression PV, MdxDoubleExpression FV = null, int Due = 0)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                // The 0.0 default is stored in the captured FV and kept for later evaluations.
                if (IsNullRef(FV))
                    FV = new MdxDoubleConstant(0.0);

                return VBFunctions.Current.IPmt(GetDbl(Rate), GetDbl(Per), GetDbl(NPer), GetDbl(PV), GetDbl(FV), (DueDate)Due);
            });
        }

        /// <summary>
        /// Returns the internal rate of return for a series of periodic cash flows (payments and receipts). 
        /// </summary>
        /// <param name="tuples">MdxDouble cash flows.</param>
        /// <param name="Guess">Optional, a number that you guess is close to the result of IRR.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression IRR(IEnumerable<MdxDoubleExpression> tuples, MdxDoubleExpression Guess = null)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                var values = GetDoubles(tuples);
                // The 0.1 default is written back into the captured Guess, so it stays for later
                // evaluations. The default is set before the empty check, but an empty series
                // still returns null without calling IRR.
                if (IsNullRef(Guess))
                    Guess = new MdxDoubleConstant(.1);

                // If every cash flow is missing, the result is empty rather than an error from the
                // solver.
                if (values.Length == 0) return null;

                return VBFunctions.Current.IRR(values, GetDbl(Guess));
            });
        }

        /// <summary>
        /// Returns the modified internal rate of return for a series of periodic cash flows.
        /// </summary>
        /// <param name="tuples">MdxDouble cash flows.</param>
        /// <param name="FinanceRate">Rate of interest you pay on money used in the cash flows</param>
        /// <param name="ReinvestRate">Interest rate you receive on cash flows as you reinvest them</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression MIRR(IEnumerable<MdxDoubleExpression> tuples, MdxDoubleExpression FinanceRate, MdxDoubleExpression ReinvestRate)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                var values = GetDoubles(tuples);
                // An all-missing series gives an empty result. Both rates must have values, or
                // GetDbl throws.
                if (values.Length == 0) return null;

                return VBFunctions.Current.MIRR(values, GetDbl(FinanceRate), GetDbl(ReinvestRate));
            });
        }

        private static double[] GetDoubles(IEnumerable<MdxDoubleExpression> tuples)
        {
            // The cast relies on a conversion to double? defined on MdxDoubleExpression. Missing
            // values are dropped rather than passed on as zero, so every later cash flow moves one
            // period earlier. For example, flows -100, missing, 60, 60 are evaluated as -100, 60,
            // 60.
            return tuples.Select(t => (double?)t).Where(v => v.HasValue).Select(v => v.Value).ToArray();
        }

        /// <summary>
        /// Returns the number of periods for an investment, based on periodic, constant payments and a constant interest rate.
        /// </summary>
        /// <param name="Rate">Fixed interest rate.</param>
        /// <param name="Pmt">The payment for each period.</param>
        /// <param name="PV">The present value of the annuity at the beginning of the payment periods.</param>
        /// <param name="FV">Optional, the future value of the annuity at the end of payments period.</param>
        /// <param name="Due">The timing of when payments are made.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression NPer(MdxDoubleExpression Rate, MdxDoubleExpression Pmt, MdxDoubleExpression PV, MdxDoubleExpression FV = null, int Due = 0)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                // The 0.0 default is stored in the captured FV and kept for later evaluations.
                if (IsNullRef(FV))
                    FV = new MdxDoubleConstant(0.0);

                return VBFunctions.Current.NPer(GetDbl(Rate), GetDbl(Pmt), GetDbl(PV), GetDbl(FV), (DueDate)Due);
            });
        }

        /// <summary>
        /// Returns a double specifying the net present value of an investment based on a series of periodic cash flows (payments and receipts) and a discount rate.
        /// </summary>
        /// <param name="Rate">Required. Discount rate over the term of the cash flows, expressed as a decimal number.</param>
        /// <param name="tuples">Collection of MdxDouble cash flows.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression NPV(MdxDoubleExpression Rate, IEnumerable<MdxDoubleExpression> tuples)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                var values = GetDoubles(tuples);
                // An all-missing series gives an empty result. Only the cash flows are filtered,
                // and a missing Rate still throws.
                if (values.Length == 0) return null;
                return VBFunctions.Current.NPV(GetDbl(Rate), values);
            });
        }

        /// <summary>
        /// Returns a double specifying the payment for an annuity based on periodic, fixed payments and a fixed interest rate.
        /// </summary>
        /// <param name="Rate">Fixed interest rate.</param>
        /// <param name="NPer">The total number of payments.</param>
        /// <param name="PV">The present value of the annuity at the beginning of the payment periods.</param>
        /// <param name="FV">The future value of the annuity at the end of payments period.</param>
        /// <param name="Due">Optional, A member of the DueDate enum specifying whether payments are due at the end of each period, or at the beginning of each period. Default value is 0.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression Pmt(MdxDoubleExpression Rate, MdxDoubleExpression NPer, MdxDoubleExpression PV, MdxDoubleExpression FV = null, int Due = 0)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                // The 0.0 default is stored in the captured FV and kept for later evaluations.
                if (IsNullRef(FV))
                    FV = new MdxDoubleConstant(0.0);
                return VBFunctions.Current.Pmt(GetDbl(Rate), GetDbl(NPer), GetDbl(PV), GetDbl(FV), (DueDate)Due);
            });
        }

        /// <summary>
        /// Returns a double specifying the principal payment for a given period of an annuity based on periodic, constant payments and a constant interest rate.
        /// </summary>
        /// <param name="Rate">Fixed interest rate.</param>
        /// <param name="Per">The period for which payment is calculated.</param>
        /// <param name="NPer">The total number of payments.</param>
        /// <param name="PV">The present value of the annuity at the beginning of the payment periods.</param>
        /// <param name="FV">Optional, the future value of the annuity at the end of payments period. Default is 0.0.</param>
        /// <param name="Due">Optional, A member of the DueDate enum specifying whether payments are due at the end of each period, or at the beginning of each period. Default value is 0.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression PPmt(MdxDoubleExpression Rate, MdxDoubleExpression Per, MdxDoubleExpression NPer, MdxDoubleExpression PV, MdxDoubleExpression FV = null, int Due = 0)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                // The 0.0 default is stored in the captured FV and kept for later evaluations.
                if (IsNullRef(FV))
                    FV = new MdxDoubleConstant(0.0);

                return VBFunctions.Current.PPmt(GetDbl(Rate), GetDbl(Per), GetDbl(NPer), GetDbl(PV), GetDbl(FV), (DueDate)Due);
            });
        }

        /// <summary>
        /// Returns a double specifying the present value of an annuity based on periodic, fixed payments to be paid in the future and a fixed interest rate.
        /// </summary>
        /// <param name="Rate">Fixed interest rate.</param>
        /// <param name="NPer">The total number of payments.</param>
        /// <param name="Pmt">Equal payment (annuity) for each period.</param>
        /// <param name="FV">Optional, the future value of the annuity at the end of payments period. Default is 0.0.</param>
        /// <param name="Due">Optional, A member of the DueDate enum specifying whether payments are due at the end of each period, or at the beginning of each period. Default value is 0.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression PV(MdxDoubleExpression Rate, MdxDoubleExpression NPer, MdxDoubleExpression Pmt, MdxDoubleExpression FV = null, int Due = 0)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                // The 0.0 default is stored in the captured FV and kept for later evaluations.
                if (IsNullRef(FV))
                    FV = new MdxDoubleConstant(0.0);

                return VBFunctions.Current.PV(GetDbl(Rate), GetDbl(NPer), GetDbl(Pmt), GetDbl(FV), (DueDate)Due);
            });
        }

        /// <summary>
        /// Returns a double specifying the interest rate per period for an annuity.
        /// </summary>
        /// <param name="NPer">The total number of payments.</param>
        /// <param name="Pmt">Equal payment (annuity) for each period.</param>
        /// <param name="PV">The present value of the annuity at the beginning of the payment periods.</param>
        /// <param name="Due">Optional, A member of the DueDate enum specifying whether payments are due at the end of each period, or at the beginning of each period. Default value is 0.</param>
        /// <param name="FV">Optional, the future value of the annuity at the end of payments period. Default is 0.0.</param>
        /// <param name="Guess">Optional, the "guess" rate of return used to calculate the result. Default is 0.1.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression Rate(MdxDoubleExpression NPer, MdxDoubleExpression Pmt, MdxDoubleExpression PV, MdxDoubleExpression FV = null, int Due = 0, MdxDoubleExpression Guess = null)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                // The FV and Guess defaults are stored in the captured parameters and kept for
                // later evaluations. Note that Due comes before Guess in the order of arguments
                // passed on.
                if (IsNullRef(FV))
                    FV = new MdxDoubleConstant(0.0);
                if (IsNullRef(Guess))
                    Guess = new MdxDoubleConstant(0.1);

                return VBFunctions.Current.Rate(GetDbl(NPer), GetDbl(Pmt), GetDbl(PV), GetDbl(FV), (DueDate)Due, GetDbl(Guess));
            });
        }

        /// <summary>
        /// Returns a double specifying the straight-line depreciation of an asset for a single period.
        /// </summary>
        /// <param name="Cost">Initial cost of the asset. </param>
        /// <param name="Salvage">Salvage value at the end of the life of the asset. </param>
        /// <param name="Life">Length of the useful life of the asset.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression SLN(MdxDoubleExpression Cost, MdxDoubleExpression Salvage, MdxDoubleExpression Life)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                // All three inputs are required. A missing one throws rather than returning null.
                return VBFunctions.Current.SLN(GetDbl(Cost), GetDbl(Salvage), GetDbl(Life));
            });
        }

        /// <summary>
        /// Returns a double specifying the sum-of-years' digits depreciation of an asset for a specified period.
        /// </summary>
        /// <param name="Cost">Initial cost of the asset.</param>
        /// <param name="Salvage">Salvage value at the end of the life of the asset.</param>
        /// <param name="Life">Length of the useful life of the asset.</param>
        /// <param name="Period">Period for which the asset depreciation is being calculated.</param>
        /// <returns>MdxDouble.</returns>
        public static MdxDoubleExpression SYD(MdxDoubleExpression Cost, MdxDoubleExpression Salvage, MdxDoubleExpression Life, MdxDoubleExpression Period)
        {
            return new MdxDoubleFuncExpression(() =>
            {
                // All four inputs are required. A missing one throws rather than returning null.
                return VBFunctions.Current.SYD(GetDbl(Cost), GetDbl(Salvage), GetDbl(Life), GetDbl(Period));
            });
        }
    }
}
