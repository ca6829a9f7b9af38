/*
 * Implements TM1-style worksheet functions over OLAP connections. Each function finds a connection
 * from a dimension or cube name and maps the dimension to a hierarchy unique name. It then reads
 * metadata through DataEngine, or values and member properties through QueryEngine. Lookups by
 * position run a one-row report, and their results are cached per connection in Metadata under
 * composed string keys; sets for element lists and report rows are cached there as SetInfo.
 * TM1RPTROW records its resolved set under its own cell in _repRowInfos, and the TM1RPTEL
 * functions find it by parsing that cell's address from their own formula text, so the report row
 * must be evaluated first. Cached entries stay until ClearMetadata is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Readers;
using TalmeVio.Model;

namespace TalmeVio.SpreadsheetFunctions.Client
{
    public class TM1Queries
    {
        /// <summary>
        /// Picks between the plain and the local-language formula parsers whenever an argument is
        /// read back from a caller's formula text.
        /// </summary>
        readonly bool _formulaeAreLocal;
        readonly QueryEngine _queries;
        /// <summary>
        /// Both properties read through _queries on every access, so _queries has to be assigned
        /// before either is used.
        /// </summary>
        private DataEngine DataEngine => _queries.DataEngine;
        private Workbook Workbook => _queries.Workbook;
        /// <summary>
        /// Maps TM1 dimension names to hierarchy unique names on a given connection; it is built
        /// once, in the constructor.
        /// </summary>
        readonly TM1Controller _tm1Controller;

        public const string KeyError = "*KEY_ERR";

        /// <summary>
        /// Drops the member and set caches for every connection; report rows registered in
        /// _repRowInfos are kept.
        /// </summary>
        public void ClearMetadata()
        {
            _metadata.Clear();
        }

        /// <summary>
        /// Removes only the cache for this connection's Id; the next indexer access creates a
        /// fresh, empty one.
        /// </summary>
        public void ClearMetadata(Connection Conn)
        {
            _metadata.Remove(Conn);
        }

        readonly Metadata _metadata;

        /// <summary>
        /// Maps connection ids to their caches; the indexers create an entry on first access, so
        /// callers never get null back.
        /// </summary>
        private class Metadata
        {
            private readonly ConcurrentDictionary<int, ConnectionMetadata> _metadata = new ConcurrentDictionary<int, ConnectionMetadata>();

            internal ConnectionMetadata this[Connection conn]
            {
                get { return this[conn.Id]; }
            }

            internal ConnectionMetadata this[int connId]
            {
                // Under concurrent access the factory may run more than once, but only one
                // instance is stored and returned to every caller.
                get { return _metadata.GetOrAdd(connId, _ => new ConnectionMetadata()); }
            }

            public void Clear()
            {
                _metadata.Clear();
            }

            public void Remove(Connection Conn)
            {
                ConnectionMetadata data;
                // TryRemove is a no-op for an id with no cache, so removing a connection twice is
                // harmless.
                _metadata.TryRemove(Conn.Id, out data);
            }
        }

        /// <summary>
        /// _queries is assigned before the controller is built, because the DataEngine and Workbook
        /// properties read through it.
        /// </summary>
        internal TM1Queries(QueryEngine queries, bool formulaeAreLocal)
        {
            _formulaeAreLocal = formulaeAreLocal;
            _queries = queries;
            _repRowInfos = new ConcurrentDictionary<Cell, TM1RPTROWInfo>();
            _metadata = new Metadata();
            this._tm1Controller = new TM1Controller(DataEngine, Workbook);
        }

        /// <summary>
        /// One connection's caches: _cache holds member unique names found by position, and
        /// _setCache holds resolved sets keyed by hierarchy and selection text.
        /// </summary>
        private class ConnectionMetadata
        {
            readonly ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>();
            readonly ConcurrentDictionary<string, SetInfo> _setCache = new ConcurrentDictionary<string, SetInfo>();

            private string GetKeyForDIMNM(string hier, int index)
            {
                // For hierarchy "[Region]" and index 3 the key is "DIMNM|[Region] | 3". The prefix
                // keeps DIMNM, SUBNM and ELCOMP keys apart in the shared dictionary.
                return "DIMNM|" + hier + " | " + index.ToString(CultureInfo.InvariantCulture);
            }

            private string GetKeyForSUBNM(string hier, string subset, int index)
            {
                return "SUBNM|" + hier + "|" + subset + "|" + index.ToString(CultureInfo.InvariantCulture);
            }

            private string GetKeyForELCOMP(string hier, string parent, int index)
            {
                return "ELCOMP|" + hier + "|" + parent + "|" + index.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// GetMem runs only on a cache miss. A null result is stored as well, so an index with
            /// no member keeps returning null without a new query until the cache is cleared.
            /// </summary>
            internal string GetOrAddDIMNM(string hier, int index, Func<string> GetMem)
            {
                string key = GetKeyForDIMNM(hier, index);
                return _cache.GetOrAdd(key, _ => GetMem());
            }

            internal string GetOrAddSUBNM(string hier, string subset, int index, Func<string> GetMem)
            {
                string key = GetKeyForSUBNM(hier, subset, index);
                return _cache.GetOrAdd(key, _ => GetMem());
            }

            internal string GetOrAddELCOMP(string hier, string parent, int index, Func<string> GetMem)
            {
                string key = GetKeyForELCOMP(hier, parent, index);
                return _cache.GetOrAdd(key, _ => GetMem());
            }

            /// <summary>
            /// If getSet throws, nothing is stored and the exception reaches the caller, so the
            /// next call queries again.
            /// </summary>
            internal SetInfo GetOrAddSetInfo(string key, Func<SetInfo> getSet)
            {
                return _setCache.GetOrAdd(key, k => getSet());
            }
        }


        private bool CompareCells(FormulaCell fc1, FormulaCell fc2)
        {
            return (fc1.Worksheet == fc2.Worksheet && fc1.Column == fc2.Column && fc1.Row == fc2.Row);
        }

        /// <summary>
        /// State from one TM1RPTROW or TM1ELLIST call. Exactly one of mdx, subsetEls and subset is
        /// filled in by GetSetInfo, recording which input chose the set; if none is filled, the
        /// whole hierarchy was used.
        /// </summary>
        private class TM1RPTROWInfo
        {
            internal FormulaCell caller;
            internal string view;
            internal string dimension;
            internal string subset;
            internal int connectionId;
            internal string hierarchyUniqueName;

            internal string mdx;
            internal string[] subsetEls;
            internal SetInfo setInfo;

            internal TM1RPTROWInfo(FormulaCell clr, string vw, string dim)
            {
                caller = clr;
                view = vw;
                dimension = dim;
            }
        }

        /// <summary>
        /// members lists the row-axis members in query order. minLevel is their smallest
        /// LevelNumber, which TM1RPTELLEV subtracts to give relative levels; it stays 0 when the
        /// set is empty.
        /// </summary>
        private class SetInfo
        {
            internal List<TalmeVio.Data.MemberInfo> members;
            internal int minLevel;
        }

        /// <summary>
        /// The rptrow value is not used. The cell address is parsed from argument repRowArgIdx of
        /// the caller's formula text, and a reference without a sheet falls back to the caller's
        /// worksheet. Returns null when no TM1RPTROW has been evaluated at that cell.
        /// </summary>
        private TM1RPTROWInfo GetRptRow(FormulaCell caller, string rptrow, string functionName, int repRowArgIdx = 0)
        {
            string workSheet;
            int row, col;
            SpreadsheetCommon.ParseCellAddress(ParseFormulaArgument(caller.Formula, functionName, repRowArgIdx), out workSheet, out row, out col);
            // This FormulaCell has no formula; it only produces the Cell key used by _repRowInfos.
            FormulaCell tempCaller = new FormulaCell(null, workSheet ?? caller.Worksheet, row, col);
            TM1RPTROWInfo info;
            _repRowInfos.TryGetValue(tempCaller.GetCell(), out info);
            return info;
        }

        private string ParseFormulaArgument(string formula, string function, int argIdx)
        {
            if (!_formulaeAreLocal)
                return _queries.SpreadsheetCommon.ParseFormulaArgument(formula, function, argIdx);

            return _queries.SpreadsheetCommon.ParseFormulaLocalArgument(formula, function, argIdx);
        }

        private string[] ParseFormulaArguments(string formula, string function)
        {
            if (!_formulaeAreLocal)
                return _queries.SpreadsheetCommon.ParseFormulaArguments(formula, function);

            return _queries.SpreadsheetCommon.ParseFormulaLocalArguments(formula, function);
        }

        /// <summary>
        /// cached info about REPTROWs
        /// </summary>
        readonly ConcurrentDictionary<Cell, TM1RPTROWInfo> _repRowInfos;

        /// <summary>
        /// A string names the element directly, while a number is its 1-based position in the named
        /// subset, cached per connection. Any other argument type, or a position with no member,
        /// gives "".
        /// </summary>
        public string SUBNM(FormulaCell caller, string dimension, string subset, object indexOrName, string alias)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            if (conn == null)
                return "#con!";

            string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);
            string memUn = null;
            if (indexOrName is string)
            {
                string memName = indexOrName as string;
                memUn = DataEngine.FixMemberName(conn, memName, hierUN);
            }
            else if (indexOrName is double)
            {
                // The cast truncates toward zero, so 2.9 is read as position 2.
                int idx = (int)((double)indexOrName);
                memUn = _metadata[conn].GetOrAddSUBNM(hierUN, subset, idx, () => GetSubsetMemberAtIndex(conn, hierUN, subset, idx));
            }
            if (memUn == null)
                return "";

            // GetCaption replaces memUn with the server's own unique name before the lookup is
            // stored, so StoreMemberLookup sees the canonical form.
            string memberCap = GetCaption(conn, ref memUn, alias);
            _queries.StoreMemberLookup(caller, conn, hierUN, memUn, memberCap);
            return memberCap;
        }

        /// <summary>
        /// Equivalent to DIMNM at position 1 with the default caption.
        /// </summary>
        public string DFRST(FormulaCell caller, string dimension)
        {
            return DIMNM(caller, dimension, 1.0d, null);
        }


        public string DIMNM(FormulaCell caller, string dimension, object indexOrName, string alias)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            if (conn == null)
                return "#con!";

            string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);
            string memUn = null;
            if (indexOrName is string)
            {
                string memName = indexOrName as string;
                memUn = DataEngine.FixMemberName(conn, memName, hierUN);
            }
            else if (indexOrName is double)
            {
                int idx = (int)((double)indexOrName);
                memUn = _metadata[conn].GetOrAddDIMNM(hierUN, idx, () => GetDimensionMemberAtIndex(conn, hierUN, idx));
            }
            if (memUn == null)
                return "";

            string memberCap = GetCaption(conn, ref memUn, alias);
            _queries.StoreMemberLookup(caller, conn, hierUN, memUn, memberCap);
            return memberCap;
        }

        /// <summary>
        /// The subset is matched case-insensitively on TM1_SET_NAME, and the query then uses its
        /// SET_NAME. An unknown subset throws MetadataException, which is not cached and propagates
        /// out of SUBNM.
        /// </summary>
        private string GetSubsetMemberAtIndex(Connection conn, string hierUN, string subset, int idx)
        {
            List<Dictionary<string, string>> subsets = DataEngine.GetNamedSets(conn, hierUN);
            Dictionary<string, string> set = subsets.FirstOrDefault(s => string.Equals(s["TM1_SET_NAME"], subset, StringComparison.CurrentCultureIgnoreCase));
            if (set == null)
                throw new MetadataException("Invalid set: " + subset);

            return GetMemberAtIndex(conn, hierUN, idx, () => new MemberSelection(new NamedSet(set["SET_NAME"])));
        }

        private string GetDimensionMemberAtIndex(Connection conn, string hierUN, int idx)
        {
            return GetMemberAtIndex(conn, hierUN, idx, () => new MemberSelection(new HierarchyMembers()));
        }

        /// <summary>
        /// The parent caption is resolved to a unique name only inside the factory, so no lookup
        /// happens when the caller's cache already holds the result.
        /// </summary>
        private string GetChildMemberAtIndex(FormulaCell caller, Connection conn, string hierUN, string parent, int idx)
        {
            return GetMemberAtIndex(conn, hierUN, idx, () =>
            {
                string parentUN = _queries.CaptionToUniqueName(caller, conn.Id, hierUN, parent);
                return new MemberSelection(DataEngine.InitMember(conn, parentUN), MemberSelectionType.Children);
            });
        }

        /// <summary>
        /// Moves the hierarchy to rows, applies the given selection, then trims it with a head
        /// subset. Position idx becomes Start idx-1 with Count 1, so idx 1 returns the first
        /// member. The column axis is overridden with the empty set "{ }", so only row members are
        /// fetched. Returns the first row member, or null when the query yields none.
        /// </summary>
        private string GetMemberAtIndex(Connection conn, string hierUN, int idx, Func<MemberSelection> createSelections)
        {
            // we create a new report each time
            // no caching for speed
            // so update report definition to get the desired member and nothing else
            Report report = DataEngine.BuildReport(conn);
            Dimension dimensionRoleEntry = report.FindDimension(hierUN);
            dimensionRoleEntry.Move(Axes.Rows);
            dimensionRoleEntry.MemberSelections.Add(createSelections()); //for caption can just use name (don't need UN)

            // the selection is the nth member of the dimension (could resolve a sub-set as member function > 1 member at a time)
            dimensionRoleEntry.SetFunctions.Add(new Subset()
            {
                TakeFrom = Subset.TakeFromPlaces.Head,
                Start = new IntVariable(idx - 1),
                Count = new IntVariable(1)
            });

            //lose the columns
            report.Axes[Axes.Columns].MdxOverride = new StringVariable("{ }");

            MemberInfoReader memberReader = new MemberInfoReader();
            DataEngine.ExecuteQueryReader(report, memberReader);
            if (memberReader.AxisMembers.TryGetValue(Axes.Rows, out List<MemberInfoList> hierarchies) && hierarchies.Count > 0 && hierarchies[0].Count > 0)
                return hierarchies[0][0].UniqueName;

            return null;
        }

        /// <summary>
        /// Loads every property of the member and rewrites memUn to its MEMBER_UNIQUE_NAME. An
        /// alias is tried as an exact key first, then by a case-insensitive scan in which the last
        /// match wins; for example, alias "description" finds "Description". With no alias, or no
        /// match, MEMBER_CAPTION is returned.
        /// </summary>
        private string GetCaption(Connection conn, ref string memUn, string alias)
        {
            string memberCap = null;
            Dictionary<string, string> memberValues = DataEngine.GetMemberProps(conn, memUn);
            memUn = memberValues["MEMBER_UNIQUE_NAME"];

            if (alias != null && !memberValues.TryGetValue(alias, out memberCap))
            {
                // not found the property so look through the caseless way...
                foreach (var kvp in memberValues)
                    if (string.Equals(kvp.Key, alias, StringComparison.CurrentCultureIgnoreCase))
                        memberCap = kvp.Value;
            }

            if (memberCap == null)
                memberCap = memberValues["MEMBER_CAPTION"];
            return memberCap;
        }

        /// <summary>
        /// Reads HIERARCHY_CARDINALITY and parses it as an invariant integer; a non-numeric value
        /// throws. Returns 0 when no connection serves the dimension.
        /// </summary>
        public int DIMSIZ(FormulaCell caller, string dimension)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            if (conn == null)
                return 0;

            string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);
            string cardinality = DataEngine.GetHierProp(conn, hierUN, "HIERARCHY_CARDINALITY");
            return int.Parse(cardinality, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same pattern as DIMSIZ, using the XL3_LEVEL_COUNT hierarchy property.
        /// </summary>
        public int DNLEV(FormulaCell caller, string dimension)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            if (conn == null)
                return 0;

            string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);
            string levels = DataEngine.GetHierProp(conn, hierUN, "XL3_LEVEL_COUNT");
            return int.Parse(levels, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The 1-based index is compared with the 0-based DIMENSION_ORDINAL, so index 1 matches
        /// ordinal 0. Returns "" when no dimension has that ordinal.
        /// </summary>
        public string TABDIM(FormulaCell caller, string cube, int index)
        {
            Connection conn = TM1Controller.GetTM1Connection(Workbook, cube);
            List<Dictionary<string, string>> dimensions = DataEngine.GetDimensions(conn);
            --index;
            Dictionary<string, string> dimension = dimensions.FirstOrDefault(d => int.Parse(d["DIMENSION_ORDINAL"], CultureInfo.InvariantCulture) == index);
            if (dimension != null)
                return dimension["DIMENSION_NAME"];
            return "";
        }

        /// <summary>
        /// Uses TryParse, so a missing or non-numeric cardinality gives 0, while an unknown subset
        /// throws MetadataException.
        /// </summary>
        public int SUBSIZ(FormulaCell caller, string dimension, string subset)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            if (conn == null)
                return 0;

            string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);
            List<Dictionary<string, string>> subsets = DataEngine.GetNamedSets(conn, hierUN);
            Dictionary<string, string> set = subsets.FirstOrDefault(s => string.Equals(s["TM1_SET_NAME"], subset, StringComparison.CurrentCultureIgnoreCase));
            if (set == null)
                throw new MetadataException("Invalid set: " + subset);

            int count;
            int.TryParse(DataEngine.GetNamedSetProp(conn, set["SET_NAME"], "TM1_SET_CARDINALITY"), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
            return count;
        }

        /// <summary>
        /// Resolves its set the same way as TM1RPTROW but never stores the row info in
        /// _repRowInfos. The result is an N-by-1 array of captions in set order, and a 0-by-0 array
        /// when the set is empty.
        /// </summary>
        public object[,] TM1ELLIST(FormulaCell caller, string dimension, string subset, string[] subsetEls, string alias, bool expandAbove, string mdx, int indents, string indentCharacter)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            if (conn == null)
                return new object[,] { { "#con!" } };

            string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);

            var rptRow = new TM1RPTROWInfo(caller, null, dimension)
            {
                connectionId = conn.Id,
                hierarchyUniqueName = hierUN
            };

            SetInfo info = GetSetInfo(conn, subset, subsetEls, mdx, rptRow);
            rptRow.setInfo = info;

            if (rptRow.setInfo.members == null || rptRow.setInfo.members.Count == 0)
                return new object[0, 0];

            object[,] result = new object[info.members.Count, 1];
            for (int i = 0; i < info.members.Count; i++)
                result[i, 0] = info.members[i].Caption;

            return result;
        }

        /// <summary>
        /// Answers from the cached set's HasChildren when the element is in the report row's set;
        /// otherwise it queries the XL3_HAS_CHILDREN property. Returns false when no report row is
        /// registered at the referenced cell.
        /// </summary>
        public bool TM1RPTELISCONSOLIDATED(FormulaCell caller, string rptrow, string elem)
        {
            TM1RPTROWInfo info = GetRptRow(caller, rptrow, "TM1RPTELISCONSOLIDATED");
            if (info == null)
                return false;

            Connection conn = Workbook.Connections[info.connectionId];
            if (conn == null)
                return false;
            string memUN = DataEngine.FixMemberName(conn, elem, info.hierarchyUniqueName);

            bool hasChildren;
            int idx = info.setInfo.members.FindIndex(mi => mi.UniqueName == memUN);
            if (idx == -1)
                hasChildren = DataEngine.SchemaStringToBool(DataEngine.GetMemberProp(conn, memUN, "XL3_HAS_CHILDREN"));
            else
                hasChildren = info.setInfo.members[idx].HasChildren;
            return hasChildren;
        }

        /// <summary>
        /// Returns the level relative to the shallowest member of the report row's set. For
        /// example, with set levels 1 to 3, an element at level 3 gives 2. Returns 0 when no report
        /// row is found and -1 when its connection is missing.
        /// </summary>
        public int TM1RPTELLEV(FormulaCell caller, string rptrow, string elem)
        {
            TM1RPTROWInfo info = GetRptRow(caller, rptrow, "TM1RPTELLEV", 0);
            if (info == null)
                return 0;

            Connection conn = Workbook.Connections[info.connectionId];
            if (conn == null)
                return -1;
            string memUN = DataEngine.FixMemberName(conn, elem, info.hierarchyUniqueName);

            int level;
            int idx = info.setInfo.members.FindIndex(mi => mi.UniqueName == memUN);
            if (idx == -1)
                level = int.Parse(DataEngine.GetMemberProp(conn, memUN, "TM1_MEMBER_LEVELNUMBER"), CultureInfo.InvariantCulture);
            else
                level = info.setInfo.members[idx].LevelNumber;

            return level - info.setInfo.minLevel;
        }

        /// <summary>
        /// Returns the view argument unchanged, so the cell evaluates to the view name.
        /// </summary>
        public string TM1RPTVIEW(FormulaCell caller, string view, double zeroSup, string[] titles)
        {
            return view;
        }

        /// <summary>
        /// Reads the second formula argument, the report-row reference, and rewrites it as an R1C1
        /// address. The result is "{TITLE}", then the dimension, ":" and that address, which is
        /// empty when the argument is absent.
        /// </summary>
        public string TM1RPTTITLE(FormulaCell caller, string dim, string elem)
        {
            string repRow = ParseFormulaArgument(caller.Formula, "TM1RPTTITLE", 1);

            // resolve the formula against the report to avoid r1c1 vs a1
            string strRepRow = "";
            if (repRow != null)
            {
                string workSheet;
                int iRepRow, iCol;
                SpreadsheetCommon.ParseCellAddress(repRow, out workSheet, out iRepRow, out iCol);
                strRepRow = SpreadsheetCommon.CellAddressR1C1(iRepRow, iCol);
            }

            return "{TITLE}" + dim + ":" + strRepRow;
        }

        /// <summary>
        /// Registers the row info under the caller's cell, replacing any earlier entry, and returns
        /// the first member's caption, or null when the set is empty.
        /// </summary>
        public string TM1RPTROW(FormulaCell caller, string view, string dimension, string subset, string[] subsetEls, string alias, bool expandAbove, string mdx, int indents, bool consolidDrill)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            if (conn == null)
                return "#con!";

            string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);

            TM1RPTROWInfo rptRow = new TM1RPTROWInfo(caller, view, dimension)
            {
                connectionId = conn.Id,
                hierarchyUniqueName = hierUN,
            };

            SetInfo info = GetSetInfo(conn, subset, subsetEls, mdx, rptRow);
            rptRow.setInfo = info;
            // Registration happens before the emptiness check, so TM1RPTEL calls still find an
            // entry for an empty set.
            _repRowInfos[rptRow.caller.GetCell()] = rptRow;

            if (rptRow.setInfo.members == null || rptRow.setInfo.members.Count == 0)
                return null;

            return rptRow.setInfo.members[0].Caption;
        }

        /// <summary>
        /// Picks the selection by priority: non-empty mdx, then non-empty subsetEls, then a subset
        /// name, and otherwise the whole hierarchy. Whichever input wins is recorded on info.
        /// </summary>
        private SetInfo GetSetInfo(Connection conn, string subset, string[] subsetEls, string mdx, TM1RPTROWInfo info)
        {
            // method is mdx, subsetEls or subset
            List<MemberSelection> memberSelections = new List<MemberSelection>();
            if (!mdx.IsNullOrEmpty())
            {
                info.mdx = mdx;
                memberSelections.Add(new MemberSelection(new MdxStringSelectionItem() { MdxVariable = new StringVariable(mdx) }));
            }
            else
                if (subsetEls != null && subsetEls.Length > 0)
            {
                info.subsetEls = subsetEls;
                foreach (string memName in subsetEls)
                {
                    // Each listed name is normalised to a unique name for this hierarchy, and each
                    // becomes its own selection, in list order.
                    string memUn = DataEngine.FixMemberName(conn, memName, info.hierarchyUniqueName);
                    Member m = DataEngine.InitMember(conn, memUn);
                    memberSelections.Add(new MemberSelection(m, MemberSelectionType.Member));
                }
            }
            else if (!subset.IsNullOrEmpty())
            {
                info.subset = subset;
                // Unlike SUBNM and SUBSIZ, the subset name is compared case-sensitively here; a
                // missing subset is an invalid set, as there.
                var set = DataEngine.GetNamedSets(conn, info.hierarchyUniqueName).FirstOrDefault(s => s["TM1_SET_NAME"] == info.subset);
                if (set == null)
                    throw new MetadataException("Invalid set: " + subset);
                // The unique name is set through the OlapObject cast, using the server's SET_NAME
                // rather than the TM1 display name.
                NamedSet namedSet = new NamedSet();
                ((OlapObject)namedSet).UniqueName = set["SET_NAME"];
                memberSelections.Add(new MemberSelection(namedSet, MemberSelectionType.Member));
            }
            else
            {
                // With no mdx, elements or subset, every member of the hierarchy is selected.
                memberSelections.Add(new MemberSelection(new HierarchyMembers(), MemberSelectionType.Member));
            }
            return GetSetInfo(conn, info.hierarchyUniqueName, memberSelections);
        }

        public string VIEW(FormulaCell caller, string connection, string[] members)
        {
            return connection;
        }

        /// <summary>
        /// Converts the TM1 element list into parallel hierarchy and member arrays, using the
        /// workbook's Cubewise parsing option, and hands them to QueryEngine.Lookup. A missing
        /// connection yields Error, with "#con!" as the text.
        /// </summary>
        public LookupReturnTypes DBR(FormulaCell caller, string connection, string[] members, out double? Value, out string Text)
        {
            Connection conn = TM1Controller.GetTM1Connection(Workbook, connection);
            if (conn == null)
            {
                Value = null;
                Text = "#con!";
                return LookupReturnTypes.Error;
            }

            string[] hiers;
            string[] mems;
            TM1Controller.ConvertTM1Tuple(DataEngine, conn, members, Workbook.FormulaOptions.ParseTM1DBRWUsingCubewiseRules, out hiers, out mems);
            return _queries.Lookup(caller, conn.Id, hiers, mems, out Value, out Text);
        }

        /// <summary>
        /// Same conversion as DBR, but the caller supplies the connection and the value comes from
        /// LookupSingle.
        /// </summary>
        public LookupReturnTypes DBRSingle(FormulaCell caller, Connection conn, string[] members, out double? Value, out string Text)
        {
            string[] hiers;
            string[] mems;
            TM1Controller.ConvertTM1Tuple(DataEngine, conn, members, Workbook.FormulaOptions.ParseTM1DBRWUsingCubewiseRules, out hiers, out mems);
            return _queries.LookupSingle(caller, conn.Id, hiers, mems, out Value, out Text);
        }

        /// <summary>
        /// Delegates to QueryEngine.GetMemberProp with the element name as given; several functions
        /// below call this to turn a name into a unique name or to read a property.
        /// </summary>
        public string DBRA(FormulaCell caller, string dimension, string element, string attribute)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            if (conn == null)
                return "#con!";

            string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);
            return _queries.GetMemberProp(caller, conn.Id, hierUN, element, attribute);
        }

        /// <summary>
        /// Returns the MEMBER_ORDINAL property as an integer. An empty element, a missing
        /// connection or any exception, including a failed parse, gives 0.
        /// </summary>
        public int DIMIX(FormulaCell caller, string dimension, string element)
        {
            try
            {
                if (string.IsNullOrEmpty(element))
                    return 0;

                Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
                if (conn == null)
                    return 0;

                string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);
                string ord = _queries.GetMemberProp(caller, conn.Id, hierUN, element, "MEMBER_ORDINAL");
                return int.Parse(ord, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Asks DIMNM for the position one past the element's ordinal; for example, ordinal 4
        /// requests position 5. Any exception becomes "#mem!".
        /// </summary>
        public string DNEXT(FormulaCell caller, string dimension, string element)
        {
            try
            {
                if (string.IsNullOrEmpty(element))
                    return "";

                int idx = DIMIX(caller, dimension, element);
                return DIMNM(caller, dimension, (Double)(idx + 1), null);
            }
            catch
            {
                return "#mem!";
            }
        }

        /// <summary>
        /// Maps TM1_ELEMENT_TYPE to "N", "S" or "C"; any other value gives "#err!".
        /// </summary>
        public string DTYPE(FormulaCell caller, string dimension, string element)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            if (conn == null)
                return "#con!";

            string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);
            switch (_queries.GetMemberProp(caller, conn.Id, hierUN, element, "TM1_ELEMENT_TYPE"))
            {
                case "Numeric": return "N";
                case "String": return "S";
                case "Consolidated": return "C";
                default: return "#err!";
            }
        }

        /// <summary>
        /// index is the 1-based position among the element's children. The result is cached per
        /// hierarchy, parent name and index, and an index with no child gives "".
        /// </summary>
        public string ELCOMP(FormulaCell caller, string dimension, string element, int index)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            if (conn == null)
                return "#con!";

            string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);
            string memUn = _metadata[conn].GetOrAddELCOMP(hierUN, element, index, () => GetChildMemberAtIndex(caller, conn, hierUN, element, index));

            if (memUn == null)
                return "";

            string memberCap = GetCaption(conn, ref memUn, null);
            _queries.StoreMemberLookup(caller, conn, hierUN, memUn, memberCap);
            return memberCap;
        }

        /// <summary>
        /// A "#con!" result or a non-numeric CHILDREN_CARDINALITY both parse to 0.
        /// </summary>
        public int ELCOMPN(FormulaCell caller, string dimension, string element)
        {
            int count;
            int.TryParse(DBRA(caller, dimension, element, "CHILDREN_CARDINALITY"), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
            return count;
        }

        /// <summary>
        /// Resolves the element's unique name through DBRA, then reads TM1_PARENT_COUNT; a
        /// non-numeric value gives 0.
        /// </summary>
        public int ELPARN(FormulaCell caller, string dimension, string element)
        {
            string memUn = DBRA(caller, dimension, element, "MEMBER_UNIQUE_NAME");
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            int count;
            int.TryParse(DataEngine.GetMemberProp(conn, memUn, "TM1_PARENT_COUNT"), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
            return count;
        }

        /// <summary>
        /// index is 1-based, so 1 selects parents[0], and anything out of range gives "". The
        /// lookup is stored under the parent row's own hierarchy unique name.
        /// </summary>
        public string ELPAR(FormulaCell caller, string dimension, string element, int index)
        {
            string memUn = DBRA(caller, dimension, element, "MEMBER_UNIQUE_NAME");
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            List<Dictionary<string, string>> parents = DataEngine.GetMemberParents(conn, memUn);

            --index;
            if (index < 0 || index >= parents.Count)
                return "";

            Dictionary<string, string> parent = parents[index];
            string hierUn = parent["HIERARCHY_UNIQUE_NAME"];
            string pUn = parent["MEMBER_UNIQUE_NAME"];
            string pCap = parent["MEMBER_CAPTION"];

            _queries.StoreMemberLookup(caller, conn, hierUn, pUn, pCap);
            return pCap;
        }

        /// <summary>
        /// Resolves both names to MEMBER_NAME and checks whether any parent of the child has that
        /// exact, case-sensitive name.
        /// </summary>
        public bool ELISCOMP(FormulaCell caller, string dimension, string child, string parent)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            string parentName = DBRA(caller, dimension, parent, "MEMBER_NAME");

            string childUn = DBRA(caller, dimension, child, "MEMBER_UNIQUE_NAME");
            List<Dictionary<string, string>> parents = DataEngine.GetMemberParents(conn, childUn);
            return parents.Any(p => p["MEMBER_NAME"] == parentName);
        }

        /// <summary>
        /// Same test with the argument order reversed: parent first, then child.
        /// </summary>
        public bool ELISPAR(FormulaCell caller, string dimension, string parent, string child) { return ELISCOMP(caller, dimension, child, parent); }

        /// <summary>
        /// Returns the absolute TM1_MEMBER_LEVELNUMBER, not the set-relative level of TM1RPTELLEV,
        /// and -1 without a connection.
        /// </summary>
        public int ELLEV(FormulaCell caller, string dimension, string element)
        {
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            if (conn == null)
                return -1;

            string hierUN = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);
            return int.Parse(_queries.GetMemberProp(caller, conn.Id, hierUN, element, "TM1_MEMBER_LEVELNUMBER"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Measures MEMBER_NAME, not the caption or any alias.
        /// </summary>
        public int ELSLEN(FormulaCell caller, string dimension, string element)
        {
            string memberName = DBRA(caller, dimension, element, "MEMBER_NAME");
            return memberName.Length;
        }

        /// <summary>
        /// Despite their names, parentUn and childUn hold MEMBER_NAME values, and those are what
        /// GetEdgeProps receives. TryParse with NumberStyles.Any accepts forms such as "-1" or
        /// "1e-1", and an unparsable weight gives 0.
        /// </summary>
        public double ELWEIGHT(FormulaCell caller, string dimension, string element, string component)
        {
            string parentUn = DBRA(caller, dimension, element, "MEMBER_NAME");
            string childUn = DBRA(caller, dimension, component, "MEMBER_NAME");
            Connection conn = TM1Controller.GetTM1ConnectionForDimension(DataEngine, Workbook, dimension);
            string hier = _tm1Controller.GetHierarchyFromTM1DimName(conn, dimension);
            string w = DataEngine.GetEdgeProps(conn, hier, parentUn, childUn)["TM1_EDGE_WEIGHT"];
            double weight;
            double.TryParse(w, NumberStyles.Any, CultureInfo.InvariantCulture, out weight);
            return weight;
        }

        /// <summary>
        /// Returns "" whatever server is passed.
        /// </summary>
        public string TM1GLOBALSANDBOX(FormulaCell caller, string server)
        {
            return "";
        }

        public string TM1INFO(FormulaCell caller, string property)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            switch (property.ToLower())
            {
                case "clientversion": return version.ToString();
                case "clientversionmajor": return version.Major.ToString(CultureInfo.InvariantCulture);
                case "clientversionminor": return version.Minor.ToString(CultureInfo.InvariantCulture);
                case "clientversionpatch": return version.Build.ToString(CultureInfo.InvariantCulture);
                case "client": return "TalmeVio";
                default: break;
            }
            return "";
        }

        /// <summary>
        /// Builds the cache key from the hierarchy and the selection. It uses the MDX text for one
        /// MDX selection and the hierarchy name for the whole hierarchy; otherwise it joins unique
        /// names with ":". For example, members X and Y in "[Region]" give "[Region]:X:Y", while
        /// the whole hierarchy gives "[Region]:[Region]".
        /// </summary>
        private SetInfo GetSetInfo(Connection conn, string hier, List<MemberSelection> selections)
        {
            string mems;
            if (selections.Count == 1 && selections[0].Item is MdxStringSelectionItem)
                mems = ((MdxStringSelectionItem)selections[0].Item).MdxVariable.Value;
            else if (selections.Count == 1 && selections[0].Item is HierarchyMembers)
                mems = hier;
            else
                mems = selections.Select(s => ((OlapObject)s.Item).UniqueName).Join(":");

            string key = hier + ":" + mems;
            return _metadata[conn].GetOrAddSetInfo(key, () =>
            {
                var data = new SetInfo();

                Report report = DataEngine.BuildReport(conn, true);
                Dimension dimensionRoleEntry = report.FindDimension(hier);
                dimensionRoleEntry.Move(Axes.Rows);
                dimensionRoleEntry.MemberSelections.AddRange(selections);

                MemberInfoReader memberReader = new MemberInfoReader();
                DataEngine.ExecuteQueryReader(report, memberReader);

                // members is filled only when exactly one hierarchy comes back on rows; otherwise
                // it stays null, which callers treat as an empty set.
                if (memberReader.AxisMembers.ContainsKey(Axes.Rows) && memberReader.AxisMembers[Axes.Rows].Count == 1)
                    data.members = memberReader.AxisMembers[Axes.Rows][0];

                //This will be zero for ALL levels
                if (data.members != null && data.members.Count > 0)
                    data.minLevel = data.members.Select(mi => mi.LevelNumber).Min();
                return data;
            });
        }
    }
}
