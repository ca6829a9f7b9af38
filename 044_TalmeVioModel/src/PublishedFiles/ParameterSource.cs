using System;
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Contains information about a url used for parameter prompting on web and batches
	/// </summary>
	public class ParameterSource : SerialisableObject
	{
		/// <summary>
		/// The unique name of the parameter source
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The path to the parameter source in the repository
		/// </summary>
		public string RepositoryPath { get; set; }

		/// <summary>
		/// Writes parameter source information to xml
		/// <code>
		/// <![CDATA[
		/// <paramsource name="">
		///      <repositorypath>
		///      </repositorypath>
		/// </paramsource>]]></code>
		/// </summary>
		/// <param name="writer">The writer we're writing to</param>
		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("paramsource");
			writer.WriteAttributeString("name", this.Name);

			writer.WriteElementString("repositorypath", this.RepositoryPath);

			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads parameter source information
		/// </summary>
		/// <param name="reader">reader that contains the xml to read</param>
		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "paramsource")
				throw new Exception("Unexpected Node");

			// IsEmptyElement is captured before the attribute scan, because MoveToNextAttribute
			// moves the reader onto attribute nodes.
			bool isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				// Only the name attribute is kept; any others are passed over.
				if (reader.Name == "name")
				{
					this.Name = reader.Value;
				}
			}

			if (isEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();	// the header line

			while (true)
			{
				switch (reader.LocalName)
				{
					// On the closing paramsource tag the reader moves past it, and the switch
					// falls through to the break after it, which leaves the loop. The other cases
					// continue the loop instead.
					case "paramsource":
						reader.Read();
						break;
					
					case "repositorypath":
						this.RepositoryPath = reader.ReadElementContentAsString();
						continue;
				
					default:
						reader.Skip();
						continue;
				}
				break;
			}
		}
	}
}
