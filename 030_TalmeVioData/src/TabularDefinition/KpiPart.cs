using System;
using System.Xml;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// A measure that forms part of a KPI.
	/// </summary>
	public class KpiPart : MeasureColumn
	{
		/// <summary></summary>
		public KpiParts Part { get; set; }

		internal KpiPart()
		{
		}

		/// <summary></summary>
		/// <param name="tableName"></param>
		/// <param name="columnName"></param>
		public KpiPart(string tableName, string columnName) : base(tableName, columnName)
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
			// Unlike Measure, no measurename attribute is read back, so only table, column and part
			// identify a KPI part.
			writer.WriteStartElement(@"kpipart");
			writer.WriteAttributeString(@"tablename", TableName);
			writer.WriteAttributeString(@"columnname", ColumnName);
			writer.WriteAttributeString(@"part", ((int)Part).ToString());

			base.WriteXml(writer);

			writer.WriteEndElement();
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"kpipart")
			{
				throw new Exception(@"Unexpected Node");
			}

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
					case @"part":
						Part = (KpiParts)Convert.ToInt32(reader.Value);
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
					case @"kpipart":
						reader.Read();
						return;
					// The column child carries the inherited Column data written by base.WriteXml.
					case @"column":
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
