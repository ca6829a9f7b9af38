/*
 * Top or bottom ranking set function with a count, a rank basis, flags to exclude zeroes and
 * nulls, and its own slice dimensions, serialized as a "ranking" element. Count and IsTop are
 * variables, and writing delegates to their WriteXml. Reading accepts either a plain element with
 * literal content, which is wrapped into a new constant variable, or any element that
 * ReadUnknownElement turns into a variable named RankCount or RankTop.
 */
using System;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// Standard SetFunction to rank a set
	/// </summary>
	public class Ranking : SetFunction
	{
		public enum RankByTypes
		{
			Count,
			Percent,
			Sum
		}

		public Ranking()
		{
			// Defaults are top 10 by count, with the slice parented to this function.
			RankBy = RankByTypes.Count;
			Slice = new DimensionCollection("slice");
			Slice.Parent = this;

			IsTop = new BoolVariable(true);
			Count = new IntVariable(10);
		}

		public IVariable<bool> IsTop { get; set; }

		public IVariable<int> Count { get; set; }

		public RankByTypes RankBy { get; set; }

		public bool ExcludeZeroes { get; set; }

		public bool ExcludeNulls { get; set; }

		public DimensionCollection Slice { get; private set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("ranking");
			// RankBy is read back as an integer, so ToXml must write its numeric value for a round
			// trip.
			writer.WriteElementString("RankBy", RankBy.ToXml());
			writer.WriteElementString("ExcludeZeroes", ExcludeZeroes.ToXml());
			writer.WriteElementString("ExcludeNulls", ExcludeNulls.ToXml());
			IsTop.WriteXml(writer, "RankTop");
			Count.WriteXml(writer, "RankCount");
			Slice.WriteXml(writer);
			base.WriteXml(writer);
			writer.WriteEndElement();
		}

		public override string ToString()
		{
			return (IsTop.Value ? "Top " : "Bottom ") + Count;
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "ranking") { throw new Exception("Unexpected Node"); }

			if (reader.IsEmptyElement) { reader.Read(); return; }
			reader.Read();

			while (true)
			{
				var localName = reader.LocalName;

				if (localName == "ranking")
				{
					reader.Read();
					return;  
				}

				if (localName == "RankCount")
				{
					Count = new IntVariable(reader.ReadElementContentAsInt());
					continue;
				}

				if (localName == "RankTop")
				{
					IsTop = new BoolVariable(reader.ReadElementContentAsString().BoolFromXml());
					continue;
				}

				if (localName == "RankBy")
				{
					RankBy = (RankByTypes)reader.ReadElementContentAsInt();
					continue;
				}

				if (localName == "ExcludeZeroes")
				{
					ExcludeZeroes = reader.ReadElementContentAsString().BoolFromXml();
					continue;
				}

				if (localName == "ExcludeNulls")
				{
					ExcludeNulls = reader.ReadElementContentAsString().BoolFromXml();
					continue;
				}

				// The slice is filled in place, because the Slice setter is private.
				if (localName == "slice")
				{
					Slice.ReadXml(reader);
					continue;
				}

				if (localName == "setfunc")
				{
					base.ReadXml(reader);
					continue;
				}

				// see if it is a IVariable
				IVariable parentVariable = ReadUnknownElement(reader) as IVariable;
				// Elements that are not variables are dropped, and only the closing ranking tag
				// ends the loop.
				if (parentVariable == null)
					continue;

				// Variables with any other name are read but ignored.
				switch (parentVariable.Name)
				{
					case "RankCount":
						Count = parentVariable as IVariable<int>;
						break;

					case "RankTop":
						IsTop = parentVariable as IVariable<bool>;
						break;
				}
			}
		}

	}
}
