using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Data.Access;
using System.Diagnostics;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Data.PivotDefinition
{
    /// <summary>
    /// Class definining a Database source that contains Cubes for the pivot(s).
    /// </summary>
    [DebuggerDisplay("{Name}")]
    public class Database : SerialisableObject, IGuidObject
    {
        #region Properties

        /// <summary>
        /// Generated fresh in the constructor; ReadXml replaces it with the "guid" attribute when
        /// present, so a loaded database keeps its saved identity.
        /// </summary>
        public Guid Guid { get; private set; }

        /// <summary>
        /// For connecting to different data providers.
        /// </summary>
        public ConnectionType Type { get; set; }

        /// <summary>
        /// Unique name of the database.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Table query definition of how to get at the data.
        /// </summary>
        public ISerialisableObject DataSource { get; set; }

        /// <summary>
        /// This is used for a Mars Database i.e build a subquery from the OLAP code on top of the original tablequery.
        /// </summary>
        public bool RewriteQuery { get; set; }

        /// <summary>
        /// If true a change in driving cell will re-get the data for this connection (default is true).
        /// </summary>
        public bool RefreshOnDrivingCellChange { get; set; }

        /// <summary>
        /// An advanced option whether to send the data source query directly to the underlying datasource, 
        /// or to apply the datbase decorators first e g for Active Directory and then run the query directly.
        /// </summary>
        public bool UseDirectConnectionToDataSource { get; set; }

        /// <summary>
        /// Variable containing custom query text that will override the query text in the TableQuery.
        /// </summary>
        public IVariable<string> CustomQueryText { get; set; }

        /// <summary>
        /// Test if the CustomQueryText is defined.
        /// </summary>
        public bool HasCustomQueryText
        {
            get
            {
                // An empty custom text counts as absent, so an empty variable value falls back to
                // the table query's own text.
                return CustomQueryText != null && string.IsNullOrEmpty(CustomQueryText.Value) == false;
            }
        }

        /// <summary>
        /// Gets the processed tablequery used to return a specific RowSet.
        /// Will apply the CustomQueryText if it is availabled, the default querytext from the TableQuery otherwise.
        /// </summary>
        public ISerialisableObject PreparedDataSource
        {
            get
            {
                // The getter has a side effect: it sets or clears the custom text on the shared
                // DataSource object each time it is read, so a value from an earlier read never
                // lingers.
                if (DataSource is ITableQuery tq && tq.SupportsCustomQueryText == true)
                {   // Allow use of custom query text if supported by this connection
                    if (HasCustomQueryText == true)
                    {   // Replace the table query with custom query text from "Advanced" property in cube data sheet
                        tq.SetCustomQueryText(CustomQueryText.Value);
                    }
                    else
                    {   // Reset the original custom query text, as it's no longer needed.
                        // Clearing here matters because the same table query instance is reused;
                        // without it, text from a removed CustomQueryText would still be applied.
                        tq.SetCustomQueryText(null);
                    }
                }
                return DataSource;
            }
        }

        /// <summary>
        /// Cubes in this Database.
        /// </summary>
        public CubeCollection Cubes { get; private set; }

        /// <summary>
        /// Storage mode for database.
        /// </summary>
        public StorageModes StorageMode { get; set; }

        /// <summary>
        /// Should spaces be removed from the nameparts.
        /// </summary>
        public bool TrimSafeNameParts { get; set; } = false;

        /// <summary>
        /// Cache duration in seconds.
        /// </summary>
        public int CacheDuration { get; set; }

        /// <summary>
        /// Cache key identifier, if null, no key will be used.
        /// </summary>
        public string CacheKey { get; set; }

        /// <summary>
        /// Should the server cache the result.
        /// </summary>
        public bool UseCache => CacheDuration > 0 && CacheKey.IsNullOrEmpty() == false;

        #endregion Properties

        #region Ctors

        /// <summary>
        /// Constructor
        /// </summary>
        public Database()
        {
            // Defaults are set here rather than in the property declarations; ReadXml overwrites
            // only the attributes present in the XML, so a file lacking "directtods" or
            // "refreshondrivingcellchange" keeps these true values.
            Guid = Guid.NewGuid();
            Cubes = new CubeCollection();
            UseDirectConnectionToDataSource = true;
            RefreshOnDrivingCellChange = true;
            TrimSafeNameParts = false;
        }

        #endregion Ctors

        /// <summary>
        /// Validate's the database's schema against the rowset schema, all missing fields in the database are returned. Also mis-typed fields are returned e.g measure isn't numeric.
        /// </summary>
        /// <param name="cub"></param>
        /// <param name="schema"></param>
        /// <param name="missingFields"></param>
        /// <param name="mistypedFields"></param>
        public void Validate(Cube cub, IEnumerable<RowsetColumn> schema, out HashSet<string> missingFields, out HashSet<string> mistypedFields)
        {
            missingFields = new HashSet<string>();
            mistypedFields = new HashSet<string>();

            // Check field exists
            foreach (string field in cub.Dimensions
                                    .SelectMany(d => d.Hierarchies, (d, h) => new {d, h})
                                    .SelectMany(a => a.h.Levels, (a, l) => l.Field)
                                    .Union(cub.Measures.Select(m => m.Field))
                                    .Union(cub.Dimensions.SelectMany(h => h.Hierarchies.Where(h1 => h1.IsParentChild == true)
                                                                                       .SelectMany(h2 => new string[]
                                                                                                        {
                                                                                                            h2.ParentChildDef.AccountTypeField,
                                                                                                            h2.ParentChildDef.CustomRollupField,
                                                                                                            h2.ParentChildDef.DescriptionField,
                                                                                                            h2.ParentChildDef.KeyField,
                                                                                                            h2.ParentChildDef.ParentKeyField,
                                                                                                            h2.ParentChildDef.UnaryOperatorField,
                                                                                                        })))
                                    .Where(f => string.IsNullOrEmpty(f) == false))
            {
                // Names are compared with ordinal, case-sensitive equality, so "Sales" and "sales"
                // count as different fields. Because the union removes duplicates, a field used by
                // several levels or measures is checked once.
                if (schema.FirstOrDefault(f => f.FieldName == field) == null) missingFields.Add(field);
            }
            // Check field is numeric, measures only
            foreach (Measure m in cub.Measures)
            {
                // Only Sum, Min, Max and Avg need a numeric column; any other aggregate is never
                // reported as mistyped.
                switch (m.Aggregate)
                {
                    case AggregateTypes.Sum:
                    case AggregateTypes.Min:
                    case AggregateTypes.Max:
                    case AggregateTypes.Average:
                        RowsetColumn rc = schema.FirstOrDefault(f => f.FieldName == m.Field);
                        // A measure whose field is absent from the schema is skipped here, since
                        // the first loop has already put it in missingFields; only Double counts
                        // as numeric.
                        if (rc != null && rc.DataType != DataTypes.Numeric) mistypedFields.Add(m.Field);
                        break;

                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Write xml to the writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("pivotdatabase");
            // Enums are written as their integer values, so renumbering ConnectionType,
            // StorageModes or the other enums breaks files that were already saved.
            writer.WriteAttributeString("type", ((int)Type).ToString());
            writer.WriteAttributeString("guid", Guid.ToString());
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("rewritequery", BoolToString(RewriteQuery));
            writer.WriteAttributeString("refreshondrivingcellchange", BoolToString(RefreshOnDrivingCellChange));
            writer.WriteAttributeString("cacheduration", CacheDuration.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("directtods", BoolToString(UseDirectConnectionToDataSource));
            writer.WriteAttributeString("trimsnparts", BoolToString(TrimSafeNameParts));

            // write the TableQuery to the .pd file as is
            writer.WriteStartElement("datasource");
            // A table query gets its own writer so it can be read back by ReadTableQuery; any
            // other source writes itself and is restored through ReadUnknownElement.
            if (DataSource is ITableQuery tq)
            {
                TableQueryExtensions.WriteTableQuery(writer, tq);
            }
            else if (DataSource != null)
            {
                DataSource.WriteXml(writer);
            }
            // The datasource element is always written, even when DataSource is null; ReadXml
            // steps over an empty one.
            writer.WriteEndElement();

            // Write refactored text (Extended custom text that will override the TableQuery when executed)
            if (CustomQueryText != null)
            {
                CustomQueryText.WriteXml(writer, "customquerytext");
            }

            // Hierarchy will be Written as well as Level in the Cube.WriteXml
            Cubes.WriteXml(writer);
            // storagemode is written after cubes; the reader dispatches on element names, so the
            // order here is not something ReadXml relies on.
            writer.WriteElementString("storagemode", ((int)StorageMode).ToString());
            writer.WriteEndElement(); // PivotDatabase
        }
        /// <summary>
        /// Read xml from reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "pivotdatabase")
            {
                throw new Exception("Unexpected Node");
            }

            // IsEmptyElement must be captured before MoveToNextAttribute moves the reader onto an
            // attribute node.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "type":
                        // if the Database.Type is set we are reading a session PD and so we override here
                        Type = (ConnectionType)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "guid":
                        Guid = new Guid(reader.Value);
                        break;

                    case "name":
                        Name = reader.Value;
                        break;

                    case "rewritequery":
                        RewriteQuery = IsTrue(reader.Value);
                        break;

                    case "refreshondrivingcellchange":
                        RefreshOnDrivingCellChange = IsTrue(reader.Value);
                        break;

                    case "cacheduration":
                        CacheDuration = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "directtods":
                        UseDirectConnectionToDataSource = IsTrue(reader.Value);
                        break;

                    case "trimsnparts":
                        TrimSafeNameParts = IsTrue(reader.Value);
                        break;
                }
            }

            // An empty element has no end tag, so one Read steps past it and every property keeps
            // its constructor default.
            if (isEmpty == true)
            {
                reader.Read();
            }
            else
            {
                reader.Read();

                // The loop ends only on the closing pivotdatabase tag. Each case must move the
                // reader forward, or the loop never ends; unknown elements are consumed by
                // ReadUnknownElement.
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "pivotdatabase":
                            // move off the end</pivotdatabase>
                            reader.Read();
                            return;

                        case "cubes":
                            Cubes.ReadXml(reader);
                            break;

                        case "datasource":
                            // Steps into datasource so the first child can be inspected; an
                            // empty <datasource/> is stepped over and DataSource is left unset.
                            if (reader.IsEmptyElement == true)
                            {
                                reader.Read();
                                break;
                            }
                            reader.Read();
                            if (reader.LocalName == "tablequery")
                            {
                                DataSource = reader.ReadTableQuery();
                            }
                            else
                            {
                                DataSource = ReadUnknownElement(reader) as ISerialisableObject;
                            }
                            // move off the end</datasource>
                            reader.Read();
                            break;

                        case "storagemode":
                            StorageMode = (StorageModes)reader.ReadElementContentAsInt();
                            break;

                        default:
                            // Unknown elements are read and dropped unless they are a variable
                            // named "customquerytext".
                            if (ReadUnknownElement(reader) is IVariable v)
                            {
                                if (v.Name == "customquerytext")
                                {   // May have been applied in .cd after server side calculations
                                    CustomQueryText = v as IVariable<string>;
                                }
                            }
                            break;
                    }
                }
            }
        }

    }
}
