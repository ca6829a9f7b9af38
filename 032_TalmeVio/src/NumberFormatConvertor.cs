using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace TalmeVio
{
    /// <summary>
    /// Class to assist with conversion of Number and Date formats to allow unbounded
    /// Excel output of number and dates to the correct MOLAP (AS2) format
    /// </summary>
    public class NumberFormatConvertor
    {
        #region Constants
		/// <summary>
		/// Format string which means Excel standard format.
		/// </summary>
		public const string ExcelStandardFormat = "General";

        /// <summary>
		/// Default string which indicates a currency symbol.
		/// </summary>
		private const string DefaultCurrencySymbol = "$";

		/// <summary>
		/// Default ISO currency symbol if one cannot be determined.
		/// </summary>
		private const string DefaultISOCurrencySymbol = "USD";
		#endregion

		/// <summary>
		/// Converts an Olap3 format string to an Excel format string to produce standard results
		/// when writing using Excel Automation.
		/// </summary>
		/// <param name="format">The Olap3 format string.</param>
		/// <param name="culture">The current culture.</param>
		/// <returns>A string which can be used to format a date in Excel.</returns>
		public static string ConvertOlapFormatStringToExcel(string format, CultureInfo culture)
		{
			// Returning early here is what makes reading format[0] and format[format.Length - 1]
			// below safe.
			if (format.IsNullOrEmpty())
			{
				return format;
			}

			switch (format)
			{
				case "Standard":
				case "standard":
				case "General Number":
					return ExcelStandardFormat;

				case "Currency":
				case "currency":
					// The culture's positive currency pattern decides where the symbol sits. 0 and
					// 2 put it before the number and 1 and 3 after it. 2 and 3 add a space,
					// written as the Excel escape "\\ ".
					switch (culture.NumberFormat.CurrencyPositivePattern)
					{
						case 0:
							return "$#,##0.00";
						case 1:
							return "#,##0.00$";
						case 2:
							return "$\\ #,##0.00";
						case 3:
							return "#,##0.00\\ $";
                        default:
                            return "$#,##0.00";
                    }
                case "Short Date":
                // General Date maps to the short date pattern only, so no time part is shown.
                case "General Date":
                    return culture.DateTimeFormat.ShortDatePattern;

                case "Short Time":
                    return culture.DateTimeFormat.ShortTimePattern;

				case "Percent":
				case "percent":
				case "0.00 %;-0.00 %;0.00 %":
					return "0.00%";

				case "Scientific":
				case "scientific":
					return "0.00E+00";

				default:
                    int start = 0;
                    int end = 0;
                    string escapedPrefix = null, escapedSuffix = null;

                    bool IsAtoZ(char c)
                    {
                        return ((c >= 'a') && (c <= 'z')) || ((c >= 'A') && (c <= 'Z'));
                    }

                    // Letters at either end are wrapped in double quotes so Excel prints them as
                    // literal text. For example, Kg0.00 becomes "Kg"0.00 and 0.0m becomes 0.0"m".
                    // A format made only of letters, such as abc, becomes "abc" as a whole.
                    string EscapePrefixAndSuffix()
                    {
                        if (IsAtoZ(format[0]))
                        {
                            start = 1;

                            for (; start < format.Length && IsAtoZ(format[start]); start++)
                            {
                            }

                            escapedPrefix = "\"" + format.Substring(0, start) + "\"";
                        }

                        // The start < format.Length test stops a second pass over an all-letter
                        // format. It also guarantees a non-letter at index start, and that
                        // non-letter is what ends the suffix loop below before it can run back
                        // into the prefix.
                        if ((start < format.Length) && IsAtoZ(format[format.Length - 1]))
                        {
                            end = 1;
                            for (; IsAtoZ(format[format.Length - (1 + end)]); end++)
                            {
                            }

                            escapedSuffix = "\"" + format.Substring(format.Length - end) + "\"";
                        }

                        return escapedPrefix + format.Substring(start, format.Length - (start + end)) + escapedSuffix;
                    }

                    if (IsAtoZ(format[0]) || IsAtoZ(format[format.Length - 1]))
					{
                        format = EscapePrefixAndSuffix();
					}

                    return format;
			}
		}

        /// <summary>
        /// Converts an Olap3 format string to an dot net format string to produce standard results
        /// when using .NET to represent the number.
        /// </summary>
        /// <param name="format">The Olap3 format string.</param>
        /// <param name="culture">The current culture.</param>
        /// <returns>A string which can be used to format a number in .NET.</returns>
        public static string ConvertOlapFormatStringToDotNet(string format, CultureInfo culture)
        {
            // Only the named formats are mapped. Any other string is passed through as a .NET
            // format.
            switch (format)
            {
                case "Standard":
                case "standard":
                    return "G";

                case "Currency":
                case "currency":
                    return "C";

                case "Short Date":
                case "General Date":
                    return culture.DateTimeFormat.ShortDatePattern;

                case "Short Time":
                    return culture.DateTimeFormat.ShortTimePattern;

                case "Percent":
                case "percent":
                case "0.00 %;-0.00 %;0.00 %":
                    return "P";

                case "Scientific":
                case "scientific":
                    return "E";

                default:
                    return format;
            }
        }

        /// <summary>
        /// Convert a .NET number formatString to an Excel format string.
        /// These formats are designed to work with numbers.
        /// </summary>
        /// <param name="format">The format string.</param>
        /// <param name="culture">The current culture.</param>
        /// <returns>A string which can be used to format a number in Excel.</returns>
        public static string ConvertDotNetNumericFormatStringToExcel(string format, CultureInfo culture)
        {
            // Convert the standard format codes.
            switch (format)
            {
                // Only bare single-letter codes match. A code with a precision, such as N0 or C3,
                // falls through and is returned unchanged.
                case "C":
                case "c":
                    return "$0.00";

                case "D":
                case "d":
                    return "0.00";

                case "E":
                case "e":
                    // There is no equivalent of exponentiation so resort to the numeric format.
                    return "0.00E+00";

                case "F":
                case "f":
                    return "0.00";

                case "G":
                case "g":
                    return ExcelStandardFormat;
            
                case "N":
                case "n":
                    return "#,##0.00";

                case "P":
                case "p":
                    return "0.00%";

                case "R":
                case "r":
                    return "0.00";

                case "X":
                case "x":
                    return "0";
            }

            // Assume user defined custom formats are fine as is.
            return format;
        }

        /// <summary>
        /// Convert a .NET Date-Time formatString to an Excel format string.
        /// These formats are designed to work with dates. Formats without an Excel
        /// equivalent return null.
        /// </summary>
        /// <param name="format">The format string.</param>
        /// <param name="culture">The current culture.</param>
        /// <returns>A string which can be used to format a number in Excel.</returns>
        public static string ConvertDotNetDateTimeFormatStringToExcel(string format, CultureInfo culture)
        {
            // Cases are case-sensitive because .NET gives d and D, t and T and so on different
            // meanings.
            switch (format)
            {
                // Short date
                case "d":
                    return culture.DateTimeFormat.ShortDatePattern;

                // Long date
                case "D":
                    return culture.DateTimeFormat.LongDatePattern;

                // Full date, short/long time (without seconds)
                case "f":
                    // f and F both get the full date/time pattern, so f is not shortened.
                    return FixDotNetTimeFormatStringForExcel(culture.DateTimeFormat.FullDateTimePattern);

                // Full date, short/long time (with seconds)
                case "F":
                    return FixDotNetTimeFormatStringForExcel(culture.DateTimeFormat.FullDateTimePattern);

                // General date, short time (without seconds)
                case "g":
                    return culture.DateTimeFormat.ShortDatePattern + " " + FixDotNetTimeFormatStringForExcel(culture.DateTimeFormat.ShortTimePattern);

                // General date, long time (with seconds)
                case "G":
                    return culture.DateTimeFormat.ShortDatePattern + " " + FixDotNetTimeFormatStringForExcel(culture.DateTimeFormat.LongTimePattern);

                // Month/day pattern
                case "M":
                case "m":
                    return culture.DateTimeFormat.MonthDayPattern;

                // RFC example: 2008-06-21T08:45:39.7886630-05:00
                case "O":
                case "o":
                    // null means there is no Excel equivalent, and callers must handle a null
                    // result.
                    return null;

                // RFC example: Sat, 21 Jun 2008 13:45:28 GMT
                case "R":
                case "r":
                    return null;

                // Sortable date/time
                case "s":
                case "yyyy\"-\"MM\"-\"dd\"T\"HH\":\"mm\":\"ss":
                case "yyyy'-'MM'-'dd'T'HH':'mm':'ss":
                    // The sortable pattern quotes its literal characters with single quotes, as in
                    // yyyy'-'MM'-'dd'T'HH':'mm':'ss. The quotes are removed to give
                    // yyyy-MM-ddTHH:mm:ss.
                    return culture.DateTimeFormat.SortableDateTimePattern.Replace("'", "");

                // Short time
                case "t":
                    return FixDotNetTimeFormatStringForExcel(culture.DateTimeFormat.ShortTimePattern);

                // Long time
                case "T":
                    return FixDotNetTimeFormatStringForExcel(culture.DateTimeFormat.LongTimePattern);

                // Universal sortable date/time
                case "u":
                    return null;

                // Universal gmt date/time
                case "U":
                    return null;

                // Year/month date/time
                case "Y":
                case "y":
                    return culture.DateTimeFormat.YearMonthPattern;
            }

            // Assume user defined custom formats are fine as is.
            if (format != null)
            {
                // Custom formats only get the tt replacement. A null format falls through and is
                // returned as null.
                return FixDotNetTimeFormatStringForExcel(format);
            }

            return format;        
        }

        /// <summary>
        /// For example, h:mm tt becomes h:mm AM/PM.
        /// </summary>
        private static string FixDotNetTimeFormatStringForExcel(string format)
        {
            // Excel doesn't like tt but likes AM/PM
            return format.Replace("tt", "AM/PM");
        }

        /// <summary>
        /// Converts an Excel format string to a .NET format
        /// </summary>
        /// <param name="format">The format string.</param>
        /// <param name="culture">The current culture.</param>
        /// <returns>A string which can be used to format a number or date using .NET</returns>
        public static string ConvertExcelFormatStringToDotNet(string format, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(format))
            {
                return format;
            }

            // Fast path
            if (string.Compare(format, ExcelStandardFormat, true) == 0)
            {
                // An empty .NET format string formats numbers the same way as the general G
                // format.
                return "";
            }

            // Date formats are taken to be those that contain an 'm'.
            if (format.IndexOf('m') > -1)
            {
                // The test is ordinal and looks only for a lowercase m, so a format written with
                // an uppercase M takes the number path.
                return ConvertExcelDateFormatStringToDotNet(format);
            }

            return ConvertExcelNumberFormatStringToDotNet(format, culture);
        }

        private static string ConvertExcelNumberFormatStringToDotNet(string format, CultureInfo culture)
        {
            // Scaling runs first and only moves characters, so the length is kept and format[0] in
            // ConvertExcelBlankPartsToDotNet stays valid.
            format = ConvertExcelNumberScalingToDotNet(format);
            format = ConvertExcelBlankPartsToDotNet(format);
            // Removes parentheses and the Excel markers *, _ and ?. The character that follows *
            // or _ stays unless it is also in this set.
            format = Regex.Replace(format, @"[\(\)\*\?_]", "");
            
            if (format.IndexOf('$') == -1)
            {
                return format;
            }

            // Matches a bracketed currency such as [$X-1A] and keeps only its single symbol
            // character, so [$X-1A]#,##0 becomes X#,##0. Only the first match is rewritten. A
            // multi-character symbol does not match and goes to the plain $ replacement below.
            Match m = Regex.Match(format, @"\[\$(.)\-[\dA-Z]+\]");
            if (m.Success)
            {
                // handle the format string containing a currency at the beginning of the string, e.g. [$£-809]
                Group g = m.Groups[0];
                return format.Substring(0, g.Index) + m.Groups[1].Value + format.Substring(g.Index + g.Length);
            }
            // Every bare $ becomes the culture's symbol, so $#,##0 becomes €#,##0 when that symbol
            // is €.
            return format.Replace("$", culture.NumberFormat.CurrencySymbol);
        }

        /// <summary>
        /// Converts Excel Number Scaling to .NET. 
        /// 
        /// Excel Number Scaling (format the value in 1000's for example):
        /// If a format specifies scaling it ends with 1 or more commas, e.g. 0.00,, 
        /// which for each comma scales the number by 1000 (Excel). This is for
        /// displaying values in the 1000's, the more + per format part you can do:
        /// 
        /// #,##0.00, (1000's)
        /// #,##0.00,, (1000000's)
        /// etc
        /// 
        /// In .NET the scaling commas must immediately precede the decimal point. Therefore this
        /// function moves the scaling commas in front of the last decimal point of each part, e.g.:
        /// 
        /// #,##0.00,, => #,##0,,.00 (Magnitude of -6)
        /// #,##0.00, => #,##0,.00 (Magnitude of -3)
        /// #,##0.00  => #,##0.00 (Magnitude of 0)
        /// </summary>
        /// <param name="format">The format to convert to .NET</param>
        /// <returns>Converted format</returns>
        private static string ConvertExcelNumberScalingToDotNet(string format)
        {
            return JoinFormatParts(
                SplitFormatParts(format).Select(p => ConvertExcelNumberScalingPartToDotNet(p)));
        }

        private static string ConvertExcelNumberScalingPartToDotNet(string format)
        {
            // Must contain a decimal point and commas after it
            int idx_lastDot = format.LastIndexOf('.');
            if (idx_lastDot == -1)
            {
                return format;
            }

            int idx_firstComma = format.IndexOf(',', idx_lastDot);
            if (idx_firstComma == -1)
            {
                return format;
            }

            // Figure out number of digits and remove the scaling text
            int count = 1;
            // count starts at 1 for the comma at idx_firstComma and grows for each comma directly
            // after it. Text after the run stays at the end.
            for (int i = idx_firstComma + 1; i < format.Length; i++)
            {
                if (format[i] != ',')
                {
                    break;
                }
                count++;
            }

            // Worked example: #,##0.00,, has its last dot at 5 and a run of two commas at 8,
            // giving #,##0 + ,, + .00 = #,##0,,.00. Grouping commas before the dot are untouched
            // because the search starts at the last dot.
            string part1 = format.Substring(0, idx_lastDot);
            string removed = format.Substring(idx_firstComma, count);
            string part2 = format.Substring(idx_lastDot, idx_firstComma - idx_lastDot);
            string part3 = format.Substring(idx_firstComma + count);

            return part1 + removed + part2 + part3;
        }

        private static string ConvertExcelBlankPartsToDotNet(string format)
        {
            // An empty section (a leading or trailing ';' or ";;") becomes the empty literal "" so
            // that it prints nothing rather than taking another section's format. For example,
            // 0;;0 becomes 0;"";0. format must be non-empty for format[0].
            if (format[0] == ';' || format[format.Length - 1] == ';' || format.Contains(";;"))
            {
                return JoinFormatParts(SplitFormatParts(format).Select(p => p == "" ? "\"\"" : p));
            }

            return format;
        }

        private static string[] SplitFormatParts(string format)
        {
            return format.Split(';');
        }

        private static string JoinFormatParts(IEnumerable<string> formatParts)
        {
            return StringExtensions.Join(formatParts, ";");
        }

        private static string ConvertExcelDateFormatStringToDotNet(string format)
        {
            // Everything is lowercased and every m becomes the month code M. M runs just before
            // seconds or just after hours are then turned back into minutes. For example,
            // dd/mm/yyyy hh:mm:ss becomes dd/MM/yyyy hh:mm:ss.
            var temp = Regex.Replace(Regex.Replace(format.ToLower().Replace('m', 'M'), @"([^M]|^)M{1,2}[^yMdhms]{0,}(s)",
                                        new MatchEvaluator(ReplaceMs)), @"(h)[^yMdhms]{0,}M{1,2}([^M]|$)",
                                       new MatchEvaluator(ReplaceMs));
            return temp;
        }

        static string ReplaceMs(Match m)
        {
            return m.Value.Replace('M', 'm');
        }

        /// <summary>
        /// DOESNT WORK FOR ALL DATES. 
        /// Determines whether the supplied format string is likely to contain and DateTime values or not.
        /// </summary>
        /// <param name="format">The number format string.</param>
        /// <returns>true if the format string is likely to produce DateTime values.</returns>
        public static bool IsDotNetFormatStringDateTime(string format)
        {
            return IsFormatStringDateTime(format, StringComparison.Ordinal);
        }

        /// <summary>
        /// DOESNT WORK FOR ALL DATES. 
        /// Determines whether the supplied format string is likely to contain and DateTime values or not.
        /// </summary>
        /// <param name="format">The number format string.</param>
        /// <returns>true if the format string is likely to produce DateTime values.</returns>
        public static bool IsExcelFormatStringDateTime(string format)
        {
            return IsFormatStringDateTime(format, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFormatStringDateTime(string format, StringComparison comp)
        {
            if (format.IsNullOrEmpty())
            {
                return false;
            }

            // A format counts as a date when it has day and month codes, or month and year codes.
            // Excel is compared ignoring case, so mm counts as a month there. .NET is compared
            // ordinally, so only an uppercase M counts and HH:mm is not a date.
            if  ((format.Contains("d", comp) && format.Contains("M", comp)) ||
                (format.Contains("M", comp) && format.Contains("y", comp)))
            {
                return true;
            }
            return false;
        }

		/// <summary>
		/// Gets the ISO currency symbol given a current culture.
		/// </summary>
		/// <param name="currentCulture">The current culture.</param>
		/// <returns>The ISO currency format if available otherwise "USD"</returns>
		/// <remarks>This will only get the currency symbol for a valid culture.</remarks>
		public static string GetISOCurrencySymbol(CultureInfo currentCulture)
		{
			string ISOCurrencySymbol = null;

			// A neutral culture has no region, so its ISO code is looked up from its currency
			// symbol. A symbol that is not in the map ends at USD.
			if (currentCulture.IsNeutralCulture)
			{
				if (SymbolToISOMap.TryGetValue(currentCulture.NumberFormat.CurrencySymbol, out ISOCurrencySymbol))
				{
					return ISOCurrencySymbol;
				}
			}
			else
			{
				RegionInfo ri = null;

				try
				{
					// The name is tried first and the LCID second. Either constructor can throw,
					// and a failure in both ends at USD.
					ri = new RegionInfo(currentCulture.Name);
				}
				catch
				{
				}

				if (ri == null)
				{
					try
					{
						ri = new RegionInfo(currentCulture.LCID);
					}
					catch
					{
					}
				}

				if (ri != null)
				{
					return ri.ISOCurrencySymbol;
				}
			}

			return DefaultISOCurrencySymbol;
		}

        /// <summary>
        /// Gets the currency symbol given an ISO currency code.
        /// </summary>
        /// <param name="currCode">The ISO currency code.</param>
        /// <returns>The currency symbol if available otherwise "$"</returns>
        /// <remark>This will extract the Currency symbol using a mapping built from the regions known to .NET</remark>
        public static string GetISOCurrencySymbolFromCurrencyCode(string currCode)
        {
            string symbol;
            // The lookup is case-sensitive, so usd finds nothing and gives $. A null code throws
            // from the dictionary lookup.
            ISOToSymbolMap.TryGetValue(currCode, out symbol);

            return (symbol != null ? symbol : DefaultCurrencySymbol);
        }

		/// <summary>
		/// Symbol to ISO mapping
		/// </summary>
		private static Dictionary<string, string> _symbolToISOMap;

		private static Dictionary<string, string> SymbolToISOMap
		{
			get
			{
				// The map is built once on first use. If threads race, the builder may run more
				// than once, but all callers get the one stored dictionary.
				return LazyInitializer.EnsureInitialized(ref _symbolToISOMap, InitSymbolToISOMap);
			}
		}

		private static Dictionary<string, string> InitSymbolToISOMap()
		{
			// Cultures that cannot produce a RegionInfo are dropped. Grouping stops ToDictionary
			// from throwing when regions share a symbol, and the first region in culture order
			// decides the ISO code.
			return CultureInfo.GetCultures(CultureTypes.AllCultures)
						  .Where(c => !c.IsNeutralCulture)
						  .Select(culture =>
						  {
							  try
							  {
								  return new RegionInfo(culture.Name);
							  }
							  catch
							  {
								  return null;
							  }
						  }).Where(ri => ri != null)
							.GroupBy(ri => ri.CurrencySymbol)
							.ToDictionary(x => x.Key, x => x.First().ISOCurrencySymbol);
		}

        /// <summary>
        /// ISO to Symbol mapping
        /// </summary>
        private static Dictionary<string, string> _isoCurrToSymbol;

        private static Dictionary<string, string> ISOToSymbolMap
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _isoCurrToSymbol, InitISOToSymbolMap);
            }
        }

        private static Dictionary<string, string> InitISOToSymbolMap()
        {
            // This is the symbol map with key and value swapped. For a code used by several
            // regions, the first region's symbol is kept.
            return CultureInfo.GetCultures(CultureTypes.AllCultures)
                          .Where(c => !c.IsNeutralCulture)
                          .Select(culture =>
                          {
                              try
                              {
                                  return new RegionInfo(culture.Name);
                              }
                              catch
                              {
                                  return null;
                              }
                          }).Where(ri => ri != null)
                            .GroupBy(ri => ri.ISOCurrencySymbol)
                            .ToDictionary(x => x.Key, x => x.First().CurrencySymbol);
        }

        /// <summary>
        /// Converts a dot net (.net) numeric format code to an Excel 
        /// number format code that will output the number with a specific number of significant digits.
        /// </summary>
        /// <param name="format">Excel number format</param>
        /// <param name="value">Value of the cell containing the format code</param>
        /// <param name="noSigDigits">Number of significant digits required</param>
        /// <returns>Excel number format with the specified number of significant digits</returns>
        public static string ToSignificantFigures(string format, double value, int noSigDigits)
        {
            // Check to see if this is a compound format. If so handle all formats separately.
            if (format.IndexOf(';')>-1)
            {
                // Each section is converted on its own with the same value and digit count.
                return JoinFormatParts(SplitFormatParts(format).Select((part) => ToSignificantFigures(part, value, noSigDigits)));
            }

            string wholeComponent, partialComponent, lastComponent;
            if (format == ExcelStandardFormat)
	        {
		        // Taken this explicitly because it has no decimal part so the next piece of
                // code does not assume there is one. Stardard it taken to be what is displayed
                // in the general number format in the AS Platform 10 July Update. i.e. 0.00
                wholeComponent = "0";
                partialComponent = null;
	        }
	        else
	        {
                // Caution not all formats will use a period delimeter. Depending on Country ISO
                // some will use a comma.
            	int decimalPoint = format.IndexOf('.');
                char[] trimChars = new char[] { '0', '#' };
                if (decimalPoint > -1)
                {
                    wholeComponent = format.Substring(0, decimalPoint);
					// The digits after the point are dropped and only trailing text such as % is
					// kept, because the new decimals come from lastComponent. For example, 0.00%
					// gives whole 0 and partial %.
					partialComponent = format.Substring(decimalPoint + 1).TrimStart(trimChars);
                }
                else
                {
                    // Without a point, the split falls after the last 0 or #, so 0% gives 0 and %.
                    int z = format.LastIndexOfAny(trimChars); 
                    if (z > -1)
                    {
                        wholeComponent = format.Substring(0, z+1);
                        partialComponent = format.Substring(z+1);
                    }
                    else
                    {
                        // Abort and return the Excel as it is. This is case where we dont know how formed
                        // to add the required spigits. As we do not know if thousand seperators were used.
                        return format;
                    }                    
                }                
            }

            lastComponent = null;
            if (!value.IsInteger())
            {
                // This is a .NET Cast to remove the part after the decimal place
                int decimalPlacesRequired = value == 0 ? 0 : (int)Math.Floor(Math.Log10(Math.Abs(value)))+1;
                if (decimalPlacesRequired < noSigDigits)
                {
                    // With 4 significant digits, 12.345 needs 4 - 2 - 1 = 1 extra #, giving .0#,
                    // so #,##0.00 becomes #,##0.0#. The count is never negative because
                    // decimalPlacesRequired < noSigDigits here.
                    lastComponent = ".0" + new string('#' ,noSigDigits - decimalPlacesRequired -1);
                }
            }
            // When value.IsInteger() holds or the integer part already has enough digits, no
            // decimals are added and the format's own decimals are lost. For example, #,##0.00
            // with 12345.6 and 3 digits becomes #,##0.
            return wholeComponent + lastComponent + partialComponent;
        }
    }
}
