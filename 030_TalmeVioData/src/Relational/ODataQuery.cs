/*
 * Models an OData query and saves and loads it as an odataquery XML element. ODataQuery gathers a
 * connection, a table, select, filter and order columns, named parameters, and optional Top and
 * Skip variables. Small SerialisableObject classes hold each part, and each one reads its own
 * element by handling child elements by name until its end tag. Loading accepts a connection
 * either as a serviceuri element or as a sqlconnection element. Once the end tag is reached,
 * V9Fixup wraps a bare connection string as an ODBC server value and moves prefixed filter columns
 * into Parameters. ODataFilterColumn.Expression renders one filter as OData comparison text.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Data.Odbc;

using TalmeVio.Data.Access;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Relational
{
	public class ODataQuery : SerialisableObject, ITableQuery
	{
		public delegate string HandleFormsAuth(string request);

        private string _customQuery;

		#region Public Methods and Properties

		/// <summary>
		/// The connection starts with OData type and a null connection string; the lists are
		/// created here with private setters, while Top and Skip stay null until they are set or
		/// read.
		/// </summary>
		public ODataQuery()
		{
            RelationalConnection = new RelationalConnection(RelationalConnectionType.OData, null);
			Table = new ODataTable();
			SelectColumns = new List<ODataColumn>();
			FilterColumns = new List<ODataFilterColumn>();
			OrderColumns = new List<ODataOrderColumn>();
            Parameters = new List<ODataParameter>();
		}

		/// <summary>
		/// Static, so one value is shared by every ODataQuery in the process, as is
		/// HandleFormsAuthentication.
		/// </summary>
		public static string TalmeVioServer { get; set; }
		public ODataTable Table { get; set; }
		public List<ODataColumn> SelectColumns { get; private set; }
		public List<ODataFilterColumn> FilterColumns { get; private set; }
		public List<ODataOrderColumn> OrderColumns { get; private set; }
        public List<ODataParameter> Parameters { get; private set; }

        public IVariable<int> Top { get; set; }
        public IVariable<int> Skip { get; set; }
		public string Comment { get; set; }

		public static HandleFormsAuth HandleFormsAuthentication { get; set; }
		#endregion

		#region ITableQuery

		int ITableQuery.WhereClauseCount
		{
			get { return 0; }
		}

		int ITableQuery.MemberColumnCount
		{
			get { return 0; }
		}

		bool ITableQuery.SupportsCustomQueryText
		{
			get { return true; }
		}

		void ITableQuery.SetCustomQueryText(string query)
		{
			_customQuery = query;
		}

		Connection ITableQuery.Connection
		{
			get { return null; }
			set
			{
				if (value != null) throw new NotImplementedException();
			}
		}
        public RelationalConnection RelationalConnection { get; set; }

        /// <summary>
        /// Yields the variables in a fixed order: each filter value, then each parameter value,
        /// then Top and Skip. Top and Skip are yielded even when null, so callers must allow null
        /// entries.
        /// </summary>
        public IEnumerable<IVariable> GetAllParameters() 
        {
            foreach (var col in FilterColumns)
            {
                yield return col.Value;
            }
            foreach (var p in Parameters)
            {
                yield return p.Value;
            }

            yield return Top;
            yield return Skip;
        }

        #endregion

        #region IXmlSerializable

        /// <summary>
        /// Top and Skip are written only when set; each list is written under the container name
        /// that ReadXml later passes to the list reader.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("odataquery");
            RelationalConnection.WriteXml(writer);
			Table.WriteXml(writer);
			SelectColumns.WriteXml(writer, "selectcolumns");
			OrderColumns.WriteXml(writer, "ordercolumns");
			FilterColumns.WriteXml(writer, "filtercolumns");
            Parameters.WriteXml(writer, "parameters");

            if (Top != null)
            {
                Top.WriteXml(writer, "top");
            }
            if (Skip != null)
            {
                Skip.WriteXml(writer, "skip");
            }
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
            // Reset first so that a reused instance does not keep earlier values when the element
            // has no top or skip child.
            Top = null;
            Skip = null;
            if (reader.LocalName != "odataquery") throw new Exception("Unexpected Node");
			// An empty element returns without calling V9Fixup, so the connection stays as
			// constructed.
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
				// The fixup runs only here, after every child has been read, because it needs both
				// the final connection string and the complete FilterColumns list.
				case "odataquery":
                    V9Fixup();
					reader.Read();
					return;
                case "serviceuri":
                    // The element text alone becomes the connection string, and V9Fixup later
                    // wraps it as a server value; ReadElementContentAsString also moves the reader
                    // past the element.
                    RelationalConnection = new RelationalConnection(RelationalConnectionType.OData, new StringVariable(reader.ReadElementContentAsString()));
					break;
				case "sqlconnection":
                    // Replaces the constructed connection with a fresh one, which is then filled
                    // from this element.
                    RelationalConnection = new RelationalConnection();
                    RelationalConnection.ReadXml(reader);
					break;
				case "table":
					Table.ReadXml(reader);
					break;
				case "selectcolumns":
					SelectColumns.ReadXml(reader, "selectcolumns", "column");
					break;
				case "ordercolumns":
					OrderColumns.ReadXml(reader, "ordercolumns", "ordercolumn");
					break;
				case "filtercolumns":
					FilterColumns.ReadXml(reader, "filtercolumns", "filtercolumn");
					break;
                case "parameters":
                    Parameters.ReadXml(reader, "parameters", "parameter");
					break;
				default:
                    // Any other element goes to ReadUnknownElement; a variable named top or skip
                    // is kept, and the as cast yields null when it is not an int variable.
                    var variable = ReadUnknownElement(reader) as IVariable;
                    if (variable != null)
                    {
                        switch (variable.Name)
                        {
                        case "top":
                            Top = variable as IVariable<int>;
                            break;
                        case "skip":
                            Skip = variable as IVariable<int>;
                            break;
                        }
                    }
					break;
				}
			}
		}

        void V9Fixup()
        {
            // V9 files don't have an ODBC string for OData. Add a server= parameter for the URL
            if (!RelationalConnection.ConnectionString.Value.Contains("server=", StringComparison.InvariantCultureIgnoreCase))
            {
                // The whole old string becomes the value of the server key, so the rebuilt string
                // contains server= and a later load skips this branch.
                var builder = new OdbcConnectionStringBuilder();
                builder["server"] = RelationalConnection.ConnectionString.Value;
                RelationalConnection.ConnectionString = new StringVariable(builder.ConnectionString);

                //Fix up the query. We've converted the old style parameters to ODataParameters so remove any remaining ones
                for (var i = FilterColumns.Count - 1; i >= 0; i--)
                {
                    // Walks backwards so that RemoveAt does not shift entries still to be visited,
                    // and inserting at index 0 keeps the original order. For example, filters [IN]
                    // a, x, [IN] b yield parameters a and b ahead of any existing parameters, with
                    // x left as a filter.
                    var col = FilterColumns[i];
                    if (IsParameter(col.Column.Name))
                    {
                        // The parameter takes over the filter's value variable, and its name is
                        // the column name without the prefix.
                        Parameters.Insert(0, new ODataParameter(GetParameterName(col.Column.Name)) { Value = col.Value });
                        FilterColumns.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Parameters are marked by the five-character prefix "[IN] ", which includes the trailing
        /// space.
        /// </summary>
        static bool IsParameter(string col)
        {
            return col.StartsWith("[IN] ");
        }

        /// <summary>
        /// Strips the prefix, so "[IN] Region" becomes "Region"; callers check IsParameter first,
        /// because a string shorter than the prefix would make Substring throw.
        /// </summary>
        string GetParameterName(string col)
        {
            return col.Substring("[IN] ".Length);
        }

        #endregion

        #region ITableQuery Members


        public PushDownOperations PushDownOperations { get => null; set => throw new System.NotImplementedException(); }

        #endregion
    }

	public class ODataTable : SerialisableObject
	{
		public string Name { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("table");
			// Name is stored as a child element, not an attribute; ReadElementContentAsString
			// consumes that whole element, so the read loop needs no extra Read.
			writer.WriteElementString("name", Name);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "table") throw new Exception("Unexpected Node");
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
				case "table":
					reader.Read();
					return;
				case "name":
					Name = reader.ReadElementContentAsString();
					break;
				default:
					reader.Skip();
					break;
				}
			}
		}
	}

	public class ODataColumn : SerialisableObject
	{
		public ODataColumn() {}
		public ODataColumn(string name) : this()
		{
			Name = name;
		}

		public override string ToString()
		{
			return Name;
		}

		public string Name { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("column");
			writer.WriteElementString("name", Name);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "column") throw new Exception("Unexpected Node");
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
				case "name":
					Name = reader.ReadElementContentAsString();
					break;
				default:
					reader.Skip();
					break;
				}
			}
		}
	}

	public class ODataFilterColumn : SerialisableObject
	{
		public ODataColumn Column { get; set; }
		public ComparisonOperators Operator { get; set; }
		public IVariable<string> Value { get; set; }

		/// <summary>
		/// Column and Value start non-null, so WriteXml and Expression can dereference them on a
		/// fresh instance.
		/// </summary>
		public ODataFilterColumn() 
		{
			Column = new ODataColumn();
			Value = new StringVariable();
		}

		public ODataFilterColumn(string name) : this()
		{
			Column = new ODataColumn(name);
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("filtercolumn");
			Column.WriteXml(writer);
			// The operator is saved by enum name and parsed back by name, unlike the integer-coded
			// join enums.
			writer.WriteElementString("operator", Operator.ToString());
			Value.WriteXml(writer, "value");
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "filtercolumn") throw new Exception("Unexpected Node");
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
				case "filtercolumn":
					reader.Read();
					return;
				case "column":
					Column.ReadXml(reader);
					break;
				case "operator":
					Operator = Enum.ParseEnum<ComparisonOperators>(reader.ReadElementContentAsString());
					break;
				default:
                    // Elements that are not variables are skipped; a variable with a name other
                    // than value is read and then dropped.
                    var variable = ReadUnknownElement(reader) as IVariable;
                    if (variable != null)
                    {
                        switch (variable.Name)
                        {
                            case "value":
                                Value = variable as IVariable<string>;
                                break;
                        }
                    }
                    else
                    {
                        reader.Skip();
                    }
					break;
				}
			}
		}

		/// <summary>
		/// Renders the filter as "Column op value". With Operator None, the raw value is returned
		/// as the whole expression, and any operator outside the six listed falls back to eq.
		/// </summary>
		public string Expression
		{
			get
			{
				if (Operator == ComparisonOperators.None) return Value.Value;

				var op = "eq";
				switch (Operator)
				{
				case ComparisonOperators.EqualTo: 
					op = "eq";
					break;
				case ComparisonOperators.GreaterThan: 
					op = "gt";
					break;
				case ComparisonOperators.GreaterThanOrEqualTo: 
					op = "ge";
					break;
				case ComparisonOperators.LessThan: 
					op = "lt";
					break;
				case ComparisonOperators.LessThanOrEqualTo: 
					op = "le";
					break;
				case ComparisonOperators.NotEqualTo: 
					op = "ne";
					break;
				}
				var value = Value.Value;
				double d;
				// Values that parse as a double under the current culture stay unquoted; other
				// values are quoted with embedded quotes doubled, and null is treated as empty.
				// For example, Price GreaterThan "10" gives "Price gt 10", and Title EqualTo
				// "it's" gives "Title eq 'it''s'".
				if (!double.TryParse(value, out d)) value = "'" + (value ?? "").Replace("'", "''") + "'";

				return Column.Name + " " + op + " " + value;
			}
		}
	}

	public class ODataOrderColumn : SerialisableObject
	{
		public ODataColumn Column { get; set; }
		public SortingDirection Direction { get; set; }

		public ODataOrderColumn() 
		{
			Column = new ODataColumn();
		}
		/// <summary>
		/// Does not chain to the parameterless constructor; it sets Column itself, and Direction
		/// keeps its default value.
		/// </summary>
		public ODataOrderColumn(string name)
		{
			Column = new ODataColumn(name);
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("ordercolumn");
			Column.WriteXml(writer);
			// Direction is saved by enum name and parsed back with Enum.ParseEnum.
			writer.WriteElementString("direction", Direction.ToString());
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "ordercolumn") throw new Exception("Unexpected Node");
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
				case "ordercolumn":
					reader.Read();
					return;
				case "column":
					Column.ReadXml(reader);
					break;
				case "direction":
					Direction = Enum.ParseEnum<SortingDirection>(reader.ReadElementContentAsString());
					break;
				default:
					reader.Skip();
					break;
				}
			}
		}
	}

    public class ODataParameter : SerialisableObject
    {
        public string Name { get; set; }
        public IVariable<string> Value { get; set; }

        public ODataParameter() 
        {
            // Name starts null and Value as an empty StringVariable; V9Fixup uses the name
            // constructor and then replaces Value.
            Name = null;
            Value = new StringVariable();
        }

        public ODataParameter(string name) : this()
        {
            Name = name;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("parameter");
            writer.WriteElementString("name", Name);
            Value.WriteXml(writer, "value");
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "parameter") throw new Exception("Unexpected Node");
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
                    case "parameter":
                        reader.Read();
                        return;
                    case "name":
                        Name = reader.ReadElementContentAsString();
                        break;
                    default:
                        var variable = ReadUnknownElement(reader) as IVariable;
                        if (variable != null)
                        {
                            switch (variable.Name)
                            {
                                case "value":
                                    Value = variable as IVariable<string>;
                                    break;
                            }
                        }
                        else
                        {
                            reader.Skip();
                        }
                        break;
                }
            }
        }
    }
}
