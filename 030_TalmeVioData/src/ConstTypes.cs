/*
 * Translates between CLR types and the DataTypes categories. GetType picks one representative type
 * per category: every Numeric value is represented as double, and anything unmatched as string.
 * GetDataType classifies a runtime value by comparing its exact type against the cached Type
 * fields, so nine different numeric types all collapse to Numeric.
 */
using System;

namespace TalmeVio.Data
{
  public static class ConstTypes
  {
    public static readonly Type Double = typeof(double);
    public static readonly Type Decimal = typeof(decimal);
    public static readonly Type Float = typeof(float);
    public static readonly Type Short = typeof(short);
    public static readonly Type Int = typeof(int);
    public static readonly Type Long = typeof(long);
    public static readonly Type UShort = typeof(ushort);
    public static readonly Type UInt = typeof(uint);
    public static readonly Type ULong = typeof(ulong);
    public static readonly Type Bool = typeof(bool);
    public static readonly Type DateTime = typeof(DateTime);
    public static readonly Type String = typeof(string);
    public static readonly Type Byte = typeof(byte);


    public static Type GetType(DataTypes dt)
    {
      switch (dt)
      {
        case DataTypes.Numeric:
          return Double;

        case DataTypes.DateTime:
          return DateTime;

        case DataTypes.Boolean:
          return Bool;

        default:
          return String;
      }
    }

    /// <summary>
    /// Null returns Other rather than throwing. Matching is by exact type identity, so a char, for
    /// example, falls through to Other.
    /// </summary>
    public static DataTypes GetDataType(object val)
    {
      if (val == null)
      {
        return DataTypes.Other;
      }

      var t = val.GetType();
      if (t == Double || t == Decimal || t == Float
          || t == Short || t == Int || t == Long
          || t == UShort || t == UInt || t == ULong)
      {
        return DataTypes.Numeric;
      }
      if (t == DateTime)
      {
        return DataTypes.DateTime;
      }
      if (t == Bool)
      {
        return DataTypes.Boolean;
      }

      return DataTypes.Other;
    }
  }
}
