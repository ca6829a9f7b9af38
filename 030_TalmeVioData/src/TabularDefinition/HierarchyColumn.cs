/*
 * Models a hierarchy column as an ordered list of drill levels, each holding a level column, that
 * level's data type and the members drilled into at that level, and round-trips the whole
 * structure through XML. WriteXml emits a hiercolumn element with table, hierarchy and sort
 * attributes, then the level collection, then the inherited MemberColumn content. ReadXml resets
 * state, reads the attributes, and dispatches child elements by local name until it reaches the
 * closing hiercolumn. The collection works out the drill position from which levels hold drilled
 * members: the first level with none is the current one. Member values are converted to and from
 * text with the invariant culture and the level's DataType, so DataType must be set before members
 * are read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// An expanded hierachy, displayed in its entirety
	/// </summary>
	[DebuggerDisplay("{TableName} - {HierarchyName}")]
	public class HierarchyColumn : MemberColumn
	{
		/// <summary></summary>
		public string HierarchyName { get; set; }

		/// <summary></summary>
		public HierarchyLevelCollection DrillLevels { get; private set; }

		/// <summary>
		/// Used when reading XML. DrillLevels is created here because the hierarchylevels branch of
		/// ReadXml reads into this existing collection rather than assigning a new one.
		/// </summary>
		internal HierarchyColumn()
		{
			DrillLevels = new HierarchyLevelCollection();
		}

        /// <summary></summary>
        /// <param name="tableName"></param>
        /// <param name="hierarchyName"></param>
        public HierarchyColumn(string tableName, string hierarchyName) : base(tableName, null)
        {
            // The base column name is passed as null; in XML the hierarchy is identified only by
            // its tablename and hierarchyname attributes.
            HierarchyName = hierarchyName;
			DrillLevels = new HierarchyLevelCollection();
        }

		/// <summary>
		/// 
		/// </summary>
		public class HierarchyLevel : SerialisableObject
		{
			/// <summary>
			/// Parameter-less contructor for XML-Serialization
			/// </summary>
			public HierarchyLevel()
			{
				// The list exists from construction on because ReadXml fills this same list rather
				// than replacing it.
				DrilledMembers = new List<object>();
			}

            /// <summary>
            /// 
            /// </summary>
            /// <param name="dt"></param>
            /// <param name="lvl"></param>
            public HierarchyLevel(DataTypes dt, LevelColumn lvl) : this()
            {
				DataType = dt;
				// Column is typed MemberColumn, so a LevelColumn is kept through its base type,
				// and ReadXml may restore whatever MemberColumn subtype CreateNewColumn builds.
				Column = lvl;
            }

			/// <summary>
			/// Strong data row object type
			/// </summary>
			public DataTypes DataType { get; private set; }

            /// <summary></summary>
            public MemberColumn Column { get; private set; }

			/// <summary>
			/// Drilled members on this levels
			/// </summary>
			public List<object> DrilledMembers { get; private set; }

			/// <summary></summary>
			/// <param name="writer"></param>
			public override void WriteXml(XmlWriter writer)
			{
				writer.WriteStartElement(@"hierarchylevel");
				// DataType is stored as its integer value and parsed back with int.Parse, so
				// renumbering the enum changes the meaning of saved documents.
				writer.WriteAttributeString(@"dt", ((int)DataType).ToString());

				writer.WriteStartElement(@"column"); // for this case, no namespace is not an error
				Column.WriteXml(writer);   // which has no namespace.  Correct outcome.
				writer.WriteEndElement();

				// Each member becomes a drilledmember element. The invariant culture and this
				// level's DataType keep the text the same on every machine, so it parses back to
				// the same value.
				DrilledMembers.WriteXml(writer, @"drilledmembers", @"drilledmember", o => DataTypeConversion.ToString(CultureInfo.InvariantCulture, o, DataType));

				writer.WriteEndElement(); 
			}

			/// <summary></summary>
			/// <param name="reader"></param>
			public override void ReadXml(XmlReader reader)
			{
				if (reader.LocalName != @"hierarchylevel")
				{
					throw new Exception(@"Unexpected Node");
				}

				bool isEmpty = reader.IsEmptyElement;

				while (reader.MoveToNextAttribute())
				{
					// Only dt is used and other attributes are ignored. It is read here, before
					// any child, and the drilledmembers converter below depends on it.
					if (reader.Name == @"dt")
						DataType = (DataTypes)int.Parse(reader.Value);
				}

				if (isEmpty)
				{
					reader.Read();
					return;
				}

				reader.Read();

				// Each branch must move the reader forward. The loop ends only on the closing
				// hierarchylevel node.
				while (true)
				{
					switch (reader.LocalName)
					{
						case @"hierarchylevel":
							reader.Read();
							return;
						case @"column":
							// Steps into the column wrapper, builds a column from the inner
							// element, reads it, then steps past the closing column tag. The cast
							// throws if the inner column is not a MemberColumn.
							reader.Read();
                            Column = (MemberColumn)ColumnCollection.CreateNewColumn(reader);
							Column.ReadXml(reader);
							reader.Read();
							break;
						case @"drilledmembers":
                            DrilledMembers.ReadXml(reader, @"drilledmembers", @"drilledmember", s => DataTypeConversion.ObjectFromString(CultureInfo.InvariantCulture, s, DataType));
							break;
						default:
							// Unknown children are skipped whole, so extra elements do not stop
							// the read.
							reader.Skip();
							break;
					}
				}
			}
		}

        /// <summary>
        /// 
        /// </summary>
        public class HierarchyLevelCollection : SerialisableObjectCollection<HierarchyLevel>
		{
			/// <summary>
			/// 
			/// </summary>
			public HierarchyLevelCollection() : base(@"hierarchylevels")
			{
            }

			/// <summary>
			/// Current working member
			/// </summary>
			public HierarchyLevel CurrentSelectionLevel => this.FirstOrDefault(dl => dl.DrilledMembers.Count == 0);

            /// <summary>
            /// Lowest non-default drilled level
            /// </summary>
            public HierarchyLevel LowestDrilledLevel
			{
				get
				{
					// Scans from the deepest level upward. For example, with drilled-member counts
					// [2, 1, 0] it returns the level at index 1.
					for (int i = Count - 1; i >= 0; --i)
						if (this[i].DrilledMembers.Count > 0)
							return this[i];

					// Reached when no level has drilled members, which includes an empty
					// collection.
					return null;
				}
			}

            /// <summary></summary>
            public bool CanDrillUp => CurrentSelectionLevel != this[0];
            /// <summary></summary>
            public bool CanDrillDown => CurrentSelectionLevel != this[Count - 1];
        }

		/// <summary></summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"hiercolumn");
			writer.WriteAttributeString(@"tablename", TableName);
			writer.WriteAttributeString(@"hierarchyname", HierarchyName);
			writer.WriteAttributeString(@"sort", ((int)SortOrder).ToString());

			// The levels are written before the inherited content. The reader accepts either order
			// because it dispatches on element name.
			DrillLevels.WriteXml(writer);

			// Writes the MemberColumn part, which the column and sortColumn branches of ReadXml
			// read back.
			base.WriteXml(writer);

			writer.WriteEndElement();
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"hiercolumn")
			{
				throw new Exception(@"Unexpected Node");
			}

			// MemberColumn.Clear puts SortOrder back to Ascending, so a document with no sort
			// attribute reads as Ascending.
			Clear();

			// Captured before moving onto the attributes, because IsEmptyElement no longer
			// describes the element once the reader sits on an attribute.
			bool isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case @"tablename":
						TableName = reader.Value;
						break;
					case @"hierarchyname":
						HierarchyName = reader.Value;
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
					case @"hiercolumn":
						reader.Read();
						return;
					case @"hierarchylevels":
						DrillLevels.ReadXml(reader);
						break;
						case @"column":
						base.ReadXml(reader);
						break;
						case @"sortColumn":
						ReadSortColumn(reader);
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}
	}
}
