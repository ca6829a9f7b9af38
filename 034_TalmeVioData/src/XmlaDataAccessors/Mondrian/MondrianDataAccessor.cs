/*
 * Adapts the generic XMLA accessor to a Mondrian server by adjusting connection strings, schema
 * restrictions, returned metadata rows and command properties, then delegating to the base class.
 * Member-property schema requests lose their PROPERTY_VISIBILITY restriction, and their rows get
 * PROPERTY_IS_VISIBLE defaulted to True. Named-set rows without DIMENSIONS are filled in by
 * running a one-tuple probe query through this accessor's own query path. Query execution calls
 * the shared unique-name fixer's BeforeExecute before the base execution, and the same fixer
 * builds the query readers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.Readers;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.XmlaDataAccessors.Mondrian
{
	public class MondrianDataAccessor : AdomdDataAccessor
	{
		/// <summary>
		/// One fixer instance per accessor, used by both ExecuteQueryReader and CreateQueryReader.
		/// </summary>
		QueryReaderUniqueNameFixer _queryFixer;

		public MondrianDataAccessor(CultureInfo currentCulture, IXmlaProviderFactory factory) : base(currentCulture, factory)
		{
			_queryFixer = new QueryReaderUniqueNameFixer();
		}

		protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
		{
			base.AddStandardConnectionProperties(Conn, sb);
			// The base entries are written first so these two can be stripped from the finished
			// connection string.
			RemoveProperty(sb, "Application Name");
			RemoveProperty(sb, "MDX Compatibility");
		}

		protected override DataSet GetSchemaDataSet(Connection conn, IXmlaConnection connection, Guid Schema, object[] Restrictions)
		{
			string convertedName;
			IXmlaRestrictionCollection convertedRestrictions;
			// When conversion fails, the raw restrictions go to the base implementation; otherwise
			// the converted and possibly trimmed collection goes directly to the XMLA connection.
			if (!TryConvertRestrictions(Schema, Restrictions, out convertedName, out convertedRestrictions))
			{
				return base.GetSchemaDataSet(conn, connection, Schema, Restrictions);
			}

			return connection.GetSchemaDataSet(convertedName, convertedRestrictions);
		}

		protected override bool TryConvertRestrictions(Guid Schema, object[] Restrictions, out string convertedName, out IXmlaRestrictionCollection convertedRestritions)
		{
			bool converted = base.TryConvertRestrictions(Schema, Restrictions, out convertedName, out convertedRestritions);

			if (converted)
			{
				if (Schema == Schemas.MemberProperties)
				{
					if (convertedRestritions != null)
					{
                        // Only the first PROPERTY_VISIBILITY restriction is removed; all other
                        // restrictions pass through unchanged.
                        IXmlaRestriction restriction = convertedRestritions.FirstOrDefault(r => r.Name == "PROPERTY_VISIBILITY");
						if (restriction != null)
						{
							convertedRestritions.Remove(restriction);
						}
					}
				}
			}

			return converted;
		}
		/// <summary>
		/// Both overloads apply the Mondrian fix before the base fix, so the base logic already
		/// sees PROPERTY_IS_VISIBLE and DIMENSIONS.
		/// </summary>
		protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string,string>> Rowset)
		{
			if (Schema == Schemas.MemberProperties)
			{
				FixMetadataList(Conn, Rowset, FixMemberPropertiesMetadata);
			}
			else if (Schema == Schemas.Sets)
			{
				FixMetadataList(Conn, Rowset, FixNamedSetMetadata);
			}

			base.FixMetadata(Conn, Schema, Rowset);
		}

		protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string,string> Row)
		{
			if (Schema == Schemas.MemberProperties)
			{
				FixMemberPropertiesMetadata(Conn, Row);
			}
			else if (Schema == Schemas.Sets)
			{
				FixNamedSetMetadata(Conn, Row);
			}

			base.FixMetadata(Conn, Schema, Row);
		}

		void FixMemberPropertiesMetadata(Connection conn, Dictionary<string,string> Row)
		{
			// Property is Visible - not supported by OLAP4J so changed to - Hidden - which is not supported in MSOLAP.
			AddDefault(Row, "PROPERTY_IS_VISIBLE", bool.TrueString);
		}

		void FixNamedSetMetadata(Connection conn, Dictionary<string,string> Row)
		{
			// Each row lacking DIMENSIONS triggers its own probe query, so a rowset with three
			// such rows runs three queries.
			if (!Row.ContainsKey("DIMENSIONS"))
			{
				string dims = null;

				try
				{
					Report report = BuildReport(conn);
					MemberSet ms = new MemberSet();
					MemberSelection selection = new MemberSelection(new MdxStringSelectionItem(new NamedSet(Row["SET_NAME"]).Mdx));
					ms.MemberSelections.Add(selection);
					Axis ax = report.Axes[Axes.Columns];
					ax.MemberSets.Add(ms);
					// A head subset starting at 0 with count 1 keeps just the first tuple, which
					// is enough to read which hierarchies the set spans.
					ax.SetFunctions.Add(new Subset { TakeFrom = Subset.TakeFromPlaces.Head, Start = new IntVariable(0) , Count = new IntVariable(1) });

					Axis slicer = report.Axes[Axes.Filters];
					// The filters axis is overridden with the literal empty set { }.
					slicer.MdxOverride = new StringVariable("{ }");

					var reader = new MemberInfoReader();
					this.ExecuteQueryReader(report, reader);

					List<string> axisHierarchies;
					if (reader.AxisHierarchies.TryGetValue(Axes.Columns, out axisHierarchies))
					{
						// Hierarchy names are joined with commas, so two hierarchies give one
						// string of the form first,second.
						dims = axisHierarchies.Join(",");
					}
				}
				catch
				{
				}
				// Any failure leaves dims null, yet the key is still added, so this row is not
				// probed again.
				Row.Add("DIMENSIONS", dims);
			}
		}
        
        protected override void ConfigureCommand(Connection conn, IXmlaCommand cmd, QueryTypes queryType, MdxCommandPropertyCollection commandProperties = null)
		{
			base.ConfigureCommand(conn, cmd, queryType, commandProperties);

			string type = null;
			// Only Multidimensional and Dax map to a format; any other query type adds no Format
			// property.
			switch (queryType)
			{
				case QueryTypes.Multidimensional:
					type = "Multidimensional";
					break;
				case QueryTypes.Dax:
					type = "Tabular";
					break;
			}

			if (type != null)
			{
                // Added after the base configuration, under the XML for Analysis namespace.
                cmd.Properties.Add(_factory.CreateProperty("Format", "urn:schemas-microsoft-com:xml-analysis", type));
            }
		}

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null)
		{
			_queryFixer.BeforeExecute(this, Conn);
			base.ExecuteQueryReader(Conn, Mdx, Handler, commandProperties);
		}

		protected override QueryReader CreateQueryReader(Connection Conn, XmlReader reader)
		{
			return _queryFixer.CreateQueryReader(this, Conn, reader);
		}
	}
}
