using System.Linq;
using System.Xml;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data.PivotDefinition;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents a Connection report, published to the repository and used to store Server connection information while separating reports from server names. This is useful if you want to publish a workbook but didn' t want to tie to a particular server details (e.g., testing reports on a copy of the repository), since the PublishedConnection object can be swapped out in the repository to redirect to the new environment.
	/// </summary>
	public class PublishedConnection : PublishedFile
	{
		/// <summary>
		/// The constructor for the PublishedConnection class
		/// </summary>
		public PublishedConnection() : base("publishedconnection") { }

		/// <summary>
		/// Returns the extension of the file
		/// </summary>
		public override string FileExtension
		{
			get { return FileFormat.GetFileExtension(FileFormats.Connection); }
		}

		/// <summary>
		/// The Server and Database that we are connected to
		/// </summary>
		public Connection Connection { get; set; }

		/// <summary>
		/// The local calculations for this connection 
		/// </summary>
		public SessionCalculationCollection Calculations { get; set; }

		/// <summary>
		/// Used to save the underlying Database properties
		/// </summary>
		public Database PivotDatabase { get; set; }

		/// <summary>
		/// Writes the published connection elements
		/// </summary>
		/// <param name="writer"></param>
		protected override void WriteFileElements(XmlWriter writer)
		{
			// Connection must be set before writing. Calculations and PivotDatabase are optional
			// and written only when present.
			Connection.WriteXml(writer);

			if (Calculations != null)
				Calculations.WriteXml(writer);

			if (PivotDatabase != null)
				PivotDatabase.WriteXml(writer);
		}

		/// <summary>
		/// Reads the file elements out of the connection
		/// </summary>
		/// <param name="reader"></param>
		protected override void ReadFileElement(XmlReader reader)
		{
			// Every branch consumes the current element so that PublishedFile.ReadXml can move
			// forward.
			switch (reader.LocalName)
			{
				case "connection":
					Connection = new Connection();
					Connection.ReadXml(reader);
					break;

				case "connectionsessioncalculations":
					Calculations = new SessionCalculationCollection();
					Calculations.ReadXml(reader);
					break;

				case "pivotdatabase":
					PivotDatabase = new Database();
					PivotDatabase.ReadXml(reader);
					break;

				default:
					reader.Skip();
					break;
			}
		}
	}
}
