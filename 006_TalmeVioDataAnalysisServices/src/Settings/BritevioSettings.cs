using System;
using System.Xml;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.AnalysisServices.Settings
{
	public class BritevioSettings : SerialisableObject
	{
		#region Properties

		public string OAuthAppsJsonUrl { get; set; }

		#endregion

		#region Methods

		/// <summary>
		/// Expects the reader on the britevioSettings start tag; an empty element is consumed whole
		/// and leaves OAuthAppsJsonUrl unchanged.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			//move past the start tag
			if (reader.LocalName != "britevioSettings") { throw new Exception("Unexpected Node"); }

			if (reader.IsEmptyElement) { reader.Read(); return; }

			//move to the child tag
			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					// Reaching the end tag is the only exit; unknown children are skipped so older
					// readers tolerate newer files.
					case "britevioSettings":
						reader.Read();
						return;
					case "oauthAppsJsonUrl": OAuthAppsJsonUrl = reader.ReadElementContentAsString(); break;
					default: reader.Skip(); break;
				}
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("britevioSettings");
			writer.WriteElementString("oauthAppsJsonUrl", OAuthAppsJsonUrl);
			writer.WriteEndElement();
		}

		#endregion
	}
}
