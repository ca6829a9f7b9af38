/*
 * Adapts the shared XMLA/ADOMD accessor to a Jedox server by correcting requests before they are
 * sent and repairing results afterwards. Schema requests have their restrictions rewritten, fall
 * back to a built-in measure lookup when the server call fails, and are then post-processed for
 * child counts and levels. The metadata overrides drop unusable levels, fix hierarchy ordinals and
 * detach measure members from parents. Child members are fetched with an MDX query built from a
 * report, and member search runs on the client. Every query runs through one shared unique-name
 * fixer, which is called before execution and also creates the readers for responses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using PropertyCollection = TalmeVio.Data.Access.PropertyCollection;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.XmlaDataAccessors.Jedox
{
    public class JedoxDataAccessor : AdomdDataAccessor
    {
        /// <summary>
        /// Created once per accessor and shared by ExecuteQueryReader, which calls BeforeExecute
        /// before each query, and by CreateQueryReader, which builds every response reader, so all
        /// queries pass through this one instance.
        /// </summary>
        private QueryReaderUniqueNameFixer _queryFixer;

        public JedoxDataAccessor(CultureInfo currentCulture, IXmlaProviderFactory factory)
            : base(currentCulture, factory)
        {
            _queryFixer = new QueryReaderUniqueNameFixer();
        }

        /// <summary>
        /// When TryConvertRestrictions declines the request, the base class handles it and none of
        /// the conversions or fixes below run. Otherwise the order is fixed: rewrite the
        /// restrictions, query the server, fall back on failure, then repair the result.
        /// </summary>
        protected override DataSet GetSchemaDataSet(Connection conn, IXmlaConnection connection, Guid Schema, object[] Restrictions)
        {
            string command;
            IXmlaRestrictionCollection restrictions;

            if (!TryConvertRestrictions(Schema, Restrictions, out command, out restrictions))
            {
                return base.GetSchemaDataSet(conn, connection, Schema, Restrictions);
            }

            restrictions = ConvertRestrictions(conn, Schema, restrictions);

            DataSet ds;

            try
            {
                ds = connection.GetSchemaDataSet(command, restrictions);
            }
            catch
            {
                // The bare throw rethrows the server's original exception with its stack when no
                // fallback applies.
                if (!TryGetFailedSchemaDataSet(conn, Schema, restrictions, out ds))
                {
                    throw;
                }
            }

            // Runs for both the server result and the fallback dataset.
            FixMetadataDataSet(conn, Schema, restrictions, ds);

            return ds;
        }

        /// <summary>
        /// Only for Members requests that carry both LEVEL_NUMBER and HIERARCHY_UNIQUE_NAME, the
        /// collection is rebuilt in the same order with each LEVEL_NUMBER replaced by the matching
        /// LEVEL_UNIQUE_NAME. For example, LEVEL_NUMBER 2 on hierarchy H becomes the
        /// LEVEL_UNIQUE_NAME of H's level whose LEVEL_NUMBER reads as 2. In every other case the
        /// input collection is returned unchanged.
        /// </summary>
        private IXmlaRestrictionCollection ConvertRestrictions(Connection conn, Guid Schema, IXmlaRestrictionCollection restrictions)
        {
            if (Schema == Schemas.Members)
            {
                if (restrictions.Any(r => r.Name == "LEVEL_NUMBER"))
                {
                    bool doConversion = false;
                    IXmlaRestrictionCollection newRestrictions = _factory.CreateRestrictionCollection();

                    IXmlaRestriction un = restrictions.FirstOrDefault(r => r.Name == "HIERARCHY_UNIQUE_NAME");

                    if (un != null)
                    {
                        string hierUn = (string)un.Value;

                        foreach (IXmlaRestriction r in restrictions)
                        {
                            if (r.Name == "LEVEL_NUMBER")
                            {
                                // The restriction value must be a boxed int here, or the cast
                                // throws.
                                int lvlno = (int)r.Value;

                                // LEVEL_NUMBER is parsed with the invariant culture. First throws
                                // when the hierarchy has no level with that number, and the
                                // exception leaves GetSchemaDataSet before the server is queried.
                                Dictionary<string, string> level = GetHierLevels(conn, hierUn).First(l => int.Parse(l["LEVEL_NUMBER"], CultureInfo.InvariantCulture) == lvlno);

                                newRestrictions.Add(_factory.CreateRestriction("LEVEL_UNIQUE_NAME", level["LEVEL_UNIQUE_NAME"]));

                                doConversion = true;
                            }
                            else
                            {
                                newRestrictions.Add(_factory.CreateRestriction(r.Name, r.Value));
                            }
                        }

                        if (doConversion)
                        {
                            return newRestrictions;
                        }
                    }
                }
            }

            return restrictions;
        }

        /// <summary>
        /// Only a Members request that looks up a member by unique name without TREE_OP qualifies
        /// for the fallback. Any other failed request returns false, so the caller rethrows.
        /// </summary>
        private bool TryGetFailedSchemaDataSet(Connection conn, Guid Schema, IXmlaRestrictionCollection restrictions, out DataSet ds)
        {
            if (Schema == Schemas.Members)
            {
                IXmlaRestriction memberUNrestriction = restrictions.FirstOrDefault(r => r.Name == "MEMBER_UNIQUE_NAME");
                IXmlaRestriction treeOpRestriction = restrictions.FirstOrDefault(r => r.Name == "TREE_OP");

                if (memberUNrestriction != null && treeOpRestriction == null)
                {
                    string un = (string)memberUNrestriction.Value;

                    return TryGetMeasureMember(conn, un, out ds);
                }
            }

            ds = null;

            return false;
        }

        /// <summary>
        /// Succeeds only when the name belongs to a measure. The row is built from the default
        /// member of the measures hierarchy, so it has the usual member columns and values.
        /// Caption, unique name, name and child cardinality are then overwritten with the measure's
        /// own values. Unknown names return false with a null dataset.
        /// </summary>
        private bool TryGetMeasureMember(Connection conn, string un, out DataSet ds)
        {
            Dictionary<string, string> measure = GetMeasures(conn).FirstOrDefault(meas => meas["MEASURE_UNIQUE_NAME"] == un);

            if (measure != null)
            {
                // The measures hierarchy name is read from the cube property
                // XL3_MEASURES_HIERARCHY_UNIQUE_NAME, the same source used by IsMeasuresMember and
                // the metadata fixes.
                string measHier = GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

                string defMem = GetHierProp(conn, measHier, "DEFAULT_MEMBER");

                Dictionary<string, string> defMemProps = GetMemberProps(conn, defMem);

                List<Dictionary<string, string>> members = new List<Dictionary<string, string>>();
                members.Add(defMemProps);

                ds = members.ToDataSet();

                // The single dictionary added above is read back as the first row of the first
                // table.
                DataTable dt = ds.Tables[0];

                DataRow dr = dt.Rows[0];

                foreach (DataColumn col in dt.Columns)
                {
                    string str = null;

                    switch (col.ColumnName)
                    {
                        case "MEMBER_CAPTION":
                            str = measure["MEASURE_CAPTION"];
                            break;

                        case "MEMBER_UNIQUE_NAME":
                            str = measure["MEASURE_UNIQUE_NAME"];
                            break;

                        case "MEMBER_NAME":
                            str = measure["MEASURE_NAME"];
                            break;

                        case "CHILDREN_CARDINALITY":
                            str = measure["CHILDREN_CARDINALITY"];
                            break;
                    }

                    // Columns outside the switch keep the default member's values.
                    if (str != null)
                    {
                        dr[col.ColumnName] = str;
                    }
                }

                return true;
            }

            ds = null;
            return false;
        }

        /// <summary>
        /// Returns at once for a null dataset, one without tables, or an empty first table. Members
        /// results get measure child counts, Measures results gain a CHILDREN_CARDINALITY column
        /// computed by a query, and Levels results are narrowed to a requested LEVEL_UNIQUE_NAME.
        /// </summary>
        private void FixMetadataDataSet(Connection conn, Guid Schema, IXmlaRestrictionCollection restrictions, DataSet ds)
        {
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return;
            }

            if (Schema == Schemas.Members)
            {
                IXmlaRestriction hierarchy = restrictions.FirstOrDefault(r => r.Name == "HIERARCHY_UNIQUE_NAME");
                IXmlaRestriction level = restrictions.FirstOrDefault(r => r.Name == "LEVEL_UNIQUE_NAME");

                if (hierarchy != null && level != null)
                {
                    bool lookInMeasures = ((string)hierarchy.Value == GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"));
                }

                // Only the first row decides whether the result is a list of measures. When it is,
                // every row that matches a measure is corrected.
                List<Dictionary<string, string>> measures = GetMeasures(conn);

                string firstUn = ds.Tables[0].Rows[0]["MEMBER_UNIQUE_NAME"] as string;

                if (measures.Any(m => m["MEASURE_UNIQUE_NAME"] == firstUn))
                {
                    FixMeasureMemberChildCounts(conn, ds, measures);
                }
            }
            else if (Schema == Schemas.Measures)
            {
                AddMeasureChildCounts(conn, ds);
            }
            else if (Schema == Schemas.Levels)
            {
                IXmlaRestriction level = restrictions.FirstOrDefault(r => r.Name == "LEVEL_UNIQUE_NAME");

                if (level != null)
                {
                    string lvl = (string)level.Value;

                    // Applies only when the request named one level; otherwise every returned
                    // level is kept.
                    RemoveUnwantedLevels(ds, lvl);
                }
            }
        }

        /// <summary>
        /// Keeps only rows whose LEVEL_UNIQUE_NAME equals lvl. The loop runs backwards because
        /// Delete removes rows in the Added state from the collection, which would shift the
        /// indexes still to be visited in a forward loop.
        /// </summary>
        private static void RemoveUnwantedLevels(DataSet ds, string lvl)
        {
            DataTable dt = ds.Tables[0];

            for (int r = dt.Rows.Count - 1; r >= 0; --r)
            {
                DataRow row = dt.Rows[r];
                if ((string)row["LEVEL_UNIQUE_NAME"] != lvl)
                {
                    row.Delete();
                }
            }
        }

        private void AddMissingMeasures(Connection conn, DataSet ds)
        {
            List<Dictionary<string, string>> measures = GetMeasures(conn);

            Dictionary<string, string> measLevel = GetHierLevels(conn, GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME")).First(l => int.Parse(l["LEVEL_NUMBER"]) == 0);

            DataTable dt = ds.Tables[0];

            foreach (Dictionary<string, string> m in measures)
            {
                string un = m["MEASURE_UNIQUE_NAME"];

                if (!dt.Rows.Cast<DataRow>().Any(r => (r["MEMBER_UNIQUE_NAME"] as string) == un))
                {
                    DataRow dr = dt.NewRow();

                    foreach (DataColumn col in dt.Columns)
                    {
                        string str = null;
                        object val = null;

                        switch (col.ColumnName)
                        {
                            case "CATALOG_NAME":
                            case "SCHEMA_NAME":
                            case "DESCRIPTION":
                            case "CUBE_NAME":
                                m.TryGetValue(col.ColumnName, out str);
                                break;

                            case "LEVEL_NUMBER":
                            case "DIMENSION_UNIQUE_NAME":
                            case "HIERARCHY_UNIQUE_NAME":
                            case "LEVEL_UNIQUE_NAME":
                                measLevel.TryGetValue(col.ColumnName, out str);
                                break;

                            case "PARENT_LEVEL":
                            case "PARENT_COUNT":
                            case "MEMBER_ORDINAL":
                            case "CHILDREN_CARDINALITY":
                            case "DEPTH":
                                str = "0";
                                break;

                            case "MEMBER_CAPTION":
                                m.TryGetValue("MEASURE_CAPTION", out str);
                                break;

                            case "MEMBER_UNIQUE_NAME":
                                m.TryGetValue("MEASURE_UNIQUE_NAME", out str);
                                break;

                            case "MEMBER_NAME":
                                m.TryGetValue("MEASURE_NAME", out str);
                                break;

                            case "MEMBER_TYPE":
                                str = "3"; // MemberType.Measure
                                break;
                        }

                        if (str != null)
                        {
                            if (col.DataType == typeof(int))
                            {
                                int i;
                                if (int.TryParse(str, out i))
                                {
                                    val = i;
                                }
                            }
                            else if (col.DataType == typeof(uint))
                            {
                                uint u;
                                if (uint.TryParse(str, out u))
                                {
                                    val = u;
                                }
                            }
                            else
                            {
                                val = str;
                            }
                            dr[col] = val;
                        }
                    }

                    dt.Rows.Add(dr);
                }
            }
        }

        /// <summary>
        /// Computes each measure's child count with one query: all measures, calculated ones
        /// included, go on columns, and the first row dimension moves to pages with a calculated
        /// member whose value is Count of the current measure's children. Counts are then matched
        /// to dataset rows by measure unique name.
        /// </summary>
        private void AddMeasureChildCounts(Connection conn, DataSet ds)
        {
            Report rep = BuildReport(conn);

            Dimension msrD = rep.MeasuresDimension;
            msrD.Move(Axes.Columns);
            msrD.MemberSelections.Add(new MemberSelection(new HierarchyMembers() { IncludedCalculatedMembers = true }));

            // Moving the first row dimension to pages lets the calculated member supply the cell
            // value for every measure column.
            Dimension nmsrD = rep.Axes[Axes.Rows].Dimensions.First();
            nmsrD.Move(Axes.Pages);

            ServerCalculatedMember fn = new ServerCalculatedMember();
            fn.UniqueName = FixMemberName("XL3ChildCount", nmsrD.UniqueName);
            fn.Mdx = "Count(" + msrD.UniqueName + ".Currentmember.Children)";

            nmsrD.MemberSelections.Add(new MemberSelection(fn));

            MeasureChildReader ch = new MeasureChildReader();

            ExecuteQueryReader(rep, ch);

            DataTable dt = ds.Tables[0];

            // DataColumnCollection.Add throws DuplicateNameException if the server already
            // returned this column.
            dt.Columns.Add("CHILDREN_CARDINALITY", typeof(uint));

            foreach (DataRow row in dt.Rows)
            {
                string un = row["MEASURE_UNIQUE_NAME"] as string;

                // Cells are matched to members by position: the count for the i-th column member
                // is ChildCounts[i]. A measure missing from the result, or without a cell, gets 0.
                int ix = ch.Members.IndexOf(un);
                int cnt = (ix < 0 || ix >= ch.ChildCounts.Count) ? 0 : ch.ChildCounts[ix];

                row["CHILDREN_CARDINALITY"] = cnt;
            }
        }

        /// <summary>
        /// Collects, in order, the unique names on axis 0 and every cell value, so the caller can
        /// pair them by index.
        /// </summary>
        private class MeasureChildReader : QueryReaderHandler
        {
            public MeasureChildReader()
            {
                Members = new List<string>();
                ChildCounts = new List<int>();
            }

            public override bool ReadAxes
            {
                get { return true; }
            }

            public override bool ReadCellData
            {
                get { return true; }
            }

            public List<string> Members { get; private set; }
            public List<int> ChildCounts { get; private set; }

            /// <summary>
            /// Members on other axes, such as the paged calculated member, are not recorded.
            /// </summary>
            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                if (Axis == 0)
                {
                    Members.Add(UniqueName);
                }
            }

            /// <summary>
            /// The list is padded with zeros up to CellIndex so cells may arrive in any order. For
            /// example, CellIndex 3 on an empty list adds four zeros and then sets index 3. Null
            /// values count as 0, and fractional values are truncated by the int cast.
            /// </summary>
            public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
            {
                while (ChildCounts.Count <= CellIndex)
                {
                    ChildCounts.Add(0);
                }
                ChildCounts[CellIndex] = (int)(Value ?? 0);
            }
        }

        /// <summary>
        /// Copies each matching measure's CHILDREN_CARDINALITY into the member row. Rows that are
        /// not measures are left as they are. int.Parse uses the current culture and throws if the
        /// measure row lacks a number.
        /// </summary>
        private void FixMeasureMemberChildCounts(Connection conn, DataSet ds, List<Dictionary<string, string>> measures)
        {
            DataTable dt = ds.Tables[0];
            // Column must exist already.

            foreach (DataRow row in dt.Rows)
            {
                string un = row["MEMBER_UNIQUE_NAME"] as string;

                Dictionary<string, string> m = measures.FirstOrDefault(l => l["MEASURE_UNIQUE_NAME"] == un);

                if (m != null)
                {
                    row["CHILDREN_CARDINALITY"] = int.Parse(m["CHILDREN_CARDINALITY"]);
                }
            }
        }

        /// <summary>
        /// Level rows with a LEVEL_NUMBER that is not an integer or is negative are removed. For
        /// example, "-1" and "abc" go and "0" stays. The base fix runs afterwards for every schema,
        /// on the already adjusted list.
        /// </summary>
        protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
        {
            if (Schema == Schemas.Levels)
            {
                Rowset.RemoveAll(delegate (Dictionary<string, string> lvl)
                {
                    int lvlno;

                    return !int.TryParse(lvl["LEVEL_NUMBER"], NumberStyles.Integer, CultureInfo.InvariantCulture, out lvlno) || lvlno < 0;
                });
            }
            else if (Schema == Schemas.Hierarchies)
            {
                this.FixHierarchyOrdinals(Conn, Rowset);
            }
            else if (Schema == Schemas.Members)
            {
                // Only the first row is tested, then every row in the list is treated as a measure
                // member.
                if (Rowset.Count > 0 && IsMeasuresMember(Conn, Rowset[0]))
                {
                    FixMetadataList(Conn, Rowset, FixMeasuresMember);
                }
            }

            base.FixMetadata(Conn, Schema, Rowset);
        }

        /// <summary>
        /// The single-row overload never calls the base implementation. Hierarchy rows get their
        /// ordinals fixed and return early, and only measure members are changed otherwise.
        /// </summary>
        protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
        {
            if (Schema == Schemas.Hierarchies)
            {
                this.FixHierarchyOrdinals(Conn, Row);
                return;
            }

            if (Schema == Schemas.Members)
            {
                if (IsMeasuresMember(Conn, Row))
                {
                    FixMeasuresMember(Conn, Row);
                }
            }
        }

        /// <summary>
        /// True only when the row has HIERARCHY_UNIQUE_NAME and it equals the cube's measures
        /// hierarchy name.
        /// </summary>
        private bool IsMeasuresMember(Connection Conn, Dictionary<string, string> Row)
        {
            string hierUN;

            return Row.TryGetValue("HIERARCHY_UNIQUE_NAME", out hierUN) && hierUN == GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
        }

        private void FixMeasuresMember(Connection Conn, Dictionary<string, string> Row)
        {
            // The key is set to null rather than removed, so later readers still find
            // PARENT_UNIQUE_NAME, but with no parent.
            Row["PARENT_UNIQUE_NAME"] = null;
        }

        /// <summary>
        /// If the base call throws for any reason, the ranged overload below is tried with a window
        /// of the first 1,000,000 children.
        /// </summary>
        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
        {
            try
            {
                return base.GetMemberChildrenImpl(Conn, UniqueName);
            }
            catch
            {
                return base.GetMemberChildrenImpl(Conn, UniqueName, 0, 1000000);
            }
        }

        /// <summary>
        /// Puts the member's hierarchy on columns with the member and its children, limited to a
        /// window by a head Subset. The first row dimension goes to pages with a calculated member
        /// returning Null, and only the axis metadata of the result is read. Any exception falls
        /// back to the base ranged implementation.
        /// </summary>
        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
        {
            try
            {
                Member member = InitMember(Conn, UniqueName);
                string hier = GetMemberProp(Conn, member.UniqueName, "HIERARCHY_UNIQUE_NAME");

                // create a query
                Report rep = BuildReport(Conn);

                Dimension rowsdim = rep.FindDimension(hier);
                rowsdim.Move(Axes.Columns);
                // SelfAndChildren means the member itself is also part of the query's selection,
                // not only its children.
                rowsdim.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.SelfAndChildren, 0));

                // Subset takes count members starting at start from the head of the selection;
                // both values are cast to int.
                rowsdim.SetFunctions.Add(new Subset() { TakeFrom = Subset.TakeFromPlaces.Head, Start = new IntVariable((int)start), Count = new IntVariable((int)count) });

                Dimension nmsrD = rep.Axes[Axes.Rows].Dimensions.First();
                nmsrD.Move(Axes.Pages);

                // add a calculated member called "XL3Searcher" on the pages that simply returns null
                ServerCalculatedMember fn = new ServerCalculatedMember();
                fn.Caption = "XL3Searcher";
                fn.UniqueName = FixMemberName(fn.Caption, nmsrD.UniqueName);
                // Cell values are not used, so a Null expression is enough for the pages axis.
                fn.Mdx = "Null";

                nmsrD.MemberSelections.Add(new MemberSelection(fn));

                // We'll use the member metadata reader to read the result
                MemberMetadataReader reader = new MemberMetadataReader(CreateMetadataDictionary);

                ExecuteQueryReader(rep, reader);

                // The reader builds each entry with CreateMetadataDictionary.
                return reader.Members;
            }
            catch
            {
                return base.GetMemberChildrenImpl(Conn, UniqueName, start, count);
            }
        }

        /// <summary>
        /// Search is always done on the client through SearchMembersOnClient, never sent to the
        /// server.
        /// </summary>
        public override List<Dictionary<string, string>> SearchMembers(Connection Conn, string Hierarchy, MemberSearchParameters parameters, TalmeVio.Data.ReportDefinition.MemberProperty[] AdditionalProperties)
        {
            return this.SearchMembersOnClient(Conn, Hierarchy, parameters, AdditionalProperties);
        }

        /// <summary>
        /// Rowset-reader queries go to the base ExecuteQueryRowsetReader with only the connection,
        /// MDX and handler.
        /// </summary>
        protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough)
        {
            base.ExecuteQueryRowsetReader(Conn, Mdx, Handler);
        }

        protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, TalmeVio.Data.AnalysisServices.MdxCommandPropertyCollection commandProperties = null)
        {
            // BeforeExecute must run before the base call, because the same fixer also creates the
            // reader for this query's response through CreateQueryReader.
            _queryFixer.BeforeExecute(this, Conn);

            base.ExecuteQueryReader(Conn, Mdx, Handler, commandProperties);
        }

        /// <summary>
        /// Every query response is parsed by a reader from the shared fixer rather than the base
        /// class's reader.
        /// </summary>
        protected override TalmeVio.Data.AnalysisServices.QueryReader CreateQueryReader(Connection Conn, XmlReader reader)
        {
            return _queryFixer.CreateQueryReader(this, Conn, reader);
        }

        /// <summary>
        /// This accessor reports that transactions are not supported.
        /// </summary>
        protected override bool SupportsTransactions
        {
            get { return false; }
        }
    }
}
