using System;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Relational
{
	/// <summary>
	/// A query against a web service whose reply is XML, JSON or CSV. It holds a configuration for
	/// each format, but only the one matching ResponseType is saved.
	/// </summary>
	public class RestQuery : SerialisableObject, ITableQuery
	{
		/// <summary>
		/// Configuration for XML responses.
		/// </summary>
		public class XmlConfiguration : SerialisableObject
		{
			/// <summary>
			/// Definition of an XML column
			/// </summary>
			public class ColumnDefinition : SerialisableObject
			{
				/// <summary>
				/// XPath to locate within collection entry
				/// </summary>
				public string XPath { get; set; }
				/// <summary>
				/// Name to use for the column
				/// </summary>
				public string Name { get; set; }
				/// <summary>
				/// Data type of the column.
				/// Not required if AutoGenerateColumns is true.
				/// </summary>
				public DataTypes? DataType { get; set; }

				/// <summary>The overridden method for reading XML.</summary>
				public override void ReadXml(XmlReader reader)
				{
					// The reader must be on the column start element. On return it has moved past
					// the matching end tag or the empty element.
					if (reader.LocalName != "column")
					{
						throw new Exception("Unexpected Node");
					}
					if (reader.IsEmptyElement)
					{
						reader.Read();
						return;
					}
					reader.Read();
					// Each known child is consumed by ReadElementContent and anything else is
					// skipped, so the loop ends on reaching the column end tag.
					while (true)
					{
						switch (reader.LocalName)
						{
							case "column":
								reader.Read();
								return;
							case "xpath":
								XPath = reader.ReadElementContentAsString();
								continue;
							case "name":
								Name = reader.ReadElementContentAsString();
								continue;
							case "dt":
								// dt holds the enum's integer value, so renumbering DataTypes
								// changes the meaning of saved files. ReadXml never resets
								// DataType, so a missing dt leaves whatever value was already set.
								DataType = (DataTypes)reader.ReadElementContentAsInt();
								continue;
						}
						reader.Skip();
					}
				}

				/// <summary>The overridden method for writing XML.</summary>
				public override void WriteXml(XmlWriter writer)
				{
					writer.WriteStartElement("column");
					// A null XPath or Name is written as an empty element and reads back as "",
					// not null.
					writer.WriteElementString("xpath", XPath);
					writer.WriteElementString("name", Name);
					if (DataType != null)
					{
						writer.WriteElementString("dt", ((int)DataType).ToString());
					}
					writer.WriteEndElement();
				}
			}

			/// <summary>
			/// A collection of column definitions
			/// </summary>
			public class ColumnDefinitionCollection : SerialisableObjectCollection<ColumnDefinition>
			{
				/// <summary>
				/// Initializes a new instance of the collection
				/// </summary>
				public ColumnDefinitionCollection() : base("columns")
				{
				}
			}

			/// <summary>
			/// Format of date/time strings.
			/// The standard .NET parsing methods are used
			/// </summary>
			public string DateTimeFormat { get; set; }

			/// <summary>
			/// Culture to use when parsing data values
			/// </summary>
			public CultureInfo Culture { get; set; }

			/// <summary>
			/// XPath to get the collection of response objects (rows)
			/// </summary>
			public string RowsXPath { get; set; }

			/// <summary>
			/// True to generate columns by inspecting the first record
			/// </summary>
			public bool AutoGenerateColumns { get; set; }
			/// <summary>
			/// the definitions of columns.
			/// This can be empty if AutoGenerateColumns is true.
			/// </summary>
			public ColumnDefinitionCollection Columns { get; private set; }

			/// <summary>Initializes a new instance of the <see cref="XmlConfiguration"/> class.</summary>
			public XmlConfiguration()
			{
				// ReadXml only sets the elements it finds, so these defaults are what a loaded
				// file gets for anything it omits.
				DateTimeFormat = "";
				AutoGenerateColumns = true;
				Columns = new ColumnDefinitionCollection();
				Culture = CultureInfo.InvariantCulture;
			}

			/// <summary>The overridden method for reading XML.</summary>
			public override void ReadXml(System.Xml.XmlReader reader)
			{
				if (reader.LocalName != "xmlconfig")
				{
					throw new Exception("Unexpected Node");
				}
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
						case "xmlconfig":
							reader.Read();
							return;
						case "rowsxpath":
							RowsXPath = reader.ReadElementContentAsString();
							continue;
						case "autogeneratecolumns":
							AutoGenerateColumns = IsTrue(reader.ReadElementContentAsString());
							continue;
						case "datetimeformat":
							DateTimeFormat = reader.ReadElementContentAsString();
							continue;
						case "culture":
							// CreateSpecificCulture turns a neutral name into a specific culture,
							// for example "fr" into "fr-FR". The loaded culture's name can
							// therefore differ from the saved one.
							Culture = CultureInfo.CreateSpecificCulture(reader.ReadElementContentAsString());
							continue;
						case "columns":
							// Columns has a private setter and is never replaced; the saved
							// columns are read into the existing collection.
							Columns.ReadXml(reader);
							continue;
					}
					reader.Skip();
				}
			}

			/// <summary>The overridden method for writing XML.</summary>
			public override void WriteXml(System.Xml.XmlWriter writer)
			{
				writer.WriteStartElement("xmlconfig");
				writer.WriteElementString("rowsxpath", RowsXPath);
				writer.WriteElementString("autogeneratecolumns", BoolToString(AutoGenerateColumns));
				// An empty format is omitted. Reading leaves the constructor's "" in place, so the
				// value round-trips.
				if (!String.IsNullOrEmpty(DateTimeFormat))
				{
					writer.WriteElementString("datetimeformat", DateTimeFormat);
				}
				// InvariantCulture.Name is "", so the invariant default is never written and a
				// reload keeps the constructor's InvariantCulture.
				if (!String.IsNullOrEmpty(Culture.Name))
				{
					writer.WriteElementString("culture", Culture.Name);
				}
				Columns.WriteXml(writer);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// JSON (JavaScript Object Notation) Configuration 
		/// </summary>
		public class JsonConfiguration : SerialisableObject
		{
			/// <summary>
			/// Definition of a JSON column
			/// </summary>
			public class ColumnDefinition : SerialisableObject
			{
				/// <summary>
				/// JPath to locate within collection entry.
				/// See the NewtonSoft version 12 library for the details of the full syntax:
				///	http://www.newtonsoft.com/json/help/html/QueryJsonSelectTokenJsonPath.htm
				/// </summary>
				public string JPath { get; set; }
				/// <summary>
				/// Name to use for the column
				/// </summary>
				public string Name { get; set; }
				/// <summary>
				/// Data type of the column.
				/// Not required if AutoGenerateColumns is true.
				/// </summary>
				public DataTypes? DataType { get; set; }

				/// <summary>The overridden method for reading XML.</summary>
				public override void ReadXml(System.Xml.XmlReader reader)
				{
					// Same layout as the XML column, with jpath in place of xpath.
					if (reader.LocalName != "column")
					{
						throw new Exception("Unexpected Node");
					}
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
							case "column":
								reader.Read();
								return;
							case "jpath":
								JPath = reader.ReadElementContentAsString();
								continue;
							case "name":
								Name = reader.ReadElementContentAsString();
								continue;
							case "dt":
								// As for XML columns, dt is the DataTypes integer and is never
								// reset when absent.
								DataType = (DataTypes)reader.ReadElementContentAsInt();
								continue;
						}
						reader.Skip();
					}
				}

				/// <summary>The overridden method for writing XML.</summary>
				public override void WriteXml(XmlWriter writer)
				{
					writer.WriteStartElement("column");
					writer.WriteElementString("jpath", JPath);
					writer.WriteElementString("name", Name);
					if (DataType != null)
					{
						writer.WriteElementString("dt", ((int)DataType).ToString());
					}
					writer.WriteEndElement();
				}
			}

			/// <summary>
			/// A collection of column definitions
			/// </summary>
			public class ColumnDefinitionCollection : SerialisableObjectCollection<ColumnDefinition>
			{
				/// <summary>
				/// Initializes a new instance of the JSON collection
				/// </summary>
				public ColumnDefinitionCollection() : base("columns")
				{
				}
			}

			/// <summary>
			/// Format of date/time strings.
			/// The standard .NET parsing methods are used
			/// </summary>
			public string DateTimeFormat { get; set; }

			/// <summary>
			/// Culture to use when parsing data values
			/// </summary>
			public CultureInfo Culture { get; set; }

			/// <summary>
			/// JPath to get the collection of response objects (rows)
			/// </summary>
			public string RowsJPath { get; set; }
			/// <summary>
			/// True to generate columns by inspecting the first record
			/// </summary>
			public bool AutoGenerateColumns { get; set; }

			/// <summary>
			/// the definitions of columns.
			/// This can be empty if AutoGenerateColumns is true.
			/// </summary>
			public ColumnDefinitionCollection Columns { get; private set; }

			/// <summary>Initializes a new instance of the <see cref="JsonConfiguration"/> class.</summary>
			public JsonConfiguration()
			{
				// These defaults apply to any element missing from a loaded file.
				DateTimeFormat = "";
				AutoGenerateColumns = true;
				Columns = new ColumnDefinitionCollection();
				Culture = CultureInfo.InvariantCulture;
			}

			/// <summary>The overridden method for reading XML.</summary>
			public override void ReadXml(System.Xml.XmlReader reader)
			{
				if (reader.LocalName != "jsonconfig")
				{
					throw new Exception("Unexpected Node");
				}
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
						case "jsonconfig":
							reader.Read();
							return;
						case "rowsjpath":
							RowsJPath = reader.ReadElementContentAsString();
							continue;
						case "autogeneratecolumns":
							AutoGenerateColumns = IsTrue(reader.ReadElementContentAsString());
							continue;
						case "datetimeformat":
							DateTimeFormat = reader.ReadElementContentAsString();
							continue;
						case "culture":
							// Neutral names become specific cultures here, as in XmlConfiguration.
							Culture = CultureInfo.CreateSpecificCulture(reader.ReadElementContentAsString());
							continue;
						case "columns":
							Columns.ReadXml(reader);
							continue;
					}
					reader.Skip();
				}
			}

			/// <summary>The overridden method for writing XML.</summary>
			public override void WriteXml(System.Xml.XmlWriter writer)
			{
				writer.WriteStartElement("jsonconfig");
				writer.WriteElementString("rowsjpath", RowsJPath);
				writer.WriteElementString("autogeneratecolumns", BoolToString(AutoGenerateColumns));
				if (!String.IsNullOrEmpty(DateTimeFormat))
				{
					writer.WriteElementString("datetimeformat", DateTimeFormat);
				}
				// The invariant culture has an empty name and is left out, so reloading keeps the
				// InvariantCulture default.
				if (!String.IsNullOrEmpty(Culture.Name))
				{
					writer.WriteElementString("culture", Culture.Name);
				}
				Columns.WriteXml(writer);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// CSV Configuration.
		/// </summary>
		public class CsvConfiguration : SerialisableObject
		{
			/// <summary>
			/// The first row in the result contains column headers
			/// </summary>
			public bool HasHeaders { get; set; }
			/// <summary>
			/// Character used to separate values
			/// </summary>
			public char Delimiter { get; set; }

			/// <summary>
			/// Culture to use when parsing data values
			/// </summary>
			public CultureInfo Culture { get; set; }

			/// <summary>
			/// Format of date/time strings.
			/// The standard .NET parsing methods are used
			/// </summary>
			public string DateTimeFormat { get; set; }

			/// <summary>Initializes a new instance of the <see cref="CsvConfiguration"/> class.</summary>
			public CsvConfiguration()
			{
				// Defaults: a header row, comma-separated values, the invariant culture and dates
				// such as 2024-01-31.
				HasHeaders = true;
				Delimiter = ',';
				Culture = CultureInfo.InvariantCulture;
				DateTimeFormat = "yyyy-MM-dd";
			}

			/// <summary>The overridden method for reading XML.</summary>
			public override void ReadXml(System.Xml.XmlReader reader)
			{
				if (reader.LocalName != "csvconfig")
				{
					throw new Exception("Unexpected Node");
				}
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
						case "csvconfig":
							reader.Read();
							return;
						case "hasheaders":
							HasHeaders = IsTrue(reader.ReadElementContentAsString());
							continue;
						case "delimiter":
							// The delimiter is stored as its UTF-16 code, so ',' is saved as "44"
							// and a tab as "9". A space or tab delimiter therefore survives as a
							// number rather than as whitespace text.
							Delimiter = (char)reader.ReadElementContentAsInt();
							continue;
						case "datetimeformat":
							DateTimeFormat = reader.ReadElementContentAsString();
							continue;
						case "culture":
							Culture = CultureInfo.CreateSpecificCulture(reader.ReadElementContentAsString());
							continue;
					}
					reader.Skip();
				}
			}

			/// <summary>The overridden method for writing XML.</summary>
			public override void WriteXml(System.Xml.XmlWriter writer)
			{
				writer.WriteStartElement("csvconfig");
				writer.WriteElementString("hasheaders", BoolToString(HasHeaders));
				writer.WriteElementString("delimiter", ((int)Delimiter).ToString());

				// A null DateTimeFormat is not written, and a reload then restores the
				// "yyyy-MM-dd" default. An empty format is written, so it round-trips.
				if (DateTimeFormat != null)
				{
					writer.WriteElementString("datetimeformat", DateTimeFormat);
				}
				if (!String.IsNullOrEmpty(Culture.Name))
				{
					writer.WriteElementString("culture", Culture.Name);
				}
				writer.WriteEndElement();
			}
		}

		string _customQuery;

		public enum ResponseTypes
		{
			Xml,
			Json,
			Csv
		}

		/// <summary>Initializes a new instance of the <see cref="RestQuery"/> class.</summary>
		public RestQuery()
		{
			//Cheat and fudge a relational connection
			//Problem: All our connection handling is based on Relational connections
			//Solution: ROS is fairly closed so it's safe (ish) to fake it up this way
			RelationalConnection = new RelationalConnection { Type = RelationalConnectionType.Rest };

			// All three configurations always exist. ReadXml fills whichever one appears, and
			// changing ResponseType never meets a null configuration.
			XmlConfig = new XmlConfiguration();
			JsonConfig = new JsonConfiguration();
			CsvConfig = new CsvConfiguration();
		}

		/// <summary>
		/// These explicit members are reachable only through ITableQuery. A REST query reports no
		/// where clauses and no member columns.
		/// </summary>
		int ITableQuery.WhereClauseCount => 0;
		int ITableQuery.MemberColumnCount => 0;

		public string Comment { get; set; }

		bool ITableQuery.SupportsCustomQueryText => true;

		void ITableQuery.SetCustomQueryText(string query)
		{
			_customQuery = query;
		}

		/// <summary>
		/// Always null. Assigning null is accepted and ignored; any other value throws.
		/// </summary>
		Connection ITableQuery.Connection { get => null; set { if (value != null) { throw new NotImplementedException(); } } }

		public RelationalConnection RelationalConnection { get; set; }
		public IVariable<string> Url { get; set; }
		public IVariable<string[]> Parameters { get; set; }

		public ResponseTypes ResponseType { get; set; }

		public bool ContentTypeInHeaders { get; set; }

		/// <summary>The overridden method for writing XML.</summary>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("restquery");
			// The response type is saved as the enum's integer (Xml 0, Json 1, Csv 2), so
			// reordering ResponseTypes changes the meaning of saved files.
			writer.WriteAttributeString("responsetype", ((int)ResponseType).ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("contenttypeinheaders", BoolToString(ContentTypeInHeaders));

			// RelationalConnection must be non-null here. The constructor sets it, but the public
			// setter can replace it with null.
			RelationalConnection.WriteXml(writer);
			if (Url != null)
			{
				Url.WriteXml(writer, "url");
			}
			if (Parameters != null)
			{
				Parameters.WriteXml(writer, "parameters");
			}
			// Only the active format's configuration is saved. After a reload, the other two are
			// back at their defaults.
			switch (ResponseType)
			{
				case ResponseTypes.Xml:
					XmlConfig.WriteXml(writer);
					break;

				case ResponseTypes.Json:
					JsonConfig.WriteXml(writer);
					break;

				case ResponseTypes.Csv:
					CsvConfig.WriteXml(writer);
					break;
			}

			writer.WriteEndElement();
		}

		/// <summary>The overridden method for reading XML.</summary>
		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "restquery")
			{
				throw new Exception("Unexpected Node");
			}
			// IsEmptyElement must be read before MoveToNextAttribute. Once the reader sits on an
			// attribute, this property no longer describes the element.
			bool empty = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "responsetype":
						// Throws on non-numeric text. Any integer is accepted, including ones
						// outside ResponseTypes.
						ResponseType = (ResponseTypes)int.Parse(reader.Value, CultureInfo.InvariantCulture);
						break;
					case "contenttypeinheaders":
						ContentTypeInHeaders = IsTrue(reader.Value);
						break;
				}
			}

			if (empty)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					case "restquery":
						reader.Read();
						return;
					case "sqlconnection":
						// The saved connection replaces the one created by the constructor.
						RelationalConnection = new RelationalConnection();
						RelationalConnection.ReadXml(reader);
						continue;
					case "xmlconfig":
						XmlConfig.ReadXml(reader);
						continue;
					case "jsonconfig":
						JsonConfig.ReadXml(reader);
						continue;
					case "csvconfig":
						CsvConfig.ReadXml(reader);
						continue;
					default:
						{
							// Any other element is read as an unknown element. Only variables
							// named url or parameters are kept. A variable with the wrong value
							// type becomes null through the as cast, and everything else is
							// dropped.
							IVariable v = ReadUnknownElement(reader) as IVariable;
							if (v != null)
							{
								switch (v.Name)
								{
									case "url":
										Url = v as IVariable<string>;
										break;
									case "parameters":
										Parameters = v as IVariable<string[]>;
										break;
								}
							}
						}
						continue;
				}
			}
		}

		/// <summary>
		/// Configuration for XML responses
		/// </summary>
		public XmlConfiguration XmlConfig { get; private set; }
		/// <summary>
		/// Configuration for JSON responses
		/// </summary>
		public JsonConfiguration JsonConfig { get; private set; }
		/// <summary>
		/// Configuration for CSV responses
		/// </summary>
		public CsvConfiguration CsvConfig { get; private set; }

		/// <summary>
		/// Not used
		/// </summary>
		public PushDownOperations PushDownOperations { get => null; set => throw new NotImplementedException(); }
	}
}
