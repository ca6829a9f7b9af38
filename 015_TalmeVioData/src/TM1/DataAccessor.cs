/*
 * Implements a TM1 data accessor that talks to the server through JSON requests over HTTP,
 * covering report property discovery, cube creation and deletion, and element creation and moves.
 * GetRequestedProperties walks each query axis of a report and builds per-hierarchy property
 * descriptions, merging the report's own member properties with alias properties and optional
 * default-alias captions. CreateCube posts the whole cube shape first, then patches captions,
 * creates element attributes and seeds members for every hierarchy. Member creation converts a
 * relative position into a parent and before element, builds the element with its whole child
 * tree, and then patches attributes and optionally copies cell data from another member.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text.RegularExpressions;
using TalmeVio.Core;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Cache;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Sql;
using Hierarchy = TalmeVio.Data.PivotDefinition.Hierarchy;
using Level = TalmeVio.Data.PivotDefinition.Level;
using MemberProperty = TalmeVio.Data.ReportDefinition.MemberProperty;

namespace TalmeVio.Data.TM1
{
    public partial class DataAccessor : HttpJsonDataAccessorBase, ICubeDefinitionChangeDataAccessor
    {
        private static ConcurrentDictionary<string, List<SecurityInfo>> _serverSecurityModes;
        private static ConcurrentDictionary<string, string> _databaseUrls = new ConcurrentDictionary<string, string>();
        private static bool CheckSslCertificates;

        private IHttpClient _httpClient;

        public DataAccessor(CultureInfo currentCulture) : base(currentCulture)
        {
            // The HTTP client is created once per accessor and exposed to the base class through
            // the HttpClient override below.
            _httpClient = new HttpClientWrapper(Net.GetHttpClient(true, true));
            // Spread codes typed by the user carry the user's decimal separator.
            SpreadCodeRegexLocal = SpreadCodeRegex.Replace("\\.", Regex.Escape(currentCulture.NumberFormat.NumberDecimalSeparator));
        }

        protected override IHttpClient HttpClient => _httpClient;
        private const string inFix = "api/v1/";

        private const string AttributesPath = "/LocalizedAttributes('Default')/Attributes";

        /// <summary>
        /// OData expansion for member queries, selecting the element type, parent unique name and
        /// level unique name and number for each member.
        /// </summary>
        private const string MembersExpansionQueryString = "$expand=Element($select=Type),Parent($select=UniqueName),Level($select=UniqueName,Number)";

        /// <summary>
        /// Expands every axis of a cellset down to its tuple members, with the same member fields
        /// as MembersExpansionQueryString. It has no Cells part, so CellsetCellDefaultQueryString
        /// can be appended inside the outer expand when values are wanted too.
        /// </summary>
        private const string CellsetAxisExpansionQueryString = "?$expand=Axes($expand=Hierarchies($select=UniqueName),Tuples($expand=Members($expand=Element($select=Type),Parent($select=UniqueName),Level($select=UniqueName,Number))))";

        private const string CellsetCellDefaultQueryString = ",Cells($select=Value)";

        private const string CellsetCellsOnlyExpansionQueryString = "?$expand=Cells($select=Value)";

        /// <summary>
        /// Same member fields as the cellset axis expansion, plus Children/$count, so each returned
        /// member also reports how many children it has.
        /// </summary>
        private const string MembersCellsetExpansionQueryString = "?$expand=Axes($expand=Hierarchies($select=UniqueName),Tuples($expand=Members($expand=Element($select=Type),Parent($select=UniqueName),Level($select=UniqueName,Number), Children/$count)))";

        /// <summary>
        /// Axis-level form of MembersCellsetExpansionQueryString, with the same member fields and
        /// children count but without the outer Axes wrapper.
        /// </summary>
        private const string MembersAxisExpansionQueryString = "?$expand=Hierarchies($select=UniqueName),Tuples($expand=Members($expand=Element($select=Type),Parent($select=UniqueName),Level($select=UniqueName,Number), Children/$count))";

        /// <summary>
        /// Asks each cell only whether it has drillthrough and which drillthrough scripts apply.
        /// </summary>
        private const string DrillthroughCheckExpansionQueryString = "?$expand=Cells($select=HasDrillthrough;$expand=DrillthroughScripts)";

        /// <summary>
        /// Fetches only the hierarchy unique names of each axis, with no tuples or cells.
        /// </summary>
        private const string SetDimensionalityExpansionQueryString = "?$expand=Axes($expand=Hierarchies($select=UniqueName))";

        private static string[] TupleMemberStandardProperties;

        private const RegexOptions SpreadCodeRegexOptions = RegexOptions.IgnoreCase;

        /// <summary>
        /// Alternatives are tried left to right, so "P" is matched before "P%" when both fit at the
        /// same spot. Longer codes only win when the rest of the pattern forces backtracking.
        /// </summary>
        private const string SpreadCodeLetter = "(P|S|R|P%|SL|GR|C|RP|R%|LR|LS|H|RH|HC|RC)";

        /// <summary>
        /// A code letter counts as standalone only when it is followed by something that is not a
        /// letter or whitespace, or by the end of the input. This keeps words that merely start
        /// with a code letter from matching.
        /// </summary>
        private const string SpreadCodeLetterOnly = SpreadCodeLetter + "([^A-Z\\s]|$)";

        /// <summary>
        /// After the letter comes an optional sign (+, - or ~), then up to four direction marks
        /// from | ^ &lt; &gt; *. For example "R+^&gt;" is the letter R, the sign +, then the two
        /// direction marks ^ and &gt;.
        /// </summary>
        private const string SpreadCodeLetterSignAndDirection = SpreadCodeLetter + "[\\+\\-~]?[|^<>\\*]{0,4}";

        private const string SpreadCodNumberRegex = "[\\d\\.:]*";

        /// <summary>
        /// A full spread code is letter, optional sign, directions, then any run of digits, dots
        /// and colons. For example "P~|25:3" matches as a whole. The constructor derives
        /// SpreadCodeRegexLocal from this pattern for the user's decimal separator.
        /// </summary>
        private const string SpreadCodeRegex = SpreadCodeLetterSignAndDirection + SpreadCodNumberRegex;

        private string SpreadCodeRegexLocal;

        private const string DrillthroughProcessPrefix = "}Drill_";

        private static Guid AllHierarchiesSchemaGuid;

        private CellsetPropertyInfo GetRequestedProperties(Report rep)
        {
            // Captions come from the cube's default alias only when the connection property is
            // present and SchemaStringToBool accepts its value. A missing property means no alias
            // lookup on any axis.
            var useAlias = rep.Connection.Properties.TryGetValue("XL3_USE_CUBE_ALIAS_AS_CAPTION", out var useAliasProp) && SchemaStringToBool(useAliasProp);
            var hierInfosByAx = new List<HierarchyPropertyInfo[]>();
            foreach (var axisEnum in Axis.QueryAxes)
            {
                var axis = rep.Axes[axisEnum];
                HierarchyPropertyInfo[] hierInfos;
                // Axes built from dimension selections carry member properties per dimension.
                // Set-based axes only yield the hierarchies found in their sets.
                if (axis.UsingDimensionSelections)
                {
                    hierInfos = GetAxisDimensionInfo(rep, axis, useAlias);
                }
                else
                {
                    hierInfos = GetAxisSetInfo(rep, axis, useAlias);
                }

                int axIdx = Axis.GetAxisPosition(axisEnum);
                // The list is padded with nulls so that each axis lands at its GetAxisPosition
                // index. Positions that no query axis fills stay null in the final array.
                while (hierInfosByAx.Count <= axIdx)
                {
                    hierInfosByAx.Add(null);
                }

                hierInfosByAx[axIdx] = hierInfos;
            }

            // Cell properties are copied to an array so the returned info does not follow later
            // edits to the report.
            var cellProps = rep.CellProperties.ToArray();

            return new CellsetPropertyInfo(hierInfosByAx.ToArray(), cellProps);
        }

        private HierarchyPropertyInfo[] GetAxisSetInfo(Report rep, Axis axis, bool useAlias)
        {
            // Hierarchies are taken from the dimensionality of the axis sets. A null result yields
            // an empty array, not null, so callers can always iterate.
            var hierList = AnalysisServices.QueryGenerator.GetAxisSetsDimensionality(this, rep.Connection, axis);
            var hierInfos = hierList?.Select(hier => GetAxisSetHierarchyInfo(rep, hier, useAlias)).ToArray() ?? new HierarchyPropertyInfo[0];
            return hierInfos;
        }

        private HierarchyPropertyInfo GetAxisSetHierarchyInfo(Report rep, string hier, bool useAlias)
        {
            var memPropPositions = (List<MemberProperty>) null;
            var memPropUniqueNames = (List<string>) null;
            var memPropAttrRefs = (List<string>) null;
            // Built from null lists, so set-based hierarchies carry no member property arrays,
            // only the unique name and possibly an alias.
            var hierInfo = new HierarchyPropertyInfo(hier, memPropPositions?.ToArray(), memPropUniqueNames?.ToArray(), memPropAttrRefs?.ToArray());

            if (useAlias)
            {
                hierInfo.Alias = GetHierProp(rep.Connection, hier, "TM1_DEFAULT_ALIAS");
            }

            return hierInfo;
        }

        private HierarchyPropertyInfo[] GetAxisDimensionInfo(Report rep, Axis axis, bool useAlias)
        {
            var hierInfos = new HierarchyPropertyInfo[axis.Dimensions.Count];
            for (var dimIdx = 0; dimIdx < axis.Dimensions.Count; dimIdx++)
            {
                var dim = axis.Dimensions[dimIdx];

                // The two lists are filled together and stay parallel. Entry i of the unique names
                // belongs to entry i of the positions, and the attribute references built below
                // follow the same order.
                var dimPropPositions = new List<MemberProperty>(dim.MemberProperties.Count);
                var dimPropUns = new List<string>(dim.MemberProperties.Count);

                foreach (var mp in dim.MemberProperties)
                {
                    // A property repeated in the report, with the same level unique name and name,
                    // is kept once. Its first occurrence fixes its place in the list.
                    if (!MemPropExists(dimPropPositions, mp))
                    {
                        dimPropPositions.Add(mp);
                        var priorAliasUniqueName = GetMemberPropertyUniqueName(rep.Connection, dim.UniqueName, mp);
                        dimPropUns.Add(priorAliasUniqueName);
                    }
                }

                // Alias properties are appended after the report's own properties, and only those
                // not already requested are added.
                AddPropertiesForAliases(rep, dim.UniqueName, dimPropPositions, dimPropUns);

                var mpAttrRefs = ConvertPropertiesToUniqueNames(this, dim.UniqueName, dimPropUns);

                // One entry is created per dimension in dimension order.
                // AddPropertiesForCubeAliases relies on this when it maps an entry index back to
                // axis.Dimensions.
                hierInfos[dimIdx] = new HierarchyPropertyInfo(dim.UniqueName, dimPropPositions.ToArray(), dimPropUns.ToArray(), mpAttrRefs.ToArray());

                if (useAlias)
                {
                    hierInfos[dimIdx].Alias = GetHierProp(rep.Connection, dim.UniqueName, "TM1_DEFAULT_ALIAS");
                }
            }

            return hierInfos;
        }

        private void AddPropertiesForAliases(Report rep, string hier, List<MemberProperty> dimProps, List<string> dimPropUns)
        {
            var hierList = new List<string>();
            hierList.Add(hier);
            // Alias properties are looked up for this one hierarchy only, which is why it is
            // wrapped in a single-item list.
            var aliasPropNan = GetMemberPropertiesForAliases(rep.Connection, hierList, null);

            for (int i = 0; i < aliasPropNan.Count; i++)
            {
                // Each alias property is resolved to its level unique name and property name,
                // which together identify it the same way MemPropExists compares.
                var aliasProps = GetMemberPropertyProps(rep.Connection, aliasPropNan[i]);

                var mp = new MemberProperty(aliasProps["LEVEL_UNIQUE_NAME"], aliasProps["PROPERTY_NAME"]);

                if (!MemPropExists(dimProps, mp))
                {
                    dimProps.Add(mp);
                    var priorAliasUniqueName = GetMemberPropertyUniqueName(rep.Connection, hier, mp);
                    dimPropUns.Add(priorAliasUniqueName);
                }
            }
        }

        /// <summary>
        /// Puts each default-alias caption onto the report itself by adding a member property to
        /// the axis or dimension collection when that exact property is missing. It returns just
        /// the properties it added, an empty list when none were added, or null when there is no
        /// hierarchy info at all.
        /// </summary>
        private List<MemberProperty> AddPropertiesForCubeAliases(Report rep, CellsetPropertyInfo props)
        {
            if (props?.Hierarchies == null)
            {
                return null;
            }

            var addedProps = new List<MemberProperty>();
            for (int axIdx = 0; axIdx < props.Hierarchies.Length; axIdx++)
            {
                var axis = rep.Axes[Axis.GetAxisEnum(axIdx)];
                var axHierPropInfos = props.Hierarchies[axIdx];
                for (int hierPropIdx = 0; hierPropIdx < axHierPropInfos.Length; hierPropIdx++)
                {
                    var hierPropInfo = axHierPropInfos[hierPropIdx];
                    if (hierPropInfo.Alias != null)
                    {
                        // For dimension-selection axes the entry index matches the dimension
                        // index, because GetAxisDimensionInfo filled entries in dimension order.
                        // Set-based axes share one collection for the whole axis.
                        var memPropColl = axis.UsingDimensionSelections ? axis.Dimensions[hierPropIdx].MemberProperties : axis.MemberProperties;
                        // A property is only added when none already has this level unique name
                        // and alias name. This avoids duplicates on repeated calls.
                        if (memPropColl.All(mp => mp.LevelUniqueName != hierPropInfo.UniqueName || mp.Name != hierPropInfo.Alias))
                        {
                            var aliasMp = new MemberProperty(hierPropInfo.UniqueName, hierPropInfo.Alias);
                            memPropColl.Add(aliasMp);
                            addedProps.Add(aliasMp);
                        }
                    }
                }
            }

            return addedProps;
        }

        private static IEnumerable<string> ConvertPropertiesToUniqueNames(DataAccessor accessor, string hier, IEnumerable<string> dimPropUns)
        {
            return dimPropUns.Select(prop => accessor.FixMemberName(prop, hier));
        }


        private static bool MemPropExists(List<MemberProperty> memProps, MemberProperty mp)
        {
            return memProps.Any(existing => existing.LevelUniqueName == mp.LevelUniqueName && existing.Name == mp.Name);
        }

        #region Cube methods 

        public void DeleteCube(Connection Conn, bool deleteDimensions)
        {
            var cubeRef = new CubeReference(Conn.Cube.Value);

            // The dimension list is read before the cube is deleted, while the cube path still
            // resolves, so its dimensions can be removed afterwards.
            DimensionsResponse dimensions = null;
            if (deleteDimensions)
            {
                var dimsPath = cubeRef.GetReferencePath() + "/Dimensions";
                dimensions = JsonRequest<DimensionsResponse>(Conn, dimsPath);
            }

            // One DELETE configuration with no body serves the cube request and every dimension
            // request below.
            RequestConfiguration config = MakeConfig(HttpMethod.Delete, null);

            string path = cubeRef.GetReferencePath();
            JsonRequest<Response>(Conn, path, config);

            if (dimensions != null)
            {
                foreach (var dim in dimensions.Dimensions)
                {
                    var dimPath = new DimensionReference(dim.Name).GetReferencePath();
                    JsonRequest<Response>(Conn, dimPath, config);
                }
            }
        }


        public void CreateCube(Connection Conn, Data.PivotDefinition.Cube Cube)
        {
            // The local Cube is the server payload type, while the parameter Cube is the pivot
            // definition. Names are stripped from unique names and captions are carried as
            // attributes.
            var cube = new Cube
            {
                Name = Cube.Name,
                Attributes = new Attributes
                             {
                                 { "Caption", Cube.Name },
                             },
                Dimensions = Cube.Dimensions.Select(d =>
                                              {
                                                  var dim = new Dimension();
                                                  dim.Name = GetNameFromUniqueName(d.UniqueName);
                                                  dim.Attributes = new Attributes { { "Caption", d.Caption } };
                                                  dim.Hierarchies = d.Hierarchies.Select(h =>
                                                                                         {
                                                                                             var hier = new Hierarchy();
                                                                                             hier.Name = GetNameFromUniqueName(h.UniqueName);
                                                                                             hier.Attributes = new Attributes { { "Caption", h.Caption } };
                                                                                             hier.Visible = true;
                                                                                             // Level numbers come from list order starting at
                                                                                             // zero. For example, levels Year, Month, Day get
                                                                                             // numbers 0, 1 and 2.
                                                                                             hier.Levels = h.Levels.Select((l, i) => new Level { Name = GetNameFromUniqueName(l.UniqueName), Attributes = new Attributes { { "Caption", l.Caption } }, Number = i }).ToArray();
                                                                                             return hier;
                                                                                         }).ToArray();
                                                  return dim;
                                              }).ToArray(),
            };

            const string path = "Cubes";
            var config = MakeConfig(HttpMethod.Post, cube);
            JsonRequest<Cube>(Conn, path, config);

            // A single PATCH configuration is reused. Its Caption entry is overwritten before each
            // request, so every request sends the caption current at that moment.
            var attrConfig = MakeConfig(HttpJsonDataAccessorBase.HttpMethodPatch, new Attributes());
            foreach (var dim in Cube.Dimensions)
            {
                // Captions are also patched into the default localized attributes of each
                // dimension and hierarchy after the cube exists. This targets the paths under the
                // new cube.
                var dimPath = new DimensionReference(cube.Name, GetNameFromUniqueName(dim.UniqueName)).GetReferencePath() + AttributesPath;
                ((Attributes)attrConfig.data)["Caption"] = dim.Caption;
                JsonRequest<Response>(Conn, dimPath, attrConfig);

                foreach (var hier in dim.Hierarchies)
                {
                    var hierRef = new HierarchyReference(cube.Name, GetNameFromUniqueName(dim.UniqueName), GetNameFromUniqueName(hier.UniqueName));
                    var hierPath = hierRef.GetReferencePath();

                    ((Attributes)attrConfig.data)["Caption"] = hier.Caption;
                    JsonRequest<Response>(Conn, hierPath + AttributesPath, attrConfig);

                    // The hierarchy is read back from the server so its real unique name is known.
                    // Attribute definitions and member Hierarchy values use that name, not the
                    // pivot definition's.
                    var tm1Hier = JsonRequest<Hierarchy>(Conn, hierPath);
                    CreateHierarchyAttributes(Conn, hierRef, tm1Hier, hier);
                    foreach (var member in GetMembersForNewHierarchy(tm1Hier, hier))
                    {
                        member.Hierarchy = tm1Hier.UniqueName;
                        // The call with null and false selects the relative-position overload, so
                        // each root member becomes a top-level element.
                        CreateMember(Conn, member, null, false);
                    }
                }
            }
        }

        private IEnumerable<Data.PivotDefinition.Member> GetMembersForNewHierarchy(Hierarchy tm1Hier, Data.PivotDefinition.Hierarchy hier)
        {
            // Supplied members are used as they are. Otherwise a single chain of placeholder
            // members is built, one per level, so each level has at least one element.
            if (hier.Members != null && hier.Members.Count > 0)
            {
                return hier.Members;
            }
            else
            {
                // Need to return an entire 'hierarchy'

                var name = "XL3DUMMY-" + (0).ToString("00", CultureInfo.InvariantCulture);

                var first = new Data.PivotDefinition.Member()
                {
                    Hierarchy = tm1Hier.UniqueName,
                    Caption = name,
                    UniqueName = FixAttributeName(name, tm1Hier.UniqueName)
                };

                var prev = first;
                // For three levels the chain is XL3DUMMY-00 > XL3DUMMY-01 > XL3DUMMY-02. With one
                // level or none, only XL3DUMMY-00 is produced, because the loop does not run.
                for (int l = 1; l < hier.Levels.Count; l++)
                {
                    name = "XL3DUMMY-" + l.ToString("00", CultureInfo.InvariantCulture);

                    var next = new Data.PivotDefinition.Member()
                    {
                        Hierarchy = tm1Hier.UniqueName,
                        Caption = name,
                        UniqueName = FixAttributeName(name, tm1Hier.UniqueName)
                    };

                    prev.Children = new List<Data.PivotDefinition.Member> { next };
                    prev = next;
                }

                // Only the root is returned. CreateElement nests the children as components, so
                // one request creates the whole chain.
                return new[] { first };
            }
        }

        #endregion 

        #region Member methods 

        public void CreateMember(Connection Conn, Data.PivotDefinition.Member Member, string RelativeTo, bool InsertBefore)
        {
            string parent;
            string before;
            // The relative target and the before/after flag are turned into an explicit parent and
            // a sibling to insert before. Both may come back null.
            ConvertPositionFromRelativeToParent(Conn, Member.Hierarchy, RelativeTo, InsertBefore, out parent, out before);
            CreateMember(Conn, Member, parent, before);
        }

        public void CreateMember(Connection Conn, Data.PivotDefinition.Member Member, string Parent, string Before)
        {
            // Null parent or before stays null. A null parent makes the private overload place the
            // element at hierarchy level, and a null before leaves the position to the server.
            var parent = Parent == null ? null : CreateElementReference(Conn, Parent);
            var before = Before == null ? null : CreateElementReference(Conn, Before);
            CreateMember(Conn, Member, parent, before);
        }

        public void EnsureMembersExist(Connection conn, Data.PivotDefinition.Member Member, string idAttr)
        {
            var hier = Member.Hierarchy;
            EnsureMembersExist(conn, Member, idAttr, hier, null);
        }

        public void EnsureMembersExist(Connection conn, Data.PivotDefinition.Member Member, string idAttr, string hier, string parent)
        {
            // The lookup key is the member caption when the caption or name is the identifier.
            // Otherwise it is the value of that attribute on the member.
            var id = idAttr == "MEMBER_CAPTION" || idAttr == "MEMBER_NAME" ? Member.Caption : Member.Attributes[idAttr].ToString();

            bool hasExactMatchingMember;
            string newParent = null;
            try
            {
                // A successful alias lookup means the member exists, and its returned name becomes
                // the parent used when checking children. A MetadataException means it is missing
                // and must be created.
                newParent = GetMemberFromAlias(conn, hier, id);
                hasExactMatchingMember = true;
            }
            catch (MetadataException)
            {
                hasExactMatchingMember = false;
                Member.Hierarchy = hier;

                try
                {
                    // Creation sends the member with its whole child subtree as components, so
                    // children are not visited again on this path.
                    CreateMember(conn, Member, parent, null);
                }
                catch (TM1ResponseException duplEx) when (duplEx.ErrorCode == "278")
                {
                    // Duplicate name error, rename and retry
                    RenameMemberAndChildren(Member);
                    // Server error code 278 is treated as a duplicate name. The member and its
                    // descendants get a shared GUID suffix and creation is retried once, and a
                    // second failure is not caught.
                    CreateMember(conn, Member, parent, null);
                }

                // Alias and member caches are cleared after a creation, so later lookups in the
                // same run, including sibling checks, see the new elements.
                var aliasPolicy = GetCachePolicy(conn, Schemas.Alias);
                _UserCache.Clear(conn, Schemas.Alias, aliasPolicy);

                var eleStructPolicy = GetCachePolicy(conn, Schemas.Members);
                _UserCache.Clear(conn, Schemas.Members, eleStructPolicy);
            }

            // Recursion only happens for members that already existed. Each child is checked under
            // the found member, and a missing child is created there together with its own
            // subtree.
            if (hasExactMatchingMember)
            {
                if (Member.Children != null && Member.Children.Count > 0)
                {
                    foreach (var child in Member.Children)
                    {
                        EnsureMembersExist(conn, child, idAttr, hier, newParent);
                    }
                }
            }
        }

        private void RenameMemberAndChildren(Data.PivotDefinition.Member Member)
        {
            // One suffix is generated per rename, so a member and all its descendants share the
            // same GUID and stay recognisable as one renamed tree.
            var renameSuffix = $" ({Guid.NewGuid().ToString()})";
            RenameMemberAndChildren(Member, renameSuffix);
        }

        private void RenameMemberAndChildren(Data.PivotDefinition.Member Member, string suffix)
        {
            Member.Caption += suffix;
            if(Member.Children != null && Member.Children.Count > 0)
            {
                foreach(var child in Member.Children)
                {
                    RenameMemberAndChildren(child, suffix);
                }
            }
        }

        private void CreateMember(Connection Conn, Data.PivotDefinition.Member Member, ElementReference Parent, ElementReference Before)
        {
            var hierRef = CreateHierarchyReference(Conn, Member.Hierarchy);

            string path;
            SetElementParameters data;
            // Without a parent the element is set directly on the hierarchy. With a parent it is
            // added as a component of that parent, with the member's weight carried on the edge.
            if (Parent == null)
            {
                path = hierRef.GetReferencePath() + "/tm1.SetElement";
                data = new SetElementParameters();
            }
            else
            {
                path = Parent.GetReferencePath() + "/tm1.SetComponent";
                data = new SetComponentParameters { Weight = Member.Weight };
            }
            // The element carries the member's child tree as components, so one POST creates the
            // whole subtree.
            var element = CreateElement(Member);
            data.Element = element;
            data.Before = Before;

            RequestConfiguration config = MakeConfig(HttpMethod.Post, data);

            JsonRequest<Response>(Conn, path, config);

            // Attributes are patched in a separate pass after the element exists, walking the same
            // child tree by caption.
            if (Member.Attributes != null && Member.Attributes.Count > 0)
            {
                CreateMemberAttributes(Conn, hierRef, Member);
            }

            if (Member.CopyDataFrom != null)
            {
                // The element is addressed by dimension and hierarchy names resolved from schema
                // properties. Fetching it yields the server's unique name, which CopyData then
                // targets.
                var dimUn = GetHierProp(Conn, Member.Hierarchy, "DIMENSION_UNIQUE_NAME");
                var dimName = GetDimProp(Conn, dimUn, "DIMENSION_NAME");
                var hierName = GetHierProp(Conn, Member.Hierarchy, "HIERARCHY_NAME");
                var elementPath = new ElementReference(Conn.Cube.Value, dimName, hierName, element.Name).GetReferencePath();
                var newMember = JsonRequest<Element>(Conn, elementPath);

                CopyData(Conn, Member.CopyDataFrom, newMember.UniqueName, Member.CopyDataPercentageChange);
            }
        }

        private static Element CreateElement(Data.PivotDefinition.Member Member)
        {
            // The element name is the member caption, not its unique name. Lookups after creation,
            // such as the attribute patch, therefore address elements by caption.
            var element = new Element { Name = Member.Caption };

            if (Member.Attributes != null && Member.Attributes.Count > 0)
            {
                element.Attributes = new Attributes(Member.Attributes);
            }

            if (Member.Children?.Count > 0)
            {
                element.Components = new Element[Member.Children.Count];
                for (int i = 0; i < Member.Children.Count; i++)
                {
                    element.Components[i] = CreateElement(Member.Children[i]);
                }
            }

            return element;
        }


        private void CreateHierarchyAttributes(Connection Conn, HierarchyReference hierRef, Hierarchy tm1Hier, Data.PivotDefinition.Hierarchy hier)
        {
            var writtenAttrs = new HashSet<string>();

            // Member properties from all levels are flattened into one sequence. The same
            // attribute name can appear on several levels.
            var memProps = hier.Levels.SelectMany(l => l.MemberProperties, (l, mp) => mp);

            // With no member properties no attributes are needed and no placeholder element is
            // created.
            if (!memProps.Any())
            {
                return;
            }

            // TM1 hierarchies don't implicitly create attributes.  We have to create one member first, with the attributes,
            //  then delete it, and then all the attributes are there.
            const string dummyName = "XL3DUMMY_FOR_ATTRS";

            var fakeMember = new Data.PivotDefinition.Member()
            {
                Hierarchy = tm1Hier.UniqueName,
                Caption = dummyName,
                UniqueName = FixAttributeName(dummyName, tm1Hier.UniqueName)
            };

            // The placeholder is created at hierarchy level before any attribute definition is
            // posted. It is deleted by unique name after the loop.
            CreateMember(Conn, fakeMember, null, false);

            foreach (var mp in memProps)
            {
                // Attribute names must be unique per hierarchy, so a name seen on an earlier level
                // is skipped even if its type differs.
                if(writtenAttrs.Contains(mp.Name))
                {
                    // Duplicate attribute name (multiple levels with same attr name)
                    continue;
                }

                // Text maps to a string attribute and numeric to a numeric attribute. Any other
                // property type becomes an alias attribute.
                var attr = new AttributeDefinition()
                {
                    Name = mp.Name,
                    Type = mp.Type == Data.PivotDefinition.MemberProperty.Types.Text ? AttributeDefinition.AttributeTypes.String :
                            mp.Type == Data.PivotDefinition.MemberProperty.Types.Numeric ? AttributeDefinition.AttributeTypes.Numeric : AttributeDefinition.AttributeTypes.Alias
                };

                var path = hierRef.GetReferencePath() + "/ElementAttributes";
                var mpConfig = MakeConfig(HttpMethod.Post, attr);
                JsonRequest<Response>(Conn, path, mpConfig);

                writtenAttrs.Add(attr.Name);
            }

            DeleteMember(Conn, fakeMember.UniqueName);
        }

        private void CreateMemberAttributes(Connection Conn, HierarchyReference hierRef, Data.PivotDefinition.Member Member)
        {
            // Elements are addressed by caption, matching the name CreateElement gave them.
            var path = new ElementReference(hierRef.Cube, hierRef.Dimension, hierRef.Hierarchy, Member.Caption).GetReferencePath() + AttributesPath;

            RequestConfiguration config = MakeConfig(HttpJsonDataAccessorBase.HttpMethodPatch, Member.Attributes);
            JsonRequest<Response>(Conn, path, config);

            // Children are patched recursively, using the same hierarchy reference for every
            // element in the subtree.
            if (Member.Children != null && Member.Children.Count > 0)
            {
                foreach (var child in Member.Children)
                {
                    CreateMemberAttributes(Conn, hierRef, child);
                }
            }
        }

        public void CopyData(Connection Conn, string From, string To, double pctChange)
        {
            // A single Update call writes the slice at To using cells from From as the reference.
            // The value is built as a percent-change spread with the given percentage and no
            // spread direction.
            var data = new UpdateCubeParameters
                           {
                               CubeReference = new CubeReference(Conn.Cube.Value),
                               SliceReference = new ElementReference[] { CreateElementReference(Conn, To) },
                               ReferenceCellReference = new ElementReference[] { CreateElementReference(Conn, From) },
                               Value = GetWritebackValue(SpreadInstruction.SpreadingMethods.PercentChange, pctChange, 0, false, SpreadInstruction.SpreadingDirections.None)
                           };

            RequestConfiguration config = MakeConfig(HttpMethod.Post, data);

            JsonRequest<Response>(Conn, "Update", config);
        }

        public void MoveMember(Connection Conn, string UniqueName, string RelativeTo, bool InsertBefore, bool KeepDuplicate)
        {
            // The hierarchy is derived from the member being moved, so the relative target is
            // resolved within that same hierarchy.
            var hier = GetMemberProp(Conn, UniqueName, "HIERARCHY_UNIQUE_NAME");
            string parent;
            string before;
            ConvertPositionFromRelativeToParent(Conn, hier, RelativeTo, InsertBefore, out parent, out before);
            MoveMember(Conn, UniqueName, parent, before, KeepDuplicate);
        }

        public void MoveMember(Connection Conn, string UniqueName, string Parent, string Before, bool KeepDuplicate)
        {
            var element = CreateElementReference(Conn, UniqueName);
            var before = Before == null ? null : CreateElementReference(Conn, Before);

            string path;
            SetElementParameters data;
            if (Parent == null)
            {
                // With no new parent the existing element is re-set at hierarchy level. With a
                // parent it is attached as a component of that parent.
                var hier = GetMemberProp(Conn, UniqueName, "HIERARCHY_UNIQUE_NAME");
                path = CreateHierarchyReference(Conn, hier).GetReferencePath() + "/tm1.SetElement";
                data = new SetElementParameters();
            }
            else
            {
                path = CreateElementReference(Conn, Parent).GetReferencePath() + "/tm1.SetComponent";
                data = new SetComponentParameters();
            }
            // Unlike creation, moves send a reference to the existing element rather than a new
            // element definition.
            data.ElementReference = element;
            data.Before = before;

            RequestConfiguration config = MakeConfig(HttpMethod.Post, data);
            JsonRequest<Response>(Conn, path, config);

            // The new placement is posted first. Only afterwards is DeleteEdge called for the
            // moved element, unless KeepDuplicate asks to keep the element under its old parent as
            // well.
            if (!KeepDuplicate)
            {
                DeleteEdge(Conn, UniqueName);
            }
        }

        #endregion 
    }
}
