using System;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
  /// <summary>
  /// Static class provinding methods that produce chatacter strings
  /// that are parseble by the VB XmlDocument class.
  /// </summary>
  public static class XmlVbConversion
  {
    public static string ToXml(this bool b)
    {
      return (b ? "1" : "0");
    }

    public static string ToXml(this System.Enum e)
    {
      // Enums are written as their integer value, for example a value of 2 becomes "2".
      return (ToXml(Convert.ToInt32(e)));
    }

    public static string ToXml(int i)
    {
      return (XmlConvert.ToString(i));
    }

    public static string ToXml(double d)
    {
      return(XmlConvert.ToString(d));
    }

    public static bool BoolFromXml(this string s)
    {
      // Only "1" counts as true, so "true" or "True" read as false.
      return (s == "1");
    }
  }
}
