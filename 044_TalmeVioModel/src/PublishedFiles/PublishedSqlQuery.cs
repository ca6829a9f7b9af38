using System.Linq;
using System.Xml;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents a Sql query, published to the repository with the .sqlquery extension. Objects of this type are not normally published, I only use it internally to read .sqlquery files.
	/// </summary>
	public class PublishedSqlQuery : PublishedFile
	{
		/// <summary>
		/// Constructor for PublishedSqlQuery class
		/// </summary>
		public PublishedSqlQuery() : base("publishedsqlquery") { }

		/// <summary>
		/// Gets the sql query
		/// </summary>
		public SqlQuery Query { get; set; }
		/// <summary>
		/// Gets the file extension
		/// </summary>
		public override string FileExtension
		{
			get { return FileFormat.GetFileExtension(FileFormats.SqlQuery); }
		}
		/// <summary>
		/// Writes the published Sql query elements
		/// </summary>
		/// <param name="writer"></param>
		protected override void WriteFileElements(XmlWriter writer)
		{
			// Query must be set before writing; this line does not check it for null.
			this.Query.WriteXml(writer);
		}
		/// <summary>
		/// Reads the published Sql query elements
		/// </summary>
		/// <param name="reader"></param>
		protected override void ReadFileElement(XmlReader reader)
		{
			// Only the oledbquery element is read; every other child is skipped.
			if (reader.LocalName == "oledbquery")
			{
				this.Query = new SqlQuery();
				this.Query.ReadXml(reader);
			}
			else
			{
				reader.Skip();
			}
		}
	}
}
