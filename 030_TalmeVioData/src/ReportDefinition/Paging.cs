/*
 * Paging settings serialized as a "paging" element with enabled and position attributes plus a
 * pagesize variable child; reading also accepts pagesize as an attribute.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	public class Paging : PagingBase
	{
		/// <summary>
		/// Creates a new Paging object which is disabled by default
		/// </summary>
		public Paging()
		{
			Enabled = false;
		}

		public bool Enabled
		{
			get;
			set;
		}

		public override void WriteXml(XmlWriter writer)
		{
			// Disabled paging writes nothing, so a reader finds no element and Enabled stays at
			// its false default.
			if (!Enabled) { return ; }

			writer.WriteStartElement("paging");
			writer.WriteAttributeString("enabled", BoolToString(Enabled));
			writer.WriteAttributeString("position", Position.ToString());
			PageSize.WriteXml(writer, "pagesize");
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "paging") { throw new Exception("Unexpected Node"); }

			bool bIsEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "enabled":
						Enabled = IsTrue(reader.Value);
						break;
					// A page size given as an attribute becomes a constant IntVariable; a variable
					// child named pagesize that is read later replaces it.
					case "pagesize":
						PageSize = new IntVariable(Convert.ToInt32(reader.Value));
						break;
					case "position":
						Position = Convert.ToInt32(reader.Value);
						break;
				}
			}

			if (bIsEmpty) { reader.Read(); return; }
			reader.Read();

			while (true)
			{
				if (reader.LocalName == "paging")
				{
					reader.Read();
					return;
				}

				// Children that are not variables, and variables with other names, are dropped;
				// only the closing paging tag ends the loop.
				IVariable var = ReadUnknownElement(reader) as IVariable;
				if (var != null)
				{
					if (var.Name == "pagesize")
					{
						PageSize = var as IVariable<int>;
					}
				}
			}
		}
	}
}
