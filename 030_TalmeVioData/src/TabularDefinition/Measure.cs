/*
 * Writes a measure as a measure element with table and column attributes wrapping the inherited
 * column content, and reads it back the same way. ReadXml also accepts a measurename attribute and
 * stores it as Caption.
 */
using System;
using System.Xml;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary></summary>
	public class Measure : MeasureColumn
	{
		internal Measure()
		{
		}

		/// <summary></summary>
		/// <param name="tableName"></param>
		/// <param name="columnName"></param>
		public Measure(string tableName, string columnName) : base(tableName, columnName)
		{
		}

		/// <summary></summary>
		public override void Clear()
		{
			base.Clear();
		}

		/// <summary></summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"measure");
			writer.WriteAttributeString(@"tablename", TableName);
			writer.WriteAttributeString(@"columnname", ColumnName);

			base.WriteXml(writer);

			writer.WriteEndElement();
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"measure")
			{
				throw new Exception(@"Unexpected Node");
			}

			// Resets inherited state so that nothing from an earlier read survives attributes
			// missing from this element.
			Clear();

			bool isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case @"tablename":
						TableName = reader.Value;
						break;
					case @"columnname":
						ColumnName = reader.Value;
						break;
					case @"measurename":
						// measurename fills Caption rather than a name property.
						Caption = reader.Value;
						break;
				}
			}

			if (isEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case @"measure":
						reader.Read();
						return;
					case @"column":
						// The inherited column content is read by the base class, which is
						// positioned on its own column element.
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
