/*
 * Resolves OLAP member unique names from a caption or key and answers metadata questions about
 * hierarchies, dimensions, levels, KPIs, measures and member properties by reading provider schema
 * rowsets. Member name resolution tries a fixed chain of lookups: tabular translation, a Members
 * row by caption and then by key, aliases, the name cache, the raw input if it is already a unique
 * name, and finally a caption search whose result is cached. Writeability checks combine
 * lowest-level maps with member type and child flags. Member properties are loaded from the
 * provider once, stored in the user cache under a computed XL3_UNIQUE_NAME, and then filtered in
 * memory by hierarchy, level, system type and visibility. Property unique names are composed per
 * server type in a form that SplitPropertyUniqueName can take apart again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Cache;
using TalmeVio.Resources;
using TalmeVio;


namespace TalmeVio.Data.AnalysisServices
{
    public abstract partial class DataAccessorBase
    {
        #region UniqueName Resolver
        /// <summary>
        /// Returns the first hit from the lookup chain, so an earlier step always wins over a later
        /// one. If every step misses, a MetadataException is thrown. Any exception, including that
        /// one, goes through TryConvertException: a converted exception is thrown if there is one,
        /// and otherwise the original is rethrown with its stack intact.
        /// </summary>
        public virtual string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
        {
            try
            {
                string UniqueName;
                Dictionary<string, string> Row;

                // Runs only when UseTabularTranslation allows it. A miss here falls through to the
                // ordinary schema lookups below rather than ending the search.
                if (UseTabularTranslation(Conn) && TryGetTabularTranslatedUniqueName(Conn, Hierarchy, CaptionOrKey, out UniqueName))
                {
                    return UniqueName;
                }

                // The input is first treated as a caption, fixed into member-name form for this
                // hierarchy, and looked up as a single Members row.
                string MemberCaption = FixMemberName(CaptionOrKey, Hierarchy);

                if (TryGetOlapRow(Conn, Schemas.Members, MemberCaption, 8, out Row))
                    return Row["MEMBER_UNIQUE_NAME"];

                // The second attempt treats the same input as a member key. It runs only when the
                // caption form found no row.
                string MemberKey = FixMemberNameAsKeyInternal(CaptionOrKey, Hierarchy);

                if (TryGetOlapRow(Conn, Schemas.Members, MemberKey, 8, out Row))
                    return Row["MEMBER_UNIQUE_NAME"];

                // Try and find via alias...
                if (TryGetUniqueNameFromAlias(Conn, Hierarchy, CaptionOrKey, out UniqueName))
                {
                    return UniqueName;
                }
                // The negative-cache flag is ignored here, so a cached miss does not stop the
                // unique-name check and caption search that follow.
                if (TryGetMemberUniqueNameFromCaptionOrKeyFromCache(Conn, Hierarchy, CaptionOrKey, out UniqueName, out bool IsNegativeCached))
                    return UniqueName;

                // Input that already looks like a unique name and was not found above is returned
                // unchanged, without any further check.
                if (IsMemberUniqueName(CaptionOrKey))
                    return CaptionOrKey;


                // When several members share a caption, only the first row of the search is used.
                // Its name is cached, so the next call for the same input can be answered by the
                // cache lookup above.
                Row = GetMembersFromCaption(Conn, Hierarchy, CaptionOrKey).FirstOrDefault();
                {
                    if (Row != null)
                    {
                        UniqueName = Row["MEMBER_UNIQUE_NAME"];
                        TryCacheMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey, UniqueName);
                        return UniqueName;
                    }
                }

                // The message comes from the localized resource for LangID and has the caller's
                // original text inserted.
                throw new MetadataException(String.Format(TextResources.GetString("exObjectNotFound", LangID), CaptionOrKey));
            }
            catch (Exception OriginalEx)
            {
                Exception Ex2;
                if (TryConvertException(OriginalEx, out Ex2))
                    throw Ex2;
                else
                    throw;
            }
        }

        /// <summary>
        /// A cached hit returns at once, and a cached miss returns false without building a
        /// resolver. Otherwise the resolver's answer is handed to the cache whether or not it is
        /// null, and success means only that the answer is non-null.
        /// </summary>
        public bool TryGetTabularTranslatedUniqueName(Connection Conn, string Hierarchy, string CaptionOrKey, out string uniqueName)
        {

            if (TryGetMemberUniqueNameFromCaptionOrKeyFromCache(Conn, Hierarchy, CaptionOrKey, out uniqueName, out bool IsNegativeCached))
                return true;

            else if (IsNegativeCached)
                return false;

            else
            {

                TabularTranslationResolver translationRes = new TabularTranslationResolver(this, Conn, this.Aliases);
                uniqueName = translationRes.GetUniqueNameFromTranslatedCaption(Hierarchy, CaptionOrKey);

                TryCacheMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey, uniqueName);
                return uniqueName != null;
            }
        }


        /// <summary>
        /// Inputs that are already unique names are refused at once, so the caller moves on to its
        /// next step. Otherwise the Members alias table is tried in two ways: first the unique
        /// names registered for the caption, then a search on the per-level alias properties of
        /// levels in this hierarchy.
        /// </summary>
        public bool TryGetUniqueNameFromAlias(Connection Conn, string Hierarchy, string Caption, out string UniqueName)
        {
            if (IsMemberUniqueName(Caption))
            {
                UniqueName = null;
                return false;
            }

            // Try and find via alias...

            SchemaAlias Aliases;
            if (this.Aliases.TryGetAliases(Conn, Schemas.Members, out Aliases))
            {
                if (Aliases.HasAliases)  
                {
                    // Several alias entries can share a caption when hierarchies have common
                    // levels. The first one whose HIERARCHY_UNIQUE_NAME equals the requested
                    // hierarchy is taken.
                    foreach (string UN in Aliases.GetUniqueNamesForCaption(Caption))
                    {
                        // Find the first one that works, for hierarchies that have common levels
                        if (GetMemberProp(Conn, UN, "HIERARCHY_UNIQUE_NAME") == Hierarchy)
                        {
                            UniqueName = UN;
                            return true;
                        }
                    }

                    // The cast is direct and unchecked, so this path needs the alias object to be
                    // a SchemaAliasByLevel.
                    SchemaAliasByLevel alias = (SchemaAliasByLevel)Aliases;
                    if (alias.AliasProperties.Count > 0)
                    {
                        // One search object is reused for every level. Its Level and Property are
                        // overwritten on each pass, while the caption, the exact match and the
                        // case-insensitive setting stay the same.
                        MemberSearchParameters SearchParams = new MemberSearchParameters(Caption, SearchStringTypes.Exact, CaseSensitivities.Insensitive);
                        foreach (KeyValuePair<string, string> KeyVal in alias.AliasProperties)
                        {
                            //Find the right hierarchy
                            if (GetLevelProp(Conn, KeyVal.Key, "HIERARCHY_UNIQUE_NAME") == Hierarchy)
                            {

                                SearchParams.Level = KeyVal.Key;
                                SearchParams.Property = KeyVal.Value;
                                List<Dictionary<string, string>> Members = this.SearchMembers(Conn, Hierarchy, SearchParams, null);
                                // Find the first one that works, for hierarchies that have common levels
                                if (Members.Count == 1)
                                {
                                    UniqueName = Members[0]["MEMBER_UNIQUE_NAME"];
                                    return true;
                                }
                            }
                        }//foreach
                    }
                }
            }

            UniqueName = null;
            return false;
        }
        #endregion


        #region IsMemberWriteable stuff

        // Used by UpdateConn for filtering plan effect members
        protected string GetFirstMeasureGroup(Connection Conn, out bool IsOnlyMeasureGroup)
        {
            // Without measure-group support, the cube is reported as having one group and no name.
            // With support but an empty rowset, the result is null and the flag is false.
            if (GetProviderSupportsProp(Conn, "MEASUREGROUP_SUPPORT"))
            {
                List<Dictionary<string, string>> Groups = GetOlapRowset(Conn, Schemas.MeasureGroups, "MEASUREGROUP_NAME", 3);
                IsOnlyMeasureGroup = (Groups.Count == 1);
                return (Groups.Count > 0 ? Groups[0]["MEASUREGROUP_NAME"] : null);
            }
            IsOnlyMeasureGroup = true;
            return null; //no m/groups
        }

        protected Dictionary<string, int> GetLowestLevels(Connection Conn)
        {
            return GetLowestLevels(Conn, null);
        }

        /// <summary>
        /// The lowest level of each hierarchy comes from measure-group granularity when the
        /// provider supports it, and otherwise from each hierarchy's own level count.
        /// </summary>
        protected Dictionary<string, int> GetLowestLevels(Connection Conn, string MeasureGroup)
        {
            if (GetProviderSupportsProp(Conn, "MEASUREGROUP_SUPPORT"))
                return GetLowestLevelsUsingMeasureGroups(Conn, MeasureGroup);
            else
                return GetLowestLevelsIgnoringMeasureGroups(Conn);
        }

        /// <summary>
        /// For each dimension in the measure-group dimensions rowset, the granularity attribute is
        /// read. Every level in that dimension whose fixed attribute hierarchy name equals this
        /// attribute is recorded as hierarchy unique name mapped to LEVEL_NUMBER.
        /// </summary>
        protected Dictionary<string, int> GetLowestLevelsUsingMeasureGroups(Connection Conn, string MeasureGroup)
        {
            object[] Restrictions = { Conn.Database.Value, null, Conn.Cube.Value, MeasureGroup };
            FixRestrictions(Conn, Restrictions);

            List<Dictionary<string, string>> MeasureGroupDimensions = GetOlapRowset(Conn, Schemas.MeasureGroupDimensions, Restrictions);
            Dictionary<string, int> LowestLevels = new Dictionary<string, int>();
            List<string> Dims = new List<string>();
            foreach (Dictionary<string, string> MeasureGroupDimension in MeasureGroupDimensions)
            {
                string DimUn = MeasureGroupDimension["DIMENSION_UNIQUE_NAME"];
                // A dimension can appear in several rows. The Dims list makes sure each
                // dimension's levels are queried and added only once, so Add below does not
                // receive the same hierarchies twice.
                if (!Dims.Contains(DimUn))
                {
                    Dims.Add(DimUn);
                    string GranularityAttr = MeasureGroupDimension["DIMENSION_GRANULARITY"];

                    //Get the level # for this level
                    object[] RestrictionsLevel = { Conn.Database.Value, null, Conn.Cube.Value, DimUn };

                    // The level restrictions are fixed before the level query runs.
                    FixRestrictions(Conn, RestrictionsLevel);

                    foreach (Dictionary<string, string> Level in GetOlapRowset(Conn, Schemas.Levels, RestrictionsLevel))
                    {
                        if (FixAttributeName(Level["LEVEL_ATTRIBUTE_HIERARCHY_NAME"], DimUn) == GranularityAttr)
                        {
                            int LevelNo = System.Convert.ToInt32(Level["LEVEL_NUMBER"]);
                            // Each hierarchy containing the granularity attribute gets one entry.
                            // A second matching level in the same hierarchy would make
                            // Dictionary.Add throw.
                            LowestLevels.Add(Level["HIERARCHY_UNIQUE_NAME"], LevelNo);
                        }
                    }
                }
            }

            return LowestLevels;
        }

        /// <summary>
        /// The lowest level is taken as the level count minus one because LEVEL_NUMBER starts at 0.
        /// For example, a hierarchy with 4 levels maps to 3, and a hierarchy with no levels would
        /// map to -1.
        /// </summary>
        protected Dictionary<string, int> GetLowestLevelsIgnoringMeasureGroups(Connection Conn)
        {
            Dictionary<string, int> LowestLevels = new Dictionary<string, int>();

            foreach (Dictionary<string, string> Hierarchy in GetHierarchies(Conn))
            {
                string hierarchyUn = Hierarchy["HIERARCHY_UNIQUE_NAME"];
                int LevelCount = System.Convert.ToInt32(GetHierProp(Conn, hierarchyUn, "XL3_LEVEL_COUNT"));
                LowestLevels.Add(hierarchyUn, LevelCount - 1);
            }
            return LowestLevels;
        }

        public bool IsMemberWriteable(Connection Conn, string UniqueName)
        {
            return IsMemberWriteable(Conn, UniqueName, null);
        }

        /// <summary>
        /// The measure group is not consulted. A member is writeable exactly when it is a
        /// non-formula leaf.
        /// </summary>
        public bool IsMemberWriteable(Connection Conn, string UniqueName, string MeasureGroup)
        { 
            return IsMemberLeafNonCalc(Conn, UniqueName);
        }

        protected bool IsMemberLeafNonCalc(Connection Conn, string UniqueName)
        {
            // This makes two separate member property lookups. Formula members and members with
            // children are both rejected.
            int Type = System.Convert.ToInt32(GetMemberProp(Conn, UniqueName, "MEMBER_TYPE"));
            return (Type != (int)TalmeVio.View.MemberType.MDMEMBER_TYPE_FORMULA && !SchemaStringToBool(GetMemberProp(Conn, UniqueName, "XL3_HAS_CHILDREN")));
        }

        // Gets the custom member properties - the member properties that are standard are not included.
        public Dictionary<string, string> GetMemberCustomProperties(Connection Conn, string UniqueName)
        {
            object[] Restrictions = { Conn.Database.Value, null, Conn.Cube.Value, null, null, null, null, null, UniqueName };
            FixRestrictions(Conn, Restrictions);

            Dictionary<string, string> Row;
            // The member row must exist. The properties copied are the user-defined ones of its
            // level, with system and hidden properties excluded by the false, false arguments.
            if (!TryGetOlapRow(Conn, Schemas.Members, UniqueName, 8, out Row))
                throw new MetadataException("Incorrect row count.");

            string LevelUn = Row["LEVEL_UNIQUE_NAME"];
            List<Dictionary<string, string>> MemberProps
                = GetMemberPropertiesByLevel(Conn, LevelUn, false, false);
            Dictionary<string, string> Return = CreateMetadataDictionary();
            for (int i = 0; i < MemberProps.Count; i++)
            {
                string MemPropName = MemberProps[i]["PROPERTY_NAME"];
                // Each property name is used as a column of the member row, so that row must carry
                // a value for every property returned.
                Return[MemPropName] = Row[MemPropName];
            }
            return Return;
        }
        #endregion

        #region Metadata Properties

        /// <summary>
        /// These KPI and measure wrappers pair a schema with its fixed argument to GetOlapProp or
        /// GetOlapProps, so callers choose a wrapper rather than the number.
        /// </summary>
        public string GetKpiProp(Connection Conn, string UniqueName, string Prop)
        {
            return GetOlapProp(Conn, Schemas.Kpis, UniqueName, 3, Prop);
        }
        public Dictionary<string, string> GetKpiProps(Connection Conn, string UniqueName)
        {
            return GetOlapProps(Conn, Schemas.Kpis, UniqueName, 3);
        }
        public string GetMeasureProp(Connection Conn, string UniqueName, string Prop)
        {
            return GetOlapProp(Conn, Schemas.Measures, UniqueName, 4, Prop);
        }
        public Dictionary<string, string> GetMeasureProps(Connection Conn, string UniqueName)
        {
            return GetOlapProps(Conn, Schemas.Measures, UniqueName, 4);
        }
        public virtual string GetHierProp(Connection Conn, string UniqueName, string Prop)
        {
            // The result is discarded. This call runs only for its visibility check, so asking for
            // any single property of a hidden hierarchy throws object-not-found.
            GetHierProps(Conn, UniqueName);

            // XL3_LEVEL_COUNT is not read from the rowset. It is computed by the delegate as the
            // number of levels GetHierLevels returns, formatted as text.
            if (Prop == "XL3_LEVEL_COUNT")
                return GetCustomProp(Conn, Schemas.Hierarchies, UniqueName, 5, Prop,
                    delegate (Dictionary<string, string> Props)
                    {
                        return (GetHierLevels(Conn, Props["HIERARCHY_UNIQUE_NAME"])).Count.ToString();
                    }
                );

            return GetOlapProp(Conn, Schemas.Hierarchies, UniqueName, 5, Prop);
        }
        public HierOrigin GetHierOrigin(Connection Conn, string UniqueName)
        {
            bool IsCalcMember;
            bool IsAttribute;
            // HIERARCHY_ORIGIN is decoded into two flags. The overload below does the same from a
            // row the caller already has, which avoids another lookup.
            GetHierOriginProps(GetHierProp(Conn, UniqueName, "HIERARCHY_ORIGIN"), out IsCalcMember, out IsAttribute);
            return new HierOrigin(IsCalcMember, IsAttribute);
        }
        public HierOrigin GetHierOrigin(Dictionary<string, string> hierProps)
        {
            bool IsCalcMember;
            bool IsAttribute;
            GetHierOriginProps(hierProps["HIERARCHY_ORIGIN"], out IsCalcMember, out IsAttribute);
            return new HierOrigin(IsCalcMember, IsAttribute);
        }

        public DimensionTypes GetHierType(Connection Conn, string UniqueName)
        {
            return DimensionTypeFromProvider(GetHierProp(Conn, UniqueName, "DIMENSION_TYPE"));
        }

        public DimensionTypes GetDimType(Connection Conn, string UniqueName)
        {
            return DimensionTypeFromProvider(GetDimProp(Conn, UniqueName, "DIMENSION_TYPE"));
        }

        public Dictionary<string, string> GetHierProps(Connection Conn, string UniqueName)
        {
            Dictionary<string, string> Row = GetOlapProps(Conn, Schemas.Hierarchies, UniqueName, 5);

            // Hierarchies that ShowHierarchy rejects are reported as not found, so to callers they
            // look missing rather than hidden.
            if (!ShowHierarchy(Conn, Row))
                ThrowObjectNotFoundException(UniqueName);
            return Row;
        }

        public List<Dictionary<string, string>> GetHierAliases(Connection Conn, string UniqueName)
        {
            return new List<Dictionary<string, string>>();
        }

        public virtual string GetDimProp(Connection Conn, string UniqueName, string Prop)
        {
            // XL3_HIERARCHY_COUNT is computed as the number of hierarchies GetDimHiers returns for
            // the dimension.
            if (Prop == "XL3_HIERARCHY_COUNT")
                return GetCustomProp(Conn, Schemas.Dimensions, UniqueName, 4, Prop,
                    delegate (Dictionary<string, string> Props)
                    {
                        return (GetDimHiers(Conn, Props["DIMENSION_UNIQUE_NAME"])).Count.ToString();
                    }
                );

            // The order of preference is the provider's DEFAULT_HIERARCHY if it is among the
            // dimension's hierarchies, then the first non-attribute hierarchy (only when origin is
            // supported), then the first hierarchy, and null if there are none. For example, with
            // hierarchies A (attribute), B (user) and C, a default of C returns C, an unknown
            // default returns B, and without origin support A is returned.
            if (Prop == "XL3_DEFAULT_HIERARCHY")
                return GetCustomProp(
                    Conn,
                    Schemas.Dimensions,
                    UniqueName,
                    4,
                    Prop,
                    delegate (Dictionary<string, string> Props)
                    {
                        List<Dictionary<string, string>> dimHiers = GetDimHiers(Conn, Props["DIMENSION_UNIQUE_NAME"]);

                        string providerDefaultHiearchy = Props["DEFAULT_HIERARCHY"];

                        string bestOriginHiearchy = null;
                        bool supportsOrigin = ProviderSupportsRowsetProperty(GetServerType(Conn), "HIERARCHY_ORIGIN");

                        foreach (Dictionary<string, string> dimHier in dimHiers)
                        {
                            string dimHierUn = dimHier["HIERARCHY_UNIQUE_NAME"];
                            if (dimHierUn == providerDefaultHiearchy)
                            {
                                return dimHierUn;
                            }
                            else if (supportsOrigin && string.IsNullOrEmpty(bestOriginHiearchy))
                            {
                                bool IsCalcMember = false;
                                bool IsAttribute = false;
                                GetHierOriginProps(dimHier["HIERARCHY_ORIGIN"], out IsCalcMember, out IsAttribute);
                                if (!IsAttribute)
                                {
                                    bestOriginHiearchy = dimHierUn;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(bestOriginHiearchy))
                        {
                            return bestOriginHiearchy;
                        }
                        else if (dimHiers.Count > 0)
                        {
                            return dimHiers[0]["HIERARCHY_UNIQUE_NAME"];
                        }
                        return null;
                    }
                );

            return GetOlapProp(Conn, Schemas.Dimensions, UniqueName, 4, Prop);
        }
        public Dictionary<string, string> GetDimProps(Connection Conn, string UniqueName)
        {
            return GetOlapProps(Conn, Schemas.Dimensions, UniqueName, 4);
        }
        public Dictionary<string, string> GetViewProps(Connection Conn, string UniqueName)
        {
            return GetOlapProps(Conn, Schemas.Views, UniqueName, 3);
        }

        public string GetLevelProp(Connection Conn, string UniqueName, string Prop)
        {
            // An unknown property name throws KeyNotFoundException from the indexer, not a
            // MetadataException.
            return this.GetLevelProps(Conn, UniqueName)[Prop];
        }
        public string GetLevelProp(Connection Conn, string Hierarchy, int LevelNumber, string Prop)
        {
            return this.GetLevelProps(Conn, Hierarchy, LevelNumber)[Prop];
        }
        public virtual Dictionary<string, string> GetLevelProps(Connection Conn, string UniqueName)
        {
            Dictionary<string, string> Row;
            // The cache is checked first. On a miss, all levels are scanned and the first match is
            // taken.
            if (!TryGetCachedRow(Conn, Schemas.Levels, UniqueName, out Row))
            {
                // In cases of ambiguity, the example being 2005 - where hierarchies can share the same levels,the first parent (hierarchyunique name) will be returned
                Row = GetLevels(Conn).FirstOrDefault(l => l["LEVEL_UNIQUE_NAME"] == UniqueName);
                if (Row == null) throw new MetadataException("Level " + UniqueName + " not found.");
            }
            return Row;
        }
        public virtual Dictionary<string, string> GetLevelProps(Connection Conn, string Hierarchy, int LevelNumber)
        {
            // The level number is formatted with the invariant culture so it matches the rowset's
            // LEVEL_NUMBER text exactly; for example, 2 becomes "2". Both the cache predicate and
            // the fallback scan compare strings.
            string lvlno = LevelNumber.ToString(CultureInfo.InvariantCulture);

            Dictionary<string, string> Row;
            if (!TryGetCachedRow(Conn, Schemas.Levels, d => d["HIERARCHY_UNIQUE_NAME"] == Hierarchy && d["LEVEL_NUMBER"] == lvlno, out Row))
            {
                Row = GetHierLevels(Conn, Hierarchy).FirstOrDefault(lvl => lvl["LEVEL_NUMBER"] == lvlno);
                if (Row == null) throw new MetadataException("Level " + Hierarchy + ", no. " + lvlno + " not found.");
            }
            return Row;
        }

        // Gives an UN for the LEVEL or HIERARCHY, and a PROPERTY name

        protected virtual void SplitPropertyUniqueName(Connection conn, string propUn, out string levelUn, out string propName)
        {
            //get last instance of "].["
            int finalSplit = propUn.LastIndexOf("].[");
            if (finalSplit == -1)
                throw new MetadataException("Could not find " + propUn);

            levelUn = propUn.Substring(0, finalSplit + 1);

             propName = propUn.Substring(finalSplit + 3, propUn.Length - finalSplit - 4);
        }

        /// <summary>
        /// Returns the whole user-defined member-property rowset, reloading it from the provider
        /// only when the user cache does not hold it as complete.
        /// </summary>
        private List<Dictionary<string, string>> GetMemberProperties(Connection Conn)
        {
            List<Dictionary<string, string>> memberProps = null;
            PolicyItem cachePolicy = GetCachePolicy(Conn, Schemas.MemberProperties);
            List<string> cachedKeys;
            // The rowset counts as cached only when it is marked complete and its values can also
            // be fetched. If it is marked complete but the fetch fails, stored keys mean the cache
            // is inconsistent, so it is cleared and reloaded; no keys means it was cached as
            // empty.
            if (_UserCache.GetEntireRowsetCached(Conn,  Schemas.MemberProperties, cachePolicy, out cachedKeys) &&
                !_UserCache.TryGetValues(Conn, Schemas.MemberProperties, cachePolicy, out memberProps))
            {
                // When cachedKeys is null, the null-conditional comparison is false, so a missing
                // key list is treated as an empty rowset.
                if (cachedKeys?.Count > 0)
                    _UserCache.Clear(Conn, Schemas.MemberProperties, cachePolicy);
                else
                    memberProps = new List<Dictionary<string, string>>();
            }

            if (memberProps == null)
            {
                // The final restriction limits the query to user-defined properties. The nulls
                // leave the other restriction positions open.
                object[] restrictions = { Conn.Database.Value, null, Conn.Cube.Value, null, null, null, null, null, null, null, null, null, MemberPropertyOrigin.UserDefined };
                FixRestrictions(Conn, restrictions);

                memberProps = GetOlapRowset(Conn, Schemas.MemberProperties, restrictions);

                foreach (Dictionary<string, string> Row in memberProps)
                {
                    // XL3_UNIQUE_NAME is added before caching because the rows are cached under
                    // that column as their key.
                    Row["XL3_UNIQUE_NAME"] = FixMemberPropertyName(Conn, Row);
                }


                TryCacheOlapRowset(Conn, Schemas.MemberProperties, "XL3_UNIQUE_NAME", memberProps);
                _UserCache.SetEntireRowsetCached(Conn, Schemas.MemberProperties, cachePolicy, true);
            }
            return memberProps;
        }

        protected virtual string FixMemberPropertyName(Connection conn, Dictionary<string, string> row)
        {
            return FixMemberName(row["PROPERTY_NAME"], row["LEVEL_UNIQUE_NAME"]);
        }

        /// <summary>
        /// A property passes if system properties are allowed or its PROPERTY_TYPE has the System
        /// bit clear, and if hidden ones are allowed or it is visible. For example, a property with
        /// the System bit set is dropped when displaySystemProperties is false. Visibility accepts
        /// either a true schema string or the literal "True".
        /// </summary>
        protected bool MemberProperytPredicate(Dictionary<string, string> prop, 
                                                bool displaySystemProperties, 
                                                bool displayHidden)
        {
            return (displaySystemProperties || (Convert.ToInt32(prop["PROPERTY_TYPE"]) & (int)MemberPropertyTypes.System) == 0) &&
                (displayHidden || SchemaStringToBool(prop["PROPERTY_IS_VISIBLE"]) || prop["PROPERTY_IS_VISIBLE"] == bool.TrueString);
        }

        public List<Dictionary<string, string>> GetMemberProperties(Connection connection, bool displaySystemProperties, bool displayHidden)
        {
            // Each call filters the full rowset into a new list. The row dictionaries in it are
            // the same ones GetMemberProperties returned.
            return GetMemberProperties(connection)
                .Where(prop => MemberProperytPredicate(prop, displaySystemProperties, displayHidden))
                .ToList();
        }

        public List<Dictionary<string, string>> GetMemberPropertiesByHierarchy(Connection connection, string uniqueName, bool displaySystemProperties, bool displayHidden)
        {
            // .Net version
            return GetMemberProperties(connection)
                .Where(prop => prop["HIERARCHY_UNIQUE_NAME"] == uniqueName &&
                        MemberProperytPredicate(prop, displaySystemProperties, displayHidden))
                .ToList();
        }

        /// <summary>
        /// As above, for callers that name their filters. No average or slicer-only filter is kept
        /// here, so with both off (the default) the list is the plain one.
        /// </summary>
        protected List<Dictionary<string, string>> GetMemberPropertiesByHierarchy(Connection connection, string uniqueName, bool displaySystemProperties = false, bool displayHidden = false, bool withAvg = false, bool OnlySlicerProps = false)
        {
            // With exactly four arguments, C# binds to the public overload, because candidates
            // that need no default values win. This call therefore forwards rather than recursing.
            return GetMemberPropertiesByHierarchy(connection, uniqueName, displaySystemProperties, displayHidden);
        }

        public List<Dictionary<string, string>> GetMemberPropertiesByHierarchyForAllLevels(Connection connection, string uniqueName, bool displaySystemProperties, bool displayHidden)
        {
            // .Net version
            return GetMemberProperties(connection)
                .Where(prop => prop["LEVEL_UNIQUE_NAME"] == uniqueName &&
                                MemberProperytPredicate(prop, displaySystemProperties, displayHidden))
                .ToList();
        }

        /// <summary>
        /// As above, for callers that name their filters. Neither a numeric-only nor an
        /// all-measure-properties filter is kept here, so with both off (the default) the list is the
        /// plain one.
        /// </summary>
        protected List<Dictionary<string, string>> GetMemberPropertiesByHierarchyForAllLevels(Connection connection, string uniqueName, bool displaySystemProperties = false, bool displayHidden = false, bool allMeasurePropsRequired = false, bool numericOnly = false)
        {
            // As above, this four-argument call binds to the public overload and ignores the two
            // extra flags.
            return GetMemberPropertiesByHierarchyForAllLevels(connection, uniqueName, displaySystemProperties, displayHidden);
        }

        public List<Dictionary<string, string>> GetMemberPropertiesByLevel(Connection connection, string uniqueName, bool displaySystemProperties, bool displayHidden)
        {
            // The level must exist, because GetLevelProp throws a MetadataException otherwise. The
            // level's hierarchy name is also matched, so properties stored with the hierarchy name
            // in LEVEL_UNIQUE_NAME are included.
            string levelHierUniqueName = GetLevelProp(connection, uniqueName, "HIERARCHY_UNIQUE_NAME");

            // .Net version
            return GetMemberProperties(connection)
                .Where(prop => (prop["LEVEL_UNIQUE_NAME"] == uniqueName || prop["LEVEL_UNIQUE_NAME"] == levelHierUniqueName) &&
                                MemberProperytPredicate(prop, displaySystemProperties, displayHidden))
                .ToList();
        }

        public virtual List<string> GetMemberPropertiesIntrinsic(Connection conn)
        {
            return new List<string>() { "MEMBER_KEY" };
        }

        public Dictionary<string, string> GetMemberPropertyProps(Connection Conn, string PropUniqueName)
        {
            string lvlUn;
            string propName;
            // The combined name is split into level and property parts, so it must contain "].["
            // or a MetadataException is thrown.
            SplitPropertyUniqueName(Conn, PropUniqueName, out lvlUn, out propName);
            return GetMemberPropertyProps(Conn, lvlUn, propName);
        }

        public Dictionary<string, string> GetMemberPropertyProps(Connection Conn, string LevelUniqueName, string PropName)
        {
            // .Net version
            List<Dictionary<string, string>> match = this.GetMemberProperties(Conn)
                .Where(prop => prop["LEVEL_UNIQUE_NAME"] == LevelUniqueName && prop["PROPERTY_NAME"] == PropName)
                .ToList();

            if (match.Count == 0) {
                match = this.GetMemberProperties(Conn)
                .Where(prop => prop["HIERARCHY_UNIQUE_NAME"] == LevelUniqueName && prop["PROPERTY_NAME"] == PropName)
                .ToList();

                // doing it because the measure dim requests this
                if (match.Count > 0) match.RemoveRange(1, match.Count - 1);
            }

            // Exactly one row is required. Two properties with the same name on one level throw,
            // whereas the hierarchy fallback has already been cut down to its first row.
            if (match.Count != 1)
                throw new MetadataException("Could not find " + LevelUniqueName + " - " + PropName);

            return match[0];
        }

        public string GetMemberPropertyProp(Connection Conn, string PropUniqueName, string Prop)
        {
            string lvlUn;
            string propName;
            SplitPropertyUniqueName(Conn, PropUniqueName, out lvlUn, out propName);
            return GetMemberPropertyProp(Conn, lvlUn, propName, Prop);
        }
        public string GetMemberPropertyProp(Connection Conn, string LevelUniqueName, string PropName, string Prop)
        {
            return GetMemberPropertyProps(Conn, LevelUniqueName, PropName)[Prop];
        }

        // The difference with this method and the other GetMemberPropertyUniqueName is this one uses level names rather than just dimension names
        public string GetMemberPropertyUniqueName(Connection conn, string dimension, MemberProperty memprop)
        {
            // The dimension is passed through unchanged, and the level and name come from the
            // MemberProperty.
            return GetMemberPropertyUniqueName(conn, dimension, memprop.LevelUniqueName, memprop.Name);
        }

        public string GetMemberPropertyUniqueName(Connection conn, string level, string mempropname)
        {
            // need the dimension for SSAS, which is where this is overridden
            string dimension = GetLevelProp(conn, level, "HIERARCHY_UNIQUE_NAME");
            return GetMemberPropertyUniqueName(conn, dimension, level, mempropname);
        }

        /// <summary>
        /// Compose a unique name of a member property. Arguments don't have to be in exactly the form the provider requires.
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="dimension">Dimension unique name, relevant for some providers, including Msas. Should be null for IProviderParentRelationships</param>
        /// <param name="level"></param>
        /// <param name="mempropname"></param>
        /// <returns></returns>
        protected virtual string GetMemberPropertyUniqueName(Connection conn, string dimension, string level, string mempropname)
        {
            // With neither a dimension nor a level, there is nothing to qualify the name with, so
            // it is returned as given.
            if (string.IsNullOrEmpty(dimension) && string.IsNullOrEmpty(level)) return mempropname;

            if (MemberProperty.IsSystemProperty(mempropname))
            {
                // System properties ignore the level. These server types bracket the bare name,
                // Infogrid leaves it raw, and all others prefix it with the dimension. For
                // example, dimension "[Product]" and "Caption" give "[Product].[Caption]", unless
                // the name already starts with the dimension.
                switch (GetServerType(conn))
                {
                    case ServerTypes.SQLServerOlapDataMining:
                    case ServerTypes.TABULAR:
                    case ServerTypes.SQLServerOlapServer:
                    case ServerTypes.SQLServer6:
                    case ServerTypes.TABULARAZURE:
                        return "[" + mempropname + "]";

                    case ServerTypes.Infogrid:
                        return mempropname;

                    case ServerTypes.SQLServer7:
                    case ServerTypes.SQLServer2000:
                    case ServerTypes.SQLServer2005:
                    case ServerTypes.SQLServer2012:
                    default:
                        if (!mempropname.StartsWith(dimension))
                            return dimension + ".[" + mempropname + "]";
                        else
                            return mempropname;
                }
            }

            // Without a level, a user-defined property is qualified by the dimension in the same
            // way, and a name that already starts with the dimension is kept as is.
            if (string.IsNullOrEmpty(level))
                if (!mempropname.StartsWith(dimension))
                    return dimension + ".[" + mempropname + "]";
                else
                    return mempropname;

            // Infogrid qualifies by dimension even when a level is given, while other servers use
            // the level. For example, "[Product].[Category]" and "Color" give
            // "[Product].[Category].[Color]", which SplitPropertyUniqueName splits back into the
            // same two parts.
            if (GetServerType(conn) == ServerTypes.Infogrid)
                return dimension + ".[" + mempropname + "]";
            else
                return level + ".[" + mempropname + "]";
        }
        #endregion
    }
}
