using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
	/// <summary>
	/// Webspecific workbook attributes
	/// </summary>
	public class AdditionalPageSetupInfo : SerialisableObject
	{
		/// <summary>
		/// First page right header
		/// </summary>
		public string FirstRightHeader
		{
			get;
			private set;
		}

		/// <summary>
		/// First page right footer
		/// </summary>
		public string FirstRightFooter
		{
			get;
			private set;
		}


		/// <summary>
		/// First page center header
		/// </summary>
		public string FirstCenterHeader
		{
			get;
			private set;
		}

		/// <summary>
		/// First page center footer
		/// </summary>
		public string FirstCenterFooter
		{
			get;
			private set;
		}


		/// <summary>
		/// First page left header
		/// </summary>
		public string FirstLeftHeader
		{
			get;
			private set;
		}

		/// <summary>
		/// First page left footer
		/// </summary>
		public string FirstLeftFooter
		{
			get;
			private set;
		}

        public bool IsFirstPageDifferent
        {
            get;
            private set;
        }

		/// <summary>
		/// Streaming method to read the XML and create an object from it
		/// </summary>
		/// <param name="reader">XML Reader</param>
		public override void ReadXml(System.Xml.XmlReader reader)
		{
			// Every attribute on the element is visited in order; names outside the seven known
			// ones are skipped, and a property whose attribute is absent keeps its current value.
			for (int i = 0; i < reader.AttributeCount; i++)
			{
				reader.MoveToAttribute(i);
				switch (reader.LocalName)
				{
                    case "firstpagedifferent":
                        // IsTrue comes from the base serialiser; the attribute text is not parsed
                        // here.
                        IsFirstPageDifferent = IsTrue(reader.Value);
                        break;

					case "firstleftfooter":
						FirstLeftFooter = reader.Value;
						break;

					case "firstleftheader":
						FirstLeftHeader = reader.Value;
						break;

					case "firstcenterfooter":
						FirstCenterFooter = reader.Value;
						break;

					case "firstcenterheader":
						FirstCenterHeader = reader.Value;
						break;

					case "firstrightfooter":
						FirstRightFooter = reader.Value;
						break;

					case "firstrightheader":
						FirstRightHeader = reader.Value;
						break;

				} // switch
			} // for

			// Moves the reader past the element once the attributes are consumed, so the caller's
			// next read starts at the following node.
			reader.Read();
		}

		/// <summary>
		/// Method to write the XML of an object
		/// </summary>
		/// <param name="writer">XML Writer</param>
		public override void WriteXml(XmlWriter writer)
		{
			// The element name and attribute names must match the ones ReadXml switches on, or a
			// round trip loses values.
			writer.WriteStartElement("pagesetup");
            writer.WriteAttributeString("firstpagedifferent", BoolToString(IsFirstPageDifferent));
            writer.WriteAttributeString("firstleftfooter", FirstLeftFooter);
			writer.WriteAttributeString("firstleftheader", FirstLeftHeader);
			writer.WriteAttributeString("firstcenterfooter", FirstCenterFooter);
			writer.WriteAttributeString("firstcenterheader", FirstCenterHeader);
			writer.WriteAttributeString("firstrightfooter", FirstRightFooter);
			writer.WriteAttributeString("firstrightheader", FirstRightHeader);
			writer.WriteEndElement();
		}
	}
}
