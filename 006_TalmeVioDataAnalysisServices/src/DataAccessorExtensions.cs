using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices
{
    public static class DataAccessorExtensions
    {
        /// <summary>
        /// Extra column that CreateMeasureMembers writes into measure rows. It holds the position
        /// at which each measure becomes a member. If the first row already has this column, the
        /// numbering step is skipped and the stored values are used for the sort.
        /// </summary>
        private const string Ordinal = "XL3_MEASURE_TO_MEMBER_ORDINAL";
        
        /// <summary>
        /// Fills in HIERARCHY_ORDINAL when the first row lacks it, and judges the whole rowset by
        /// that row. Ordinals count from 0 within each dimension, in order of hierarchy unique
        /// name. For example, [A].[X], [A].[Y] and [B].[Z] get 0, 1 and 0. The rows are changed in
        /// place, and the list keeps its own order.
        /// </summary>
        public static void FixHierarchyOrdinals(this DataAccessorBase accessor, Connection Conn,
            List<Dictionary<string, string>> Rowset)
        {
            // The older XMLAs don't supply the 'HIERARCHY_ORDINAL' 
            if (Rowset.Count > 0 && !Rowset[0].ContainsKey("HIERARCHY_ORDINAL"))
            {
                // Starts as null so the first row always counts as a new dimension and resets the
                // counter.
                string firstDim = null;
                int ordinal = 0;

                foreach (Dictionary<string, string> dict in Rowset.OrderBy(r => r["DIMENSION_UNIQUE_NAME"])
                    .ThenBy(r => r["HIERARCHY_UNIQUE_NAME"]))
                {
                    if (dict["DIMENSION_UNIQUE_NAME"] != firstDim)
                    {
                        ordinal = 0;
                        firstDim = dict["DIMENSION_UNIQUE_NAME"];
                    }

                    // Writes into the original dictionary, so the caller sees the ordinal on the
                    // row at its original position in Rowset.
                    dict["HIERARCHY_ORDINAL"] = ordinal.ToString();
                    ordinal++;
                }
            }
        }

        /// <summary>
        /// Single-row form. It copies the ordinal from the matching row returned by GetHierarchies.
        /// First throws InvalidOperationException if no hierarchy has this unique name, and the
        /// indexer throws if that row has no HIERARCHY_ORDINAL.
        /// </summary>
        public static void FixHierarchyOrdinals(this DataAccessorBase accessor, Connection Conn,
    Dictionary<string, string> Row)
        {
            // The older XMLAs don't supply the 'HIERARCHY_ORDINAL' 
            if (!Row.ContainsKey("HIERARCHY_ORDINAL"))
            {
                var un = Row["HIERARCHY_UNIQUE_NAME"];
                var hr = accessor.GetHierarchies(Conn).First(h => h["HIERARCHY_UNIQUE_NAME"] == un);
                Row["HIERARCHY_ORDINAL"] = hr["HIERARCHY_ORDINAL"];
            }
        }

        /// <summary>
        /// Fetches every member of the hierarchy, or of one level, and filters them in memory. The
        /// filters are the chosen property compared to the search value, then an inclusive range of
        /// level numbers. MinimumLevel and MaximumLevel are level names and are resolved to
        /// LEVEL_NUMBER before they are compared.
        /// </summary>
        public static List<Dictionary<string, string>> SearchMembersOnClient(this DataAccessorBase accessor,
            Connection Conn, string Hierarchy, MemberSearchParameters parameters, ReportDefinition.MemberProperty[] AdditionalProperties)
        {
            // Restriction positions: catalog, schema, cube, dimension and hierarchy, with schema
            // and dimension left unrestricted. An optional level goes in the sixth slot.
            object[] restrictions = new object[] { Conn.Database.Value, null, Conn.Cube.Value, null, Hierarchy };

            if (!parameters.Level.IsNullOrEmpty())
            {
                // Grows the array by one so the level lands just after the hierarchy, at index 5.
                object[] temp = new object[restrictions.Length + 1];
                Array.Copy(restrictions, temp, restrictions.Length);
                temp[restrictions.Length]=parameters.Level;
                restrictions = temp;
            }

            accessor.FixRestrictions(Conn, restrictions);
            var caseSens = WildcardHelper.GetCaseSensitivity(parameters.CaseSensitivity);
            var comp = WildcardHelper.GetPredicate(parameters.SearchType);

            // The Where filters below are chained onto this sequence, and all of them run together
            // at the final ToList.
            IEnumerable<Dictionary<string, string>> members = accessor.RetrieveOlapRowset(Conn, Schemas.Members, restrictions);

            // Rows without the searched property are dropped rather than failing. The comparison
            // uses the predicate picked for SearchType with the chosen case sensitivity.
            members = members.Where(d => d.TryGetValue(parameters.Property, out string prop) && comp(prop, parameters.Value, caseSens));

            if (!parameters.MinimumLevel.IsNullOrEmpty())
            {
                // Each bound is declared inside its own block, so the two deferred filters capture
                // separate values. int.Parse throws FormatException if a level number is not an
                // integer. Example: a minimum of level 1 and a maximum of level 2 keep members
                // whose LEVEL_NUMBER is 1 or 2.
                int lvl = int.Parse(accessor.GetLevelProp(Conn, parameters.MinimumLevel, "LEVEL_NUMBER"));
                members = members.Where(d => int.Parse(d["LEVEL_NUMBER"]) >= lvl);
            }

            if (!parameters.MaximumLevel.IsNullOrEmpty())
            {
                int lvl = int.Parse(accessor.GetLevelProp(Conn, parameters.MaximumLevel, "LEVEL_NUMBER"));
                members = members.Where(d => int.Parse(d["LEVEL_NUMBER"]) <= lvl);
            }

            return members.ToList();
        }

        /// <summary>
        /// Looks up one metadata object by name. The schema picks the column that identifies the
        /// object and the restriction slot that holds the wanted value. The method then loads the
        /// rowset and returns the first row whose column equals that value exactly, with case
        /// counted. An unhandled schema returns false without a query. A slot that does not hold a
        /// string or null makes the cast throw.
        /// </summary>
        public static bool TryRetrieveOlapRowFromRowset(this DataAccessorBase accessor, Connection Conn, Guid Schema, object[] Restrictions, out Dictionary<string, string> row)
        {
            string propVal;
            row = null;
#pragma warning disable S1854 // Remove this useless assignment to local variable "propName"
            string propName = null;
#pragma warning restore S1854 // Remove this useless assignment to local variable "propName"
            // Stays -1 only when no schema matched, and in that case propName is null and the
            // index is never read.
            int index = -1;
            bool splitConnection = false;
            bool removeDatabaseFromConnection = false;
            bool removeCubeFromConnection = false;

            if (Schema == Access.Schemas.Catalogs)
            {
                propName = "CATALOG_NAME";
                index = 0;
                // Catalogs are listed on a connection with both database and cube removed. Cubes,
                // below, use one with only the cube removed. Every other schema uses the
                // connection as given.
                splitConnection = removeDatabaseFromConnection = removeCubeFromConnection = true;
            }
            else if (Schema == Access.Schemas.Cubes)
            {
                propName = "CUBE_NAME";
                index = 2;
                splitConnection = removeCubeFromConnection = true;
            }
            else if (Schema == Access.Schemas.Dimensions)
            {
                // Dimensions and measures read slot 4; measure groups, sets and views read slot 3.
                // Each index must point to the slot where the caller put that object's name.
                propName = "DIMENSION_UNIQUE_NAME";
                index = 4;
            }
            else if (Schema == Access.Schemas.Hierarchies)
            {
                propName = "HIERARCHY_UNIQUE_NAME";
                index = 5;
            }
            else if (Schema == Access.Schemas.Levels)
            {
                propName = "LEVEL_UNIQUE_NAME";
                index = 6;
            }
            else if (Schema == Access.Schemas.Measures)
            {
                propName = "MEASURE_UNIQUE_NAME";
                index = 4;
            }
            else if (Schema == Access.Schemas.MeasureGroups)
            {
                propName = "MEASUREGROUP_NAME";
                index = 3;
            }
            else if (Schema == Access.Schemas.Sets)
            {
                propName = "SET_NAME";
                index = 3;
            }
            else if (Schema == Access.Schemas.Views)
            {
                propName = "VIEW_NAME";
                index = 3;
            }

            if (propName != null)
            {
                propVal = (string)Restrictions[index];
                // A using block accepts null, so when no split connection is made nothing is
                // disposed. When one is made, it is disposed as soon as the lookup ends.
                using (DataAccessorBase.LessSpecificConnection lessSpecificConn = splitConnection ? accessor.GetLessSpecificConnection(Conn, removeDatabaseFromConnection, removeCubeFromConnection, false) : null)
                {
                    var usedConn = splitConnection ? lessSpecificConn.Connection : Conn;
                    var result = accessor.GetOlapRowset(usedConn, Schema, propName, index);
                    // String == compares by ordinal, so names that differ only in case do not
                    // match. If several rows match, the first one wins.
                    row = result.FirstOrDefault(r => r[propName] == propVal);
                }
            }

            return row != null;
        }

        /// <summary>
        /// Detects the two restriction shapes that ask for level 0 of the measures hierarchy. In
        /// the first, slot 4 holds the hierarchy unique name as a string and slot 6 holds the level
        /// number as an Int32. In the second, slot 5 holds the level unique name. If the first
        /// shape's types do not match, the second is tried.
        /// </summary>
        public static bool AreRestrictionsForMeasuresLevel(this DataAccessorBase accessor, Connection Conn,
            object[] Restrictions)
        {
            bool measureLevel = false;

            // RestrictionIsType needs the exact runtime type, so a level number boxed as long or
            // short in slot 6 does not count as the first shape.
            if (RestrictionIsType<string>(Restrictions, 4) && RestrictionIsType<Int32>(Restrictions, 6))
            {
                var measuresHierarchyUn = accessor.GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                if ((string)Restrictions[4] == measuresHierarchyUn && (Int32)Restrictions[6] == 0)
                {
                    measureLevel = true;
                }
            }
            else if (RestrictionIsType<string>(Restrictions, 5))
            {
                var measuresHierarchyUn = accessor.GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                // The first level in the list is taken as the top level. An empty level list
                // throws here.
                var measuresLevelUn = accessor.GetHierLevels(Conn, measuresHierarchyUn)[0]["LEVEL_UNIQUE_NAME"];

                if ((string)Restrictions[5] == measuresLevelUn)
                {
                    measureLevel = true;
                }
            }

            return measureLevel;
        }

        /// <summary>
        /// Builds one member row for each measure, on level 0 of the measures hierarchy, sorted by
        /// the Ordinal column. MEMBER_ORDINAL is then numbered 0, 1, 2 in sorted order. For
        /// example, measures [Sales] and [Cost] with ordinals 0 and 1 become members with
        /// MEMBER_ORDINAL 0 and 1.
        /// </summary>
        public static List<Dictionary<string, string>> CreateMeasureMembers(this DataAccessorBase accessor, Connection conn)
        {
            var hierarchyUn = accessor.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            var levelNo = 0;
            var level = accessor.GetHierLevels(conn, hierarchyUn)[levelNo];
            var lvlUn = level["LEVEL_UNIQUE_NAME"];
            var dimUn = accessor.GetHierProp(conn, hierarchyUn, "DIMENSION_UNIQUE_NAME");
            var measures = accessor.GetMeasures(conn);

            // Numbers the measures once. Only the first row is checked, and the sort below reads
            // the Ordinal column from every row.
            if (measures.Count > 0 && !measures[0].ContainsKey(Ordinal))
            {
                // This will overwrite any previous data - as if there was any, it would have been no use.
                var temp = accessor.GetMeasures(conn);
                foreach (var me in temp)
                {
                    var un = me["MEASURE_UNIQUE_NAME"];
                    // FindIndex gives the first match, so measures that share a unique name also
                    // share an ordinal.
                    var first = measures.FindIndex(m => m["MEASURE_UNIQUE_NAME"] == un);
                    if (first == -1)
                    {
                        // Not found - so make it last.
                        first = me.Count;
                    }

                    me[Ordinal] = first.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                measures = temp;
            }

            // OrderBy is a stable sort, so rows with equal ordinals stay in the order GetMeasures
            // returned them.
            var srt = measures.OrderBy(m => int.Parse(m[Ordinal], CultureInfo.InvariantCulture));

            var list = new List<Dictionary<string, string>>();

            int pos = 0;
            foreach (var m in srt)
            {
                var prop = accessor.CreateMetadataDictionary();
                prop["DIMENSION_UNIQUE_NAME"] = dimUn;
                prop["HIERARCHY_UNIQUE_NAME"] = hierarchyUn;
                prop["LEVEL_UNIQUE_NAME"] = lvlUn;
                prop["LEVEL_NUMBER"] = levelNo.ToString(CultureInfo.InvariantCulture);
                prop["CHILDREN_CARDINALITY"] = 0.ToString(CultureInfo.InvariantCulture);
                // Measure members sit on the top level, so they have no parent, and
                // CHILDREN_CARDINALITY 0 marks them as leaves.
                prop["PARENT_UNIQUE_NAME"] = null;

                prop["MEMBER_UNIQUE_NAME"] = m["MEASURE_UNIQUE_NAME"];
                prop["MEMBER_NAME"] = m["MEASURE_NAME"];
                prop["MEMBER_CAPTION"] = m["MEASURE_CAPTION"];
                prop["MEMBER_TYPE"] = 3.ToString(CultureInfo.InvariantCulture);
                // No separate key exists for a measure, so its name serves as the member key.
                prop["MEMBER_KEY"] = m["MEASURE_NAME"];
                prop["MEMBER_ORDINAL"] = pos.ToString(CultureInfo.InvariantCulture);

                list.Add(prop);
                pos++;
            }

            return list;
        }

        /// <summary>
        /// The reverse of CreateMeasureMembers. It turns the level-0 members of the measures
        /// hierarchy into measure rows.
        /// </summary>
        public static List<Dictionary<string, string>> CreateMeasuresFromMembers(this DataAccessorBase accessor, Connection conn)
        {
            var hierarchyUn = accessor.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            var level0mems = accessor.GetLevelMembers(conn, hierarchyUn, 0);

            return CreateMeasuresFromMembers(accessor, conn, level0mems);
        }

        /// <summary>
        /// Adds the measure columns to each member dictionary in place and returns those same
        /// dictionaries. Each row then carries both member and measure columns. The numeric and
        /// flag columns are fixed constants, and the group, folder, format, expression and
        /// description start as null.
        /// </summary>
        private static List<Dictionary<string, string>> CreateMeasuresFromMembers(DataAccessorBase accessor, Connection conn, IEnumerable<Dictionary<string, string>> mems)
        {
            var list = new List<Dictionary<string, string>>();

            int pos = 0;
            foreach (var m in mems)
            {
                m["MEASURE_NAME"] = m["MEMBER_NAME"];
                m["MEASURE_UNIQUE_NAME"] = m["MEMBER_UNIQUE_NAME"];
                m["MEASURE_CAPTION"] = m["MEMBER_CAPTION"];
                m["MEASUREGROUP_NAME"] = null;
                m["MEASURE_DISPLAY_FOLDER"] = null;
                m["DEFAULT_FORMAT_STRING"] = null;
                m["EXPRESSION"] = null;
                m["DESCRIPTION"] = null;
                m["DATA_TYPE"] = "5";
                m["IS_WRITE_ENABLED"] = Access.AccessorBase.BoolToSchemaString(true);
                m[@"MEASURE_AGGREGATOR"] = 1.ToString(CultureInfo.InvariantCulture);

                list.Add(m);
                pos++;
            }

            return list;
        }

        /// <summary>
        /// True only when the slot exists and its runtime type is exactly T. Derived types do not
        /// count. A null entry returns false, because null?.GetType() is null. An index past the
        /// end returns false, while a negative index throws. Example: for {"x", 0}, asking whether
        /// slot 1 is int gives true, and asking whether it is long gives false.
        /// </summary>
        public static bool RestrictionIsType<T>(this object[] Restrictions, int index)
        {
            if (index < Restrictions.Length)
            {
                Type ty = Restrictions[index]?.GetType();
                return ty == typeof(T);
            }

            return false;
        }

        public static List<Dictionary<string, string>> CreateLevels(this DataAccessorBase accessor, Dictionary<string, string> hier, int count)
        {
            var lvls = new List<Dictionary<string, string>>();

            for (int level = 0; level < count; level++)
            {
                var prop = accessor.CreateMetadataDictionary();

                string name = GetLevelName(level);

                prop["LEVEL_NAME"] = name;
                prop["LEVEL_UNIQUE_NAME"] = hier["HIERARCHY_UNIQUE_NAME"] + "." + Access.AccessorBase.FixUniqueNamePart(name);
                prop["LEVEL_CAPTION"] = name;
                prop["DIMENSION_UNIQUE_NAME"] = hier["DIMENSION_UNIQUE_NAME"];
                prop["HIERARCHY_UNIQUE_NAME"] = hier["HIERARCHY_UNIQUE_NAME"];
                prop["LEVEL_NUMBER"] = level.ToString(CultureInfo.InvariantCulture);
                prop["LEVEL_CARDINALITY"] = "1";
                prop["LEVEL_ATTRIBUTE_HIERARCHY_NAME"] = null;
                prop["LEVEL_ORIGIN"] = 1.ToString(CultureInfo.InvariantCulture);
                var ty = 0;
                // Only level 0 can get type 1, and only when the hierarchy row has a non-null
                // ALL_MEMBER. The indexer throws if that key is missing.
                if (level == 0 && hier["ALL_MEMBER"] != null)
                    ty = 1;
                prop["LEVEL_TYPE"] = ty.ToString(CultureInfo.InvariantCulture);

                lvls.Add(prop);
            }

            return lvls;
        }

        /// <summary>
        /// Turns a 0-based level number into a 1-based name; for example, level 2 becomes "Level
        /// 3".
        /// </summary>
        public static string GetLevelName(int level)
        {
            return "Level " + (level + 1).ToString(CultureInfo.InvariantCulture);
        }

        public static bool IsAnalysisServices(this ServerTypes type)
        {
            return IsAnalysisServicesServer(type);
        }

        public static bool IsAnalysisServicesServer(this ServerTypes type)
        {
            // Unknown server types are treated the same as the listed Analysis Services versions.
            return (type == ServerTypes.AS2000 ||
                    type == ServerTypes.AS2005 ||
                    type == ServerTypes.AS2008 ||
                    type == ServerTypes.AS2008WithParameters ||
                    type == ServerTypes.Unknown);
        }

        /// <summary>
        /// Looks for an exact, case-insensitive match on caption first, then on key. It returns the
        /// unique name of the first row found, or null if neither search matches. Both searches use
        /// the same parameters object, with only the Property changed between them.
        /// </summary>
        public static string SearchForMemberUniqueNameFromCaptionOrKey(this DataAccessorBase accessor, Connection Conn, string Hierarchy, string CaptionOrKey)
        {
            var captionSearch = new TalmeVio.Data.Access.MemberSearchParameters("MEMBER_CAPTION", CaptionOrKey, SearchStringTypes.Exact, CaseSensitivities.Insensitive, null);
            var dicts = accessor.SearchMembers(Conn, Hierarchy, captionSearch, null);

            if (dicts.Count > 0)
            {
                return dicts[0]["MEMBER_UNIQUE_NAME"];
            }

            // Not found above, so try by key next.
            captionSearch.Property = "MEMBER_KEY";
            dicts = accessor.SearchMembers(Conn, Hierarchy, captionSearch, null);

            return dicts.Count > 0 ? dicts[0]["MEMBER_UNIQUE_NAME"] : null;
        }

        /// <summary>
        /// When the connection has an XL3_SECURITYTOKEN property, that token goes into the
        /// connection string as the Password, along with the persist and impersonation settings.
        /// The method returns true whenever the token is present, whatever the three add calls do.
        /// </summary>
        public static bool TryAddSecurityToken(Connection Conn, StringBuilder sb)
        {
            if (((IDictionary<string, string>)Conn.Properties).TryGetValue("XL3_SECURITYTOKEN", out var securityToken))
            {
                DataAccessorBase.TryAddPropToConnectionString(Conn, sb, "Password", securityToken);
                DataAccessorBase.TryAddPropToConnectionString(Conn, sb, "Persist Security Info", "True");
                DataAccessorBase.TryAddPropToConnectionString(Conn, sb, "Impersonation Level", "Impersonate");
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Appends session calculated members whose parent is parentUniqueName to the end of
        /// children. They are placed on the level one below the parent; for example, a parent on
        /// level 1 gives children with level 2 properties. If there is no such calculation, the
        /// method returns before any metadata lookup.
        /// </summary>
        public static void AddCalculationsToChildren(this DataAccessorBase accessor, Connection Conn, string parentUniqueName, List<Dictionary<string, string>> children)
        {
            var members = accessor.GetSessionCalculations(Conn).OfType<SessionMember>().Where(c => c.ParentUniqueName == parentUniqueName);
            if (!members.Any())
                return;

            var parent = accessor.GetMemberProps(Conn, parentUniqueName);
            var childLvl = accessor.GetLevelProps(Conn, parent["HIERARCHY_UNIQUE_NAME"], int.Parse(parent["LEVEL_NUMBER"], CultureInfo.InvariantCulture) + 1);
            foreach (var mem in members)
            {
                children.Add(CreateSessionMemberMetadata(accessor, mem, childLvl));
            }
        }

        /// <summary>
        /// Resolves a level unique name to its hierarchy and level number, then hands off to the
        /// overload that takes those values.
        /// </summary>
        public static void AddCalculationsToLevel(this DataAccessorBase accessor, Connection Conn, string level, List<Dictionary<string, string>> levelMembers)
        {
            var prop = accessor.GetLevelProps(Conn, level);
            var hierarchy = prop["HIERARCHY_UNIQUE_NAME"];
            var levelNo = int.Parse(prop["LEVEL_NUMBER"], CultureInfo.InvariantCulture);

            AddCalculationsToLevel(accessor, Conn, hierarchy, levelNo, levelMembers);
        }

        /// <summary>
        /// Inserts session calculated members into a level's member list, right after the last
        /// member of each parent. The list must keep siblings next to each other. If a parent shows
        /// up in two separate runs, its calculations are inserted after each run. Empty lists, and
        /// sessions without member calculations, return early.
        /// </summary>
        public static void AddCalculationsToLevel(this DataAccessorBase accessor, Connection Conn, string hierarchy, int levelNo, List<Dictionary<string, string>> levelMembers)
        {
            if (!levelMembers.Any())
                return;
            IEnumerable<SessionMember> memberCalcs = accessor.GetSessionCalculations(Conn).OfType<SessionMember>();
            if (!memberCalcs.Any())
                return;
            var levelProps = accessor.GetLevelProps(Conn, hierarchy, levelNo);

            // levelMembers has at least one row here, because the empty case has already returned.
            var prevParent = levelMembers[0]["PARENT_UNIQUE_NAME"];

            for (var idx = 1; idx < levelMembers.Count; idx++)
            {
                var parentUn = levelMembers[idx]["PARENT_UNIQUE_NAME"];
                if (parentUn != prevParent)
                {
                    // Example: for [a1(A), a2(A), b1(B)] with one calculation under A, the change
                    // at index 2 inserts it there. The list becomes [a1, a2, c, b1], and idx jumps
                    // to 3. The loop's own increment then passes b1, whose parent is already
                    // recorded in prevParent.
                    var cnt = addCalcIfNeeded(idx, prevParent);
                    prevParent = parentUn;
                    // Need to skip the calcs.
                    idx += cnt;
                }
            }
            // The loop only flushes a parent when the parent changes, so this call adds the
            // calculations for the last run at the end of the list.
            var _ = addCalcIfNeeded(levelMembers.Count, prevParent) == 0;

            // Inserts the matching calculations before position idx and returns how many were
            // added, found by comparing the list's count before and after. A null parent and an
            // empty parent are treated as the same top-level parent.
            int addCalcIfNeeded(int idx, string parentUn)
            {
                // Find any member calculations for this hierarchy and parent.
                var calcMembers = memberCalcs.Where(c => c.HierarchyUniqueName == hierarchy &&
                    (c.ParentUniqueName == parentUn || ( c.ParentUniqueName.IsNullOrEmpty() && parentUn.IsNullOrEmpty() )));

                int lmCount = levelMembers.Count;
                var calcProps = calcMembers.Select(c => CreateSessionMemberMetadata(accessor, c, levelProps));
                levelMembers.InsertRange(idx, calcProps);

                return levelMembers.Count - lmCount;
            }
        }

        /// <summary>
        /// Finds the first session member whose cubeless unique name equals uniqueName and builds a
        /// measure row from it. If none is found, it returns false with a null row.
        /// </summary>
        public static bool TryCreateSessionMeasureMetadata(this DataAccessorBase accessor, Connection Conn, string uniqueName, out Dictionary<string, string> measureProps)
        {
            var memberCalc = accessor.GetSessionCalculations(Conn).OfType<SessionMember>().FirstOrDefault(c => c.GetCubelessCalculatedUniqueName() == uniqueName);

            if (memberCalc == null)
            {
                measureProps = null;
                return false;
            }

            measureProps = CreateSessionMeasure(accessor, memberCalc);

            return true;
        }

        public static bool TryCreateSessionMemberMetadata(this DataAccessorBase accessor, Connection Conn, string uniqueName, out Dictionary<string, string> memberProps)
        {
            var memberCalc = accessor.GetSessionCalculations(Conn)
                .OfType<SessionMember>()
                .FirstOrDefault(c => c.GetCubelessCalculatedUniqueName() == uniqueName);

            if (memberCalc == null)
            {
                memberProps = null;
                return false;
            }

            Dictionary<string, string> lvl;
            // A calculation with no parent goes on level 0. Otherwise it goes one level below its
            // parent's LEVEL_NUMBER.
            if (memberCalc.ParentUniqueName.IsNullOrEmpty())
            {
                lvl = accessor.GetLevelProps(Conn, memberCalc.HierarchyUniqueName, 0);
            }
            else
            {
                var parent = accessor.GetMemberProps(Conn, memberCalc.ParentUniqueName);
                lvl = accessor.GetLevelProps(Conn, parent["HIERARCHY_UNIQUE_NAME"], int.Parse(parent["LEVEL_NUMBER"], CultureInfo.InvariantCulture) + 1);
            }

            memberProps = CreateSessionMemberMetadata(accessor, memberCalc, lvl);

            return true;
        }

        /// <summary>
        /// Builds a member row for a calculated member. Name, caption and key all come from the
        /// caption, and level data comes from lvl. It has no children and a null ordinal.
        /// </summary>
        private static Dictionary<string, string> CreateSessionMemberMetadata(DataAccessorBase accessor, SessionMember mem, Dictionary<string, string> lvl)
        {
            var calc = accessor.CreateMetadataDictionary();

            // An empty parent becomes null, so top-level calculations carry the same parent value
            // as real top-level members.
            string parent = string.IsNullOrEmpty(mem.ParentUniqueName) ? null : mem.ParentUniqueName;

            calc["MEMBER_UNIQUE_NAME"] = mem.GetCubelessCalculatedUniqueName();
            calc["MEMBER_NAME"] = mem.Caption;
            calc["MEMBER_CAPTION"] = mem.Caption;
            calc["MEMBER_KEY"] = mem.Caption;
            calc["DIMENSION_UNIQUE_NAME"] = lvl["DIMENSION_UNIQUE_NAME"];
            calc["HIERARCHY_UNIQUE_NAME"] = lvl["HIERARCHY_UNIQUE_NAME"];
            calc["LEVEL_UNIQUE_NAME"] = lvl["LEVEL_UNIQUE_NAME"];
            calc["LEVEL_NUMBER"] = lvl["LEVEL_NUMBER"];
            calc["PARENT_UNIQUE_NAME"] = parent;
            calc["MEMBER_TYPE"] = 4.ToString(CultureInfo.InvariantCulture);
            calc["CHILDREN_CARDINALITY"] = 0.ToString(CultureInfo.InvariantCulture);
            calc["MEMBER_ORDINAL"] = null;
            calc["XL3_HAS_CHILDREN"] = Access.AccessorBase.BoolToSchemaString(false);

            return calc;
        }

        private static Dictionary<string, string> CreateSessionMemberMetadata(DataAccessorBase accessor, SessionDaxMeasure meas, Dictionary<string, string> lvl)
        {
            var calc = accessor.CreateMetadataDictionary();

            calc["MEMBER_UNIQUE_NAME"] = accessor.FixMemberName(meas.Caption, lvl["HIERARCHY_UNIQUE_NAME"]);
            calc["MEMBER_NAME"] = meas.Caption;
            calc["MEMBER_CAPTION"] = meas.Caption;
            calc["MEMBER_KEY"] = meas.Caption;
            calc["DIMENSION_UNIQUE_NAME"] = lvl["DIMENSION_UNIQUE_NAME"];
            calc["HIERARCHY_UNIQUE_NAME"] = lvl["HIERARCHY_UNIQUE_NAME"];
            calc["LEVEL_UNIQUE_NAME"] = lvl["LEVEL_UNIQUE_NAME"];
            calc["LEVEL_NUMBER"] = lvl["LEVEL_NUMBER"];
            calc["PARENT_UNIQUE_NAME"] = null;
            calc["MEMBER_TYPE"] = 4.ToString(CultureInfo.InvariantCulture);
            calc["CHILDREN_CARDINALITY"] = 0.ToString(CultureInfo.InvariantCulture);
            calc["MEMBER_ORDINAL"] = null;
            calc["XL3_HAS_CHILDREN"] = Access.AccessorBase.BoolToSchemaString(false);

            return calc;
        }

        /// <summary>
        /// Adds session calculations as measure rows after the real measures. Calculated members on
        /// the measures hierarchy come first, then every DAX measure. Each is built as a member
        /// row, turned into a measure row, and enriched with format, group and folder. Nothing is
        /// looked up when there are no calculations.
        /// </summary>
        public static void AddCalculationsToMeasures(this DataAccessorBase accessor, Connection Conn, List<Dictionary<string, string>> children)
        {
            var hierUn = accessor.GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            var calcs = accessor.GetSessionCalculations(Conn);
            IEnumerable<SessionMember> memberCalcs = calcs.OfType<SessionMember>().Where(c => c.HierarchyUniqueName == hierUn);
            IEnumerable<SessionDaxMeasure> measures = calcs.OfType<SessionDaxMeasure>();

            if (!memberCalcs.Any() && !measures.Any())
                return;

            var lvl = accessor.GetLevelProps(Conn, hierUn, 0);
            var memberMeasures = memberCalcs.Select(calc => CreateSessionMemberMetadata(accessor, calc, lvl));
            var otherMeasures = measures.Select(calc => CreateSessionMemberMetadata(accessor, calc, lvl));

            // Concat and the Selects are lazy; CreateMeasuresFromMembers enumerates them once and
            // builds the rows.
            var all = memberMeasures.Concat(otherMeasures);

            var newChildren = CreateMeasuresFromMembers(accessor, Conn, all);

            // Only the new rows are passed, so measures already in children are not updated here.
            UpdateMeasuresFromCalculations(accessor, Conn, newChildren, hierUn);

            // Membercalcs and measures are always added after the real measures.
            children.AddRange(newChildren);
        }

        /// <summary>
        /// Builds a measure row straight from a calculated member, copying its measure group,
        /// display folder, format string and expression.
        /// </summary>
        private static Dictionary<string, string> CreateSessionMeasure(DataAccessorBase accessor, SessionMember mem)
        {
            var calc = accessor.CreateMetadataDictionary();

            calc["MEASURE_NAME"] = mem.Caption;
            calc["MEASURE_UNIQUE_NAME"] = mem.GetCubelessCalculatedUniqueName();
            calc["MEASURE_CAPTION"] = mem.Caption;
            calc["MEASUREGROUP_NAME"] = mem.AssociatedMeasureGroup;
            calc["MEASURE_DISPLAY_FOLDER"] = mem.DisplayFolder;
            calc["DEFAULT_FORMAT_STRING"] = mem.FormatString;
            calc["EXPRESSION"] = mem.Expression;
            calc["DESCRIPTION"] = null;
            calc[@"DATA_TYPE"] = "5";
            calc["IS_WRITE_ENABLED"] = Access.AccessorBase.BoolToSchemaString(true);
            calc[@"MEASURE_AGGREGATOR"] = 1.ToString(CultureInfo.InvariantCulture);

            return calc;
        }

        public static void UpdateMeasuresFromCalculations(this DataAccessorBase accessor, Connection Conn, List<Dictionary<string, string>> measures)
        {
            var measuresHierarchyUniqueName = accessor.GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            UpdateMeasuresFromCalculations(accessor, Conn, measures, measuresHierarchyUniqueName);
        }

        /// <summary>
        /// Enriches existing measure rows from session calculations. A row whose
        /// MEASURE_UNIQUE_NAME matches a calculated member gets that member's format, group and
        /// folder. Failing that, a match on a DAX measure sets its group from the measure's table.
        /// ToDictionary throws ArgumentException when two calculations produce the same name, such
        /// as two DAX measures with one caption.
        /// </summary>
        public static void UpdateMeasuresFromCalculations(this DataAccessorBase accessor, Connection Conn, List<Dictionary<string, string>> measures, string measuresHierarchyUniqueName)
        {
            var calcs = accessor.GetSessionCalculations(Conn);
            IEnumerable<SessionMember> memberCalcs = calcs.OfType<SessionMember>().Where(c => c.HierarchyUniqueName == measuresHierarchyUniqueName);
            IEnumerable<SessionDaxMeasure> measureCalcs = calcs.OfType<SessionDaxMeasure>();

            if (!memberCalcs.Any() && !measureCalcs.Any())
                return;
            
            // The level-0 row supplies the hierarchy unique name used to build DAX measure names,
            // in the same way the DAX overload of CreateSessionMemberMetadata does.
            var lvl = accessor.GetLevelProps(Conn, measuresHierarchyUniqueName, 0);

            Dictionary<string, SessionMember> mems = memberCalcs.ToDictionary(x => x.GetCubelessCalculatedUniqueName());
            Dictionary<string, SessionDaxMeasure> meas = measureCalcs.ToDictionary(x => accessor.FixMemberName(x.Caption, lvl["HIERARCHY_UNIQUE_NAME"]));

            foreach (Dictionary<string, string> dic in measures)
            {
                if (mems.TryGetValue(dic["MEASURE_UNIQUE_NAME"], out SessionMember mem))
                {
                    dic["DEFAULT_FORMAT_STRING"] = mem.FormatString;
                    dic["MEASUREGROUP_NAME"] = mem.AssociatedMeasureGroup;
                    dic["MEASURE_DISPLAY_FOLDER"] = mem.DisplayFolder;
                }
                else if (meas.TryGetValue(dic["MEASURE_UNIQUE_NAME"], out SessionDaxMeasure mea))
                {
                    // A DAX measure with no table leaves the row's measure group as it was.
                    if (!string.IsNullOrEmpty(mea.Table))
                    {
                        try
                        {
                            var table = accessor.GetTableProp(Conn, mea.Table, "XL3_TABLE_CAPTION");
                            dic["MEASUREGROUP_NAME"] = table;
                        }
                        catch (MetadataException)
                        {
                            // If the table caption cannot be read, the raw table name is used
                            // instead, so the measure still gets a group.
                            dic["MEASUREGROUP_NAME"] = mea.Table;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one set row for each session set, with DIMENSIONS set to the comma-joined
        /// dimensionality that the query convertor reports for the set. The result is a new list,
        /// and the sets argument is left unchanged.
        /// </summary>
        public static List<Dictionary<string, string>> GetSetsFromCalculations<TMember, TKey>(this DataAccessorBase accessor,
            Connection Conn, List<Dictionary<string, string>> sets,
            ReportToTupleQueryConvertor<TMember, TKey> queryConvertor) where TMember : IMember<TKey> where TKey : IEquatable<TKey>
        {
            var calcSets = accessor.GetSessionCalculations(Conn).OfType<SessionSet>();
            var setDict = new List<Dictionary<string, string>>();

            foreach (SessionSet set in calcSets)
            {
                var mem = queryConvertor.GetDimensionality(set);
                var md = accessor.CreateMetadataDictionary();
                md["SET_NAME"] = set.GetCubelessCalculatedUniqueName();
                md["SET_CAPTION"] = set.Caption;
                md["EXPRESSION"] = set.Expression;
                md["DIMENSIONS"] = mem.Join(",");
                md["SET_DISPLAY_FOLDER"] = "";
                setDict.Add(md);
            }
            return setDict;
        }

        /// <summary>
        /// Checks a calculated member before its expression is parsed. A parent on the last level
        /// is rejected because the calculation would need a level below it. Example: with three
        /// levels, a parent on level 2 throws MetadataException. A calculation with no parent skips
        /// this check.
        /// </summary>
        public static void ParseCalculation<TMember, TKey>(this DataAccessorBase accessor, Connection Conn,
            SessionMember member, ReportToTupleQueryConvertor<TMember, TKey> queryConvertor)
            where TMember : IMember<TKey> where TKey : IEquatable<TKey>
        {
            if (!String.IsNullOrEmpty(member.ParentUniqueName))
            {
                var parentProp = accessor.GetMemberProps(Conn, member.ParentUniqueName);
                var level = int.Parse(parentProp["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
                var levelCount = int.Parse(accessor.GetHierProp(Conn, parentProp["HIERARCHY_UNIQUE_NAME"],
                    @"XL3_LEVEL_COUNT"));
                if (level == (levelCount - 1))
                {
                    throw new MetadataException(
                        "Can not put a calculation under lowest level.");
                }
            }

            queryConvertor.Parse(member.Expression, SessionCalculationType.Member);
        }

        public static void ParseCalculation<TMember, TKey>(this DataAccessorBase accessor, Connection Conn, SessionSet set,
            ReportToTupleQueryConvertor<TMember, TKey> queryConvertor)
            where TMember : IMember<TKey> where TKey : IEquatable<TKey>
        {
            // A set needs no placement check, so its expression goes straight to the parser as a
            // set.
            queryConvertor.Parse(set.Expression, SessionCalculationType.Set);
        }

        public static void ParseCalculation(this DataAccessorBase accessor, Connection Conn, SessionScript script)
        {
            throw new NotImplementedException("SessionScript not supported.");
        }
    }
}
