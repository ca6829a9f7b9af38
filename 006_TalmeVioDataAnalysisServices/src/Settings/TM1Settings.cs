/*
 * Reads and writes TM1 connection settings as attributes of a single tm1settings element. Any
 * child elements are skipped on reading. Attributes that are missing leave the property defaults
 * in place.
 */
using System;
using System.Globalization;
using System.Xml;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.AnalysisServices.Settings
{
	public class TM1Settings : SerialisableObject
	{
		#region Properties

		public bool CheckSslCertificates { get; set; }

        /// <summary>
        /// This defaults to true, so XML without a useserverashost attribute keeps server-as-host
        /// behaviour.
        /// </summary>
        public bool UseServerAsHost { get; set; } = true;

		public string DefaultCAMNamespace { get; set; }

		public SpreadInstruction.SpreadingMethods DefaultSpreadingMethod { get; set; }

		public bool UseMdxSearching { get; set; }

		public bool Localize { get; set; } = true;

		#endregion

		#region Methods

		public override void ReadXml(XmlReader reader)
		{
			//move past the start tag
			if (reader.LocalName != "tm1settings") { throw new Exception("Unexpected Node"); }

			// This must be captured before moving onto the attributes, because IsEmptyElement
			// reports false once the reader sits on an attribute node.
			bool wasEmpty = reader.IsEmptyElement;

			//read the attributes
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "checksslcerts": CheckSslCertificates = IsTrue(reader.Value); break;
					case "useserverashost": UseServerAsHost = IsTrue(reader.Value); break;
					case "defaultcamnamespace": DefaultCAMNamespace = reader.Value; break;
					// The spreading method is stored as its integer value, so a non-numeric
					// attribute makes int.Parse throw.
					case "defaultspread": DefaultSpreadingMethod = (SpreadInstruction.SpreadingMethods)int.Parse(reader.Value, CultureInfo.InvariantCulture); break;
					case "usemdxsearching": UseMdxSearching = IsTrue(reader.Value); break;
					case "localize": Localize = IsTrue(reader.Value); break;
				}
			}

			// Reading past an empty element leaves the reader on the node after it. This matches
			// the non-empty path, which ends after the closing tag.
			if (wasEmpty) { reader.Read(); return; }

			//move to the child tag
			reader.Read();

			// Children are skipped until the reader reaches the tm1settings end tag, which is then
			// consumed.
			while (true)
			{
				if (reader.LocalName == "tm1settings") { reader.Read(); break; }
				else { reader.Skip(); }
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("tm1settings");

			writer.WriteAttributeString("checksslcerts", BoolToString(CheckSslCertificates));
			writer.WriteAttributeString("useserverashost", BoolToString(UseServerAsHost));
			writer.WriteAttributeString("defaultcamnamespace", DefaultCAMNamespace);
			// The enum is written as an invariant integer, which matches how ReadXml parses it.
			writer.WriteAttributeString("defaultspread", ((int)DefaultSpreadingMethod).ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("usemdxsearching", BoolToString(UseMdxSearching));
			writer.WriteAttributeString("localize", BoolToString(Localize));

			writer.WriteEndElement();
		}

		#endregion
	}
}
