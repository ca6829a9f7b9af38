/*
 * Typed variable classes that fill in serialization for the generic Variable<T>, VariableArray<T>
 * and VariableArray2D<T> bases, one class for each supported value type. Each class reports a type
 * tag through TypeString and converts its value to and from text. The scalar classes read and
 * write a single "value" element themselves in ReadValue and WriteValue. The array classes only
 * supply per-element ToString and FromString conversions. Numbers and dates are formatted with the
 * invariant culture, so saved text reads back the same whatever the machine's locale.
 */
using System;

namespace TalmeVio;

public class IntVariable : Variable<int>
{
    public IntVariable() : base()
    {
    }

    public IntVariable(int value)
        : base(value)
    {
    }

    /// <summary>
    /// The tag tells plain, nullable and array forms of one type apart, for example "Int32",
    /// "Int32?" and "Int32[]", and every class here reports a different string.
    /// </summary>
    protected override string TypeString { get { return "Int32"; } }

    protected override void ReadValue(System.Xml.XmlReader reader)
    {
        // ReadElementContentAsInt parses the element text as an XML integer and moves the reader
        // past the end tag, leaving it on whatever follows; non-numeric content throws.
        Value = reader.ReadElementContentAsInt();
    }

    protected override void WriteValue(System.Xml.XmlWriter writer)
    {
        // The invariant culture keeps locale formatting out of the text, so it parses back as an
        // XML integer; for example -42 is written as "-42".
        writer.WriteElementString("value", Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

public class DoubleVariable : Variable<double>
{
    public DoubleVariable()
    {
    }

    public DoubleVariable(double value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Double"; } }

    protected override void ReadValue(System.Xml.XmlReader reader)
    {
        // The content is read as an XML double, which expects "." as the decimal separator,
        // matching the invariant text WriteValue produces.
        Value = reader.ReadElementContentAsDouble();
    }

    protected override void WriteValue(System.Xml.XmlWriter writer)
    {
        // With the invariant culture 1.5 is written as "1.5" and never "1,5", which is the form
        // ReadElementContentAsDouble reads back.
        writer.WriteElementString("value", Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

public class BoolVariable : Variable<bool>
{
    public BoolVariable() : base()
    {
    }

    public BoolVariable(bool value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Boolean"; } }

    protected override void ReadValue(System.Xml.XmlReader reader)
    {
        // The element is read as plain text and turned into a bool by the SerialisableObject
        // helper, the counterpart of the BoolToString call in WriteValue.
        Value = TalmeVio.Xml.Serialization.SerialisableObject.IsTrue(reader.ReadElementContentAsString());
    }

    protected override void WriteValue(System.Xml.XmlWriter writer)
    {
        writer.WriteElementString("value", TalmeVio.Xml.Serialization.SerialisableObject.BoolToString(Value));
    }
}

public class StringVariable : Variable<string>
{
    public StringVariable() : base()
    {
    }

    public StringVariable(string value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "String"; } }

    protected override void ReadValue(System.Xml.XmlReader reader)
    {
        // The element text is taken as it stands, so an empty element gives an empty string.
        Value = reader.ReadElementContentAsString();
    }

    protected override void WriteValue(System.Xml.XmlWriter writer)
    {
        // WriteElementString escapes markup characters such as "<" and "&", and
        // ReadElementContentAsString undoes that when reading.
        writer.WriteElementString("value", Value);
    }
}

public class DateTimeVariable : Variable<DateTime>
{
    public DateTimeVariable() : base()
    {
    }

    public DateTimeVariable(DateTime value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "DateTime"; } }

    protected override void ReadValue(System.Xml.XmlReader reader)
    {
        // Parsing with the invariant culture accepts the "yyyy-MM-dd HH:mm:ss" text written below
        // whatever the current culture's date order.
        Value = DateTime.Parse(reader.ReadElementContentAsString(),
            System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override void WriteValue(System.Xml.XmlWriter writer)
    {
        // Only whole seconds are kept, so a value carrying 250 milliseconds reads back without
        // them; no time zone is written either, so DateTime.Parse returns the value with an
        // unspecified Kind.
        writer.WriteElementString("value", Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
    }
}

public class IntNullVariable : Variable<int?>
{
    public IntNullVariable() : base()
    {
    }

    public IntNullVariable(int? value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Int32?"; } }

    protected override void ReadValue(System.Xml.XmlReader reader)
    {
        Value = reader.ReadElementContentAsInt();
    }

    protected override void WriteValue(System.Xml.XmlWriter writer)
    {
        // When Value is null nothing is written, so the output holds no value element at all.
        if (Value != null)
        {
            writer.WriteElementString("value", Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

public class DoubleNullVariable : Variable<double?>
{
    public DoubleNullVariable()
    {
    }

    public DoubleNullVariable(double? value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Double?"; } }

    protected override void ReadValue(System.Xml.XmlReader reader)
    {
        Value = reader.ReadElementContentAsDouble();
    }

    protected override void WriteValue(System.Xml.XmlWriter writer)
    {
        if (Value != null)
        {
            writer.WriteElementString("value", Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

public class BoolNullVariable : Variable<bool?>
{
    public BoolNullVariable() : base()
    {
    }

    public BoolNullVariable(bool? value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Boolean?"; } }

    protected override void ReadValue(System.Xml.XmlReader reader)
    {
        // This is the same conversion as BoolVariable, so a stored value always comes back as a
        // non-null true or false.
        Value = TalmeVio.Xml.Serialization.SerialisableObject.IsTrue(reader.ReadElementContentAsString());
    }

    protected override void WriteValue(System.Xml.XmlWriter writer)
    {
        if (Value != null)
        {
            writer.WriteElementString("value", TalmeVio.Xml.Serialization.SerialisableObject.BoolToString(Value.Value));
        }
    }
}

public class DateTimeNullVariable : Variable<DateTime?>
{
    public DateTimeNullVariable() : base()
    {
    }

    public DateTimeNullVariable(DateTime? value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "DateTime?"; } }

    protected override void ReadValue(System.Xml.XmlReader reader)
    {
        Value = DateTime.Parse(reader.ReadElementContentAsString(),
            System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override void WriteValue(System.Xml.XmlWriter writer)
    {
        // A null value writes nothing; a set value uses the same whole-second format as
        // DateTimeVariable.
        if (Value != null)
        {
            writer.WriteElementString("value", Value.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

public class IntArrayVariable : VariableArray<int>
{
    public IntArrayVariable() : base()
    {
    }

    public IntArrayVariable(int[] value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Int32[]"; } }

    protected override string ToString(int t)
    {
        // Per-element conversion, so the element 7 becomes the text "7".
        return t.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override int FromString(string s)
    {
        // The inverse of ToString above; text that is not an integer throws FormatException, and a
        // value outside the int range throws OverflowException.
        return int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
}

public class IntNullArrayVariable : VariableArray<int?>
{
    public IntNullArrayVariable() : base()
    {
    }

    public IntNullArrayVariable(int?[] value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Int32?[]"; } }

    protected override string ToString(int? t)
    {
        // Null elements become the empty string, so {1, null, 3} gives the element texts "1", ""
        // and "3".
        return t == null ? "" : t.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override int? FromString(string s)
    {
        // The empty string is the null marker produced by ToString, so "" reads back as null while
        // "3" reads back as 3.
        if (s == "")
            return null;
        return int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
}

public class DoubleArrayVariable : VariableArray<double>
{
    public DoubleArrayVariable() : base()
    {
    }

    public DoubleArrayVariable(double[] value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Double[]"; } }

    protected override string ToString(double t)
    {
        // The invariant culture writes 0.25 as "0.25", which double.Parse below reads back with
        // the same culture.
        return t.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override double FromString(string s)
    {
        return double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
}

public class DoubleNullArrayVariable : VariableArray<double?>
{
    public DoubleNullArrayVariable() : base()
    {
    }

    public DoubleNullArrayVariable(double?[] value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Double?[]"; } }

    protected override string ToString(double? t)
    {
        // The same empty-string null marker as IntNullArrayVariable, so {null, 2.5} gives "" and
        // "2.5".
        return t == null ? "" : t.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override double? FromString(string s)
    {
        if (s == "")
            return null;
        return double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
}

public class BoolArrayVariable : VariableArray<bool>
{
    public BoolArrayVariable() : base()
    {
    }

    public BoolArrayVariable(bool[] value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Boolean[]"; } }

    protected override string ToString(bool t)
    {
        // This gives "True" or "False"; bool.Parse reads either back in any letter case and throws
        // FormatException on anything else, "" included.
        return t.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override bool FromString(string s)
    {
        return bool.Parse(s);
    }
}

public class BoolNullArrayVariable : VariableArray<bool?>
{
    public BoolNullArrayVariable() : base()
    {
    }

    public BoolNullArrayVariable(bool?[] value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Boolean?[]"; } }

    protected override string ToString(bool? t)
    {
        // Null becomes "", so {true, null} gives "True" and "", and FromString maps that "" back
        // to null.
        return t == null ? "" : t.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override bool? FromString(string s)
    {
        if (s == "")
            return null;
        return bool.Parse(s);
    }
}

public class StringArrayVariable : VariableArray<string>
{
    public StringArrayVariable() : base()
    {
    }

    public StringArrayVariable(string[] value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "String[]"; } }

    protected override string ToString(string t)
    {
        // Strings need no conversion, so element text is stored and read back unchanged.
        return t;
    }

    protected override string FromString(string s)
    {
        return s;
    }
}

public class DateTimeArrayVariable : VariableArray<DateTime>
{
    public DateTimeArrayVariable() : base()
    {
    }

    public DateTimeArrayVariable(DateTime[] value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "DateTime[]"; } }

    protected override string ToString(DateTime t)
    {
        // Same whole-second format as DateTimeVariable, so sub-second parts of each element are
        // lost.
        return t.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override DateTime FromString(string s)
    {
        return DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
}

public class DateTimeNullArrayVariable : VariableArray<DateTime?>
{
    public DateTimeNullArrayVariable() : base()
    {
    }

    public DateTimeNullArrayVariable(DateTime?[] value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "DateTime?[]"; } }

    protected override string ToString(DateTime? t)
    {
        // Null elements become "", which FromString maps back to null; other elements use the
        // whole-second format.
        return t == null ? "" : t.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override DateTime? FromString(string s)
    {
        if (s == "")
            return null;
        return DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
}

public class StringVariableArray2D : VariableArray2D<string>
{
    public StringVariableArray2D() : base()
    {
    }

    public StringVariableArray2D(string[,] value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "String[,]"; } }

    protected override string ToString(string t)
    {
        return t;
    }

    protected override string FromString(string s)
    {
        return s;
    }
}

public class ObjectVariableArray2D : VariableArray2D<object>
{
    public ObjectVariableArray2D() : base()
    {
    }

    public ObjectVariableArray2D(object[,] value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Object[,]"; } }

    protected override string ToString(object t)
    {
        // Null stays null and is not turned into ""; any other object becomes its
        // invariant-culture text, e.g. the double 2.5 becomes "2.5".
        return t == null ? null : Convert.ToString(t, System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override object FromString(string s)
    {
        // Cells come back as strings, not their original types, so the 2.5 written above reads
        // back as the string "2.5".
        return s;
    }
}

/// <summary>
/// Any value, written as its invariant-culture text; it is read back as that text.
/// </summary>
public class ObjectVariable : Variable<object>
{
    public ObjectVariable() : base()
    {
    }

    public ObjectVariable(object value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "Object"; } }

    protected override void ReadValue(System.Xml.XmlReader reader)
    {
        // An int 5 written as "5" therefore reads back as the string "5", not as an int.
        Value = reader.ReadElementContentAsString();
    }

    protected override void WriteValue(System.Xml.XmlWriter writer)
    {
        // Convert.ToString returns an empty string for a null object, so a null Value is written
        // as an empty element and reads back as "".
        writer.WriteElementString("value", Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture));
    }
}

public class ComparisonOperatorVariable : Variable<ComparisonOperators>
{
    public ComparisonOperatorVariable() : base()
    {
    }

    public ComparisonOperatorVariable(ComparisonOperators value)
        : base(value)
    {
    }

    protected override string TypeString { get { return "ComparisonOperator"; } }

    protected override void ReadValue(System.Xml.XmlReader reader)
    {
        // The integer is cast to the enum without a range check, so a number that matches no
        // member still becomes a ComparisonOperators value.
        Value = (ComparisonOperators)reader.ReadElementContentAsInt();
    }

    protected override void WriteValue(System.Xml.XmlWriter writer)
    {
        // The enum is stored by number, not name, so renumbering its members changes what saved
        // data means, while renaming them does not.
        writer.WriteElementString("value", ((int)Value).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
