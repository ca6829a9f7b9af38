/*
 * A table function that applies one filter item. The item is written inside a filter wrapper ahead
 * of the inherited tblfunc content. On reading, the filter is rebuilt by FilterItemHelper.ReadNew
 * from the element inside that wrapper.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// 
	/// </summary>
	public class TableFilter : TableFunction
	{
		/// <summary>
		/// 
		/// </summary>
		public TableFilter() : base() { }

		/// <summary>
		/// 
		/// </summary>
		public IFilterItem Filter { get; set; }

		/// <summary>
		/// 
		/// </summary>
		public override void Clear()
		{
			// Drops the filter and then lets the base class reset DaxOverride.
			Filter = null;
			base.Clear();
		}

		/// <summary></summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"tablefilter");

			// With no filter, no wrapper is written and a read leaves Filter null.
			if (Filter != null)
			{
				writer.WriteStartElement(@"filter"); // This element has no namespace qualification

				((System.Xml.Serialization.IXmlSerializable)Filter).WriteXml(writer);

				writer.WriteEndElement();
			}

			base.WriteXml(writer);

			writer.WriteEndElement();
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"tablefilter")
			{
				throw new Exception(@"Unexpected Node");
			}

			Clear();

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case @"tablefilter":
						reader.Read();
						return;
					case @"filter":
						// Steps into the wrapper, builds the filter from its inner element, then
						// steps past the closing filter tag.
						reader.Read();
						Filter = FilterItemHelper.ReadNew(this, reader);
						reader.Read();
						break;
					case @"tblfunc":
						// The tblfunc element carries the nested function and DAX override kept by
						// the base class.
						base.ReadXml(reader);
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}
	}
}
