/*
 * Builds the connector's schema rows for hierarchies, levels, measures and sets from Dorrilia
 * dimension and line item metadata, and fetches and caches hierarchy members. Hierarchy rows start
 * from the dimension rows and are filled in parallel with each dimension's definition and its
 * members. Level counts come from member depth, and measure formats come from line item format
 * metadata. Member lists go through the user cache. Line items are keyed by cube, while dimension
 * members are keyed by dimension id on a connection copy with no cube. Member property values are
 * typed using the dimension definition stored as JSON under ANA_DIMDEF, so that key must be set
 * before members are fetched for a hierarchy row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Serilog;
using System.Text;
using System.Data;
using System.Globalization;
using GraphQL.Client;
using GraphQL.Client.Serializer.Newtonsoft;
using GraphQL;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Net;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Logging;
using TalmeVio.Data.Dorrilia.GraphQL;

namespace TalmeVio.Data.Dorrilia
{
    public partial class DorriliaDataAccessor : HttpJsonDataAccessorBase, IMdqDataAccessor<Member, string>
    {
        /// <summary>
        /// Convert the member metadata into Hierarchy metadata used by the connector
        /// </summary>
        private List<Dictionary<string, string>> RetrieveHierarchies(Connection conn)
        {
            // Optimization: Get the dimensions once only then clone the connection to retrieve each dimension
            var dimensions = GetDimensions(conn);

            var listInfos = new List[0];

            // The rows are built on worker threads, so results go into a ConcurrentBag, and the
            // returned list is not in dimension order.
            var ret = new ConcurrentBag<Dictionary<string, string>>();
            Parallel.ForEach(dimensions, dimension =>
            {
                // Each parallel iteration works on its own copy of the connection, so request
                // state on the shared connection is not touched from several threads.
                var hierarchyConn = new Connection();
                hierarchyConn.CopyFrom(conn);

                var hierarchyInfo = CreateMetadataDictionary();

                hierarchyInfo["HIERARCHY_UNIQUE_NAME"] = dimension["DEFAULT_HIERARCHY"];
                hierarchyInfo["HIERARCHY_CAPTION"] = dimension["DIMENSION_CAPTION"];
                hierarchyInfo["DIMENSION_UNIQUE_NAME"] = dimension["DIMENSION_UNIQUE_NAME"];
                hierarchyInfo["DIMENSION_TYPE"] = dimension["DIMENSION_TYPE"];
                // The interpolation yields the string "0", the ordinal of the single hierarchy.
                hierarchyInfo["HIERARCHY_ORDINAL"] = $"{0}"; // we only have one hierarchy per dimension
                hierarchyInfo["HIERARCHY_NAME"] = dimension["DIMENSION_NAME"];
                hierarchyInfo["HIERARCHY_CARDINALITY"] = dimension["ANA_CARDINALITY"];
                hierarchyInfo["ANA_ID"] = dimension["ANA_ID"];


                string hierId = hierarchyInfo["HIERARCHY_UNIQUE_NAME"];
                string dimId = hierarchyInfo["ANA_ID"];

                // DIMENSION_TYPE holds the enum's integer as text, so the comparison is against
                // the formatted integer and not the enum name.
                bool IsLineItems = hierarchyInfo["DIMENSION_TYPE"] == $"{(int)DorriliaDimType.LineItem}";
                // The line items dimension has no dimension definition to fetch, so its ANA_DIMDEF
                // stays null and its members are not typed from a definition.
                var dimDefn = IsLineItems ? null : GetDimensionDefinition(hierarchyConn, dimId);
                var dimDefnJSON = dimDefn == null ? null : JsonConvert.SerializeObject(dimDefn);
                hierarchyInfo["ANA_DIMDEF"] = dimDefnJSON;


                // The row being built is passed as hierMeta, so GetHierarchyMembersById reads
                // ANA_DIMDEF from it instead of looking the hierarchy up through GetHierarchies;
                // that is why ANA_DIMDEF is set on the line above first.
                var memberInfo = IsLineItems ? GetLineItems(hierarchyConn) : GetHierarchyMembersById(hierarchyConn, dimId, hierMeta: hierarchyInfo);
                switch (memberInfo.members.Count)
                {
                    // An empty member list gives the hierarchy neither an all member nor a default
                    // member, and it is only logged as a warning.
                    case 0:
                        hierarchyInfo["ALL_MEMBER"] = null;
                        hierarchyInfo["DEFAULT_MEMBER"] = null;
                        _logger.Warning("No members found in hierarchy {hierarchy}", hierarchyInfo["HIERARCHY_UNIQUE_NAME"]);
                        break;
                    // When the list holds exactly one member, that member becomes the default
                    // member.
                    case 1:
                        var rootUniqueName = GetMemberUniqueName(hierId, memberInfo.members[0]);
                        var listInfo = listInfos.FirstOrDefault(li => li.entityLongId == ParseEntityLongId(dimension["ANA_ID"]));
                        // When no list info matches, the single member counts as a top level only
                        // if it has at least one child; a member with a null or empty children
                        // list gives no all member.
                        var hasTopLevel = listInfo == null ? memberInfo.members[0].children?.Any() == true : listInfo.HasTopLevel;
                        hierarchyInfo["ALL_MEMBER"] = hasTopLevel ? rootUniqueName : null;
                        hierarchyInfo["DEFAULT_MEMBER"] = rootUniqueName;
                        break;
                    // With two or more members there is no single all member, so only the first
                    // member in the list is used as the default.
                    default:
                        hierarchyInfo["ALL_MEMBER"] = null;
                        hierarchyInfo["DEFAULT_MEMBER"] = GetMemberUniqueName(hierId, memberInfo.members[0]);
                        break;
                }


                ret.Add(hierarchyInfo);
            });

            return ret.ToList();
        }

        /// <summary>
        /// Convert the member metadata into Level metadata used by the connector
        /// </summary>
        private List<Dictionary<string, string>> RetrieveLevels(Connection conn)
        {
            // Levels are built one hierarchy at a time on the calling connection, so each member
            // fetch here goes through the member cache.
            var hierInfos = GetHierarchies(conn);
            var levels = new List<Dictionary<string, string>>();

            foreach (var hierInfo in hierInfos)
            {
                var membersInfo = GetHierarchyMembers(conn, hierInfo["HIERARCHY_UNIQUE_NAME"]);

                // The level count is one more than the deepest member depth; for example, a
                // maxDepth of 2 gives three levels.
                var ret = this.CreateLevels(hierInfo, membersInfo.maxDepth + 1);

                levels.AddRange(ret);
            }

            return levels;
        }

        /// <summary>
        /// Convert the line items (Dorrilia's labelling of measures) into Measures used by the connector
        /// </summary>
        private List<Dictionary<string, string>> RetrieveMeasures(Connection conn)
        {
            // The measure rows are created first and then enriched in place, keyed by the member
            // key taken from each measure's unique name.
            var measures = this.CreateMeasuresFromMembers(conn);
            var lineItemInfos = GetLineItems(conn);
            foreach (var measure in measures)
            {
                var key = GetKeyFromUniqueName(measure["MEASURE_UNIQUE_NAME"]);
                // Only measures whose key resolves to a LineItemMember get format details; any
                // other measure gets a null data type.
                if (lineItemInfos.memberLookupByKey.TryGetValue(key, out var member)
                    && member is LineItemMember lineItem)
                {
                    measure[Properties.Dorrilia.Measure.DataType] = lineItem.formatMetadata.dataType;
                    // The format string comes from GetNumberFormat, which returns null for data
                    // types other than DATE and NUMBER.
                    measure["DEFAULT_FORMAT_STRING"] = GetNumberFormat(lineItem.formatMetadata);
                    measure[Properties.Dorrilia.Measure.Style] = lineItem.style;
                    measure[Properties.Dorrilia.Measure.BreakbackEnabled] = BoolToSchemaString(lineItem.breakbackEnabled);
                    // Zero is left out, so SIGNIFICANT_DIGITS is only present when the line item
                    // sets a positive minimum.
                    if (lineItem.formatMetadata.minimumSignificantDigits > 0)
                    { // default is zero
                        measure["SIGNIFICANT_DIGITS"] = lineItem.formatMetadata.minimumSignificantDigits.ToString(CultureInfo.InvariantCulture);
                    }
                    if (!lineItem.formatMetadata.dimensionAid.IsNullOrEmpty())
                    {   // determines dimension metadata for line items in picklist, see XLCD-3242
                        measure[Properties.Dorrilia.Measure.DimensionPicklist] = lineItem.formatMetadata.dimensionAid.ToString(CultureInfo.InvariantCulture);
                    }
                    if (!lineItem.formatMetadata.periodType.IsNullOrEmpty())
                    {   // determines period type for line items, see XLCD-3515
                        measure[Properties.Dorrilia.Measure.PeriodType] = lineItem.formatMetadata.periodType;
                    }
                    // Check to see if measure is a subsidiary view by verifying if it has dimensional slices
                    measure[Properties.Dorrilia.Measure.IsSubsidiaryView] = BoolToSchemaString(CheckSubsidiaryView(conn, lineItem));
                }
                else
                {
                    measure[Properties.Dorrilia.Measure.DataType] = null;
                }
            }

            // Calculation updates run after the line item pass, so they see the data type and
            // format values set above.
            this.UpdateMeasuresFromCalculations(conn, measures);

            return measures;
        }

        /// <summary>
        /// Determine set definitions for calculations
        /// </summary>
        private List<Dictionary<string, string>> RetrieveSets(Connection conn)
        {
            var sets = new List<Dictionary<string, string>>();

            // The report built from the connection is wrapped in a converter that
            // GetSetsFromCalculations uses to turn calculation definitions into tuple queries.
            var report = this.BuildReport(conn);
            var reportToMDQConvertor = new ReportToTupleQueryConvertor(this, report);

            // The empty list is passed in and the result is then appended to it, so the returned
            // list holds only what GetSetsFromCalculations produced.
            sets.AddRange(this.GetSetsFromCalculations(conn, sets, reportToMDQConvertor));

            return sets;
        }

        // Check to see if measure is a subsidiary view to control filtering in metadata display
        private bool CheckSubsidiaryView(Connection conn, LineItemMember lineItem)
        {
            // A line item with null dimensions is never a subsidiary view; an empty dimension list
            // also returns false.
            if (lineItem.dimensions != null)
            {
                var hierProps = GetHierarchies(conn);
                // check line item dimensions to see if they match hierarchies
                foreach (var dim in lineItem.dimensions)
                {
                    // if match is not found, then line item is a subsiduary view
                    if (hierProps.Find(h => (h["ANA_ID"]) == dim) == null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void EnsureMeasureExtendedMetadataExists(Connection conn)
        {
            // Note that dictionaries here don't have all the attributes, but they're still the right instances
            // Add formula string
            var measures = this.GetMeasures(conn);
            // The first measure stands as a marker for the whole list: if it already has a Formula
            // key, formulas are taken as loaded for every measure.
            if (!measures.Any() || measures[0].ContainsKey(Properties.Dorrilia.Measure.Formula))
            {
                return; // no measures or already have formula
            }

            // The formula values are written straight into the cached measure dictionaries
            // returned by GetMeasures, so later calls see them without another request.
            var lookup = GetLineItemsExtendedMetadata(conn);
            foreach (var measure in measures)
            {
                var uniqueName = measure["MEASURE_UNIQUE_NAME"];
                var memberKey = GetMemberProp(conn, uniqueName, "MEMBER_KEY");
                // The measure's MEMBER_KEY is parsed into the entity id used to match extended
                // metadata; a measure with no match gets a null formula.
                var id = ParseEntityLongId(memberKey);
                var lineitemInfo = lookup.FirstOrDefault(m => m.entityLongId == id);
                measure[Properties.Dorrilia.Measure.Formula] = lineitemInfo?.formula;
            }
        }

        /// <summary>
        /// Builds a three-section number format, in the order positive;negative;zero, from the line
        /// item's format metadata; DATE gives "Short Date" and any type other than DATE or NUMBER
        /// gives null.
        /// </summary>
        private string GetNumberFormat(NumberFormat format)
        {
            if (format.dataType == "DATE") { return "Short Date"; }
            if (format.dataType == "NUMBER")
            {
                // Grouping set to "NONE" gives a plain "0" base; any other value gives the grouped
                // "#,##0".
                var fmtStr = new StringBuilder(format.groupingSeparator == "NONE" ? "0" : "#,##0");
                if (format.decimalPlaces > 0) { fmtStr.Append('.').Append("0".Repeat(format.decimalPlaces)); }
                string zeroSection, negativeSection;
                switch (format.unitsDisplayType)
                {
                    case "CURRENCY_SYMBOL":
                        {
                            // The currency symbol defaults to a dollar sign when no currency code
                            // is given, and it is quoted so it is read as literal text in the
                            // format.
                            string s = "$";
                            if (!format.currencyCode.IsNullOrEmpty()) { s = NumberFormatConvertor.GetISOCurrencySymbolFromCurrencyCode(format.currencyCode); }
                            fmtStr.Insert(0, '\"' + s + '\"');
                        }
                        break;
                    case "CURRENCY_CODE":
                        // Currency code display puts the quoted code and a space in front of the
                        // number.
                        fmtStr.Insert(0, '\"' + format.currencyCode + "\" ");
                        break;
                }
                // The percent sign is appended after any currency prefix, and the negative and
                // zero sections are built from this finished string.
                if (format.unitsType == "PERCENTAGE") { fmtStr.Append('%'); }
                // For example, with grouping on, 0 decimal places, CURRENCY_SYMBOL with no code,
                // PARENTHESES and HYPHEN, the result is "$"#,##0 for the positive section,
                // ("$"#,##0) for the negative section and - for the zero section.
                if (format.negativeNumberNotation == "PARENTHESES") { negativeSection = '(' + fmtStr.ToString() + ')'; }
                else { negativeSection = '-' + fmtStr.ToString(); }
                switch (format.zeroFormat)
                {
                    case "HYPHEN": zeroSection = "-"; break;
                    case "BLANK": zeroSection = ""; break;
                    // Any zero format other than "HYPHEN" or "BLANK" repeats the positive section.
                    default: zeroSection = fmtStr.ToString(); break;
                }
                return $"{fmtStr.ToString()};{negativeSection};{zeroSection}";
            }
            return null;
        }

        // Required by IMdqDataAccessor<Member, string> interface

        HierarchyMembers<Member, string> IMdqDataAccessor<Member, string>.GetHierarchyMembers(Connection conn, string hierarchy)
        => GetHierarchyMembers(conn, hierarchy);

        /// <summary>
        /// The explicit interface members forward to the internal methods below, so interface
        /// callers and internal callers share the same caching path.
        /// </summary>
        HierarchyMembersNavigator<Member, string> IMdqDataAccessor<Member, string>.GetHierarchyMemberNavigator(Connection conn, string hierarchy)
        => GetHierarchyMemberNavigator(conn, hierarchy);

        Dictionary<string, string> IMdqDataAccessor<Member, string>.CreateMember(Connection conn, string hierarchy, Member member)
        => CreateMember(conn, hierarchy, member);

        /// <summary>
        /// Get the member hierarchy members given their hierarchy ID. Called from multiple threads.
        /// </summary>
        internal HierarchyMembers GetHierarchyMembers(Connection conn, string hierarchy)
        {
            // The hierarchy's unique name is resolved to its metadata row first, because member
            // fetching is keyed by the Dorrilia dimension id in ANA_ID and not by the unique name.
            var hierMeta = GetHierProps(conn, hierarchy);

            // DIMENSION_TYPE is parsed with the invariant culture here, and int.Parse throws if
            // the stored value is not an integer.
            bool IsLineItems = int.Parse(hierMeta["DIMENSION_TYPE"], CultureInfo.InvariantCulture) == (int)DorriliaDimType.LineItem;
            var members = IsLineItems ? GetLineItems(conn) : GetHierarchyMembersById(conn, hierMeta["ANA_ID"]);
            return members;
        }

        internal HierarchyMembersNavigator<Member, string> GetHierarchyMemberNavigator(Connection conn, string hierarchy)
        => new HierarchyMembersNavigator<Member, string>(GetHierarchyMembers(conn, hierarchy));

        internal HierarchyMembers GetLineItems(Connection conn)
        {
            Guid schema = Schemas.Members;
            var policy = GetCachePolicy(conn, schema);
            var cube = conn.Cube.Value;

            // Line items are cached per cube, so each cube on the connection keeps its own list.
            if (_UserCache.TryGetValue(conn, schema, cube, policy, out HierarchyMembers ret))
            {
                return ret;
            }

            //Run corresponding metadata api
            var info = RetrieveLineItems(conn);

            // ensure all the hierarchy order numbers are correct before caching
            info.members.CalculateHierarchizeOrder();

            // Cache our member data
            TryCacheValue(conn, policy, schema, cube, info);

            return info;
        }

        private HierarchyMembers RetrieveLineItems(Connection conn)
        {
            // The private endpoint is used directly when public API use is switched off; otherwise
            // the public endpoint is tried first.
            if (!UsePublicApi) return RetrieveLineItemsPrivate(conn);
            return TryRetrieveLineItemsPublic(conn);
        }

        private HierarchyMembers TryRetrieveLineItemsPublic(Connection conn)
        {
            // Added fallback in the event no public API is available.
            // This happens for customers who are on older releases of Dorrilia e.g. release 2019.4
            // https://dorriliapublicapi.apiary.io/#reference/line-items/retrieve-line-item-list/retrieve-line-item-list

            try
            {
                string url = GetModuleUrl(conn) + $"/lineItems?includeAll=true";
                var response = JsonRequest<LineItemsResponse>(conn, url);
                // Member names are matched with a current-culture, case-insensitive comparer.
                return HierarchyMembers.FromLineItems(System.StringComparer.CurrentCultureIgnoreCase, response.items);
            }
            catch (Exception ex)
            {
                // FindException looks through the caught exception for an HTTP error with status
                // 404. Only that case falls back to the private endpoint, and `throw;` rethrows
                // any other error with its original stack trace.
                var notFoundEx = ex.FindException<HttpRequestExceptionWithDetails>(x => x.StatusCode == HttpStatusCode.NotFound); // 404, Not Found
                if (notFoundEx != null) return RetrieveLineItemsPrivate(conn);
                throw; // rethrow the exception
            }
        }

        private HierarchyMembers RetrieveLineItemsPrivate(Connection conn)
        {
            string url = GetModuleUrl(conn) + $"/lineitems";
            var config = ToPrivateApi(MakeConfig(conn, null, null, true, true));
            var response = JsonRequest<LineItemsPrivateResponse>(conn, url, config);
            // The member order follows the order the API returns.
            return HierarchyMembers.FromLineItems(System.StringComparer.CurrentCultureIgnoreCase, response.items); // note re ordinal: API is currently order given
        }

        internal void ClearHierarchyMembersCache(Connection conn, string dimId)
        {
            Guid schema = Schemas.Members;

            // Clearing uses the same cube-less connection copy that caching uses, so the
            // dimension's entry is found whichever cube the caller's connection names.
            var hierarchyConn = GetConnectionForHierarchyMemberCache(conn);
            var policy = GetCachePolicy(hierarchyConn, schema);
            _UserCache.Clear(hierarchyConn, schema, dimId, policy);

            // After the single dimension entry, member entries for all cubes under this schema are
            // also cleared.
            _UserCache.ClearAllCubes(hierarchyConn, schema);
        }
        /// <summary>
        /// Dimension members are cached by dimension id on a connection copy with no cube, so all
        /// cubes in a module share one member list per dimension. The dimIsInThisModule flag
        /// switches between module and model URLs and controls whether hierarchy metadata is looked
        /// up here.
        /// </summary>
        internal HierarchyMembers GetHierarchyMembersById(Connection conn, string dimId, bool dimIsInThisModule = true, Dictionary<string, string> hierMeta = null)
        {
            Guid schema = Schemas.Members;

            Dictionary<string, object> GetNoMemberProperties(Member mem) => null;

            var hierarchyConn = GetConnectionForHierarchyMemberCache(conn);
            var policy = GetCachePolicy(hierarchyConn, schema);
            Dictionary<string, DataTypes> memPropTypes = null;
            Dictionary<string, bool> memPropIgnoreMinus1 = null;

            if (_UserCache.TryGetValue(hierarchyConn, schema, dimId, policy, out HierarchyMembers ret))
            {
                return ret;
            }
            else if (dimId == ValuesDimensionID)
            {
                var values = new Member[] {
                    new Member(){
                        id = ValuesMemberID, 
                        name = ValuesMemberCaption, 
                        label = ValuesMemberCaption,
                        depth = 1,
                        ordinal = 1
                    }
                };

                var resp = new MembersResponse() { items = values };
                ret = HierarchyMembers.FromMembers(System.StringComparer.CurrentCultureIgnoreCase, resp, GetNoMemberProperties);
            }
            else
            {
                string url = (dimIsInThisModule ? GetModuleUrl(conn) : GetModelUrl(conn)) + $"/dimensions/{dimId}/members";

                var config = ToPrivateApi(MakeConfig(conn, null, null, true, true));
                // Member properties are requested only when the feature is on and hierarchy
                // metadata is available or can be looked up. A model-level dimension with no
                // hierarchy metadata passed in gets plain members.
                var useMemberProps = UseMemberProperties && (hierMeta != null || dimIsInThisModule); // Get hier meta for module dims only

                if (useMemberProps)
                {
                    if (hierMeta == null && dimIsInThisModule)
                    {
                        hierMeta = GetHierarchies(conn).FirstOrDefault(h => (h["ANA_ID"]) == dimId);
                    }

                    // A missing or null ANA_DIMDEF leaves both property maps empty, so every
                    // property value is kept as its raw string.
                    if (hierMeta.TryGetValue("ANA_DIMDEF", out var dimensionJson) && dimensionJson != null)
                    {
                        var dimension = JsonConvert.DeserializeObject<DimensionResponse>(dimensionJson);
                        // Properties are flattened across all member classes and grouped by
                        // property id, and the first definition of each id is kept for both maps
                        // below.
                        var propertyTypes = dimension.memberClasses
                            .SelectMany(mc => mc.properties, (mc, prop) => new { mc, prop })
                            .GroupBy(b => b.prop.id, b => b.prop)
                            .Select(prgGrp => prgGrp.First()); // only one per group, all matching


                        memPropTypes = propertyTypes.ToDictionary(x => x.id, x => FormatToDataType(x.format));
                        // Only DIMENSION and DATETIME properties treat the string "-1" as no
                        // value. DATETIME maps to DataTypes.Other in FormatToDataType, so those
                        // values stay strings and pass through this check.
                        memPropIgnoreMinus1 = propertyTypes.ToDictionary(x => x.id, x => x.format.dataType == "DIMENSION" || x.format.dataType == "DATETIME");
                    }
                    else
                    {
                        memPropTypes = new Dictionary<string, DataTypes>();
                        memPropIgnoreMinus1 = new Dictionary<string, bool>();
                    }

                    url += $"?extendedProperties=true";
                    var response = JsonRequest<MembersWithPropertiesResponse>(conn, url, config);
                    ret = HierarchyMembers.FromMembers(System.StringComparer.CurrentCultureIgnoreCase, response, (mem) =>
                    {
                        // Each member gets its own dictionary sized to its property count. A
                        // member with no property values gets an empty dictionary, not null.
                        Dictionary<string, object> propertyValues = new Dictionary<string, object>(mem.propertiesValues?.Length ?? 0, StringComparer);
                        if (mem.propertiesValues != null)
                        {
                            foreach (var prop in mem.propertiesValues)
                            {
                                bool setString = true;
                                if (memPropTypes.TryGetValue(prop.memberPropertyId, out var type) &&
                                    type != DataTypes.Other)
                                {
                                    switch (type)
                                    {
                                        // Note: It's STILL the case that we don't store database types.
                                        case DataTypes.Numeric:
                                            // Numbers are parsed with NumberStyles.Any and the
                                            // invariant culture, so "1,234.5" becomes 1234.5; text
                                            // that does not parse is kept as a string.
                                            if (prop.itemValue != null &&
                                                double.TryParse(prop.itemValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var numVal))
                                            {
                                                propertyValues[prop.memberPropertyId] = numVal;
                                                setString = false;
                                            }
                                            break;
                                        case DataTypes.DateTime:
                                            // Only the exact pattern yyyy-MM-dd becomes a
                                            // DateTime; any other text is kept as its raw string.
                                            if (prop.itemValue != null &&
                                                DateTime.TryParseExact(prop.itemValue, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateVal))
                                            {
                                                propertyValues[prop.memberPropertyId] = dateVal;
                                                setString = false;
                                            }
                                            break;
                                        case DataTypes.Boolean:
                                            if (prop.itemValue != null &&
                                                bool.TryParse(prop.itemValue, out var boolVal))
                                            {
                                                propertyValues[prop.memberPropertyId] = boolVal;
                                                setString = false;
                                            }
                                            break;
                                    }
                                }

                                // This branch runs for properties with no known type, for type
                                // Other, and for values that failed to parse as their type.
                                if (setString)
                                {
                                    if (memPropIgnoreMinus1.TryGetValue(prop.memberPropertyId, out var ignoreMinus1) &&
                                        ignoreMinus1 &&
                                        prop.itemValue == "-1")
                                    {
                                        propertyValues[prop.memberPropertyId] = null;   // To decide consistently what value it should be when there is no data, we need to check what happens for all property types if we set them all to null, and are there any we'd prefer not to set to null.
                                    }
                                    else
                                    {
                                        propertyValues[prop.memberPropertyId] = prop.itemValue;
                                    }
                                }
                            }
                        }
                        return propertyValues;
                    });
                }
                else
                {
                    var response = JsonRequest<MembersResponse>(conn, url, config);
                    ret = HierarchyMembers.FromMembers(System.StringComparer.CurrentCultureIgnoreCase, response, GetNoMemberProperties);
                }
            }

            // Cache our member data
            TryCacheValue(hierarchyConn, policy, schema, dimId, ret);

            return ret;
        }

        /// <summary>
        /// Only the NUMBER, DATE and BOOLEAN format types map to a typed value; every other type,
        /// including DATETIME, becomes Other.
        /// </summary>
        private static DataTypes FormatToDataType(NumberFormat fmt)
        {
            switch (fmt.dataType)
            {
                case "NUMBER":
                    return DataTypes.Numeric;
                case "DATE":
                    return DataTypes.DateTime;
                case "BOOLEAN":
                    return DataTypes.Boolean;
                default:
                    return DataTypes.Other;
            }
        }

        internal DimensionResponse GetDimensionDefinition(Connection conn, string dimId)
        {
            // The values dimension has no server definition, so null is returned without a
            // request.
            if (dimId == ValuesDimensionID) return null;
            string url = GetModuleUrl(conn) + $"/dimensions/{dimId}";
            var config = ToPrivateApi(MakeConfig(conn, null, null, true, true));
            var response = JsonRequest<DimensionResponse>(conn, url, config);
            return response;
        }

        protected override void SetDimensionProps(Connection conn, ReportDefinition.Dimension dim, Dictionary<string, string> row, ServerTypes ServerType)
        {
            base.SetDimensionProps(conn, dim, row, ServerType);

            // The provider ID is the Dorrilia dimension ID, which GetUpdatedHierarchy later uses to
            // find the hierarchy again after names change.
            string providerid = GetHierarchyProviderId(conn, dim.UniqueName);
            dim.ProviderId = providerid;
        }

        private string GetHierarchyProviderId(Connection conn, string uniqueName)
        {
            return GetHierProp(conn, uniqueName, "ANA_ID");
        }

        /// <summary>
        /// Finds the current unique name for a stored Dorrilia dimension id; it returns null when
        /// no hierarchy has that ANA_ID.
        /// </summary>
        protected override string GetUpdatedHierarchy(Connection conn, string providerId)
        {
            var currentHierarchies = GetHierarchies(conn);
            var foundHier = currentHierarchies.FirstOrDefault(h => (h["ANA_ID"]) == providerId);
            return foundHier?["HIERARCHY_UNIQUE_NAME"];
        }

        /// <summary>
        /// Level caching uses the same cube-less connection key as member caching.
        /// </summary>
        static Connection GetConnectionForHierarchyLevelCache(Connection conn)
        => GetConnectionForHierarchyMemberCache(conn);

        static Connection GetConnectionForHierarchyMemberCache(Connection conn)
        {
            var cacheConn = new Connection();
            cacheConn.CopyFrom(conn);
            // Setting the cube to null makes cache entries keyed on this copy independent of the
            // cube on the caller's connection, while the other connection settings are copied.
            cacheConn.Cube = new StringVariable(null);
            return cacheConn;
        }
    }
}
