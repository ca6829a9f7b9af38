/*
 * Reads the relational server section of configuration XML, whose only recognised child is a
 * databases list that fills Databases. An empty element leaves the list empty, unknown children
 * are skipped, and WriteXml throws.
 */
using System;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Proxy.Connections
{
	internal class RelationalServer : SerialisableObject
	{
		internal RelationalServer()
		{
			Databases = new RelationalDatabaseCollection();

		}

		#region Properties

		public RelationalDatabaseCollection Databases { get; private set; }

		#endregion

		#region SerialisableObject Members

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			throw new NotSupportedException();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "relationalserver") throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					// The closing tag ends the section; Read moves past it for the caller.
					case "relationalserver":
						reader.Read();
						return;
					case "databases":
						Databases.ReadXml(reader);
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
