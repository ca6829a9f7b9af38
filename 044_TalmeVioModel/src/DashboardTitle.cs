/*
 * Reads and writes a dashboard title block (a label, a border flag, a height and a button
 * collection) as an XML element whose name is given at construction. ReadXml walks the children by
 * name in any order. It hands the label and the buttons to their own readers, passes unknown
 * elements to ReadUnknownElement and stops at the closing tag of the same name. WriteXml emits the
 * border flag, the height, the buttons and, when present, the wrapped label.
 */
using System;
using System.Xml;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;
using TalmeVio;
using TalmeVio.Xml;


namespace TalmeVio.Model
{
	public class DashboardTitle : SerialisableObject
	{
        string _itemName;
        /// <summary>
        /// itemName is both the element written and the only element ReadXml accepts. The title
        /// starts with a new label, an empty button collection and a height of 26.
        /// </summary>
        public DashboardTitle(string itemName)
        {
            Label = new DashboardLabel();
            Buttons = new DashboardTitleButtonCollection();
            TitleHeight = 26;
            _itemName = itemName;
        }

		public DashboardLabel Label { get; set; }
		public bool ShowBorder { get; set; }
		public double TitleHeight { get; set; }
		public DashboardTitleButtonCollection Buttons { get; set; }

		public override void ReadXml(XmlReader reader)
		{

            if (reader.LocalName != _itemName) // "title";
			{
				throw new Exception("Unexpected Node");
			}

			if (reader.IsEmptyElement == true)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				if (reader.LocalName == _itemName) // "title";
					{
						reader.Read();
						return;
					}

					switch(reader.LocalName)
					{
						case "label":
                            reader.Read(); // Read the label to get past this node.
							Label.ReadXml(reader);
                            reader.Read(); // And skip past the </label> node - we should now be at the start of the next node / or the end of the <title> node
							break;
						case "showborder":
							ShowBorder = IsTrue(reader.ReadElementContentAsString());
							break;
						case "titleheight":
							// The invariant culture keeps the decimal point stable, so "26.5"
							// written on one machine parses the same on another that uses a comma
							// as its decimal separator.
							TitleHeight = double.Parse(reader.ReadElementContentAsString(), System.Globalization.CultureInfo.InvariantCulture);  
							break;
						case "buttons":
							((SerialisableAbstractObjectCollection<DashboardTitleButton>)this.Buttons).ReadXml(reader);
							break;
						default:
							ReadUnknownElement(reader);
							break;
					}
			}

		}
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(_itemName); //("title");

			writer.WriteElementString("showborder", BoolToString(this.ShowBorder));
			writer.WriteElementString("titleheight", this.TitleHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));

			((SerialisableAbstractObjectCollection<DashboardTitleButton>)this.Buttons).WriteXml(writer);

			if (this.Label != null)
			{
				writer.WriteStartElement("label");
				this.Label.WriteXml(writer);
				writer.WriteEndElement();
			}

			writer.WriteEndElement();

		}


	}

}
