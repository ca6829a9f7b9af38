/*
 * Base for member-axis columns that adds a sort direction and an optional column to sort by.
 * WriteXml adds a sortColumn wrapper after the inherited content. Subclasses write the sort
 * attribute themselves and call ReadSortColumn when their read loop meets a sortColumn element.
 */
using System;
using System.Xml;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// An item that represents members along a nominated axis
	/// </summary>
	public abstract class MemberColumn : Column
	{
        /// <summary></summary>
       public MemberSortOrders SortOrder { get; set; }

        /// <summary></summary>
        public MemberColumn SortColumn { get; set; }

		internal MemberColumn()
		{
			// Ascending is the default from both constructors and from Clear.
			SortOrder = MemberSortOrders.Ascending;
		}

        /// <summary></summary>
        /// <param name="tableName"></param>
        /// <param name="columnName"></param>
        public MemberColumn(string tableName, string columnName) : base(tableName, columnName)
		{
            SortOrder = MemberSortOrders.Ascending;
        }

        /// <summary></summary>
        public override void Clear()
		{
			base.Clear();

			SortOrder = MemberSortOrders.Ascending;
		}

		/// <summary></summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			base.WriteXml(writer);

			// No wrapper is written when there is no sort column.
			if (SortColumn != null)
			{
				writer.WriteStartElement(@"sortColumn");
				SortColumn.WriteXml(writer);
				writer.WriteEndElement();
			}
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		protected void ReadSortColumn(XmlReader reader)
		{
			if (reader.LocalName != @"sortColumn")
			{
				throw new Exception(@"Unexpected Node");
			}

			// Steps into the wrapper, builds the column from the inner element, reads it, then
			// steps past the closing sortColumn. The cast throws if the inner column is not a
			// MemberColumn.
			reader.Read();

			SortColumn = (MemberColumn)ColumnCollection.CreateNewColumn(reader);
			SortColumn.ReadXml(reader);

			reader.Read();
		}
	}
}
