using System;
using System.Globalization;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// TalmeVio has an impelmentation of Rank() that is not available in MDX
	/// </summary>
	public class RankCalculatedMember : CalculatedMember
	{
		/// <summary>
		/// The rank can be within members at the same level (default behaviour) or their siblings (parents) or the entire axis
		/// </summary>
		public enum RankWithinTypes
		{
			/// <summary>
			/// The entire axis (just because the member happens to be at the same level doesn't mean it should be ranked against them)
			/// </summary>
			Axis=0,
			/// <summary>
			/// The axis at the level of the member
			/// </summary>
			Level,
			/// <summary>
			/// The siblings left or right of the member
			/// </summary>
			Siblings
		}

		/// <summary>
		/// The Rank function is within the same position
		/// </summary>
		public RankWithinTypes RankWithin { get; set; }
		/// <summary>
		/// The Axis to interrogate
		/// </summary>
		public Axes AxisToRank { get; set; }

		public Tuple RankBy { get; set; }

		public bool RemoveNulls { get; set; }


		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("rankcalculation");
			writer.WriteElementString("uniquename", UniqueName);
			writer.WriteElementString("caption", Caption);
			writer.WriteElementString("removenulls", BoolToString(RemoveNulls));
			writer.WriteElementString("rankwithin", ( (int) RankWithin).ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("axis", ( (int) AxisToRank).ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("solveorder", SolveOrder.ToString(CultureInfo.InvariantCulture));

			// Throws if RankBy was never set, since no default tuple is created.
			RankBy.WriteXml(writer);

			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "rankcalculation") { throw new Exception("Unexpected Node"); }

			if (reader.IsEmptyElement) { reader.Read(); return; }
			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "rankcalculation":
						reader.Read();
						return;

					case "uniquename":
						UniqueName = reader.ReadElementContentAsString();
						break;

					case "caption":
						Caption = reader.ReadElementContentAsString();
						break;

					case "removenulls":
						RemoveNulls = IsTrue(reader.ReadElementContentAsString());
						break;

					case "rankwithin":
						RankWithin = (RankWithinTypes)reader.ReadElementContentAsInt();
						break;

					case "axis":
						AxisToRank = (Axes)reader.ReadElementContentAsInt();
						break;
					case "tuple":
						// A fresh tuple is created so reading never writes into a tuple shared
						// with another member.
						RankBy = new Tuple();
						RankBy.ReadXml(reader);
						break;

					case "solveorder":
						SolveOrder = reader.ReadElementContentAsInt();
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}

		public void CopyFrom(RankCalculatedMember source)
		{
			Caption = source.Caption;
			UniqueName = source.UniqueName;

			RemoveNulls = source.RemoveNulls;
			RankWithin = source.RankWithin;
			AxisToRank = source.AxisToRank;
			SolveOrder = source.SolveOrder;

			// A tuple is created only when missing; an existing one is overwritten in place by
			// CopyFrom.
			if (RankBy == null)
			{
				RankBy = new Tuple();
			}

			RankBy.CopyFrom(source.RankBy);
		}
	}
}
