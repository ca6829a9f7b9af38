using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace TalmeVio.Model
{
  /// <summary>
  /// Base for variables that read every cell of a range into an array. The type name set by each
  /// subclass is written to XML so that a reader can tell the element type.
  /// </summary>
  public abstract class RangeVariableArray<T> : RangeVariable, IVariable<T[]>
  {
    private string _typeName;
    /// <summary>
    /// Subclasses return false to drop a cell. The nullable variants always return true and put
    /// null in that cell's slot, so their arrays keep one entry per cell.
    /// </summary>
    protected abstract bool TryGetValue(Range cell, out T output);
    /// <summary>
    /// Each read walks the range again, so repeated reads reflect the current cell contents and
    /// each one builds a new array.
    /// </summary>
    public T[] Value => GetValues().ToArray();

    public override object BoxedValue => Value;

    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariable"/> class.
    /// </summary>
    public RangeVariableArray(string typeName) : base()
    {
      _typeName = typeName;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class with a range.
    /// </summary>
    /// <param name="oTarget">The range that this variable covers.</param>
    public RangeVariableArray(string typeName, Range oTarget) : this(typeName)
    {
      Range = oTarget;
    }

    /// <summary>
    /// Gets the underlying values of the range.
    /// </summary>
    /// <value>The underlying values of the range.</value>
    public T[] GetValues()
    {
      if (RangeIsOK)
      {
        List<T> collectedValues = new List<T>();
        Range rangeToCheck = GetRangeToCheck();
        if (rangeToCheck == null)
        {
          return new T[0];
        }
        // Cells that fail conversion are skipped, so for the non-nullable types an index in the
        // result need not match the cell's position in the range.
        foreach (Range rangeCell in rangeToCheck)
        {
          if (TryGetValue(rangeCell, out T cellValue))
          {
            collectedValues.Add(cellValue);
          }
        }
        return collectedValues.ToArray();
      }
      else
        return new T[0];
    }

    /// <summary>
    /// For ranges of 100 or more cells, Intersect can return null when the range lies outside the
    /// used range, and the value is then null.
    /// </summary>
    public override object UnderlyingValue => GetRangeToCheck()?.Value;

    private Range GetRangeToCheck()
    {
      // Large selections, such as whole columns, are cut down to the sheet's used range so that
      // empty cells are not iterated. For example, A:A on a sheet using A1:C20 is read as A1:A20.
      if (Range.Count >= 100)
        return Range.Intersect(Range.Worksheet.UsedRange);
      else
        return Range;
    }

    public override void WriteXml(XmlWriter writer)
    {
      WriteXml(writer, Name);
    }

    public override void WriteXml(XmlWriter writer, string XmlName)
    {
      writer.WriteStartElement("rangevariablearray");
      writer.WriteAttributeString("type", _typeName);
      if (XmlName != null)
        writer.WriteAttributeString("name", XmlName);

      // An invalid range writes only the type and name, and the loaded array then has no range.
      if (RangeIsOK)
      {
        WriteRangeXml(writer);
      }
      writer.WriteEndElement();
    }

    /// <summary>
    /// Generates an object from its XML representation.
    /// </summary>
    /// <param name="reader"></param>
    public override void ReadXml(XmlReader reader)
    {
      // The caller must position the reader on the array's own element before calling.
      if (reader.LocalName != "rangevariablearray")
      {
        throw new Exception("Unexpected Node");
      }
      // This must be captured before moving through the attributes, because once the reader sits
      // on an attribute IsEmptyElement no longer describes the element.
      bool isEmpty = reader.IsEmptyElement;
      // Only the name attribute is read back. The type attribute is ignored, so the element type
      // comes from the class doing the loading.
      while (reader.MoveToNextAttribute())
      {
        if (reader.Name == "name")
          Name = reader.Value;
      }
      if (isEmpty)
      {
        reader.Read();
        return;
      }

      reader.Read();

      // read the values we expect
      while (true)
      {
        // The loop ends only at the closing rangevariablearray element; unknown children are
        // skipped, so newer files with extra elements still load. The ReadElementContent calls
        // already advance the reader, hence continue rather than Skip.
        switch (reader.LocalName)
        {
          case "rangevariablearray":
            reader.Read();
            return;
          case "range":
            ReadRangeXml(reader);
            continue;
          case "address":
            SetAddress(reader.ReadElementContentAsString());
            continue;
          case "worksheetname":
            SetWorksheetName(reader.ReadElementContentAsString());
            continue;
        }
        reader.Skip();
      }
    }
  }

  //**************************************************************
  public class IntRangeVariableArray : RangeVariableArray<int>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class.
    /// </summary>
    public IntRangeVariableArray() : base("Int32")
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class with a range.
    /// </summary>
    /// <param name="oTarget">The range that this variable covers.</param>
    public IntRangeVariableArray(Range oTarget) : base("Int32", oTarget)
    {
    }

    protected override bool TryGetValue(Range cell, out int output) => IntRangeVariable.TryGetValue(cell, out output);
  }
  //**************************************************************
  public class DoubleRangeVariableArray : RangeVariableArray<double>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class.
    /// </summary>
    public DoubleRangeVariableArray() : base("Double")
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class with a range.
    /// </summary>
    /// <param name="oTarget">The range that this variable covers.</param>
    public DoubleRangeVariableArray(Range oTarget) : base("Double", oTarget)
    {
    }

    protected override bool TryGetValue(Range cell, out double output) => DoubleRangeVariable.TryGetValue(cell, out output);
  }
  //**************************************************************
  public class BoolRangeVariableArray : RangeVariableArray<bool>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class.
    /// </summary>
    public BoolRangeVariableArray() : base("Boolean")
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class with a range.
    /// </summary>
    /// <param name="oTarget">The range that this variable covers.</param>
    public BoolRangeVariableArray(Range oTarget) : base("Boolean", oTarget)
    {
    }

    protected override bool TryGetValue(Range cell, out bool output) => BoolRangeVariable.TryGetValue(cell, null, null, out output);
  }
  //**************************************************************
  public class StringRangeVariableArray : RangeVariableArray<string>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class.
    /// </summary>
    public StringRangeVariableArray() : base("String")
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class with a range.
    /// </summary>
    /// <param name="oTarget">The range that this variable covers.</param>
    public StringRangeVariableArray(Range oTarget) : base("String", oTarget)
    {
    }

    protected override bool TryGetValue(Range cell, out string output) => StringRangeVariable.TryGetValue(cell, out output);
  }
  //**************************************************************
  public class DateTimeRangeVariableArray : RangeVariableArray<DateTime>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class.
    /// </summary>
    public DateTimeRangeVariableArray() : base("DateTime")
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class with a range.
    /// </summary>
    /// <param name="oTarget">The range that this variable covers.</param>
    public DateTimeRangeVariableArray(Range oTarget) : base("DateTime", oTarget)
    {
    }
    protected override bool TryGetValue(Range cell, out DateTime output) => DateTimeRangeVariable.TryGetValue(cell, out output);
  }
  //**************************************************************
  public class ObjectRangeVariableArray : RangeVariableArray<object>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class.
    /// </summary>
    public ObjectRangeVariableArray() : base("Object")
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class with a range.
    /// </summary>
    /// <param name="oTarget">The range that this variable covers.</param>
    public ObjectRangeVariableArray(Range oTarget) : base("Object", oTarget)
    {
    }

    protected override bool TryGetValue(Range cell, out object output) => ObjectRangeVariable.TryGetValue(cell, out output);
  }
  //**************************************************************
  public class IntNullRangeVariableArray : RangeVariableArray<int?>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class.
    /// </summary>
    public IntNullRangeVariableArray() : base("Int32?")
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class with a range.
    /// </summary>
    /// <param name="oTarget">The range that this variable covers.</param>
    public IntNullRangeVariableArray(Range oTarget) : base("Int32?", oTarget)
    {
    }

    /// <summary>
    /// Always returns true so that unreadable cells become null entries instead of being dropped.
    /// </summary>
    protected override bool TryGetValue(Range cell, out int? output)
    {
      if (IntRangeVariable.TryGetValue(cell, out int value))
        output = value;
      else
        output = null;
      return true;
    }
  }
  //**************************************************************
  public class DoubleNullRangeVariableArray : RangeVariableArray<double?>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class.
    /// </summary>
    public DoubleNullRangeVariableArray() : base("Double?")
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class with a range.
    /// </summary>
    /// <param name="oTarget">The range that this variable covers.</param>
    public DoubleNullRangeVariableArray(Range oTarget) : base("Double?", oTarget)
    {
    }

    protected override bool TryGetValue(Range cell, out double? output)
    {
      if (DoubleRangeVariable.TryGetValue(cell, out double value))
        output = value;
      else
        output = null;
      return true;
    }
  }
  //**************************************************************
  public class BoolNullRangeVariableArray : RangeVariableArray<bool?>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class.
    /// </summary>
    public BoolNullRangeVariableArray() : base("Boolean?")
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class with a range.
    /// </summary>
    /// <param name="oTarget">The range that this variable covers.</param>
    public BoolNullRangeVariableArray(Range oTarget) : base("Boolean?", oTarget)
    {
    }

    protected override bool TryGetValue(Range cell, out bool? output)
    {
      if (BoolRangeVariable.TryGetValue(cell, null, null, out bool value))
        output = value;
      else
        output = null;
      return true;
    }
  }
  //**************************************************************
  public class DateTimeNullRangeVariableArray : RangeVariableArray<DateTime?>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class.
    /// </summary>
    public DateTimeNullRangeVariableArray() : base("DateTime?")
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVariableArray"/> class with a range.
    /// </summary>
    /// <param name="oTarget">The range that this variable covers.</param>
    public DateTimeNullRangeVariableArray(Range oTarget) : base("DateTime?", oTarget)
    {
    }
    protected override bool TryGetValue(Range cell, out DateTime? output)
    {
      if (DateTimeRangeVariable.TryGetValue(cell, out DateTime value))
        output = value;
      else
        output = null;
      return true;
    }
  }
}
