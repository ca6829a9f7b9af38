/*
 * Describes a query whose text is stored in the data source and picked by Id, with the connection
 * it runs on and its parameters. WriteXml and ReadXml round-trip a "querystoredindb" element
 * holding an optional "connection" or "sqlconnection" child, an "id", a "params" collection and an
 * optional "picklist". Each nested Parameter serialises its scalar settings as attributes and its
 * Variable, Operator and SearchStringType as child variable elements. Push-down operations, member
 * columns and custom query text are not supported, so the ITableQuery members for them return
 * null, zero or false, or throw.
 */
using System;
using System.Xml;
using System.Linq;
using System.Globalization;

using TalmeVio;
using TalmeVio.Xml.Serialization;
using TalmeVio.Extensions;
using TalmeVio.Collections;

namespace TalmeVio.Data
{
	public class QueryStoredInDataSource : SerialisableObject, ITableQuery
	{
		public QueryStoredInDataSource()
		{
			Parameters = new ParameterCollection();
		}

		public Connection Connection { get; set; }
		public RelationalConnection RelationalConnection { get; set; }
		public string Id { get; set; }

		public ParameterCollection Parameters { get; private set; }


		/// <summary>
		/// Both values must be non-empty; if either is missing, the picklist element is not
		/// written.
		/// </summary>
		public bool UsePicklist => !PicklistType.IsNullOrEmpty() && !PicklistObject.IsNullOrEmpty();
		public string PicklistType { get; set; }
		public string PicklistObject { get; set; }

		public string Comment { get; set; }
		/// <summary>
		/// One where clause is counted for each parameter, including optional ones.
		/// </summary>
		public int WhereClauseCount => Parameters.Count;

		public bool SupportsCustomQueryText => false;

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("querystoredindb");

			if (this.Connection != null)
				this.Connection.WriteXml(writer);

			if (this.RelationalConnection != null)
				this.RelationalConnection.WriteXml(writer);

			writer.WriteElementString("id", this.Id);

			this.Parameters.WriteXml(writer);

			if (UsePicklist)
			{
				writer.WriteStartElement("picklist");
				writer.WriteAttributeString("type", PicklistType);
				writer.WriteAttributeString("object", PicklistObject);
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{

			if (reader.LocalName != "querystoredindb") throw new Exception("Unexpected Node");

			// An empty element leaves every member at its default, including the Parameters
			// collection created in the constructor.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			// Dispatches on each child's name and returns only when the closing "querystoredindb"
			// node is reached; unknown elements are skipped.
			while (true)
			{
				switch (reader.LocalName)
				{
					case "querystoredindb":
						reader.Read();
						return;

					case "connection":
						Connection = new Connection();
						Connection.ReadXml(reader);
						break;

					case "sqlconnection":
						RelationalConnection = new RelationalConnection();
						RelationalConnection.ReadXml(reader);
						break;

					case "id":
						this.Id = reader.ReadElementContentAsString();
						break;

					case "params":
						Parameters.ReadXml(reader);
						break;


					// The picklist data is read from attributes only, and a single Read then moves
					// past the element as it is written, which is empty.
					case "picklist":
						PicklistType = reader.GetAttribute("type");
						PicklistObject = reader.GetAttribute("object");
						reader.Read();
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// The getter always returns null and assignments are discarded.
		/// </summary>
		public PushDownOperations PushDownOperations { get => null; set { } }

		public int MemberColumnCount => 0;

		/// <summary>
		/// The query text lives in the data source, so it cannot be replaced.
		/// </summary>
		public void SetCustomQueryText(string query)
		{
			throw new NotSupportedException();
		}



		public class ParameterCollection : SerialisableObjectCollection<Parameter>
		{
			public ParameterCollection() : base("params") { }
			/// <summary>
			/// Uses an exact, case-sensitive name match and returns the first match, or null if
			/// none matches.
			/// </summary>
			public Parameter this[string name] => this.FirstOrDefault(p => p.Name == name);
		}

		public class Parameter : SerialisableObject
		{
			/// <summary>
			/// The defaults are Optional true, an EqualTo operator and an Unknown search string
			/// type.
			/// </summary>
			public Parameter()
			{
				Optional = true;
				Operator = new ComparisonOperatorVariable(ComparisonOperators.EqualTo);
				SearchStringType = new SearchStringTypeVariable(SearchStringTypes.Unknown);
			}

			/// <summary>
			/// This constructor sets only Variable, so Optional stays false and Operator and
			/// SearchStringType stay null; WriteXml then omits those two child elements.
			/// </summary>
			public Parameter(IVariable v)
			{
				Variable = v;
			}

			public IVariable Variable { get; set; }

			public DataTypes DataType { get; set; }

			public bool Optional { get; set; }

			public string Type { get; set; }

			public string Name { get; set; }

			public string Caption { get; set; }

			public IVariable<ComparisonOperators> Operator { get; set; }

			public IVariable<SearchStringTypes> SearchStringType { get; set; }

			public override void WriteXml(XmlWriter writer)
			{
				writer.WriteStartElement("param");
				writer.WriteAttributeString("datatype", ((Int32)this.DataType).ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("optional", BoolToString(Optional));
				writer.WriteAttributeString("type", Type);
				writer.WriteAttributeString("name", Name);
				writer.WriteAttributeString("caption", Caption);

				// The three variables are written as child elements named "value", "operator" and
				// "searchstringtype"; ReadXml uses these names to route them back.
				Variable?.WriteXml(writer, "value");
				Operator?.WriteXml(writer, "operator");
				SearchStringType?.WriteXml(writer, "searchstringtype");

				writer.WriteEndElement();
			}

			public override void ReadXml(XmlReader reader)
			{
				if (reader.LocalName != "param") throw new Exception("Unexpected Node");

				var isEmpty = reader.IsEmptyElement;
				while (reader.MoveToNextAttribute())
				{
					switch (reader.Name)
					{

						case "datatype":
							this.DataType = (DataTypes)Int32.Parse(reader.Value, CultureInfo.InvariantCulture);
							break;
						case "optional":
							this.Optional = IsTrue(reader.Value);
							break;
						case "type":
							this.Type = reader.Value;
							break;
						case "name":
							this.Name = reader.Value;
							break;
						case "caption":
							this.Caption = reader.Value;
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
					// The loop ends on the closing "param" node; the break leaves the while loop,
					// not a switch.
					if (reader.LocalName == "param")
					{
						reader.Read();
						break;
					}

					// Each child is read as an IVariable. Operator and SearchStringType also
					// require the matching generic type, and children with any other name are read
					// and then dropped.
					var variable = ReadUnknownElement(reader) as IVariable;

					if (variable.Name == "operator" && variable is IVariable<ComparisonOperators>)
					{
						this.Operator = variable as IVariable<ComparisonOperators>;
					}
					else if (variable.Name == "searchstringtype" && variable is IVariable<SearchStringTypes>)
					{
						this.SearchStringType = variable as IVariable<SearchStringTypes>;
					}
					else if (variable.Name == "value")
					{
						this.Variable = variable;
					}
				}
			}
		}
	}
}
