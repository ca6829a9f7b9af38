/*
 * Holds a calculation whose ParetoPart picks cumulative sum, percentage or cumulative percentage,
 * pinned to report members and round-tripped through a "clientpareto" XML element. It is always
 * inserted after its row or column and has no formula. WriteXml stores the part and link type as
 * integers and writes both link lists whenever they are non-null. ReadXml resets both lists, reads
 * the attributes, then walks the child elements until the closing tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	public class ClientParetoMember : OlapObject, ILinkedCalculation
	{
		#region Minimal Constructor

		/// <summary>
		/// Chains to the default constructor and then keeps the caller's list itself as
		/// LinkedMembers.
		/// </summary>
		public ClientParetoMember(List<string> linkedMembers, string uniqueName, string caption) : this()
		{
			LinkedMembers = linkedMembers;

			UniqueName = uniqueName;
			Caption = caption;
		}

		#endregion Minimal Constructor

		#region Default Constructor

		public ClientParetoMember()
		{
			LinkedMembers = new List<string>();
			LinkedDimensions = new List<string>();
			FoundAtPositions = new List<int>();
			LinkedMemberType = LinkedMemberType.Member;
			LinkedAxis = Axes.Unused;
		}

		#endregion Default Constructor

		/// <summary>
		/// Stored by numeric position, for example Percentage as "1", so reordering these members
		/// changes how saved XML reads back.
		/// </summary>
		public enum ParetoParts
		{
			CumulativeSum,
			Percentage,
			CumulativePercentage
		};

		/// <summary>
		/// Never set by the constructors, so it starts at CumulativeSum, the zero value.
		/// </summary>
		public ParetoParts ParetoPart { get; set; }

		#region ILinkedResource

		public List<string> LinkedMembers { get; private set; }

		public int LinkedPosition { get; set; }

		/// <summary>
		/// Always false, the pareto member is inserted after the row/column
		/// </summary>
		public bool InsertBefore => false;

		public override string ToString()
		{
			return Caption;
		}

		public LinkedMemberType LinkedMemberType { get; set; }

		public Axes LinkedAxis { get; set; }

		#endregion ILinkedResource

		#region IExternalMember

		public List<string> LinkedDimensions { get; private set; }

		/// <summary>
		/// FoundOnAxis, FoundAtIndex and FoundAtPositions are neither written nor read by this
		/// class, so an XML copy carries them only at their constructed values.
		/// </summary>
		public Axes FoundOnAxis { get; set; }

		public int FoundAtIndex { get; set; }

		public List<int> FoundAtPositions { get; private set; }

		#endregion IExternalMember

		#region Write XML

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("clientpareto");

			writer.WriteAttributeString("un", UniqueName);
			writer.WriteAttributeString("cap", Caption);

			writer.WriteAttributeString("part", ((int)ParetoPart).ToString());
			// Written as a number here, unlike the enum name that ClientCalculatedMember writes
			// under "linktype".
			writer.WriteAttributeString("linkmembertype", ((int)LinkedMemberType).ToString());
			writer.WriteElementString("linkedpos", LinkedPosition.ToString(CultureInfo.InvariantCulture));

			if (LinkedMembers != null)
				LinkedMembers.WriteXml(writer, "links", "link");

			if (LinkedDimensions != null)
				LinkedDimensions.WriteXml(writer, "dimlinks", "dimlink");

			writer.WriteElementString("linkedaxis", ((int)LinkedAxis).ToString(CultureInfo.InvariantCulture));

			writer.WriteEndElement();
		}

		#endregion Write XML

		#region Read XML

		public override void ReadXml(XmlReader reader)
		{
			// Both link lists are replaced before reading, so links from the XML never land in a
			// list passed to the constructor.
			LinkedMembers = new List<string>();
			LinkedDimensions = new List<string>();

			// check correct node
			if (reader.LocalName != "clientpareto")
				throw new System.Exception("Unexpected Node");

			// set of empty tag
			bool isEmptyTag = reader.IsEmptyElement;

			// get all the attributes
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "un":
						UniqueName = reader.Value;
						break;

					case "cap":
						Caption = reader.Value;
						break;

					case "part":
						ParetoPart = (ParetoParts)Convert.ToInt32(reader.Value);
						break;

					case "linkmembertype":
						LinkedMemberType = (LinkedMemberType)Convert.ToInt32(reader.Value);
						break;
				}
			}

			// if the node was empty, just move on
			if (isEmptyTag)
			{
				reader.Read();
				return;
			}

			// else enter the node and process all the node items
			reader.Read();

			// Exits only at the closing "clientpareto" tag; each case consumes its element or
			// skips it, so the reader always advances.
			while (true)
			{
				// process all the node items
				switch (reader.LocalName)
				{
					case "clientpareto":
						// end of this node
						reader.Read();
						return;

					case "linkedpos":
						LinkedPosition = reader.ReadElementContentAsInt();
						break;

					case "links":
						LinkedMembers.ReadXml(reader, "links", "link");
						break;

					// The dimension list uses "dimlinks"/"dimlink", not the "linkhiers"/"hier"
					// names of ClientCalculatedMember.
					case "dimlinks":
						LinkedDimensions.ReadXml(reader, "dimlinks", "dimlink");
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
