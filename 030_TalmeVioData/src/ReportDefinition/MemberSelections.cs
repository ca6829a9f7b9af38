using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// This class stores information about a specific selection on a member. Mainly for use in filtering,
	/// but also used in the available elements for a report.   Does not identify an actual member until
	/// the report specifies how to return the named member (by level or by name).
	/// </summary>
	public class MemberSelection : ReportObject
	{
		/// <summary>
		/// Null when this selection is not inside a MemberSelectionCollection.
		/// </summary>
		public MemberSelectionCollection MemberSelections { get { return Parent as MemberSelectionCollection; } }

		/// <summary>
		/// The dimension of the collection holding this selection; null when the selection is in none.
		/// </summary>
		public Dimension Dimension { get { return MemberSelections?.Dimension; } }

		/// <summary>
		/// The custom selection item.  Can be a Member or other MDX based selection.
		/// </summary>
		private SelectionItem _item;

		/// <summary>
		/// Setting Item moves ownership: the old item's Parent is cleared and the new item's Parent
		/// set, so one item never points at two selections.
		/// </summary>
		public SelectionItem Item
		{
			get => _item;
			set
			{
				if (_item != null)
					_item.Parent = null;
				_item = value;
				if (_item != null) _item.Parent = this;
			}
		}

		public bool IsCustom => Item is CustomSelectionItem;
        public bool IsMicroChart => Item is MicroChartMember;

        public MemberSelectionType SelectionType { get; set; }

		public IVariable<int> Offset { get; set; }

		public IVariable<int> Offset2 { get; set; }

		/// <summary>
		/// Offset is never null after construction; Offset2 stays null unless it is set or loaded.
		/// </summary>
		public MemberSelection()
		{
			this.Offset = new IntVariable(0);
        }

		/// <summary>
		/// Create a MemberSelection on a particular member by name and with offset.
		/// </summary>
		/// <param name="oMember">MEmber to include.</param>
		/// <param name="oType"></param>
		/// <param name="nOffset">Offset relative to member. If +1, includes the Member after oMember.</param>
		public MemberSelection(Member oMember, MemberSelectionType oType, int nOffset) : this()
		{
			this.Item = oMember;
			this.SelectionType = oType;
			this.Offset = new IntVariable(nOffset);
		}

		/// <summary>
		/// Does not chain to this(), but sets Offset itself, so the never-null rule still holds.
		/// </summary>
		public MemberSelection(CurrentMember oMember, MemberSelectionType oType, int nOffset)
		{
			this.Item = oMember;
			this.SelectionType = oType;
			this.Offset = new IntVariable(nOffset);
		}

		public MemberSelection(DefaultMember oMember, MemberSelectionType oType, int nOffset)
		{
			this.Item = oMember;
			this.SelectionType = oType;
			this.Offset = new IntVariable(nOffset);
		}

		/// <summary>
		/// Overload used so that level-creating commands don't accidentally try to create a member offset...
		/// Creates a memberselection by level name
		/// </summary>
		/// <param name="oLevel"></param>
		public MemberSelection(Level oLevel) : this()
		{
			this.Item = oLevel;
            this.SelectionType = MemberSelectionType.SameLevel;
			this.Offset = new IntVariable(0);
        }
        
        public MemberSelection(MicroChartMember oMember) : this()
        {
            Item = oMember;
            SelectionType = MemberSelectionType.Member;
            Offset = new IntVariable(0);
        }

		public MemberSelection(CalculatedMember calc) : this()
		{
			this.Item = calc;
			this.SelectionType = MemberSelectionType.Member;
			this.Offset = new IntVariable(0);
		}

		public MemberSelection(Kpi kpi) : this()
		{
			this.Item = kpi;
			this.SelectionType = MemberSelectionType.Member;
			this.Offset = new IntVariable(0);
		}

		/// <summary>
		/// Create a MemberSelection on a particular member by name and with offset.
		/// </summary>
		/// <param name="oItem">MEmber to include.</param>
		/// <param name="oType"></param>
		/// <param name="nOffset">Offset relative to member. If +1, includes the Member after oMember.</param>
		public MemberSelection(SelectionItem oItem, MemberSelectionType oType, int nOffset) : this()
		{
			this.Item = oItem;
			this.SelectionType = oType;
			this.Offset = new IntVariable(nOffset);
		}
        
		public MemberSelection(SelectionItem oItem, MemberSelectionType oType, IVariable<int> oOffset) : this()
		{
			this.Item = oItem;
			this.SelectionType = oType;
			this.Offset = oOffset;
		}
        
        /// <summary>
        /// SelectionType is left at its default value here and in the HierarchyMembers overload.
        /// </summary>
        public MemberSelection(MdxSelectionItem oItem)
		{
			this.Item = oItem;
			this.Offset = new IntVariable(0);
		}

		public MemberSelection(HierarchyMembers oItem)
		{
			this.Item = oItem;
			this.Offset = new IntVariable(0);
		}

		/// <summary>
		/// A selection of the listed members of a hierarchy (the list item's unique name is the hierarchy's),
		/// included, or excluded when Exclude is set.
		/// </summary>
		public MemberSelection(string Hierarchy, System.Collections.Generic.List<string> Members, bool Exclude) : this()
		{
			var list = new ListSelectionItem { UniqueName = Hierarchy };
			list.Items.AddRange(Members);
			this.Item = list;
			this.SelectionType = Exclude ? MemberSelectionType.Exclude : MemberSelectionType.Include;
		}

		/// <summary>
		/// A copy of the source selection (see CopyFrom).
		/// </summary>
		public MemberSelection(MemberSelection source) : this()
		{
			CopyFrom(source);
		}

		/// <summary>
		/// Formats read from old books for members below this selection; each entry names the
		/// properties level (PropertiesAt) and the format (CustomFormat).
		/// </summary>
		public System.Collections.Generic.List<MemberSelection> InheritedFormats { get; } = new System.Collections.Generic.List<MemberSelection>();

		public string PropertiesAt { get; set; }

		public string CustomFormat { get; set; }

		public void CopyFrom(MemberSelection source)
		{
			// Offsets are copied as plain integer variables, so a source bound to any other kind
			// of variable gets only its current value.
			Offset = new IntVariable(source.Offset.Value);
			SelectionType = source.SelectionType;
			// The item is cloned, so the copy does not take the source item's Parent away.
			Item = SelectionItem.Clone(source.Item);
            if (source.Offset2 != null)
            {
                Offset2 = new IntVariable(source.Offset2.Value);
            }
		}

		/// <summary>
		/// Write out this instance as XML
		/// </summary>
		/// <param name="writer">XMLWriter to use.</param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("memberselection");
			// The type is written by its enum name, so renaming an enum member breaks loading
			// older files.
			writer.WriteAttributeString("type", SelectionType.ToString());

			if (Item != null)
				Item.WriteXml(writer);

			Offset.WriteXml(writer, "offset");
			if (Offset2 != null)
				Offset2.WriteXml(writer, "offset2");
			writer.WriteEndElement();
		}

		/// <summary>
		/// Read XML into an instance.
		/// </summary>
		/// <param name="reader">XmlReader to use to read information.</param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "memberselection") throw new Exception("Unexpected Node");

			bool isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "type":
						SelectionType = Enum.ParseEnum<MemberSelectionType>(reader.Value);
						break;
					// Older files stored the offset as an attribute; newer ones write an "offset"
					// variable element.
					case "offset":
						this.Offset = new IntVariable(Convert.ToInt32(reader.Value));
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
				if (reader.LocalName == "memberselection")
				{
					reader.Read();
					return;
				}
				else if (SelectionItem.TryReadSelectionItem(this, reader, out var selItem))
				{
					this.Item = selItem;
				}
				else
				{
					IVariable v = ReadUnknownElement(reader) as IVariable;
					if (v != null)
					{
						switch (v.Name)
						{
							case "offset":
								// A variable named "offset" that is not an integer variable throws
								// an invalid cast exception here.
								this.Offset = (IVariable<int>)v;
								break;
							case "offset2":
								this.Offset2 = (IVariable<int>)v;
								break;
							default:
								break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Selects the item itself (a member, a list of members, a set...) with no offset.
		/// </summary>
		public MemberSelection(SelectionItem oItem) : this(oItem, MemberSelectionType.Member, 0)
		{
		}

		public MemberSelection(SelectionItem oItem, MemberSelectionType oType) : this(oItem, oType, 0)
		{
		}

		/// <summary>
		/// The member with the given selection type, or excluded when Exclude is set (as the member-list constructor).
		/// </summary>
		public MemberSelection(Member oMember, MemberSelectionType oType, bool Exclude) : this(oMember, Exclude ? MemberSelectionType.Exclude : oType, 0)
		{
		}
	}
}
