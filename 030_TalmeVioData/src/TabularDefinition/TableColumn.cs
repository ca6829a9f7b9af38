/*
 * Serialises a plain table column as a tablecolumn element with table, column and sort attributes,
 * followed by the inherited MemberColumn content. ReadXml clears state, applies the attributes it
 * knows, then reads column and sortColumn children until it reaches the closing tablecolumn.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// An item that was just taken from a table and is not a member of a hierarchy
	/// </summary>
	[DebuggerDisplay("{TableName} - {ColumnName}")]
	public class TableColumn : MemberColumn
	{
		internal TableColumn()
		{
        }

        /// <summary></summary>
        /// <param name="tableName"></param>
        /// <param name="columnName"></param>
        public TableColumn(string tableName, string columnName) : base(tableName, columnName)
		{
        }

		/// <summary></summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"tablecolumn");
			writer.WriteAttributeString(@"tablename", TableName);
			writer.WriteAttributeString(@"columnname", ColumnName);
			writer.WriteAttributeString(@"sort", ((int)SortOrder).ToString());
			base.WriteXml(writer);
			writer.WriteEndElement();
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"tablecolumn")
			{
				throw new Exception(@"Unexpected Node");
			}

			// Resets SortOrder to Ascending, so a missing sort attribute keeps that default.
			Clear();

			// Captured before the attribute loop, because IsEmptyElement does not describe the
			// element once the reader is on an attribute.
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
					case @"sort":
						SortOrder = (MemberSortOrders)Convert.ToInt32(reader.Value);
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
					case @"tablecolumn":
						reader.Read();
						return;
					// The inherited column content is read by the base class from its own column
					// element.
					case @"column":
						base.ReadXml(reader);
						break;
					case @"sortColumn":
						// ReadSortColumn moves the reader past the whole sortColumn wrapper
						// itself.
						ReadSortColumn(reader);
						break;
					default:
						// Unknown children are skipped whole so the loop can reach the closing
						// tag.
						reader.Skip();
						break;
				}
			}
		}
	}
}
