using System;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// A set function whose text is written by the user, with the inner set put where
	/// InnerSetPlaceholder stands.
	/// </summary>
	public class CustomSetFunction : SetFunction
	{
		public CustomSetFunction() { }

		public string CustomFunctionDefinition { get; set; }

		/// <summary>
		/// The inner set placeholder, replaced with the inner set expression.
		/// This is the parameter within the custom expression which the set function is operating on.
		/// Multiple set functions will override any inner set functions before calling their set method.
		/// </summary>
		public const string InnerSetPlaceholder = "__xl3set__";

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("custom");

			writer.WriteElementString("customfunc", CustomFunctionDefinition);
			// The base set function is nested inside the custom element and read back through the
			// setfunc case.
			base.WriteXml(writer);

			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			// check correct node
			if (reader.LocalName != "custom")
				throw new Exception("Unexpected Node");

			// check for empty element
			if (reader.IsEmptyElement)
			{
				// if empty node, just move on
				reader.Read();
				return;
			}
			else
			{
				reader.Read();

				// Runs until the closing custom tag; unknown children are skipped so the reader
				// always moves on.
				while (true)
				{
					switch (reader.LocalName)
					{
						case "custom":
							// end of this node
							reader.Read();
							return;

						case "customfunc":
							CustomFunctionDefinition = reader.ReadElementContentAsString();
							break;

						case "setfunc":
							base.ReadXml(reader);
							break;

						default:
							// skip any tags we don't understand
							reader.Skip();
							break;
					}
				}
			}
		}
	}
}
