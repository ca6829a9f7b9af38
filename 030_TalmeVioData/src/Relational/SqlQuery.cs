/*
 * Holds a relational command (text, stored-procedure flag, timeout, parameters and connection) and
 * saves it to or loads it from an "oledbquery" XML element. SetCustomQueryText stores an override
 * that CommandTextToRun prefers over CommandText. An optional PivotColumnOrderQuery is another
 * SqlQuery, written and read recursively inside a "pivotcolumnorder" wrapper. Reading accepts a
 * "sqlconnection" element, a "connection" element, or a separate connection type and connection
 * string, which are only combined into a RelationalConnection once the closing element is reached.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TalmeVio.Core;
using TalmeVio.Collections;
using TalmeVio.Data.Readers;
using TalmeVio.Data.Relational;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;


namespace TalmeVio.Data.Relational
{
	public class SqlQuery : SerialisableObject, ITableQueryWithParameters
	{
		/// <summary>
		/// Filled only while reading "connectiontype", "connectionstring" or a variable named
		/// "connectionstring"; used once, at the end of ReadXml, to build a RelationalConnection.
		/// </summary>
		RelationalConnectionType _connectionType;
		IVariable<string> _connectionString;

		public RelationalConnection RelationalConnection { get; set; }
		public string Comment { get; set; }
		public bool IsStoredProcedure { get; set; }
		public string CommandText { get; set; }
		/// <summary>
		/// Set by SetCustomQueryText and not written by WriteXml, so the override is not saved with
		/// the query.
		/// </summary>
		internal string OverideCommandText { get; set; }
		public string CompatibleHierarchy { get; set; }
		public string PublishedName { get; set; }
		public bool EnclosedParameters { get; set; }
		public ParameterCollection Parameters { get; set; }
		public int CommandTimeout { get; set; }
		public SqlQuery PivotColumnOrderQuery { get; set; }

		public SqlQuery()
			: base()
		{
			Parameters = new ParameterCollection();
		}

		public SqlQuery(RelationalConnection conn, string commandText)
			: this()
		{
			RelationalConnection = conn;
			CommandText = commandText;
		}

		public int WhereClauseCount => 0;
		public int MemberColumnCount => 0;
		public bool SupportsCustomQueryText => true;
		public void SetCustomQueryText(string query)
		{
			OverideCommandText = query;
		}

		public string CommandTextToRun
		{
			// An empty or null override falls back to CommandText: with CommandText "SELECT a" and
			// override "", "SELECT a" is run.
			get { return !string.IsNullOrEmpty(OverideCommandText) ? OverideCommandText : CommandText; }
		}

		/// <summary>
		/// This is used to identify old type connections.
		/// We keep a copy here so that it can be serialised.
		/// We load this specifcally so that the RelationalConnection above can use it. 
		/// </summary>
		public Connection Connection { get; set; }
		public string Datasource { get; set; }

		/// <summary>
		/// Writes this instance to the output
		/// </summary>
		/// <param name="writer">The <see cref="System.Xml.XmlWriter"/> to write to.</param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("oledbquery");
			// A RelationalConnection is written only when PersistConnection is set; otherwise the
			// Connection object is written if present, and if neither applies no connection
			// element is written at all.
			if (RelationalConnection != null && RelationalConnection.PersistConnection)
			{
				RelationalConnection.WriteXml(writer);
			}
			else if (Connection != null)
			{
				Connection.WriteXml(writer);
			}
			writer.WriteElementString("enclosedparameters", BoolToString(EnclosedParameters));
			writer.WriteElementString("isstoredproc", BoolToString(IsStoredProcedure));
			writer.WriteElementString("commandtext", CommandText);
			writer.WriteElementString("compatiblehierarchy", CompatibleHierarchy);
			writer.WriteElementString("commandtimeout", CommandTimeout.ToString());
			writer.WriteElementString("datasource", Datasource);
			Parameters.WriteXml(writer);

			// Pivot Column Order Query
			if (PivotColumnOrderQuery != null)
			{
				// The wrapper lets ReadXml tell the nested query apart from this query's own
				// closing "oledbquery" element.
				writer.WriteStartElement("pivotcolumnorder");
				PivotColumnOrderQuery.WriteXml(writer);
				writer.WriteEndElement();
			}

			writer.WriteEndElement();

		}

		/// <summary>
		/// Reads this instance from the input
		/// </summary>
		/// <param name="reader">The <see cref="System.Xml.XmlReader"/> to read from.</param>
		/// <exception cref="System.Exception">Thrown if cannot read report</exception>
		public override void ReadXml(XmlReader reader)
		{

			if (reader.LocalName != "oledbquery")
			{
				throw new Exception("Unexpected Node");
			}

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			// The loop ends only at this query's closing "oledbquery" element, so every case must
			// move the reader past the element it handles.
			while (true)
			{
				string localName = reader.LocalName;
				switch (localName)
				{
					case "oledbquery":
						// This is the late assignment of the connection to allow the parameters to be loaded first
						if (RelationalConnection == null && _connectionString != null)
						{
							// Runs only when no "sqlconnection" element was read, so an explicit
							// RelationalConnection takes precedence over a type and string pair.
							RelationalConnection = new RelationalConnection(_connectionType, _connectionString);
						}
						reader.Read();
						return;
					case "sqlconnection":
						RelationalConnection = new RelationalConnection();
						RelationalConnection.ReadXml(reader);
						break;
					case "connection":
						Connection = new Connection();
						Connection.ReadXml(reader);
						break;
					case "connectiontype":
						string connectionTypeStr = reader.ReadElementContentAsString();
						_connectionType = Enum.ParseEnum<RelationalConnectionType>(connectionTypeStr);
						break;
					case "enclosedparameters":
						EnclosedParameters = IsTrue(reader.ReadElementContentAsString());
						break;
					case "isstoredproc":
						IsStoredProcedure = IsTrue(reader.ReadElementContentAsString());
						break;
					case "commandtext":
						CommandText = reader.ReadElementContentAsString();
						break;
					case "datasource":
						Datasource = reader.ReadElementContentAsString();
						break;
					case "connectionstring":
						_connectionString = new StringVariable(reader.ReadElementContentAsString());
						break;
					case "compatiblehierarchy":
						this.CompatibleHierarchy = reader.ReadElementContentAsString();
						break;
					case "params":
						Parameters.ReadXml(reader);
						break;
					case "parameters":
						// Replaces the collection: each child is read generically, and only
						// results that are variables are kept, each wrapped in a Parameter.
						Parameters = new ParameterCollection();

						if (!reader.IsEmptyElement)
						{
							reader.Read();
							// Stops when the reader reaches the closing "parameters" element; the
							// following Read steps past it.
							for (; reader.Name != "parameters"; )
							{
								IVariable var = ReadUnknownElement(reader) as IVariable;

								if (var != null)
								{
									Parameters.Add(new Parameter(var));
								}
							}
							reader.Read();
						}
						else
							reader.Read();
						break;
					case "commandtimeout":
						this.CommandTimeout = reader.ReadElementContentAsInt();
						break;
					case "pivotcolumnorder":
						// The first Read moves onto the nested "oledbquery" element; the nested
						// ReadXml consumes up to and past its own end, and the second Read steps
						// past the closing "pivotcolumnorder".
						reader.Read(); // move to pivotcolumnorder content
						SqlQuery pcoq = new SqlQuery();
						pcoq.ReadXml(reader);
						PivotColumnOrderQuery = pcoq;
						reader.Read(); // move to end element
						break;
					default:
						// Any other element is read generically; a variable named
						// "connectionstring" is kept as the connection string, and anything else
						// is discarded.
						IVariable unknownVar = ReadUnknownElement(reader) as IVariable;
						if (unknownVar != null)
						{
							if (unknownVar.Name == "connectionstring")
							{
								_connectionString = unknownVar as IVariable<string>;
							}
						}
						break;
				}
			}
		}

		public PushDownOperations PushDownOperations
		{
			get { return null; }
			set { }
		}
	}
}
