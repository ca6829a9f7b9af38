using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Mobile
{
	/// <summary>
	/// Represents an Offline PDF, used on Mobile devices which support offline reporting, containing pages (i.e multiple PDF files), Slicer Members and functional position key,
	/// used to reconstruct a slice of the data cubes (single points of the cube) from original OLAP data. 
	/// </summary>
	public class OfflinePDF : SerialisableObject
	{
		/// <summary>
		/// The constructor for the OfflinePDF class
		/// </summary>
		public OfflinePDF()
		{
			Files = new List<byte[]>();
			FileKeys = new List<string>();
			SlicerMembers = new List<List<SlicerMember>>();
		}

		/// <summary>
		/// Gets the list of files, PDFs, inside this offline pdf
		/// </summary>
		public List<byte[]> Files { get; private set; }

		/// <summary>
		/// Gets the list of functional layer position keys - one for each page??
		/// </summary>
		public List<string> FileKeys { get; private set; }

		/// <summary>
		/// Gets the list of slicer members for each page??
		/// </summary>
		public List<List<SlicerMember>> SlicerMembers { get; private set; }

		/// <summary>
		/// Reads the Xml out of an XmlReader tagged with 'offlinepdf'
		/// </summary>
		/// <param name="reader">The XmlReader to read in</param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "offlinepdf")
				throw new Exception("Unexpected Node");
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();	// the header line

			Files.Clear();
			SlicerMembers.Clear();
			FileKeys.Clear();
			// Holds the slicer member list that is currently open. It is null while no memlist
			// start tag is pending.
			List<SlicerMember> members = null;

			while (true)
			{
				switch (reader.LocalName)
				{
					case "offlinepdf":
						reader.Read();
						return;
					case "slicer":
					case "files":
					case "filekeys":
						reader.Read();
						break;

					case "file":
						string filestr = reader.ReadElementContentAsString();
						// Each file's text is decoded from Base64 and matches the WriteBase64
						// output. Invalid Base64 throws FormatException.
						Files.Add(Convert.FromBase64String(filestr));
						break;

					case "key":
						FileKeys.Add(reader.ReadElementContentAsString());
						break;

					// A memlist node is seen at both its start and its end tag, so this toggles
					// between them: the first opens a list and the second stores it. An empty
					// memlist element is seen only once, so it stores an empty list at once.
					case "memlist":
						if (reader.IsEmptyElement)
						{
							SlicerMembers.Add(new List<SlicerMember>());
						}
						else if (members == null)
						{
							members = new List<SlicerMember>();
						}
						else
						{
							SlicerMembers.Add(members);
							members = null;
						}

						reader.Read();
						break;

					case "slicermember":
						// A slicermember outside an open memlist is stepped into, not read.
						if (members == null)
						{
							reader.Read();
							break;
						}

						SlicerMember member = new SlicerMember();
						member.ReadXml(reader);

						members.Add(member);
						break;

					default:
						reader.Read();
						break;
				}
			}
		}

		/// <summary>
		/// Writes the slicer members, files and filekeys to xml
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("offlinepdf");
			writer.WriteStartElement("files");
			foreach (byte[] buf in Files)
			{
				writer.WriteStartElement("file");
				// The bytes are written as Base64 text, so a null entry in Files throws.
				writer.WriteBase64(buf, 0, buf.Length);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteStartElement("slicer");
			// Each page's slicer members are written in their own memlist element, one for each
			// item in SlicerMembers.
			foreach (List<SlicerMember> memlist in SlicerMembers)
			{
				writer.WriteStartElement("memlist");
				foreach (SlicerMember member in memlist)
				{
					member.WriteXml(writer);
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteStartElement("filekeys");
			foreach (string key in FileKeys)
			{
				writer.WriteElementString("key", key);
			}
			writer.WriteEndElement();

			writer.WriteEndElement();
		}
	}
}
