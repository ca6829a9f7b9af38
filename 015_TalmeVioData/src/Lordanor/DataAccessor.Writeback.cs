/*
 * Sends user edits back to the data source and prepares drillthrough queries. Cube cell writes are
 * grouped into batches by their ordered dimension list and allocation method, then deduplicated,
 * and each batch goes out as one PUT to "Write/model". Relational table edits become SQL MERGE and
 * INSERT text that is built from escaped values and run one statement at a time. Drillthrough
 * first moves every relevant dimension onto the column axis and the measures onto rows, then runs
 * the ordinary query reader. Small XmlSerializer helpers round-trip objects to XML without a
 * declaration or namespace attributes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Net.Http;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using static TalmeVio.StringExtensions;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Collections;
using TalmeVio.Data.Relational;
using System.Data;
using System.Globalization;
using System.Web;
using TalmeVio.Data.Lordanor.Queries;
using System.Xml.Serialization;
using System.Xml;
using System.IO;

namespace TalmeVio.Data.Lordanor
{
    public partial class DataAccessor : HttpJsonDataAccessorBase, IRelationalAccessor
    {
        public override string ExecuteWriteback(Connection Conn, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
        {
            var dsMeasureHierarchyUniqueName = GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

            var batchedWrites = new Dictionary<string, BatchedWriteback>();

            // When member names are sent, it is only because the connection supports it and at
            // least one dimension is time-based; otherwise integer member keys alone identify each
            // cell.
            bool supportsNames = GetConnectionSupportsProp(Conn, "XL3_LORDANOR_WRITEBACK_BY_NAME");

            // Maps each dimension name to its time-based flag, and each hierarchy to its dimension
            // name. ToDictionary throws if the schema reports a name twice.
            var dimNameToSpecialDim = GetDimensions(Conn).ToDictionary(d => d["DIMENSION_NAME"], d => SchemaStringToBool(d["LORDANOR_TIME_BASED"]));
            var hierarchyToDimName = GetHierarchies(Conn).ToDictionary(h => h["HIERARCHY_UNIQUE_NAME"], h => GetDimProp(Conn, h["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME"));

            bool useNamesNotKeys = supportsNames && dimNameToSpecialDim.Values.Any(b => b);

            foreach (var set in Instructions)
            {
                Dictionary<string, string> measureMeta = null;
                int cellValueTupleCount = set.Tuple.Length;
                var dimClause = new List<string>(cellValueTupleCount);
                var keys = new List<int>(cellValueTupleCount);
                var names = useNamesNotKeys ? new List<string>(cellValueTupleCount) : null;

                foreach (var item in set.Tuple)
                {
                    // Each tuple member adds one entry, in tuple order, to the dimension, key and
                    // (optional) name lists, so position i lines up across all three.
                    Dictionary<string, string> memberProps = GetMemberProps(Conn, item);

                    string hiervalue = memberProps["HIERARCHY_UNIQUE_NAME"];
                    // Throws KeyNotFoundException if the member's hierarchy was not in the schema
                    // list loaded above.
                    var dimValue = hierarchyToDimName[hiervalue];

                    string keyvalue = memberProps["MEMBER_KEY"];

                    dimClause.Add(dimValue);
                    // Member keys must parse as invariant-culture integers; a non-numeric key
                    // throws FormatException and aborts the whole writeback before anything is
                    // sent.
                    keys.Add(int.Parse(keyvalue, CultureInfo.InvariantCulture));
                    names?.Add(memberProps["MEMBER_NAME"]);

                    // The measure member's properties are kept so its data type can steer date
                    // formatting below; if no measure is in the tuple, no date conversion happens.
                    if (hiervalue == dsMeasureHierarchyUniqueName)
                    {
                        measureMeta = memberProps;
                    }
                }

                // Tuples that share both the same ordered dimension list and allocation method end
                // up in one batch and one request.
                var batchKey = BatchedWriteback.GetKey(dimClause, set.AllocationMethod);
                BatchedWriteback batchedWrite = null;
                if (!batchedWrites.TryGetValue(batchKey, out batchedWrite))
                {
                    batchedWrite = new BatchedWriteback
                    {
                        Dimensions = dimClause,
                        AllocationMethod = set.AllocationMethod,
                        Tuples = new List<BatchedWritebackTuple>()
                    };
                    batchedWrites[batchKey] = batchedWrite;
                }

                var newValue = set.NewValue;
                //Catch any dates, and format depending on measure data type
                if (newValue is string dtString && measureMeta != null
                    && DateTime.TryParse(dtString, CurrentCulture, DateTimeStyles.None, out var dt))
                {
                    switch (GetMeasureDataType(measureMeta))
                    {
                        case DataTypes.Numeric:
                            newValue = dt.ToOADate();
                            break;
                        case DataTypes.Time:
                            newValue = dt.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                            break;
                    }
                }

                string newValueString = null;
                // An empty string is sent as null instead of "".
                if (newValue is string ns && ns.IsNullOrEmpty())
                {
                    newValueString = null;
                }
                else
                {
                    // Formattable values use the invariant culture, so a double 1.5 is sent as
                    // "1.5" even under a culture that writes "1,5".
                    newValueString = newValue is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : newValue?.ToString();
                }

                batchedWrite.Tuples.Add(
                    new BatchedWritebackTuple { keys = keys, names = names, newValue = newValueString });

            }

            foreach (var batchedWrite in batchedWrites.Values)
            {
                BatchedWritebackTuple[] deDupedTuples;
                if (useNamesNotKeys)
                {
                    // Within a batch, tuples that the comparer treats as equal collapse to the
                    // last one added, so a later instruction for the same cell replaces an earlier
                    // one. Grouping is by names when names are used, otherwise by keys.
                    deDupedTuples = batchedWrite.Tuples.GroupBy(t => t.names, new ArrayEqualityComparer<List<string>, string>()).Select(g => g.Last()).ToArray();
                }
                else
                {
                    deDupedTuples = batchedWrite.Tuples.GroupBy(t => t.keys, new ArrayEqualityComparer<List<int>, int>()).Select(g => g.Last()).ToArray();
                }


                // Nulling runs after deduplication on purpose: done first, cells differing only in
                // a non-time dimension would share a name list and be merged wrongly. The keys
                // still tell those cells apart.
                if (useNamesNotKeys)
                {
                    //Pass nulls in place of ALLMEMBER ROOTS
                    for (int i = 0; i < batchedWrite.Dimensions.Count; i++)
                    {
                        // Only time-based dimensions keep their member names; every other position
                        // gets null in every tuple of the batch.
                        if (!dimNameToSpecialDim[batchedWrite.Dimensions[i]])
                        {
                            foreach (var t in deDupedTuples)
                            {
                                t.names[i] = null;
                            }
                        }
                    }
                }
                // The request body carries the cube, the allocation method, the ordered dimension
                // names and the deduplicated tuples; each tuple's key and name lists follow that
                // dimension order.
                var instr = new
                {
                    Cube = Conn.Cube.Value,
                    AllocationMethod = batchedWrite.AllocationMethod,
                    Dimensions = batchedWrite.Dimensions,
                    Tuples = deDupedTuples
                };

                var d = new RequestConfiguration { method = HttpMethod.Put, data = instr };
                _logger.Verbose("Sending Write/model on {conn} with data {@data}", Conn, instr);
                // One request per batch, sent in dictionary enumeration order; if one fails,
                // batches after it are not sent.
                var response = JsonRequest<object>(Conn, "Write/model", d);
            }

            return "";
        }

        /// <summary>
        /// Maps the measure's "DataType" property: int and float give Numeric, date gives Time,
        /// bool gives Flag. A missing or unrecognised value falls back to String, which leaves date
        /// strings unchanged in the caller.
        /// </summary>
        private static DataTypes GetMeasureDataType(Dictionary<string, string> measureMeta)
        {
            string dtString;
            if (measureMeta.TryGetValue("DataType", out dtString))
            {
                switch (dtString)
                {
                    case "int":
                        return DataTypes.Numeric;
                    case "float":
                        return DataTypes.Numeric;
                    case "date":
                        return DataTypes.Time;
                    case "bool":
                        return DataTypes.Flag;
                    default:
                        break;
                }
            }
            return DataTypes.String;
        }

        public override bool ExecuteRelationalUpdates(ITableQuery query, List<TableDataEntryUpdateInstruction> batchUpdates, List<TableDataEntryDeleteInstruction> batchDeletes, List<TableDataEntryInsertInstruction> batchInserts, List<string> keyColumns, string tableName)
        {
            var _query = query as SqlQuery;
            var gen = GetSqlGenerator();


            // Each update instruction becomes its own MERGE. Source rows are matched to target
            // rows on the key columns, and only the listed updated columns are copied, e.g.
            // UpdatedColumns [Amount, Note] gives "Amount = src.Amount,Note = src.Note".
            foreach (var up in batchUpdates)
            {
                var sb = new StringBuilder();
                GenerateMergeStatement(keyColumns, tableName, gen, (List<List<object>>)up.UpdateValues, up.AllColumns, sb);
                sb.AppendLine(" WHEN MATCHED THEN UPDATE SET " + up.UpdatedColumns.Select(c => c + " = src." + c).Join(","));
                sb.AppendLine(";");
                string q = sb.ToString();
                ExecuteQueryRelational(_query.Connection, _query.Datasource, q);
            }

            // All deletes go in a single MERGE whose source rows hold only key values, in
            // keyColumns order; matched target rows are deleted.
            if (batchDeletes.Any())
            {
                var sb = new StringBuilder();
                GenerateMergeStatement(keyColumns, tableName, gen, batchDeletes.Select(d => (List<object>)d.KeyValues), keyColumns, sb);
                sb.AppendLine(" WHEN MATCHED THEN DELETE;");
                string q = sb.ToString();
                ExecuteQueryRelational(_query.Connection, _query.Datasource, q);
            }

            // Each insert instruction becomes one INSERT ... SELECT; rows are joined with "union
            // all", e.g. two rows give "select v1,v2 union all select v3,v4", with each value
            // passed through EscapeValue.
            foreach (var ins in batchInserts)
            {
                var sb = new StringBuilder();
                sb.AppendLine("INSERT INTO " + tableName + "(" + ins.InsertedColumns.Join(",") + ")");
                sb.AppendLine(((List< List<object>>)ins.InsertedValues).Select(v => "select " + v.Select(val => gen.EscapeValue(val)).Join(",")).Join(" union all "));
                string q = sb.ToString();
                ExecuteQueryRelational(_query.Connection, _query.Datasource, q);
            }

            return true;
        }

        /// <summary>
        /// Writes "MERGE INTO table as tgt", the USING source and an ON clause that ANDs key
        /// equalities, e.g. keys [Id, Year] give "tgt.Id=src.Id and tgt.Year=src.Year". Callers
        /// must append the WHEN clause and the closing ";".
        /// </summary>
        private static void GenerateMergeStatement(List<string> keyColumns, string tableName, SqlGenerator gen, IEnumerable<List<object>> values, IEnumerable<string> columns, StringBuilder sb)
        {
            sb.AppendLine("MERGE INTO " + tableName + " as tgt ");
            GenerateValuesExpression(gen, values, columns, sb);
            sb.AppendLine(" ON " + keyColumns.Select(c => "tgt." + c + "=src." + c).Join(" and "));
        }

        /// <summary>
        /// Each value list becomes one parenthesised row of escaped values; the values in each row
        /// must follow the same order as the columns used to name src.
        /// </summary>
        private static void GenerateValuesExpression(SqlGenerator gen, IEnumerable<List<object>> values, IEnumerable<string> columns, StringBuilder sb)
        {
            sb.AppendLine(" USING (VALUES ");
            sb.AppendLine(values.Select(v => "(" + v.Select(val => gen.EscapeValue(val)).Join(",") + ")").Join(","));
            sb.AppendLine(") as src(" + columns.Join(",") + ")");
        }

        /// <summary>
        /// Appends the member's index, dimension caption, member caption and key to the slice list.
        /// A dimension captioned "Measure" is reported as "Measures" with an empty name, so it is
        /// identified by key alone.
        /// </summary>
        private void AddMemberToSlice(Connection Conn, List<object> vals, string v, int idx)
        {
            var members = GetMemberProps(Conn, v);

            var dimension = GetDimProp(Conn, GetHierProp(Conn, members["HIERARCHY_UNIQUE_NAME"], "DIMENSION_UNIQUE_NAME"), "DIMENSION_CAPTION");
            var caption = members["MEMBER_CAPTION"];
            var key = members["MEMBER_KEY"];

            if (dimension == "Measure")
            {
                dimension = "Measures";
                caption = "";
            }

            vals.Add(new { idx, dim = dimension, name = caption, key });
        }

        /// <summary>
        /// A non-empty XmlOverride on an ICustomXmlSerializable is returned as-is and the
        /// serializer is skipped.
        /// </summary>
        internal static string ToXml<T>(T obj, bool prettyPrint = false)
        {
            if (obj is ICustomXmlSerializable custom && !custom.XmlOverride.IsNullOrEmpty())
            {
                return custom.XmlOverride;
            }

            var xmls = new XmlSerializer(typeof(T));
            using (var sw = new StringWriter())
            {
                var xws = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = prettyPrint, NewLineOnAttributes = false };
                using (var writer = XmlWriter.Create(sw, xws))
                {
                    // Mapping the empty prefix to the empty namespace stops XmlSerializer from
                    // adding the default xsi and xsd namespace declarations to the root element.
                    var ns = new XmlSerializerNamespaces();
                    ns.Add("", "");

                    xmls.Serialize(writer, obj, ns);
                    return sw.ToString();
                }
            }
        }

        /// <summary>
        /// Deserialises text produced by ToXml back into T through XmlSerializer.
        /// </summary>
        internal static T FromXml<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));

            using (StringReader sr = new StringReader(xml))
            using (XmlReader reader = XmlReader.Create(sr))
            {
                var ns = new XmlSerializerNamespaces();
                ns.Add("", "");

                return (T)serializer.Deserialize(reader);
            }
        }


        public override void ExecuteDrillthroughReader(Report Report, int? MaxRows, RowsetReaderHandler Handler)
        {
            // Drillback reports take a separate path and skip every axis change below.
            if (Report.Drillthrough.DrillThroughType == Drillthrough.DrillThroughTypes.Drillback)
            {
                ExecuteDrillback(Report, Handler);
                return;
            }

            HashSet<string> seenAxes = new HashSet<string>();
            foreach (var d in Report.Axes[Axes.Columns].Dimensions)
            {
                seenAxes.Add(d.DimensionUniqueName);
            }
            // Row and page dimensions all move to columns. ToArray takes a snapshot first, because
            // Move changes the axis collections during the loop.
            foreach (var d in (Report.Axes[Axes.Rows].Dimensions.Union(Report.Axes[Axes.Pages].Dimensions)).ToArray())
            {
                d.Move(Axes.Columns);
                seenAxes.Add(d.DimensionUniqueName);
            }

            // Session dimensions not already on an axis bring in their default hierarchy on
            // columns. Both the seen-set and the check use the dimension unique name, so each
            // dimension is added at most once.
            foreach (var d in Report.Axes[Axes.Session].Dimensions.ToArray())
            {
                if (!seenAxes.Contains(d.DimensionUniqueName))
                {
                    var defaultHierarchyUn = GetDimProp(Report.Connection, d.DimensionUniqueName, "DEFAULT_HIERARCHY");
                    var dim = Report.FindDimension(defaultHierarchyUn);
                    seenAxes.Add(d.DimensionUniqueName);
                    dim.Move(Axes.Columns);
                }
            }

            foreach (var d in Report.Axes[Axes.Columns].Dimensions.ToArray())
            {
                // Selections of the form "<dimension>.[*]" are dropped; a dimension left with none
                // gets the children of level 0 as its selection.
                d.MemberSelections.RemoveAll(sel => ((OlapObject)sel.Item).UniqueName == d.UniqueName + ".[*]");

                if (d.MemberSelections.Count == 0)
                {
                    var set = new MemberSelection(InitLevel(Report.Connection, d.UniqueName, 0), MemberSelectionType.Children);

                    d.MemberSelections.Add(set);
                }

                foreach (var sel in d.MemberSelections)
                {
                    if (sel.Item is Member mem)
                    {
                        var props = GetMemberProps(Report.Connection, mem.UniqueName);
                        // A selected member whose MEMBER_TYPE equals the formula type is a
                        // calculated member, and it stops the drillthrough with an
                        // InvalidOperationException.
                        if (props.TryGetValue("MEMBER_TYPE", out var memTypeString) && int.TryParse(memTypeString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var memType) && memType == (int)OLAP.MDXOpcodes.MDXParser.MD_MBRTYPE.MDMBR_TYPE_FORMULA)
                        {
                            throw new InvalidOperationException("Cannot drillthrough on a calculated member \"" + mem.Caption + "\" (" + mem.UniqueName + ")");
                        }
                    }

                    // Dimensions whose ROLE is not "group" (compared case-insensitively) get their
                    // selections switched to Children; group dimensions keep their selection
                    // types.
                    if (GetDimProp(Report.Connection, d.DimensionUniqueName, "ROLE").ToLower() != "group")
                        sel.SelectionType = MemberSelectionType.Children;
                }
            }

            // Measures go to rows, while all the other dimensions sit on columns, and empty column
            // tuples are removed.
            var measuresDim = Report.FindDimension(d => d.DimensionType == DimensionTypes.Measures);
            measuresDim.Move(Axes.Rows);

            Report.IncludeSessionCalculations = false;
            Report.LayoutType = Report.LayoutTypes.Default;
            Report.Axes[Axes.Columns].NonEmpty = true;
            Report.LayoutOptions.ConvertRowMemberPropertiesToColumns = false;

            // Select is lazy: the date-property lookups and MemberProperties additions below
            // happen when ToList runs, which is before the query executes.
            var rowToColTuple = Report.Axes[Axes.Columns].Dimensions.Select(dim =>
            {
                if (dim.DimensionType == DimensionTypes.Date)
                {
                    var dimProps = GetMemberPropertiesByHierarchyForAllLevels(Report.Connection, dim.UniqueName, false);
                    // A date dimension that exposes a "FirstDate" property gets that property
                    // added to the query, and a Time convertor that reads it. Every other
                    // dimension gets a pair of nulls, so the list stays aligned with the column
                    // dimensions.
                    if (dimProps.Any(p => p["PROPERTY_NAME"] == "FirstDate"))
                    {
                        var propName = FixAttributeName("FirstDate", dim.UniqueName);
                        dim.MemberProperties.Add(new MemberProperty(dim.UniqueName, "FirstDate"));
                        return (null, new QueryToRowsetReaderConvertor.MemberConvertor
                        {
                            DataType = DataTypes.Time,
                            TryConvert = mi => TryConvertFirstDateProperty(mi, propName)
                        });
                    }
                }

                return ((QueryToRowsetReaderConvertor.MemberConvertor)null, (QueryToRowsetReaderConvertor.MemberConvertor)null);
            });
            Report.LayoutOptions.RowMemberConvertors = rowToColTuple.ToList();

            ExecuteQueryReader(Report, Handler);
        }
    }
}
