/*
 * Builds metadata rowsets for a TM1 cube from REST JSON responses, and searches members. The
 * rowsets cover named sets, measures, processes exposed as executable scripts, sandboxes, views
 * and member parents, and each row is a string dictionary from CreateMetadataDictionary. Named
 * sets come from two sources: REST subsets, tagged with a TM1_SET_SOURCE that GetNamedSetProp
 * later reads to pick a subset reference, and session set scripts, whose hierarchies are learned
 * by running a small MDX query. Scripts and sandboxes are looked up in the user cache first; a
 * miss calls the matching Retrieve method and offers the result to the cache. SearchMembers either
 * defers to the base MDX search or turns the search parameters into an OData $filter on the
 * hierarchy's Members resource.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Sql;
using TalmeVio.Resources;

namespace TalmeVio.Data.TM1
{
    public partial class DataAccessor : HttpJsonDataAccessorBase, ICubeDefinitionChangeDataAccessor
    {
        /// <summary>
        /// Returns one row per non-hidden public or private subset of every non-hidden hierarchy of
        /// every non-hidden dimension in the connection's cube.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveServerNamedSets(Connection conn)
        {
            // The capabilities object supplies the property lists for the $select and $expand
            // clauses, given the names requested here.
            ServerCapabilities capabilities = GetCapabilities(conn);
            // The hierarchy rowset is used only to check that each hierarchy returned by REST is
            // also known to the rowset.
            var hierarchies = GetHierarchies(conn);
            var namedSets = new List<Dictionary<string, string>>();
            var cubeRef = new CubeReference(conn.Cube.Value);
            // The query takes the shape cube path +
            // "/Dimensions?$select=UniqueName&$expand=Hierarchies($select=<props>;$expand=<subset
            // props>)", so one request returns dimensions, hierarchies and their subsets together.
            string query = cubeRef.GetReferencePath() +
                "/Dimensions?$select=UniqueName" +
                "&$expand=Hierarchies($select=" + capabilities.GetEntityProperties("Hierarchy", new string[] { "UniqueName", "Visible" }) + ";$expand=" + capabilities.GetEntityProperties("Hierarchy", new string[] { "Subsets", "PrivateSubsets", "SessionSubsets" }) + ")"
                ;
            DimensionsResponse response = JsonRequest<DimensionsResponse>(conn, query);
            foreach (Dimension dim in response.Dimensions)
            {
                // Skipping a hidden dimension also skips all of its hierarchies and subsets.
                if (Hidden(conn, dim))
                    continue;
                Hierarchy[] hiers = dim.Hierarchies;
                for (int i = 0; i < hiers.Length; i++)
                {
                    var hierarchy = hiers[i];
                    if (Hidden(conn, hierarchy))
                        continue;
                    // A REST hierarchy with no matching HIERARCHY_UNIQUE_NAME in the rowset
                    // throws, so no set is emitted for an unknown hierarchy.
                    var hierArr = hierarchies.FirstOrDefault(d => d["HIERARCHY_UNIQUE_NAME"] == hierarchy.UniqueName);
                    if (hierArr == null)
                        throw new InvalidOperationException("Could not find hierarchy " + hierarchy.UniqueName);
                    foreach (var subset in hierarchy.Subsets)
                    {
                        if (Hidden(conn, subset))
                            continue;
                        // The "PUBLIC" tag lands in TM1_SET_SOURCE, where GetNamedSetProp reads it
                        // to build a public subset reference.
                        var subsetArr = CreateNamedSetFromSubset(conn, hierarchy, subset, "PUBLIC");
                        namedSets.Add(subsetArr);
                    }
                    foreach (var subset in hierarchy.PrivateSubsets)
                    {
                        if (Hidden(conn, subset))
                            continue;
                        var subsetArr = CreateNamedSetFromSubset(conn, hierarchy, subset, "PRIVATE");
                        // Private subsets go under the localized "Private" display folder. Public
                        // subsets keep whatever folder CreateMetadataDictionary supplies.
                        subsetArr["SET_DISPLAY_FOLDER"] = TextResources.GetString("Private");
                        namedSets.Add(subsetArr);
                    }
                }
            }

            return namedSets;
        }

        /// <summary>
        /// Maps one subset to a named-set row. SET_NAME holds the subset's unique name,
        /// TM1_SET_NAME its plain name, DIMENSIONS the owning hierarchy's unique name, and
        /// TM1_SET_SOURCE the given source tag.
        /// </summary>
        private Dictionary<string, string> CreateNamedSetFromSubset(Connection conn, Hierarchy hierarchy, Subset subset, string source)
        {
            var ret = CreateMetadataDictionary();

            ret["SET_NAME"] = subset.UniqueName;
            ret["EXPRESSION"] = subset.Expression;
            ret["SET_CAPTION"] = GetCaption(conn, subset);
            ret["DIMENSIONS"] = hierarchy.UniqueName;
            ret["TM1_SET_NAME"] = subset.Name;
            ret["TM1_SET_SOURCE"] = source;

            return ret;
        }

        public override List<Dictionary<string, string>> SearchMembers(Connection Conn, string Hierarchy, MemberSearchParameters parameters, MemberProperty[] AdditionalProperties)
        {
            // The MDX path is taken when settings ask for it or when CanUseRestSearch rejects the
            // parameters.
            if (TM1Settings?.UseMdxSearching == true || !CanUseRestSearch(Conn, Hierarchy, parameters))
            {
                // Default implementation
                if (parameters.Property == "MEMBER_CAPTION")
                {
                    // This converts from TalmeVio-specific Caption to TM1-specific Caption, using the Alias Attribute
                    var captionAttr = GetCaptionAttribute(Conn, Hierarchy);
                    // When the alias attribute is plain "Caption", no rewrite is needed; a
                    // different alias replaces MEMBER_CAPTION in the parameters passed to the base
                    // search.
                    if (captionAttr != null && captionAttr != "Caption")
                        parameters.Property = captionAttr;
                }

                return base.SearchMembers(Conn, Hierarchy, parameters, AdditionalProperties);
            }

            // Plain dimension and hierarchy names are looked up here because the resource path
            // below addresses them by name, not by unique name.
            var hierProps = GetHierProps(Conn, Hierarchy);
            var dimProps = GetDimProps(Conn, hierProps["DIMENSION_UNIQUE_NAME"]);

            var searchType = parameters.SearchType;
            bool isNot = false;

            // A negated type is turned into its positive form plus the isNot flag. For example,
            // NotContains becomes Contains and the filter is later wrapped as
            // not(substringof(...)).
            if (searchType.IsNotSearch())
            {
                isNot = true;
                searchType = searchType.Negate();
            }

            string propField;

            // MEMBER_CAPTION maps to the caption alias attribute, unique name to UniqueName, name
            // and key both to Name, and any other property to the attribute of that name.
            if (parameters.Property == "MEMBER_CAPTION")
            {
                var captionAttr = GetCaptionAttribute(Conn, Hierarchy);
                propField = "Attributes/" + captionAttr;
            }
            else if (parameters.Property == "MEMBER_UNIQUE_NAME")
            {
                propField = "UniqueName";
            }
            else if (parameters.Property == "MEMBER_NAME" || parameters.Property == "MEMBER_KEY")
            {
                propField = "Name";
            }
            else
            {
                propField = "Attributes/" + parameters.Property;
            }

            // Escaping runs on the full field path, including the "Attributes/" prefix.
            propField = EscapeAttributeNameForQueryString(propField);

            // In a case-insensitive search both sides are lowercased: the value here, and the
            // field on the server through tolower().
            string propValue = EscapeForODataUrl(parameters.Value);
            if (parameters.CaseSensitivity == CaseSensitivities.Insensitive)
            {
                propValue = propValue.ToLower();
                propField = $"tolower({propField})";
            }

            string filterString;
            switch (searchType)
            {
                case SearchStringTypes.StartsWith:
                    filterString = $"startswith({propField}, {propValue})";
                    break;
                case SearchStringTypes.EndsWith:
                    filterString = $"endswith({propField}, {propValue})";
                    break;
                case SearchStringTypes.Contains:
                    // substringof takes the searched-for value first and the field second, the
                    // reverse of startswith and endswith.
                    filterString = $"substringof({propValue}, {propField})";
                    break;
                case SearchStringTypes.Exact:
                default:
                    // An exact search folds negation into ne instead of eq. isNot is then cleared
                    // so the filter is not wrapped in not() a second time.
                    string eqneOperator = isNot ? "ne" : "eq";
                    filterString = $"{propField} {eqneOperator} {propValue}";
                    isNot = false;
                    break;
            }

            if (isNot)
                filterString = $"not({filterString})";

            var filterParts = new List<string>();

            // A single level is matched by equality. That level is either Level, or MinimumLevel
            // when it equals MaximumLevel.
            if (parameters.Level != null || (parameters.MinimumLevel != null && parameters.MinimumLevel == parameters.MaximumLevel))
            {
                // Level takes precedence over MinimumLevel when both are set.
                string lvlUniqueName = parameters.Level ?? parameters.MinimumLevel;
                var lvlNumber = GetLevelProp(Conn, lvlUniqueName, "LEVEL_NUMBER");
                filterParts.Add($"Level/Number eq {lvlNumber}");
            }
            else
            {
                // Bounds are inclusive (ge and le), and either may be missing. A minimum of level
                // 1 with a maximum of level 3 yields "Level/Number ge 1" and "Level/Number le 3".
                if (parameters.MinimumLevel != null)
                {
                    var lvlNumber = GetLevelProp(Conn, parameters.MinimumLevel, "LEVEL_NUMBER");
                    filterParts.Add($"Level/Number ge {lvlNumber}");
                }

                if (parameters.MaximumLevel != null)
                {
                    var lvlNumber = GetLevelProp(Conn, parameters.MaximumLevel, "LEVEL_NUMBER");
                    filterParts.Add($"Level/Number le {lvlNumber}");
                }
            }


            string filterLevelPart = null;
            string andOp = "";
            if (filterParts.Any())
            {
                filterLevelPart = filterParts.Join(" and ");
                andOp = " and ";
            }
            // With no level parts, filterLevelPart is null and andOp empty, and C# concatenation
            // treats the null as empty, so the query is just the string test. Otherwise it reads,
            // for example, "Level/Number ge 1 and Level/Number le 3 and startswith(Name,
            // <value>)".
            string query = filterLevelPart + andOp + filterString;

            // The member list reader collects the rows while the stream is read; its members list
            // is what gets returned.
            var arrayHandler = new CellsetStreamReader.MemberListReader(this, Conn);
            string resource = "Cubes(" + EscapeForODataUrl(Conn.Cube.Value) + ")" +
                "/Dimensions(" + EscapeForODataUrl(dimProps["DIMENSION_NAME"]) + ")" +
                "/Hierarchies(" + EscapeForODataUrl(hierProps["HIERARCHY_NAME"]) + ")" +
                "/Members?$filter=" + query +
                "&$expand=Element($select=Type),Parent($select=UniqueName),Level($select=UniqueName,Number)"
                ;

            RequestConfiguration reqConfig = null;
            // Hierarchies that are not localized are requested without localization through
            // NoLocalize.
            if (!IsHierarchyLocalized(Conn, Hierarchy))
                reqConfig = NoLocalize(reqConfig);
            JsonRequestStream(Conn, resource, (jtr) =>
            {
                var streamHandler = new CellsetStreamReader(this, Conn, jtr, arrayHandler);
                streamHandler.ReadMembersResponse(Hierarchy);
                return 0;
            }, reqConfig);

            FixMetadata(Conn, Schemas.Members, arrayHandler.members);

            return arrayHandler.members;
        }

        /// <summary>
        /// Decides whether SearchMembers can use a REST filter. It returns false when substringof
        /// support is missing for a contains search, when SearchBelow or FilterAxis is in use, or
        /// when the searched attribute is a known property of a non-symbolic type.
        /// </summary>
        private bool CanUseRestSearch(Connection Conn, string Hierarchy, TalmeVio.Data.Access.MemberSearchParameters parameters)
        {
            if (parameters.SearchType == SearchStringTypes.Contains || parameters.SearchType == SearchStringTypes.NotContains)
            {
                // Contains and NotContains both compile to substringof, so they need the
                // connection to report TM1_REST_SUBSTRINGOF.
                if (!GetConnectionSupportsProp(Conn, "TM1_REST_SUBSTRINGOF"))
                    return false;
            }

            if (parameters.SearchBelow?.Count > 0 || parameters.FilterAxis != null)
            {
                return false;
            }

            string attrToSearchFor;
            switch (parameters.Property)
            {
                case "MEMBER_UNIQUE_NAME":
                case "MEMBER_NAME":
                case "MEMBER_KEY":
                    // Name, key and unique name map to built-in member fields, so no attribute
                    // type check is needed.
                    attrToSearchFor = null;
                    break;
                case "MEMBER_CAPTION":
                    attrToSearchFor = GetCaptionAttribute(Conn, Hierarchy);
                    break;
                default:
                    attrToSearchFor = parameters.Property;
                    break;
            }

            // Only attributes found in the property list with a type other than MDPROP_SYMBOLIC
            // force the MDX path. An attribute missing from the list still allows the REST search.
            if (attrToSearchFor != null && base.GetMemberPropertiesByHierarchyForAllLevels(Conn, Hierarchy, allMeasurePropsRequired: false, numericOnly: false).
                Any(p => p["PROPERTY_NAME"] == attrToSearchFor && int.Parse(p[Properties.TM1.MemberProperty.Type], CultureInfo.InvariantCulture) != (int)MDPROP_MEMBER.MDPROP_SYMBOLIC))
                return false;

            return true;
        }

        /// <summary>
        /// Resolves the attribute used as member caption. It starts from "Caption", takes the
        /// hierarchy's non-empty default alias when the connection sets UseCubeAliasAsCaption to
        /// true, and finally lets a level-based schema alias defined for this hierarchy override
        /// both.
        /// </summary>
        private string GetCaptionAttribute(Connection Conn, string Hierarchy)
        {
            string alias = "Caption";
            if (Conn.Properties.TryGetValue(Properties.Connection.UseCubeAliasAsCaption, out string useCubeAlias) && SchemaStringToBool(useCubeAlias))
            {
                var hierarchyDefaultAlias = GetHierProp(Conn, Hierarchy, Properties.TM1.Hierarchy.DefaultAlias);
                if (!hierarchyDefaultAlias.IsNullOrEmpty())
                    alias = hierarchyDefaultAlias;
            }

            if (Aliases.TryGetAliases(Conn, Schemas.Members, out var schemaAlias) && schemaAlias.HasAliases)
            {
                if (schemaAlias is SchemaAliasByLevel levelSchemaAlias && levelSchemaAlias.HierarchyAliasProperties.TryGetValue(Hierarchy, out var hierAlias))
                    alias = hierAlias;
            }

            return alias;
        }

        /// <summary>
        /// Builds one named-set row per session MDX script of type Set. SET_NAME is the cubeless
        /// calculated unique name, and TM1_SET_NAME is left null.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveSessionNamedSets(Connection conn)
        {
            var namedSets = new List<Dictionary<string, string>>();
            foreach (var script in GetSessionConnection(conn).MdxObjectScripts.Values.Where(script => script.Type == SessionCalculationType.Set))
            {
                var sessSet = (SessionSet)script;

                // Dimensionality costs one MDX execution per session set.
                var dim = GetSetDimensionality(conn, sessSet);

                var ret = CreateMetadataDictionary();
                ret["SET_NAME"] = sessSet.GetCubelessCalculatedUniqueName();
                ret["EXPRESSION"] = sessSet.Expression;
                ret["SET_CAPTION"] = sessSet.Caption;
                ret["DIMENSIONS"] = dim;
                ret["TM1_SET_NAME"] = null;
                namedSets.Add(ret);
            }
            return namedSets;
        }

        /// <summary>
        /// Learns which hierarchies a session set spans by running it. It puts the set on the row
        /// axis, keeps only its first tuple, leaves the columns empty, and reads the first result
        /// axis. It returns the hierarchy unique names joined with commas, or null when the
        /// response has no axes.
        /// </summary>
        private string GetSetDimensionality(Connection conn, SessionSet sessSet)
        {
            string dim = null;

            var report = BuildEmptyReport(conn);

            // The first filter dimension serves only as a carrier for the set expression; once it
            // moves to rows, its MDX string selection holds the whole set.
            var selDim = report.Axes[Axes.Filters].Dimensions[0];
            selDim.Move(Axes.Rows);
            var memSel = new MemberSelection(new MdxStringSelectionItem() { MdxVariable = new StringVariable(sessSet.Expression) }, MemberSelectionType.Member, 0);
            selDim.MemberSelections.Add(memSel);

            // Taking one tuple from the head keeps the result small while still naming every
            // hierarchy of the set.
            selDim.SetFunctions.Add(new TalmeVio.Data.ReportDefinition.Subset() { TakeFrom = TalmeVio.Data.ReportDefinition.Subset.TakeFromPlaces.Head, Count = new IntVariable(1) });

            // The empty set "{ }" on columns means no cell values are requested.
            report.Axes[Axes.Columns].MdxOverride = new StringVariable("{ }");

            var select = GetCommandText(report);

            _logger.Information("Running query {Query}", select);

            CellsetResponse response;
            using (_logger.DebugTimer("Running query"))
            {
                response = ExecuteMDXCellset(conn, "ExecuteMDX?$expand=Axes($expand=Hierarchies($select=UniqueName))", select, true);
            }

            var ax = response.Axes.FirstOrDefault();
            // A set over two hierarchies h1 and h2 yields "h1,h2".
            if (ax != null)
                dim = ax.Hierarchies.Select(h => h.UniqueName).Join(",");

            return dim;
        }

        /// <summary>
        /// Cardinality is computed on demand through GetCustomProp from the set's row; every other
        /// property is handled by the base implementation.
        /// </summary>
        public override string GetNamedSetProp(Connection Conn, string UniqueName, string Prop)
        {
            if (Prop == Properties.TM1.Set.Cardinality)
            {
                return GetCustomProp(Conn, Schemas.Sets, UniqueName, 3, Prop, (setProps) =>
                {
                    ObjectReference objRef;

                    // The source tag written when the row was built picks the kind of subset
                    // reference. An unknown tag throws.
                    switch (setProps["TM1_SET_SOURCE"])
                    {
                        case "PUBLIC":
                            objRef = CreateSubsetReference(Conn, UniqueName);
                            break;
                        case "PRIVATE":
                            objRef = CreatePrivateSubsetReference(Conn, UniqueName);
                            break;
                        case "SESSION":
                            objRef = CreateSessionSubsetReference(Conn, UniqueName);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException($"Invalid Set.Source");
                    }

                    // Elements/$count asks the server for the element count. A missing count
                    // becomes "0" through GetValueOrDefault.
                    var subsetRequest = objRef.GetReferencePath() + "?$select=Name&$expand=Elements/$count";
                    var subset = JsonRequest<Subset>(Conn, subsetRequest);
                    var subsetCount = subset.Cardinality.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
                    return subsetCount;
                });
            }
            else
            {
                return base.GetNamedSetProp(Conn, UniqueName, Prop);
            }
        }

        /// <summary>
        /// Picks the cube's measures hierarchy. It returns null when there are none, and the only
        /// one when there is one. Otherwise it returns the single one not named "Leaves", or else
        /// the single one with a cardinality above zero. Failing both, it returns the first.
        /// </summary>
        protected override Dictionary<string, string> GetCubeMeasureHier(Connection Conn)
        {
            var hiers = GetOlapRowset(Conn, Schemas.Hierarchies, "HIERARCHY_UNIQUE_NAME", 5).Where(hier => DimensionTypeFromProvider(hier["DIMENSION_TYPE"]) == DimensionTypes.Measures).ToArray();
            if (hiers.Length == 0)
                return null;
            if (hiers.Length == 1)
                return hiers[0];

            var nonLeafMeasures = hiers.Where(hier => hier["HIERARCHY_NAME"] != "Leaves").ToArray();
            if (nonLeafMeasures.Length == 1)
                return nonLeafMeasures[0];

            // HIERARCHY_CARDINALITY is parsed with the invariant culture, so a value that is not
            // an integer throws here.
            var nonEmptyHiers = hiers.Where(hier => int.Parse(hier["HIERARCHY_CARDINALITY"], CultureInfo.InvariantCulture) > 0).ToArray();
            if (nonEmptyHiers.Length == 1)
                return nonEmptyHiers[0];

            return hiers[0];
        }

        /// <summary>
        /// Lists the measures as all members of the cube's measures hierarchy. The member name,
        /// unique name and caption are copied into the measure columns, and the format string is
        /// set to empty.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveMeasures(Connection conn)
        {
            var report = BuildEmptyReport(conn);

            var measures = GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            var dim = report.FindDimension(measures);
            MemberSelection memSel = new MemberSelection(new HierarchyMembers());
            dim.MemberSelections.Add(memSel);

            var rows = GetMembersExec(report, dim, true);

            foreach (var r in rows)
            {
                r["MEASURE_NAME"] = r["MEMBER_NAME"];
                r["MEASURE_UNIQUE_NAME"] = r["MEMBER_UNIQUE_NAME"];
                r["MEASURE_CAPTION"] = r["MEMBER_CAPTION"];
                r["DEFAULT_FORMAT_STRING"] = "";
            }

            return rows;
        }

        /// <summary>
        /// Returns the processes as executable scripts. The cache holds every process, and the
        /// filter runs after it, so names that are empty or start with '}' are dropped on each
        /// call, both on a cache hit and on a miss.
        /// </summary>
        public override List<Dictionary<string, string>> GetExecutableScripts(Connection Conn)
        {
            List<Dictionary<string, string>> ret;

            PolicyItem cachePolicy = GetCachePolicy(Conn, Properties.ExecutableScript.SchemaGuid);
            if (!_UserCache.TryGetValues(Conn, Properties.ExecutableScript.SchemaGuid, cachePolicy, out ret))
            {
                ret = RetrieveProcesses(Conn);

                TryCacheOlapRowset(Conn, Properties.ExecutableScript.SchemaGuid, Properties.ExecutableScript.UniqueName, ret);
            }

            // A process named "}x" is excluded. The empty check comes first so that indexing [0]
            // cannot fail.
            ret = ret.Where(s => !s[Properties.ExecutableScript.Name].IsNullOrEmpty() && s[Properties.ExecutableScript.Name][0] != '}').ToList();

            return ret;
        }

        /// <summary>
        /// Fetches one process and returns a row per parameter. Every parameter gets the type
        /// SCRIPTPARAMTYPE_VALUE, with its value type mapped to a data-type number written as an
        /// invariant-culture string.
        /// </summary>
        public override List<Dictionary<string, string>> GetExecutableScriptParameters(Connection Conn, string ScriptName)
        {
            var refPath = new ProcessReference(ScriptName).GetReferencePath();
            var process = JsonRequest<Process>(Conn, refPath);

            var parameters = new List<Dictionary<string, string>>();
            foreach (var p in process.Parameters)
            {
                var ret = CreateMetadataDictionary();
                ret[Properties.ExecutableScriptParameter.Name] = p.Name;
                ret[Properties.ExecutableScriptParameter.Type] = "SCRIPTPARAMTYPE_VALUE";
                ret[Properties.ExecutableScriptParameter.DataType] =
                    ((int)ValueTypeToDataType(p.Type)).
                    ToString(CultureInfo.InvariantCulture);
                ret[Properties.ExecutableScriptParameter.Prompt] = p.Prompt;
                ret[Properties.ExecutableScriptParameter.Value] = ObjectToString(p.Value);
                parameters.Add(ret);
            }
            return parameters;
        }

        /// <summary>
        /// Formats doubles and longs with the invariant culture so the text does not depend on the
        /// current culture. For example, 1.5 becomes "1.5" even where the decimal separator is a
        /// comma. Null stays null.
        /// </summary>
        private static string ObjectToString(object val)
        {
            if (val == null)
                return null;
            else if (val is double doubleValue)
                return doubleValue.ToString(CultureInfo.InvariantCulture);
            else if (val is long longValue)
                return longValue.ToString(CultureInfo.InvariantCulture);
            else
                return val.ToString();
        }

        /// <summary>
        /// Lists the server's processes as script rows tagged with the connection's catalog and
        /// cube.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveProcesses(Connection conn)
        {
            var capabilities = GetCapabilities(conn);
            var processArr = new List<Dictionary<string, string>>();
            string query = "Processes?$select=" + capabilities.GetEntityProperties("Processes", new string[] { "Name", "Attributes" });
            var response = JsonRequest<ProcessesResponse>(conn, query);
            foreach (var process in response.Processes)
            {
                var script = CreateMetadataDictionary();
                script[Properties.ExecutableScript.Catalog] = conn.Database.Value;
                script[Properties.ExecutableScript.Cube] = conn.Cube.Value;
                script[Properties.ExecutableScript.Name] = process.Name;
                script[Properties.ExecutableScript.Caption] = GetCaption(conn, process);
                // The unique name joins catalog, cube and process name with colons, for example
                // "db:cube:Load".
                script[Properties.ExecutableScript.UniqueName] = script[Properties.ExecutableScript.Catalog] + ":" + script[Properties.ExecutableScript.Cube] + ":" + script[Properties.ExecutableScript.Name];
                processArr.Add(script);
            }

            return processArr;
        }

        /// <summary>
        /// Same cache-then-retrieve pattern as GetExecutableScripts, keyed by sandbox name, but
        /// without any filtering of the result.
        /// </summary>
        public override List<Dictionary<string, string>> GetSandboxes(Connection Conn)
        {
            List<Dictionary<string, string>> ret;

            PolicyItem cachePolicy = GetCachePolicy(Conn, Properties.Sandbox.SchemaGuid);
            if (!_UserCache.TryGetValues(Conn, Properties.Sandbox.SchemaGuid, cachePolicy, out ret))
            {
                ret = RetrieveSandboxes(Conn);

                TryCacheOlapRowset(Conn, Properties.Sandbox.SchemaGuid, Properties.Sandbox.Name, ret);
            }

            return ret;
        }

        private List<Dictionary<string, string>> RetrieveSandboxes(Connection conn)
        {
            var sandboxList = new List<Dictionary<string, string>>();
            var response = JsonRequest<SandboxesResponse>(conn, "Sandboxes");
            foreach (var sandbox in response.Sandboxes)
            {
                var ret = CreateMetadataDictionary();
                ret[Properties.Sandbox.Name] = sandbox.Name;
                ret[Properties.Sandbox.Caption] = GetCaption(conn, sandbox);
                sandboxList.Add(ret);
            }
            return sandboxList;
        }

        /// <summary>
        /// Lists the cube's public views followed by its private views in a single list.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveViews(Connection conn)
        {
            List<Dictionary<string, string>> ret = new List<Dictionary<string, string>>();

            var cubeRef = new CubeReference(conn.Cube.Value);

            RetrieveViews(conn, cubeRef, "Views", ret);
            RetrieveViews(conn, cubeRef, "PrivateViews", ret);

            return ret;
        }
        private void RetrieveViews(Connection conn, CubeReference cubeRef, string viewsPath, List<Dictionary<string, string>> ret)
        {
            string query = cubeRef.GetReferencePath() + "/" + viewsPath;
            var response = JsonRequest<ViewsResponse>(conn, query);
            foreach (View view in response.Views)
            {
                var viewRow = CreateMetadataDictionary();
                viewRow[Properties.View.Catalog] = conn.Database.Value;
                viewRow[Properties.View.Cube] = conn.Cube.Value;
                viewRow[Properties.View.Name] = view.Name;
                viewRow[Properties.View.Caption] = GetCaption(conn, view);
                viewRow[Properties.TM1.View.Type] = view.Type;
                // The IsPrivate flag comes from which collection path was queried, not from the
                // view itself.
                viewRow[Properties.TM1.View.IsPrivate] = TalmeVio.Data.Access.AccessorBase.BoolToSchemaString(viewsPath == "PrivateViews");
                ret.Add(viewRow);
            }
        }

        /// <summary>
        /// Looks up a single row. For members, restriction element 8 is the member unique name and
        /// element 4 is passed on to GetMembersExec. For aliases, element 4 is used. Other schemas
        /// are searched in their rowset. Any exception yields null instead of propagating.
        /// </summary>
        protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            try
            {
                if (Schema == Schemas.Members)
                {
                    var memberName = (string)Restrictions[8];
                    var member = new TalmeVio.Data.ReportDefinition.Member() { UniqueName = memberName };
                    var memSel = new MemberSelection(member);
                    return GetMembersExec(Conn, memSel, (string)Restrictions[4], null, null).FirstOrDefault();
                }
                else if (Schema == Schemas.Alias)
                {
                    return RetrieveMemberFromAlias(Conn, (string)Restrictions[4]);
                }
                else
                {
                    this.TryRetrieveOlapRowFromRowset(Conn, Schema, Restrictions, out var ret);
                    return ret;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Never converts an exception; callers get the original one.
        /// </summary>
        protected override bool TryConvertException(Exception originalEx, out Exception newException)
        {
            newException = null;
            return false;
        }

        /// <summary>
        /// Requests the member together with its hierarchy unique name and its element's parents in
        /// one call, then turns those parents into member rows.
        /// </summary>
        public override List<Dictionary<string, string>> GetMemberParents(Connection Conn, string UniqueName)
        {
            var objRef = CreateMemberReference(Conn, UniqueName);
            var query = objRef.GetReferencePath() + "?$select=Name,UniqueName&$expand=Hierarchy($select=UniqueName),Element($select=Name,UniqueName;$expand=Parents)";
            var response = JsonRequest<Member>(Conn, query);

            var parents = CreateParentMembers(Conn, response);

            return parents;
        }

        /// <summary>
        /// Returns an empty list when the element or its parents are missing or empty. Otherwise
        /// the hierarchy's levels are sorted by numeric level number, ascending, and passed to
        /// CreateParentMember for each parent.
        /// </summary>
        private List<Dictionary<string, string>> CreateParentMembers(Connection Conn, Member mem)
        {
            if ((mem.Element?.Parents?.Length ?? 0) == 0)
                return new List<Dictionary<string, string>>();

            var hier = mem.Hierarchy.UniqueName;
            var dim = GetHierProp(Conn, hier, "DIMENSION_UNIQUE_NAME");
            var levels = GetHierLevels(Conn, hier).OrderBy(l => int.Parse(l[Properties.TM1.Level.Number], CultureInfo.InvariantCulture)).ToArray();

            return mem.Element.Parents.Select(p => CreateParentMember(Conn, mem, p, hier, dim, levels)).ToList();
        }
    }
}
