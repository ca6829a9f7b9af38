/*
 * A session-level DAX measure identified by table and caption, holding the formula text.
 * DeclarationMatches treats two calculations as the same declaration when both are DAX measures
 * with equal Table and Caption, and it ignores Formula and Order. It serialises as a
 * sessioncalculation element with type, table and caption attributes and a formula child.
 */
using TalmeVio.Xml.Serialization;
using System.Xml;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// 
	/// </summary>
	public class SessionDaxMeasure : SerialisableObject, ISessionCalculation
	{
		/// <summary></summary>
		public int Order { get; set; }
		/// <summary></summary>
		public SessionCalculationType Type => SessionCalculationType.DaxMeasure;

		/// <summary></summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool DeclarationMatches(ISessionCalculation other)
		{
            // Comparing Type first rejects other calculation kinds before the type test.
            if (Type != other.Type)
                return false;

            if (other is SessionDaxMeasure sdm)
                return Table == sdm.Table && Caption == sdm.Caption;

            return false;
		}

		/// <summary></summary>
		public string Table { get; set; }

		/// <summary></summary>
		public string Caption { get; set; }

		/// <summary></summary>
		public string Formula { get; set; }

		/// <summary>
		/// The explicit interface member maps Expression onto Formula, so code that works through
		/// ISessionCalculation reads and writes the formula.
		/// </summary>
		string ISessionCalculation.Expression { get => this.Formula; set => this.Formula = value; }

		/// <summary></summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"sessioncalculation");

			// ReadXml does not read this attribute back; Type is fixed by the class.
			writer.WriteAttributeString(@"type", @"userdaxmeasure");

			writer.WriteAttributeString(@"table", this.Table);
			writer.WriteAttributeString(@"caption", this.Caption);

			// WriteElementString escapes the formula text, so DAX with markup characters
			// round-trips.
			writer.WriteElementString("formula", Formula);

			writer.WriteEndElement();
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"sessioncalculation")
			{
				throw new System.Exception(@"Unexpected Node");
			}

			bool isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case @"table":
						this.Table = reader.Value;
						break;
					case @"caption":
						this.Caption = reader.Value;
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
					case @"sessioncalculation":
						reader.Read();
						return;
					case @"formula":
						// ReadElementContentAsString consumes the whole formula element and leaves
						// the reader on the next node, so no extra Read is needed.
						this.Formula = reader.ReadElementContentAsString();
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}
	}
}
