using System.Linq;
using System.Xml;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents a PowerPivot connection, which contains everything required to connect and load PowerPivot data into the workbook.
	/// </summary>
	public class PublishedPowerPivotConnection : PublishedFile
	{
		/// <summary>
		/// Constructor for PublishedPowerPivotConnection
		/// </summary>
		public PublishedPowerPivotConnection() : base("publishedPowerPivotConnection") { }

		/// <summary>
		/// Returns the file extension
		/// </summary>
		public override string FileExtension
		{
			get { return FileFormat.GetFileExtension(FileFormats.PowerPivotConnection); }
		}

		/// <summary>
		/// The name of the PowerPivot configuration file for this connection (contains info like the PowerPivot db Name, URL of the PowerPivot server)
		/// </summary>
		public string XmlConfigName { get; set; }
		/// <summary>
		/// The name of the PowerPivot workbook for this connection.
		/// </summary>
		public string WorkbookName { get; set; }
		/// <summary>
		/// A Globally Unique ID specifying the database you're connecting to.
		/// </summary>
		public string DatabaseId { get; set; }
		/// <summary>
		/// The connection ID, used by Excel to identify the PowerPivot connection.
		/// </summary>
		public int ConnectionId { get; set; }

		/// <summary>
		/// Writes the published PowerPivot connection elements.
		/// </summary>
		/// <param name="writer"></param>
		protected override void WriteFileElements(XmlWriter writer)
		{
			writer.WriteElementString("xmlConfigName", XmlConfigName);
			writer.WriteElementString("workbookName", WorkbookName);

			writer.WriteElementString("databaseId", DatabaseId);
			// The int is written with its default ToString and read back with
			// ReadElementContentAsInt.
			writer.WriteElementString("connectionId", ConnectionId.ToString());
		}

		/// <summary>
		/// Reads the published PowerPivot connection elements
		/// </summary>
		/// <param name="reader"></param>
		protected override void ReadFileElement(XmlReader reader)
		{
			// This is called once for each child element; every branch must consume the element,
			// or the base read loop in PublishedFile will not move forward.
			switch (reader.LocalName)
			{
				case "xmlConfigName":
					XmlConfigName = reader.ReadElementContentAsString();
					break;
				case "workbookName":
					WorkbookName = reader.ReadElementContentAsString();
					break;

				case "databaseId":
					DatabaseId = reader.ReadElementContentAsString();
					break;

				case "connectionId":
					// This throws if the element text is not a valid integer.
					ConnectionId = reader.ReadElementContentAsInt();
					break;

				default:
					reader.Skip();
					break;
			}
		}
	}
}
