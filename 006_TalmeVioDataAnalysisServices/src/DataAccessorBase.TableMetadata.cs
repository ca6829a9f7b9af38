/*
 * Answers table-level metadata questions about a tabular model. It filters model-wide lists of
 * columns, hierarchies, levels and KPI parts, each row a string-keyed dictionary, by table and
 * other names. The public lookups fetch the whole list again on each call and filter it in memory,
 * so they do no caching of their own. Private static helpers read CSDL entity-set, property,
 * hierarchy and level elements carrying bi: annotations into out parameters. The last group maps
 * multidimensional hierarchy and level unique names to tabular tables, columns and levels by
 * matching captions, and builds TabularAggregateMeasure objects from a chosen column.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using System.Xml;
using TalmeVio.Data.TabularDefinition;
using System.Globalization;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using System.Linq;
using static TalmeVio.Data.Properties;
using TalmeVio.Collections;

namespace TalmeVio.Data.AnalysisServices
{
    public abstract partial class DataAccessorBase : AccessorBase, IDataAccessor, IRawDataAccessor, IRelationalAccessor
    {
        /// <summary>
        /// Builds the prefix map used for XPath queries over CSDL documents such as the
        /// bi:Source/bi:PropertyRef lookup in ExtractLevelMetadata. The prefixes here serve only
        /// XPath; the Name comparisons in the Extract helpers match the literal qualified names
        /// written in the document instead.
        /// </summary>
        protected static XmlNamespaceManager CreateCsdlNamespaceManager(XmlDocument doc)
        {
            XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
            // In XPath 1.0 an unprefixed step name matches only elements with no namespace, so
            // registering the empty prefix does not let a query reach EDM elements; XPath queries
            // that need them must use a prefixed name.
            nsm.AddNamespace(@"", @"http://schemas.microsoft.com/ado/2008/09/edm");
            nsm.AddNamespace(@"edm_annotation", @"http://schemas.microsoft.com/ado/2009/02/edm/annotation");
            nsm.AddNamespace(@"bi", @"http://schemas.microsoft.com/sqlbi/2010/10/edm/extensions");
            return nsm;
        }

        /// <summary>
        /// Thin wrappers such as this one fix the column kind and defer to the protected overload
        /// below, which holds the hidden and kind filtering.
        /// </summary>
        public List<Dictionary<String, String>> GetTableColumns(Connection Conn, String TableName, bool includeHidden = false)
        {
            return GetTableColumns(Conn, TableName, includeHidden, TableColumnTypes.Standard);
        }

        public List<Dictionary<String, String>> GetTableMeasures(Connection Conn, String TableName, bool includeHidden = false)
        {
            return GetTableColumns(Conn, TableName, includeHidden, TableColumnTypes.Measure);
        }

        public List<Dictionary<String, String>> GetTableKpis(Connection Conn, String TableName, bool includeHidden = false)
        {
            return GetTableColumns(Conn, TableName, includeHidden, TableColumnTypes.Kpi);
        }

        public List<Dictionary<String, String>> GetTableMetrics(Connection Conn, String TableName, bool includeHidden = false)
        {
            return GetTableColumns(Conn, TableName, includeHidden, TableColumnTypes.Metric);
        }

        /// <summary>
        /// Filters the model-wide KPI part rows to one table and one source measure column, using
        /// exact, case-sensitive string equality. An empty list comes back when nothing matches,
        /// and a row lacking either key makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public List<Dictionary<String, String>> GetTableKpiParts(Connection Conn, string TableName, string ColumnName)
        {
            var kpiParts = GetKpiParts(Conn);
            return kpiParts.Where(part => (part["XL3_TABLEKPI_TABLENAME"] == TableName && part["XL3_TABLEKPI_ORIGMEASCOLUMNNAME"] == ColumnName)).ToList();
        }

        /// <summary>
        /// Keeps rows of the model-wide column list that belong to TableName, pass the hidden rule
        /// and whose kind fits the columnTypes flag mask. Results keep the order of GetColumns and
        /// are the same dictionary instances, not copies.
        /// </summary>
        protected internal List<Dictionary<String, String>> GetTableColumns(Connection Conn, String TableName, bool includeHidden, TableColumnTypes columnTypes)
        {
            var results = new List<Dictionary<String, String>>();
            var cols = GetColumns(Conn);

            foreach (var col in cols)
            {
                // XL3_COLUMN_USAGE holds the column kind as an integer; a non-numeric value makes
                // int.Parse throw FormatException, and a missing key throws KeyNotFoundException.
                var columnType = (TableColumnTypes)int.Parse(col["XL3_COLUMN_USAGE"]);
                var hidden = SchemaStringToBool(col["XL3_COLUMN_HIDDEN"]);

                // Hidden rows pass only when includeHidden is true, while visible rows always
                // pass.
                if (col["XL3_TABLE_NAME"] == TableName && ((includeHidden && hidden) || (!hidden)))
                {
                    // Every bit of the column's kind must be present in the request. For example,
                    // a request of Standard | Measure accepts a Measure column but rejects a Kpi
                    // column, and a usage value of zero passes any request because x & 0 == 0.
                    if ((columnTypes & columnType) == columnType) // We want this kind of column - append to results
                    {                    
                        results.Add(col);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Finds the date key column of the model, or null when the model has no such column.
        /// </summary>
        public Dictionary<String, String> GetDateColumn(Connection conn)
        {

            // Takes the first table whose contents are marked Time, passing true to GetTables
            // where the caption-matching methods below pass false.
            var table = GetTables(conn, true).Where(t => t["XL3_TABLE_CONTENTS"] == @"Time").FirstOrDefault();
            if (table == null)
            {
                return null;
            }

            // All four kinds and hidden rows are requested so the key column is found whatever its
            // usage or visibility. It must both carry the table's key column name and have
            // DateTime as its data type, otherwise null is returned.
            return GetTableColumns(conn, table["XL3_TABLE_NAME"], true,
                    TableColumnTypes.Standard | TableColumnTypes.Kpi | TableColumnTypes.Measure | TableColumnTypes.Metric)
                    .Where(c => c["XL3_COLUMN_NAME"] == table["XL3_KEY_COLUMN"] && c["XL3_COLUMN_DATATYPE"] == @"DateTime")
                    .FirstOrDefault();
        }

        /// <summary>
        /// Delegates to the connection-only overload for every hierarchy in the model and keeps
        /// those of one table, in source order.
        /// </summary>
        public List<Dictionary<String, String>> GetTableHierarchies(Connection Conn, String TableName)
        {
            var results = new List<Dictionary<String, String>>();

            var hiers = GetTableHierarchies(Conn);

            foreach (var hier in hiers)
            {
                if (hier["XL3_TABLEHIER_TABLENAME"] == TableName)
                {
                    results.Add(hier);
                }
            }

            return results;
        }

        /// <summary>
        /// Unlike the list methods, this one throws MetadataException when no hierarchy matches
        /// both the table and the name. The first match wins if names repeat.
        /// </summary>
        public Dictionary<String, String> GetTableHierarchy(Connection Conn, String TableName, String Hierarchy)
        {
            var results = this.GetTableHierarchies(Conn).Where(col => (col["XL3_TABLEHIER_TABLENAME"] == TableName) && (col["XL3_TABLEHIER_NAME"] == Hierarchy)).FirstOrDefault();

            if (results == null)
            {
                throw new MetadataException(@"Could not find hierarchy " + TableName + @"-" + Hierarchy);
            }

            return results;
        }

        /// <summary>
        /// Propagates MetadataException from GetTableHierarchy, and throws KeyNotFoundException
        /// when Prop is not a key of the hierarchy row.
        /// </summary>
        public String GetTableHierarchyProp(Connection Conn, String TableName, String Hierarchy, String Prop)
        {
            return this.GetTableHierarchy(Conn, TableName, Hierarchy)[Prop];
        }

        /// <summary>
        /// Level rows are matched on both table and hierarchy name, because hierarchies in
        /// different tables may share a name.
        /// </summary>
        public List<Dictionary<String, String>> GetTableHierarchyLevels(Connection Conn, String TableName, String Hierarchy)
        {
            var results = new List<Dictionary<String, String>>();

            var lvls = GetTableHierarchyLevels(Conn);

            foreach (var lvl in lvls)
            {
                if (lvl["XL3_TABLEHIERLVL_TABLENAME"] == TableName && lvl["XL3_TABLEHIERLVL_HIERNAME"] == Hierarchy)
                {
                    results.Add(lvl);
                }
            }

            return results;
        }

        /// <summary>
        /// Throws MetadataException naming table, hierarchy and level when no row matches all
        /// three.
        /// </summary>
        public Dictionary<String, String> GetTableHierarchyLevel(Connection Conn, String TableName, String Hierarchy, String LevelName)
        {
            var results = this.GetTableHierarchyLevels(Conn).Where(col => (col["XL3_TABLEHIERLVL_TABLENAME"] == TableName) && (col["XL3_TABLEHIERLVL_HIERNAME"] == Hierarchy) && (col["XL3_TABLEHIERLVL_NAME"] == LevelName)).FirstOrDefault();

            if (results == null)
            {
                throw new MetadataException(@"Could not find level " + TableName + @"-" + Hierarchy + @"-" + LevelName);
            }

            return results;
        }

        public String GetTableHierarchyLevelProp(Connection Conn, String TableName, String Hierarchy, String LevelName, String Prop)
        {
            return this.GetTableHierarchyLevel(Conn, TableName, Hierarchy, LevelName)[Prop];
        }

        /// <summary>
        /// Reads one entity-set element into a table name, its entity type and its bi:EntitySet
        /// annotations. Name and EntityType must be present, because their Value is read without a
        /// null check.
        /// </summary>
        private static void ExtractTableMetadata(XmlElement setNode, out string tblName, out bool isHidden, out string queryName, out string caption, out string entityType)
        {
            entityType = setNode.Attributes[@"EntityType"].Value;
            tblName = setNode.Attributes[@"Name"].Value;
            isHidden = false;
            queryName = null;
            caption = null;

            // When several bi:EntitySet children exist, isHidden is taken from the last one.
            // queryName and caption keep the last value that any of them supplied.
            foreach (XmlElement annotationNode in setNode.ChildNodes)
            {
                if (annotationNode.Name == @"bi:EntitySet")
                {
                    // Any one of Hidden, Private or ShowAsVariationsOnly set to exactly "true"
                    // hides the table; other spellings such as "True" leave it visible.
                    isHidden =
                        annotationNode.Attributes[@"Hidden"] != null && annotationNode.Attributes[@"Hidden"].Value == @"true" ||
                        annotationNode.Attributes[@"Private"] != null && annotationNode.Attributes[@"Private"].Value == @"true" ||
                        annotationNode.Attributes[@"ShowAsVariationsOnly"] != null && annotationNode.Attributes[@"ShowAsVariationsOnly"].Value == @"true";

                    if (annotationNode.Attributes[@"ReferenceName"] != null)
                    {
                        queryName = annotationNode.Attributes[@"ReferenceName"].Value;
                    }

                    if (annotationNode.Attributes[@"Caption"] != null)
                    {
                        caption = annotationNode.Attributes[@"Caption"].Value;
                    }
                }
            }
        }

        /// <summary>
        /// Reads one entity property into name, kind and display metadata. Only bi:Property,
        /// bi:Measure and Documentation children are read; the defaults below are kept for anything
        /// these do not set.
        /// </summary>
        private static void ExtractColumnMetadata(XmlElement columnNode, out string name, out string queryName, out string caption, out bool isHidden, out TableColumnTypes type, out string formatString, out string orderBy, out string summary, out string longdesc, out string dataCategory, out TabularAggregateTypes? defaultAggregateFunction, out string formatByMeasure)
        {
            name = columnNode.Attributes[@"Name"].Value;
            queryName = null;
            caption = null;
            isHidden = false;
            type = TableColumnTypes.Standard;
            formatString = null;
            orderBy = null;
            summary = null;
            longdesc = null;
            dataCategory = null;
            defaultAggregateFunction = null;
            formatByMeasure = null;

            // Each matching child overwrites the outputs it carries, so a later annotation wins
            // over an earlier one. isHidden only ever switches to true.
            foreach (XmlElement annotationNode in columnNode.ChildNodes)
            {
                switch (annotationNode.Name)
                {
                    case @"bi:Property":
                    case @"bi:Measure":
                        // The element name decides the starting kind, and the checks further down
                        // may refine it to Kpi or to the row-number marker.
                        type = annotationNode.Name == @"bi:Measure" ? TableColumnTypes.Measure : TableColumnTypes.Standard;

                        if (annotationNode.Attributes[@"ReferenceName"] != null)
                        {
                            queryName = annotationNode.Attributes[@"ReferenceName"].Value;
                        }

                        if (annotationNode.Attributes[@"Caption"] != null)
                        {
                            caption = annotationNode.Attributes[@"Caption"].Value;
                        }

                        if (annotationNode.Attributes[@"Hidden"] != null && annotationNode.Attributes[@"Hidden"].Value == @"true")
                        {
                            isHidden = true;
                        }

                        if (annotationNode.Attributes[@"FormatString"] != null)
                        {
                            formatString = annotationNode.Attributes[@"FormatString"].Value;
                        }

                        if (annotationNode.Attributes["Contents"] != null)
                        {
                            dataCategory = annotationNode.Attributes["Contents"].Value;
                        }

                        if (annotationNode.Attributes[@"DefaultAggregateFunction"] != null)
                        {
                            string agg_func = annotationNode.Attributes[@"DefaultAggregateFunction"].Value;
                            // Matching is exact and case-sensitive. An unrecognised value leaves
                            // the current setting, which is null unless an earlier annotation set
                            // it.
                            switch (agg_func)
                            {
                                // "None" explicitly clears any aggregate an earlier annotation
                                // chose.
                                case "None":
                                    defaultAggregateFunction = null;
                                    break;
                                case "Sum":
                                    defaultAggregateFunction = TabularAggregateTypes.Sum;
                                    break;
                                case "Average":
                                    defaultAggregateFunction = TabularAggregateTypes.Average;
                                    break;
                                case "Count":
                                    // Count maps to CountA rather than a distinct count;
                                    // DistinctCount has its own case below.
                                    defaultAggregateFunction = TabularAggregateTypes.CountA;
                                    break;
                                case "Min":
                                    defaultAggregateFunction = TabularAggregateTypes.Minimum;
                                    break;
                                case "Max":
                                    defaultAggregateFunction = TabularAggregateTypes.Maximum;
                                    break;
                                case "DistinctCount":
                                    defaultAggregateFunction = TabularAggregateTypes.DistinctCount;
                                    break;
                            }
                        }

                        //this is only applicable to measures (ie not destined for XL3_TABLE_COLUMNS)
                        //it used to be that bi:OrderBy was applied directly to Measures, now
                        //there's the notion of Kpis which (confusingly) also have bi:OrderBy
                        //attached at the bi:Measure level
                        foreach (XmlElement orderByNode in annotationNode.ChildNodes)
                        {
                            // Only the first bi:OrderBy child is read, and within it the first
                            // bi:PropertyRef that has a Name.
                            if (orderByNode.Name == @"bi:OrderBy")
                            {
                                foreach (XmlElement propRefNode in orderByNode.ChildNodes)
                                {
                                    if (propRefNode.Name == @"bi:PropertyRef" && propRefNode.Attributes[@"Name"] != null)
                                    {
                                        orderBy = propRefNode.Attributes[@"Name"].Value;
                                        break;
                                    }
                                }
                                break;
                            }
                        }

                        // Contents and Stability must both equal RowNumber for the column to count
                        // as the row-number column.
                        if (type == TableColumnTypes.Standard)
                        {
                            //if row-number, hide it
                            if (annotationNode.Attributes[@"Contents"] != null && annotationNode.Attributes[@"Contents"].Value == @"RowNumber" && annotationNode.Attributes[@"Stability"] != null && annotationNode.Attributes[@"Stability"].Value == @"RowNumber")
                            {
                                // The complement of All shares no bit with All. The mask test in
                                // GetTableColumns can then accept such a kind only for a request
                                // that sets every bit outside All.
                                type = ~TableColumnTypes.All;
                            }
                        }
                        else if (type == TableColumnTypes.Measure)
                        {
                            // Scans the measure's children in document order for KPI and format-by
                            // markers.
                            foreach (XmlElement measureModifierNode in annotationNode.ChildNodes)
                            {
                                if (measureModifierNode.Name == @"bi:Kpi")
                                {
                                    // A bi:Kpi child reclassifies the measure and ends the scan,
                                    // so a bi:FormatBy after it is not read.
                                    type = TableColumnTypes.Kpi;
                                    break;
                                }
                                else if (measureModifierNode.Name == @"bi:FormatBy")
                                {
                                    // The first bi:PropertyRef under bi:FormatBy names the measure
                                    // that supplies the format; with no such child formatByMeasure
                                    // becomes null.
                                    var refNode = measureModifierNode.ChildNodes.OfType<XmlElement>().FirstOrDefault(inner => inner.Name == @"bi:PropertyRef");
                                    formatByMeasure = refNode?.GetAttribute("Name");
                                }
                            }
                        }
                        break;

                    case @"Documentation":
                        // Overwrites summary and longdesc with fresh values, so a second
                        // Documentation child replaces the first completely, even with nulls.
                        ReadDocumentationElement(annotationNode, out summary, out longdesc);
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Reads Summary and LongDescription text from a Documentation element; each stays null
        /// when its child is absent, and the last repeat wins.
        /// </summary>
        private static void ReadDocumentationElement(XmlElement documentationNode, out string summary, out string longdesc)
        {
            summary = null;
            longdesc = null;

            foreach (XmlElement node in documentationNode.ChildNodes)
            {
                switch (node.Name)
                {
                    case @"Summary":
                        summary = node.InnerText;
                        break;

                    case @"LongDescription":
                        longdesc = node.InnerText;
                        break;
                }
            }
        }

        /// <summary>
        /// Both values are null when the attribute is missing, instead of throwing.
        /// </summary>
        private static void ExtractHierarchyMetadata(XmlElement hierarchyNode, out string name, out string caption)
        {
            name = hierarchyNode.Attributes[@"Name"]?.Value;
            caption = hierarchyNode.Attributes[@"Caption"]?.Value;
        }

        /// <summary>
        /// Reads a level element into its name, caption and reference name, plus the column it is
        /// built on. Caption and ReferenceName come from attributes, and the column from the
        /// bi:Source/bi:PropertyRef child.
        /// </summary>
        private static void ExtractLevelMetadata(XmlElement levelNode, XmlNamespaceManager nsm, out string name, out string queryName, out string caption, out string columnName)
        {
            name = levelNode.Attributes[@"Name"]?.Value;
            queryName = null;
            caption = null;

            // Matching uses the qualified attribute name, so a prefixed Caption or ReferenceName
            // attribute is ignored.
            foreach (XmlAttribute attribute in levelNode.Attributes)
            {
                switch (attribute.Name)
                {
                    case @"Caption":
                        caption = attribute.Value;
                        break;

                    case @"ReferenceName":
                        queryName = attribute.Value;
                        break;

                    default:
                        break;
                }
            }

            // The query needs nsm to map bi, as CreateCsdlNamespaceManager does, and a level with
            // no source property throws a plain Exception.
            var sourceNode = levelNode.SelectSingleNode(@"bi:Source/bi:PropertyRef", nsm);

            if (sourceNode == null)
            {
                throw new Exception(@"Could not find property of level " + name);
            }

            //namespace mismatch
            var nameattr = sourceNode.Attributes[@"Name"] ?? sourceNode.Attributes[@"name"];

            // Name is tried before lowercase name, so the column comes from whichever spelling the
            // property reference uses.
            if (nameattr == null)
            {
                throw new Exception(@"Could not find Name in property of level " + name);
            }

            columnName = nameattr.Value;
        }

        /// <summary>
        /// Resolves the column behind an aggregate measure. Table plus column is preferred, and the
        /// hierarchy unique name is used only when either of those is empty.
        /// </summary>
        public Dictionary<string, string> GetColumnForTabularAggregateMeasure(Connection conn, TabularAggregateMeasure calc)
        {
            Dictionary<string, string> col = null;
            if ((!string.IsNullOrEmpty(calc.TableName)) && (!string.IsNullOrEmpty(calc.ColumnName)))
            {
                col = this.GetTableColumn(conn, calc.TableName, calc.ColumnName);
            }
            else if (!string.IsNullOrEmpty(calc.HierarchyUniqueName))
            {
                col = this.GetTableColumnForHierarchy(conn, calc.HierarchyUniqueName);
            }

            // Reached with null when neither identifier is set or the hierarchy has no matching
            // column, and both cases become ArgumentException.
            if (col == null)
            {
                throw new ArgumentException(@"Invalid TabularAggregateMeasure");
            }

            return col;
        }

        /// <summary>
        /// Builds an aggregate measure identified only by its hierarchy, leaving TableName and
        /// ColumnName null. It throws MetadataException when the hierarchy maps to no column.
        /// </summary>
        public TabularAggregateMeasure InitTabularAggregateMeasure(Connection conn, string hierarchy)
        {
            var col = this.GetTableColumnForHierarchy(conn, hierarchy);
            if (col == null)
            {
                throw new MetadataException("Could not find column for " + hierarchy);
            }

            return this.InitTabularAggregateMeasure(conn, col, null, null, hierarchy);
        }

        /// <summary>
        /// Builds an aggregate measure identified by table and column, leaving HierarchyUniqueName
        /// null.
        /// </summary>
        public TabularAggregateMeasure InitTabularAggregateMeasure(Connection conn, string table, string column)
        {
            var col = this.GetTableColumn(conn, table, column);
            return this.InitTabularAggregateMeasure(conn, col, table, column, null);
        }

        /// <summary>
        /// Shared builder: it picks the aggregate, makes the caption unique and derives UniqueName
        /// from it. Exactly the identifiers passed in are copied onto the result.
        /// </summary>
        private TabularAggregateMeasure InitTabularAggregateMeasure(Connection conn, Dictionary<string, string> col, string tableName, string columnName, string hierarchyName)
        {
            string caption = col["XL3_COLUMN_CAPTION"];
            string formatString = col["XL3_FORMAT_STRING"];

            // TryGetValue leaves defaultAggFunc null when the column row has no default aggregate
            // entry.
            col.TryGetValue("XL3_COLUMN_DEF_AGG_FUNC", out string defaultAggFunc);

            TabularAggregateTypes aggregate;
            if (defaultAggFunc != null)
            {
                aggregate = Enum.ParseEnum<TabularAggregateTypes>(defaultAggFunc);
            }
            else
            {
                // Without a stored default, numeric columns are summed and every other type is
                // counted, e.g. a text column gets CountA.
                aggregate = TalmeVio.Data.Properties.Column.GetDataType(col) == DataTypes.Numeric ? TabularAggregateTypes.Sum : TabularAggregateTypes.CountA;
            }

            // Check the column caption is unique, and if not, add the table caption to the column caption
            if (!IsColumnCaptionUnique(conn, caption))
            {
                // The caption is shared by another column, so it gets the owning table's caption
                // appended. Two "Amount" columns in tables captioned Sales and Budget become
                // "Amount (Sales)" and "Amount (Budget)".
                var tbl = GetTable(conn, col["XL3_TABLE_NAME"]);
                caption += " (" + tbl["XL3_TABLE_CAPTION"] + ")";
            }

            // UniqueName is built from the final caption, so a suffix added above also appears in
            // the member name.
            return new TabularAggregateMeasure
            {
                TableName = tableName,
                ColumnName = columnName,
                HierarchyUniqueName = hierarchyName,
                Aggregate = aggregate,
                Caption = caption,
                FormatString = formatString,
                UniqueName = this.FixMemberName(caption, GetCubeProp(conn, @"XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
            };
        }

        /// <summary>
        /// Checks the caption against every row GetColumns returns for the model, not only the
        /// columns of one table.
        /// </summary>
        private bool IsColumnCaptionUnique(Connection conn, string caption)
        {
            var cols = GetColumns(conn);

            // The column being named counts toward the threshold, so a caption found on two or
            // more rows is not unique.
            return !cols.HasAtLeast(c => c["XL3_COLUMN_CAPTION"] == caption, 2);
        }

        /// <summary>
        /// Maps a hierarchy to a column in two steps. The hierarchy's dimension caption must equal
        /// a table caption, and the hierarchy caption must equal a visible standard column caption
        /// in that table. Null is returned when either caption finds no match.
        /// </summary>
        public virtual Dictionary<string, string> GetTableColumnForHierarchy(Connection Conn, string HierarchyUniqueName)
        {
            var HierProps = this.GetHierProps(Conn, HierarchyUniqueName);
            var DimProps = this.GetDimProps(Conn, HierProps["DIMENSION_UNIQUE_NAME"]);

            string dimcap = DimProps["DIMENSION_CAPTION"];
            string hiercap = HierProps["HIERARCHY_CAPTION"];

            // Only MetadataException raised by the table and column lookups is turned into null.
            // Failures from GetHierProps or GetDimProps above propagate to the caller.
            try
            {
                var table = this.GetTables(Conn, false).FirstOrDefault(t => t["XL3_TABLE_CAPTION"] == dimcap);
                if (table == null)
                {
                    return null;
                }

                // The three-argument GetTableColumns call asks for visible standard columns only,
                // so a hidden column or a measure is never returned here.
                return this.GetTableColumns(Conn, table["XL3_TABLE_NAME"], false).FirstOrDefault(c => c["XL3_COLUMN_CAPTION"] == hiercap);
            }
            catch (MetadataException)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a level unique name to a table hierarchy level by chaining caption matches. The
        /// dimension caption selects the table, the hierarchy caption its hierarchy, and the level
        /// caption the level.
        /// </summary>
        public Dictionary<string, string> GetTableHierarchyLevelForLevel(Connection Conn, string LevelUniqueName)
        {
            var LvlProps = this.GetLevelProps(Conn, LevelUniqueName);

            // don't return measures
            if (LvlProps["HIERARCHY_UNIQUE_NAME"] == GetCubeProp(Conn, @"XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
            {
                return null;
            }

            // don't return all, or (none) levels
            if (int.Parse(LvlProps["LEVEL_TYPE"], CultureInfo.InvariantCulture) == 1)
            {
                return null;
            }

            var DimProps = this.GetDimProps(Conn, LvlProps["DIMENSION_UNIQUE_NAME"]);
            // Dimension and hierarchy properties are looked up only after the early returns, so
            // measure and excluded levels cost no further queries.
            var HierProps = this.GetHierProps(Conn, LvlProps["HIERARCHY_UNIQUE_NAME"]);

            string dimcap = DimProps["DIMENSION_CAPTION"];
            string hiercap = HierProps["HIERARCHY_CAPTION"];
            string lvlcap = LvlProps["LEVEL_CAPTION"];

            try
            {
                var table = this.GetTables(Conn, false).FirstOrDefault(t => t["XL3_TABLE_CAPTION"] == dimcap);
                if (table == null)
                {
                    return null;
                }

                // Hierarchy captions are compared only within the table picked by the dimension
                // caption.
                var hier = this.GetTableHierarchies(Conn, table["XL3_TABLE_NAME"]).FirstOrDefault(t => t["XL3_TABLEHIER_CAPTION"] == hiercap);
                if (hier == null)
                {
                    return null;
                }

                // The level is searched under the matched hierarchy's own table and name, and its
                // caption must equal the level caption exactly.
                return this.GetTableHierarchyLevels(Conn, hier["XL3_TABLEHIER_TABLENAME"], hier["XL3_TABLEHIER_NAME"]).FirstOrDefault(c => c["XL3_TABLEHIERLVL_CAPTION"] == lvlcap);
            }
            catch (MetadataException)
            {
                return null;
            }
        }

        /// <summary>
        /// Same filtering as GetTableHierarchyLevelForLevel, but the level caption is matched
        /// against a column caption, which fits attribute hierarchies whose single level is a
        /// column.
        /// </summary>
        public Dictionary<string, string> GetTableColumnForAttributeHierarchyLevel(Connection Conn, string LevelUniqueName)
        {
            var LvlProps = this.GetLevelProps(Conn, LevelUniqueName);

            // don't return measures
            if (LvlProps["HIERARCHY_UNIQUE_NAME"] == GetCubeProp(Conn, @"XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
            {
                return null;
            }

            // don't return all, or (none) levels
            if (int.Parse(LvlProps["LEVEL_TYPE"], CultureInfo.InvariantCulture) == 1)
            {
                return null;
            }

            var DimProps = this.GetDimProps(Conn, LvlProps["DIMENSION_UNIQUE_NAME"]);
            var HierProps = this.GetHierProps(Conn, LvlProps["HIERARCHY_UNIQUE_NAME"]);

            string dimcap = DimProps["DIMENSION_CAPTION"];
            string hiercap = HierProps["HIERARCHY_CAPTION"];
            string lvlcap = LvlProps["LEVEL_CAPTION"];

            try
            {
                var table = this.GetTables(Conn, false).FirstOrDefault(t => t["XL3_TABLE_CAPTION"] == dimcap);
                if (table == null)
                {
                    return null;
                }

                // Only visible standard columns of the table are searched, and the first caption
                // match wins.
                return this.GetTableColumns(Conn, table["XL3_TABLE_NAME"], false).FirstOrDefault(c => c["XL3_COLUMN_CAPTION"] == lvlcap);
            }
            catch (MetadataException)
            {
                return null;
            }
        }
    }
}
