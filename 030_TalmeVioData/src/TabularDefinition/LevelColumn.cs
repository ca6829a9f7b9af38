/*
 * Serialises a hierarchy-level column as a levelcolumn element carrying table, hierarchy, level
 * and sort attributes, followed by the inherited MemberColumn content. ReadXml mirrors this: it
 * clears state, applies the attributes it knows, then consumes column and sortColumn children
 * until the closing levelcolumn.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// An item at a level of a hierarchy
	/// </summary>
	[DebuggerDisplay("{TableName} - {HierarchyName} - {LevelName}")]
	public class LevelColumn : MemberColumn
	{
        /// <summary></summary>
        public string HierarchyName { get; set; }
        /// <summary></summary>
        public string LevelName { get; set; }
        /// <summary></summary>
        public int LevelNumber { get; set; }

		internal LevelColumn()
		{
		}

		/// <summary></summary>
		/// <param name="tableName"></param>
		/// <param name="hierarchyName"></param>
		/// <param name="levelName"></param>
		public LevelColumn(string tableName, string hierarchyName, string levelName): base(tableName, null)
		{
			// The base column name is null; the level is identified by its table, hierarchy and
			// level names.
			HierarchyName = hierarchyName;
			LevelName = levelName;
		}

		/// <summary></summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"levelcolumn");
			writer.WriteAttributeString(@"tablename", TableName);
			writer.WriteAttributeString(@"hierarchyname", HierarchyName);
			writer.WriteAttributeString(@"levelname", LevelName);
			writer.WriteAttributeString(@"sort", ((int)SortOrder).ToString());
			base.WriteXml(writer);
			writer.WriteEndElement();
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"levelcolumn")
			{
				throw new Exception(@"Unexpected Node");
			}

			// Resets SortOrder to Ascending, which a missing sort attribute then leaves in place.
			Clear();

			// Read before MoveToNextAttribute moves the reader off the element node.
			bool isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case @"tablename":
						TableName = reader.Value;
						break;
					case @"hierarchyname":
						HierarchyName = reader.Value;
						break;
					case @"levelname":
						LevelName = reader.Value;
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
					case @"levelcolumn":
						reader.Read();
						return;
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
						// levelcolumn.
						reader.Skip();
						break;
				}
			}
		}
	}
}
