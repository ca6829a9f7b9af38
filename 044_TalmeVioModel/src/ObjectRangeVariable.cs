/*
 * Exposes the raw value of a range's first cell as an object, or null when the range is invalid.
 */
using System;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

using TalmeVio.Resources;

namespace TalmeVio.Model
{
  public class ObjectRangeVariable : RangeVariable<object>
  {
    public ObjectRangeVariable() : base()
    {
    }

    public ObjectRangeVariable(Range range) : base(range)
    {
    }

    protected override string TypeString => "Object";

    protected override object GetValueFromRange()
    {
      if (TryGetValue(this.Range.FirstCell, out object value))
        return value;
      else
        return null;
    }

    /// <summary>
    /// Succeeds for any valid cell, including an empty one, and performs no conversion.
    /// </summary>
    internal static bool TryGetValue(Range cell, out object output)
    {
      if (!cell.IsValid)
      {
        output = null;
        return false;
      }
      output = cell.Value;
      return true;
    }
  }
}
