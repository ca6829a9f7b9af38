/*
 * Holds the Dorrilia connection options and moves them to and from the dorriliaSettings XML
 * element through SerialisableObject's ReadXml and WriteXml overrides. WriteXml emits one child
 * element per persisted value, plus one modelstatus element per list entry. ReadXml maps those
 * child names back onto the properties, so the two methods must keep the same element names.
 * CdaAppType and TokenExpiryRefreshTimeSpan have no element, so they keep whatever the host
 * assigns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.AnalysisServices.Settings
{
	/// <summary>
	/// Dorrilia accessor settings: the environment, how users sign in, which API and base URL are
	/// used, and the model statuses offered. Stored in the user settings as the dorriliaSettings element.
	/// </summary>
	public class DorriliaSettings : SerialisableObject
	{
		public string EnvironmentName { get; set; }

		/// <summary>The application type sent to the service; each host sets its own.</summary>
		public string CdaAppType { get; set; }

		public bool UseUniversalLogin { get; set; }

		public bool UseDataCenterBaseUrl { get; set; } = true;

		public bool UsePublicApi { get; set; }

		public bool RetryValueMismatchWriteback { get; set; }

		public int MaxCellsetSize { get; set; } = 1000000;

		/// <summary>
		/// Defaults to 600 seconds, which is ten minutes.
		/// </summary>
		public TimeSpan TokenExpiryRefreshTimeSpan { get; set; } = TimeSpan.FromSeconds(600);

		/// <summary>Model statuses offered; empty means all.</summary>
		public List<string> AvailableModelStatuses { get; } = new List<string>();

		/// <summary>
		/// Expects the reader on the dorriliaSettings start element and leaves it past the matching
		/// end element; properties with no child element keep their current values.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "dorriliaSettings") { throw new Exception("Unexpected Node"); }

			// Cleared first so that reading into an existing object replaces the list rather than
			// appending duplicates.
			AvailableModelStatuses.Clear();

			if (reader.IsEmptyElement) { reader.Read(); return; }

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "dorriliaSettings":
						reader.Read();
						return;
					case "environmentname": EnvironmentName = reader.ReadElementContentAsString(); break;
					case "useuniversallogin": UseUniversalLogin = IsTrue(reader.ReadElementContentAsString()); break;
					case "usedatacenterbaseurl": UseDataCenterBaseUrl = IsTrue(reader.ReadElementContentAsString()); break;
					case "usepublicapi": UsePublicApi = IsTrue(reader.ReadElementContentAsString()); break;
					case "retryvaluemismatchwriteback": RetryValueMismatchWriteback = IsTrue(reader.ReadElementContentAsString()); break;
					// Parsed with the invariant culture to match WriteXml; text that is not an int
					// throws here.
					case "maxcellsetsize": MaxCellsetSize = int.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture); break;
					case "modelstatus": AvailableModelStatuses.Add(reader.ReadElementContentAsString()); break;
					// Unknown elements and other nodes are skipped, so extra children do not stop
					// the read.
					default: reader.Skip(); break;
				}
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("dorriliaSettings");
			writer.WriteElementString("environmentname", EnvironmentName ?? string.Empty);
			writer.WriteElementString("useuniversallogin", BoolToString(UseUniversalLogin));
			writer.WriteElementString("usedatacenterbaseurl", BoolToString(UseDataCenterBaseUrl));
			writer.WriteElementString("usepublicapi", BoolToString(UsePublicApi));
			writer.WriteElementString("retryvaluemismatchwriteback", BoolToString(RetryValueMismatchWriteback));
			writer.WriteElementString("maxcellsetsize", MaxCellsetSize.ToString(CultureInfo.InvariantCulture));
			foreach (var status in AvailableModelStatuses) { writer.WriteElementString("modelstatus", status); }
			writer.WriteEndElement();
		}
	}
}
