/*
 * Defines a named workbook parameter that stores an array of values and offers Value as a
 * single-string view of them. It reads and writes itself as a "parameter" XML element, with a name
 * attribute and a nested "values" list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	[DebuggerDisplay("{Name} = {Value}")]
	public class Parameter : Xml.Serialization.SerialisableObject, Extensions.IWorkbookParameter
	{
		public Parameter() { }
		public Parameter(string Name) : this() { this.Name = Name; }

		public string Name { get; set; }
		public object[] Values { get; set; }

		public string Value
		{
			// Value is null unless there is exactly one non-null element, so Values {1,2} gives
			// null. Assigning null clears Values.
			get { return Values == null || Values.Length != 1 || Values[0] == null ? null : Values[0].ToString(); }
			set { this.Values = value == null ? null : new object[] { value }; }
		}

		internal virtual void Initialize(Workbook book) { }

		/// <summary>
		/// The reader must be positioned on the "parameter" start element. Values can come from a
		/// value attribute or a nested values element, but WriteXml emits only the nested form. The
		/// loop ends on the closing "parameter" node.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "parameter") { throw new Exception("Unexpected Node"); }


			bool bIsEmptyElement = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "name":
						Name = reader.Value;
						break;
					case "value":
						Value = reader.Value;
						break;
				}
			}

			if (bIsEmptyElement) { reader.Read(); return; }

			reader.Read();
			for (; ; )
			{
				switch (reader.LocalName)
				{
					case "parameter":
						reader.Read();
						return;
					case "values":
						List<object> oValues = new List<object>();
						oValues.ReadObjectsXml(reader, "values");
						Values = oValues.ToArray();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("parameter");

			writer.WriteAttributeString("name", Name);

			if (Values != null) { Values.WriteObjectsXml(writer, "values"); }


			writer.WriteEndElement();
		}
	}
}
