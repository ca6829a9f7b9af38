/*
 * ListSelectionItem is a custom selection made from an explicit list of member strings. GetMembers
 * hands back the live list, so changes through it alter this item. The caption is the override
 * when one is set, otherwise the items joined with ", ". In XML it is a "customselectionitem"
 * element whose type attribute marks it as a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	public  class ListSelectionItem : CustomSelectionItem
	{
		public ListSelectionItem()
		{
			Items = new List<string>();
		}

		/// <summary>
		/// Takes ownership of the given list without copying; only Clone uses it.
		/// </summary>
		private ListSelectionItem(List<string> items)
		{
			Items = items;
		}

		public List<string> Items { get; private set; }

		public override IList<string> GetMembers()
		{
			return Items;
		}

		/// <summary>
		/// A list selection is tied to no report.
		/// </summary>
		public override Report Report => null;

        public override string GetCaption()
		{
			if (!string.IsNullOrEmpty(CaptionOverride))
			{
				return CaptionOverride;
			}
			else
			{
				return Items.Join(", ");
			}
		}

		/// <summary>
		/// The clone gets its own list holding the same strings, so later edits to either list do
		/// not reach the other.
		/// </summary>
		public override CustomSelectionItem Clone()
		{
			var CopyOfItem = new List<string>(Items.Count);
			CopyOfItem.AddRange(Items);

			return new ListSelectionItem(CopyOfItem);
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("customselectionitem");
			writer.WriteAttributeString("type", "listselectionitem");

			Items.WriteXml(writer, "items", "item");

			writer.WriteEndElement();
		}

		/// <summary>
		/// Items are read into the existing list. Unknown elements are skipped until the closing
		/// customselectionitem tag, which is consumed.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "customselectionitem") throw new Exception("Unexpected Node");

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
					case "customselectionitem":
						{
							reader.Read();
							return;
						}
					case "items":
						{
							Items.ReadXml(reader, "items", "item");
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
	}
}
