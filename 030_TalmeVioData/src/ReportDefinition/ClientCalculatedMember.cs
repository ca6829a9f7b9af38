/*
 * Holds a client-side calculation pinned to report members or hierarchies, and round-trips it
 * through a "clientcalculation" XML element. The constructors leave every list non-null, with the
 * link type at Member and the axis at Axes.Unused. WriteXml puts scalar settings in attributes and
 * the position, link list and axis in child elements. ReadXml restores the attributes first, then
 * walks the children until the closing tag. Which link list is written depends on
 * LinkedMemberType.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using TalmeVio.Xml.Serialization;

using static System.Globalization.CultureInfo;

namespace TalmeVio.Data.ReportDefinition
{
	public class ClientCalculatedMember : OlapObject, ILinkedCalculation
	{
		#region Mininmal Constructor

		/// <summary>
		/// Runs the default constructor first, then stores the caller's list itself as
		/// LinkedMembers, so later changes to that list show here; Formula starts empty instead of
		/// null.
		/// </summary>
		public ClientCalculatedMember(List<string> linkedMembers, string uniqueName, string caption) : this()
		{
			LinkedMembers = linkedMembers;

			UniqueName = uniqueName;
			Caption = caption;
			Formula = "";
		}

		#endregion Mininmal Constructor

		#region Default Constructor

		public ClientCalculatedMember()
		{
			InsertBefore = false;
			LinkedMembers = new List<string>();
			LinkedDimensions = new List<string>();
			FoundAtPositions = new List<int>();
			LinkedMemberType = LinkedMemberType.Member;
			LinkedAxis = Axes.Unused;
		}

		#endregion Default Constructor

		#region Parent Property

		/// <summary>
		/// Null whenever Parent is not a ClientCalculatedMemberCollection.
		/// </summary>
		public ClientCalculatedMemberCollection CalculatedMembers => Parent as ClientCalculatedMemberCollection;

		#endregion Parent Property

		#region ILinkedResource

		public bool InsertBefore { get; set; }

		public string Formula { get; set; }

		public List<string> LinkedMembers { get; private set; }

		public override string ToString()
		{
			return Caption;
		}

		public int LinkedPosition { get; set; }

		public LinkedMemberType LinkedMemberType { get; set; }

		public Axes LinkedAxis { get; set; }

		#endregion ILinkedResource

		#region IExternalMember

		public bool TitleOnOuterDimension { get; set; }

		public List<string> LinkedDimensions { get; private set; }

		public Axes FoundOnAxis { get; set; }

		public int FoundAtIndex { get; set; }

		public List<int> FoundAtPositions { get; private set; }

		public bool IsIndependentFormulas { get; set; }

		#endregion IExternalMember

		#region Write XML

		public override void WriteXml(XmlWriter writer)
		{
			// All attributes are written before the first child element, since XmlWriter accepts
			// no attributes once element content has started.
			writer.WriteStartElement("clientcalculation");

			writer.WriteAttributeString("un", UniqueName);
			writer.WriteAttributeString("cap", Caption);
			writer.WriteAttributeString("before", SerialisableObject.BoolToString(InsertBefore));
			writer.WriteAttributeString("formula", Formula);

			// The link type goes out by enum name and is parsed back by name in ReadXml.
			writer.WriteAttributeString("linktype", LinkedMemberType.ToString());

			// IExternalMember
			writer.WriteAttributeString("titleonouterdim", SerialisableObject.BoolToString(TitleOnOuterDimension));
			writer.WriteAttributeString("ismultiformula", SerialisableObject.BoolToString(IsIndependentFormulas));
			writer.WriteAttributeString("foundonaxis", ((int)FoundOnAxis).ToString(InvariantCulture));
			writer.WriteAttributeString("foundatindex", FoundAtIndex.ToString(InvariantCulture));
			// Positions are joined with commas, so 3 and 7 become "3,7"; with no positions the
			// attribute is left out, and ReadXml then keeps the existing list.
			if (FoundAtPositions.Count > 0)
				writer.WriteAttributeString("foundatpositions", string.Join(",", FoundAtPositions.Select(p => p.ToString(InvariantCulture))));

			// write the rest
			writer.WriteElementString("linkedpos", LinkedPosition.ToString(InvariantCulture));

			// Only one list is written: LinkedMembers for Member links, or LinkedDimensions under
			// "linkhiers" for any other type.
			if (LinkedMemberType == LinkedMemberType.Member)
				LinkedMembers.WriteXml(writer, "links", "link");
			else
				LinkedDimensions.WriteXml(writer, "linkhiers", "hier");

			writer.WriteElementString("linkedaxis", ((int)LinkedAxis).ToString(InvariantCulture));

			writer.WriteEndElement();
		}

		#endregion Write XML

		#region Read XML

		public override void ReadXml(XmlReader reader)
		{
			// LinkedMembers gets a new list before anything is read, while LinkedDimensions and
			// FoundAtPositions keep their current instances.
			LinkedMembers = new List<string>();

			// check correct node
			if (reader.LocalName != "clientcalculation")
				throw new System.Exception("Unexpected Node");

			// set of empty tag
			bool isEmptyTag = reader.IsEmptyElement;

			// get all the attributes
			string attributeName;
			// IsEmptyElement was captured beforehand because the reader reports false once it
			// moves onto an attribute; unknown attributes are ignored.
			while (reader.MoveToNextAttribute())
			{
				attributeName = reader.Name;
				switch (attributeName)
				{
					case "un":
						UniqueName = reader.Value;
						break;

					case "cap":
						Caption = reader.Value;
						break;

					case "before":
						InsertBefore = SerialisableObject.IsTrue(reader.Value);
						break;

					case "formula":
						Formula = reader.Value;
						break;

					case "linktype":
						LinkedMemberType = Enum.ParseEnum<LinkedMemberType>(reader.Value);
						break;

					// IExternalMember
					case "titleonouterdim":
						TitleOnOuterDimension = SerialisableObject.IsTrue(reader.Value);
						break;
					case "ismultiformula":
						IsIndependentFormulas = SerialisableObject.IsTrue(reader.Value);
						break;
					case "foundonaxis":
						FoundOnAxis = (Axes)int.Parse(reader.Value, InvariantCulture);
						break;

					case "foundatindex":
						FoundAtIndex = int.Parse(reader.Value, InvariantCulture);
						break;

					case "foundatpositions":
						FoundAtPositions.Clear();
						// Empty pieces are skipped, so "3,,7," gives 3 and 7; a non-numeric piece
						// makes int.Parse throw.
						string[] positions = reader.Value.Split(',');
						for (int i = 0; i < positions.Length; i++)
						{
							string pos = positions[i];
							if (!string.IsNullOrEmpty(pos))
								FoundAtPositions.Add(int.Parse(pos, InvariantCulture));
						}
						break;
				}
			}

			// if the node was empty, just move on
			if (isEmptyTag)
			{
				// An empty element has no children, so one Read moves past it and the
				// child-element settings keep their current values.
				reader.Read();
				return;
			}

			// else enter the node and process all the in node items
			reader.Read();

			// The loop exits only at the closing "clientcalculation" tag, so every case must move
			// the reader forward: the content reads consume their element and unknown tags are
			// skipped.
			while (true)
			{
				// process all the node items
				attributeName = reader.LocalName;

				switch (attributeName)
				{
					case "clientcalculation":
						// end of this node
						reader.Read();
						return;

					case "linkedpos":
						LinkedPosition = reader.ReadElementContentAsInt();
						break;

					case "links":
						LinkedMembers.ReadXml(reader, "links", "link");
						break;

					case "linkhiers":
						LinkedDimensions.ReadXml(reader, "linkhiers", "hier");
						break;

					case "linkedaxis":
						LinkedAxis = (Axes)reader.ReadElementContentAsInt();
						break;

					default:
						// skip any tags we don't understand
						reader.Skip();
						break;
				}
			}
		}

		#endregion Read XML
	}
}
