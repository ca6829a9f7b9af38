/*
 * Reads multidimensional database entries from configuration XML into a collection bound to a
 * "databases" element. Each database reads its name and two effective user and role flags from
 * attributes, then fills its own cube collection from a nested cubes element. The string indexer
 * finds a database by name. Both flags stay true unless an attribute sets them, and WriteXml
 * throws, so the model is only loaded, never written.
 */
using System;
using System.Linq;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;

namespace TalmeVio.Data.Proxy.Connections
{
	class MultidimensionalDatabaseCollection : SerialisableObjectCollection<MultidimensionalDatabase>
    {
		public MultidimensionalDatabaseCollection()
            : base("databases")
        {
   
        }

		public MultidimensionalDatabase this[string name]
		{
			get
			{
				// Case-sensitive ordinal match; null when absent, the first match when names
				// repeat.
				return this.FirstOrDefault(db => db.Name == name);
			}
		}
	}

    class MultidimensionalDatabase : SerialisableObject
    {
        /// <summary>
        /// Flag to determine whether to apply the effective user to individual queries.
        /// Defaults to True.
        /// </summary>
        /// <value></value>
		public bool ApplyEffectiveUser { get; set; } = true;

        /// <summary>
        /// Flag to determine whether to apply the effective role to individual queries.
        /// Defaults to True.
        /// </summary>
        /// <value></value>
        public bool ApplyEffectiveRole { get; set; } = true;

		public MultidimensionalDatabase()
		{
			Cubes = new CubeCollection();
		}

		#region Properties

		public string Name { get; set; }
		public CubeCollection Cubes { get; private set; }

		#endregion
		
		#region SerialisableObject Members

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			throw new NotSupportedException();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "database") throw new Exception("Unexpected Node");

			// Read before MoveToNextAttribute, which leaves the reader on an attribute node where
			// IsEmptyElement no longer describes the element.
			var isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
				case "name":
					Name = reader.Value;
					break;
				case "applyEffectiveUser":
					ApplyEffectiveUser = IsTrue(reader.Value);
					break;
				case "applyEffectiveRole":
					ApplyEffectiveRole = IsTrue(reader.Value);
					break;
				default:
					break;
				}
			}

			if (isEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					// Only this element's closing tag is expected here; Read steps past it so the
					// parent's loop resumes at the next sibling.
					case "database":
						reader.Read();
						return;
					case "cubes":
						Cubes.ReadXml(reader);
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		#endregion
	}
}
