/*
 * Sends writeback and relational table edits for a Lordanor connection, provides XML helpers, and
 * prepares drillthrough reports. ExecuteWriteback resolves each tuple member through schema
 * lookups to a dimension name and an integer key, groups instructions by dimension list and
 * allocation method, keeps the last value per coordinate, and sends one PUT to "Write/model" per
 * group. ExecuteRelationalUpdates runs one MERGE per update, then one MERGE for all deletes, then
 * one INSERT per insert instruction. ExecuteDrillthroughReader moves the relevant dimensions to
 * columns and measures to rows, then runs the report as a relational layout query.
 */
namespace TalmeVio.Data.Lordanor
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;
    using TalmeVio.Collections;
    using TalmeVio.Data.Access;
    using TalmeVio.Data.AnalysisServices;
    using TalmeVio.Data.Lordanor.Queries;
    using TalmeVio.Data.Relational;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Logging;
    using XmlAttribute = System.Xml.Serialization.XmlAttributeAttribute;

    public partial class LordanorDataAccessor : HttpJsonDataAccessorBase
    {
        /// <summary>
        /// Returns an empty string once every batch has been sent. Work happens in two passes: the
        /// first turns each instruction into a BatchedWritebackTuple inside a batch, and the second
        /// deduplicates each batch and sends it.
        /// </summary>
        public override string ExecuteWriteback(
            Connection Conn,
            IEnumerable<TalmeVio.Data.ValueTuple> Instructions,
            WritebackOptions options
        )
        {
            // Used below to pick the measure member out of each tuple, which decides how a
            // date-like value is converted.
            string measuresHierunq = this.GetCubeProp(Conn, "CALROTIA_MEASURES_HIERARCHY_UNIQUE_NAME");
            var batchedWritebacks = new Dictionary<string, BatchedWriteback>();
            bool writebackByName = GetConnectionSupportsProp(Conn, "CALROTIA_LORDANOR_WRITEBACK_BY_NAME");
            // Maps a dimension name to its time-based flag. Names come from DIMENSION_NAME, the
            // same property hierToDim returns, so the lookup at the batch stage can find them.
            // ToDictionary throws if two dimensions share a name.
            var dimTimeBasedDict = this.GetDimensions(Conn)
                .ToDictionary(
                    d => d["DIMENSION_NAME"],
                    d => TalmeVio.Data.Access.AccessorBase.SchemaStringToBool(d["LORDANOR_TIME_BASED"])
                );
            // Maps each hierarchy unique name to its dimension's name, so a tuple member can be
            // placed by dimension without another hierarchy lookup.
            var hierToDim = this.GetHierarchies(Conn).ToDictionary(h => h["HIERARCHY_UNIQUE_NAME"], h => GetDimProp(Conn, h["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME"));
            // Member names are gathered and sent only when writeback by name is supported and at
            // least one dimension is time-based. Otherwise names stays null and grouping uses
            // keys.
            bool hasTimeBasedDims = writebackByName && dimTimeBasedDict.Values.Any(b => b);
            foreach (TalmeVio.Data.ValueTuple inst in Instructions)
            {
                // Stays null when no tuple member belongs to the measures hierarchy, which skips
                // the date conversion below.
                Dictionary<string, string> measureMeta = null;
                var capMembers = new List<string>(inst.Tuple.Length);
                var refMembers = new List<int>(inst.Tuple.Length);
                List<string> names = hasTimeBasedDims ? new List<string>(inst.Tuple.Length) : null;
                foreach (string memberUniqueName in inst.Tuple)
                {
                    var memberProps = this.GetMemberProps(Conn, memberUniqueName);
                    string hierUniqueName = memberProps["HIERARCHY_UNIQUE_NAME"];
                    string hierDimName = hierToDim[hierUniqueName];
                    string memberKey = memberProps["MEMBER_KEY"];
                    capMembers.Add(hierDimName);
                    // Member keys must be integers in invariant format, or int.Parse throws and
                    // the whole writeback stops before anything is sent.
                    refMembers.Add(int.Parse(memberKey, CultureInfo.InvariantCulture));
                    names?.Add(memberProps["MEMBER_NAME"]);
                    // If more than one member comes from the measures hierarchy, the last one's
                    // properties are used.
                    if (hierUniqueName == measuresHierunq)
                    {
                        measureMeta = memberProps;
                    }
                }

                // Instructions with the same batch key share one batch and one request. The
                // dimension list of the first such instruction becomes the batch's Dimensions, and
                // each tuple's keys and names line up with it by position.
                string batchKey = BatchedWriteback.GetKey(capMembers, inst.AllocationMethod);
                if (!batchedWritebacks.TryGetValue(batchKey, out BatchedWriteback batch))
                {
                    batch = new BatchedWriteback()
                            {
                                Dimensions = capMembers,
                                AllocationMethod = inst.AllocationMethod,
                                Tuples = new List<BatchedWritebackTuple>()
                            };
                    batchedWritebacks[batchKey] = batch;
                }

                object newValue = inst.NewValue;
                // convert dates to datatype specific format for writebacks
                if (newValue is string s && measureMeta != null && DateTime.TryParse(s, this.CurrentCulture, DateTimeStyles.None, out DateTime date))
                {
                    // A string that parses as a date in the current culture is converted by the
                    // measure's type. Numeric measures get an OLE Automation day number, and date
                    // measures get an eight-digit yyyyMMdd string. Boolean and other measures keep
                    // the original string.
                    switch (GetMeasureDataType(measureMeta))
                    {
                        case DataTypes.Numeric:
                            // A string that reads as a number, such as "3.5", is not taken as a date.
                            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _) && !double.TryParse(s, NumberStyles.Float, this.CurrentCulture, out _))
                            {
                                newValue = date.ToOADate();
                            }
                            break;
                        case DataTypes.DateTime:
                            newValue = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                            break;
                    }
                }

                // An empty string is sent as null. Formattable values use the invariant culture,
                // so a double 3.5 becomes "3.5" even under a culture that writes "3,5". Other
                // objects use ToString, and null stays null.
                string newVal = newValue is string text && text.IsNullOrEmpty()
                                    ? null
                                    : (newValue as IFormattable)?.ToString(null, CultureInfo.InvariantCulture)
                                      ?? newValue?.ToString();
                batch.Tuples.Add(new BatchedWritebackTuple() { keys = refMembers, names = names, newValue = newVal });

            }

            foreach (var batch in batchedWritebacks.Values)
            {
                // Within a batch, tuples aimed at the same coordinates, compared by names when
                // time-based dimensions exist and by keys otherwise, collapse to the last one. For
                // example, values 10 then 20 at the same keys send only 20. Groups keep the order
                // of their first appearance.
                var groupedTuples = (
                    hasTimeBasedDims
                        ? batch.Tuples.GroupBy(
                                t => t.names,
                                new ArrayEqualityComparer<List<string>, string>()
                            )
                            .Select(g => g.Last())
                        : batch.Tuples.GroupBy(
                                t => t.keys,
                                new ArrayEqualityComparer<List<int>, int>()
                            )
                            .Select(g => g.Last())
                ).ToArray();
                // Runs after grouping, so tuples whose names differ only on non-time-based
                // dimensions stay separate even though those names are cleared here.
                if (hasTimeBasedDims)
                {
                    for (int dimIdx = 0; dimIdx < (batch.Dimensions?.Count ?? 0); dimIdx++)
                    {
                        // For non-time-based dimensions the name at that position is cleared, so
                        // only time-based positions carry a name and the rest rely on keys. This
                        // mutates the tuple objects held by the batch.
                        if (!dimTimeBasedDict[batch.Dimensions[dimIdx]])
                        {
                            foreach (BatchedWritebackTuple t in groupedTuples)
                            {
                                t.names[dimIdx] = null;
                            }
                        }
                    }
                }

                // Request body: model is the connection's cube, and dimensions and tuples share
                // one positional order.
                var data = new
                {
                    model = Conn.Cube.Value,
                    allocation = batch.AllocationMethod,
                    dimensions = batch.Dimensions,
                    tuples = groupedTuples
                };
                var req = new RequestConfiguration()
                          {
                              method = HttpMethod.Put,
                              data = data
                          };
                _logger.Verbose("Sending Write/model on {conn} with data {@data}", Conn, data);
                // The response is requested as object and not used. Each batch goes out as its own
                // PUT.
                this.JsonRequest<object>(Conn, "Write/model", req);
            }

            return "";
        }

        /// <summary>
        /// Reads the measure's DataType property. Both "int" and "float" map to Numeric. A missing
        /// property or any other value gives Other, which leaves writeback values unconverted.
        /// </summary>
        private static DataTypes GetMeasureDataType(
            Dictionary<string, string> measureMeta
        )
        {
            if (measureMeta.TryGetValue("DataType", out string type))
            {
                switch (type)
                {
                    case "int":
                        return DataTypes.Numeric;
                    case "float":
                        return DataTypes.Numeric;
                    case "date":
                        return DataTypes.DateTime;
                    case "bool":
                        return DataTypes.Boolean;
                }
            }

            return DataTypes.Other;
        }

        /// <summary>
        /// Statements run one at a time in this order: updates, then deletes, then inserts. The
        /// method returns true after the last one.
        /// </summary>
        public override bool ExecuteRelationalUpdates(ITableQuery query, List<TableDataEntryUpdateInstruction> batchUpdates, List<TableDataEntryDeleteInstruction> batchDeletes, List<TableDataEntryInsertInstruction> batchInserts, List<string> keyColumns, string tableName)
        {
            SqlQuery sqlQuery = query as SqlQuery;
            var gen = this.GetSqlGenerator();
            foreach (var u in batchUpdates)
            {
                StringBuilder sb = new StringBuilder();
                GenerateMergeStatement(keyColumns, tableName, gen, u.UpdateValues, u.AllColumns, sb);
                // Only UpdatedColumns are set from the source row, as in "A = src.A,B = src.B".
                // AllColumns only shapes the VALUES row and the src column list.
                sb.AppendLine($" WHEN MATCHED THEN UPDATE SET {u.UpdatedColumns.Select(c => c + " = src." + c).Join(",")}");
                sb.AppendLine(";");

                string mergeStatement = sb.ToString();
                this.ExecuteQueryRelational(sqlQuery.Connection, sqlQuery.Datasource, mergeStatement);
            }

            if (batchDeletes.Any())
            {
                StringBuilder sb = new StringBuilder();
                // All deletes share one MERGE whose source rows hold only key values, so each
                // KeyValues list must follow keyColumns order.
                GenerateMergeStatement(keyColumns, tableName, gen, batchDeletes.Select(d => d.KeyValues), keyColumns, sb);
                sb.AppendLine($" WHEN MATCHED THEN DELETE;");

                string mergeStatement = sb.ToString();
                this.ExecuteQueryRelational(sqlQuery.Connection, sqlQuery.Datasource, mergeStatement);
            }

            foreach (var i in batchInserts)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"INSERT INTO {tableName}({i.InsertedColumns.Join(",")})");
                // Each row becomes "select" followed by its escaped values, and rows are chained
                // with " union all ". The values must follow InsertedColumns order.
                sb.AppendLine(i.InsertedValues.Select(v => "select "+v.Select(val=>gen.EscapeValue(val)).Join(",")).Join(" union all "));

                string mergeStatement = sb.ToString();
                this.ExecuteQueryRelational(sqlQuery.Connection, sqlQuery.Datasource, mergeStatement);
            }
            return true;
        }

        /// <summary>
        /// Builds "MERGE INTO table as tgt USING (VALUES ...) as src(columns) ON tgt.k=src.k and
        /// ...". The caller appends the WHEN MATCHED clause and the terminating semicolon.
        /// </summary>
        private static void GenerateMergeStatement(List<string> keyColumns, string tableName, SqlGenerator gen, IEnumerable<List<object>> values, IEnumerable<string> columns, StringBuilder sb)
        {
            sb.AppendLine($"MERGE INTO {tableName} as tgt ");

            GenerateValuesExpression(gen, values, columns, sb);

            sb.AppendLine($" ON {keyColumns.Select(c=>"tgt."+c+"=src."+c).Join(" and ")}");
        }

        /// <summary>
        /// Every value passes through gen.EscapeValue, and each row's values must match the order
        /// of columns.
        /// </summary>
        private static void GenerateValuesExpression(SqlGenerator gen, IEnumerable<List<object>> values, IEnumerable<string> columns, StringBuilder sb)
        {
            sb.AppendLine($" USING (VALUES ");
            sb.AppendLine(values.Select(v => $"({v.Select(val => gen.EscapeValue(val)).Join(",")})").Join(","));
            sb.AppendLine($") as src({columns.Join(",")})");
        }
        /// <summary>
        /// Appends one slice entry for member v at position idx. The dimension caption "Measure" is
        /// reported as "Measures" with an empty member caption, while the member key is still sent
        /// as memberref.
        /// </summary>
        private void AddMemberToSlice(Connection Conn, List<object> vals, string v, int idx)
        {
            var props = this.GetMemberProps(Conn, v);
            var dim = this.GetDimProp(Conn, this.GetHierProp(Conn, props["HIERARCHY_UNIQUE_NAME"], "DIMENSION_UNIQUE_NAME"), "DIMENSION_CAPTION");
            var cap = props["MEMBER_CAPTION"];
            var key = props["MEMBER_KEY"];
            if (dim == "Measure")
            {
                dim = "Measures";
                cap = "";
            }

            vals.Add(new { memberindex = idx, dimension = dim, member = cap, memberref = key });
        }

        /// <summary>
        /// A non-empty XmlOverride is returned unchanged and skips serialization. Otherwise the
        /// output has no XML declaration, and the empty prefix mapping keeps the serializer's
        /// default namespace declarations out of the root element.
        /// </summary>
        internal static string ToXml<T>(T obj, bool prettyPrint = false)
        {
            if (obj is ICustomXmlSerializable s && !string.IsNullOrEmpty(s.XmlOverride))
            {
                return s.XmlOverride;
            }

            var serializer = new XmlSerializer(typeof(T));
            using (var writer = new StringWriter())
            {
                var settings = new XmlWriterSettings()
                               {
                                   OmitXmlDeclaration = true,
                                   Indent = prettyPrint,
                                   NewLineOnAttributes = false
                               };
                using (var xmlWriter = XmlWriter.Create(writer, settings))
                {
                    var ns = new XmlSerializerNamespaces();
                    ns.Add(string.Empty, string.Empty);
                    serializer.Serialize(xmlWriter, obj, ns);
                    return writer.ToString();
                }
            }
        }

        /// <summary>
        /// Reads with a serializer for T and casts the result to T.
        /// </summary>
        internal static T FromXml<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var sr = new StringReader(xml))
            {
                using (var xmlReader = XmlReader.Create(sr))
                {
                    var ns = new XmlSerializerNamespaces();
                    ns.Add(string.Empty, string.Empty);
                    return (T)serializer.Deserialize(xmlReader);
                }
            }
        }

        /// <summary>
        /// A Lordanor drillback is handed to ExecuteDrillback. Other drillthroughs rewrite the
        /// report in place and run it as a relational query.
        /// </summary>
        public override void ExecuteDrillthroughReader(Report Report, int? MaxRows, RowsetReaderHandler Handler)
        {
            if (Report.Drillthrough.DrillThroughType == ReportDefinition.Drillthrough.DrillThroughTypes.LordanorDrillback)
            {
                this.ExecuteDrillback(Report, Handler);
                return;
            }

            // Tracks dimension unique names already placed on columns, so each section dimension
            // is handled at most once.
            var firstRet = new HashSet<string>();
            foreach (var dim in Report.Axes[Axes.Columns].Dimensions)
            {
                firstRet.Add(dim.DimensionUniqueName);
            }
            // Pages and rows dimensions are copied into an array first, so the loop works on a
            // fixed list while Move rearranges the axes.
            var rho = Report.Axes[Axes.Pages].Dimensions.Union(Report.Axes[Axes.Rows].Dimensions).ToArray();
            foreach (var dim in rho)
            {
                dim.Move(Axes.Columns);
                firstRet.Add(dim.DimensionUniqueName);
            }
            // A section dimension not yet on columns brings its default hierarchy from the schema
            // onto columns.
            foreach (var dim in Report.Axes[Axes.Sections].Dimensions.ToArray())
            {
                if (firstRet.Contains(dim.DimensionUniqueName))
                    continue;
                // Get user selected hierarchy from schema and move to COLUMNS
                var hierUniqueName = GetDimProp(Report.Connection, dim.DimensionUniqueName, "DEFAULT_HIERARCHY");
                var hier = Report.FindDimension(hierUniqueName);
                firstRet.Add(dim.DimensionUniqueName);
                hier.Move(Axes.Columns);
            }
            var cols = Report.Axes[Axes.Columns].Dimensions.ToArray();
            for (var i = 0; i < cols.Length; ++i)
            {
                var col = cols[i];
                // Drops the all-members wildcard selection. A dimension left with no selections
                // gets the children of its level-0 member.
                col.MemberSelections.RemoveAll(sel => sel.Item.UniqueName == $"{col.UniqueName}.[*]");
                if (col.MemberSelections.Count == 0)
                {
                    var ms = new MemberSelection(this.InitLevel(Report.Connection, col.UniqueName, 0), MemberSelectionType.Children, 0);
                    col.MemberSelections.Add(ms);
                }
                foreach (var ms in col.MemberSelections)
                {
                    // Drillthrough is refused for any selected member whose MEMBER_TYPE parses to
                    // 4.
                    if (ms.Item is Member m && this.GetMemberProps(Report.Connection, m.UniqueName).TryGetValue("MEMBER_TYPE", out string memType) && int.TryParse(memType, NumberStyles.Integer, CultureInfo.InvariantCulture, out int memTypeInt) && memTypeInt == 4) // CALCULATED
                    {
                        throw new InvalidOperationException($"Cannot drillthrough on a calculated member \"{m.Caption}\" ({m.UniqueName})");
                    }
                    // Dimensions whose ROLE is not "group" in any letter case have every selection
                    // switched to Children.
                    if (GetDimProp(Report.Connection, col.DimensionUniqueName, "ROLE").ToLower() != "group") // not special
                    {
                        ms.SelectionType = MemberSelectionType.Children;
                    }
                }
            }
            // Measures go to rows, so the relational layout has one row per column-member
            // combination.
            Report.FindDimension(d => d.DimensionType == DimensionTypes.Measures)
                  .Move(Axes.Rows);

            Report.IncludeSessionCalculations = false;
            Report.LayoutType = Report.LayoutTypes.Relational;
            Report.Axes[Axes.Columns].NonEmpty = true;
            Report.LayoutOptions.ConvertRowMemberPropertiesToColumns = false;
            // Builds one converter pair per column dimension, in column order. A standard
            // dimension with a FirstDate property gets that property added and a second converter
            // that reads it as a DateTime. All other dimensions get two nulls.
            Report.LayoutOptions.RowMemberConvertors = Report.Axes[Axes.Columns].Dimensions.Select(dim =>
            {
                if (dim.DimensionType == DimensionTypes.Standard && this.GetMemberPropertiesByHierarchyForAllLevels(Report.Connection, dim.UniqueName, false, false).Any(p => p["PROPERTY_NAME"] == "FirstDate"))
                {
                    var propName = this.FixAttributeName("FirstDate", dim.UniqueName);
                    dim.MemberProperties.Add(new MemberProperty(dim.UniqueName, "FirstDate"));
                    return ((QueryToRowsetReaderConvertor.MemberConvertor)null,
                            new QueryToRowsetReaderConvertor.MemberConvertor()
                            {
                                DataType = DataTypes.DateTime,
                                TryConvert = mi => TryGetDateProp(mi, propName),
                            });
                }

                return ((QueryToRowsetReaderConvertor.MemberConvertor)null, (QueryToRowsetReaderConvertor.MemberConvertor)null);
            }).ToList();
            // Runs the rewritten report through the normal query reader, which streams rows to
            // Handler.
            this.ExecuteQueryReader(Report, Handler);
        }
    }
}
