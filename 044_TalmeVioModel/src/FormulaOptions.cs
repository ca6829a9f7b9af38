/*
 * Keeps the boolean formula and drill flags, plus the text used in place of null values, and saves
 * them as attributes of one "formulaoptions" element. WriteXml turns each flag into text with
 * BoolToString. ReadXml walks the attributes and sets only the properties whose attribute names it
 * matches, using IsTrue. Any property with no attribute in the XML keeps its current value,
 * including the defaults set at construction.
 */
using System;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class FormulaOptions : SerialisableObject
	{
		public bool ReplaceNullValues { get; set; }
		public string ReplaceNullValuesWith { get; set; }
		public bool SuppressNullsOnDrill { get; set; }
		public bool SuppressZerosOnDrill { get; set; }
		public bool AutoResizeColumnsOnDrill { get; set; }
		public bool EnabledWriteback { get; set; }
		public bool IndentOnDrill { get; set; }
		public bool ValidateMembers { get; set; }
		public bool ValidateMemberHierarchies { get; set; }
		public bool LightenBackgroundOnDrill { get; set; }
		/// <summary>
		/// This defaults to true, and ReadXml only changes it when a "trimgridprefix" attribute is
		/// present, so older XML without that attribute reads back as true.
		/// </summary>
		public bool TrimGridPrefix { get; set; } = true;
		public bool ParseTM1DBRWUsingCubewiseRules { get; set; }

		public bool WhereClauseUseExisting { get; set; }
		public bool UseXL3LookupLegacyByDefault { get; set; }

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("formulaoptions");
			writer.WriteAttributeString("replacenulls", BoolToString(ReplaceNullValues));
			writer.WriteAttributeString("replacenullswith", ReplaceNullValuesWith);

			writer.WriteAttributeString("hidenullondrill", BoolToString(SuppressNullsOnDrill));
			writer.WriteAttributeString("hidezeroondrill", BoolToString(SuppressZerosOnDrill));
			writer.WriteAttributeString("autofitondrill", BoolToString(AutoResizeColumnsOnDrill));
			writer.WriteAttributeString("enablewriteback", BoolToString(EnabledWriteback));
			writer.WriteAttributeString("indentondrill", BoolToString(IndentOnDrill));
			writer.WriteAttributeString("lightenbackgroundondrill", BoolToString(LightenBackgroundOnDrill));
			writer.WriteAttributeString("validatemembers", BoolToString(ValidateMembers));
			writer.WriteAttributeString("validatememberhiers", BoolToString(ValidateMemberHierarchies));
			writer.WriteAttributeString("trimgridprefix", BoolToString(TrimGridPrefix));
			writer.WriteAttributeString("parseTM1DBRWUsingCubewiseRules", BoolToString(ParseTM1DBRWUsingCubewiseRules));
			writer.WriteAttributeString("whereclauseuseexisting", BoolToString(WhereClauseUseExisting));
			writer.WriteEndElement();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			// The reader must be positioned on the formulaoptions start element. Any other node
			// throws before any property is changed.
			if (reader.LocalName != "formulaoptions")
				throw new Exception("Unexpected Node");

			// This is captured before MoveToNextAttribute moves the reader onto attribute nodes,
			// because IsEmptyElement reports false once the reader is on an attribute.
			var empty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				// Attribute names are compared case-sensitively, and unknown names fall through,
				// so an attribute such as "ReplaceNulls" is silently ignored.
				switch (reader.Name)
				{
					case "replacenulls":
						ReplaceNullValues = IsTrue(reader.Value);
						break;
					case "replacenullswith":
						ReplaceNullValuesWith = reader.Value;
						break;

					case "hidenullondrill":
						SuppressNullsOnDrill = IsTrue(reader.Value);
						break;
					case "hidezeroondrill":
						SuppressZerosOnDrill = IsTrue(reader.Value);
						break;
					case "autofitondrill":
						AutoResizeColumnsOnDrill = IsTrue(reader.Value);
						break;
					case "enablewriteback":
						EnabledWriteback = IsTrue(reader.Value);
						break;
					case "indentondrill":
						IndentOnDrill = IsTrue(reader.Value);
						break;
					case "lightenbackgroundondrill":
						LightenBackgroundOnDrill = IsTrue(reader.Value);
						break;
					case "validatemembers":
						ValidateMembers = IsTrue(reader.Value);
						break;
					case "validatememberhiers":
						ValidateMemberHierarchies = IsTrue(reader.Value);
						break;
					case "trimgridprefix":
						TrimGridPrefix = IsTrue(reader.Value);
						break;
					case "parseTM1DBRWUsingCubewiseRules":
						ParseTM1DBRWUsingCubewiseRules = IsTrue(reader.Value);
						break;
					case "whereclauseuseexisting":
						WhereClauseUseExisting = IsTrue(reader.Value);
						break;
				}
			}

			if (empty)
			{
				// When the reader is on an attribute of a self-closing element, one Read moves it
				// past the whole element and leaves the caller on the next node.
				reader.Read();
				return;
			}

			// Otherwise the reader steps into the content. The loop then skips every child until
			// it reaches the closing tag.
			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					// The end tag has the same local name. Reading past it leaves the reader after
					// the element, as the self-closing branch does.
					case "formulaoptions":
						reader.Read();
						return;
					default:
						reader.Skip();
						break;
				}
			}
		}
	}
}
