/*
 * Reads relational database entries from configuration XML into a collection bound to a
 * "databases" element. Each entry takes a name attribute and an optional sqlconnection child
 * holding its connection settings. The indexer finds an entry by name, and WriteXml throws, so the
 * model is only loaded.
 */
using System;
using System.Linq;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;

namespace TalmeVio.Data.Proxy.Connections
{
	class RelationalDatabaseCollection : SerialisableObjectCollection<RelationalDatabase>
    {
		public RelationalDatabaseCollection()
            : base("databases")
        {
   
        }

		public RelationalDatabase this[string name]
		{
			get
			{
				// Ordinal, case-sensitive match; null if no entry has the name, the first one if
				// names repeat.
				return this.FirstOrDefault(db => db.Name == name);
			}
		}
	}

	class RelationalDatabase : SerialisableObject
	{
		#region Properties

		public string Name { get; set; }
		public RelationalConnection Connection { get; set; }

		#endregion

		#region SerialisableObject Members

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			throw new NotSupportedException();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "database") throw new Exception("Unexpected Node");

			// Captured before the attribute scan moves the reader off the element node.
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
					case "database":
						reader.Read();
						return;
					case "sqlconnection":
						Connection = new RelationalConnection();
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
