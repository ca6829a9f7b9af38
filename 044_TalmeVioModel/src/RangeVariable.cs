using System.Xml;

namespace TalmeVio.Model
{
	/// <summary>
	/// RangeVariable represents a variable in the spreadsheet as a value that
	/// can either be static, or linked to a worksheet value.
	/// </summary>
	public abstract class RangeVariable : RangeContainer , IRangeVariable
	{
		public string Name { get; set; }

		/// <summary>
		/// The underlying value of the Range object.
		/// If an error occurred or is not valid, null is returned
		/// </summary>
		public virtual object UnderlyingValue
		{
			get
			{
				// A missing or broken range gives null instead of throwing, so callers can show an
				// empty value.
				if (!RangeIsOK)
					return null;

				return Range.Value;
			}
		}

		/// <summary>
		/// The formatted value of the Range object.
		/// If an error occurred or is not valid, null is returned
		/// </summary>
		public string FormattedValue 
		{
			get
			{
				if (!RangeIsOK)
					return null;

				return Range.Text;
			}
		}

		/// <summary>
		/// Get a boxed object representing the generic type.
		/// </summary>
		public abstract object BoxedValue { get; }

		/// <summary>
		/// Write custom XML for this type to writes.
		/// 
		/// Standard XML is just the Range and the Name. Subclasses set a type and
		/// may need to store data in addition to the Range.
		/// </summary>
		public abstract void WriteXml(XmlWriter writer, string Name);

		/// <summary>
		/// Turns a multi-select variable into a single-cell variable over the same range. The
		/// nullable types are not handled here, unlike CreateMultiSelectVariable, and they throw.
		/// </summary>
		public static IRangeVariable CreateSingleSelectVariable<T>(RangeVariableArray<T> variable)
		{
			if (typeof(T) == typeof(string))
			{
				return new StringRangeVariable(variable.Range);
			}
			else if (typeof(T) == typeof(int))
			{
				return new IntRangeVariable(variable.Range);
			}
			else if (typeof(T) == typeof(double))
			{
				return new DoubleRangeVariable(variable.Range);
			}
			else if (typeof(T) == typeof(System.DateTime))
			{
				return new DateTimeRangeVariable(variable.Range);
			}
			else if (typeof(T) == typeof(bool))
			{
				return new BoolRangeVariable(variable.Range);
			}
			else
			{
				throw new System.NotImplementedException("Unknown RangeVariable<T>.");
			}
		}

		/// <summary>
		/// Inverse of CreateSingleSelectVariable; it also maps the nullable element types to their
		/// array variables.
		/// </summary>
		public static IRangeVariable CreateMultiSelectVariable<T>(RangeVariable<T> variable)
		{
			if (typeof(T) == typeof(string))
			{
				return new StringRangeVariableArray(variable.Range);
			}
			else if (typeof(T) == typeof(int))
			{
				return new IntRangeVariableArray(variable.Range);
			}
			else if (typeof(T) == typeof(double))
			{
				return new DoubleRangeVariableArray(variable.Range);
			}
			else if (typeof(T) == typeof(System.DateTime))
			{
				return new DateTimeRangeVariableArray(variable.Range);
			}
			else if (typeof(T) == typeof(bool))
			{
				return new BoolRangeVariableArray(variable.Range);
			}
			else if (typeof(T) == typeof(int?))
			{
				return new IntNullRangeVariableArray(variable.Range);
			}
			else if (typeof(T) == typeof(double?))
			{
				return new DoubleNullRangeVariableArray(variable.Range);
			}
			else if (typeof(T) == typeof(System.DateTime?))
			{
				return new DateTimeNullRangeVariableArray(variable.Range);
			}
			else if (typeof(T) == typeof(bool?))
			{
				return new BoolNullRangeVariableArray(variable.Range);
			}
			else
			{
				throw new System.NotImplementedException("Unknown DimensionSlicerVariable<T>.");
			}
		}

		/// <summary>
		/// Write standard Range Xml
		/// </summary>
		protected void WriteRangeXml(XmlWriter writer)
		{
			base.WriteXml(writer);
		}

		protected void ReadRangeXml(XmlReader reader)
		{
			base.ReadXml(reader);
		}
	}

	/// <summary>
	/// A Range Variable with a value of type T.
	/// This provides an extension point to provide extra information or methods to the
	/// base class.
	/// </summary>
	public abstract class RangeVariable<T> : RangeVariable, IVariable<T>
	{

		public RangeVariable()
		{ }

		public RangeVariable(Range range)
		{
			Range = range;
		}

		/// <summary>
		/// Get the value of the range variable.
		/// </summary>
		public T Value
		{
			get
			{
				// A broken range gives default(T), for example 0 for int and false for bool, which
				// cannot be told apart from a real cell value.
				if (!RangeIsOK)
					return default;
				else
					return GetValueFromRange();
			}
		}

		public override object BoxedValue => Value;

		/// <summary>
		/// Return the type name written to the "type" attribute
		/// </summary>
		protected abstract string TypeString { get; }

		/// <summary>
		/// Return a value of the expected type from the Range. Override
		/// if you need to change what the range contains.
		/// </summary>
		protected abstract T GetValueFromRange();

		/// <summary>
		/// Default to using "rangevariable", derived classes utilise the "type" attribute to
		/// select custom parsing.
		/// </summary>
		protected virtual string XmlElementName => "rangevariable";

		/// <summary>
		/// Write the data to a named sub-element
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			WriteXml(writer, Name);
		}

		/// <summary>
		/// Write the data to a named sub-element
		/// </summary>
		public override void WriteXml(XmlWriter writer, string XmlName)
		{
			writer.WriteStartElement(XmlElementName);
			writer.WriteAttributeString("type", TypeString);
			writer.WriteAttributeString("name", XmlName);

			WriteRangeXml(writer);
			WriteCustomXml(writer);

			writer.WriteEndElement();
		}

		/// <summary>
		/// Read the data from a custom sub-element
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != XmlElementName)
				throw new System.Exception("Unexpected Node");

			// Must be read before moving to the attributes, since IsEmptyElement describes the
			// element and not an attribute.
			bool bEmpty = reader.IsEmptyElement;

			// The type attribute is ignored here; it is assumed to have chosen this subclass
			// already.
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "name":
						Name = reader.Value;
						break;
					default:
						break;
				}
			}

			// An empty element has no end tag, so one Read steps past it.
			if (bEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();
			// Each branch must advance the reader; a custom reader that does not consume its
			// element would loop forever.
			while (true)
			{
				// Reaching our own element name again means the end tag, as the same name is not
				// expected nested inside.
				if (reader.LocalName == XmlElementName)
				{
					reader.Read();
					break;
				}
				else if (reader.LocalName == "range")
				{
					ReadRangeXml(reader);
				}
				else
				{
					ReadCustomXml(reader);
				}
			}
		}

		/// <summary>
		/// When writing the variable, we can overload this method to write any extra
		/// information about the variable
		/// </summary>
		protected virtual void WriteCustomXml(XmlWriter writer)
		{
		}

		/// <summary>
		/// When reading the variable, we can overload this method to read any extra
		/// information about the variable
		/// </summary>
		protected virtual void ReadCustomXml(XmlReader reader)
		{
			// Unknown child elements are skipped so that files with extra data still load.
			reader.Skip();
		}

		public override string ToString()
		{
			var v = Value;
			return v?.ToString();
		}
	}

	/// <summary>
	/// Class that links to an integer cell in the spreadsheet.
	/// </summary>
	public class IntRangeVariable : RangeVariable<int>
	{
		public IntRangeVariable() { }

		public IntRangeVariable(Range range) : base(range) { }

		protected override string TypeString => "Int32";

		/// <summary>
		/// Return an integer from the Range. Must be a valid integer or a string that
		/// can be parsed into one correctly.
		/// </summary>
		protected override int GetValueFromRange()
		{
			// Only the first cell of a multi-cell range is read; a value that cannot be converted
			// becomes 0.
			if (TryGetValue(Range.FirstCell, out int value))
				return value;
			else
				return 0;
		}

		/// <summary>
		/// Try and get an integer from an object
		/// </summary>
		internal static bool TryGetValue(Range cell, out int output)
		{
			if (!cell.IsValid)
			{
				output = 0;
				return false;
			}

			var type = cell.ValueType;
			var val = cell.Value;

			switch (type)
			{
				case CellValueTypes.Number:
					// Truncates toward zero, for example 3.9 becomes 3 and -3.9 becomes -3. Values
					// beyond the int range give an unspecified result.
					output = (int)(double)val;
					return true;
				case CellValueTypes.Text:
					if (int.TryParse((string)val, out int i))
					{
						output = i;
						return true;
					}
					else if (double.TryParse((string)val, out double d))
					{
						output = (int)d;
						return true;
					}
					break;
			}

			output = 0;
			return false;
		}
	}

	/// <summary>
	/// Class that links to a floating point cell in the spreadsheet.
	/// </summary>
	public class DoubleRangeVariable : RangeVariable<double>
	{
		public DoubleRangeVariable() { }

		public DoubleRangeVariable(Range range) : base(range) { }

		protected override string TypeString => "Double";

		/// <summary>
		/// Return a double from the Range. Must be a valid number or a string that
		/// can be parsed into one correctly.
		/// </summary>
		protected override double GetValueFromRange()
		{
			if (TryGetValue((Range.FirstCell), out double value))
				return value;
			else
				return 0;
		}

		/// <summary>
		/// Try and get a double from an object
		/// </summary>
		internal static bool TryGetValue(Range cell, out double output)
		{
			if (!cell.IsValid)
			{
				output = 0;
				return false;
			}

			var type = cell.ValueType;
			var val = cell.Value;

			switch (type)
			{
				case CellValueTypes.Number:
					output = (double)val;
					return true;
				case CellValueTypes.Text:
					if (double.TryParse((string)val, out double d))
					{
						output = d;
						return true;
					}
					break;
			}

			output = 0;
			return false;
		}
	}

	/// <summary>
	/// Class that links to a boolean cell in the spreadsheet.
	/// </summary>
	public class BoolRangeVariable : RangeVariable<bool>
	{
		public BoolRangeVariable() { }

		public BoolRangeVariable(Range range) : base(range) { }

		/// <summary>
		/// Create a BoolRangeVariable that optionally returns custom strings for true and false
		/// </summary>
		public BoolRangeVariable(Range range, string trueString, string falseString) : base(range)
		{
			TrueString = trueString;
			FalseString = falseString;
		}

		/// <summary>
		/// Custom string that should be recognised as true, if not specified "True" is recognised
		/// </summary>
		public string TrueString { get; set; }

		/// <summary>
		/// Custom string that should be recognised as false, if not specified "False" is recognised
		/// </summary>
		public string FalseString { get; set; }

		protected override string TypeString => "Boolean";

		/// <summary>
		/// Return a boolean from the Range. Must be a valid boolean or a string/number that
		/// can be parsed into one correctly. 0 is treated as false, all other values as true.
		/// 
		/// The TrueString and FalseString attributes are checked prior to all others.
		/// </summary>
		protected override bool GetValueFromRange()
		{
			// Unreadable cells become false, which is the same as a real false.
			if (TryGetValue(Range.FirstCell, TrueString, FalseString, out bool value))
				return value;

			return false;
		}

		/// <summary>
		/// Try and get a boolean from an object
		/// </summary>
		internal static bool TryGetValue(Range cell, string truestring, string falsestring, out bool output)
		{
			if (!cell.IsValid)
			{
				output = false;
				return false;
			}

			var type = cell.ValueType;
			var val = cell.Value;

			switch (type)
			{
				case CellValueTypes.Logical:
					output = (bool)val;
					return true;
				case CellValueTypes.Number:
					// Any nonzero number is true, for example 0.5 gives true.
					output = (double)val != 0;
					return true;
				case CellValueTypes.Text:
					string s = (string)val;
					// Custom strings are checked before bool.TryParse, so a custom false string of
					// "True" would win over the standard meaning.
					if (!string.IsNullOrEmpty(truestring) && truestring.Equals(s, System.StringComparison.CurrentCultureIgnoreCase))
					{
						output = true;
						return true;
					}
					if (!string.IsNullOrEmpty(falsestring) && falsestring.Equals(s, System.StringComparison.CurrentCultureIgnoreCase))
					{
						output = false;
						return true;
					}
					if (bool.TryParse(s, out bool b))
					{
						output = b;
						return true;
					}
					break;
			}

			output = false;
			return false;
		}

		/// <summary>
		/// Write out custom strings if specified
		/// </summary>
		protected override void WriteCustomXml(XmlWriter writer)
		{
			// Empty custom strings are not written, and on reading they come back as null; both
			// mean "use only True/False".
			if (!string.IsNullOrEmpty(TrueString))
			{
				writer.WriteElementString("truestring", TrueString);
			}
			if (!string.IsNullOrEmpty(FalseString))
			{
				writer.WriteElementString("falsestring", FalseString);
			}
		}

		/// <summary>
		/// Read any custom strings
		/// </summary>
		protected override void ReadCustomXml(XmlReader reader)
		{
			switch (reader.LocalName)
			{
				case "truestring":
					TrueString = reader.ReadElementContentAsString();
					break;
				case "falsestring":
					FalseString = reader.ReadElementContentAsString();
					break;
				default:
					base.ReadCustomXml(reader);
					break;
			}
		}
	}

	/// <summary>
	/// Class that links to a string cell in the spreadsheet.
	/// </summary>
	public class StringRangeVariable : RangeVariable<string>
	{
		public StringRangeVariable() { }

		public StringRangeVariable(Range range) : base(range) { }

		protected override string TypeString => "String";

		/// <summary>
		/// Return a string from the Range. Must be a valid string or can be generated into one.
		/// </summary>
		protected override string GetValueFromRange()
		{
			// Empty cells and #N/A come back as null, while other errors return the cell's
			// displayed text.
			if (TryGetValue(Range.FirstCell, out string output))
				return output;
			return null;
        }
        internal static bool TryGetValue(Range cell, out string output)
        {
			if (!cell.IsValid)
			{
				// A broken reference also sets output, but the call still reports failure, so
				// GetValueFromRange gives null, not this text.
				output = "#REF!";
				return false;
			}

			var type = cell.ValueType;
			var val = cell.Value;

			switch (type)
			{
				case CellValueTypes.Text:
					output = (string)val;
					return true;
				case CellValueTypes.Number:
					// The invariant culture keeps numbers such as 1.5 in the same form whatever
					// the locale; the cell's display format is ignored.
					output = ((double)val).ToString(System.Globalization.CultureInfo.InvariantCulture);
					return true;
				case CellValueTypes.Logical:
					output = ((bool)val).ToString(System.Globalization.CultureInfo.InvariantCulture);
					return true;
				case CellValueTypes.Empty:
					output = null;
					return false;
				case CellValueTypes.Error:
					var error = cell.Worksheet.Workbook.GetError(val);
					// #N/A counts as "no value". Other errors fall through and return the error
					// text shown in the cell.
					if (error == SpreadsheetErrorCodes.NA)
                    {
						output = null;
						return false;
					}
					break;
            }
			output = cell.Text;
			return true;
        }
    }
}
