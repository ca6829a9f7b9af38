/*
 * Describes a measure as a field-name variable plus an aggregate function, stored in a
 * measurecolumn element with the function as an integer agg attribute and the field name as a
 * nested variable element named fieldname.
 */
using System;
using System.Xml;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Relational
{
	public class MeasureColumn : SerialisableObject
	{
		public IVariable<string> FieldName { get; set; }
		public AggregateTypes AggregateFunction { get; set; }

		/// <summary>
		/// Leaves FieldName null; WriteXml dereferences it, so it must be set directly or by
		/// ReadXml before writing.
		/// </summary>
		public MeasureColumn() {}
		public MeasureColumn(string column, AggregateTypes agg) 
			: this(new StringVariable(column), agg) 
		{}
		public MeasureColumn(IVariable<string> column, AggregateTypes agg)
		{
			FieldName = column;
			AggregateFunction = agg;
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("measurecolumn");
			writer.WriteAttributeString("agg", ((int)AggregateFunction).ToString());
			FieldName.WriteXml(writer, "fieldname");
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "measurecolumn") throw new Exception("Unexpected Node");
			var empty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				if (reader.Name == "agg")
				{
					AggregateFunction = (AggregateTypes)int.Parse(reader.Value);
				}
			}

			if (empty)
			{
				reader.Read();
				return;
			}
			
			reader.Read();
			while (true)
			{
				if (reader.LocalName == "measurecolumn")
				{
					reader.Read();
					return;
				}

				// Children are read through ReadUnknownElement; only a variable named fieldname is
				// kept, and the as cast yields null when it is not a string variable.
				var variable = ReadUnknownElement(reader) as IVariable;
				if (variable != null)
				{
					switch (variable.Name)
					{
					case "fieldname":
						FieldName = variable as IVariable<string>;
						break;
					}
				}
			}
		}
	}

	public class MeasureColumnCollection : SerialisableObjectCollection<MeasureColumn>
	{
		public MeasureColumnCollection() : base("measurecolumns")
		{
			// An empty collection still writes its measurecolumns element.
			XmlWrittenIfEmpty = true;
		}
	}

}
