/*
 * Builds the multidimensional schema rowsets for hierarchies, levels, measures, named sets and
 * member properties, and answers member and level-member queries from a cached member tree for
 * each hierarchy. Every row is a string dictionary from CreateMetadataDictionary. Hierarchy rows
 * come from the JSON column of base.GetDimensions, and level rows are made from the
 * XL3_LEVEL_COUNT that each hierarchy row carries. Member queries resolve a hierarchy through
 * GetHierarchyMembers, walk or page its member tree, and format each member with CreateMember.
 * Member unique names take either the key form or the escaped-name form, as UseDimensionKeys
 * decides.
 */
namespace TalmeVio.Data.Lordanor
{
    using ActiveQueryBuilder.Core.SelectQuery;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using TalmeVio.Data.Access;
    using TalmeVio.Data.Mdx;
    using TalmeVio.Data.MultidimensionalQuery;
    using TalmeVio.Data.AnalysisServices;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Logging;
    using TalmeVio.Resources;
    using MetadataException = TalmeVio.Data.Access.MetadataException;

    public partial class LordanorDataAccessor : HttpJsonDataAccessorBase, TalmeVio.Data.AnalysisServices.IMdqDataAccessor<MemberInfo, int>, TalmeVio.Data.Access.IRelationalAccessor
    {
        /// <summary>
        /// Produces one row for each hierarchy of each dimension, read from the dimension's
        /// serialized JSON. When model view info exists, hierarchies of non-measure dimensions that
        /// the model view lacks or hides are left out.
        /// </summary>
        internal virtual List<Dictionary<string, string>> RetrieveHierarchies(Connection conn)
        {
            // Local helper that captures conn. It turns an optional member key into a unique name
            // and returns null when the key is absent or is not in the hierarchy's member cache.
            string GetUniqueNameFromKey(string hierUN, int? key, bool useDimKeys)
            {
                if (!key.HasValue)
                {
                    return null;
                }

                // A key missing from the cache is logged and yields null instead of throwing, so
                // the hierarchy row is still produced, just without that default.
                if (!GetHierarchyMembers(conn, hierUN).memberLookupByKey.TryGetValue(key.Value, out MemberInfo member))
                {
                    ((Serilog.ILogger)_logger).Error("Could not find default member {key} in {hierarchy}.", key, hierUN);
                    return null;
                }

                return GetMemberUniqueName(useDimKeys, hierUN, member);
            }

            List<Dictionary<string, string>> dimMetadata = base.GetDimensions(conn);

            // The model view info is fetched once and used for every hierarchy. The member cache
            // is filled before the loop, which makes member lookups through GetHierarchyMembers
            // and the navigator.
            bool hasModelViewInfo = this.TryGetModelViewInfo(conn, out ModelViewInfo modelViewInfo);
            this.CacheHierarchyMembers(conn, dimMetadata);

            List<Dictionary<string, string>> rtn = new List<Dictionary<string, string>>();
            foreach (Dictionary<string, string> di in dimMetadata)
            {
                // The dimension's JSON column is deserialized. If its hierarchies list is null,
                // the dimension adds no rows.
                DimensionInfo dim = JsonConvert.DeserializeObject<DimensionInfo>(di["JSON"]);

                if (dim.hierarchies != null)
                {
                    // The ordinal restarts at 0 for each dimension and only advances when a row is
                    // kept, so kept hierarchies are numbered 0, 1, 2 with no gaps left by filtered
                    // ones.
                    int hierOrdinal = 0;
                    foreach (HierarchyInfo hinfo in dim.hierarchies)
                    {
                        // The flag is derived from the dimension's timeBasedHierarchies, so every
                        // hierarchy of one dimension gets the same answer.
                        bool useDimKeys = UseDimensionKeys(conn, dim.timeBasedHierarchies);

                        var mdProps = CreateMetadataDictionary();
                        // An empty hierarchyName marks the dimension's default hierarchy. It takes
                        // DefaultHierarchyName as its name and the dimension's caption as its
                        // caption.
                        bool asDefault = string.IsNullOrEmpty(hinfo.hierarchyName);
                        string name = asDefault ? DefaultHierarchyName : hinfo.hierarchyName;
                        string caption = asDefault ? di["DIMENSION_CAPTION"] : hinfo.hierarchyName;
                        int dimType = int.Parse(di["DIMENSION_TYPE"], CultureInfo.InvariantCulture);

                        // The origin is 0 for the measure dimension. Otherwise it is picked from
                        // maxDepth: a maxDepth of 1 gives 2, and a maxDepth of 4 gives 3.
                        int origin = dimType == Properties.Dimension.Types.Measure ? 0 : hinfo.maxDepth < 2 ? 2 : 3;
                        // The hierarchy unique name is the dimension unique name plus "." plus the
                        // escaped hierarchy name. The same string is also stored in the row and
                        // reused below.
                        string un = mdProps["HIERARCHY_UNIQUE_NAME"] = di["DIMENSION_UNIQUE_NAME"] + "." + FixUniqueNamePart(name);
                        mdProps["HIERARCHY_CAPTION"] = caption;
                        mdProps["DESCRIPTION"] = null;
                        mdProps["HIERARCHY_NAME"] = name;

                        MemberInfo mbrInfo = null;
                        // For the measure dimension, the default member is the first leaf the
                        // navigator returns when called with int.MaxValue. It is named in key or
                        // name form according to useDimKeys.
                        if (dimType == Properties.Dimension.Types.Measure)
                        {
                            var navigator = GetHierarchyMemberNavigator(conn, un);
                            mbrInfo = navigator.GetLeafMembers(int.MaxValue).FirstOrDefault();
                            if (mbrInfo != null)
                            {
                                //lowest level of first json hierachy
                                mdProps["DEFAULT_MEMBER"] = GetMemberUniqueName(useDimKeys, un, mbrInfo);
                            }
                        }

                        // This covers non-measure hierarchies and measure hierarchies with no
                        // leaf. The "*" name matches the all-member case in GetMemberUniqueName,
                        // which always writes that member by name.
                        if(!mdProps.ContainsKey("DEFAULT_MEMBER"))
                        {
                            //default: [hierarchy].[*]
                            mdProps["DEFAULT_MEMBER"] = mdProps["HIERARCHY_UNIQUE_NAME"] + "." + FixUniqueNamePart("*");
                        }

                        // These columns are the same for every hierarchy row.
                        mdProps["ALL_MEMBER"] = null;
                        mdProps["DIMENSION_UNIQUE_NAME"] = di["DIMENSION_UNIQUE_NAME"];
                        mdProps["DIMENSION_TYPE"] = di["DIMENSION_TYPE"];
                        mdProps["HIERARCHY_DISPLAY_FOLDER"] = null;
                        mdProps["DIMENSION_IS_SHARED"] = BoolToSchemaString(true);
                        mdProps["HIERARCHY_IS_VISIBLE"] = BoolToSchemaString(true);
                        mdProps["HIERARCHY_ORIGIN"] = origin.ToString(CultureInfo.InvariantCulture);
                        mdProps["HIERARCHY_CARDINALITY"] = "1";
                        mdProps["HIERARCHY_ORDINAL"] = hierOrdinal.ToString(CultureInfo.InvariantCulture);
                        // maxDepth is stored as the level count. RetrieveLevels later parses it
                        // back to decide how many level rows to create.
                        mdProps["XL3_LEVEL_COUNT"] = hinfo.maxDepth.ToString(CultureInfo.InvariantCulture);

                        // Each of these is null when the JSON has no key or the key is not in the
                        // member cache; the local helper logs the second case.
                        mdProps["DEFAULT_INPUT_MEMBER"] = GetUniqueNameFromKey(un, hinfo.defaultInputMemberKey, useDimKeys);
                        mdProps["DEFAULT_REPORTING_MEMBER"] = GetUniqueNameFromKey(un, hinfo.defaultReportingMemberKey, useDimKeys);


                        // The full HierarchyInfo is written back as JSON so later consumers of the
                        // row can read fields that have no schema column.
                        mdProps["JSON"] = JsonConvert.SerializeObject(hinfo);

                        bool includeHierarchyInSchema = true;
                        // Filtering applies only when model view info was found, and only to
                        // non-measure dimensions. The type test compares the DIMENSION_TYPE string
                        // with the measure constant's text form.
                        if (hasModelViewInfo && di["DIMENSION_TYPE"] != Properties.Dimension.Types.Measure.ToString())
                        {
                            //only support can filter out a hierarchy removed in the ModelView json file (has been added by user explicitly to the report)
                            if (!MdxParser.TryParseUniqueNameParts(un, out string[] nameParts, true))
                            {
                                // The name was built a few lines up, so a parse failure here stops
                                // the whole schema build with an exception.
                                throw new InvalidOperationException("Invalid unique name " + un);
                            }

                            // The first part of the parsed unique name is the dimension name. It
                            // is used together with the hierarchy name to find the model view
                            // entry.
                            string dimName = nameParts[0];

                            //get our ModelView dimension
                            TryGetHiearchy(modelViewInfo.modelViewDimensions, dimName, name, out var modelViewHierarchy);

                            //if it is the case that we either can't find the modelview dimension setting
                            //  or the dimension setting hides the axis then we don't want to add it.
                            //
                            //NB. the case of missing dimension setting in ModelView json is likely to
                            //  happen in the future when a dimension is filtered out by security and so
                            //  does not exist in the json file
                            if (modelViewHierarchy == null || modelViewHierarchy.axis == ViewAxis.Hidden)
                            {
                                includeHierarchyInSchema = false;
                            }
                        }

                        // A kept row takes the current ordinal, and only then does the ordinal
                        // move on.
                        if (includeHierarchyInSchema)
                        {
                            rtn.Add(mdProps);
                            hierOrdinal++;
                        }
                    }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Parses a hierarchy unique name and returns true when its second part equals
        /// DefaultHierarchyName. A name that does not parse throws InvalidOperationException
        /// instead of returning false.
        /// </summary>
        internal static bool IsDefaultHierarchy(string hierarchy)
        {
            if (!MdxParser.TryParseUniqueNameParts(hierarchy, out string[] parts, true))
            {
                throw new InvalidOperationException("Invalid unique name " + hierarchy);
            }

            string hierName = parts[1];
            return hierName == LordanorDataAccessor.DefaultHierarchyName;
        }

        /// <summary>
        /// Makes XL3_LEVEL_COUNT level rows for each hierarchy row. Level numbers start at 0, while
        /// the names and captions start at 1. For example, a count of 3 gives LEVEL_NUMBER 0, 1 and
        /// 2 named "Level 1", "Level 2" and "Level 3". A count of 0 gives no levels.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveLevels(Connection conn)
        {
            List<Dictionary<string, string>> rtn = new List<Dictionary<string, string>>();
            foreach (Dictionary<string, string> hier in base.GetHierarchies(conn))
            {
                // The count is parsed with the invariant culture, the same way RetrieveHierarchies
                // wrote it. A non-numeric value would throw here.
                int levelCount = int.Parse(hier["XL3_LEVEL_COUNT"], CultureInfo.InvariantCulture);
                for (int lvl = 0; lvl < levelCount; lvl++)
                {
                    var mdProps = CreateMetadataDictionary();
                    string lvlName = LordanorDataAccessor.GetLevelName(lvl);

                    mdProps["LEVEL_NAME"] = lvlName;
                    mdProps["LEVEL_UNIQUE_NAME"] = GetLevelUniqueName(hier["HIERARCHY_UNIQUE_NAME"], lvl);
                    mdProps["LEVEL_CAPTION"] = lvlName;
                    mdProps["DIMENSION_UNIQUE_NAME"] = hier["DIMENSION_UNIQUE_NAME"];
                    mdProps["HIERARCHY_UNIQUE_NAME"] = hier["HIERARCHY_UNIQUE_NAME"];
                    mdProps["LEVEL_NUMBER"] = lvl.ToString(CultureInfo.InvariantCulture);
                    mdProps["LEVEL_CARDINALITY"] = "1";
                    mdProps["LEVEL_ATTRIBUTE_HIERARCHY_NAME"] = null;
                    // Every level gets the same origin and type, because the levels are built from
                    // depth and not from source attributes.
                    mdProps["LEVEL_ORIGIN"] = ((int)TalmeVio.Xmla.Metadata.Origin.PersistSource).ToString(CultureInfo.InvariantCulture);
                    mdProps["LEVEL_TYPE"] = ((int)TalmeVio.Xmla.Metadata.LevelType.Regular).ToString(CultureInfo.InvariantCulture);

                    rtn.Add(mdProps);
                }
            }
            return rtn;
        }

        /// <summary>
        /// Joins the hierarchy unique name to the escaped one-based level name. For example, level
        /// 0 becomes hierarchy + "." + the escaped "Level 1". This must stay in step with
        /// GetLevelName so that RetrieveLevels and callers produce the same names.
        /// </summary>
        internal static string GetLevelUniqueName(string hierarchy, int level)
        {
            string lvlName = LordanorDataAccessor.GetLevelName(level);
            return hierarchy + "." + LordanorDataAccessor.FixUniqueNamePart(lvlName);
        }

        /// <summary>
        /// Converts a zero-based level number into its display name, for example 2 becomes "Level
        /// 3".
        /// </summary>
        private static string GetLevelName(int level)
        {
            return "Level " + (level + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Measure rows are first built from members. The calculation step then edits that same
        /// list in place, so the two calls must run in this order.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveMeasures(Connection conn)
        {
            var rtn = this.CreateMeasuresFromMembers(conn);
            this.UpdateMeasuresFromCalculations(conn, rtn);
            return rtn;
        }

        /// <summary>
        /// Starts from the server's set rowset, then adds the sets found in calculations. The
        /// calculation step gets the rows already collected and a converter built from the current
        /// report.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveNamedSets(Connection conn)
        {
            var rtn = new List<Dictionary<string, string>>(base.GetOlapRowset(conn, LordanorDataAccessor.ServerSetsSchemaGuid, "SET_NAME", 3));
            var report = this.BuildReport(conn);
            var convertor = new ReportToTupleQueryConvertor(this, report);
            rtn.AddRange(this.GetSetsFromCalculations(conn, rtn, convertor));
            return rtn;
        }

        /// <summary>
        /// Requests the subsets from the "Metadata/subset" JSON endpoint. Only subsets whose
        /// dimensionName is a key of the cube dimensions are kept. DIMENSIONS holds the joined
        /// unique name of dimension and hierarchy, and EXPRESSION stays null.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveServerNamedSets(Connection conn)
        {
            Dictionary<string, ModelDimensionInfo> cubeDimensions = GetCubeDimensions(conn);

            SubsetInfo[] serverSubsets = JsonRequest<SubsetInfo[]>(conn, "Metadata/subset", null);

            var rtn = new List<Dictionary<string, string>>();

            foreach (var serverSubset in serverSubsets)
            {
                if (cubeDimensions.Keys.Contains(serverSubset.dimensionName))
                {
                    string dimUN = serverSubset.dimensionName;
                    // An empty hierarchy name on a subset means the default hierarchy, the same
                    // rule RetrieveHierarchies uses.
                    string hierName = string.IsNullOrEmpty(serverSubset.hierarchyName) ? DefaultHierarchyName : serverSubset.hierarchyName;

                    var mdProps = CreateMetadataDictionary();
                    mdProps["SET_NAME"] = serverSubset.subsetName;
                    mdProps["SET_CAPTION"] = serverSubset.subsetName;
                    mdProps["EXPRESSION"] = null;
                    mdProps["DIMENSIONS"] = FixUniqueNameParts(dimUN, hierName);
                    mdProps["SET_DISPLAY_FOLDER"] = "";
                    mdProps["JSON"] = JsonConvert.SerializeObject(serverSubset);

                    rtn.Add(mdProps);
                }
            }

            return rtn;
        }

        /// <summary>
        /// Lists the built-in member property names: five always, plus the three Base properties
        /// when the connection supports BaseKey, for eight in total.
        /// </summary>
        private IEnumerable<string> GetIntrinsicProps(Connection conn)
        {
            var props = new List<string>() 
            {
                "Key", "Name", "Caption", "IsLeaf", "Level"
            };

            //add base member properties
            if (GetConnectionSupportsProp(conn, Properties.Lordanor.ConnectionSupport.BaseKey))
            {
                props.AddRange(new[] { "BaseKey", "BaseName", "BaseCaption" });
            }
            return props;
        }

        /// <summary>
        /// Makes one row for each pair of hierarchy and property. The properties are the built-in
        /// names followed by the dimension's own properties. LEVEL_UNIQUE_NAME is set to the
        /// hierarchy unique name, so a property is not tied to one level.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveMemberProperties(Connection conn)
        {
            var rtn = new List<Dictionary<string, string>>();

            var dimMetadata = base.GetDimensions(conn);

            IEnumerable<string> intrinsicProps = GetIntrinsicProps(conn);

            foreach (var di in dimMetadata)
            {
                DimensionInfo dim = JsonConvert.DeserializeObject<DimensionInfo>(di["JSON"]);

                string dimUn = di[MdStrings.DIMENSION_UNIQUE_NAME];
                if (dim.hierarchies != null)
                {
                    foreach (var hinfo in dim.hierarchies)
                    {
                        string hierName = string.IsNullOrEmpty(hinfo.hierarchyName) ? DefaultHierarchyName : hinfo.hierarchyName;
                        string hierUN = dimUn + "." + FixUniqueNamePart(hierName);

                        // A null properties array becomes empty, so the hierarchy still gets the
                        // built-in properties.
                        var properties = dim.properties ?? new PropertyInfo[0];
                        // Union keeps the built-in entries first and drops later entries equal to
                        // earlier ones under PropertyInfo's equality.
                        var mprops = intrinsicProps.Select(p => new PropertyInfo { propertyName = p }).Union(properties);

                        foreach (var pinfo in mprops)
                        {
                            var mdProps = CreateMetadataDictionary();
                            mdProps[MdStrings.DIMENSION_UNIQUE_NAME] = dimUn;
                            mdProps[MdStrings.HIERARCHY_UNIQUE_NAME] = hierUN;
                            mdProps[MdStrings.LEVEL_UNIQUE_NAME] = hierUN;
                            mdProps[MdStrings.PROPERTY_TYPE] = ((int)TalmeVio.Xmla.Metadata.PropertyType.Member).ToString(CultureInfo.InvariantCulture);
                            mdProps[MdStrings.PROPERTY_NAME] = pinfo.propertyName;
                            mdProps[MdStrings.PROPERTY_CAPTION] = pinfo.propertyName;
                            mdProps[MdStrings.DATA_TYPE] = "130"; //16BitChar
                            mdProps[MdStrings.PROPERTY_IS_VISIBLE] = BoolToSchemaString(true);
                            mdProps[MdStrings.PROPERTY_VISIBILITY] = ((int)TalmeVio.Xmla.Metadata.PropertyVisibility.Visible).ToString(CultureInfo.InvariantCulture);
                            rtn.Add(mdProps);
                        }
                    }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Catalog rows get the extra per-row fix before the base fix runs, so the base sees the
        /// already-changed values.
        /// </summary>
        protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
        {
            if (Schema == Schemas.Catalogs)
            {
                this.FixMetadataList(Conn, Rowset, this.FixCatalogMetadata);
            }

            base.FixMetadata(Conn, Schema, Rowset);
        }

        /// <summary>
        /// If the catalog's connection-string value ends with ":rw" in any case, that suffix is
        /// removed. For example, a value ending in ":RW" loses it. A missing or null value is left
        /// as it is.
        /// </summary>
        protected virtual void FixCatalogMetadata(Connection Conn, Dictionary<string, string> Row)
        {
            // fix catalog name to remove r/w info
            if (Row.TryGetValue(Properties.Lordanor.Catalog.AnalysisServicesCS, out string cs))
            {
                if (cs != null && cs.EndsWith(":rw", StringComparison.OrdinalIgnoreCase))
                {
                    Row[Properties.Lordanor.Catalog.AnalysisServicesCS] = cs.ReplaceLast(":rw", "", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Reads MEMBER_KEY from the row and checks the cached member's children. A key not in the
        /// cache gives false, and so do null children, since a null count compared with 0 is false.
        /// A MEMBER_KEY that is missing or not an integer throws.
        /// </summary>
        protected override bool HasChildren(Connection Conn, string UniqueName, Dictionary<string, string> Props)
        {
            string hierarchyUN = Props["HIERARCHY_UNIQUE_NAME"];
            int key = int.Parse(Props["MEMBER_KEY"], CultureInfo.InvariantCulture);
            if (!GetHierarchyMembers(Conn, hierarchyUN).memberLookupByKey.TryGetValue(key, out MemberInfo member))
            {
                return false;
            }

            return member.children?.Count > 0;
        }

        /// <summary>
        /// Internal version of the method to get the children of any member
        /// </summary>
        /// <param name="Conn">The TalmeVio connection object</param>
        /// <param name="UniqueName">The member unique name</param>
        /// <returns>List of member children</returns>
        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
        {
            // Delegates with start 0 and count int.MaxValue, meaning all children.
            return GetMemberChildrenImpl(Conn, UniqueName, 0, int.MaxValue);
        }

        /// <summary>
        /// Internal version of the method to get the children of any member
        /// </summary>
        /// <param name="Conn">The TalmeVio connection object</param>
        /// <param name="UniqueName">The member unique name</param>
        /// <param name="start">The first members to return</param>
        /// <param name="count">The number of members to return</param>
        /// <returns>List of member children</returns>
        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
        {
            // The member is found by MEMBER_NAME in the hierarchy's name lookup. The indexer
            // throws if the name is not cached.
            Dictionary<string, string> PropsMember = this.GetMemberProps(Conn, UniqueName);
            MemberInfo member = GetHierarchyMembers(Conn, PropsMember["HIERARCHY_UNIQUE_NAME"]).memberLookupByName[PropsMember["MEMBER_NAME"]];
            // A leaf member returns an empty list without the calculation or metadata fixes below.
            if (member.children == null)
            {
                return new List<Dictionary<string, string>>();
            }

            // The children sit one level below the parent, so the level properties are fetched for
            // the parent's LEVEL_NUMBER plus 1.
            Dictionary<string, string> PropsLevel = this.GetLevelProps(Conn, PropsMember["HIERARCHY_UNIQUE_NAME"], int.Parse(PropsMember["LEVEL_NUMBER"], CultureInfo.InvariantCulture) + 1);
            string lvlUn = PropsLevel["LEVEL_UNIQUE_NAME"];
            string hierUn = PropsLevel["HIERARCHY_UNIQUE_NAME"];
            string dimUn = PropsLevel["DIMENSION_UNIQUE_NAME"];

            bool useDimKeys = this.UseDimensionKeys(Conn, hierUn);

            var rtn = new List<Dictionary<string, string>>();
            // Pages over the children in cache order. start and count are cast from long to int
            // before Skip and Take.
            foreach (MemberInfo mbr in member.children.Skip((int)start).Take((int)count))
            {
                Dictionary<string, string> props = this.CreateMember(lvlUn, hierUn, dimUn, mbr, useDimKeys);
                rtn.Add(props);
            }

            //fix up children
            this.AddCalculationsToChildren(Conn, UniqueName, rtn);
            FixMetadata(Conn, Schemas.Members, rtn);
            return rtn;
        }

        /// <summary>
        /// Internal version of the method to get the members of a level
        /// </summary>
        /// <param name="Conn">The TalmeVio connection object</param>
        /// <param name="UniqueName">The unique name</param>
        /// <returns>List of member properties</returns>
        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
        {
            // Delegates with start 0 and count int.MaxValue, meaning the whole level.
            return GetLevelMembersImpl(Conn, UniqueName, 0, int.MaxValue);
        }

        /// <summary>
        /// Internal version of the method to get the members of a level
        /// </summary>
        /// <param name="Conn">The TalmeVio connection object</param>
        /// <param name="UniqueName">The unique name</param>
        /// <param name="start">The first members to return</param>
        /// <param name="count">The number of members to return</param>
        /// <returns>List of member properties</returns>
        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
        {
            // Resolves the level unique name into its hierarchy and level number, then uses the
            // hierarchy-based overload.
            Dictionary<string, string> lvlProps = this.GetLevelProps(Conn, UniqueName);
            string hierarchyUN = lvlProps["HIERARCHY_UNIQUE_NAME"];
            int levelNumber = int.Parse(lvlProps["LEVEL_NUMBER"], CultureInfo.InvariantCulture);

            return GetLevelMembersImpl(Conn, hierarchyUN, levelNumber, start, count);
        }

        /// <summary>
        /// Internal version of the method to get the members of a level
        /// </summary>
        /// <param name="Conn">The TalmeVio connection object</param>
        /// <param name="Hierarchy">The parent hierarchy unique name</param>
        /// <param name="LevelNumber">The level number</param>
        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
        {
            // Delegates with start 0 and count int.MaxValue, meaning the whole level.
            return GetLevelMembersImpl(Conn, Hierarchy, LevelNumber, 0, int.MaxValue);
        }

        /// <summary>
        /// Internal version of the method to get the members of a level
        /// </summary>
        private List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber, long start, long count)
        {
            // The members come from the cached tree for the hierarchy. Since FindMembersAtLevel is
            // lazy, Take stops the walk once enough members have been produced.
            HierarchyMembers cachedData = GetHierarchyMembers(Conn, Hierarchy);

            //find all members at level from our tree of member objects (this is built when we get data from server)
            IEnumerable<MemberInfo> Members = FindMembersAtLevel(cachedData.members, LevelNumber);

            Dictionary<string, string> lself = this.GetLevelProps(Conn, Hierarchy, LevelNumber);
            string lvlUn = lself["LEVEL_UNIQUE_NAME"];
            string hierUn = lself["HIERARCHY_UNIQUE_NAME"];
            string dimUn = lself["DIMENSION_UNIQUE_NAME"];

            bool useDimKeys = this.UseDimensionKeys(Conn, hierUn);

            var rtn = new List<Dictionary<string, string>>();
            foreach (MemberInfo mbr in Members.Skip((int)start).Take((int)count))
            {
                Dictionary<string, string> props = this.CreateMember(lvlUn, hierUn, dimUn, mbr, useDimKeys);
                rtn.Add(props);
            }

            //fix up children
            this.AddCalculationsToLevel(Conn, Hierarchy, LevelNumber, rtn);
            FixMetadata(Conn, Schemas.Members, rtn);
            return rtn;
        }

        /// <summary>
        /// Looks up the member's own level by its LevelNumber and the key mode for the hierarchy,
        /// then builds the row.
        /// </summary>
        internal Dictionary<string, string> CreateMember(Connection conn, string hierUn, MemberInfo m)
        {
            var lself = GetLevelProps(conn, hierUn, m.LevelNumber);
            string lvlUn = lself[MdStrings.LEVEL_UNIQUE_NAME];
            string dimUn = lself[MdStrings.DIMENSION_UNIQUE_NAME];
            bool useDimKeys = UseDimensionKeys(conn, hierUn);
            return CreateMember(lvlUn, hierUn, dimUn, m, useDimKeys);
        }

        /// <summary>
        /// Builds a member row. CHILDREN_CARDINALITY is 0 when children is null, and
        /// PARENT_UNIQUE_NAME is null for a root. The parent's name uses the same key-or-name mode
        /// as the member's own name.
        /// </summary>
        internal Dictionary<string, string> CreateMember(string lvlUn, string hierUn,
            string dimUn, MemberInfo m, bool useDimKeys)
        {
            var mdProps = CreateMetadataDictionary();
            mdProps[MdStrings.MEMBER_UNIQUE_NAME] = GetMemberUniqueName(useDimKeys, hierUn, m);
            mdProps[MdStrings.MEMBER_NAME] = m.Name;
            mdProps[MdStrings.MEMBER_CAPTION] = m.Caption;
            mdProps[MdStrings.LEVEL_UNIQUE_NAME] = lvlUn;
            mdProps[MdStrings.LEVEL_NUMBER] = m.LevelNumber.ToString(CultureInfo.InvariantCulture);
            mdProps[MdStrings.MEMBER_TYPE] = ((int)Xmla.Metadata.MemberType.Regular).ToString(CultureInfo.InvariantCulture);
            mdProps[MdStrings.DIMENSION_UNIQUE_NAME] = dimUn;
            mdProps[MdStrings.HIERARCHY_UNIQUE_NAME] = hierUn;
            mdProps[MdStrings.CHILDREN_CARDINALITY] = (m.children?.Count ?? 0).ToString(CultureInfo.InvariantCulture);
            mdProps[MdStrings.PARENT_UNIQUE_NAME] = m.parent == null ? null : GetMemberUniqueName(useDimKeys, hierUn, m.parent);
            mdProps[MdStrings.MEMBER_KEY] = m.Key.ToString(CultureInfo.InvariantCulture);
            mdProps[MdStrings.MEMBER_ORDINAL] = null;
            mdProps[MdStrings.XL3_HAS_CHILDREN] = BoolToSchemaString(m.children?.Count > 0);

            // Custom properties are copied last, so one whose key matches a fixed column
            // overwrites it. Null values stay null.
            if (m.properties != null)
            {
                foreach (var prop in m.properties)
                {
                    mdProps[prop.Key] = prop.Value?.ToString();
                }
            }

            return mdProps;
        }

        /// <summary>
        /// Chooses key form or name form from the hierarchy's UseDimensionKeys setting.
        /// </summary>
        internal string GetMemberUniqueName(Connection conn, string hierUn, MemberInfo m)
        {
            return GetMemberUniqueName(UseDimensionKeys(conn, hierUn), hierUn, m);
        }

        internal static string GetMemberUniqueName(bool useKey, string hierUn, MemberInfo m)
        {
            return GetMemberUniqueName(useKey, hierUn, m.Key, m.Name);
        }

        /// <summary>
        /// In key mode the name is hierUn + ".&amp;[key]", for example hierUn + ".&amp;[42]".
        /// Otherwise it is hierUn + "." + the escaped name. The all member, with AllMemberKey and
        /// name "*", is always written by name, which keeps it equal to the "*" default member
        /// built in RetrieveHierarchies.
        /// </summary>
        internal static string GetMemberUniqueName(bool useKey, string hierUn, int key, string name)
        {
            if (useKey && key == AllMemberKey && name == "*")
            {
                useKey = false;
            }
            return hierUn + "." + (useKey ? "&[" + key.ToString(CultureInfo.InvariantCulture) + "]" : FixUniqueNamePart(name));
        }

        /// <summary>
        /// Uses the resolved unique name when there is one, and falls back to the base behaviour
        /// only when resolution returns null.
        /// </summary>
        public override string FixMemberNameForQuery(Connection Conn, string Member, string Dimension)
        {
            string un = this.GetMemberUniqueNameFromCaptionOrKey(Conn, Dimension, Member);
            if (un != null)
            {
                return un;
            }
            return base.FixMemberNameForQuery(Conn, Member, Dimension);
        }

        /// <summary>
        /// True for non-empty text that starts with '#', for example "#Top". Such text is resolved
        /// through the tag keys instead of as a caption.
        /// </summary>
        internal static bool IsCaptionTag(string cap)
        {
            return !cap.IsNullOrEmpty() && cap[0] == '#';
        }

        /// <summary>
        /// Tries each lookup in turn. A tag resolves to its first key and returns key or name form
        /// by the hierarchy's setting. Otherwise a direct cache match is tried, and then the text
        /// is parsed as an integer key; both of these return the name form. Because the cache match
        /// comes first, a caption such as "12" beats the member whose key is 12. If nothing
        /// matches, including a tag with no usable key, the text itself is normalised and passed to
        /// the base.
        /// </summary>
        public override string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
        {
            //only do lookups for captions not unique names or members objects
            if (!IsMemberUniqueName(CaptionOrKey))
            {
                HierarchyMembers members = GetHierarchyMembers(Conn, Hierarchy);

                if (IsCaptionTag(CaptionOrKey))
                {
                    var keys = this.GetTagKeys(Conn, Hierarchy, CaptionOrKey);
                    if (keys.Count > 0 && members.memberLookupByKey.TryGetValue(keys[0], out var m))
                    {
                        return this.GetMemberUniqueName(Conn, Hierarchy, m);
                    }
                }
                else if (members.TryGetValue(CaptionOrKey, out var m))
                {
                    return FixMemberName(m.Name, Hierarchy);
                }
                else if (int.TryParse(CaptionOrKey, out int key))
                {
                    //handle a query that sometimes uses the key directly
                    if (members.memberLookupByKey.TryGetValue(key, out m))
                    {
                        return FixMemberName(m.Name, Hierarchy);
                    }
                }
                CaptionOrKey = FixMemberName(CaptionOrKey, Hierarchy);
            }

            return base.GetMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey);
        }

        /// <summary>
        /// Normally returns the parsed MEMBER_KEY property. On a MetadataException it tries to read
        /// the key from the name itself, and rethrows the original exception if that fails.
        /// </summary>
        internal int GetKeyFromUniqueName(Connection conn, string uniqueName)
        {
            try
            {
                return int.Parse(GetMemberProp(conn, uniqueName, MdStrings.MEMBER_KEY), CultureInfo.InvariantCulture);
            }
            catch (MetadataException)
            {
                // Only names with at least three parts are tried. A key-form name such as
                // "[D].[H].&[17]" gives 17 straight from its third part.
                if (MdxParser.TryParseUniqueNameParts(uniqueName, out string[] parts, true, out bool isKey))
                {
                    if (parts.Length > 2)
                    {
                        //handle case where we fail to find the member property, but we are pretty sure
                        //   the expression syntax is well formed like an mdx unique name, but can't be resolved
                        //  (e.g. hidden member), we can still get the key with this heuristic

                        if (isKey && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                            out int key))
                        {
                            return key;
                        }
                        else if (!isKey)
                        {
                            //with a name lookup we need to fix up name
                            //  e.g. Hierarchy.[My Name] -> Hierarchy.[(All)]
                            //  if the client sends a named unique name, we can look up the real one
                            try
                            {
                                // A name-form member is looked up in the name table of the
                                // hierarchy built from the first two parts. Any error in this
                                // lookup is swallowed so the original exception is rethrown below.
                                string hierUN = FixUniqueNameParts(parts[0], parts[1]);
                                HierarchyMembers members = GetHierarchyMembers(conn, hierUN);
                                if (members.memberLookupByName.TryGetValue(parts[2], out var member))
                                {
                                    return member.Key;
                                }
                            }
                            catch { }
                        }
                    }
                }
                // The bare throw rethrows the original MetadataException with its stack trace
                // intact.
                throw;
            }
        }

        /// <summary>
        /// Walks the tree depth first and lazily, yielding members at the target level in tree
        /// order. It only descends into members above the target level. For target 2, each root at
        /// level 0 leads to its level-1 children, whose level-2 children are yielded.
        /// </summary>
        private IEnumerable<MemberInfo> FindMembersAtLevel(IEnumerable<MemberInfo> members, int levelNumber)
        {
            foreach (MemberInfo mbr in members)
            {
                if (mbr.LevelNumber == levelNumber)
                {
                    yield return mbr;
                }
                else if (mbr.LevelNumber < levelNumber)
                {
                    if (mbr.children != null)
                    {
                        foreach (MemberInfo member in FindMembersAtLevel(mbr.children, levelNumber))
                        {
                            yield return member;
                        }
                    }
                }
            }
        }
    }
}
