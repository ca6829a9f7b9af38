/*
 * Reads the multidimensional server section of configuration XML, which holds either a list of
 * databases or a single server connection. ReadXml walks the children and sets ServerMode to match
 * whichever of the two it read. When both appear, the later one decides, and when neither does,
 * ServerMode keeps its default, Databases.
 */
using System;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Proxy.Connections
{
	internal class MultidimensionalServer : SerialisableObject
	{
		internal MultidimensionalServer()
		{
			Databases = new MultidimensionalDatabaseCollection();
		}

		#region Properties

		public ServerModes ServerMode { get; private set; }
		public MultidimensionalDatabaseCollection Databases { get; private set; }
		public TalmeVio.Data.Connection ServerConnection { get; private set; }

		#endregion

		#region SerialisableObject Members

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			throw new NotSupportedException();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "multidimensionalserver") throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				// Unknown children are skipped whole, so extra configuration elements are ignored.
				switch (reader.LocalName)
				{
					case "multidimensionalserver":
						reader.Read();
						return;
					case "databases":
						Databases.ReadXml(reader);
						ServerMode = ServerModes.Databases;
						break;
					case "server":
						reader.Read();
						ServerConnection = new TalmeVio.Data.Connection();
						ServerConnection.ReadXml(reader);
						reader.Read();
						ServerMode = ServerModes.Server;
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		#endregion
	}

	public enum ServerModes
	{
		Databases,
		Server
	}
}
