/*
 * Models a query built by joining several table queries, and saves and loads it as a joinedquery
 * XML element. A JoinedQuery holds a connection of joined-table type, a collection of
 * QueryWithJoin entries and a collection of calculated fields. Each QueryWithJoin wraps one
 * ITableQuery with a Guid, an alias and join clauses that hold a from-query Guid and a pair of
 * column names. CoalescedField refers to columns through FieldReference pairs of a query Guid and
 * a field name. Every ReadXml works the same way: it reads the attributes, stops if the element is
 * empty, and otherwise handles child elements by name until it reaches its own end tag.
 */
using System;
using System.Xml;
using System.Linq;

using TalmeVio.Data.Access;
using TalmeVio.Xml.Serialization;
using TalmeVio.Extensions;

namespace TalmeVio.Data.Relational
{
	public class JoinedQuery : SerialisableObject, ITableQuery
	{
		public bool RunSerial { get; set; }
		public bool ExecuteUseDataRows { get; set; }

		public QueryWithJoinCollection Queries { get; private set; }
		public CalculatedFieldCollection CalculatedFields { get; private set; }

		/// <summary>
		/// Queries and CalculatedFields have private setters and are created only here, so ReadXml
		/// fills these same instances rather than replacing them.
		/// </summary>
		public JoinedQuery()
		{
			RelationalConnection = new RelationalConnection() { Type = RelationalConnectionType.JoinedTable};
			Queries = new QueryWithJoinCollection();
	
			CalculatedFields = new CalculatedFieldCollection();
		}

		public int WhereClauseCount
		{
			get { return 0; }
		}

		public int MemberColumnCount
		{
			get { return 0; }
		}

		public bool SupportsCustomQueryText
		{
			get { return false; }
		}

		public void SetCustomQueryText(string query)
		{
			throw new NotImplementedException();
		}

		public string Comment { get; set; }

		public RelationalConnection RelationalConnection { get; set; }
		public Connection Connection
		{
			get { return null; }
			set
			{
				if (value != null)
				{
					throw new NotImplementedException();
				}
			}
		}

		/// <summary>
		/// Writes the flags as attributes, then the connection, queries and calculated fields as
		/// child elements; ReadXml matches children by name, so it does not depend on this order.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("joinedquery");
			writer.WriteAttributeString("runserial", BoolToString(RunSerial));
			writer.WriteAttributeString("execusedatarows", BoolToString(ExecuteUseDataRows));
			RelationalConnection.WriteXml(writer);
			Queries.WriteXml(writer);			
			CalculatedFields.WriteXml(writer);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "joinedquery") throw new Exception("Unexpected Node");
			// Captured before the attribute loop because once the reader is positioned on an
			// attribute, IsEmptyElement no longer describes the element.
			bool empty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
				case "runserial":
					RunSerial = IsTrue(reader.Value);
					break;
				case "execusedatarows":
					ExecuteUseDataRows = IsTrue(reader.Value);
					break;
				}
			}

			// An empty element has no end tag, so one Read moves past it and the collections keep
			// their current contents.
			if (empty)
			{
				reader.Read();
				return;
			}

			// Moves off the start tag to the first child; each branch below must leave the reader
			// past the node it handled, and the loop ends only at the joinedquery end tag, which
			// is consumed before returning.
			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
				case "joinedquery":
					reader.Read();
					return;
				case "sqlconnection":
					RelationalConnection.ReadXml(reader);
					break;
				case "queries":
					Queries.ReadXml(reader);
					break;
				case "calculatedfields":
					CalculatedFields.ReadXml(reader);
					break;
				// Unknown children are skipped, as are text and whitespace nodes, whose LocalName
				// is empty.
				default:
					reader.Skip();
					break;
				}
			}
		}

        #region ITableQuery Members


        public PushDownOperations PushDownOperations { get => null; set => throw new System.NotImplementedException(); }

        #endregion

		public class QueryWithJoinCollection : SerialisableObjectCollection<QueryWithJoin>
		{
			public QueryWithJoinCollection() : base("queries") {}

			/// <summary>
			/// Searches linearly by Guid and returns the first matching entry, or null when no
			/// entry has that Guid.
			/// </summary>
			public QueryWithJoin this[Guid guid]
			{
				get { return this.FirstOrDefault(jq => jq.Guid == guid); }
			}
		}

		public class QueryWithJoin : SerialisableObject
		{
			/// <summary>
			/// Each new entry gets a fresh Guid; ReadXml overwrites it from the guid attribute, so
			/// a loaded entry keeps its saved identity.
			/// </summary>
			public QueryWithJoin()
			{
				Guid = Guid.NewGuid();
				Join = new JoinClauseCollection();
			}
			public QueryWithJoin(ITableQuery query) : this()
			{
				Query = query;
			}

			public Guid Guid { get; set; }
			public string Alias { get; set; }
			public ITableQuery Query { get; set; }
			public JoinClauseCollection Join { get; private set; }

			/// <summary>
			/// Join clauses are written before the wrapped query; the reader expects that query
			/// under a tablequery element and rebuilds it through
			/// TableQueryExtensions.ReadTableQuery.
			/// </summary>
			public override void WriteXml(XmlWriter writer)
			{
				writer.WriteStartElement("query");
				writer.WriteAttributeString("guid", Guid.ToString());
				writer.WriteAttributeString("alias", Alias);
				Join.WriteXml(writer);
				TableQueryExtensions.WriteTableQuery(writer, Query);
				writer.WriteEndElement();
			}

			public override void ReadXml(XmlReader reader)
			{
				if (reader.LocalName != "query") throw new Exception("Unexpected Node");
				var empty = reader.IsEmptyElement;

				while (reader.MoveToNextAttribute())
				{
					switch (reader.Name)
					{
					case "guid":
						// new Guid throws FormatException when the attribute is not a valid Guid
						// string, and the exception propagates out of the load.
						Guid = new Guid(reader.Value);
						break;
					case "alias":
						Alias = reader.Value;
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
					case "query":
						reader.Read();
						return;
					case "joinclauses":
						Join.ReadXml(reader);
						break;
					case "tablequery":
						Query = TableQueryExtensions.ReadTableQuery(reader);
						break;
					default:
						reader.Skip();
						break;
					}
				}
			}

			/// <summary>
			/// Join type and case sensitivity belong to the collection, so every clause of one
			/// QueryWithJoin shares them; Inner and Database apply when the attributes are absent.
			/// </summary>
			public class JoinClauseCollection : SerialisableObjectCollection<JoinClause>
			{
				public JoinClauseCollection() : base("joinclauses")
				{
					JoinType = JoinTypes.Inner;
					CaseSensitivity = CaseSensitivities.Database;
				}

				public JoinTypes JoinType { get; set; }
				public CaseSensitivities CaseSensitivity { get; set; }

				protected override void WriteAttributes(XmlWriter writer)
				{
					// The enums are saved as integers: a JoinType whose underlying value is 2 is
					// written as "2" and parsed back with int.Parse. Renumbering either enum
					// therefore changes the meaning of saved files, and a non-numeric value throws
					// FormatException.
					writer.WriteAttributeString("jointype", ((int)JoinType).ToString());
					writer.WriteAttributeString("casesensitivity", ((int)CaseSensitivity).ToString());
				}

				protected override void ReadAttributes(XmlReader reader)
				{
					while (reader.MoveToNextAttribute())
					{
						switch (reader.Name)
						{
						case "jointype":
							JoinType = (JoinTypes)int.Parse(reader.Value);
							break;
						case "casesensitivity":
							CaseSensitivity = (CaseSensitivities)int.Parse(reader.Value);
							break;
						}
					}
				}
			}

			public class JoinClause : SerialisableObject
			{
				public JoinClause() {}
				public JoinClause(Guid fromQuery, string fromField, string toField)
				{
					FromQuery = fromQuery;
					FromColumn = fromField;
					ToColumn = toField;
				}

				public Guid FromQuery { get; set; }
				public string FromColumn { get; set; }
				public string ToColumn { get; set; }

				public override void WriteXml(XmlWriter writer)
				{
					writer.WriteStartElement("joinclause");
					writer.WriteAttributeString("fq", FromQuery.ToString());
					writer.WriteAttributeString("fc", FromColumn);
					writer.WriteAttributeString("tc", ToColumn);
					writer.WriteEndElement();
				}

				public override void ReadXml(XmlReader reader)
				{
					if (reader.LocalName != "joinclause") throw new Exception("Unexpected Node");
					var empty = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute())
					{
						switch (reader.Name)
						{
						case "fq":
							FromQuery = new Guid(reader.Value);
							break;
						case "fc":
							FromColumn = reader.Value;
							break;
						case "tc":
							ToColumn = reader.Value;
							break;
						}
					}

					if (empty)
					{
						reader.Read();
						return;
					}
			
					// A joinclause carries everything in attributes, so any child content is
					// skipped until its end tag, which is then consumed.
					reader.Read();
					while (true)
					{
						if (reader.LocalName == "joinclause")
						{
							reader.Read();
							return;
						}
						reader.Skip();
					}
				}
			}
		}

		//
		// Query Join Field References
		//


		public class FieldReference : SerialisableObject
		{
			/// <summary>
			/// Identifies one column by a query Guid and a field name; both are written as
			/// attributes, and any child content is ignored on read.
			/// </summary>
			public Guid QueryGuid { get; set; } 
			public string FieldName { get; set; }

			public override void WriteXml(XmlWriter writer)
			{
				writer.WriteStartElement("fieldref");
				writer.WriteAttributeString("query", QueryGuid.ToString());
				writer.WriteAttributeString("name", FieldName);
				writer.WriteEndElement();
			}

			public override void ReadXml(XmlReader reader)
			{
				if (reader.LocalName != "fieldref") throw new Exception("Unexpected Node");
				var empty = reader.IsEmptyElement;

				while (reader.MoveToNextAttribute())
				{
					switch (reader.Name)
					{
					case "query":
						QueryGuid = new Guid(reader.Value);
						break;
					case "name":
						FieldName = reader.Value;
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
					if (reader.LocalName == "fieldref")
					{
						reader.Read();
						return;
					}
					reader.Skip();
				}
			}
		}

		public class FieldReferenceCollection : SerialisableObjectCollection<FieldReference>
		{
			/// <summary>
			/// Uses fields as its container element name, which is the name CoalescedField.ReadXml
			/// dispatches on.
			/// </summary>
			public FieldReferenceCollection() : base("fields") {}
		}

		//
		// Calculated Fields
		//

		public class CalculatedFieldCollection : SerialisableAbstractObjectCollection<CalculatedField>
		{
			public CalculatedFieldCollection() : base("calculatedfields") {}

			/// <summary>
			/// Chooses the concrete CalculatedField type from the element name before that element
			/// is read; coalescedfield is the only name handled, and any other name throws.
			/// </summary>
			protected override CalculatedField New(XmlReader reader)
			{
				if (reader.LocalName == "coalescedfield") return new CoalescedField();
				throw new NotImplementedException();
			}
		}

		public abstract class CalculatedField : SerialisableObject
		{
			/// <summary>
			/// A new field gets a fresh Guid and uses its string form as Name, so it has a distinct
			/// non-null name until it is renamed; ReadXml replaces both values from attributes.
			/// </summary>
			public CalculatedField()
			{
				Guid = Guid.NewGuid();
				Name = Guid.ToString();
			}

			public Guid Guid { get; set; }
			public string Name { get; set; }
			public string Caption { get; set; }
		}

		public class CoalescedField : CalculatedField
		{
			public FieldReferenceCollection Fields { get; private set; }

			public CoalescedField()
			{
				Fields = new FieldReferenceCollection();
			}

			/// <summary>
			/// Restores guid, name and caption from attributes and the referenced columns from the
			/// fields child; a malformed guid attribute throws FormatException.
			/// </summary>
			public override void ReadXml(XmlReader reader)
			{
				if (reader.LocalName != "coalescedfield") throw new Exception("Unexpected Node");
				var empty = reader.IsEmptyElement;

				while (reader.MoveToNextAttribute())
				{
					switch (reader.Name)
					{
					case "guid":
						Guid = new Guid(reader.Value);
						break;
					case "name":
						Name = reader.Value;
						break;
					case "caption":
						Caption = reader.Value;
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
					case "coalescedfield":
						reader.Read();
						return;
					case "fields":
						Fields.ReadXml(reader);
						break;
					default:
						reader.Skip();
						break;
					}
				}
			}

			public override void WriteXml(XmlWriter writer)
			{
				writer.WriteStartElement("coalescedfield");
				writer.WriteAttributeString("guid", Guid.ToString());
				writer.WriteAttributeString("name", Name);
				writer.WriteAttributeString("caption", Caption);
				Fields.WriteXml(writer);
				writer.WriteEndElement();
			}
		}
    }

}
