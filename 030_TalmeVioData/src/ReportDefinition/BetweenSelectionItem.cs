using System;
using System.Linq;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// Range of two members written as the MDX range operator inside a set; a missing end becomes
	/// NULL, which leaves that side of the range open.
	/// </summary>
	public class BetweenSelectionItem : MdxSelectionItem
	{
		#region Implement MdxSelectionItem

		public override string Mdx
		{
			get
			{
				var a = GetItemMdx(FromItem);
				var b = GetItemMdx(ToItem);
				// For example, from [Date].[2019] to nothing gives " { [Date].[2019] : NULL } ".
				return $" {{ {a} : {b} }} ";
			}
		}

		#endregion Implement MdxSelectionItem

		public string Hierarchy { get; set; }

		public SelectionItem FromItem { get; set; }
		public SelectionItem ToItem { get; set; }

		public override string ToString()
		{
			return $"{(FromItem == null ? "Start" : FromItem.Caption)} to {(ToItem == null ? "End" : ToItem.Caption)}";
		}

		/// <summary>
		/// For a custom set only the first member it returns is used as the range end; an empty set
		/// gives null.
		/// </summary>
		private string GetItemUniqueName(SelectionItem item)
		{
			if (item is null)
				return null;

			// If the item is a custom selection item, get custom set members
			if (item is CustomSelectionItem customSelectionItem)
				return customSelectionItem.GetMembers().FirstOrDefault();

			// Return the UniqueName otherwise
			return item.UniqueName;
		}

		private string GetItemMdx(SelectionItem item)
		{
			string itemUniqueName = GetItemUniqueName(item);

			if (string.IsNullOrEmpty(itemUniqueName))
				return "NULL";

			// If the item is a member name add the hierarchy name
			if (itemUniqueName[0] != '[')
				return $"{Hierarchy}.[{itemUniqueName}]";

			// Otherwise just return the unique name directly
			return itemUniqueName;
		}

		/// <summary>
		/// Custom ends are cloned and other ends are copied through their XML, so the copy shares
		/// no end item with the source.
		/// </summary>
		internal void CopyFrom(BetweenSelectionItem src)
		{
			Hierarchy = src.Hierarchy;

			Caption = src.Caption;

			FromItem = CopyFrom(src.FromItem);
			ToItem = CopyFrom(src.ToItem);
		}

		private static SelectionItem CopyFrom(SelectionItem item)
		{
			if (item is null)
				return null;

			// Clone if it is a custom selection item
			if (item is CustomSelectionItem customItem)
				return customItem.Clone();

			// Otherwise copy by reading from xml
			string xml = item.Xml;
			// If the XML cannot be read back as a selection item, that end is dropped as null
			// rather than failing the copy.
			if (TryReadSelectionItem(item, xml, out var copy))
				return copy;

			return null;
		}

		#region Implement ISerialisableObject

		public override void WriteXml(XmlWriter writer)
		{
			// set start
			writer.WriteStartElement("betweenset");

			// set attributes
			writer.WriteAttributeString("hier", Hierarchy);
			// The ends are each wrapped in their own element so that ReadXml can tell the from
			// side from the to side.
			writer.WriteAttributeString("caption", Caption);

			// write the fromitem
			if (FromItem != null)
			{
				writer.WriteStartElement("fromitem");

				// write the item and close
				FromItem.WriteXml(writer);
				writer.WriteEndElement();
			}

			// write the toitem
			if (ToItem != null)
			{
				writer.WriteStartElement("toitem");

				// write the item and close
				ToItem.WriteXml(writer);
				writer.WriteEndElement();
			}

			// set end
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			// check correct node
			if (reader.LocalName != "betweenset")
				throw new Exception("Unexpected Node");

			// set if empty tag
			bool isEmptyTag = reader.IsEmptyElement;

			// get all the attributes
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "hier":
						Hierarchy = reader.Value;
						break;
					case "caption":
						Caption = reader.Value;
						break;
				}
			}

			// if the node was empty, just move on
			if (isEmptyTag)
			{
				reader.Read();
				return;
			}
			// else enter the node and process all the inner items
			reader.Read();

			// Loops until it reaches the closing betweenset tag; every branch must advance the
			// reader or this never ends.
			while (true)
			{
				// process all the inner nodes
				switch (reader.LocalName)
				{
					case "betweenset":
						// end of this node
						reader.Read();
						return;
					case "fromitem":
						reader.Read();

						// Try to read the selection item
						if (TryReadSelectionItem(this, reader, out var fromItem))
						{
							FromItem = fromItem;
						}
						else
						{
							// An unreadable inner item is skipped whole so the reader lands on the
							// wrapper's end tag.
							reader.Skip();
						}
						// Steps past the closing fromitem tag.
						reader.Read();
						break;
					case "toitem":
						reader.Read();

						// Try to read the selection item
						if (TryReadSelectionItem(this, reader, out var toItem))
						{
							ToItem = toItem;
						}
						else
						{
							reader.Skip();
						}
						// Steps past the closing toitem tag.
						reader.Read();
						break;
					default:
						// skip any tags we don't understand
						reader.Skip();
						break;
				}
			}
		}

		#endregion Implement ISerialisableObject
	}
}
