/*
 * Selection item for a named set, serialized as a "namedset" element with a unique name and a
 * caption. Its Mdx property turns the unique name into a set expression.
 */
using System;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
	public class NamedSet : MdxSelectionItem
	{
		public NamedSet() {}

		/// <summary>
		/// Uses the name as both the unique name and the caption.
		/// </summary>
		public NamedSet(string name)
		{
			UniqueName = name;
			Caption = name;
		}

		public override string Mdx
		{
			get 
			{
				// Three forms: a name in "{...}" is already a set and is returned as is; "[Top10]"
				// gets braces, giving "{[Top10]}"; a bare name gets brackets and braces with each
				// "]" doubled, so "A]B" becomes "{[A]]B]}".
				if (!string.IsNullOrEmpty(UniqueName) && UniqueName[0] == '{' && UniqueName[UniqueName.Length - 1] == '}')
				{
					return UniqueName;
				}
				if (!string.IsNullOrEmpty(UniqueName) && UniqueName[0] == '[' && UniqueName[UniqueName.Length - 1] == ']')
				{
					return "{" + UniqueName + "}";
				}

				return "{[" + UniqueName.Replace("]", "]]") + "]}";
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("namedset");
			writer.WriteElementString("uniquename", UniqueName);
			writer.WriteElementString("caption", Caption);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "namedset"){ throw new Exception("Unexpected Node");}

			if (reader.IsEmptyElement) { reader.Read(); return; }

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "namedset":
						reader.Read();
						return;

					case "uniquename":
						UniqueName = reader.ReadElementContentAsString();
						break;

					case "caption":
						Caption = reader.ReadElementContentAsString();
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}

		internal void CopyFrom(NamedSet src)
		{
			UniqueName = src.UniqueName;
			Caption = src.Caption;
		}
	}
}
