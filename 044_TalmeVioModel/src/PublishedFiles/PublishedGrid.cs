using System.Linq;
using System.Xml;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents a Grid report, published to the repository
	/// </summary>
	public class PublishedGrid : PublishedFile
	{
		/// <summary>
		/// Constructor for PublishedGrid
		/// </summary>
		public PublishedGrid() : base("publishedgrid") { }

		/// <summary>
		/// Gets the file extension
		/// </summary>
		public override string FileExtension
		{
			get { return FileFormat.GetFileExtension(FileFormats.Grid); }
		}

		/// <summary>
		/// The grid that is published
		/// </summary>
		public Grid Grid { get; set; }

		/// <summary>
		/// Gets/Sets the Local connection Calculations
		/// </summary>
		public SessionCalculationCollection Calculations { get; set; }

		/// <summary>
		/// Writes the published grid elements
		/// </summary>
		/// <param name="writer"></param>
		protected override void WriteFileElements(XmlWriter writer)
		{
			// Grid must be set before writing. Calculations are written only when present.
			this.Grid.WriteXml(writer);

			if (Calculations != null)
				Calculations.WriteXml(writer);
		}

		/// <summary>
		/// Reads the published grid elements
		/// </summary>
		/// <param name="reader"></param>
		protected override void ReadFileElement(XmlReader reader)
		{
			switch (reader.LocalName)
			{
				case "grid":
					Grid = new Grid();
					Grid.ReadXml(reader);
					break;

				case "connectionsessioncalculations":
					Calculations = new SessionCalculationCollection();
					Calculations.ReadXml(reader);
					break;

				default:
					reader.Skip();
					break;
			}
		}
	}
}
