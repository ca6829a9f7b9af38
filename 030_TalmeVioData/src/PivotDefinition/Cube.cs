using System;
using System.Diagnostics;
using System.Linq;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;
using System.Xml;
namespace TalmeVio.Data.PivotDefinition
{
	/// <summary>
	/// A collection of <see cref="Cube"/> objects
	/// </summary>
	public class CubeCollection : SerialisableObjectCollection<Cube>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CubeCollection"/> class.
		/// </summary>
		public CubeCollection() : base("cubes") { }

		/// <summary>
		/// Gets the cube by the specified name.
		/// </summary>
		/// <value>
		/// The Cube with the specified name; otherwise <c>null</c>.
		/// </value>

		public Cube this[string name]
		{
			// Returns the first cube whose name matches exactly, or null when none does. Later
			// cubes with the same name are unreachable here.
			get { return this.FirstOrDefault(c => c.Name == name); }
		}
	}

	/// <summary>
	/// Defines what a cube is made up of.
	/// The user defines what dimension, hierarchy and member relational mappings are made up of.
	/// </summary>
	[DebuggerDisplay("{Name}")]
	public class Cube : SerialisableObject
	{
		/// <summary>
		/// Gets or sets the name of this cube.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; set; }

		/// <summary>
		/// Gets the dimension mappings.
		/// </summary>
		/// <value>The dimensions.</value>
		public DimensionCollection Dimensions { get; private set; }

		/// <summary>
		/// Gets the measure mappings.
		/// </summary>
		/// <value>The measures.</value>
		public MeasureCollection Measures { get; private set; }

		/// <summary>
		/// Gets or sets the default measure for the cube (unique name).
		/// </summary>
		/// <value>The default measure.</value>
		public string DefaultMeasure { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="Cube" /> class.
		/// </summary>
		public Cube()
		{
			// Both collections exist from the start, so WriteXml and ReadXml never meet null.
			Dimensions = new DimensionCollection();
			Measures = new MeasureCollection();
		}

		/// <summary>
		/// Writes this object into XML using the <paramref name="writer" /> specified.
		/// </summary>
		/// <param name="writer">The <see cref="XmlWriter" /> to write XML to.</param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("cube");
			writer.WriteAttributeString("name", Name);

			Dimensions.WriteXml(writer);
			Measures.WriteXml(writer);

			// Omitted when null or empty, so reading the XML back leaves DefaultMeasure null.
			if (!DefaultMeasure.IsNullOrEmpty())
			{
				writer.WriteElementString("defaultmeasure", DefaultMeasure);
			}

			writer.WriteEndElement();
		}

		#region IXmlSerializable Members
		
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "cube")
			{
				throw new Exception("Unexpected Node");
			}

			// Captured before walking the attributes, because IsEmptyElement reports false while
			// the reader sits on an attribute.
			bool isemptyelement = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				if (reader.Name == "name")
				{
					Name = reader.Value;
				}
			}

			if (isemptyelement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "cube":
						reader.Read();
						return;
					case "dimensions":
						Dimensions.ReadXml(reader);
						break;
					case "measures":
						Measures.ReadXml(reader);
						break;
					case "defaultmeasure":
						DefaultMeasure = reader.ReadElementContentAsString();
						break;
					default:
						// Unknown elements are skipped whole, so files with extra content still
						// load.
						reader.Skip();
						break;
				}
			}
		}
		#endregion
	}
}
