/*
 * Reads the first cell of a range as a DateTime and falls back to DateTime.MinValue when the cell
 * cannot be converted. The conversion rules sit in the internal static TryGetValue, which works on
 * any single cell.
 */
using System;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

using TalmeVio.Resources;

namespace TalmeVio.Model
{
  public class DateTimeRangeVariable : RangeVariable<DateTime>
  {
    #region Constructors
    public DateTimeRangeVariable() : base()
    {
    }

    public DateTimeRangeVariable(Range range) : base(range)
    {
    }
    #endregion

    #region Implementation

    protected override string TypeString => "DateTime";

    protected override DateTime GetValueFromRange()
    {
      if (TryGetValue(this.Range.FirstCell, out DateTime value))
        return value;
      else
        return DateTime.MinValue;
    }
    #endregion

    internal static bool TryGetValue(Range cell, out DateTime output)
    {
      if (!cell.IsValid)
      {
        output = DateTime.MinValue;
        return false;
      }
      var cellType = cell.ValueType;
      object value = cell.Value;

      switch (cellType)
      {
        // Numeric cells are read as OLE Automation dates: 1.0 becomes 31 Dec 1899 and 1.5 is noon
        // that day. Out-of-range numbers make FromOADate throw ArgumentException, which is
        // swallowed and leads to MinValue.
        case CellValueTypes.Number:
          try
          {
            output = DateTime.FromOADate((double)value);
            return true;
          }
          catch (ArgumentException)
          {
          }
          break;
        // Text is parsed by DateTime.TryParse under the current culture. Every other cell type
        // fails.
        case CellValueTypes.Text:
          if (DateTime.TryParse(value.ToString(), out DateTime oDate))
          {
            output = oDate;
            return true;
          }
          break;
      }
      output = DateTime.MinValue;
      return false;
    }
  }
}
