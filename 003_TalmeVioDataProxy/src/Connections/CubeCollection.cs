/*
 * Reads a cube list from configuration XML into a collection bound to a "cubes" element. Each Cube
 * reads its name attribute and an optional connection child, and the string indexer finds a cube
 * by name. WriteXml throws, so these objects can be loaded but not written back.
 */
using System;
using System.Linq;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;

namespace TalmeVio.Data.Proxy.Connections
{
	class CubeCollection : SerialisableObjectCollection<Cube>
    {
		public CubeCollection()
            : base("cubes")
        {
   
        }

		public Cube this[string name]
		{
			get
			{
				// Ordinal, case-sensitive match; returns null when no cube has the name and the
				// first one when names repeat.
				return this.FirstOrDefault(cub => cub.Name == name);
			}
		}
	}

	class Cube : SerialisableObject
	{
		#region Properties

		public string Name { get; set; }

		/// <summary>
		/// Optional in case the cube lives on a different server
		/// </summary>
		public TalmeVio.Data.Connection Connection { get; set; }

		#endregion

		#region SerialisableObject Members

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			throw new NotSupportedException();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "cube") throw new Exception("Unexpected Node");

			// Captured before the attribute scan, because moving to an attribute leaves the reader
			// off the element node.
			var isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				if (reader.Name == "name")
				{
					Name = reader.Value;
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
					case "cube":
						reader.Read();
						return;
					case "connection":
						Connection = new TalmeVio.Data.Connection();
						Connection.ReadXml(reader);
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
