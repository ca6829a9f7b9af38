/*
 * Holds the member choices for one dimension. A MemberSet owns a selection collection and a
 * set-function collection and sets itself as their Parent, so the selections can walk up through
 * the MemberSet and its MemberSetCollection to the Dimension. The selection collection uses that
 * dimension, and the last selection made for a member, to suggest the next selection type in a
 * fixed cycle. MemberSet writes and reads a "memberset" element that has a combination attribute
 * and both child collections.
 */
using System;
using System.Linq;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// Allows multiple selections
	/// </summary>
	public class MemberSelectionCollection : ReportObjectCollection<MemberSelection>
	{
		public MemberSelectionCollection(string XmlNodeName) : base(XmlNodeName)
		{
		}

		public MemberSet MemberSet
		{
			get { return Parent as MemberSet; }
		}

		public Dimension Dimension
		{
			// Null when any link in the chain is missing: there is no MemberSet parent, no
			// MemberSetCollection above it, or the collection's parent is not a Dimension.
			get { return MemberSet == null || MemberSet.MemberSets == null ? null :  MemberSet.MemberSets.Dimension;}
		}

		public MemberSelection this[string UniqueName]
		{
			// Matches on UniqueName only and returns null when nothing matches; the caption
			// fallback of SelectionIsMember does not apply here.
			get { return this.FirstOrDefault(msel => msel.Item.UniqueName == UniqueName); }
		}

		public bool MeasureAlreadyExists(String strMemberUniqueName)
		{
			foreach (MemberSelection MemSelection in this)
			{
				// True at the first selection that matches by unique name, or by caption when its
				// unique name is empty; any member counts, not only measures.
				if (SelectionIsMember(MemSelection, strMemberUniqueName)) { return true; }
			}

			return false;
		}


		/// <summary>
		/// Returns the next type we should use using the member/children/first child... sequence
		/// </summary>
		public MemberSelectionType GetNextMemberSelectionType(String strMemberUniqueName)
		{
			// Selections on a measures dimension do not cycle; they are always plain Member.
			if (Dimension != null && Dimension.DimensionType == DimensionTypes.Measures)
			{
				return MemberSelectionType.Member;
			}

			// The last matching selection drives the cycle, so a member last selected as Children
			// gets FirstChild next. With no earlier selection, PrevX is assumed; it falls to the
			// default and yields Member.
			MemberSelection LastMemberSel = FindLast(ms => SelectionIsMember(ms, strMemberUniqueName));

			MemberSelectionType LastSelectionType = LastMemberSel == null ? MemberSelectionType.PrevX : LastMemberSel.SelectionType;

			switch (LastSelectionType)
			{
				case MemberSelectionType.Member:
					return MemberSelectionType.Children;
				case MemberSelectionType.Children:
					return MemberSelectionType.FirstChild;
				case MemberSelectionType.FirstChild:
					return MemberSelectionType.LastChild;
				case MemberSelectionType.LastChild:
					return MemberSelectionType.Descendants;
				case MemberSelectionType.Descendants:
					return MemberSelectionType.LowestDescendants;
				case MemberSelectionType.LowestDescendants:
					return MemberSelectionType.SameLevel;
				// SameLevel also lands here, so after LowestDescendants gives SameLevel, the next
				// call wraps back to Member.
				default:
					// Not covering:
					// PrevX
					// SameLevel
					return MemberSelectionType.Member;
			}
		}


		/// <summary>
		/// return true if this selection refers to the same member
		/// </summary>
		private static bool SelectionIsMember(MemberSelection oMemSelection, string strMemberUniqueName)
		{
			if (oMemSelection.Item.UniqueName == strMemberUniqueName)
			{
				return true;
			}

			// Caption is compared only when the selection has no unique name.
			if (String.IsNullOrEmpty(oMemSelection.Item.UniqueName) && oMemSelection.Item.Caption == strMemberUniqueName)
			{
				return true;
			}

			return false;
		}

	}

	public class MemberSet : ReportObject, ISetCombinator
	{
		public MemberSelectionCollection MemberSelections
		{
			get;
			private set;
		}

		public SetFunctionCollection SetFunctions
		{
			get;
			private set;
		}

		public SetFunctionCombinationModes CombinationMode
		{
			get;
			set;
		}

		public MemberSetCollection MemberSets
		{
			get { return Parent as MemberSetCollection; }
		}

		public MemberSet()
		{
			MemberSelections = new MemberSelectionCollection("memberselections");
			SetFunctions = new SetFunctionCollection();

			// These Parent links let MemberSelectionCollection.MemberSet and Dimension resolve.
			MemberSelections.Parent = this;
			SetFunctions.Parent = this;

			CombinationMode = SetFunctionCombinationModes.Union;
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("memberset");
			writer.WriteAttributeString("combination", CombinationMode.ToXml());
			MemberSelections.WriteXml(writer);
			SetFunctions.WriteXml(writer);
			writer.WriteEndElement();
		}

		public override string ToString()
		{
			return "Members";
		}


		public void CopyFrom(MemberSet src)
		{
			// Only the selections are copied, each into a new MemberSelection; SetFunctions and
			// CombinationMode keep their current values.
			MemberSelections.Clear();

			foreach (MemberSelection oSelection in src.MemberSelections)
			{
				var MemSelection = new MemberSelection();
				MemSelection.CopyFrom(oSelection);
				MemberSelections.Add(MemSelection);
			}
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "memberset"){ throw new Exception("Unexpected Node");}

			// Captured before the attribute loop, because once the reader moves onto an attribute,
			// IsEmptyElement no longer describes the element.
			bool IsEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				// The value is parsed as an integer, so the text that ToXml writes must be numeric
				// to read back.
				if (reader.Name == "combination")
					CombinationMode = (SetFunctionCombinationModes)Convert.ToInt32(reader.Value);
			}

			if (IsEmpty) { reader.Read(); return; }
			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "memberset":
						reader.Read();
						return;

					case "sets":
						SetFunctions.ReadXml(reader);
						break;

					case "memberselections":
						MemberSelections.ReadXml(reader);
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}


		public void Clear()
		{
			MemberSelections.Clear();
			SetFunctions.Clear();
		}

		public bool IsEmpty
		{
			// Combination mode plays no part in emptiness.
			get { return MemberSelections.Count == 0 && SetFunctions.Count == 0; }
		}
	}

	public class MemberSetCollection : ReportObjectCollection<MemberSet>
	{
		public MemberSetCollection(string XmlNodeName) : base(XmlNodeName)
		{
		}

		public Dimension Dimension
		{
			get { return Parent as Dimension; }
		}
	}
}
