using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Mobile
{
	/// <summary>
	/// A CelL value - uses Nullable values to set the type required, and store very efficiently. Being
	/// a DataTable replacement, this class eliminates all of the overhead and mess caused by DataTable/DataRow/DataCell
	/// object model in the .NET framework.
	/// </summary>
	public class DataCell : SerialisableObject
	{
		/// <summary>
		/// Contructor for the <c>DataCell</c>.
		/// </summary>
		public DataCell()
		{ }

		/// <summary>
		/// Contructor for the <c>DataCell</c>, which takes the value type : string, int, double or float.
		/// </summary>
		/// <param name="value">The value of the type string, int, double or float</param>
		public DataCell(object value)
		{
			// Other types, and null, leave every typed value unset, so Value returns null.
			if (value is string)
				StringValue = (string)value;
			else if (value is int)
				IntValue = (int)value;
			else if (value is double)
				DoubleValue = (double)value;
			else if (value is float)
				FloatValue = (float)value;
		}

		/// <summary>
		/// Gets the value stored in the cell, according to the cell type.
		/// </summary>
		public object Value
		{
			get
			{
				// The first matching check wins, in the order string, int, double, float.
				if (IsString)
					return StringValue;
				else if (IsInt)
					return IntValue.Value;
				else if (IsDouble)
					return DoubleValue.Value;
				else if (IsFloat)
					return FloatValue.Value;

				return null;
			}
		}

		/// <summary>
		/// Whether the cell is a float
		/// </summary>
		public bool IsFloat { get { return FloatValue.HasValue; } }
		/// <summary>
		/// Whether the cell is a double
		/// </summary>
		public bool IsDouble { get { return DoubleValue.HasValue; } }
		/// <summary>
		/// Whether the cell is an int
		/// </summary>
		public bool IsInt { get { return IntValue.HasValue; } }
		/// <summary>
		/// Whether the cell is a string
		/// </summary>
		public bool IsString { get { return StringValue != null; } }

		/// <summary>
		/// The float value of this cell, if this is populated
		/// </summary>
		public float? FloatValue { get; private set; }
		/// <summary>
		/// The double value of this cell, if this is populated
		/// </summary>
		public double? DoubleValue { get; private set; }
		/// <summary>
		/// The int value of this cell, if this is populated
		/// </summary>
		public int? IntValue { get; private set; }
		/// <summary>
		/// The string value of this cell, if this is populated
		/// </summary>
		public string StringValue { get; private set; }

		/// <summary>
		/// Whether the cell is a number (int, float or double)
		/// </summary>
		public bool IsNumber { get { return IsDouble || IsInt || IsFloat; } }

		/// <summary>
		/// Gets the value as a double, for all number types
		/// </summary>
		public double ValueAsDouble
		{
			get
			{
				// The check order is double, int, float. A cell holding no number gives 0.
				if (IsDouble)
					return DoubleValue.Value;
				else if (IsInt)
					return IntValue.Value;
				else if (IsFloat)
					return FloatValue.Value;
				else
					return 0;
			}
		}

		/// <summary>
		/// Reads the cell from an xml stream of the form 
		/// <code>
		/// <![CDATA[
		///    <stringvalue>
		///    </stringvalue>
		/// OR
		///    <intvalue>
		///    </intvalue>
		/// OR
		///    <doublevalue>
		///    </doublevalue>
		/// OR
		///    <floatvalue>
		///    </floatvalue>
		///]]></code>
		/// </summary>
		/// <param name="reader">The stream to read from</param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "cell")
				throw new Exception("Unexpected Node");
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();	// the header line

			// DoubleValue and FloatValue are not reset here. A cell that is read again can keep an
			// earlier double or float alongside the new value.
			StringValue = null;
			IntValue = null;

			while (true)
			{
				switch (reader.LocalName)
				{
					case "cell":
						reader.Read();
						return;
					case "stringvalue":
						StringValue = reader.ReadElementContentAsString();
						break;
					case "intvalue":
						IntValue = reader.ReadElementContentAsInt();
						break;
					case "doublevalue":
						DoubleValue = reader.ReadElementContentAsDouble();
						break;
					case "floatvalue":
						FloatValue = reader.ReadElementContentAsFloat();
						break;

					//ignore
					default:
						// Unrecognized nodes are stepped over one node at a time and not skipped
						// as a whole subtree.
						reader.Read();
						break;
				}
			}
		}

		/// <summary>
		/// Writes the DataCell to xml of the form :
		/// <code>
		/// <![CDATA[
		/// <cell>
		///    <stringvalue>
		///    </stringvalue>
		/// OR
		///    <intvalue>
		///    </intvalue>
		/// OR
		///    <doublevalue>
		///    </doublevalue>
		/// OR
		///    <floatvalue>
		///    </floatvalue>
		/// </cell>
		///]]></code>
		/// </summary>
		/// <param name="writer">The stream to write to</param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("cell");

			// Each populated value is written, so a cell that has more than one value set produces
			// more than one element.
			if (IsString)
				writer.WriteElementString("stringvalue", StringValue);
			if (IsInt)
				writer.WriteElementString("intvalue", this.IntValue.ToString());
			if (IsDouble)
				writer.WriteElementString("doublevalue", XmlConvert.ToString(this.DoubleValue.Value));
			if (IsFloat)
				writer.WriteElementString("floatvalue", XmlConvert.ToString(this.FloatValue.Value));

			writer.WriteEndElement();
		}
	}
}
