/*
 * Models a database schema as a tree of XML-serialisable objects: XL3Database owns roles, tables,
 * table types, views, functions and procedures, and each XL3Table owns columns, permissions,
 * indexes, triggers and, optionally, its row data. Writing starts at XL3Database.WriteXml, which
 * asks each collection to write its items under a wrapper element. Reading walks the same tree;
 * each ReadXml is entered on its own start tag and leaves the reader just past its own end tag so
 * that the caller's loop can go on. Table types reuse XL3Table, and views, functions and
 * procedures reuse XL3TextObject.
 */
using System.Xml;
using TalmeVio.Xml.Serialization;
using System.Data;

namespace TalmeVio.Repository.Admin.DB
{
	/// <summary>
	/// Represents a database column
	/// </summary>
	public class XL3Column : SerialisableObject
	{
		public string Name { get; set; }
		public bool Nullable { get; set; }
		public string DataType { get; set; }
		public int Length { get; set; }
		public bool Identity { get; set; }
		public long IdentitySeed { get; set; }
		public long IdentityIncrement { get; set; }
		public bool InPrimaryKey { get; set; }
		public int Precision { get; set; }
		public int Scale { get; set; }
		public string DefaultConstraint { get; set; }

		public XL3Column()
		{
		}

		/// <summary>
		/// Element order here need not match ReadXml, which takes children in any order; Length,
		/// Precision and Scale are written as plain integer text.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"xl3column");

			writer.WriteElementString(@"name", Name);
			writer.WriteElementString(@"nullable", SerialisableObject.BoolToString(Nullable));
			writer.WriteElementString(@"datatype", DataType);
			writer.WriteElementString(@"identity", SerialisableObject.BoolToString(Identity));
			writer.WriteElementString(@"identityseed", IdentitySeed.ToString());
			writer.WriteElementString(@"identityincrement", IdentityIncrement.ToString());
			writer.WriteElementString(@"inprimarykey", SerialisableObject.BoolToString(InPrimaryKey));
			writer.WriteElementString(@"length", Length.ToString());
			writer.WriteElementString(@"precision", Precision.ToString());
			writer.WriteElementString(@"scale", Scale.ToString());
			writer.WriteElementString(@"defaultconstraint", DefaultConstraint);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"xl3column")
				throw new System.Exception(@"Unexpected Node");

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
					case "xl3column":
						reader.Read();
						return;

					case "name":
						Name = reader.ReadElementContentAsString();
						break;

					case "nullable":
						Nullable = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
						break;

					case "datatype":
						DataType = reader.ReadElementContentAsString();
						break;

					case "identity":
						Identity = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
						break;

					case "identityseed":
						// Seed and increment are read as 64-bit values, matching the long
						// properties they were written from.
						IdentitySeed = reader.ReadElementContentAsLong();
						break;

					case "identityincrement":
						IdentityIncrement = reader.ReadElementContentAsLong();
						break;

					case "inprimarykey":
						InPrimaryKey = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
						break;

					case "length":
						Length = reader.ReadElementContentAsInt();
						break;

					case "precision":
						Precision = reader.ReadElementContentAsInt();
						break;

					case "scale":
						Scale = reader.ReadElementContentAsInt();
						break;

					case "defaultconstraint":
						DefaultConstraint = reader.ReadElementContentAsString();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}
	};

	public class XL3ColumnCollection : SerialisableObjectCollection<XL3Column>
	{
		public XL3ColumnCollection()
			: base(@"xl3column")
		{
		}
	}

	public class XL3TableCollection : SerialisableObjectCollection<XL3Table>
	{
		public XL3TableCollection()
			: base(@"xl3table")
		{
		}
	}

	/// <summary>
	/// Represents an XL3 database table
	/// </summary>
	public class XL3Table : SerialisableObject
	{
		public string Name { get; set; }
		public XL3ColumnCollection Columns { get; private set; }
		public XL3PermissionCollection Permissions { get; private set; }
		public XL3IndexCollection Indexes { get; private set; }
		/// <summary>
		/// Row data is optional: when it is null no data element is written, and a read of such XML
		/// leaves it null.
		/// </summary>
		public DataTable Data { get; set; }
		public XL3TextObjectCollection Triggers { get; private set; }
		public string Schema { get; set; }

		public XL3Table()
		{
			Columns = new XL3ColumnCollection();
			Permissions = new XL3PermissionCollection();
			Indexes = new XL3IndexCollection();
			Triggers = new XL3TextObjectCollection();
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"xl3table");

			writer.WriteElementString(@"name", Name);
			writer.WriteElementString(@"schema", Schema);
			Columns.WriteXml(writer, @"xl3columns", false);
			Permissions.WriteXml(writer, @"xl3permissions", false);
			Indexes.WriteXml(writer, @"xl3indexes", false);
			Triggers.WriteXml(writer, @"xl3triggers", false);

			// The rows go inside a data element as a DataSet's own XML. The table is first renamed
			// to this table's Name so that the written rows carry that name; this sets TableName
			// on Data itself, not only on the copy.
			if (Data != null)
			{
				writer.WriteStartElement("data");
				Data.TableName = Name;
				var ds = new DataSet("myset");
				// A DataTable already held by another DataSet cannot be added here, so a copy of
				// Data is written.
				ds.Tables.Add(Data.Copy());
				ds.WriteXml(writer);
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"xl3table")
				throw new System.Exception(@"Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
			{
				var name = reader.LocalName;
				switch (name)
				{
					case "xl3table":
						reader.Read();
						return;

					case "name":
						Name = reader.ReadElementContentAsString();
						break;

					case "schema":
						Schema = reader.ReadElementContentAsString();
						break;

					case "xl3columns":
						// Columns, permissions, indexes and triggers each parse their own wrapper
						// element and leave the reader after it.
						Columns.ReadXml(reader);
						break;

					case "xl3permissions":
						Permissions.ReadXml(reader);
						break;

					case "xl3indexes":
						Indexes.ReadXml(reader);
						break;

					case "xl3triggers":
						Triggers.ReadXml(reader);
						break;

					// The first Read moves inside the data element, DataSet.ReadXml consumes the
					// nested DataSet XML, and only its first table is kept; the second Read steps
					// past the closing data tag. The nested XML must yield at least one table, or
					// indexing Tables[0] throws.
					case "data":
						reader.Read();
						DataSet ds = new DataSet();
						ds.ReadXml(reader);
						Data = ds.Tables[0];
						reader.Read();
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}
	}

	public class XL3Database : SerialisableObject
	{
		public string Name { get; set; }

		public XL3RoleCollection Roles { get; private set; }
		public XL3TableCollection Tables { get; private set; }
		public XL3TextObjectCollection Views { get; private set; }
		public XL3TableCollection TableTypes { get; private set; }
		public XL3TextObjectCollection Functions { get; private set; }
		public XL3TextObjectCollection Procedures { get; private set; }

		/// <summary>
		/// Exposes the DatabaseStructure string resource unchanged.
		/// </summary>
		static public string DatabaseXML
		{
			get
			{
				return TalmeVio.Repository.Properties.Resources.DatabaseStructure;
			}
		}

		/// <summary>
		/// Counts the top-level objects in the six collections; columns, indexes, permissions and
		/// triggers inside them are not counted. For example, 2 roles, 10 tables and 3 views with
		/// the other collections empty give 15.
		/// </summary>
		public int ObjectCount
		{
			get
			{
				return Roles.Count + Tables.Count + Views.Count + TableTypes.Count + Functions.Count + Procedures.Count;
			}
		}

		/// <summary>
		/// There is no parameterless constructor, so a name must be supplied before ReadXml can
		/// run; ReadXml then overwrites it if the XML has a name element.
		/// </summary>
		public XL3Database(string name)
		{
			Name = name;
			Roles = new XL3RoleCollection();
			Tables = new XL3TableCollection();
			Views = new XL3TextObjectCollection();
			TableTypes = new XL3TableCollection();
			Functions = new XL3TextObjectCollection();
			Procedures = new XL3TextObjectCollection();
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"xl3database");
			writer.WriteElementString(@"name", Name);
			Roles.WriteXml(writer, @"xl3roles", false);
			Tables.WriteXml(writer, @"xl3tables", false);
			Views.WriteXml(writer, @"xl3views", false);
			TableTypes.WriteXml(writer, @"xl3tabletypes", false);
			Functions.WriteXml(writer, @"xl3functions", false);
			Procedures.WriteXml(writer, @"xl3procedures", false);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"xl3database")
				throw new System.Exception(@"Unexpected Node");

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
					case "xl3database":
						reader.Read();
						return;

					case "name":
						Name = reader.ReadElementContentAsString();
						break;

					case "xl3roles":
						Roles.ReadXml(reader, @"xl3roles", "xl3role");
						break;

					case "xl3tables":
						// Tables and table types share the xl3table item element and differ only
						// in their wrapper, xl3tables versus xl3tabletypes.
						Tables.ReadXml(reader, @"xl3tables", "xl3table");
						break;

					case "xl3tabletypes":
						TableTypes.ReadXml(reader, @"xl3tabletypes", "xl3table");
						break;

					case "xl3views":
						// Views, functions and procedures are all read as xl3textobject items and
						// are told apart only by the wrapper element they sit in.
						Views.ReadXml(reader, @"xl3views", "xl3textobject");
						break;

					case "xl3functions":
						Functions.ReadXml(reader, @"xl3functions", "xl3textobject");
						break;

					case "xl3procedures":
						Procedures.ReadXml(reader, @"xl3procedures", "xl3textobject");
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}
	}
}
