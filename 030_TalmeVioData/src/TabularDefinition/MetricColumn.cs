/*
 * Wraps the inherited ColumnAggregation content in a metriccolumn element and reads it back. This
 * element has no attributes of its own; its only known child is the base class's columnagg
 * element.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// 
	/// </summary>
	[DebuggerDisplay(@"{Aggregate} : {TableName} - {ColumnName}")]
	public class MetricColumn : ColumnAggregation
	{
		internal MetricColumn()
		{
		}

		/// <summary></summary>
		/// <param name="tableName"></param>
		/// <param name="columnName"></param>
		/// <param name="agg"></param>
		/// <param name="caption"></param>
		public MetricColumn(string tableName, string columnName, TabularAggregateTypes agg, string caption) : 
			base(tableName, columnName, agg, caption)
		{
		}

		/// <summary></summary>
		public TabularAggregateTypes DefaultAggregation { get; set; }

		/// <summary></summary>
		public TabularAggregateTypes[] SupportedAggregations { get; set; }

		/// <summary></summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"metriccolumn");
			base.WriteXml(writer);
			writer.WriteEndElement();
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"metriccolumn")
			{
				throw new Exception(@"Unexpected Node");
			}

			// Resets inherited state before reading.
			Clear();

			// No attributes are read, so the reader is still on the element and IsEmptyElement can
			// be checked directly.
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
					case @"metriccolumn":
						reader.Read();
						return;
					case @"columnagg":
						// columnagg is handed to the base ColumnAggregation reader.
						base.ReadXml(reader);
						break;
					default:
						reader.Skip();
						// Unknown children are skipped whole so the loop reaches the closing
						// metriccolumn.
						break;
				}
			}
		}
	}
}
