/*
 * Converts typed cell values into a pair of strings, a culture-invariant value string and a
 * caption built by TabularCaptionHelper with the constructor's culture, and parses value strings
 * back into typed values. The two object overloads pick a typed overload, either from a declared
 * DataTypes or from the type ReaderHelper.GetValue detects. The nullable overloads send missing
 * values to GetNullValueAndCaption. The OrNull parsers read null or empty input as null, so an
 * empty value string written for a null reads back as null.
 */
using System;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Extensions;
using TalmeVio.View.Tabular;

namespace TalmeVio.View.DataView
{
  public class DataTypeUIHelper
  {
    /// <summary>
    /// Used only for captions; value strings ignore it and always use the invariant culture.
    /// </summary>
    private CultureInfo _culture;

    public DataTypeUIHelper(CultureInfo culture)
    {
      _culture = culture;
    }

    /// <summary>
    /// Casts o directly, so o must already be boxed as the matching type: a boxed int under Numeric
    /// throws InvalidCastException, and a null o throws for every type except String. Unlisted
    /// DataTypes values take the string cast.
    /// </summary>
    public void ToUIValue(object o, DataTypes dt, out string value, out string caption)
    {
      switch (dt)
      {
        case DataTypes.Numeric:
          ToUIValue((double)o, out value, out caption);
          break;
        case DataTypes.DateTime:
          ToUIValue((DateTime)o, out value, out caption);
          break;
        case DataTypes.Boolean:
          ToUIValue((bool)o, out value, out caption);
          break;
        case DataTypes.String:
        default:
          ToUIValue((string)o, out value, out caption);
          break;
      }
    }

    /// <summary>
    /// GetValue fills all four out variables but returns the detected type, and only the variable
    /// for that type is read.
    /// </summary>
    public void ToUIValue(object o, out string value, out string caption)
    {
      switch (ReaderHelper.GetValue(o, out double dValue, out bool bValue, out DateTime dtValue, out string sValue))
      {
        case DataTypes.Numeric:
          ToUIValue(dValue, out value, out caption);
          return;
        case DataTypes.Boolean:
          ToUIValue(bValue, out value, out caption);
          return;
        case DataTypes.DateTime:
          ToUIValue(dtValue, out value, out caption);
          return;
        case DataTypes.String:
        default:
          ToUIValue(sValue, out value, out caption);
          return;
      }
    }

    /// <summary>
    /// Passes s through unchanged, so a null string gives a null value here, unlike the nullable
    /// overloads, which give "".
    /// </summary>
    public void ToUIValue(string s, out string value, out string caption)
    {
      value = s;
      caption = TabularCaptionHelper.GetCaption(_culture, s);
    }

    public void ToUIValue(int i, out string value, out string caption)
    {
      value = i.ToString(CultureInfo.InvariantCulture);
      caption = TabularCaptionHelper.GetCaption(_culture, i);
    }

    public void ToUIValue(double d, out string value, out string caption)
    {
      // With the invariant culture 1234.5 becomes "1234.5" even when _culture writes decimals with
      // a comma, so DoubleFromUIValue can read it back.
      value = d.ToString(CultureInfo.InvariantCulture);
      caption = TabularCaptionHelper.GetCaption(_culture, d);
    }

    public void ToUIValue(bool b, out string value, out string caption)
    {
      // Produces "True" or "False", which bool.Parse in BoolFromUIValue accepts.
      value = b.ToString(CultureInfo.InvariantCulture);
      caption = TabularCaptionHelper.GetCaption(_culture, b);
    }

    public void ToUIValue(DateTime dt, out string value, out string caption)
    {
      // The fixed pattern stops at whole seconds, so 12:00:00.750 is written as "…12:00:00" and
      // reads back without the 750 ms.
      value = dt.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo);
      caption = TabularCaptionHelper.GetCaption(_culture, dt);
    }

    public void ToUIValue(int? i, out string value, out string caption)
    {
      if (!i.HasValue)
        GetNullValueAndCaption(out value, out caption);
      else
        ToUIValue(i.Value, out value, out caption);
    }

    public void ToUIValue(double? d, out string value, out string caption)
    {
      if (!d.HasValue)
        GetNullValueAndCaption(out value, out caption);
      else
        ToUIValue(d.Value, out value, out caption);
    }

    public void ToUIValue(bool? b, out string value, out string caption)
    {
      if (!b.HasValue)
        GetNullValueAndCaption(out value, out caption);
      else
        ToUIValue(b.Value, out value, out caption);
    }

    public void ToUIValue(DateTime? dt, out string value, out string caption)
    {
      if (!dt.HasValue)
        GetNullValueAndCaption(out value, out caption);
      else
        ToUIValue(dt.Value, out value, out caption);
    }

    /// <summary>
    /// Shared by the four nullable overloads so that every missing value gets the same empty value
    /// and null caption.
    /// </summary>
    private void GetNullValueAndCaption(out string value, out string caption)
    {
      value = "";  // Must return empty string, not null
      caption = TabularCaptionHelper.GetNullCaption(_culture);
    }

    public string StringFromUIValue(string val)
    {
      return val;
    }
    public int IntFromUIValue(string val)
    {
      // Throws FormatException on empty or non-numeric text; callers that may see blanks use
      // IntOrNullFromUIValue.
      return int.Parse(val, NumberFormatInfo.InvariantInfo);
    }
    public double DoubleFromUIValue(string val)
    {
      return double.Parse(val, NumberFormatInfo.InvariantInfo);
    }
    public bool BoolFromUIValue(string val)
    {
      return bool.Parse(val);
    }
    public DateTime DateTimeFromUIValue(string val)
    {
      // Reads the "yyyy-MM-dd HH:mm:ss" strings written by the DateTime overload above.
      return DateTime.Parse(val, DateTimeFormatInfo.InvariantInfo);
    }

    /// <summary>
    /// Only null and "" map to null; a whitespace-only string still reaches the parser and throws.
    /// </summary>
    public int? IntOrNullFromUIValue(string val)
    {
      return string.IsNullOrEmpty(val) ? (int?)null : IntFromUIValue(val);
    }
    public double? DoubleOrNullFromUIValue(string val)
    {
      return string.IsNullOrEmpty(val) ? (double?)null : DoubleFromUIValue(val);
    }
    public bool? BoolOrNullFromUIValue(string val)
    {
      return string.IsNullOrEmpty(val) ? (bool?)null : BoolFromUIValue(val);
    }
    public DateTime? DateTimeOrNullFromUIValue(string val)
    {
      return string.IsNullOrEmpty(val) ? (DateTime?)null : DateTimeFromUIValue(val);
    }
  }
}
