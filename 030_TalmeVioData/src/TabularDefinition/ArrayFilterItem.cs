using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;
using System.Xml.Serialization;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// Abstract class holding multiple value candidates for a filter.
	/// <para>These values are treated as various logical OR per comparison combinator</para>
	/// </summary>
	public abstract class ArrayFilterItem<T> : SerialisableObject, IFilterItem, IArrayFilterItem, IComparisonFilterItem
	{
		/// <summary>
		/// Referenced Table
		/// </summary>
		public string TableName { get; set; }

		/// <summary>
		/// Referenced Column
		/// </summary>
		public string ColumnName { get; set; }

		/// <summary>
		/// Adjustment of "Comparison Operation" between the Column and Values
		/// </summary>
		public TalmeVio.ComparisonOperators Operator { get; set; }

		/// <summary>
		/// Adjustment of "Logical Relation"s between the members of the Column and Values
		/// </summary>
		public LogicalTypes Combinator { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		protected ArrayFilterItem(string elementName)
		{
			// The element name is fixed at construction, so WriteXml and ReadXml always use the
			// same tag and a reader only accepts the subclass that wrote it.
			_elementName = elementName;
			Operator = TalmeVio.ComparisonOperators.EqualTo;
			// Defaults are equality with OR, so a new filter matches a row whose column equals any
			// one of the candidate values.
			Combinator = LogicalTypes.Or;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		protected ArrayFilterItem(string elementName, IVariable<T[]> values)
		{
			_elementName = elementName;
			Values = values;
			Operator = TalmeVio.ComparisonOperators.EqualTo;
			Combinator = LogicalTypes.Or;
		}

		/// <summary>
		/// Get the values for thi Filter
		/// </summary>
		/// <returns></returns>
		public IList<T> GetFilters()
		{
			return Values.Value;
		}

		/// <summary>
		/// Candidate values for Filter Comparison
		/// <para>Service for the same interface as StringArrayFilterItem</para>
		/// </summary>
		public object[] ValuesBoxed
		{
			// Boxes each value into a new array on every call; callers that only need typed values
			// can use GetFilters instead.
			get { return GetFilters().Cast<object>().ToArray(); }
		}

		public IVariable<T[]> Values { get; set; }

		public IVariable Variable => Values;

		/// <summary>
		/// write xml data
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(_elementName);

			WriteAttributes(writer);

			// Values is written as a nested variable named "values"; ReadXml finds it again by
			// that name, so the two names must stay in step.
			Values.WriteXml(writer, "values");

			writer.WriteEndElement();
		}

		/// <summary>
		/// read xml data
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != _elementName)
			{
				throw new Exception(@"Unexpected Node");
			}

			// Captured before the attribute loop, because moving onto attributes changes what
			// IsEmptyElement reports.
			bool isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
            {
				ReadAttribute(reader);
			}

			if (isEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				// The loop ends only on reaching this element's end tag; any other child is
				// consumed by ReadUnknownElement.
				if (reader.LocalName == _elementName)
				{
					reader.Read();
					return;
				}

				object o = ReadUnknownElement(reader);

				if (o is IVariable variable)
				{
					// A variable with another name, or one of the wrong element type, is read and
					// dropped, leaving Values as it was.
					if (variable.Name == @"values")
						Values = o as IVariable<T[]>;
				}
			}
		}

		/// <summary>
		/// Add xml attributes
		/// </summary>
		/// <param name="writer"></param>
		protected virtual void WriteAttributes(XmlWriter writer)
		{
			if (!string.IsNullOrEmpty(TableName))
				writer.WriteAttributeString("table", TableName);

			if (!string.IsNullOrEmpty(ColumnName))
				writer.WriteAttributeString("column", ColumnName);

			// Enums are stored as their integer values, so reordering or renumbering an enum
			// changes the meaning of saved layouts.
			writer.WriteAttributeString("op", ((int)Operator).ToString());
			writer.WriteAttributeString("comb", ((int)Combinator).ToString());
		}

		/// <summary>
		/// Read xml attribute of derived class
		/// </summary>
		/// <param name="reader"></param>
		protected virtual void ReadAttribute(XmlReader reader)
		{
			switch (reader.Name)
			{
				case "table":
					TableName = reader.Value;
					break;
				case "column":
					ColumnName = reader.Value;
					break;
				case "op":
					Operator = (TalmeVio.ComparisonOperators)Convert.ToInt32(reader.Value);
					break;
				case "comb":
					Combinator = (LogicalTypes)Convert.ToInt32(reader.Value);
					break;
			}
		}

		/// <summary>
		/// tag name of xml
		/// </summary>
		private string _elementName;
	}
}
