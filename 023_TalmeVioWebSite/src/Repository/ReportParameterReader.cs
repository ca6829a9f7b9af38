using System.Linq;
using System.Xml;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Site.Repository
{
	public class ReportParameterReader
	{
		/// <summary>
		/// Get the parameters embedded in the report
		/// </summary>
		public ParameterCollection GetReportParameters(string Path)
		{
			Path = new TalmeVio.Web.Repository.Repository().MapPath(Path);

			ParameterCollection CachedParameters = null;

			XmlReaderSettings ReaderSettings = SerialisableObject.GetDefaultReadSettings();
			using (SerialisationCulture.BeginSerialisation())
			{
				// Open a stream of the file
				using (XmlReader Reader = XmlReader.Create(Path, ReaderSettings))
				{
					// We can avoid reading the entire stream by noting that parameters are always stored ahead of the <book>
					Reader.MoveToContent();
					// Steps past the root's start tag so the loop sees its children.
					Reader.Read();

					while (true)
					{
						switch (Reader.Name)
						{
							case "parameters":
								// If several parameters elements appear, only the last one is
								// kept.
								CachedParameters = new ParameterCollection();
								CachedParameters.ReadXml(Reader);
								break;
							case "book":
								// Null when no parameters element comes before the book.
								return CachedParameters;
							default:
								Reader.Skip();
								break;
						}
					}
				}

			}
		}
	}
}
