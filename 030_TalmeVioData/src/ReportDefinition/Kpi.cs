/*
 * Kpi selects one part of a KPI by unique name. Its XML holds only the unique name and the part,
 * so after ReadXml the Caption is whatever it was before. The caption helpers append the part's
 * word to the caption for display.
 */
using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// A class that can hold the required information to specify
	/// a KPI and the desired part. ie [abc].[Kpi].[Goal]
	/// </summary>
	public class Kpi : SelectionItem
	{
		public KpiParts Part { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("kpi");
			writer.WriteElementString("uniquename", UniqueName);
			// The part is stored as its integer, so saved files depend on the KpiParts numbering.
			writer.WriteElementString("part", ((int)Part).ToString());
			writer.WriteEndElement();
		}

		/// <summary>
		/// The reader must start on the kpi tag. Unknown child elements are skipped, and the
		/// closing tag is consumed before returning.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "kpi") throw new Exception("Unexpected Node");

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
					case "kpi":
						{
							reader.Read();
							return;
						}
					case "uniquename":
						{
							UniqueName = reader.ReadElementContentAsString();
							break;
						}
					case "part":
						{
							Part = (KpiParts)reader.ReadElementContentAsInt();
							break;
						}
					default:
						{
							reader.Skip();
							break;
						}
				}
			}
		}

		public void CopyFrom(Kpi source)
		{
			Caption = source.Caption;
			UniqueName = source.UniqueName;
			Part = source.Part;
		}

		public override string ToString()
		{
			return Caption;
		}

		public string GetCaptionIncludingPart()
		{
			return GetCaptionIncludingPart(Caption, Part);
		}

		/// <summary>
		/// For example, "Sales" with Goal gives "Sales Goal". Any part other than the four listed
		/// throws NotImplementedException.
		/// </summary>
		public static string GetCaptionIncludingPart(string Caption, KpiParts Part)
		{
			switch (Part)
			{
				case KpiParts.Value: return Caption + " Value";
				case KpiParts.Goal: return Caption + " Goal";
				case KpiParts.Status: return Caption + " Status";
				case KpiParts.Trend: return Caption + " Trend";
				default:
					throw new NotImplementedException("KpiPart " + Part.ToString() + " is not supported.");
			}
		}
	}
}
