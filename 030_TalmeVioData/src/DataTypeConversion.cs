/*
 * Formats values as culture-aware strings and parses them back, choosing the conversion by
 * DataTypes category or by the argument's static type. Object and nullable overloads funnel into
 * the plain typed overloads, which do the formatting; the nullable overloads decide whether a
 * missing value becomes null or an empty string. Parsing runs the other way: the plain FromString
 * methods call the NullFromString ones and take .Value, and ObjectFromString dispatches to them by
 * category. The format string shapes int, double and DateTime output and exact date parsing;
 * elsewhere it only switches number styles or is ignored.
 */
using System;
using System.Globalization;

namespace TalmeVio.Data
{
  public static class DataTypeConversion
  {
    /// <summary>
    /// Each category unboxes with a direct cast, so o must be exactly a double for Numeric, a bool
    /// for Boolean, a DateTime for DateTime, or a string for Other. A boxed int under Numeric
    /// throws InvalidCastException. Null returns null before any cast.
    /// </summary>
    public static string ToString(CultureInfo culture, object o, DataTypes dt, string formatString = null)
    {
      if (o == null)
      {
        return null;
      }

      switch (dt)
      {
        case DataTypes.Numeric:
          return ToString(culture, (double)o, formatString);

        case DataTypes.Boolean:
          return ToString(culture, (bool)o, formatString);

        case DataTypes.DateTime:
          return ToString(culture, (DateTime)o, formatString);

        case DataTypes.Other:
          return ToString(culture, (string)o, formatString);

        default:
          throw new NotImplementedException($"'{dt}' is not a recognised {nameof(dt)}.");
      }
    }

    public static string ToString(CultureInfo culture, int? i, string formatString = null)
    {
      return ToString(culture, i, false, formatString);
    }
    public static string ToString(CultureInfo culture, double? d, string formatString = null)
    {
      return ToString(culture, d, false, formatString);
    }
    public static string ToString(CultureInfo culture, bool? b, string formatString = null)
    {
      return ToString(culture, b, false, formatString);
    }
    public static string ToString(CultureInfo culture, DateTime? dt, string formatString = null)
    {
      return ToString(culture, dt, false, formatString);
    }


    /// <summary>
    /// A non-null value goes to the plain overload; nullToEmptyString only decides between "" and
    /// null for a missing value. The four overloads below follow the same rule.
    /// </summary>
    public static string ToString(CultureInfo culture, string s, bool nullToEmptyString, string formatString = null)
    {
      if (s != null)
      {
        return ToString(culture, s, formatString);
      }
      else if (nullToEmptyString)
      {
        return "";
      }
      else
      {
        return null;
      }
    }

    public static string ToString(CultureInfo culture, int? i, bool nullToEmptyString, string formatString = null)
    {
      if (i != null)
      {
        return ToString(culture, i.Value, formatString);
      }
      else if (nullToEmptyString)
      {
        return "";
      }
      else
      {
        return null;
      }
    }
    public static string ToString(CultureInfo culture, double? d, bool nullToEmptyString, string formatString = null)
    {
      if (d != null)
      {
        return ToString(culture, d.Value, formatString);
      }
      else if (nullToEmptyString)
      {
        return "";
      }
      else
      {
        return null;
      }
    }
    public static string ToString(CultureInfo culture, bool? b, bool nullToEmptyString, string formatString = null)
    {
      if (b != null)
      {
        return ToString(culture, b.Value, formatString);
      }
      else if (nullToEmptyString)
      {
        return "";
      }
      else
      {
        return null;
      }
    }
    public static string ToString(CultureInfo culture, DateTime? dt, bool nullToEmptyString, string formatString = null)
    {
      if (dt != null)
      {
        return ToString(culture, dt.Value, formatString);
      }
      else if (nullToEmptyString)
      {
        return "";
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Culture and format string are ignored; the text is returned unchanged.
    /// </summary>
    public static string ToString(CultureInfo culture, string s, string formatString = null)
    {
      return s;
    }
    public static string ToString(CultureInfo culture, int i, string formatString = null)
    {
      return i.ToString(formatString, culture);
    }
    public static string ToString(CultureInfo culture, double d, string formatString = null)
    {
      return d.ToString(formatString, culture);
    }
    /// <summary>
    /// The format string is ignored, and bool formatting does not vary with culture, so the result
    /// is always "True" or "False".
    /// </summary>
    public static string ToString(CultureInfo culture, bool b, string formatString = null)
    {
      return b.ToString(culture);
    }
    /// <summary>
    /// Without a format, a value whose hour, minute and second are all zero shows only the short
    /// date; any other time adds the short time pattern. Milliseconds are not checked, so
    /// 00:00:00.5 still counts as midnight.
    /// </summary>
    public static string ToString(CultureInfo culture, DateTime dt, string formatString = null)
    {
      if (formatString == null)
      {
          if (dt.Hour == 0 && dt.Minute == 0 && dt.Second == 0)
          {
              formatString = culture.DateTimeFormat.ShortDatePattern;
          }
          else
          {
              formatString = culture.DateTimeFormat.ShortDatePattern
                      + " " + culture.DateTimeFormat.ShortTimePattern;
          }
      }

      return dt.ToString(formatString, culture);
    }
    /// <summary>
    /// Null or empty text yields null for every category before dispatch, so the throwing
    /// FromString methods are never reached with empty text from here. Numeric text always comes
    /// back as a boxed double.
    /// </summary>
    public static object ObjectFromString(CultureInfo culture, string s, DataTypes dt, string formatString = null)
    {
      if (string.IsNullOrEmpty(s))
      {
        return null;
      }

      switch (dt)
      {
        case DataTypes.Numeric:
          return DoubleFromString(culture, s, formatString);

        case DataTypes.Boolean:
          return BooleanFromString(culture, s, formatString);

        case DataTypes.DateTime:
          return DateTimeFromString(culture, s, formatString);

        case DataTypes.Other:
          return s;

        default:
          throw new NotImplementedException($"'{dt}' is not a recognised {nameof(dt)}.");
      }
    }

    /// <summary>
    /// These wrappers take .Value of the nullable result, so null or empty text throws
    /// InvalidOperationException instead of giving a default.
    /// </summary>
    public static int IntFromString(CultureInfo culture, string s, string formatString)
    {
      return IntNullFromString(culture, s, formatString).Value;
    }
    public static double DoubleFromString(CultureInfo culture, string s, string formatString)
    {
      return DoubleNullFromString(culture, s, formatString).Value;
    }
    public static bool BooleanFromString(CultureInfo culture, string s, string formatString)
    {
      return BooleanNullFromString(culture, s, formatString).Value;
    }
    public static DateTime DateTimeFromString(CultureInfo culture, string s, string formatString)
    {
      return DateTimeNullFromString(culture, s, formatString).Value;
    }

    /// <summary>
    /// The format string's content is never used; a non-null one only switches to NumberStyles.Any.
    /// For example, under en-US, "1,234" or "(5)" parses with a format string but throws
    /// FormatException without one, since int.Parse then allows only a sign and surrounding
    /// whitespace.
    /// </summary>
    public static int? IntNullFromString(CultureInfo culture, string s, string formatString)
    {
      if (!string.IsNullOrEmpty(s))
      {
        return formatString == null
                ? int.Parse(s, culture)
                : int.Parse(s, NumberStyles.Any, culture);
      }
      return null;
    }
    public static double? DoubleNullFromString(CultureInfo culture, string s, string formatString)
    {
      if (!string.IsNullOrEmpty(s))
      {
        return formatString == null
                ? double.Parse(s, culture)
                : double.Parse(s, NumberStyles.Any, culture);
      }
      return null;
    }
    /// <summary>
    /// Culture and format are ignored. bool.Parse accepts only "True" or "False" in any letter
    /// case, with surrounding whitespace allowed, and throws FormatException on any other text.
    /// </summary>
    public static bool? BooleanNullFromString(CultureInfo culture, string s, string formatString)
    {
      if (!string.IsNullOrEmpty(s))
      {
        return bool.Parse(s);
      }
      return null;
    }
    public static DateTime? DateTimeNullFromString(CultureInfo culture, string s, string formatString)
    {
      if (string.IsNullOrEmpty(s))
      {
        return null;
      }

      // The exact format is tried first, so text matching the format is read by it even when it is
      // purely numeric or the culture would read it differently.
      if (formatString != null && DateTime.TryParseExact(s, formatString, culture, DateTimeStyles.None, out DateTime dt))
      {
        return dt;
      }

      // Any other text that reads as an invariant-culture number is taken as an OLE Automation
      // date, e.g. "45000" becomes 16 Mar 2023, so purely numeric date text never reaches the
      // culture parse.
      if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double oaDate))
      {
        return DateTime.FromOADate(oaDate);
      }

      // The numeric test uses the invariant culture with NumberStyles.Float, so text such as "1,5"
      // fails it and is read here by the culture instead. Unreadable text throws FormatException.
      return DateTime.Parse(s, culture);
    }
  }

}
