/*
 * Defines dashboard categories, each with a Guid, a description and a colour, and a collection
 * serialised under the dashboardcategories element that can look a category up by Guid. Each
 * category writes and reads its own category element, in which child elements may come in any
 * order.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class DashboardCategories :SerialisableObjectCollection<DashboardCategory>
	{
		public DashboardCategories() : base("dashboardcategories")
		{
		}
		public DashboardCategory this[Guid id]
		{
			get
			{
				// Returns the first category with that Guid, or null when none matches.
				return this.FirstOrDefault(cat => cat.Guid == id);
			}
		}
	}

	public class DashboardCategory :SerialisableObject
	{
		public Guid Guid { get; set; }
		public string Description { get; set; }
		public Color Color { get; set; }

		public DashboardCategory()
		{
			// Every new category gets a fresh Guid; ReadXml replaces it when the XML has a guid
			// element.
			Guid = Guid.NewGuid();
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("category");
			writer.WriteElementString("guid", Guid.ToString());
			writer.WriteElementString("description", Description);
			// The colour is stored as its signed ARGB integer in invariant culture, which FromArgb
			// turns back into the same ARGB value on read.
			writer.WriteElementString("color", Color.ToArgb().ToString(System.Globalization.CultureInfo.InvariantCulture));
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "category") throw new Exception("Unexpected Node");
			// The empty flag is taken before stepping through the attributes, because after
			// MoveToNextAttribute the reader sits on an attribute rather than on the element.
			bool didEmpty = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute()) ;
			if (didEmpty)
			{
				reader.Read();
				return;
			}
			reader.Read();

			// Loops until the reader reaches the category end tag; each case must advance the
			// reader, and unknown nodes are stepped over one at a time.
			while (true)
			{
				switch (reader.LocalName)
				{
					case "category":
						reader.Read();
						return;

					case "guid":
						Guid = Guid.Parse(reader.ReadElementContentAsString());
						break;

					case "description":
						Description = reader.ReadElementContentAsString();
						break;

					case "color":
						Color = Color.FromArgb(reader.ReadElementContentAsInt());
						break;

					default:
						reader.Read();
						break;
				}
			}
		}
	}
}
