/*
 * Stores named ranges linked to an enum-typed kind, each with a name, a scope and option
 * variables, and serialises them under a 'linkednamedranges' element. The collection reports every
 * range held by its range variables as a driving range. It asks to be refreshed whenever one of
 * those cells changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class LinkedNamedRange<TLinkType> : SerialisableObject, ILinkedNamedRange where TLinkType : struct, IFormattable, IConvertible, IComparable
	{
		public LinkedNamedRange()
		{
			Options = new VariableCollection();
		}

		public string Name { get; set; }
		public Name.Scopes Scope { get; set; }

		public TLinkType Type { get; set; }

		public VariableCollection Options { get; private set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("linkednamedrange");
			writer.WriteAttributeString("name", Name);
			writer.WriteAttributeString("scope", ((int)Scope).ToString(CultureInfo.InvariantCulture));
			// Type is written in 'D' numeric form and read back with Enum.Parse, which accepts
			// that number; scope is written as its integer.
			writer.WriteAttributeString("type", Type.ToString("D", CultureInfo.InvariantCulture));
			Options.WriteXml(writer);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "linkednamedrange")
				throw new Exception("Unexpected Node");

			// IsEmptyElement is read before moving onto the attributes, because on an attribute
			// node it no longer describes the element.
			bool isempty = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "name":
						Name = reader.Value;
						break;

					case "scope":
						Scope = (Name.Scopes)int.Parse(reader.Value);
						break;

					case "type":
						Type = (TLinkType)System.Enum.Parse(typeof(TLinkType), reader.Value);
						break;
				}
			}

			if (isempty)
			{
				reader.Read();
				return;
			}
			// Reads child nodes until the closing linkednamedrange tag; variables go to Options,
			// and anything else is skipped.
			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "linkednamedrange":
						reader.Read();
						return;

					case "variables":
						Options.ReadXml(reader);
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}
	}

	public class LinkedNamedRangeCollection<TLinkType> : SerialisableObjectCollection<LinkedNamedRange<TLinkType>>, IRangeDrivenObject, IGuidObject where TLinkType : struct, IFormattable, IConvertible, IComparable
	{
		public LinkedNamedRangeCollection() : base("linkednamedranges")
		{

		}

		/// <summary>
		/// Collects the non-null Range of every range variable in every item's Options, in order
		/// and without removing duplicates.
		/// </summary>
		public List<Range> GetDrivingRanges()
		{
			List<Range> list = new List<Range>();

			foreach (LinkedNamedRange<TLinkType> item in this)
			{
				foreach (IVariable v in item.Options)
				{
					if (v is IRangeVariable rv && rv.Range != null)
					{
						list.Add(rv.Range);
					}
				}
			}
			return list;
		}

		public bool RefreshOnDrivingCellChange => true;

		public Guid Guid { get;  set; }
	}
}
