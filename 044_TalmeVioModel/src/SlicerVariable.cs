using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{

	/// <summary>
	/// Serialisable slicer variable
	/// </summary>
	public abstract class DimensionSlicerVariable : SerialisableObject, IVariable
	{
		/// <summary>
		/// Workbook containing the slicer link
		/// </summary>
		protected Workbook _wb;

		/// <summary>
		/// GUID of the slicer link
		/// </summary>
		protected Guid _guid;

		/// <summary>
		/// Type of the variable
		/// </summary>
		protected string _type;

		/// <summary>
		/// Template method to get the value
		/// </summary>
		/// <returns></returns>
		protected abstract object GetBoxedValueFromSlicer();

		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="type"></param>
		public DimensionSlicerVariable(Workbook wb, string type) : this(wb, null, type)
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		/// <param name="type"></param>
		public DimensionSlicerVariable(Workbook wb, DimensionSlicer slicer, string type)
		{
			// The workbook is kept so the slicer can be looked up by GUID on every read. The
			// variable holds no reference to the slicer itself, so it reflects the slicer's
			// current selection.
			this._wb = wb;

			// With a null slicer the GUID stays Guid.Empty until ReadXml assigns one. Until then
			// Slicer looks up the empty GUID.
			if (slicer != null)
				_guid = slicer.Guid;

			// The type string is written as the "type" attribute. Each subclass passes its own
			// fixed text, for example "Int32?[]".
			this._type = type;
		}

		/// <summary>
		/// Custom name for the variable (can be blank)
		/// </summary>
		public string Name { get; set; }

		#region IVariable Members

		/// <summary>
		/// The current value
		/// </summary>
		/// <returns>The selected values</returns>
		public object BoxedValue => GetBoxedValueFromSlicer();

		/// <summary>
		/// The current value
		/// </summary>
		/// <returns>The selected values</returns>
		public object UnderlyingValue => GetBoxedValueFromSlicer();

		/// <summary>
		/// The current value, formatted for the regional settings of the user's machine
		/// </summary>
		/// <returns>The selected values</returns>
		public string FormattedValue => this.GetFormattedValue();
		#endregion

		/// <summary>
		/// Returns the curent dimension slicer.
		/// </summary>
		/// <returns></returns>
		public DimensionSlicer Slicer => _wb.FindDimensionSlicer(this._guid);

		/// <summary>
		/// Converts a value's string representation to the current regional settings.
		/// </summary>
		/// <param name="dt"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string ToString(DataTypes dt, object value)
		{
			// protect against null input
			if (value == null)
				return null;

			// Each case casts without checking, so the value must already be the boxed type named
			// by dt. For example, a boxed int under NumericValue throws InvalidCastException
			// rather than converting.
			switch (dt)
			{
				case DataTypes.Numeric:
					// The invariant culture keeps the decimal separator a point, so 1234.5 is
					// written as "1234.5" on every machine and FromString can read it back.
					return ((double)value).ToString(CultureInfo.InvariantCulture);
				case DataTypes.DateTime:
					// This pattern has no time zone and no fractional seconds. Milliseconds are
					// lost in the round trip through FromString.
					return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				case DataTypes.Boolean:
					// Produces "True" or "False", which bool.Parse in FromString accepts.
					return ((bool)value).ToString(CultureInfo.InvariantCulture);
				case DataTypes.String:
				default:
					// Text and any unlisted type fall back to the object's own ToString, which may
					// depend on the current culture.
					return value.ToString();
			}
		}

		/// <summary>
		/// Converts an invariantly formatted string back to the correct underlying data type
		/// </summary>
		/// <param name="dt"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static object FromString(DataTypes dt, string value)
		{
			// protect against null input
			if (value == null)
				return null;

			// Numeric and Bool parse with Parse, so malformed text throws. Date returns null when
			// no format matches.
			switch (dt)
			{
				case DataTypes.Numeric:
					// This expects invariant formatting such as "1234.5". A comma decimal
					// separator fails or is read as a thousands separator.
					return double.Parse(value, CultureInfo.InvariantCulture);
				case DataTypes.DateTime:

					// A number is tried first and is read as an OLE Automation date, so "45000"
					// becomes a DateTime rather than failing as a date string. The current culture
					// is tried before the invariant one.
					if (double.TryParse(value, out double d)
						|| double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
							return DateTime.FromOADate(d);

					// The exact pattern written by ToString is tried first. After that, the
					// current culture and then the invariant culture are tried as fallbacks.
					if (DateTime.TryParseExact(value,
							"yyyy-MM-dd HH:mm:ss",
							CultureInfo.InvariantCulture,
							DateTimeStyles.None,
							out var dateTime)
						|| DateTime.TryParse(value, out dateTime)
						|| DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
							return dateTime;

					// Text that is neither a number nor a date yields null instead of throwing.
					return null;
				case DataTypes.Boolean:
					// Only "True" or "False" are accepted, ignoring case and surrounding white
					// space. Anything else throws FormatException.
					return bool.Parse(value);
				case DataTypes.String:
				default:
					return value;
			}
		}

		/// <summary>
		/// XML serialisation
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			// Delegates to the overload so callers can write the element under a different name
			// than the stored Name.
			WriteXml(writer, Name);
		}

		/// <summary>
		/// XML serialisation
		/// </summary>
		/// <param name="writer"></param>
		public void WriteXml(XmlWriter writer, string Name)
		{
			// ReadXml expects exactly this element name, so changing it here breaks loading saved
			// workbooks.
			writer.WriteStartElement("dimensionslicervariable");

			// The type attribute is written but ReadXml ignores it. The concrete class must be
			// chosen before ReadXml runs.
			writer.WriteAttributeString("type", _type);

			// The name attribute is omitted when null, so it reads back as null. An empty string
			// is written and reads back as empty.
			if (Name != null)
				writer.WriteAttributeString("name", Name);

			// Guid.ToString gives the "D" format, which the Guid constructor in ReadXml parses.
			writer.WriteAttributeString("guid", _guid.ToString());

			// The element is always written empty, with attributes only.
			writer.WriteEndElement();

		}

		/// <summary>
		/// XML Deserialisation
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			// The reader must be positioned on the element itself, not on whitespace or a parent,
			// or this throws.
			if (reader.LocalName != "dimensionslicervariable")
				throw new Exception("Unexpected Node");

			// IsEmptyElement must be captured before moving through the attributes, because
			// afterwards the reader sits on an attribute node.
			bool IsEmpty = reader.IsEmptyElement;

			// Unknown attributes, including "type", are skipped. A missing guid attribute leaves
			// _guid unchanged.
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "name":
						Name = reader.Value;
						break;
					case "guid":
						// A malformed GUID string throws FormatException here.
						_guid = new Guid(reader.Value);
						break;
				}
			}

			// For an empty element, one Read moves past it, leaving the reader on the following
			// node.
			if (IsEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();
			// Any child content is skipped until the closing dimensionslicervariable tag, which is
			// consumed. Content with no such end tag loops past the end of the document.
			while (true)
			{
				if (reader.LocalName == "dimensionslicervariable")
				{
					reader.Read();
					break;
				}
				reader.Skip();
			}

			return;
		}

		/// <summary>
		/// Promote a DimensionSlicerVariable to a single selection variable.
		/// </summary>
		/// <param name="variable"></param>
		/// <returns></returns>
		/// <typeparam name="T"></typeparam>
		/// <exception cref="NotImplementedException"></exception>
		public static DimensionSlicerVariable CreateSingleSelectVariable<T>(DimensionSlicerVariable<T[]> variable)
		{
			// Comparison is on the exact element type. Any T not listed reaches the
			// NotImplementedException.
			if (typeof(T) == typeof(string))
				return new DimensionSlicerStringVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(int))
				return new DimensionSlicerIntVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(double))
				return new DimensionSlicerDoubleVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(DateTime))
				return new DimensionSlicerDateTimeVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(bool))
				return new DimensionSlicerBoolVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(int?))
				return new DimensionSlicerIntNullVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(double?))
				return new DimensionSlicerDoubleNullVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(DateTime?))
				return new DimensionSlicerDateTimeNullVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(bool?))
				return new DimensionSlicerBoolNullVariable(variable._wb, variable.Slicer);

			throw new NotImplementedException("Unknown DimensionSlicerVariable<T>.");
		}

		/// <summary>
		/// Promote a DimensionSlicerVariable to a multi select variable.
		/// </summary>
		/// <param name="variable"></param>
		/// <returns></returns>
		/// <typeparam name="T"></typeparam>
		/// <exception cref="NotImplementedException"></exception>
		public static DimensionSlicerVariable CreateMultiSelectVariable<T>(DimensionSlicerVariable<T> variable)
		{
			// This mirrors CreateSingleSelectVariable in the other direction. It needs the same
			// nine types so that a variable can be switched back and forth.
			if (typeof(T) == typeof(string))
				return new DimensionSlicerStringArrayVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(int))
				return new DimensionSlicerIntArrayVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(double))
				return new DimensionSlicerDoubleArrayVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(DateTime))
				return new DimensionSlicerDateTimeArrayVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(bool))
				return new DimensionSlicerBoolArrayVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(int?))
				return new DimensionSlicerIntNullArrayVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(double?))
				return new DimensionSlicerDoubleNullArrayVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(DateTime?))
				return new DimensionSlicerDateTimeNullArrayVariable(variable._wb, variable.Slicer);

			if (typeof(T) == typeof(bool?))
				return new DimensionSlicerBoolNullArrayVariable(variable._wb, variable.Slicer);

			throw new NotImplementedException("Unknown DimensionSlicerVariable<T>.");
		}
    }

	/// <summary>
	/// Serialisable slicer variable
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public abstract class DimensionSlicerVariable<T> : DimensionSlicerVariable, IVariable<T>
	{

		/// <summary>
		/// Template method to get the value
		/// </summary>
		/// <returns></returns>
		protected abstract T GetValueFromSlicer();

		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="type"></param>
		public DimensionSlicerVariable(Workbook wb, string type) : base(wb, type)
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		/// <param name="type"></param>
		public DimensionSlicerVariable(Workbook wb, DimensionSlicer slicer, string type) : base(wb, slicer, type)
		{
		}

		/// <summary>
		/// Get the boxed value for the slicer
		/// </summary>
		/// <returns></returns>
		protected override object GetBoxedValueFromSlicer()
		{
			// Value-type results are boxed here. Nullable results box to null when empty.
			return GetValueFromSlicer();
		}

		#region IVariable<T> Members

		/// <summary>
		/// The selected value.
		/// </summary>
		/// <returns>The selected value</returns>
		public T Value => GetValueFromSlicer();
		#endregion

		/// <summary>
		/// Returns the first-or-default value of MembersSelected, or noslicer if the slicer is not present.
		/// </summary>
		/// <param name="noslicer"></param>
		/// <param name="noselection"></param>
		/// <param name="convertor"></param>
		/// <returns></returns>
		protected T GetSelectedValue(T noslicer, T noselection, Func<string, T> convertor)
		{
			// The slicer is looked up once so the null check and the read see the same instance.
			DimensionSlicer ds = this.Slicer;
			if (ds == null)
				return noslicer;

			// Only the first selected member is used. For example, selections "A" and "B" give
			// "A". An empty selection returns noselection without calling convertor.
			return ds.MembersSelected.Count == 0 ? noselection : convertor(ds.MembersSelected[0]);
		}

		/// <summary>
		/// The type of the TryConvert method needed by GetSelectedValues.
		/// </summary>
		/// <typeparam name="TConvertTo"></typeparam>
		/// <param name="s"></param>
		/// <param name="output"></param>
		protected delegate bool TryConvert<TConvertTo>(string s, out TConvertTo output);
		
		/// <summary>
		/// Extract selected values from a slicer
		/// </summary>
		/// <typeparam name="TConvertTo"></typeparam>
		/// <param name="convertor"></param>
		/// <returns></returns>
		protected TConvertTo[] GetSelectedValues<TConvertTo>(TryConvert<TConvertTo> convertor)
		{
			// A missing slicer and an empty selection both give an empty array, never null, so
			// callers cannot tell them apart.
			DimensionSlicer ds = Slicer;
			if (ds == null)
				return new TConvertTo[] { };

			if (ds.MembersSelected.Count == 0)
				return new TConvertTo[]{};

			// Members that fail conversion are dropped rather than failing the whole read. For
			// example, "1", "x", "3" as Int32 gives [1, 3], so the result can be shorter than the
			// selection.
			List<TConvertTo> ret = new List<TConvertTo>();
			foreach(string s in ds.MembersSelected)
				if (convertor(s, out TConvertTo t))
					ret.Add(t);

			return ret.ToArray();
		}

		protected static string GetValueString(string s)
		{
			return s;
		}

		protected static int GetValueInt(string s)
		{
			// The parse result is ignored. Unparseable text gives 0, matching the no-slicer
			// default, and NumberStyles.Any also accepts thousands separators and currency
			// symbols.
			int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out int o);
			return o;
		}

		protected static double GetValueDouble(string s)
		{
			// Unparseable text gives 0.0. NumberStyles.Any with the invariant culture reads
			// "1,234.5" as 1234.5.
			double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double o);
			return o;
		}

		protected static DateTime GetValueDateTime(string s)
		{
			DateTime dt;

			// Date text is tried first, and only then a number as an OLE Automation date. If both
			// fail, dt is left at default(DateTime), which equals DateTime.MinValue.
			if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
				if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double dbl))
					try { dt = DateTime.FromOADate(dbl); } catch (ArgumentException) { dt = DateTime.MinValue; }

			return dt;
		}

		protected static bool GetValueBool(string s)
		{
			// Unparseable text gives false.
			bool.TryParse(s, out bool o);
			return o;
		}

		protected static int? GetValueIntOrNull(string s)
		{
			// Null maps to null only for null input. Unparseable non-null text still yields 0
			// rather than null.
			return s == null ? (int?)null : GetValueInt(s);
		}

		protected static double? GetValueDoubleOrNull(string s)
		{
			return s == null ? (double?)null : GetValueDouble(s);
		}

		protected static DateTime? GetValueDateTimeOrNull(string s)
		{
			return s == null ? (DateTime?)null : GetValueDateTime(s);
		}

		protected static bool? GetValueBoolOrNull(string s)
		{
			return s == null ? (bool?)null : GetValueBool(s);
		}

		protected static bool TryGetValueString(string s, out string output)
		{
			output = s;
			// This fails only for null, which drops null members from the non-nullable string
			// array.
			return output != null;
		}

		protected static bool TryGetValueInt(string s, out int output)
		{
			return int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out output);
		}

		protected static bool TryGetValueDouble(string s, out double output)
		{
			return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out output);
		}

		protected static bool TryGetValueDateTime(string s, out DateTime output)
		{
			// This uses the same order as GetValueDateTime: date text first, then an OLE
			// Automation number.
			bool ok = DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out output);
			
			if (!ok)
			{
				double output2;
				ok = double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out output2);
				// A number outside the OLE Automation date range counts as a failed conversion.
				if (ok)
					try { output = DateTime.FromOADate(output2); } catch (ArgumentException) { ok = false; }
			}

			return ok;
		}

		protected static bool TryGetValueBool(string s, out bool output)
		{
			return bool.TryParse(s, out output);
		}

		protected static bool TryGetValueStringOrNull(string s, out string output)
		{
			// A null member counts as a successful conversion to null, so it is kept in nullable
			// arrays as a blank entry.
			if (s == null)
			{
				output = null;
				return true;
			}
			return TryGetValueString(s, out output);
		}

		protected static bool TryGetValueIntOrNull(string s, out int? output)
		{
			if (s == null)
			{
				output = null;
				return true;
			}
			bool ok = TryGetValueInt(s, out int output2);
			// On failure, output is still assigned the default 0 rather than null. The caller
			// drops it because ok is false.
			output = output2;
			return ok;
		}

		protected static bool TryGetValueDoubleOrNull(string s, out double? output)
		{
			if (s == null)
			{
				output = null;
				return true;
			}
			bool ok = TryGetValueDouble(s, out double output2);
			output = output2;
			return ok;
		}

		protected static bool TryGetValueDateTimeOrNull(string s, out DateTime? output)
		{
			if (s == null)
			{
				output = null;
				return true;
			}
			bool ok = TryGetValueDateTime(s, out DateTime output2);
			output = output2;
			return ok;
		}

		protected static bool TryGetValueBoolOrNull(string s, out bool? output)
		{
			if (s == null)
			{
				output = null;
				return true;
			}
			bool ok = TryGetValueBool(s, out bool output2);
			output = output2;
			return ok;
		}
	}

	/// <summary>
	/// Slicer variable of type string
	/// </summary>
	public class DimensionSlicerStringVariable : DimensionSlicerVariable<string>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerStringVariable(Workbook wb) : base(wb, "String")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerStringVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "String")
		{
		}

		/// <summary>
		/// Returns the value or #REF!
		/// </summary>
		/// <returns></returns>
		protected override string GetValueFromSlicer()
		{
			// A missing slicer gives the text "#REF!" and an empty selection gives null, so the
			// two cases stay distinguishable.
			return GetSelectedValue("#REF!", null, new Func<string, string>(GetValueString));
		}
	}

	/// <summary>
	/// Slicer variable of type int
	/// </summary>
	public class DimensionSlicerIntVariable : DimensionSlicerVariable<int>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerIntVariable(Workbook wb) : base(wb, "Int32")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerIntVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Int32")
		{
		}

		/// <summary>
		/// Returns the value or 0
		/// </summary>
		/// <returns></returns>
		protected override int GetValueFromSlicer()
		{
			// Both a missing slicer and an empty selection give 0, the same as a value that fails
			// to parse.
			return GetSelectedValue(0, 0, new Func<string, int>(GetValueInt));
		}
	}

	/// <summary>
	/// Slicer variable of type double
	/// </summary>
	public class DimensionSlicerDoubleVariable : DimensionSlicerVariable<double>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerDoubleVariable(Workbook wb) : base(wb, "Double")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerDoubleVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Double")
		{
		}

		/// <summary>
		/// Returns the value or 0
		/// </summary>
		/// <returns></returns>
		protected override double GetValueFromSlicer()
		{
			return GetSelectedValue(0.0, 0.0, new Func<string, double>(GetValueDouble));
		}
	}

	/// <summary>
	/// Slicer variable of type datetime
	/// </summary>
	public class DimensionSlicerDateTimeVariable : DimensionSlicerVariable<DateTime>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerDateTimeVariable(Workbook wb) : base(wb, "DateTime")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerDateTimeVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "DateTime")
		{
		}

		/// <summary>
		/// Returns the value or MinValue
		/// </summary>
		/// <returns></returns>
		protected override DateTime GetValueFromSlicer()
		{
			// MinValue is used for both the missing and the empty case, and also for text that
			// cannot be parsed as a date.
			return GetSelectedValue(DateTime.MinValue, DateTime.MinValue, new Func<string, DateTime>(GetValueDateTime));
		}
	}

	/// <summary>
	/// Slicer variable of type bool
	/// </summary>
	public class DimensionSlicerBoolVariable : DimensionSlicerVariable<bool>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerBoolVariable(Workbook wb) : base(wb, "Boolean")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerBoolVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Boolean")
		{
		}

		/// <summary>
		/// Returns the value or false.
		/// </summary>
		/// <returns></returns>
		protected override bool GetValueFromSlicer()
		{
			return GetSelectedValue(false, false, new Func<string, bool>(GetValueBool));
		}
	}

	/// <summary>
	/// Slicer variable of type int?
	/// </summary>
	public class DimensionSlicerIntNullVariable : DimensionSlicerVariable<int?>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerIntNullVariable(Workbook wb) : base(wb, "Int32?")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerIntNullVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Int32?")
		{
		}

		/// <summary>
		/// Returns the value or null.
		/// </summary>
		/// <returns></returns>
		protected override int? GetValueFromSlicer()
		{
			// Null covers a missing slicer, an empty selection and a null first member.
			return GetSelectedValue((int?)null, (int?)null, new Func<string, int?>(GetValueIntOrNull));
		}
	}

	/// <summary>
	/// Slicer variable of type double?
	/// </summary>
	public class DimensionSlicerDoubleNullVariable : DimensionSlicerVariable<double?>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerDoubleNullVariable(Workbook wb) : base(wb, "Double?")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerDoubleNullVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Double?")
		{
		}

		/// <summary>
		/// Returns the value or null.
		/// </summary>
		/// <returns></returns>
		protected override double? GetValueFromSlicer()
		{
			return GetSelectedValue((double?)null, (double?)null, new Func<string, double?>(GetValueDoubleOrNull));
		}
	}

	/// <summary>
	/// Slicer variable of type datetime?
	/// </summary>
	public class DimensionSlicerDateTimeNullVariable : DimensionSlicerVariable<DateTime?>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerDateTimeNullVariable(Workbook wb) : base(wb, "DateTime?")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerDateTimeNullVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "DateTime?")
		{
		}

		/// <summary>
		/// Returns the value or null.
		/// </summary>
		/// <returns></returns>
		protected override DateTime? GetValueFromSlicer()
		{
			return GetSelectedValue((DateTime?)null, (DateTime?)null, new Func<string, DateTime?>(GetValueDateTimeOrNull));
		}
	}

	/// <summary>
	/// Slicer variable of type bool?
	/// </summary>
	public class DimensionSlicerBoolNullVariable : DimensionSlicerVariable<bool?>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerBoolNullVariable(Workbook wb) : base(wb, "Boolean?")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerBoolNullVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Boolean?")
		{
		}

		/// <summary>
		/// Returns the value or null
		/// </summary>
		/// <returns></returns>
		protected override bool? GetValueFromSlicer()
		{
			return GetSelectedValue((bool?)null, (bool?)null, new Func<string, bool?>(GetValueBoolOrNull));
		}
	}

	/// <summary>
	/// Slicer variable of type string[]
	/// </summary>
	public class DimensionSlicerStringArrayVariable : DimensionSlicerVariable<string[]>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerStringArrayVariable(Workbook wb) : base(wb, "String[]")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerStringArrayVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "String[]")
		{
		}

		/// <summary>
		/// Returns the selected values, or an empty array
		/// </summary>
		/// <returns></returns>
		protected override string[] GetValueFromSlicer()
		{
			// The OrNull converter keeps null members as null entries, unlike the other
			// non-nullable arrays, which drop failures.
			return GetSelectedValues<string>(TryGetValueStringOrNull);
		}
	}

	/// <summary>
	/// Slicer variable of type int[]
	/// </summary>
	public class DimensionSlicerIntArrayVariable : DimensionSlicerVariable<int[]>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerIntArrayVariable(Workbook wb) : base(wb, "Int32[]")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerIntArrayVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Int32[]")
		{
		}

		/// <summary>
		/// Returns the selected values, or an empty array
		/// </summary>
		/// <returns></returns>
		protected override int[] GetValueFromSlicer()
		{
			return GetSelectedValues<int>(TryGetValueInt);
		}
	}

	/// <summary>
	/// Slicer variable of type double[]
	/// </summary>
	public class DimensionSlicerDoubleArrayVariable : DimensionSlicerVariable<double[]>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerDoubleArrayVariable(Workbook wb) : base(wb, "Double[]")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerDoubleArrayVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Double[]")
		{
		}

		/// <summary>
		/// Returns the selected values, or an empty array
		/// </summary>
		/// <returns></returns>
		protected override double[] GetValueFromSlicer()
		{
			return GetSelectedValues<double>(TryGetValueDouble);
		}
	}

	/// <summary>
	/// Slicer variable of type datetime[]
	/// </summary>
	public class DimensionSlicerDateTimeArrayVariable : DimensionSlicerVariable<DateTime[]>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerDateTimeArrayVariable(Workbook wb) : base(wb, "DateTime[]")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerDateTimeArrayVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "DateTime[]")
		{
		}

		/// <summary>
		/// Returns the selected values, or an empty array
		/// </summary>
		/// <returns></returns>
		protected override DateTime[] GetValueFromSlicer()
		{
			return GetSelectedValues<DateTime>(TryGetValueDateTime);
		}
	}

	/// <summary>
	/// Slicer variable of type bool[]
	/// </summary>
	public class DimensionSlicerBoolArrayVariable : DimensionSlicerVariable<bool[]>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerBoolArrayVariable(Workbook wb) : base(wb, "Boolean[]")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerBoolArrayVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Boolean[]")
		{
		}

		/// <summary>
		/// Returns the selected values, or an empty array
		/// </summary>
		/// <returns></returns>
		protected override bool[] GetValueFromSlicer()
		{
			return GetSelectedValues<bool>(TryGetValueBool);
		}
	}

	/// <summary>
	/// Slicer variable of type int?[]
	/// </summary>
	public class DimensionSlicerIntNullArrayVariable : DimensionSlicerVariable<int?[]>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerIntNullArrayVariable(Workbook wb) : base(wb, "Int32?[]")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerIntNullArrayVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Int32?[]")
		{
		}

		/// <summary>
		/// Returns the selected values, or an empty array
		/// </summary>
		/// <returns></returns>
		protected override int?[] GetValueFromSlicer()
		{
			// Null members are kept as null and unparseable members are dropped.
			return GetSelectedValues<int?>(TryGetValueIntOrNull);
		}
	}

	/// <summary>
	/// Slicer variable of type double?[]
	/// </summary>
	public class DimensionSlicerDoubleNullArrayVariable : DimensionSlicerVariable<double?[]>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerDoubleNullArrayVariable(Workbook wb) : base(wb, "Double?[]")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerDoubleNullArrayVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Double?[]")
		{
		}

		/// <summary>
		/// Returns the selected values, or an empty array
		/// </summary>
		/// <returns></returns>
		protected override double?[] GetValueFromSlicer()
		{
			return GetSelectedValues<double?>(TryGetValueDoubleOrNull);
		}
	}

	/// <summary>
	/// Slicer variable of type datetime?[]
	/// </summary>
	public class DimensionSlicerDateTimeNullArrayVariable : DimensionSlicerVariable<DateTime?[]>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerDateTimeNullArrayVariable(Workbook wb) : base(wb, "DateTime?[]")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerDateTimeNullArrayVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "DateTime?[]")
		{
		}

		/// <summary>
		/// Returns the selected values, or an empty array
		/// </summary>
		/// <returns></returns>
		protected override DateTime?[] GetValueFromSlicer()
		{
			return GetSelectedValues<DateTime?>(TryGetValueDateTimeOrNull);
		}
	}

	/// <summary>
	/// Slicer variable of type bool?[]
	/// </summary>
	public class DimensionSlicerBoolNullArrayVariable : DimensionSlicerVariable<bool?[]>
	{
		/// <summary>
		/// Constructor for serialisation
		/// </summary>
		/// <param name="wb"></param>
		public DimensionSlicerBoolNullArrayVariable(Workbook wb) : base(wb, "Boolean?[]")
		{
		}

		/// <summary>
		/// Constructor from a slicer
		/// </summary>
		/// <param name="wb"></param>
		/// <param name="slicer"></param>
		public DimensionSlicerBoolNullArrayVariable(Workbook wb, DimensionSlicer slicer) : base(wb, slicer, "Boolean?[]")
		{
		}

		/// <summary>
		/// Returns the selected values, or an empty array
		/// </summary>
		/// <returns></returns>
		protected override bool?[] GetValueFromSlicer()
		{
			return GetSelectedValues<bool?>(TryGetValueBoolOrNull);
		}
	}	
}
