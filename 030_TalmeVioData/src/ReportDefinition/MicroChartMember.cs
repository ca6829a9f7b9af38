/*
 * Describes an in-cell chart selection item and its XML form: a "microchartmember" element with a
 * charttype attribute, a unique name, a caption, a params list, a paramvars block of variables
 * keyed by position, and the chart parts. ParameterVariables is kept index-aligned with
 * Parameters, with null holes. The variables carry their index as their name, so the holes survive
 * a round trip. MicroChartMemberWithLink wraps that element in "microchartmemberlink" and adds the
 * link type, the position, the linked members or hierarchies, and the linked axis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	public class MicroChartMember : SelectionItem
	{
		public MicroChartMember()
		{
			Parameters = new List<string>();
			Parts = new CustomMembers.MicroChartMemberPartCollection();
			ParameterVariables = new List<IVariable>();
		}

		public int ChartType { get; set; }

		public CustomMembers.MicroChartMemberPartCollection Parts { get; private set; }

		public List<string> Parameters { get; private set; }

		public List<IVariable> ParameterVariables { get; private set; }

		/// <summary>
		/// Unique name of the dimension the chart's measures come from.
		/// </summary>
		public string Dimension { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("microchartmember");
			writer.WriteAttributeString("charttype", ChartType.ToString());
			writer.WriteElementString("uniquename", UniqueName);
			writer.WriteElementString("caption", Caption);
			Parameters.WriteXml(writer, "params", "param");
			WriteParameterVariables(writer);

			Parts.WriteXml(writer);
			writer.WriteEndElement();
		}

		private void WriteParameterVariables(XmlWriter writer)
		{
			writer.WriteStartElement("paramvars");

			// Null slots are skipped, and each written variable is named by its invariant-culture
			// index; for example, [null, v] writes only v, named "1".
			for (int i = 0; i < ParameterVariables.Count; i++)
			{
				if (ParameterVariables[i] != null)
				{
					ParameterVariables[i].WriteXml(writer, i.ToString(CultureInfo.InvariantCulture));
				}
			}

			writer.WriteEndElement();
		}

		private void ReadParameterVariables(XmlReader reader)
		{
			if (reader.LocalName != "paramvars")
				throw new Exception("Unexpected Node");

			ParameterVariables.Clear();

			bool isEmpty = reader.IsEmptyElement;
			if (isEmpty)
			{
				reader.Read();
				return;
			}
			reader.Read();

			while (true)
			{
				// Only the closing paramvars tag ends the loop; every other child goes to
				// ReadUnknownElement, and children that are not variables are dropped.
				if (reader.LocalName == "paramvars")
				{
					reader.Read();
					return;
				}

				IVariable var = ReadUnknownElement(reader) as IVariable;
				if (var != null)
				{
					// The name is the slot index written by WriteParameterVariables; a name that
					// is not an integer makes int.Parse throw.
					int index = int.Parse(var.Name, CultureInfo.InvariantCulture);

					// Pads with nulls so the slot exists; reading a variable named "1" into an
					// empty list gives [null, v].
					while (ParameterVariables.Count < index + 1)
						ParameterVariables.Add(null);

					ParameterVariables[index] = var;
				}
			}
		}

		public override string ToString()
		{
			return "InCell Chart";
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "microchartmember") { throw new Exception("Unexpected Node"); }

			// Captured before the attribute loop moves the reader onto the attributes.
			bool bIsEmpty = reader.IsEmptyElement;

			while(reader.MoveToNextAttribute())
			{
				if (reader.Name == "charttype") ChartType = Convert.ToInt32(reader.Value);
			}

			if (bIsEmpty) { reader.Read(); return; }
			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "microchartmember":
						// Pads the variable list to the parameter count so that each parameter has
						// a slot; with three params and only variable 0 read, the list becomes
						// [v0, null, null].
						while (ParameterVariables.Count < Parameters.Count)
							ParameterVariables.Add(null);

						reader.Read();
						return;

					case "uniquename":
						UniqueName = reader.ReadElementContentAsString();
						break;

					case "caption":
						Caption = reader.ReadElementContentAsString();
						break;

					case "params":
						Parameters.ReadXml(reader, "params", "param");
						break;

					case "paramvars":
						ReadParameterVariables(reader);
						break;

					case "microchartparts":
						Parts.ReadXml(reader);
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// Copies the caption, the unique name, the chart type, a new parameter list and clones of
		/// the parts; ParameterVariables and Dimension are not copied.
		/// </summary>
		internal void CopyFrom(MicroChartMember microChartMember)
		{
			Caption = microChartMember.Caption;
			UniqueName = microChartMember.UniqueName;

			ChartType = microChartMember.ChartType;
			Parameters = new List<string>(microChartMember.Parameters);

			Parts.Clear();
			Parts.AddRange(microChartMember.Parts.Select(p=>p.Clone()));
		}
	}

	public class MicroChartMemberWithLink : MicroChartMember, ILinkedMember
	{
		public List<string> LinkedMembers { get; private set; }

		public int LinkedPosition { get; set; }

		public bool InsertBefore { get; set; }


		public List<string> LinkedDimensions { get; private set; }

		/// <summary>
		/// FoundOnAxis, FoundAtIndex and FoundAtPositions are neither written nor read by the XML
		/// methods.
		/// </summary>
		public Axes FoundOnAxis { get; set; }

		public int FoundAtIndex { get; set; }

		public List<int> FoundAtPositions { get; private set; }

		public LinkedMemberType LinkedMemberType { get; set; }

		public Axes LinkedAxis { get; set; }


		public MicroChartMemberWithLink()
		{
			LinkedMembers = new List<string>();
			LinkedDimensions = new List<string>();
			FoundAtPositions = new List<int>();
			LinkedMemberType = LinkedMemberType.Member;
			LinkedAxis = Axes.Unused;
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("microchartmemberlink");
			// The link type is written as the enum name and parsed back by name in ReadXml.
			writer.WriteAttributeString("linktype", LinkedMemberType.ToString());
			// The base element is nested inside microchartmemberlink, and ReadXml passes it back
			// to the base reader through the microchartmember case.
			base.WriteXml(writer);

			writer.WriteElementString("linkedpos", LinkedPosition.ToString(CultureInfo.InvariantCulture));
			// Only the list that matches the link type is written; on reading, the other list
			// keeps its current contents.
			if (LinkedMemberType == LinkedMemberType.Member)
			{
				LinkedMembers.WriteXml(writer, "links", "link");
			}
			else
			{
				LinkedDimensions.WriteXml(writer, "linkhiers", "hier");
			}

			// The axis is stored as its integer value and cast back on reading.
			writer.WriteElementString("linkedaxis", ( (int) LinkedAxis).ToString(CultureInfo.InvariantCulture));
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "microchartmemberlink") { throw new Exception("Unexpected Node"); }

			bool bIsEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				if (reader.Name == "linktype")
					LinkedMemberType = Enum.ParseEnum<LinkedMemberType>(reader.Value);
			}

			if (bIsEmpty) { reader.Read(); return; }
			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "microchartmemberlink":
						reader.Read();
						return;

					case "microchartmember":
						base.ReadXml(reader);
						break;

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
						reader.Skip();
						break;
				}
			}
		}
	}

	public class MicroChartMemberWithLinkCollection : OlapObjectCollection<MicroChartMemberWithLink>
	{
		public MicroChartMemberWithLinkCollection(string XmlNodeName) : base(XmlNodeName)
		{
		}

		public Report Report
		{
			get { return Parent as Report; }
		}
	}
}
