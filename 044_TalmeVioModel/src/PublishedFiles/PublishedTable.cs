using System.Linq;

using System.Xml;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents a Table report, published to the repository
	/// </summary>
	public class PublishedTable : PublishedFile
	{
		/// <summary>
		/// Constructor for PublishedTable
		/// </summary>
		public PublishedTable() : base("publishedtable")
		{
		}

		/// <summary>
		/// Gets the file extension
		/// </summary>
		public override string FileExtension
		{
			get { return FileFormat.GetFileExtension(FileFormats.Table); }
		}

		/// <summary>
		/// Gets/Sets the table
		/// </summary>
		public Table Table { get; set; }
		/// <summary>
		/// Gets/Sets the local connection Calculations
		/// </summary>
		public SessionCalculationCollection Calculations { get; set; }

		/// <summary>
		/// Writes the published table elements
		/// </summary>
		/// <param name="writer"></param>
		protected override void WriteFileElements(XmlWriter writer)
		{
			// Table must be set before writing. Calculations are optional and are written only
			// when present.
			this.Table.WriteXml(writer);

			if (Calculations != null)
				Calculations.WriteXml(writer);
		}

		/// <summary>
		/// Reads the published table elements
		/// </summary>
		/// <param name="reader"></param>
		protected override void ReadFileElement(XmlReader reader)
		{
			// Each branch consumes the current element so the base read loop can move forward.
			switch (reader.LocalName)
			{
				case "table":
					Table = new Table();
					Table.ReadXml(reader);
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
